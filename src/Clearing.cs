using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TelmeVex.Tarn
{
    /// Keeps vegetation off ground the clearing mask marks. The mask is a square grid of bits, read
    /// from disk by the server and received from it by a client; each zone's vegetation pass gets a
    /// ClearArea over every marked cell near the zone, and over lake beds when those are on.
    internal static class Clearing
    {
        // Loaded from Config/Tarn/<world>.clear the first time the world's mask is asked for.
        private static string _for;
        /// <summary>
        /// Row-major, _n by _n bits, with row 0 at the north edge (z = +_extent) and the high bit
        /// of each byte first. One cell is 2 * _extent / _n metres.
        /// </summary>
        private static byte[] _bits;
        private static int _n;
        private static float _extent;

        // Whether a multiplayer client has heard from the server: what this world's mask says, or
        // that it has none. A client never reads a mask from disk.
        private static bool _fromServer;

        // ClearArea is nested in ZoneSystem; its (Vector3, float) constructor is found once by reflection.
        private static ConstructorInfo _ctor;
        private static bool _ctorMissingLogged;

        /// Where a world's clearing mask lives: Config/Tarn/<world>.clear. The mask stores its own
        /// size and extent.
        internal static string FileFor(string world) => Path.Combine(Paths.ConfigPath, "Tarn", world + ".clear");

        /// A multiplayer client that has not yet heard the server's answer about the mask, and has
        /// not given up waiting for it (see ClearSync).
        internal static bool WaitingForServer => !LakeSync.IsAuthority && !_fromServer && !ClearSync.GaveUp;

        /// A new connection on a client: the last server's mask must not be used for the new one.
        internal static void ResetClient() { _fromServer = false; _for = null; _bits = null; }

        /// What the server answers with; null bits mean it has no mask for the world.
        internal static void SetFromServer(string world, int n, float extent, byte[] bits)
        {
            // Set even when bits is null, so the client stops waiting once it is told there is no
            // mask.
            _fromServer = true;
            _for = world;
            _n = n;
            _extent = extent;
            _bits = bits;
            if (bits == null) { Plugin.Log.LogInfo("clear sync: the server has no clearing mask for '" + world + "'"); return; }
            Plugin.Log.LogInfo("clear sync: the server's clearing mask for '" + world + "': " + n + " x " + n + " over +-"
                + extent.ToString("0") + " m, " + Km2().ToString("0.00") + " km2 kept free of vegetation");
        }

        /// The server's own mask in the form it is shared in: size, extent, packed bits with the
        /// north row first. False on a client or with no mask.
        internal static bool TryGetRaw(out int n, out float extent, out byte[] bits)
        {
            n = 0; extent = 0; bits = null;
            if (!LakeSync.IsAuthority || !Ensure()) { return false; }
            n = _n; extent = _extent; bits = _bits;
            return true;
        }

        private static double Km2()
        {
            var marked = 0L;
            foreach (var b in _bits) { for (var i = 0; i < 8; i++) { marked += b >> i & 1; } }
            // For example, extent 5000 and n 2000 give 5 m cells, and 40,000 marked cells are
            // 40,000 * 25 m2 = 1.00 km2.
            var cell = 2f * _extent / _n;
            return marked * cell * cell / 1_000_000.0;
        }

        /// Reads and validates the mask on first use in a world; a file that does not check out is
        /// reported and ignored.
        internal static bool Ensure()
        {
            // A client's answer depends only on what the server sent.
            if (!LakeSync.IsAuthority) { return _fromServer && _bits != null; }
            var world = Plugin.WorldName();
            // The result is cached per world name, a missing or unreadable file included, so the
            // disk is read once per world.
            if (_for == world) { return _bits != null; }
            _for = world;
            _bits = null;
            var path = FileFor(world);
            if (!File.Exists(path))
            {
                Plugin.Log.LogInfo("no clearing mask for world '" + world + "' (" + path + "): vegetation is placed as vanilla places it");
                return false;
            }
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    // An eight-character tag comes first, then size, extent and the packed bits.
                    if (new string(r.ReadChars(8)) != "TARNCLR1") { throw new InvalidDataException("not a TARNCLR1 file"); }
                    _n = r.ReadInt32();
                    _extent = r.ReadSingle();
                    // Rounded up to whole bytes, and computed in long so n * n cannot overflow. n
                    // 2000 gives 500,000 bytes; n 3 gives 2.
                    var len = (int)(((long)_n * _n + 7) / 8);
                    _bits = r.ReadBytes(len);
                    // ReadBytes returns fewer bytes at the end of the file, so a short file fails
                    // the length check.
                    if (_n <= 0 || _extent <= 0 || _bits.Length != len)
                    {
                        throw new InvalidDataException("size " + _n + ", extent " + _extent + ", " + _bits.Length + " of " + len + " bytes");
                    }
                }
                Plugin.Log.LogInfo("clearing mask for world '" + world + "': " + _n + " x " + _n + " over +-" + _extent.ToString("0")
                    + " m, " + Km2().ToString("0.00") + " km2 kept free of vegetation");
            }
            catch (Exception e)
            {
                // Bits from a file that failed the checks are never kept.
                _bits = null;
                Plugin.Log.LogError("clearing mask " + path + " could not be read (" + e.Message + "): vegetation is placed as vanilla places it");
            }
            return _bits != null;
        }

        /// A ZoneSystem.ClearArea of radius r at p, or null when the game no longer has that constructor.
        internal static object NewArea(Vector3 p, float r)
        {
            // On success the constructor is cached. When it is missing, the lookup repeats on each
            // call but is logged only once.
            if (_ctor == null)
            {
                var t = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
                _ctor = t == null ? null : AccessTools.Constructor(t, new[] { typeof(Vector3), typeof(float) });
                if (_ctor == null)
                {
                    if (!_ctorMissingLogged)
                    {
                        _ctorMissingLogged = true;
                        Plugin.Log.LogError("ZoneSystem.ClearArea(Vector3, float) not found: Valheim's API moved, nothing is cleared");
                    }
                    return null;
                }
            }
            return _ctor.Invoke(new object[] { p, r });
        }

        private static bool At(int r, int c)
        {
            var i = (long)r * _n + c;
            // Bit i sits in byte i / 8, counted from the high bit. For example, i 10 is byte 1,
            // mask 0x20.
            return (_bits[i >> 3] & (0x80 >> (int)(i & 7))) != 0;
        }

        /// One ClearArea for every marked cell within a cell of the 64 m zone around centre, each
        /// centred on its cell with a radius a little over half a cell.
        internal static List<object> AreasFor(Vector3 centre)
        {
            var list = new List<object>();
            var cell = 2f * _extent / _n;
            // Half the 64 m zone plus one cell, so cells straddling the zone edge are covered.
            var reach = 32f + cell;
            // Columns count east from -_extent and rows count south from +_extent, clamped to the
            // grid; a zone outside the grid gives an empty range. With extent 5000, 5 m cells and
            // centre x 0, reach 37 gives columns 992 to 1007.
            var c0 = Mathf.Max(0, Mathf.FloorToInt((centre.x - reach + _extent) / cell));
            var c1 = Mathf.Min(_n - 1, Mathf.FloorToInt((centre.x + reach + _extent) / cell));
            var r0 = Mathf.Max(0, Mathf.FloorToInt((_extent - (centre.z + reach)) / cell));
            var r1 = Mathf.Min(_n - 1, Mathf.FloorToInt((_extent - (centre.z - reach)) / cell));
            // 5 m cells get a 2.75 m radius, so the circles of neighbouring cells overlap by half
            // a metre.
            var radius = cell * 0.5f + 0.25f;
            for (var r = r0; r <= r1; r++)
            {
                for (var c = c0; c <= c1; c++)
                {
                    if (!At(r, c)) { continue; }
                    var a = NewArea(new Vector3((c + 0.5f) * cell - _extent, 0, _extent - (r + 0.5f) * cell), radius);
                    // Without the constructor, whatever was built so far is returned.
                    if (a == null) { return list; }
                    list.Add(a);
                }
            }
            return list;
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    internal static class Patch_PlaceVegetation
    {
        private static bool _warned;
        private static bool _warnedWaiting;

        // The first zone each kind of clearing applies to is logged once.
        private static bool _provedMask;
        private static bool _provedBeds;

        /// <summary>
        /// Low priority runs this after other prefixes. __runOriginal lets it stay out when one of
        /// them skipped the original.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Vector3 zoneCenterPos, object clearAreas, bool __runOriginal,
            ref List<object> __state)
        {
            // Null tells the finalizer there is nothing to take back.
            __state = null;
            if (!__runOriginal || !(clearAreas is System.Collections.IList vanilla)) { return; }
            try
            {
                // Only the first zone generated while the client still waits for the mask or the
                // lakes is logged.
                if ((Clearing.WaitingForServer || !LakeSync.IsAuthority && !LakeSync.Answered && !LakeSync.GaveUp) && !_warnedWaiting)
                {
                    _warnedWaiting = true;
                    Plugin.Log.LogWarning("clearing: the zone at (" + zoneCenterPos.x.ToString("0") + ", " + zoneCenterPos.z.ToString("0")
                        + ") was generated before the server's clearing mask and lakes arrived - its vegetation is vanilla's (only the first such zone is named)");
                }
                var mine = Clearing.Ensure() ? Clearing.AreasFor(zoneCenterPos) : new List<object>();
                // Counted before the lake bed areas are appended to the same list.
                var fromMask = mine.Count;
                string lake = null;
                var fromBeds = LakeSync.LakeBedsOn ? LakeBeds.AddFor(zoneCenterPos, mine, out lake) : 0;
                if (mine.Count == 0) { return; }
                __state = mine;
                // Added to vanilla's list only for the run of the original.
                foreach (var a in mine) { vanilla.Add(a); }
                if (fromMask > 0 && !_provedMask)
                {
                    _provedMask = true;
                    Plugin.Log.LogInfo("clearing: first zone with marked ground at (" + zoneCenterPos.x.ToString("0") + ", " + zoneCenterPos.z.ToString("0") + "): " + fromMask + " clear area(s) added");
                }
                if (fromBeds > 0 && !_provedBeds)
                {
                    _provedBeds = true;
                    Plugin.Log.LogInfo("lake beds: first zone with a lake bed at (" + zoneCenterPos.x.ToString("0") + ", " + zoneCenterPos.z.ToString("0")
                        + "), lake '" + lake + "': " + fromBeds + " clear area(s) added");
                }
            }
            catch (Exception e)
            {
                __state = null;
                if (!_warned) { _warned = true; Plugin.Log.LogError("clearing: " + e); }
            }
        }

        /// Takes the clear areas the prefix added back out of vanilla's list.
        private static void Finalizer(object clearAreas, List<object> __state)
        {
            // A finalizer runs even when the original throws. Walking backwards keeps RemoveAt
            // from skipping entries.
            if (__state == null || __state.Count == 0 || !(clearAreas is System.Collections.IList list)) { return; }
            var ours = new HashSet<object>(__state);
            for (var i = list.Count - 1; i >= 0; i--) { if (ours.Contains(list[i])) { list.RemoveAt(i); } }
        }
    }
}
