using System.Collections.Generic; using System.Diagnostics; using UnityEngine;
namespace TelmeVex.Tarn {
    /// <summary>
    /// One lake being made, a little each frame. First its shape is sampled and flooded. Then copies of the zone
    /// water's surface are placed on each 64 m tile the mask touches, clipped to the mask. Last, trigger boxes that
    /// together cover the mask are added as water volumes.
    /// </summary>
    internal sealed class LakeBuilder {
        /// <summary>
        /// Box edges lie half of this from cell centres, and the logged area is WetCells × CellSize².
        /// </summary>
        const float CellSize = LakeShape.Step;                  // world metres per solid grid cell
        /// <summary>
        /// Tile t spans 64t − 32 to 64t + 32.
        /// </summary>
        const float TileSize = 64f;                             // visible water is tiled at the zone version's own grain
        public readonly Plugin.LakeRt Rt;
        private readonly WaterVolume _tpl;
        private readonly LakeShape _s;
        private int _phase;
        private List<Vector2Int> _tiles;
        private int _tileIdx;
        private List<RectInt> _boxes;
        private int _boxIdx;
        private MeshRenderer _anySurface;
        private int _layerVolume;

        /// <summary>
        /// The shape may already be partly or wholly made by LakeBeds; it is shared, not sampled
        /// again.
        /// </summary>
        public LakeBuilder(Plugin.LakeRt rt, WaterVolume template) { Rt = rt; _tpl = template; _s = rt.Shape ?? (rt.Shape = new LakeShape(rt.L)); }
        private float Level => Rt.L.Level;
        private float Cx(int i) => _s.Cx(i);
        private float Cz(int j) => _s.Cz(j);

        /// <returns>True once finished or failed.</returns>
        public bool Step(Stopwatch sw, float budgetMs) {
            if (_tpl == null) { Fail("no zone water template"); return true; }
            var gen = WorldGenerator.instance;
            // With no world generator yet, it returns unfinished and tries again on a later call.
            if (gen == null) return false;
            // Each pass does one row, one tile or one box, until the budget is spent.
            while (sw.Elapsed.TotalMilliseconds < budgetMs) {
                switch (_phase) {
                    case 0: if (!_s.SampleRow(gen)) _phase = 1; break;

                    case 1:
                        // Fail has already dropped the lake.
                        if (!Flood()) return true;
                        _phase = 2;
                        break;

                    case 2:
                        if (_tileIdx >= _tiles.Count) { _phase = 3; break; }
                        BuildTile(_tiles[_tileIdx++]);
                        break;

                    case 3:
                        // If no tile drew a surface, the lake fails before any box is made.
                        if (_anySurface == null) { Fail("no water surface was drawn"); return true; }
                        if (_boxIdx >= _boxes.Count) { Finish(); return true; }
                        BuildBox(_boxes[_boxIdx++]);
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Marks the lake Built as well as Failed, after Drop.
        /// </summary>
        private void Fail(string why) { Rt.Failed = why; Plugin.Drop(Rt); Rt.Built = true; Plugin.Log.LogWarning($"lake '{Rt.L.Name}': {why}"); }

        /// <summary>Finishes the lake's shape and lists the tiles and boxes that cover its mask. False if the shape
        /// failed.</summary>
        private bool Flood() {
            // Flooding may already have run in LakeBeds.Warm or AddFor.
            if (!_s.Done) _s.Flood();
            if (_s.Failed != null) { Fail(_s.Failed); return false; }
            if (_s.TouchedEdge) Plugin.Log.LogWarning($"lake '{Rt.L.Name}': its water reaches the edge of its box - the basin is not closed there, so the shore is cut off at the box");
            Rt.WetCells = _s.WetCells;
            int nx = _s.Nx, nz = _s.Nz;
            var tiles = new HashSet<Vector2Int>();
            for (var j = 0; j < nz; j++)
                for (var i = 0; i < nx; i++)
                    if (_s.Mask[j * nx + i])
                        tiles.Add(new Vector2Int(Mathf.FloorToInt((Cx(i) + 32f) / TileSize), Mathf.FloorToInt((Cz(j) + 32f) / TileSize)));
            _tiles = new List<Vector2Int>(tiles);
            _boxes = Rectangles(_s.Mask, nx, nz);
            _layerVolume = _tpl.gameObject.layer;
            return true;
        }

        private bool InMask(float x, float z) => _s.InMask(x, z);

        /// <summary>
        /// A copy of the zone water and of its surface on one 64 m tile at the lake's level. The surface mesh keeps
        /// only the triangles that touch the mask; a tile with none left is removed again.
        /// </summary>
        private void BuildTile(Vector2Int t) {
            float x0 = t.x * TileSize, z0 = t.y * TileSize, d = TileSize / 2f;
            GameObject o = UnityEngine.Object.Instantiate(_tpl.gameObject);
            o.name = $"Tarn_{Rt.L.Name}_{t.x}_{t.y}";
            o.transform.rotation = _tpl.transform.rotation;
            // lossyScale gives the unparented copy the template's world size.
            o.transform.localScale = _tpl.transform.lossyScale;
            // Minus the surface offset, so the surface sits at the lake's level.
            o.transform.position = new Vector3(x0, Level - _tpl.m_surfaceOffset, z0);
            // Colliders on the visual copy are off; the boxes from phase 3 carry the swimmable
            // volume.
            foreach (var c in o.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            Rt.Owned.Add(o);
            var wv = o.GetComponent<WaterVolume>();
            var sTpl = _tpl.m_waterSurface != null ? _tpl.m_waterSurface.transform : null;
            if (sTpl == null) { Plugin.Log.LogWarning("zone water has no surface renderer: lakes will be invisible"); return; }
            var ss = UnityEngine.Object.Instantiate(sTpl.gameObject);
            ss.name = o.name + "_s";
            // The root's WaterVolume component is removed; children holding one are destroyed
            // whole.
            foreach (var v in ss.GetComponentsInChildren<WaterVolume>(true)) {
                if (v.gameObject == ss) UnityEngine.Object.DestroyImmediate(v);
                else UnityEngine.Object.DestroyImmediate(v.gameObject);
            }
            foreach (var c in ss.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            ss.transform.rotation = sTpl.rotation;
            ss.transform.localScale = sTpl.lossyScale;
            // Keeps the template's offset between volume and surface.
            ss.transform.position = o.transform.position + (sTpl.position - _tpl.transform.position);
            Rt.Owned.Add(ss);

            // Keep only the surface triangles that touch the mask.
            var mf = ss.GetComponent<MeshFilter>();
            var mr = ss.GetComponent<MeshRenderer>();
            if (mf != null && mf.sharedMesh != null) {
                // A copy, so trimming leaves the shared template mesh as it was.
                var mesh = UnityEngine.Object.Instantiate(mf.sharedMesh);
                mesh.name = ss.name;
                var v = mesh.vertices;
                var keep = new bool[v.Length];
                for (var i = 0; i < v.Length; i++) {
                    var wp = ss.transform.TransformPoint(v[i]);
                    keep[i] = InMask(wp.x, wp.z);
                }
                var total = 0;
                for (var s = 0; s < mesh.subMeshCount; s++) {
                    var tri = mesh.GetTriangles(s);
                    var nt = new List<int>(tri.Length);
                    for (var i = 0; i + 2 < tri.Length; i += 3)
                        if (keep[tri[i]] || keep[tri[i + 1]] || keep[tri[i + 2]]) { nt.Add(tri[i]); nt.Add(tri[i + 1]); nt.Add(tri[i + 2]); }
                    mesh.SetTriangles(nt, s);
                    total += nt.Count / 3;
                }
                // Tracked in Owned even when this tile is destroyed just below.
                Rt.Owned.Add(mesh);
                if (total == 0) { UnityEngine.Object.Destroy(ss); UnityEngine.Object.Destroy(o); return; }   // this square holds no water of the mask
                mf.sharedMesh = mesh;
            }

            wv.m_waterSurface = mr;
            wv.m_heightmap = null;
            wv.m_forceDepth = -1f;
            wv.m_useGlobalWind = true;

            // Corner depths, in order (−x,+z), (+x,+z), (+x,−z), (−x,−z). Ground above the level
            // gives 0.
            var depth = new float[4] { Mathf.Max(0f, Level - Plugin.GroundHeight(x0 - d, z0 + d)), Mathf.Max(0f, Level - Plugin.GroundHeight(x0 + d, z0 + d)), Mathf.Max(0f, Level - Plugin.GroundHeight(x0 + d, z0 - d)), Mathf.Max(0f, Level - Plugin.GroundHeight(x0 - d, z0 - d)) };
            Plugin.Tiles[wv] = new Plugin.Tile { Volume = wv, Depth = depth, Centre = new Vector3(x0, Level, z0), Visual = true };
            // The first drawn surface becomes every box's m_waterSurface.
            if (_anySurface == null) _anySurface = mr;
            Rt.VisualTiles++;
        }

        /// <summary>One rectangle of the mask as a trigger water volume, reaching from 4 m under its lowest floor to
        /// 10 m over the lake's level, with the rectangle's mean depth.</summary>
        private void BuildBox(RectInt r) {
            // With 4 m cells, three cells whose centres are at 100, 104 and 108 span 98 to 110.
            var x0 = Cx(r.xMin) - CellSize / 2f; var x1 = Cx(r.xMax - 1) + CellSize / 2f;
            var z0 = Cz(r.yMin) - CellSize / 2f; var z1 = Cz(r.yMax - 1) + CellSize / 2f;
            float lowest = Level, depthSum = 0f; var n = 0;
            for (var j = r.yMin; j < r.yMax; j++)
                for (var i = r.xMin; i < r.xMax; i++) {
                    var h = _s.H[j * _s.Nx + i];
                    lowest = Mathf.Min(lowest, h); depthSum += Mathf.Max(0f, Level - h); n++;
                }
            // If the lowest floor is 40 and Level is 50, the box runs from 36 to 60: 24 m tall,
            // centred 2 m below the object.
            var boxBottom = lowest - 4f;
            var boxTop = Level + 10f;
            var o = new GameObject($"Tarn_{Rt.L.Name}_box{_boxIdx}");
            o.SetActive(false);     // inactive while its components are set up
            o.layer = _layerVolume;
            o.transform.position = new Vector3((x0 + x1) / 2f, Level, (z0 + z1) / 2f);
            var c = o.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.size = new Vector3(x1 - x0, boxTop - boxBottom, z1 - z0);
            c.center = new Vector3(0f, (boxTop + boxBottom) / 2f - Level, 0f);
            var wv = o.AddComponent<WaterVolume>();
            wv.m_waterSurface = _anySurface;
            wv.m_heightmap = null;
            wv.m_forceDepth = -1f;
            wv.m_useGlobalWind = true;
            wv.m_surfaceOffset = 0f;
            // Mean depth over the rectangle's cells, the same at all four corners.
            var meanDepth = n > 0 ? depthSum / n : 0f;
            Plugin.Tiles[wv] = new Plugin.Tile {
                Volume = wv, Depth = new float[4] { meanDepth, meanDepth, meanDepth, meanDepth }, Centre = o.transform.position,
                Visual = false
            };
            WaterAccess.CollisionOnly.Add(wv);
            Rt.Owned.Add(o);
            o.SetActive(true);
            Rt.Boxes++;
        }

        private void Finish() => Plugin.Log.LogInfo($"lake '{Rt.L.Name}' built at ({Rt.L.X:0}, {Rt.L.Z:0}): level {Level:0.00}, {Rt.WetCells * CellSize * CellSize:0} m2 of water, "
                + $"{Rt.VisualTiles} tile(s), {Rt.Boxes} box(es)");

        /// <summary>The mask as rectangles of cells, grown greedily from each unclaimed wet cell: first along its row,
        /// then down over as many following rows as stay wet and unclaimed across the same width.</summary>
        internal static List<RectInt> Rectangles(bool[] mask, int nx, int nz) {
            // Marks claimed cells, so each wet cell lands in exactly one rectangle.
            var seen = new bool[mask.Length];
            var rects = new List<RectInt>();
            for (var j = 0; j < nz; j++)
                for (var i0 = 0; i0 < nx; i0++) {
                    if (!mask[j * nx + i0] || seen[j * nx + i0]) continue;
                    var i1 = i0;
                    while (i1 < nx && mask[j * nx + i1] && !seen[j * nx + i1]) i1++;
                    var j2 = j + 1;
                    // Takes the next row only if its whole [i0, i1) span is wet and unclaimed.
                    while (j2 < nz) {
                        var ok = true;
                        for (var i = i0; i < i1; i++)
                            if (!mask[j2 * nx + i] || seen[j2 * nx + i]) { ok = false; break; }
                        if (!ok) break;
                        j2++;
                    }
                    for (var y = j; y < j2; y++)
                        for (var x = i0; x < i1; x++) seen[y * nx + x] = true;
                    // A 2 × 2 wet block at (3, 5) gives RectInt(3, 5, 2, 2), with xMax and yMax
                    // exclusive.
                    rects.Add(new RectInt(i0, j, i1 - i0, j2 - j));
                }
            return rects;
        }
    }
}
