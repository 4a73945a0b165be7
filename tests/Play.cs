using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in as the example host runs it: loaded once for the whole run in a folder of its own, a new
/// world for each test, the log kept.</summary>
public static class Play
{
    public const string LakeA = "lake1;0;0;58.8;-68;-66;64;66;12.809";
    public const string LakeB = "lake2;1000;200;68.9;942;144;1054;256;8.909";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "tarn-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly StringWriter Log = new StringWriter();

    static Play()
    {
        System.Console.SetOut(TextWriter.Synchronized(Log));
        Host.Load(Root);
    }

    public static string ConfigDir => Path.Combine(Root, "config");
    public static string TarnFile(string world, string ending) => Path.Combine(ConfigDir, "Tarn", world + ending);

    /// <summary>A new world with this lakes file (none where null), the player put at (x, z).</summary>
    public static void World(string name, string lakes = null, float x = 0f, float z = 0f)
    {
        Directory.CreateDirectory(Path.Combine(ConfigDir, "Tarn"));
        if (lakes != null) File.WriteAllText(TarnFile(name, ".txt"), lakes);
        Game.StartWorld(name);
        Goto(x, z);
        Frames(3);
    }

    public static void Goto(float x, float z) => Host.Type(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", x, z));

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Host.Frame(0.1f);
    }

    /// <summary>Runs frames until done answers true, at most frames of them.</summary>
    public static bool Until(Func<bool> done, int frames = 3000)
    {
        for (int i = 0; i < frames && !done(); i++) Host.Frame(0.1f);
        return done();
    }

    /// <summary>Types a line; what the console printed for it.</summary>
    public static string Type(string line)
    {
        int before = Console.instance.m_output.Count;
        Host.Type(line);
        return string.Join("\n", Console.instance.m_output.Skip(before));
    }

    /// <summary>Types a line and runs frames until the console prints an answer that holds the text.</summary>
    public static string Answer(string line, string text)
    {
        int before = Console.instance.m_output.Count;
        Host.Type(line);
        Until(() => Console.instance.m_output.Skip(before).Any(o => o.Contains(text)), 500);
        return string.Join("\n", Console.instance.m_output.Skip(before));
    }

    public static int Mark => Log.GetStringBuilder().Length;
    public static string Since(int mark) { lock (Log) return Log.GetStringBuilder().ToString(mark, Mark - mark); }
    public static bool Logged(int mark, string text) => Since(mark).Contains(text);
}
