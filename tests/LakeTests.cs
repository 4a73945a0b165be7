/*
 * Checks the lakes file reader, water streaming in and out by distance, the here, at, list, remove
 * and reload commands, and the Spill and LakeBuilder.Rectangles algorithms on their own. A lake
 * line holds name, x, z, level, a bounding box as four numbers and depth, separated by semicolons,
 * as the saved lake1 line shows.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TelmeVex.Tarn;
using UnityEngine;
using Xunit;

public class LakeTests
{
    [Fact]
    public void Start_WritesTheSixSettingsAndSaysLoaded()
    {
        string cfg = File.ReadAllText(Path.Combine(Play.ConfigDir, "com.telmevex.tarn.cfg"));
        // Each key must start a line and carry a non-blank value.
        foreach (string key in new[] { "DepthScale", "LakeVolume", "BuildRange", "BuildBudgetMs", "LakeBeds", "LakeBedShore" })
            Assert.Matches("\n" + key + " = \\S", cfg);
        Assert.Contains("Tarn 0.4.2 (prototype) loaded", Play.Since(0));
    }

    [Fact]
    public void WorldLakes_AreReadWithABadLineSkipped_AndNoFileMeansNoLakes()
    {
        int mark = Play.Mark;
        // 'broken' has a word where the level belongs and is reported; 'short' has only three
        // fields and is skipped silently, so 2 lakes remain.
        Play.World("Lakes", Play.LakeA + "\nbroken;1;2;high;0;0;0;0;1\nshort;1;2\n" + Play.LakeB + "\n", -500f, 500f);
        Assert.Matches("world 'Lakes': 2 lake\\(s\\) from .*Lakes.txt", Play.Since(mark));
        Assert.Contains("bad lake line 'broken;1;2;high", Play.Since(mark));
        Assert.DoesNotContain("bad lake line 'short", Play.Since(mark));

        mark = Play.Mark;
        Play.World("NoLakesHere");
        Assert.Contains("world 'NoLakesHere': 0 lake(s)", Play.Since(mark));
        Assert.StartsWith("no lakes in this world", Play.Type("tarn list"));
    }

    [Fact]
    public void Streaming_BuildsTheNearLake_DropsItFarAway_AndListsStates()
    {
        int mark = Play.Mark;
        Play.World("Stream", Play.LakeA + "\n" + Play.LakeB + "\ndry;150;150;40;140;140;160;160;1\n");
        Assert.True(Play.Until(() => Play.Logged(mark, "lake 'lake1' built")), Play.Since(mark));
        Match built = Regex.Match(Play.Since(mark), @"lake 'lake1' built at \(0, 0\): level 58\.80, (\d+) m2 of water, (\d+) tile\(s\), (\d+) box\(es\)");
        Assert.True(built.Success);
        // Skip(1) passes over the whole match; the area, tile and box counts must each be
        // positive.
        Assert.All(built.Groups.Cast<Group>().Skip(1), g => Assert.True(int.Parse(g.Value) > 0));
        // Distance runs to the lake's box: from the origin the dry box's nearest corner (140, 140)
        // is sqrt(2 * 140²) ≈ 198 m away.
        Assert.True(Play.Until(() => Play.Type("tarn list").Contains("dry: (150, 150) level 40.0, 198 m away, FAILED: its point (150, 150) is dry")));
        string list = Play.Type("tarn list");
        Assert.Contains("lake1: (0, 0) level 58.8, 0 m away, built: ", list);
        // lake2's box corner (942, 144) lies sqrt(942² + 144²) ≈ 953 m off, while lake1's box
        // holds the player, so 0 m.
        Assert.Contains("lake2: (1000, 200) level 68.9, 953 m away, not built", list);

        Play.Goto(1000f, 200f);
        Assert.True(Play.Until(() => Play.Logged(mark, "lake 'lake2' built")));
        // From (1000, 200) lake1's box corner (64, 66) is sqrt(936² + 134²) ≈ 946 m away, so its
        // water is dropped.
        Assert.True(Play.Until(() => Play.Type("tarn list").Contains("lake1: (0, 0) level 58.8, 946 m away, not built")), Play.Type("tarn list"));
        Assert.Contains("lake2: (1000, 200) level 68.9, 0 m away, built: ", Play.Type("tarn list"));
    }

    [Fact]
    public void Here_MakesSavesAndBuildsALake_AndSaysWhereThereIsNone()
    {
        int mark = Play.Mark;
        Play.World("Here");
        string made = Play.Type("tarn here");
        // The level sits 0.5 m below the spill height: 59.30 - 0.5 = 58.80.
        Assert.StartsWith("lake1: level 58.80 m (spills at 59.30), deepest 12.8 m, 14084 m2 wet. Saved to", made);
        Assert.Contains("\nlake1;0;0;58.8;-68;-66;64;66;12.809", File.ReadAllText(Play.TarnFile("Here", ".txt")));
        Assert.True(Play.Until(() => Play.Logged(mark, "lake 'lake1' built")));

        Play.Goto(400f, 300f);
        Assert.StartsWith("you are not in a hollow: it would spill at 84.0 m", Play.Type("tarn here"));
        Play.Goto(-850f, 0f);
        Assert.StartsWith("this hollow drains to the sea: it spills at 30.5 m, the sea is 30.0 m", Play.Type("tarn here"));
        Assert.Equal("usage: tarn here [radius] [margin]", Play.Type("tarn here wide"));
        Assert.StartsWith("usage: tarn here [radius] [margin] | at X Z RADIUS MARGIN | list [max]", Play.Type("tarn"));
        // The failed attempts add nothing, so only the first lake is kept.
        Assert.Single(Plugin.LakeList);
    }

    [Fact]
    public void At_MakesTheLakeAtTheGivenPoint()
    {
        Play.World("At", null, -500f, 500f);
        // Radius 100 and margin 0.5 put the level 0.5 m under the 69.40 spill.
        Assert.StartsWith("lake1: level 68.90 m (spills at 69.40)", Play.Type("tarn at 1000 200 100 0.5"));
        Assert.Equal("usage: tarn at X Z RADIUS MARGIN", Play.Type("tarn at 1000 200"));
    }

    [Fact]
    public void List_ShowsTheNearestFirst_UpToMax()
    {
        Play.World("List", Play.LakeA + "\n" + Play.LakeB + "\n", 1000f, 200f);
        string[] lines = Play.Type("tarn list").Split('\n');
        // Each line is cut at its first comma or colon: the header, then lake2, the nearer one
        // from (1000, 200), then lake1.
        Assert.Equal(new[] { "2 lake(s)", "lake2", "lake1" }, lines.Select(l => l.Substring(0, l.IndexOfAny(new[] { ',', ':' }))));
        lines = Play.Type("tarn list 1").Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.StartsWith("lake2:", lines[1]);
        Assert.Equal("usage: tarn list [max]", Play.Type("tarn list 0"));
    }

    [Fact]
    public void Remove_DropsTheLakeAndRewritesTheFile()
    {
        Play.World("Remove", Play.LakeA + "\n" + Play.LakeB + "\n");
        // Waiting for a lake with tiles and boxes gives remove some water to tear down.
        Assert.True(Play.Until(() => Plugin.LakeList.Any(r => r.Built && r.VisualTiles > 0 && r.Boxes > 0)));
        Assert.Equal("removed 1 lake(s)", Play.Type("tarn remove lake1"));
        string file = File.ReadAllText(Play.TarnFile("Remove", ".txt"));
        Assert.DoesNotContain("lake1;", file);
        Assert.Contains(Play.LakeB, file);
        // No tile is left, so lake1's water is gone and lake2 had none built.
        Assert.Empty(Plugin.Tiles);
        Assert.Equal("usage: tarn remove <name|all>", Play.Type("tarn remove"));
        Assert.Equal("removed 1 lake(s)", Play.Type("tarn remove all"));
        Assert.Empty(Plugin.LakeList);
    }

    [Fact]
    public void Reload_TakesHandEditsOfTheLakesAndSettingsFiles()
    {
        Play.World("Reload", Play.LakeA + "\n");
        string cfg = Path.Combine(Play.ConfigDir, "com.telmevex.tarn.cfg");
        string before = File.ReadAllText(cfg);
        try
        {
            File.AppendAllText(Play.TarnFile("Reload", ".txt"), Play.LakeB + "\n");
            File.WriteAllText(cfg, before.Replace("BuildRange = 400", "BuildRange = 600"));
            int mark = Play.Mark;
            Assert.StartsWith("2 lake(s) read from", Play.Type("tarn reload"));
            Assert.Contains("config: re-read (tarn reload): BuildRange 400 -> 600", Play.Since(mark));
            Assert.Equal(600f, Plugin.BuildRange.Value);
        }
        finally
        {
            File.WriteAllText(cfg, before);
            Play.Type("tarn reload");
        }
    }

    [Fact]
    public void Spill_FindsTheLevelOfAHollow_AndNoneOnASlope()
    {
        // A bowl 10 m deep and 40 m round in ground that rises 1 m every 100 m eastwards: it spills on its west rim.
        float Bowl(float x, float z) => 50f + 0.01f * x - 10f * Mathf.Max(0f, 1f - (x * x + z * z) / 1600f);
        // With 2 m cells each wet cell is 4 m2; the west rim at x = -40 stands at 50 - 0.4 = 49.6
        // m, the lowest point on the rim.
        Spill.Result r = Spill.Compute(Bowl, 0f, 0f, 60f, 2f, 0.5f);
        Assert.InRange(r.SpillHeight, 49.55f, 49.65f);
        Assert.Equal(r.SpillHeight - 0.5f, r.Level, 3);
        // The bowl floor at the centre is 50 - 10 = 40 m, so depth is the level less 40.
        Assert.InRange(r.Depth, r.Level - 40f, r.Level - 40f + 0.01f);
        Assert.Equal(r.WetCells * 4f, r.AreaM2);
        Assert.InRange(r.MinX, -40f, -30f);
        Assert.InRange(r.MaxX, 30f, 40f);

        Spill.Result slope = Spill.Compute((x, z) => 100f + x, 0f, 0f, 60f, 2f, 0.5f);
        // On a plane rising eastward nothing holds water: the spill height is the start height,
        // 100, and no cell is wet.
        Assert.Equal(100f, slope.SpillHeight);
        Assert.Equal(0, slope.WetCells);
    }

    [Fact]
    public void Rectangles_CoverEveryWetCellOnce_AndNoDryOne()
    {
        var random = new System.Random(3);
        // A seeded 23 x 17 mask with about two thirds of its cells wet, since Next(3) > 0 is true
        // for 1 and 2.
        bool[] mask = Enumerable.Range(0, 23 * 17).Select(_ => random.Next(3) > 0).ToArray();
        var count = new int[mask.Length];
        foreach (RectInt r in LakeBuilder.Rectangles(mask, 23, 17))
            for (int j = r.yMin; j < r.yMax; j++)
                for (int i = r.xMin; i < r.xMax; i++) count[j * 23 + i]++;
        // Each wet cell is covered exactly once and each dry cell never.
        Assert.Equal(mask.Select(w => w ? 1 : 0), count);
    }
}
