/*
 * Runs the lake-bed command as one job spread over several ticks. Command either forwards the
 * request to the server or calls Start, which stores a single pending Job holding the matched
 * lakes. Tick re-registers both RPCs whenever the routed RPC instance changes, then drives Advance
 * under a time budget. Advance shapes each lake, scans one lake per tick for vegetation that has
 * no creator, and only at the end destroys what it found, if confirm was given. Report builds the
 * summary, and Reply sends it to the local console or back to the peer that asked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TelmeVex.Tarn
{
    /// `tarn clearbeds <lake|all> [confirm]`: counts the trees, rocks, bushes and pickables standing
    /// on the bed of one lake or of all of them, and with confirm removes them. Only objects without
    /// a creator are touched, so anything a player built stays. Lakes whose shape is not known yet
    /// are shaped first, a little per tick. On a client the command goes to the server, which checks
    /// the adminlist; the answer is printed in the console.
    internal static class ClearBeds
    {
        // Reused for the objects of each zone that is scanned.
        private static readonly List<ZDO> _sector = new List<ZDO>();
        /// <summary>
        /// Passed to every FindSectorObjects call in Scan, so each call is asked for a single zone;
        /// Scan's own loop walks all the zones the lake covers.
        /// </summary>
        private static readonly SimulationDistance JustTheZone = new SimulationDistance(0, 0, true);
        /// <summary>
        /// The request carries the target and the confirm flag. The reply carries only the text to
        /// print.
        /// </summary>
        private const string RequestRpc = "com.telmevex.tarn.clearbeds";
        private const string ReplyRpc = "com.telmevex.tarn.clearbedsreply";

        /// <summary>
        /// The state of one run, kept across ticks. Shaped and Scanned are cursors into Lakes, so a
        /// run interrupted by the budget resumes where it stopped. Found is a set, so an object
        /// inside the padded range of two lakes is kept once. PerLake only gets lakes with at least
        /// one find. Started times the whole run, including the ticks spent shaping.
        /// </summary>
        private sealed class Job
        {
            public string Target;
            public bool Confirm;
            /// 0 runs the answer in the local console; anything else is routed back to that peer.
            public long Requester;
            public List<Plugin.LakeRt> Lakes;
            public int Shaped, Scanned;
            public Dictionary<int, string> Vegetation;
            public readonly HashSet<ZDO> Found = new HashSet<ZDO>();
            public readonly Dictionary<string, int> PerLake = new Dictionary<string, int>();
            public readonly List<string> Dry = new List<string>();
            public readonly Stopwatch Started = Stopwatch.StartNew();
        }

        /// <summary>
        /// Null means idle. Start refuses while a job is set, and the job is cleared before the
        /// removal step or when a step throws.
        /// </summary>
        private static Job _job;
        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on. A different instance means
        /// a new session.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        internal static void Tick(float budgetMs)
        {
            var rpc = ZRoutedRpc.instance;
            // A new instance gets both handlers and drops any running job without a reply.
            // _registeredOn is set even if registering throws, so the same instance is not tried
            // again.
            if (rpc != null && !ReferenceEquals(rpc, _registeredOn))
            {
                try
                {
                    rpc.Register<string, bool>(RequestRpc, RPC_Request);
                    rpc.Register<string>(ReplyRpc, RPC_Reply);
                }
                catch (Exception e) { Plugin.Log.LogWarning("clearbeds: register failed: " + e.Message); }
                _registeredOn = rpc;
                _job = null;
            }
            if (_job == null) { return; }
            // Captured before Advance because Advance may set _job to null. The catch still needs
            // the requester and target of the job that failed.
            var j = _job;
            try { Advance(budgetMs); }
            catch (Exception e)
            {
                // Clearing the job stops the failing step from being retried every tick. Objects
                // destroyed before the throw stay destroyed.
                _job = null;
                Reply(j.Requester, "tarn clearbeds " + j.Target + ": failed (" + e.Message + "); nothing more was removed");
                Plugin.Log.LogError("clearbeds: " + e);
            }
        }

        /// On a client the request goes to the server, which checks the adminlist and answers with
        /// RPC_Reply; where this peer is the authority the job starts here.
        internal static string Command(string target, bool confirm)
        {
            // An empty target only returns the usage text and starts no job.
            if (string.IsNullOrEmpty(target))
            {
                return "tarn clearbeds <lake|all> - count the trees, rocks, bushes and pickables standing on lake beds in explored ground\n"
                     + "tarn clearbeds <lake|all> confirm - remove them (admins only on a server; cannot be undone)";
            }
            if (!LakeSync.IsAuthority)
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null || ZNet.instance == null || ZNet.instance.GetServerPeer() == null)
                {
                    return "tarn clearbeds: not connected";
                }
                // Confirm is forwarded as given; the server decides whether the sender may use it.
                // The final result arrives later through RPC_Reply.
                rpc.InvokeRoutedRPC(RequestRpc, target, confirm);
                return "tarn clearbeds: sent to the server (admins only); the answer arrives here";
            }
            // Requester 0 marks the local console as the one to answer.
            return Start(target, confirm, 0);
        }

        private static string Start(string target, bool confirm, long requester)
        {
            // Only one job runs at a time. A second command is turned away rather than queued.
            if (_job != null) { return "tarn clearbeds: busy with '" + _job.Target + "', try again in a moment"; }
            if (WorldGenerator.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                return "tarn clearbeds: no world loaded";
            }
            // "all" is matched without regard to case. Any other target matches every lake of that
            // name, so duplicate names are all included.
            var lakes = target.Equals("all", StringComparison.OrdinalIgnoreCase)
                ? Plugin.LakeList.ToList()
                : Plugin.LakeList.Where(r => r.L.Name.Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
            if (lakes.Count == 0) { return "tarn clearbeds: no lake named '" + target + "' (tarn list shows the nearest)"; }
            // Nothing runs yet; the first step happens on the next Tick.
            _job = new Job { Target = target, Confirm = confirm, Requester = requester, Lakes = lakes };
            // Only used for the message; lakes without a finished shape are counted so the user
            // knows shaping comes first.
            var toShape = lakes.Count(r => r.Shape == null || !r.Shape.Done);
            Plugin.Log.LogInfo("clearbeds: " + (confirm ? "removing" : "counting") + " on " + lakes.Count + " lake bed(s) for "
                + (requester == 0 ? "the local console" : "peer " + requester));
            return "tarn clearbeds " + target + ": " + (confirm ? "removing" : "counting") + " on " + lakes.Count + " lake bed(s)"
                + (toShape > 0 ? ", shaping " + toShape + " first" : "") + "; the result follows in a moment";
        }

        /// <summary>
        /// Works in three phases: shape every lake, scan one lake per call, then report and
        /// optionally remove. Each call returns as soon as it has done its share.
        /// </summary>
        private static void Advance(float budgetMs)
        {
            var j = _job;
            var world = WorldGenerator.instance;
            // If the world unloads mid-job, the job is dropped. Nothing was removed yet, because
            // removal only happens in the last phase.
            if (world == null || ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                _job = null;
                Reply(j.Requester, "tarn clearbeds " + j.Target + ": the world went away; nothing was removed");
                return;
            }
            // The budget is only checked between SampleRow calls, so Flood and Scan always run in
            // full once reached. For example, with a 2 ms budget and rows taking 0.5 ms, about
            // four rows are sampled per tick.
            var sw = Stopwatch.StartNew();
            while (j.Shaped < j.Lakes.Count)
            {
                var rt = j.Lakes[j.Shaped];
                // The new shape is stored on the lake, so later calls and later jobs reuse it.
                var shape = rt.Shape ?? (rt.Shape = new LakeShape(rt.L));
                while (!shape.Sampled)
                {
                    if (sw.Elapsed.TotalMilliseconds >= budgetMs) { return; }
                    shape.SampleRow(world);
                }
                if (!shape.Done) { shape.Flood(); }
                // The cursor moves only after flooding, so a lake left half-sampled is resumed on
                // the next tick.
                j.Shaped++;
            }
            // Looked up once per job, after shaping. It serves both as the filter in Scan and as
            // the name table in Report.
            if (j.Vegetation == null) { j.Vegetation = VegetationPrefabs(); }
            if (j.Scanned < j.Lakes.Count)
            {
                // Exactly one lake per tick, with no budget check, then return.
                Scan(j, j.Lakes[j.Scanned++]);
                return;
            }
            // Cleared before destroying, so a new command can start even if the loop below throws.
            _job = null;
            var removed = 0;
            if (j.Confirm)
            {
                var me = ZDOMan.GetSessionID();
                foreach (var z in j.Found)
                {
                    // An object that became invalid after the scan is skipped and not counted in
                    // removed.
                    if (!z.IsValid()) { continue; }
                    // Another peer may own the object; take it over before destroying it.
                    if (!z.IsOwner()) { z.SetOwner(me); }
                    ZDOMan.instance.DestroyZDO(z);
                    removed++;
                }
            }
            Reply(j.Requester, Report(j, removed));
        }

        /// <summary>
        /// Maps the stable hash of each vegetation prefab name to that name, which lets it be
        /// compared with ZDO.GetPrefab. Null entries are skipped, and equal names collapse into one
        /// key.
        /// </summary>
        private static Dictionary<int, string> VegetationPrefabs()
        {
            var d = new Dictionary<int, string>();
            foreach (var v in ZoneSystem.instance.m_vegetation)
            {
                if (v != null && v.m_prefab != null) { d[v.m_prefab.name.GetStableHashCode()] = v.m_prefab.name; }
            }
            return d;
        }

        /// <summary>
        /// Visits every zone from the one holding the shape's first cell, minus Pad, to the one
        /// holding its last cell, plus Pad, both bounds inclusive.
        /// </summary>
        private static void Scan(Job j, Plugin.LakeRt rt)
        {
            var shape = rt.Shape;
            // A lake without a shape, or whose shaping failed, is listed as dry and reported as
            // skipped.
            if (shape == null || shape.Failed != null) { j.Dry.Add(rt.L.Name); return; }
            var pad = LakeBeds.Pad;
            var lo = ZoneSystem.GetZone(new Vector3(shape.X0 - pad, 0, shape.Z0 - pad));
            var hi = ZoneSystem.GetZone(new Vector3(shape.Cx(shape.Nx - 1) + pad, 0, shape.Cz(shape.Nz - 1) + pad));
            var found = 0;
            for (var zy = lo.y; zy <= hi.y; zy++)
            {
                for (var zx = lo.x; zx <= hi.x; zx++)
                {
                    // The shared list is cleared before every zone, so results never carry over
                    // from one zone to the next.
                    _sector.Clear();
                    ZDOMan.instance.FindSectorObjects(new Vector2s(zx, zy), JustTheZone, _sector, null);
                    foreach (var z in _sector)
                    {
                        if (z == null || !j.Vegetation.ContainsKey(z.GetPrefab())) { continue; }
                        // Only objects nobody created: whatever a player built carries a creator.
                        if (z.GetLong(ZDOVars.s_creator, 0L) != 0) { continue; }
                        var p = z.GetPosition();
                        // Add returns false for an object already found under an earlier lake, so
                        // that object counts only for the first lake scanned. For example, in the
                        // overlap of lakes A and B, with A scanned first, it counts for A.
                        if (shape.InBed(p.x, p.z, pad) && j.Found.Add(z)) { found++; }
                    }
                }
            }
            if (found > 0) { j.PerLake[rt.L.Name] = found; }
        }

        /// <summary>
        /// Groups finds by prefab hash, names each group from Vegetation or falls back to the hash
        /// number, and sorts the groups by count. With 12 kinds, 8 are named and ", and 4 more
        /// kind(s)" follows. A per-lake line appears only when more than one lake had finds, and
        /// lists at most 10 lakes.
        /// </summary>
        private static string Report(Job j, int removed)
        {
            var kinds = j.Found.GroupBy(z => z.GetPrefab())
                .Select(g => (Name: j.Vegetation.TryGetValue(g.Key, out var n) ? n : g.Key.ToString(), Count: g.Count()))
                .OrderByDescending(k => k.Count)
                .ToList();
            var b = new StringBuilder("tarn clearbeds " + j.Target + ": ");
            if (j.Found.Count == 0)
            {
                // Dry lakes are left out of the count of lake beds checked.
                b.Append("nothing stands on " + (j.Lakes.Count - j.Dry.Count) + " lake bed(s) in explored ground");
            }
            else
            {
                // With confirm, removed can be lower than Found.Count when objects became invalid
                // before the removal.
                b.Append(j.Confirm ? "removed " + removed + " object(s)" : j.Found.Count + " object(s) stand on the bed(s)");
                b.Append(": ").Append(string.Join(", ", kinds.Take(8).Select(k => k.Name + " x" + k.Count)));
                if (kinds.Count > 8) { b.Append(", and " + (kinds.Count - 8) + " more kind(s)"); }
                if (j.PerLake.Count > 1)
                {
                    b.Append("\n  by lake: ").Append(string.Join(", ",
                        j.PerLake.OrderByDescending(kv => kv.Value).Take(10).Select(kv => kv.Key + " " + kv.Value)));
                    if (j.PerLake.Count > 10) { b.Append(", and " + (j.PerLake.Count - 10) + " more"); }
                }
                if (!j.Confirm) { b.Append("\n  run `tarn clearbeds " + j.Target + " confirm` to remove them (cannot be undone)"); }
            }
            if (j.Dry.Count > 0)
            {
                // The count covers every dry lake, but at most five names are listed.
                b.Append("\n  skipped " + j.Dry.Count + " lake(s) whose point is dry: " + string.Join(", ", j.Dry.Take(5)));
            }
            b.Append(" (" + j.Started.Elapsed.TotalSeconds.ToString("0.0") + " s)");
            return b.ToString();
        }

        /// The answer goes to the local console, or is routed back to the peer that asked.
        private static void Reply(long requester, string text)
        {
            // Newlines are replaced so the answer stays a single log entry.
            Plugin.Log.LogInfo(text.Replace("\n", " |"));
            if (requester == 0)
            {
                if (Console.instance != null) { Console.instance.Print(text); }
                return;
            }
            // A failure to route the answer is logged and goes no further.
            try { ZRoutedRpc.instance?.InvokeRoutedRPC(requester, ReplyRpc, text); }
            catch (Exception e) { Plugin.Log.LogWarning("clearbeds: answering peer " + requester + " failed: " + e.Message); }
        }

        /// <summary>
        /// Only the authority acts on a request. The sender must have a socket whose host name
        /// ZNet.IsAdmin accepts. Every request gets an immediate answer: a refusal, Start's
        /// message, or the error. The final report follows later through Reply.
        /// </summary>
        private static void RPC_Request(long sender, string target, bool confirm)
        {
            if (!LakeSync.IsAuthority) { return; }
            string msg;
            try
            {
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null || peer.m_socket == null || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
                {
                    msg = "tarn clearbeds: you are not on the server's adminlist";
                    Plugin.Log.LogWarning("clearbeds: refused peer " + sender + " ("
                        + (peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "unknown") + "): not an admin");
                }
                else { msg = Start(target ?? "", confirm, sender); }
            }
            catch (Exception e)
            {
                msg = "tarn clearbeds: the server failed (" + e.Message + ")";
                Plugin.Log.LogWarning("clearbeds: " + e);
            }
            // Errors while sending the answer are dropped.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, msg); } catch { }
        }

        /// <summary>
        /// Only a non-authority peer prints answers; the authority ignores them.
        /// </summary>
        private static void RPC_Reply(long sender, string text)
        {
            if (LakeSync.IsAuthority) { return; }
            Plugin.Log.LogInfo(text.Replace("\n", " |"));
            if (Console.instance != null) { Console.instance.Print(text); }
        }
    }
}
