// Stand-in for the game itself (its classes live in the global namespace), which cannot be had here. Only the
// members that the plug-in calls, and what the host needs to start and leave a world, each doing the game's
// part plainly on its input: a terrain formula, 64 m zones that get vegetation once when a player comes near,
// the world's objects by zone, the water template, the map, the console, the message hud and the ocean sound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The game's start: makes a world's objects and takes them down again.</summary>
public static class Game
{
    /// <summary>Where the game keeps what it saves of a world (the map); the host sets it.</summary>
    public static string SaveFolder = ".";
    private static GameObject _root, _player;

    /// <summary>A world on this machine, the server of its session: listening on the loopback address at port where
    /// that is above 0, with these players' names as its admins. A dedicated server has no player, no camera and
    /// no graphics device.</summary>
    public static void StartWorld(string world, bool dedicated = false, int port = 0, IEnumerable<string> admins = null)
    {
        ZNet net = NewSession(true, dedicated);
        net.m_worldName = world;
        if (admins != null) net.m_adminList.AddRange(admins);
        if (port > 0) net.Listen(port);
        MakeWorld();
    }

    /// <summary>A player joining the server at host:port under its name; the world follows once the server has
    /// answered with its name.</summary>
    public static void Connect(string host, int port, string name) => NewSession(false, false).Connect(host, port, name);

    private static ZNet NewSession(bool server, bool dedicated)
    {
        LeaveWorld();
        SystemInfo.graphicsDeviceType = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        _root = new GameObject("_GameMain");
        ZNet net = _root.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_dedicated = dedicated;
        return net;
    }

    /// <summary>The world's own objects, once its name is known; a new session of routed calls with it.</summary>
    internal static void MakeWorld()
    {
        WorldGenerator.instance = new WorldGenerator();
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
        _root.AddComponent<ZoneSystem>();
        _root.AddComponent<MessageHud>();
        _root.AddComponent<Console>();
        // The game's sounds outlive its worlds.
        if (AudioMan.instance == null) new GameObject("_AudioMan").AddComponent<AudioMan>();
        if (ZNet.instance.IsDedicated()) return;
        _root.AddComponent<Minimap>();
        _player = new GameObject("Player");
        Player.m_localPlayer = _player.AddComponent<Player>();
        new GameObject("Main Camera").AddComponent<Camera>().transform.parent = _player.transform;
    }

    public static void LeaveWorld()
    {
        ZNet.instance?.Close();
        if (_root) UnityEngine.Object.Destroy(_root);
        if (_player) UnityEngine.Object.Destroy(_player);
        _root = _player = null;
        WorldGenerator.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }
}

/// <summary>The terrain: a plateau at about 60 m that tilts up to the east and falls to the 30 m sea in the west,
/// with a low shelf just above the sea, a hill, and a few closed hollows.</summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;

    private struct Bowl { public float X, Z, Radius, Depth; }
    private static readonly Bowl[] Hollows =
    {
        new Bowl { X = 0, Z = 0, Radius = 70, Depth = 14 },
        new Bowl { X = 1000, Z = 200, Radius = 60, Depth = 10 },
        new Bowl { X = 300, Z = -700, Radius = 50, Depth = 8 },
    };

    public float GetHeight(float wx, float wz)
    {
        // The plateau, rising 1 m every 100 m eastwards.
        float h = 60f + 0.01f * wx;
        // West of x = -700 a low shelf at 30.4 to 30.8 m, and west of x = -900 the sea floor.
        if (wx < -700f) h = Math.Min(h, 30.8f + (wx + 700f) * 0.002f);
        if (wx < -900f) h -= (-900f - wx) * 0.1f;
        // The hill: 40 m high, 200 m round, at (400, 400).
        float hill = 1f - Dist(wx, wz, 400f, 400f) / 200f;
        if (hill > 0f) h += 40f * hill;
        foreach (Bowl b in Hollows)
        {
            float d = Dist(wx, wz, b.X, b.Z) / b.Radius;
            if (d < 1f) h -= b.Depth * (1f - d * d);
        }
        return h;
    }

    private static float Dist(float x, float z, float cx, float cz) => (float)Math.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz));
}

/// <summary>A zone's ground. GetHeight answers only where a zone has been generated.</summary>
public sealed class Heightmap : MonoBehaviour
{
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null || WorldGenerator.instance == null || !zones.IsZoneGenerated(ZoneSystem.GetZone(worldPos))) return false;
        height = WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z);
        return true;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

/// <summary>How many zones around a sector count: the sector's own area, and the ring beyond it.</summary>
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_ignoreDistant;
    public SimulationDistance(int area, int distantArea, bool ignoreDistant) { m_area = area; m_distantArea = distantArea; m_ignoreDistant = ignoreDistant; }
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every machine and run (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

/// <summary>What vegetation a zone can get: one prefab a kind.</summary>
public sealed class ZoneVegetation
{
    public GameObject m_prefab;
}

/// <summary>The zones of the world: each 64 m zone is generated once, when it comes within m_activeArea zones of
/// the player or, on a server, of a peer, and gets its vegetation then.</summary>
public sealed class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem _instance;
    public static ZoneSystem instance => _instance ? _instance : null;

    public const float ZoneSize = 64f;
    public GameObject m_zonePrefab;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private readonly HashSet<Vector2i> _generated = new HashSet<Vector2i>();

    public sealed class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;
        public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; }
        /// <summary>The square of half side m_radius around the centre, on the ground plane.</summary>
        public bool Contains(Vector3 p) => Math.Abs(p.x - m_center.x) < m_radius && Math.Abs(p.z - m_center.z) < m_radius;
    }

    private void Awake()
    {
        _instance = this;
        // Prefabs are kept with the world, out of the scene.
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        prefabs.transform.parent = transform;
        foreach (string kind in new[] { "Beech", "Pine", "Rock", "Bush", "Pickable_Branch" })
        {
            m_vegetation.Add(new ZoneVegetation { m_prefab = new GameObject(kind) });
            m_vegetation.Last().m_prefab.transform.parent = prefabs.transform;
        }
        m_zonePrefab = MakeZonePrefab();
        m_zonePrefab.transform.parent = prefabs.transform;
    }

    /// <summary>The zone prefab: its heightmap, its water volume (a trigger box, surface 30 m up) and beside it
    /// the water surface, a grid mesh over the 64 m zone.</summary>
    private GameObject MakeZonePrefab()
    {
        var root = new GameObject("_Zone");
        new GameObject("Terrain").AddComponent<Heightmap>().transform.parent = root.transform;
        var water = new GameObject("WaterVolume") { layer = 4 };
        water.transform.parent = root.transform;
        var box = water.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(ZoneSize, m_waterLevel, ZoneSize);
        box.center = new Vector3(0f, m_waterLevel / 2f, 0f);
        var surface = new GameObject("WaterSurface") { layer = 4 };
        surface.transform.parent = root.transform;
        surface.transform.localPosition = new Vector3(0f, m_waterLevel, 0f);
        const int n = 16;
        var mesh = new Mesh { name = "water grid" };
        var v = new List<Vector3>();
        var tri = new List<int>();
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++)
                v.Add(new Vector3(-ZoneSize / 2f + i * ZoneSize / n, 0f, -ZoneSize / 2f + j * ZoneSize / n));
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                int a = j * (n + 1) + i;
                tri.AddRange(new[] { a, a + n + 1, a + 1, a + 1, a + n + 1, a + n + 2 });
            }
        mesh.vertices = v.ToArray();
        mesh.SetTriangles(tri, 0);
        surface.AddComponent<MeshFilter>().sharedMesh = mesh;
        surface.AddComponent<MeshRenderer>().material = new Material("water");
        var wv = water.AddComponent<WaterVolume>();
        wv.m_waterSurface = surface.GetComponent<MeshRenderer>();
        wv.m_heightmap = root.GetComponentInChildren<Heightmap>(true);
        wv.m_surfaceOffset = m_waterLevel;
        return root;
    }

    public static Vector2i GetZone(Vector3 p) => new Vector2i((int)Math.Floor((p.x + ZoneSize / 2f) / ZoneSize), (int)Math.Floor((p.z + ZoneSize / 2f) / ZoneSize));
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);
    public bool IsZoneGenerated(Vector2i id) => _generated.Contains(id);

    private void Update()
    {
        var around = new List<Vector3>();
        if (Player.m_localPlayer != null) around.Add(Player.m_localPlayer.transform.position);
        if (ZNet.instance != null && ZNet.instance.IsServer()) around.AddRange(ZNet.instance.GetPeers().Select(p => p.GetRefPos()));
        foreach (Vector3 p in around)
        {
            Vector2i c = GetZone(p);
            for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
                for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                {
                    var id = new Vector2i(c.x + dx, c.y + dy);
                    if (!_generated.Add(id)) continue;
                    PlaceVegetation(id, GetZonePos(id), new List<ClearArea>());
                }
        }
    }

    /// <summary>Vegetation on a 4 m grid, a little jittered, over the zone's ground above the sea; about half the
    /// points get an object of one of the kinds, with no creator. No point inside a clear area gets one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceVegetation(Vector2i zoneID, Vector3 zoneCenterPos, List<ClearArea> clearAreas)
    {
        for (int j = 0; j < 16; j++)
            for (int i = 0; i < 16; i++)
            {
                int seed = $"{zoneID.x},{zoneID.y},{i},{j}".GetStableHashCode();
                if ((seed & 1) == 0) continue;
                float x = zoneCenterPos.x - 30f + i * 4f + ((seed >> 4) & 7) * 0.25f - 0.875f;
                float z = zoneCenterPos.z - 30f + j * 4f + ((seed >> 8) & 7) * 0.25f - 0.875f;
                float h = WorldGenerator.instance.GetHeight(x, z);
                if (h < m_waterLevel + 0.5f) continue;
                var p = new Vector3(x, h, z);
                if (clearAreas.Any(a => a.Contains(p))) continue;
                GameObject kind = m_vegetation[(int)((uint)seed >> 12) % m_vegetation.Count].m_prefab;
                ZDOMan.instance.CreateNewZDO(p, kind.name.GetStableHashCode());
            }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>One object of the world, as the game keeps it.</summary>
public sealed class ZDO
{
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    internal int Prefab;
    internal Vector3 Position;
    internal long Owner;
    internal bool Valid = true;

    public int GetPrefab() => Prefab;
    public Vector3 GetPosition() => Position;
    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public void Set(int hash, long value) => _longs[hash] = value;
    public bool IsValid() => Valid;
    public bool IsOwner() => Owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => Owner = uid;
}

/// <summary>The world's objects, kept by zone.</summary>
public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static readonly long SessionID = new System.Random().Next(1, int.MaxValue) * 1000L + System.Diagnostics.Process.GetCurrentProcess().Id % 1000;
    private readonly Dictionary<Vector2i, List<ZDO>> _bySector = new Dictionary<Vector2i, List<ZDO>>();

    public static long GetSessionID() => SessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var z = new ZDO { Prefab = prefab, Position = position, Owner = SessionID };
        Vector2i s = ZoneSystem.GetZone(position);
        if (!_bySector.TryGetValue(s, out List<ZDO> list)) _bySector[s] = list = new List<ZDO>();
        list.Add(z);
        return z;
    }

    /// <summary>The objects of the zones within area.m_area of sector; with a second list, those of the ring out
    /// to area.m_distantArea go there.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int reach = distantSectorObjects != null && !area.m_ignoreDistant ? Math.Max(area.m_area, area.m_distantArea) : area.m_area;
        for (int dy = -reach; dy <= reach; dy++)
            for (int dx = -reach; dx <= reach; dx++)
                if (_bySector.TryGetValue(new Vector2i(sector.x + dx, sector.y + dy), out List<ZDO> list))
                    (Math.Abs(dx) <= area.m_area && Math.Abs(dy) <= area.m_area ? sectorObjects : distantSectorObjects).AddRange(list);
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        zdo.Valid = false;
        if (_bySector.TryGetValue(ZoneSystem.GetZone(zdo.Position), out List<ZDO> list)) list.Remove(zdo);
    }
}

/// <summary>The player: stands on the ground wherever it is put.</summary>
public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void Update()
    {
        Vector3 p = transform.position;
        if (!Heightmap.GetHeight(p, out float h) && WorldGenerator.instance != null) h = WorldGenerator.instance.GetHeight(p.x, p.z);
        transform.position = new Vector3(p.x, h, p.z);
    }
}

/// <summary>A body of water. When it starts it works out how deep the water is at its four corners, as the
/// shader's share of 10 m, and gives its surface's material those depths.</summary>
public sealed class WaterVolume : MonoBehaviour
{
    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public bool m_useGlobalWind = true;
    public float m_surfaceOffset;
    /// <summary>Corners in order (-x,+z), (+x,+z), (+x,-z), (-x,-z).</summary>
    public float[] m_normalizedDepth = new float[4];

    private void Start()
    {
        DetectWaterDepth();
        SetupMaterial();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DetectWaterDepth()
    {
        var depth = new float[4];
        if (m_forceDepth >= 0f)
            for (int i = 0; i < 4; i++) depth[i] = m_forceDepth / 10f;
        else if (m_heightmap != null)
        {
            BoxCollider box = GetComponent<BoxCollider>();
            Vector3 half = Vector3.Scale(box != null ? box.size : Vector3.one * ZoneSystem.ZoneSize, transform.lossyScale) * 0.5f;
            Vector3 c = transform.position;
            float level = c.y + m_surfaceOffset;
            float[] sx = { -1, 1, 1, -1 }, sz = { 1, 1, -1, -1 };
            for (int i = 0; i < 4; i++)
            {
                var p = new Vector3(c.x + sx[i] * half.x, 0f, c.z + sz[i] * half.z);
                if (!Heightmap.GetHeight(p, out float ground)) ground = level;
                depth[i] = Math.Max(0f, level - ground) / 10f;
            }
        }
        m_normalizedDepth = depth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupMaterial()
    {
        if (m_waterSurface == null || m_waterSurface.material == null) return;
        m_waterSurface.material.SetFloatArray("_depth", m_normalizedDepth);
        m_waterSurface.material.SetFloatArray("_useGlobalWind", new[] { m_useGlobalWind ? 1f : 0f });
    }
}

/// <summary>Messages in a corner of the screen: here, lines on standard output.</summary>
public sealed class MessageHud : MonoBehaviour
{
    private static MessageHud _instance;
    public static MessageHud instance => _instance ? _instance : null;
    public enum MessageType { TopLeft = 1 }
    private void Awake() => _instance = this;
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine($"[hud {type}] {text}");
}

/// <summary>The game's sounds; its ocean loop is a blank placeholder clip here.</summary>
public sealed class AudioMan : MonoBehaviour
{
    private static AudioMan _instance;
    public static AudioMan instance => _instance ? _instance : null;
    public AudioClip m_oceanLoop = new AudioClip("ocean loop (blank placeholder)");
    private void Awake() => _instance = this;
}

/// <summary>The game's console: commands registered by name, typed lines run, answers printed.</summary>
public sealed class Console : MonoBehaviour
{
    private static Console _instance;
    public static Console instance => _instance ? _instance : null;
    private static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Everything printed, oldest first.</summary>
    public readonly List<string> m_output = new List<string>();

    /// <summary>A command: made once, it is known to every console from then on. Its action gets the words after
    /// the command's name and answers with the text to print.</summary>
    public sealed class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly Func<string[], string> Action;
        public ConsoleCommand(string command, string description, Func<string[], string> action)
        {
            Command = command; Description = description; Action = action;
            Commands[command] = this;
        }
    }

    private void Awake() => _instance = this;

    public void Print(string text)
    {
        m_output.Add(text);
        System.Console.WriteLine("[console] " + text.Replace("\n", "\n[console] "));
    }

    /// <summary>Runs a typed line; false when no command of that name is known.</summary>
    public bool TryRunCommand(string line)
    {
        string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        if (!Commands.TryGetValue(words[0], out ConsoleCommand c))
        {
            Print($"unknown command '{words[0]}'");
            return false;
        }
        string answer = c.Action(words.Skip(1).ToArray());
        if (!string.IsNullOrEmpty(answer)) Print(answer);
        return true;
    }
}

/// <summary>The world map: textures of the terrain's height (metres in r) and of its forest, made once a world
/// and kept in the save folder, read back from there on the next start.</summary>
public sealed class Minimap : MonoBehaviour
{
    private static Minimap _instance;
    public static Minimap instance => _instance ? _instance : null;
    public int m_textureSize = 256;
    public float m_pixelSize = 16f;
    private Texture2D m_heightTexture;
    private Texture2D m_forestMaskTexture;

    private void Awake() => _instance = this;

    private void Start()
    {
        m_heightTexture = new Texture2D(m_textureSize, m_textureSize);
        m_forestMaskTexture = new Texture2D(m_textureSize, m_textureSize);
        if (TryLoadMinimapTextureData()) return;
        GenerateWorldMap();
        SaveMinimapTextureData();
    }

    private string MapFile() => Path.Combine(Game.SaveFolder, ZNet.instance.GetWorldName() + ".map");

    /// <summary>Each pixel's height at its centre in r; the forest mask marks ground from 35 to 80 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateWorldMap()
    {
        int half = m_textureSize / 2;
        var h = new Color[m_textureSize * m_textureSize];
        var f = new Color[h.Length];
        for (int i = 0; i < m_textureSize; i++)
            for (int j = 0; j < m_textureSize; j++)
            {
                float height = WorldGenerator.instance.GetHeight((j - half + 0.5f) * m_pixelSize, (i - half + 0.5f) * m_pixelSize);
                h[i * m_textureSize + j] = new Color(height, 0f, 0f);
                f[i * m_textureSize + j] = new Color(height > 35f && height < 80f ? 1f : 0f, 0f, 0f);
            }
        m_heightTexture.SetPixels(h); m_heightTexture.Apply();
        m_forestMaskTexture.SetPixels(f); m_forestMaskTexture.Apply();
    }

    private void SaveMinimapTextureData()
    {
        Directory.CreateDirectory(Game.SaveFolder);
        using (var w = new BinaryWriter(File.Create(MapFile())))
        {
            w.Write(m_textureSize);
            foreach (Texture2D t in new[] { m_heightTexture, m_forestMaskTexture })
                foreach (Color c in t.GetPixels()) w.Write(c.r);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryLoadMinimapTextureData()
    {
        if (!File.Exists(MapFile())) return false;
        using (var r = new BinaryReader(File.OpenRead(MapFile())))
        {
            if (r.ReadInt32() != m_textureSize) return false;
            foreach (Texture2D t in new[] { m_heightTexture, m_forestMaskTexture })
            {
                var px = new Color[m_textureSize * m_textureSize];
                for (int i = 0; i < px.Length; i++) px[i] = new Color(r.ReadSingle(), 0f, 0f);
                t.SetPixels(px); t.Apply();
            }
        }
        return true;
    }
}
