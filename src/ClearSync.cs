/*
 * Gets the server's clearing mask to a multiplayer client. The client repeats a request on a
 * timer; the server deflates the mask from Clearing.TryGetRaw and sends it in chunks, each
 * repeating the full header. The client collects the chunks, inflates them, checks the lengths and
 * passes the result to Clearing.SetFromServer. All state is static and reset together with
 * Clearing.ResetClient whenever a new ZRoutedRpc instance appears. Tick needs the elapsed seconds
 * on every call to pace the requests.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace TelmeVex.Tarn
{
    /// Sends the server's clearing mask (Clearing.cs) to multiplayer clients, which never read one
    /// from disk. Two packages: a request the client repeats until it is answered, and the answer,
    /// the deflated mask in one or more chunks or a word that there is none. Chunked so that large
    /// masks fit into routed packages.
    internal static class ClearSync
    {
        internal const string RequestRpc = "com.telmevex.tarn.clearrequest";
        internal const string ChunkRpc = "com.telmevex.tarn.clearchunk";
        /// <summary>
        /// Written first in every chunk. On a mismatch the client stops waiting.
        /// </summary>
        private const int Protocol = 1;
        /// <summary>
        /// 49152 bytes per chunk. For example, 100000 deflated bytes become three chunks: 49152,
        /// 49152 and 1696.
        /// </summary>
        private const int ChunkBytes = 48 * 1024;
        /// <summary>
        /// With the timer starting full, requests go out at 0, 4, … 56 seconds. On the 16th due
        /// tick, about 60 seconds in, the client gives up.
        /// </summary>
        private const float AskEvery = 4f;
        private const int GiveUpAfter = 15;
        private static ZRoutedRpc _registeredOn;
        private static float _sinceAsk = AskEvery;
        private static int _asks;
        /// <summary>
        /// _answered is set by any accepted answer, including "no mask". _gaveUp is set by the
        /// timeout or a protocol mismatch. Either one stops the requests.
        /// </summary>
        private static bool _answered, _gaveUp;

        // A chunked answer still arriving; dropped when the client moves to another connection.
        private static byte[][] _parts;
        private static int _partsGot;
        /// <summary>
        /// Identifies the transfer the stored parts belong to.
        /// </summary>
        private static string _partsKey;

        /// True once the client stopped waiting for the server's mask.
        internal static bool GaveUp => _gaveUp;

        internal static void Tick(float dt)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) { return; }
            if (!ReferenceEquals(rpc, _registeredOn))
            {
                try
                {
                    rpc.Register(RequestRpc, RPC_Request);
                    rpc.Register<ZPackage>(ChunkRpc, RPC_Chunk);
                }
                catch (Exception e) { Plugin.Log.LogWarning("clear sync: register failed: " + e.Message); }
                _registeredOn = rpc;
                _answered = _gaveUp = false;
                _asks = 0;
                _sinceAsk = AskEvery;
                _parts = null;
                _partsGot = 0;
                _partsKey = null;
                // Also clears the previous server's mask in Clearing, so a new connection does not
                // reuse it.
                Clearing.ResetClient();
            }
            if (LakeSync.IsAuthority || _answered || _gaveUp) { return; }
            // Until there is a server peer the timer does not run, so waiting to connect does not
            // use up requests.
            if (ZNet.instance.GetServerPeer() == null) { return; }
            _sinceAsk += dt;
            if (_sinceAsk < AskEvery) { return; }
            _sinceAsk = 0;
            if (++_asks > GiveUpAfter)
            {
                _gaveUp = true;
                Plugin.Log.LogWarning("clear sync: the server never sent its clearing mask - is it running Tarn 0.3.0 or newer? Zones this client generates keep vanilla's vegetation.");
                return;
            }
            // The request carries no data; the server answers whoever sent it.
            try { rpc.InvokeRoutedRPC(RequestRpc); }
            catch (Exception e) { Plugin.Log.LogWarning("clear sync: asking the server failed: " + e.Message); }
        }

        // Protocol, version, world name, size, extent, raw and packed lengths, and this chunk's
        // piece; a count of zero means the server has no mask for the world.
        private static ZPackage Chunk(string world, int n, float extent, int rawLen, int packedLen, int index, int count, byte[] data)
        {
            // The field order here must match the reads in RPC_Chunk exactly.
            var p = new ZPackage();
            p.Write(Protocol);
            p.Write(Plugin.Version);
            p.Write(world);
            p.Write(n);
            p.Write(extent);
            p.Write(rawLen);
            p.Write(packedLen);
            p.Write(index);
            p.Write(count);
            // Null becomes an empty array, so the reader always finds a byte array.
            p.Write(data ?? new byte[0]);
            return p;
        }

        /// <summary>
        /// Every request gets a complete answer, so repeated requests resend all chunks. The client
        /// drops the duplicates.
        /// </summary>
        private static void RPC_Request(long sender)
        {
            if (!LakeSync.IsAuthority) { return; }
            try
            {
                var world = Plugin.WorldName();
                if (!Clearing.TryGetRaw(out var n, out var extent, out var bits))
                {
                    // A chunk count of zero is the signal that there is no mask.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ChunkRpc, Chunk(world, 0, 0, 0, 0, 0, 0, null));
                    Plugin.Log.LogInfo("clear sync: told peer " + sender + " this world has no clearing mask");
                    return;
                }
                byte[] packed;
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed,
                    // which writes its last block before ToArray reads the result.
                    using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) { ds.Write(bits, 0, bits.Length); }
                    packed = ms.ToArray();
                }
                // Ceiling division, so a partial tail still gets its own chunk.
                var count = (packed.Length + ChunkBytes - 1) / ChunkBytes;
                for (var i = 0; i < count; i++)
                {
                    var len = Math.Min(ChunkBytes, packed.Length - i * ChunkBytes);
                    var piece = new byte[len];
                    Buffer.BlockCopy(packed, i * ChunkBytes, piece, 0, len);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ChunkRpc, Chunk(world, n, extent, bits.Length, packed.Length, i, count, piece));
                }
                Plugin.Log.LogInfo("clear sync: sent the clearing mask to peer " + sender + " (" + (packed.Length / 1024) + " KB deflated from "
                    + (bits.Length / 1024) + " KB, " + count + " chunk(s))");
            }
            catch (Exception e) { Plugin.Log.LogWarning("clear sync: answering peer " + sender + " failed: " + e.Message); }
        }

        /// <summary>
        /// Chunks may arrive in any order. Each one is stored by its index under a key built from
        /// the header, and the mask is assembled once all of them are present.
        /// </summary>
        private static void RPC_Chunk(long sender, ZPackage pkg)
        {
            // After an answer is accepted, chunks from later repeated requests are ignored.
            if (LakeSync.IsAuthority || _answered) { return; }
            try
            {
                var protocol = pkg.ReadInt();
                if (protocol != Protocol)
                {
                    Plugin.Log.LogWarning("clear sync: the server speaks clearing protocol " + protocol + ", this Tarn " + Protocol
                        + " - update Tarn to match. No clearing.");
                    _gaveUp = true;
                    return;
                }
                // Read only to advance past it; the value is not used.
                pkg.ReadString(); // the server's version
                var world = pkg.ReadString();
                var n = pkg.ReadInt();
                var extent = pkg.ReadSingle();
                var rawLen = pkg.ReadInt();
                var packedLen = pkg.ReadInt();
                var index = pkg.ReadInt();
                var count = pkg.ReadInt();
                var data = pkg.ReadByteArray();
                if (count == 0)
                {
                    _answered = true;
                    Clearing.SetFromServer(world, 0, 0f, null);
                    return;
                }
                // A chunk whose header differs from the current transfer restarts collection and
                // discards the parts held so far. Resent chunks of the same transfer share the
                // key.
                var key = world + "|" + n + "|" + rawLen + "|" + packedLen + "|" + count;
                if (key != _partsKey) { _partsKey = key; _parts = new byte[count][]; _partsGot = 0; }
                // Indexes out of range, and indexes already filled, are ignored.
                if (index < 0 || index >= count || _parts[index] != null) { return; }
                _parts[index] = data;
                if (++_partsGot < count) { return; }
                var packed = new byte[packedLen];
                var got = 0;
                foreach (var piece in _parts) { Buffer.BlockCopy(piece, 0, packed, got, piece.Length); got += piece.Length; }
                // Guards against chunks whose lengths do not add up to the announced packed size.
                if (got != packedLen) { throw new InvalidDataException(got + " of " + packedLen + " bytes arrived"); }
                var raw = new byte[rawLen];
                using (var inflater = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress))
                {
                    var read = 0;
                    // Looped because a single Read may return fewer bytes than asked for.
                    while (read < rawLen)
                    {
                        var r = inflater.Read(raw, read, rawLen - read);
                        if (r <= 0) { break; }
                        read += r;
                    }
                    if (read != rawLen) { throw new InvalidDataException(read + " of " + rawLen + " bytes after inflating"); }
                }
                // The n by n bits must fit into the inflated bytes. For example, n = 1000 needs
                // 1,000,000 bits, which is 125000 bytes. The long arithmetic keeps large sizes
                // from overflowing.
                if ((long)n * n > rawLen * 8L) { throw new InvalidDataException("a " + n + " x " + n + " mask needs more than " + rawLen + " bytes"); }
                _answered = true;
                _parts = null;
                Clearing.SetFromServer(world, n, extent, raw);
            }
            catch (Exception e)
            {
                // After any failure the parts and key are dropped, and _answered stays false, so
                // the next timed request starts the transfer over.
                _parts = null;
                _partsKey = null;
                Plugin.Log.LogWarning("clear sync: reading the server's clearing mask failed: " + e.Message);
            }
        }
    }
}
