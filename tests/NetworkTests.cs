/*
 * Runs the networking end to end: the example host runs as a dedicated server in a dotnet process
 * of its own, and this process joins it as a client whose frames Wait drives. The server must send
 * its lakes, settings and clearing mask, carry out commands from admins and refuse those from
 * others. The second check uses a bare TCP listener that sends only a welcome, so that the
 * client's requests for lakes and mask give up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TelmeVex.Tarn;
using Xunit;

public class NetworkTests
{
    /// <summary>The example host in a process of its own, its output kept.</summary>
    private sealed class Example : IDisposable
    {
        private readonly Process _p;
        /// <summary>
        /// Filled on the process's reader thread and read from the test thread, hence the locks.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();

        public Example(params string[] args)
        {
            // Standard input is redirected so Type can send console lines; the arguments follow
            // the path of the assembly that holds Host.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(typeof(Host).Assembly.Location);
            foreach (string a in args) info.ArgumentList.Add(a);
            _p = Process.Start(info);
            // The handler is attached before BeginOutputReadLine starts reading, so no early line
            // is missed.
            _p.OutputDataReceived += (s, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
        }

        public string Output { get { lock (_out) return _out.ToString(); } }
        public void Type(string line) => _p.StandardInput.WriteLine(line);
        public bool Says(string text) => Wait(() => Output.Contains(text));
        /// <summary>
        /// The server is killed if still running and then awaited, so it holds neither the port nor
        /// the files after the using block.
        /// </summary>
        public void Dispose() { if (!_p.HasExited) _p.Kill(); _p.WaitForExit(); }
    }

    /// <summary>Frames of this process, in real time, until done or 30 s have passed.</summary>
    private static bool Wait(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        // While waiting, this process keeps running frames of 0.1 s; done is checked once more at
        // the end, so a condition met at the deadline still counts.
        while (!done() && clock.Elapsed.TotalSeconds < 30) { Host.Frame(0.1f); Thread.Sleep(10); }
        return done();
    }

    [Fact]
    public void Server_SendsLakesSettingsAndMaskToItsPlayers_AndRunsTheirCommandsOnlyForAdmins()
    {
        string dir = Path.Combine(Play.Root, "server"), tarn = Path.Combine(dir, "config", "Tarn");
        Directory.CreateDirectory(tarn);
        File.WriteAllText(Path.Combine(tarn, "Net.txt"), Play.LakeA + "\n" + Play.LakeB + "\n");
        File.WriteAllText(Path.Combine(dir, "config", "com.telmevex.tarn.cfg"), "[Look]\nDepthScale = 0.8\n");
        // A mask of 1024 x 1024 cells that barely deflates, so it goes in several chunks.
        var bits = new byte[1024 * 1024 / 8];
        // Seeded random bits barely deflate; 1024 * 1024 / 8 = 131072 bytes is the 128 KB the
        // server reports.
        new Random(1).NextBytes(bits);
        // Same layout as the world's mask file: header, cells per side, half-width in metres, then
        // the bits.
        File.WriteAllBytes(Path.Combine(tarn, "Net.clear"), Encoding.ASCII.GetBytes("TARNCLR1").Concat(BitConverter.GetBytes(1024))
            .Concat(BitConverter.GetBytes(2048f)).Concat(bits).ToArray());
        // Binding port 0 lets the system pick a free port, which is released at once for the
        // server to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
        free.Stop();

        // alice is on the server's admin list; bob, later, is not.
        using (var server = new Example("--dir", dir, "--world", "Net", "--server", port, "--dedicated", "--admin", "alice"))
        {
            Assert.True(server.Says("listening on"), server.Output);
            Assert.True(server.Says("world 'Net': 2 lake(s) from"), server.Output);
            Assert.Contains("(dedicated server: sent to players, no water built here)", server.Output);
            int mark = Play.Mark;
            Game.Connect("localhost", int.Parse(port), "alice");
            Assert.True(Wait(() => Play.Logged(mark, "lake 'lake1' built")), Play.Since(mark));
            Assert.True(Wait(() => Play.Logged(mark, "clear sync: the server's clearing mask for 'Net': 1024 x 1024 over +-2048 m")), Play.Since(mark));
            string log = Play.Since(mark);
            Assert.Contains("2 lake(s) from the server (Net), lake beds kept clear to 2 m past the water", log);
            Assert.Contains("config sync: the server's settings: DepthScale 0.8", log);
            // The synced 0.8 is what the plugin reads, while the local setting keeps its own 0.5.
            Assert.Equal(0.8f, ConfigSync.Get(Plugin.DepthScale));
            Assert.Equal(0.5f, Plugin.DepthScale.Value);
            Assert.Contains("KB deflated from 128 KB, 3 chunk(s))", server.Output);

            string cfg = Path.Combine(dir, "config", "com.telmevex.tarn.cfg");
            // The server notices its settings file being edited and pushes the new BuildRange to
            // its players.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("BuildRange = 400", "BuildRange = 600"));
            Assert.True(Wait(() => ConfigSync.Get(Plugin.BuildRange) == 600f));
            Assert.Contains("config sync: the server changed: BuildRange 600", Play.Since(mark));

            Play.Goto(300f, -700f);
            // The client does not compute the lake itself: it sends a tarn at command with its
            // position, radius 100 and margin 0.5.
            Assert.StartsWith("tarn: sent 'tarn at 300 -700 100 0.5' to the server", Play.Type("tarn here"));
            Assert.True(Wait(() => Plugin.LakeList.Count == 3), Play.Since(mark));
            Assert.Contains("3 lake(s) from the server (Net)", Play.Since(mark));
            Assert.Contains("lake3;300;-700;62", File.ReadAllText(Path.Combine(tarn, "Net.txt")));
            Assert.Equal("tarn clearbeds: sent to the server (admins only); the answer arrives here", Play.Type("tarn clearbeds all"));
            Assert.True(Wait(() => Console.instance.m_output.Any(o => o.StartsWith("tarn clearbeds all: ") && (o.Contains("stand on the bed(s)") || o.Contains("nothing stands")))), string.Join("\n", Console.instance.m_output) + server.Output);

            using (var bob = new Example("--dir", Path.Combine(Play.Root, "bob"), "--connect", "localhost:" + port, "--name", "bob"))
            {
                Assert.True(bob.Says("3 lake(s) from the server"), bob.Output);
                bob.Type("tarn remove lake1");
                // The refusal shows in the server's output, and lake1 stays in the file, as
                // checked after bob leaves.
                Assert.True(server.Says("refused 'tarn remove lake1' from 'bob': not on the admin list"), server.Output);
            }
            Assert.Contains(Play.LakeA, File.ReadAllText(Path.Combine(tarn, "Net.txt")));
            // No water is built on the dedicated server.
            Assert.DoesNotContain(" built at ", server.Output);
        }
        // Once the server is gone, the client leaves the world.
        Assert.True(Wait(() => ZNet.instance == null));
    }

    [Fact]
    public void Client_GivesUpAfterFifteenAsks_WhenTheServerNeverAnswers()
    {
        var mute = new TcpListener(IPAddress.Loopback, 0);
        mute.Start();
        try
        {
            Game.Connect("localhost", ((IPEndPoint)mute.LocalEndpoint).Port, "carol");
            using (TcpClient c = mute.AcceptTcpClient())
            {
                // The server's welcome and nothing more: its uid and the world's name.
                var welcome = new ZPackage();
                welcome.Write(1);
                welcome.Write(7L);
                welcome.Write("Mute");
                // The package goes out as its size in four bytes followed by its bytes.
                c.GetStream().Write(BitConverter.GetBytes(welcome.Size()).Concat(welcome.GetArray()).ToArray());
                int mark = Play.Mark;
                Assert.True(Wait(() => ZoneSystem.instance != null));
                // After 500 frames the requests are still being repeated and clearing still waits
                // on the server; by 700 both syncs have given up and clearing goes on.
                Play.Frames(500);
                Assert.False(LakeSync.GaveUp || ClearSync.GaveUp);
                Assert.True(Clearing.WaitingForServer);
                Play.Frames(200);
                Assert.True(LakeSync.GaveUp && ClearSync.GaveUp);
                Assert.False(Clearing.WaitingForServer);
                Assert.Contains("lake sync: the server never sent its lakes", Play.Since(mark));
                Assert.Contains("clear sync: the server never sent its clearing mask", Play.Since(mark));
            }
        }
        finally { mute.Stop(); }
    }
}
