using System.Collections.Generic; using System.Diagnostics; using UnityEngine;
namespace TelmeVex.Tarn {
    /// Lake beds: each lake's wet extent is worked out ahead of time, nearest the players first and within a set
    /// range, a little each frame. Zone generation then gets clearing areas over the wet cells near each chunk.
    internal static class LakeBeds {
        /// <summary>
        /// The margin around wet cells: with LakeBedShore 3, Pad is 5 m.
        /// </summary>
        internal static float Pad => 2f + LakeSync.LakeBedShore;
        const float Step = LakeShape.Step;           // world metres per sampled cell
        const float Reach = 32f;                     // how far around the chunk's centre the lakes are looked at
        const float SlowMs = 20f;
        const float WarmRange = 640f;                // only lakes this close to a player or a peer are made ready ahead
        const float PickEvery = 0.5f;                // seconds between picks of the nearest lake

        /// <summary>
        /// Starting at PickEvery makes the first Warm pick at once.
        /// </summary>
        static float _sincePick = PickEvery;
        static readonly List<Vector3> _refs = new List<Vector3>();
        static Plugin.LakeRt _warming;               // the lake being made ready

        /// Samples the nearest unfinished lake within range, within the time budget, so its shape is ready before
        /// a player arrives.
        internal static void Warm(float dt, float budgetMs) {
            if (!LakeSync.LakeBedsOn) { _warming = null; return; }
            var gen = WorldGenerator.instance;
            if (gen == null) return;
            _sincePick += dt;
            // Picks again every 0.5 s even mid-lake. A lake left part-done keeps its Shape and
            // resumes later.
            if (_warming == null || _sincePick >= PickEvery) { _sincePick = 0f; _warming = Pick(); }
            if (_warming == null) return;
            var s = _warming.Shape ?? (_warming.Shape = new LakeShape(_warming.L));
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalMilliseconds < budgetMs && s.SampleRow(gen)) { }
            // Flooding runs whole in one call, not spread over frames.
            if (s.Sampled && !s.Done) s.Flood();
            if (s.Done) _warming = null;
        }

        static Plugin.LakeRt Pick() {
            _refs.Clear();
            if (Player.m_localPlayer != null) _refs.Add(Player.m_localPlayer.transform.position);
            // On the server, lakes near every peer are readied too.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                foreach (var p in ZNet.instance.GetPeers()) _refs.Add(p.GetRefPos());
            if (_refs.Count == 0) return null;
            Plugin.LakeRt best = null;
            // Lakes 640 m or more from every reference are never picked; otherwise the one nearest
            // any reference wins.
            var bestD = WarmRange;
            foreach (var r in Plugin.LakeList) {
                if (r.Shape != null && r.Shape.Done) continue;
                foreach (var p in _refs) {
                    var d = r.DistanceTo(p);
                    if (d < bestD) { bestD = d; best = r; }
                }
            }
            return best;
        }

        internal static void Reset() { _warming = null; _sincePick = PickEvery; }

        /// Adds clearing areas covering the lakes' wet cells around a chunk's centre to into. Returns how many were
        /// added, and names the first lake that added any.
        internal static int AddFor(Vector3 c, List<object> into, out string firstLake) {
            firstLake = null;
            var gen = WorldGenerator.instance;
            if (gen == null) return 0;
            var total = 0;
            var pad = Pad;
            foreach (var rt in Plugin.LakeList) {
                var l = rt.L;
                var box = LakeShape.Edge + pad;
                // Skips lakes whose bounds, widened by 12 m + Pad, miss the 64 m square around c.
                if (c.x + Reach < l.MinX - box || c.x - Reach > l.MaxX + box ||
                    c.z + Reach < l.MinZ - box || c.z - Reach > l.MaxZ + box) continue;
                // A lake not yet shaped is finished here, at once; one that failed is skipped.
                var s = rt.Shape ?? (rt.Shape = new LakeShape(l));
                if (!s.Done) {
                    var sw = Stopwatch.StartNew();
                    // Runs synchronously inside zone generation, so slow runs are logged.
                    s.Complete(gen);
                    if (sw.Elapsed.TotalMilliseconds > SlowMs)
                        Plugin.Log.LogInfo($"lake beds: shaped lake '{l.Name}' for zone generation in {sw.Elapsed.TotalMilliseconds:0} ms ({s.Nx} x {s.Nz} samples)");
                }
                if (s.Failed != null) continue;
                // Cells i with X0 + i·4 within Reach + Pad of c.x, clamped to the grid. With c.x
                // 100, Pad 5 and X0 0, i runs 16 to 34.
                var i0 = Mathf.Max(0, Mathf.CeilToInt((c.x - Reach - pad - s.X0) / Step));
                var i1 = Mathf.Min(s.Nx - 1, Mathf.FloorToInt((c.x + Reach + pad - s.X0) / Step));
                var j0 = Mathf.Max(0, Mathf.CeilToInt((c.z - Reach - pad - s.Z0) / Step));
                var j1 = Mathf.Min(s.Nz - 1, Mathf.FloorToInt((c.z + Reach + pad - s.Z0) / Step));
                if (i0 > i1 || j0 > j1) continue;
                var w = i1 - i0 + 1; var h = j1 - j0 + 1;
                var region = new bool[w * h];
                var any = false;
                for (var j = 0; j < h; j++)
                    for (var i = 0; i < w; i++)
                        any |= region[j * w + i] = s.Wet[(j0 + j) * s.Nx + i0 + i];
                if (!any) continue;
                var made = total;
                foreach (var r in LakeBuilder.Rectangles(region, w, h)) {
                    // Rectangles are region-local, hence i0/j0. Each box runs from the first
                    // cell's centre to the last, widened by pad.
                    var sq = Squares(s.Cx(i0 + r.xMin) - pad, s.Cx(i0 + r.xMax - 1) + pad,
                                     s.Cz(j0 + r.yMin) - pad, s.Cz(j0 + r.yMax - 1) + pad, into);
                    // Areas already added stay in into; the count so far is returned.
                    if (sq < 0) return total;           // no more areas could be made
                    total += sq;
                }
                if (total > made && firstLake == null) firstLake = l.Name;
            }
            return total;
        }

        /// Covers the box with squares along its longer side, each a clearing area whose radius is half the shorter
        /// side; the last square is pulled back to end at the box's end. -1 if an area could not be made.
        static int Squares(float xa, float xb, float za, float zb, List<object> into) {
            var lx = xb - xa; var lz = zb - za;
            // For a 28 × 10 box, r is 5, and squares are centred 5, 15 and 23 m along it. The last
            // is pulled back so it ends at 28.
            var side = Mathf.Min(lx, lz);
            var r = side / 2f;                       // a square's half side
            var along = lx >= lz;
            var a0 = along ? xa : za; var a1 = along ? xb : zb;
            var centre = along ? (za + zb) / 2f : (xa + xb) / 2f;
            var n = 0;
            // Advances by side, so it ends only when side > 0.
            for (var a = a0 + r; ; a += side) {
                var ac = Mathf.Min(a, a1 - r);     // the last square is set to end at the box's own end
                var area = Clearing.NewArea(along ? new Vector3(ac, 0f, centre) : new Vector3(centre, 0f, ac), r);
                if (area == null) return -1;
                into.Add(area);
                n++;
                // The 1 cm tolerance absorbs float error on the last square.
                if (ac + r >= a1 - 0.01f) break;
            }
            return n;
        }
    }
}
