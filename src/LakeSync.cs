using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelmeVex.Tarn
{
    internal static class LakeSync
    {
        internal const string RequestRpc = "com.telmevex.tarn.request";
        internal const string LakesRpc = "com.telmevex.tarn.lakes";
        private const int Protocol = 1;
        internal const float MaxShore = 10f;

        // Ask again every few seconds until the server answers, up to a cap.
        private const float AskEvery = 4f;
        private const int GiveUpAfter = 15;     // ~60 s; then say so and play without lakes

        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// This starts at AskEvery, so the first request goes out on the first tick that has a
        /// server peer.
        /// </summary>
        private static float _sinceAsk = AskEvery;
        private static int _asks;
        internal static bool Answered { get; private set; }
        internal static bool GaveUp { get; private set; }
        private static bool _warnedVersion;
        private static bool _serverLakeBeds;
        private static float _serverShore = ShoreBefore041;
        private const float ShoreBefore041 = 2f;   // what Tarn always used
        internal static bool IsAuthority => ZNet.instance != null && ZNet.instance.IsServer();

        /// Whether lake beds are kept clear: this machine's setting on the server, the
        /// server's on a client once it has answered.
        internal static bool LakeBedsOn =>
            IsAuthority ? Plugin.ClearLakeBeds.Value
            : ConfigSync.HasServer(Plugin.ClearLakeBeds) ? Answered && ConfigSync.Get<bool>(Plugin.ClearLakeBeds)
            : Answered && _serverLakeBeds;

        /// The shore the server wants; a server that sends none gets the 2 m Tarn always had.
        internal static float LakeBedShore =>
            !IsAuthority && !ConfigSync.HasServer(Plugin.LakeBedShore) ? _serverShore
            : ConfigSync.Get<float>(Plugin.LakeBedShore);

        internal static void Tick(float dt)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            if (rpc != _registeredOn)
            {
                try { rpc.Register(RequestRpc, RPC_Request); rpc.Register<ZPackage>(LakesRpc, RPC_Lakes); }
                catch (Exception e) { Plugin.Log.LogWarning("lake sync: register failed: " + e.Message); }
                // A new ZRoutedRpc instance means a new session. Handlers are registered on it,
                // and every answer flag resets, including the once-per-session version warning.
                _registeredOn = rpc; _asks = 0; _sinceAsk = AskEvery;
                GaveUp = _warnedVersion = _serverLakeBeds = Answered = false;
                _serverShore = ShoreBefore041;
            }
            // The server never asks; a client stops once it is answered or has given up.
            if (IsAuthority || Answered || GaveUp) return;
            if (ZNet.instance.GetServerPeer() == null) return;   // the socket is not open yet
            _sinceAsk += dt;
            if (_sinceAsk < AskEvery) return;
            _sinceAsk = 0f;
            // _asks counts tries. The 16th due tick gives up, after 15 requests about 4 s apart.
            if (++_asks > GiveUpAfter)
            {
                GaveUp = true;
                Plugin.Log.LogWarning("lake sync: the server never sent its lakes - is Tarn installed on the server? No lakes this session.");
                return;
            }
            try { rpc.InvokeRoutedRPC(RequestRpc); }
            catch (Exception e) { Plugin.Log.LogWarning("lake sync: asking the server failed: " + e.Message); }
        }

        private static ZPackage Pack(IEnumerable<Plugin.Lake> lakes)
        {
            var lines = new List<string>();
            foreach (var l in lakes) lines.Add(l.ToLine());
            var p = new ZPackage();
            // The field order here must match the reads in RPC_Lakes exactly.
            p.Write(Protocol);
            p.Write(Plugin.Version);
            p.Write(Plugin.WorldName());
            p.Write(lines.Count);
            foreach (var ln in lines) p.Write(ln);
            // Appended rather than woven through: a peer from 0.3.x simply never reads these.
            p.Write(Plugin.ClearLakeBeds.Value);
            p.Write(Plugin.LakeBedShore.Value);
            return p;
        }

        /// Sends the lakes to every connected peer.
        internal static void Broadcast(IEnumerable<Plugin.Lake> lakes)
        {
            var rpc = ZRoutedRpc.instance;
            // Nothing is sent while no peer is connected.
            if (!IsAuthority || rpc == null || ZNet.instance.GetConnectedPeers().Count == 0) return;
            try { rpc.InvokeRoutedRPC(0L, LakesRpc, Pack(lakes)); }
            catch (Exception e) { Plugin.Log.LogWarning("lake sync: broadcast failed: " + e.Message); }
        }

        private static void RPC_Request(long sender)
        {
            // Only the server answers requests; a client ignores them.
            if (!IsAuthority) return;
            try
            {
                // New peers want our config; send it now they know us.
                ConfigSync.SendTo(sender);
                var list = Plugin.CurrentLakes();
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, LakesRpc, Pack(list));
                Plugin.Log.LogInfo($"lake sync: sent {list.Count} lake(s) to peer {sender}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"lake sync: answering peer {sender} failed: {e.Message}"); }
        }

        private static void RPC_Lakes(long sender, ZPackage pkg)
        {
            if (IsAuthority) return;
            try
            {
                int proto = pkg.ReadInt();
                if (proto != Protocol)
                {
                    Plugin.Log.LogWarning($"lake sync: the server speaks lake protocol {proto}, this Tarn {Protocol} - update Tarn to match. No lakes.");
                    GaveUp = true;   // no point asking a server that will keep disagreeing
                    return;
                }
                string version = pkg.ReadString();
                string world = pkg.ReadString();
                int n = pkg.ReadInt();
                var got = new List<Plugin.Lake>(n);
                // All n strings are read even when Parse rejects one, so later fields stay
                // aligned. Rejected lakes are dropped.
                for (int i = 0; i < n; i++)
                { var l = Plugin.Lake.Parse(pkg.ReadString()); if (l != null) got.Add(l); }

                // Bed settings after the lakes, and only while something is left to read:
                // a peer from 0.3.x sends neither.
                bool beds = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                // The && reads the bool only when bytes remain. A package with the bool but no
                // float gets the 2 m shore.
                float shore = pkg.GetPos() < pkg.Size() ? pkg.ReadSingle() : ShoreBefore041;

                // Warn once per session. A differing version alone does not stop the lakes
                // loading.
                if (version != Plugin.Version && !_warnedVersion)
                {
                    _warnedVersion = true;
                    Plugin.Log.LogWarning($"lake sync: the server runs Tarn {version}, this client {Plugin.Version}. It works while the protocol matches; update to match.");
                }
                // Only answers after the first one, such as a later Broadcast, raise a notice.
                bool first = !Answered;
                // The shore is clamped to 0..10 m: 15 becomes 10 and -1 becomes 0.
                _serverLakeBeds = beds; _serverShore = Mathf.Clamp(shore, 0f, MaxShore); Answered = true;
                Plugin.ReplaceLakes(got, "the server (" + world + "), lake beds " + (beds ? $"kept clear to {_serverShore:0.#} m past the water" : "not cleared"));
                if (!first) Plugin.Notify($"Tarn: the server changed its lakes ({got.Count})");
            }
            catch (Exception e) { Plugin.Log.LogWarning("lake sync: reading the server's lakes failed: " + e.Message); }
        }
    }
}
