using System; using System.Collections.Generic; using System.IO; using BepInEx.Configuration;
namespace TelmeVex.Tarn {
    /// The server's Tarn settings are the only ones that count. A client's own .cfg values are used only until the
    /// server has answered. When the server's own settings change - its file is checked every few seconds and
    /// re-read when it changed, or a setting is changed in game - they are sent to every client.
    internal static class ConfigSync {
        /// <summary>
        /// Server and client must register the same name, or the settings never arrive.
        /// </summary>
        const string ConfigRpc = "com.telmevex.tarn.config";
        /// <summary>
        /// Written first in every package; a client with a different number reads nothing more and
        /// keeps its own file's values.
        /// </summary>
        const int Protocol = 1;
        static readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>What the server has sent - empty until then (until then on a client, and on the server, the local
        /// .cfg is what Tarn uses).</summary>
        static readonly Dictionary<ConfigEntryBase, object> _server = new Dictionary<ConfigEntryBase, object>();
        static ConfigFile _file;
        static ZRoutedRpc _registeredOn;
        static bool _dirty;
        static float _sinceFileCheck;
        /// <summary>
        /// default(DateTime) stands for a missing or unreadable file, so a file appearing or
        /// vanishing also counts as a change.
        /// </summary>
        static DateTime _fileTime;
        const float FileCheckEvery = 3f;

        internal static void Init(ConfigFile file, params ConfigEntryBase[] entries) {
            _file = file;
            _entries.AddRange(entries);
            // Both in-game edits and reloads only mark the set; Tick sends it, once, however many
            // settings changed.
            file.SettingChanged += (s, e) => _dirty = true;
            // Taken now so that the first poll does not see the file as changed.
            _fileTime = FileTime();
        }

        /// <summary>The value to use: the server's on a connected client (once it has answered), the local file's otherwise.</summary>
        internal static T Get<T>(ConfigEntry<T> e)
            => Connected && _server.TryGetValue(e, out var v) ? (T)v : e.Value;
        internal static bool HasServer(ConfigEntryBase e) => Connected && _server.ContainsKey(e);

        /// <summary>
        /// On the authority, or with no ZNet, the local values always apply.
        /// </summary>
        static bool Connected => ZNet.instance != null && !LakeSync.IsAuthority;

        /// <param name="dt">Seconds since the last call.</param>
        internal static void Tick(float dt) {
            var inst = ZRoutedRpc.instance;
            if (inst == null) return;
            // Each session brings a new ZRoutedRpc. Registering once per instance keeps one
            // handler per session. A failed registration is only logged.
            if (inst != _registeredOn) {
                try { inst.Register<ZPackage>(ConfigRpc, RPC_Config); } catch (Exception e) { Plugin.Log.LogWarning($"config sync: register failed: {e.Message}"); }
                // A new world (or a first connect): anything the last one sent is void.
                _registeredOn = inst;
                _server.Clear();
            }
            // Only the authority polls its file and broadcasts.
            if (!LakeSync.IsAuthority) return;
            _sinceFileCheck += dt;
            if (_sinceFileCheck >= FileCheckEvery) {
                _sinceFileCheck = 0f;
                var t = FileTime();
                if (t != _fileTime) { _fileTime = t; ReloadFile("its file changed"); }
            }
            if (_dirty) {
                _dirty = false;
                Broadcast();
            }
        }

        /// <summary>Reload the server's file into BepInEx's live entries and log what changed.</summary>
        internal static void ReloadFile(string why) {
            if (_file == null) return;
            try {
                // Serialized text before and after the reload is compared, so only entries whose
                // text changed are logged.
                var before = Snapshot();
                _file.Reload();
                // Taken again so the poll does not detect this same reload later.
                _fileTime = FileTime();
                var changed = new List<string>();
                foreach (var e in _entries)
                    if (before[e] != e.GetSerializedValue()) changed.Add(e.Definition.Key + " " + before[e] + " -> " + e.GetSerializedValue());
                if (changed.Count > 0) Plugin.Log.LogInfo($"config: re-read ({why}): " + string.Join(", ", changed));
            } catch (Exception e) { Plugin.Log.LogWarning($"config: re-reading {_file.ConfigFilePath} failed: {e.Message}"); }
        }

        static Dictionary<ConfigEntryBase, string> Snapshot() {
            var d = new Dictionary<ConfigEntryBase, string>();
            foreach (var e in _entries) d[e] = e.GetSerializedValue();
            return d;
        }

        static DateTime FileTime() {
            try {
                return _file == null || !File.Exists(_file.ConfigFilePath) ? default(DateTime) : File.GetLastWriteTimeUtc(_file.ConfigFilePath);
            } catch { return default(DateTime); }
        }

        static ZPackage Pack() {
            var pkg = new ZPackage();
            pkg.Write(Protocol);     // so a client on a different config format says so in its log instead of reading garbage
            pkg.Write(Plugin.Version);
            // The count, then section, key and value for each entry: RPC_Config reads them back in
            // this order.
            pkg.Write(_entries.Count);
            foreach (var e in _entries) {
                pkg.Write(e.Definition.Section);
                pkg.Write(e.Definition.Key);
                pkg.Write(e.GetSerializedValue());
            }
            return pkg;
        }

        internal static void SendTo(long peer) {
            if (!LakeSync.IsAuthority || ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.InvokeRoutedRPC(peer, ConfigRpc, Pack()); } catch (Exception e) { Plugin.Log.LogWarning($"config sync: sending to peer {peer} failed: {e.Message}"); }
        }

        static void Broadcast() {
            // With no peers connected nothing is sent, and _dirty was already cleared in Tick.
            if (!LakeSync.IsAuthority || ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.GetConnectedPeers().Count == 0) return;
            try {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, ConfigRpc, Pack());      // 0: everybody
                Plugin.Log.LogInfo($"config sync: sent the changed settings to {ZNet.instance.GetConnectedPeers().Count} player(s)");
            } catch (Exception e) { Plugin.Log.LogWarning($"config sync: broadcast failed: {e.Message}"); }
        }

        static void RPC_Config(long sender, ZPackage pkg) {
            if (LakeSync.IsAuthority) return;      // the same broadcast loops back to the machine that sent it
            try {
                var v = pkg.ReadInt();
                if (v != Protocol) {
                    Plugin.Log.LogWarning($"config sync: the server speaks config protocol {v}, this Tarn {Protocol} - update Tarn to match. Using this machine's settings.");
                    return;
                }
                pkg.ReadString();                  // its version, for a support question
                var n = pkg.ReadInt();
                var first = _server.Count == 0;    // the first answer is the whole server's file: the interesting log line
                // A reconnect overwrites values already held: log the change as such, not as the founding set.
                var log = new List<string>();
                // The value before this package, so Reapply runs only if the package changes it.
                var depth = Get(Plugin.DepthScale);
                for (var i = 0; i < n; i++) {
                    var section = pkg.ReadString();
                    var key = pkg.ReadString();
                    var raw = pkg.ReadString();
                    var e = _entries.Find(x => x.Definition.Section == section && x.Definition.Key == key);
                    if (e == null) continue;       // a setting this build does not have: the defaults stand, named in no error
                    // Parsed as the local entry's type. An exception ends the loop, but values
                    // stored so far stay.
                    var value = TomlTypeConverter.ConvertToValue(raw, e.SettingType);
                    // A value outside the local acceptable range is clamped to it.
                    if (e.Description?.AcceptableValues != null) value = e.Description.AcceptableValues.Clamp(value);
                    var had = _server.TryGetValue(e, out var prev);
                    _server[e] = value;
                    // Compares boxed values, so only new or changed values are logged and counted.
                    if (!had || !Equals(prev, value)) log.Add(key + " " + TomlTypeConverter.ConvertToString(value, e.SettingType));
                }
                if (log.Count > 0) Plugin.Log.LogInfo($"config sync: {(first ? "the server's settings" : "the server changed")}: " + string.Join(", ", log));
                // Only later changes notify the player; the first set is just logged.
                if (!first && log.Count > 0) Plugin.Notify($"Tarn: the server changed {log.Count} setting(s)");
                if (Get(Plugin.DepthScale) != depth) Plugin.Reapply();
            } catch (Exception e) { Plugin.Log.LogWarning("config sync: reading the server's settings failed: " + e.Message); }
        }
    }
}
