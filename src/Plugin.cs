/*
 * Keeps lakes for the current world and builds and drops their water as the player moves. When a
 * new ZoneSystem instance appears, the lakes are read from the world's text file, but only where
 * LakeSync reports authority; other peers wait for LakeSync to supply them. Each frame it ticks
 * the sync, sound and bed-clearing helpers. It then advances at most one LakeBuilder, or warms
 * LakeBeds, within a millisecond budget. Every half second it drops built lakes that are far away
 * and starts building the nearest unbuilt one in range. Lakes, Tiles, _building and _loadedFor are
 * static state shared by all of these paths and by the chat-command methods. Those command methods
 * change the list and then save, broadcast or mark the map for repainting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelmeVex.Tarn
{
    /// <summary>
    /// Lakes without a terrain editor. A lake is a start point, a level and a depth (the file
    /// holds the wet area's bounding box too, for the map). Lakes near the player are built
    /// from the zone's own water template and dropped again once the player is further out.
    /// </summary>
    [BepInPlugin(Guid, "Tarn", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony id that owns every patch in the
        /// assembly.
        /// </summary>
        public const string Guid = "com.telmevex.tarn";
        public const string Version = "0.4.2";

        internal static ManualLogSource Log;
        /// <summary>
        /// Static so other types can read them; Update reads BudgetMs and BuildRange through
        /// ConfigSync.Get rather than through .Value.
        /// </summary>
        internal static ConfigEntry<float> DepthScale;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<float> BuildRange;
        internal static ConfigEntry<float> BudgetMs;
        internal static ConfigEntry<bool> ClearLakeBeds;
        internal static ConfigEntry<float> LakeBedShore;

        void Awake()
        {
            Log = Logger;
            DepthScale = Config.Bind("Look", "DepthScale", 0.5f, new ConfigDescription(
                "How deep the game's water shader thinks a lake is, as a share of its real depth. " +
                "Vanilla's colour, foam and wave size all follow depth (full colour and waves at 10 m), " +
                "so lower is calmer and greener, higher bluer and rougher. Live: `tarn depth <value>`.",
                new AcceptableValueRange<float>(0f, 3f)));
            SoundVolume = Config.Bind("Sound", "LakeVolume", 0.35f, new ConfigDescription(
                "Volume of the water sound near a lake (vanilla's ocean loop, quieter). 0 = off.",
                new AcceptableValueRange<float>(0f, 1f)));
            BuildRange = Config.Bind("Performance", "BuildRange", 400f, new ConfigDescription(
                "Lakes within this many metres of you are built; they are dropped again 150 m further out.",
                new AcceptableValueRange<float>(150f, 2000f)));
            BudgetMs = Config.Bind("Performance", "BuildBudgetMs", 2f, new ConfigDescription(
                "Milliseconds per frame spent building lakes.",
                new AcceptableValueRange<float>(0.5f, 20f)));
            ClearLakeBeds = Config.Bind("Clearing", "LakeBeds", true,
                "Keep trees, rocks, bushes and pickable debris off every lake's bed (the ground under its " +
                "water, to the shore), including lakes made with `tarn here`. Only zones generated after a " +
                "lake exists are affected. In multiplayer the SERVER's setting applies to everyone (it is " +
                "sent with the lakes).");
            LakeBedShore = Config.Bind("Clearing", "LakeBedShore", 2f, new ConfigDescription(
                "How far past the water's edge lake-bed clearing reaches, in metres. A lake's shape is " +
                "sampled every 4 m, so the edge it knows is good to about 2 m: at 0 a little may still " +
                "stand in the shallows, at the default 2 nothing does. Also what `tarn clearbeds` removes. " +
                "In multiplayer the SERVER's setting applies to everyone.",
                new AcceptableValueRange<float>(0f, 10f)));
            // ConfigSync receives the entries only after all of them are bound, so every one
            // exists when it is handed over.
            ConfigSync.Init(Config, DepthScale, SoundVolume, BuildRange, BudgetMs, ClearLakeBeds, LakeBedShore);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            TarnCommand.Register();
            Log.LogInfo($"Tarn {Version} (prototype) loaded");
        }

        void Update()
        {
            // Ticked before the world checks below, so the lake sound is updated even while no
            // world is loaded.
            LakeSound.Update(Time.deltaTime);
            ZoneSystem zones = ZoneSystem.instance;
            // With no zone system or network there is no world, and whatever the last world left
            // is unloaded. The _loadedFor check makes this happen once rather than every frame.
            if (zones == null || ZNet.instance == null)
            {
                if (_loadedFor != null) Unload();
                return;
            }
            // A different ZoneSystem instance marks a new world session, so the old lakes are
            // dropped before the new ones are loaded.
            if (zones != _loadedFor)
            {
                Unload();
                _loadedFor = zones;
                if (LakeSync.IsAuthority)
                {
                    try
                    {
                        // LoadLakes is lazy, so the file is actually read here inside the try, and
                        // a read error is logged instead of escaping Update.
                        Lakes.AddRange(LoadLakes().Select(l => new LakeRt { L = l }));
                        Log.LogInfo($"world '{WorldName()}': {Lakes.Count} lake(s) from {LakeFile()}, " +
                                    "lake beds " + (ClearLakeBeds.Value
                                        ? $"kept clear to {LakeBedShore.Value:0.#} m past the water"
                                        : "not cleared") +
                                    (ZNet.instance.IsDedicated()
                                        ? " (dedicated server: sent to players, no water built here)"
                                        : ""));
                    }
                    catch (Exception e) { Log.LogError($"loading lakes failed: {e}"); }
                }
                else
                {
                    Log.LogInfo("joined a server: waiting for its lakes");
                }
            }
            ConfigSync.Tick(Time.deltaTime);
            LakeSync.Tick(Time.deltaTime);
            ClearSync.Tick(Time.deltaTime);
            // Dedicated server too: the beds live with the terrain, which it keeps and serves.
            ClearBeds.Tick(ConfigSync.Get(BudgetMs));
            // The map waits until this world is loaded and the minimap exists. Dirty is cleared
            // before painting, so a paint that throws is not retried every frame.
            if (MapLakes.Dirty && _loadedFor == zones && Minimap.instance != null)
            {
                MapLakes.Dirty = false;
                try { MapLakes.Paint(Lakes.Select(r => r.L)); }
                catch (Exception e) { Log.LogWarning("drawing lakes on the map failed: " + e.Message); }
            }

            // Only one lake builds at a time; Step returns true once that lake is finished and is
            // expected to stop when the stopwatch passes the budget.
            if (_building != null)
            {
                Stopwatch sw = Stopwatch.StartNew();
                bool done;
                try { done = _building.Step(sw, ConfigSync.Get(BudgetMs)); }
                catch (Exception e)
                {
                    Log.LogError($"building lake '{_building.Rt.L.Name}' failed: {e}");
                    // Failed is recorded first so that List can show it. Built is set only after
                    // Drop, because Drop resets Built to false. Leaving Built true keeps the
                    // streaming pick, which only chooses unbuilt lakes, from retrying this lake
                    // forever.
                    _building.Rt.Failed = e.Message;
                    Drop(_building.Rt);
                    _building.Rt.Built = true;
                    done = true;
                }
                if (done) _building = null;
            }
            else
            {
                // Lake-bed warming only gets the budget on frames with no build running, so the
                // two never share a frame. If it throws, its state is reset.
                try { LakeBeds.Warm(Time.deltaTime, ConfigSync.Get(BudgetMs)); }
                catch (Exception e)
                {
                    Log.LogWarning("lake beds: shaping ahead failed: " + e.Message);
                    LakeBeds.Reset();
                }
            }
            // Streaming runs every 0.5 s. Other methods set the timer to 1 so that it runs on the
            // very next frame.
            _streamTimer += Time.deltaTime;
            if (_streamTimer < 0.5f) return;
            _streamTimer = 0f;
            if (!ListenerPosition(out Vector3 p)) return;
            float build = ConfigSync.Get(BuildRange);
            // Hysteresis: with the default 400 m range, lakes nearer than 400 m are built and only
            // lakes more than 550 m away are dropped, so a lake at 500 m stays however it is.
            float limit = build + 150f;
            foreach (LakeRt r in Lakes)
                if (r.Built && r.Failed == null && r.DistanceTo(p) > limit && _building?.Rt != r) Drop(r);
            if (_building == null)
            {
                LakeRt next = Lakes.Where(r => !r.Built && r.DistanceTo(p) < build).OrderBy(r => r.DistanceTo(p)).FirstOrDefault();
                // Built is set as soon as building starts, so the next pick does not choose the
                // same lake again.
                if (next != null) { _building = new LakeBuilder(next, Template()); next.Built = true; }
            }
        }

        /// <summary>Player position, or the camera on a headless server with no character.</summary>
        internal static bool ListenerPosition(out Vector3 p)
        {
            // A lake is chosen from the player first, otherwise from the main camera. A camera
            // counts only when a graphics device exists, so a headless server with no character
            // gets false and does no streaming.
            if (Player.m_localPlayer != null) { p = Player.m_localPlayer.transform.position; return true; }
            Camera cam = Camera.main;
            if (cam != null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            { p = cam.transform.position; return true; }
            p = default;
            return false;
        }

        /// <summary>
        /// Every lake of the current world, built or not; the commands below change this list
        /// directly.
        /// </summary>
        static readonly List<LakeRt> Lakes = new List<LakeRt>();
        /// <summary>
        /// Water volumes created for lakes, keyed by volume; Drop removes the entries for a lake's
        /// objects and Unload clears all of them.
        /// </summary>
        internal static readonly Dictionary<WaterVolume, Tile> Tiles = new Dictionary<WaterVolume, Tile>();

        internal sealed class Tile
        {
            public WaterVolume Volume;
            public float[] Depth;
            public Vector3 Centre;
            /// <summary>Visual copy for map fill: the collision volume goes in for a fake tile.</summary>
            public bool Visual;
        }

        /// <summary>
        /// Drops every lake before clearing the lists. It also nulls _loadedFor, so the next Update
        /// that finds a world loads it afresh.
        /// </summary>
        private static void Unload()
        {
            foreach (LakeRt r in Lakes) Drop(r);
            Lakes.Clear();
            Tiles.Clear();
            _building = null;
            _loadedFor = null;
            LakeBeds.Reset();
        }

        internal sealed class Lake
        {
            /// <summary>
            /// X and Z are a point inside the water, Level and Depth are heights in metres, and the
            /// Min/Max fields form the wet area's bounding box.
            /// </summary>
            public string Name; public float X, Z, Level;
            public float MinX, MinZ, MaxX, MaxZ, Depth;

            /// <summary>One line of the lakes file. Also the name a lake-beds bag gives its lake,
            /// so a kept bag only stays with this exact line.</summary>
            public string ToLine() => string.Join(";", Name, F(X), F(Z), F(Level), F(MinX), F(MinZ), F(MaxX), F(MaxZ), F(Depth));
            /// <summary>
            /// Invariant culture with at most three decimals, so 1234.5678 is written as
            /// "1234.568". The file and the kept-shape keys use the same rounded text.
            /// </summary>
            static string F(float v) => v.ToString("0.###", C);

            /// <summary>name;x;z;level;minX;minZ;maxX;maxZ;depth</summary>
            public static Lake Parse(string line)
            {
                // The field count is checked before any number is parsed, so a short line returns
                // null. A malformed number throws instead, and LoadLakes catches that. Fields
                // after the ninth are ignored.
                string[] p = line.Split(';');
                float F(int i) => float.Parse(p[i], NumberStyles.Float, C);
                if (p.Length < 9) return null;
                return new Lake { Name = p[0], X = F(1), Z = F(2), Level = F(3),
                    MinX = F(4), MinZ = F(5), MaxX = F(6), MaxZ = F(7), Depth = F(8) };
            }
        }

        /// <summary>
        /// A lake's runtime state: whether it is built, what it owns, and the counters that List
        /// reports.
        /// </summary>
        internal sealed class LakeRt
        {
            public Lake L;
            public bool Built;
            /// <summary>
            /// Filled while building and zeroed by Drop; List reports WetCells as 16 m2 each.
            /// </summary>
            public int WetCells, VisualTiles, Boxes;
            public string Failed;
            /// <summary>The part of the land this lake sits in, sampled once so zones it first
            /// covers became land after it are still cleared.</summary>
            public LakeShape Shape;
            /// <summary>
            /// Everything created for this lake while it is built; Drop destroys these objects and
            /// empties the list.
            /// </summary>
            public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
            public float DistanceTo(Vector3 p)
            {
                // Distance in the XZ plane from p to the bounding box, 0 when p is inside. For
                // example, with a box of X 100..200 and Z 0..50 and p at (250, 80), dx = 50 and dz
                // = 30, so the distance is about 58.3.
                float dx = Mathf.Max(0, Mathf.Max(L.MinX - p.x, p.x - L.MaxX));
                float dz = Mathf.Max(0, Mathf.Max(L.MinZ - p.z, p.z - L.MaxZ));
                return Mathf.Sqrt(dx * dx + dz * dz);
            }
        }
        internal static void Drop(LakeRt rt)
        {
            foreach (UnityEngine.Object o in rt.Owned)
            {
                // Unity's bool test skips objects that are already destroyed. Water volumes are
                // unregistered before Destroy, which Unity carries out at the end of the frame, so
                // neither dictionary keeps entries for objects that are gone.
                if (o is GameObject inst && inst)
                    foreach (WaterVolume w in inst.GetComponentsInChildren<WaterVolume>(true))
                    {
                        Tiles.Remove(w);
                        WaterAccess.CollisionOnly.Remove(w);
                    }
                if (o) Object.Destroy(o);
            }
            rt.Owned.Clear();
            // Failed is left as it is, so a lake that failed stays marked failed after being
            // dropped.
            rt.Built = false; rt.WetCells = rt.VisualTiles = rt.Boxes = 0;
        }

        internal static string WorldName()
        {
            return ZNet.instance != null ? ZNet.instance.GetWorldName() : "unknown";
        }

        internal static string LakeFile()
        {
            // One file per world, in a Tarn folder under the BepInEx config path; the name is
            // "unknown.txt" when there is no network instance.
            return Path.Combine(Paths.ConfigPath, "Tarn", WorldName() + ".txt");
        }

        private static IEnumerable<Lake> LoadLakes()
        {
            string path = LakeFile();
            // A missing file simply means the world has no lakes.
            if (!File.Exists(path)) yield break;
            foreach (string line in File.ReadAllLines(path))
            {
                // Blank lines and lines starting with # are skipped, and that includes the header
                // SaveLakes writes.
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
                Lake l = null;
                try { l = Lake.Parse(line.Trim()); }
                catch (Exception e) { Log.LogWarning($"bad lake line '{line}': {e.Message}"); }
                if (l != null) yield return l;
            }
        }

        /// <summary>Write the lakes file: what this world is built from now, and the form that
        /// `tarn list` shows and edits by hand.</summary>
        internal static void SaveLakes()
        {
            string path = LakeFile();
            // The folder is created if needed, and the whole file is rewritten from the in-memory
            // list, header first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string>
            {
                "# Tarn lakes: name;x;z;level;minX;minZ;maxX;maxZ;depth (world metres, absolute heights; x, z = a point in the water)",
            };
            lines.AddRange(Lakes.Select(l => l.L.ToLine()));
            File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>The water volume of the zone prefab, to copy. Described in the log the
        /// first time it is found.</summary>
        internal static WaterVolume Template()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // The first WaterVolume in the zone prefab, inactive objects included. This is null
            // when there is no zone system or no water, and that null is what LakeBuilder then
            // receives.
            WaterVolume v = zones != null && zones.m_zonePrefab != null
                ? zones.m_zonePrefab.GetComponentInChildren<WaterVolume>(true) : null;
            if (v != null && !_loggedTemplate)
            {
                // The flag is static, so the template is described in the log only once for the
                // whole process, however many worlds are loaded.
                _loggedTemplate = true;
                Log.LogInfo("zone water template:\n" + DescribeTemplate());
            }
            return v;
        }
        private static bool _loggedTemplate;

        /// <summary>Diagnostic only: everything about vanilla's zone water that a lake copies.</summary>
        internal static string DescribeTemplate()
        {
            ZoneSystem zones = ZoneSystem.instance;
            WaterVolume v = zones != null && zones.m_zonePrefab != null
                ? zones.m_zonePrefab.GetComponentInChildren<WaterVolume>(true) : null;
            if (!v) return "no zone water template found";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Transform prefab = zones.m_zonePrefab.transform;
            sb.Append($"zone prefab '{prefab.name}' root pos {prefab.position}\n");
            sb.Append($"water '{v.name}' pos {v.transform.position} (parent '{(v.transform.parent ? v.transform.parent.name : "-")}') " +
                      $"lossy scale {v.transform.lossyScale} layer {LayerMask.LayerToName(v.gameObject.layer)}\n");
            sb.Append($"  surfaceOffset {v.m_surfaceOffset} forceDepth {v.m_forceDepth} globalWind {v.m_useGlobalWind}\n");
            foreach (Collider c in v.GetComponents<Collider>())
                sb.Append($"  collider {c.GetType().Name}" + (c is BoxCollider b ? $" size {b.size} centre {b.center} trigger {b.isTrigger}" : "") + "\n");
            if (v.m_waterSurface)
            {
                Transform s = v.m_waterSurface.transform;
                MeshFilter mf = s.GetComponent<MeshFilter>();
                sb.Append($"surface '{s.name}' pos {s.position} (parent '{(s.parent ? s.parent.name : "-")}') " +
                          $"lossy scale {s.lossyScale} layer {LayerMask.LayerToName(s.gameObject.layer)}" +
                          (mf && mf.sharedMesh ? $" mesh centre {mf.sharedMesh.bounds.center} size {mf.sharedMesh.bounds.size}, {mf.sharedMesh.vertexCount} verts, {mf.sharedMesh.subMeshCount} submesh(es)" : "") +
                          $"; components: {string.Join(", ", s.GetComponents<Component>().Select(c => c.GetType().Name))}\n");
                foreach (Collider c in s.GetComponents<Collider>())
                    sb.Append($"  surface collider {c.GetType().Name}" + (c is BoxCollider b ? $" size {b.size} centre {b.center} trigger {b.isTrigger}" : "") + "\n");
            }
            return sb.ToString();
        }

        internal static float GroundHeight(float x, float z)
        {
            // Uses the loaded heightmap where there is one, otherwise the world generator's
            // height, and 0 when neither is available.
            if (Heightmap.GetHeight(new Vector3(x, 0f, z), out float h)) return h;
            return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
        }

        internal static int Reapply()
        {
            int n = 0;
            // Runs over a snapshot of Tiles. Destroyed volumes are skipped without being counted.
            // The first volume that fails Detect or Setup ends the loop, and the count done so far
            // is returned.
            foreach (Tile t in Tiles.Values.ToList())
            {
                if (!t.Volume) continue;
                if (!WaterAccess.Detect(t.Volume)) return n;
                if (!WaterAccess.Setup(t.Volume)) return n;
                n++;
            }
            return n;
        }

        /// <summary>Current lakes as plain Lake records, for the network.</summary>
        internal static List<Lake> CurrentLakes()
        {
            return Lakes.Select(r => r.L).ToList();
        }

        /// <summary>Raw runtime list, for chat on a local console (clients forward commands instead).</summary>
        internal static List<LakeRt> LakeList
        {
            get { return Lakes; }
        }

        /// <summary>What each lake already worked out, whatever file it came from: a change
        /// reads the file fresh and must not put lake-bed clearing through the whole shape
        /// again.</summary>
        private static Dictionary<string, LakeShape> KeptShapes()
        {
            Dictionary<string, LakeShape> kept = new Dictionary<string, LakeShape>();
            foreach (LakeRt r in Lakes)
                if (r.Shape != null && r.Shape.Done) kept[r.L.ToLine()] = r.Shape;
            // Bags a lake counted as caught could otherwise be counted twice, while a stale
            // tiling of regions that have moved on goes from clearing the land.
            LakeBeds.Reset();
            return kept;
        }

        private static LakeShape KeptShape(Dictionary<string, LakeShape> kept, Lake l)
        {
            return kept.TryGetValue(l.ToLine(), out LakeShape shape) ? shape : null;
        }

        internal static void ReplaceLakes(List<Lake> lakes, string source)
        {
            // Shapes are collected before the lakes are dropped, while the old list still holds
            // them.
            Dictionary<string, LakeShape> shapes = KeptShapes();
            foreach (LakeRt r in Lakes) Drop(r);
            Lakes.Clear();
            _building = null;
            // Unlike the command paths, this neither saves nor broadcasts; it only swaps in the
            // given lakes and asks for a rebuild on the next frame.
            Lakes.AddRange(lakes.Select(l => new LakeRt { L = l, Shape = KeptShape(shapes, l) }));
            _streamTimer = 1f;
            MapLakes.Dirty = true;
            Log.LogInfo($"{Lakes.Count} lake(s) from {source}");
        }

        /// <summary>Save, broadcast to clients, and update the map.</summary>
        private static void Changed()
        {
            // Save first, then send the same list to clients, then repaint the map.
            SaveLakes();
            LakeSync.Broadcast(CurrentLakes());
            MapLakes.Dirty = true;
        }

        internal static void Notify(string text)
        {
            try
            {
                // Any failure while showing the message is swallowed, so a notice can never break
                // the caller.
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
            }
            catch { }
        }

        /// <summary>Clients forward lake commands to the server as admin commands; returns true when forwarded.</summary>
        internal static bool Forward(string line, out string reply)
        {
            reply = null;
            // Returns false where this peer has authority or there is no network, so the caller
            // applies the command itself.
            if (LakeSync.IsAuthority || ZNet.instance == null) return false;
            ZNet.instance.RemoteCommand(line);
            reply = $"tarn: sent '{line}' to the server (admins only); the new lakes arrive in a moment";
            return true;
        }

        /// <summary>Look around p and make a lake of whatever hollow is there.</summary>
        internal static string Here(Vector3 p, float radius, float margin)
        {
            // The forwarded line is formatted in invariant culture, so the numbers parse the same
            // way on a server with any locale.
            if (Forward(string.Format(C, "tarn at {0:0.##} {1:0.##} {2:0.##} {3:0.###}", p.x, p.z, radius, margin), out string fwd)) return fwd;
            Spill.Result r = Spill.Compute(GroundHeight, p.x, p.z, radius, 2f, margin);
            // Sea level falls back to 30 m when there is no zone system.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (r == null) return "no spill found (unexpected)";
            // A level less than 0.2 m above the sea counts as the hollow draining to the sea, and
            // no lake is made.
            if (r.Level <= sea + 0.2f)
                return $"this hollow drains to the sea: it spills at {r.SpillHeight:0.0} m, the sea is {sea:0.0} m";
            if (r.WetCells == 0)
                return $"you are not in a hollow: it would spill at {r.SpillHeight:0.0} m and the ground here is higher. Stand in the low part.";
            // Takes the first unused name in the lakeN sequence; with lake1 and lake3 present, the
            // new lake becomes lake2.
            int n = 1; while (Lakes.Any(x => x.L.Name == "lake" + n)) n++;
            Lake l = new Lake { Name = "lake" + n, X = p.x, Z = p.z, Level = r.Level,
                                   MinX = r.MinX, MinZ = r.MinZ, MaxX = r.MaxX, MaxZ = r.MaxZ, Depth = r.Depth };
            // The lake is added unbuilt, and the timer set after Changed lets the next frame's
            // streaming build it if it is in range.
            Lakes.Add(new LakeRt { L = l });
            Changed();
            _streamTimer = 1f;
            return $"{l.Name}: level {r.Level:0.00} m (spills at {r.SpillHeight:0.00}), deepest {r.Depth:0.0} m, " +
                   $"{r.AreaM2:0} m2 wet. Saved to {LakeFile()}" +
                   (ClearLakeBeds.Value ? ". Trees already standing here stay; zones generated from now on keep its bed clear" : "");
        }

        internal static string Remove(string name)
        {
            if (Forward("tarn remove " + name, out string fwd)) return fwd;
            int n = 0;
            // The loop walks backwards so that RemoveAt does not skip the next entry. The builder
            // is cleared before the lake it was working on is dropped.
            for (int i = Lakes.Count - 1; i >= 0; i--)
                if (name == "all" || Lakes[i].L.Name == name)
                {
                    if (_building?.Rt == Lakes[i]) _building = null;
                    Drop(Lakes[i]);
                    Lakes.RemoveAt(i);
                    n++;
                }
            // Saves and broadcasts even when nothing matched.
            Changed();
            return $"removed {n} lake(s)";
        }

        internal static string Reload()
        {
            if (Forward("tarn reload", out string fwd)) return fwd;
            // The config file is reloaded first, then the lakes are re-read while keeping shapes
            // that match a line exactly. The list is broadcast but not saved, because it has just
            // come from that file.
            ConfigSync.ReloadFile("tarn reload");
            Dictionary<string, LakeShape> shapes = KeptShapes();
            foreach (LakeRt r in Lakes) Drop(r);
            Lakes.Clear();
            _building = null;
            Lakes.AddRange(LoadLakes().Select(l => new LakeRt { L = l, Shape = KeptShape(shapes, l) }));
            _streamTimer = 1f;
            MapLakes.Dirty = true;
            LakeSync.Broadcast(CurrentLakes());
            return $"{Lakes.Count} lake(s) read from {LakeFile()}; nearby ones rebuild now";
        }

        internal static string List(int max)
        {
            if (Lakes.Count == 0) return "no lakes in this world (" + LakeFile() + ")";
            // The result is ignored. With no listener, p is the origin and every distance is
            // measured from there.
            ListenerPosition(out Vector3 p);
            // The built count leaves out failed lakes. A status shows as failed first, then
            // building, built or not built.
            System.Text.StringBuilder sb = new System.Text.StringBuilder($"{Lakes.Count} lake(s), {Lakes.Count(r => r.Built && r.Failed == null)} built (nearest first):\n");
            foreach (LakeRt r in Lakes.OrderBy(r => r.DistanceTo(p)).Take(max))
                sb.Append($"{r.L.Name}: ({r.L.X:0}, {r.L.Z:0}) level {r.L.Level:0.0}, {r.DistanceTo(p):0} m away, " +
                          (r.Failed != null ? "FAILED: " + r.Failed : r.Built ? (_building?.Rt == r ? "building" : $"built: {r.WetCells * 16} m2, {r.VisualTiles} tiles, {r.Boxes} boxes") : "not built") + "\n");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The zone system the current list was loaded for; when it differs from
        /// ZoneSystem.instance, Update reloads.
        /// </summary>
        static ZoneSystem _loadedFor;
        static LakeBuilder _building;
        static float _streamTimer;
        /// <summary>
        /// Invariant culture for the lakes file and the forwarded commands, so decimals always use
        /// a dot.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
    }
}
