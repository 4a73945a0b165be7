/*
 * Checks the water volumes built for lake1: their depth values, the live depth command and the
 * lake sound. BuiltLake waits until the lake is fully built and every piece is registered before
 * each check runs.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using TelmeVex.Tarn;
using UnityEngine;
using Xunit;

public class WaterTests
{
    private static void BuiltLake(string world)
    {
        Play.World(world, Play.LakeA + "\n");
        // Tiles must count exactly the lake's visual tiles plus its boxes, and no owned flag may
        // still be false.
        Assert.True(Play.Until(() => Plugin.LakeList[0].Built && Plugin.LakeList[0].Boxes > 0 && !Plugin.LakeList[0].Owned.Any(o => !o)
                                     && Plugin.Tiles.Count == Plugin.LakeList[0].VisualTiles + Plugin.LakeList[0].Boxes));
        Play.Frames(2);
    }

    private static void AssertDepths(float scale)
    {
        foreach (Plugin.Tile t in Plugin.Tiles.Values)
        {
            // The expected depth is the real depth times the scale over 10: 12 m at 0.5 gives 0.6.
            float[] want = t.Depth.Select(d => d * scale / 10f).ToArray();
            Assert.Equal(want, t.Volume.m_normalizedDepth);
            // Only visual tiles own a material whose _depth array is checked.
            if (t.Visual) Assert.Equal(want, t.Volume.m_waterSurface.material.GetFloatArray("_depth"));
        }
    }

    [Fact]
    public void WaterLook_EachVolumeTakesTheLakesRealDepthTimesDepthScale_AndBoxesLeaveTheMaterialAlone()
    {
        BuiltLake("Look");
        Assert.Contains(Plugin.Tiles.Values, t => t.Visual && t.Depth.Any(d => d > 1f));
        Assert.Contains(Plugin.Tiles.Values, t => !t.Visual && t.Volume.m_waterSurface != null);
        // Every box draws with a tile's surface: had one set it up, that tile's material would hold the box's depths.
        AssertDepths(0.5f);
    }

    [Fact]
    public void Depth_SetsTheScaleLive_AndRecomputesEveryVolume()
    {
        BuiltLake("Depth");
        try
        {
            // The count reported covers every water volume, and the new scale is written to the
            // settings file.
            Assert.Equal($"tarn depth: 1.5 x the real depth, {Plugin.Tiles.Count} water volume(s) updated", Play.Type("tarn depth 1.5"));
            AssertDepths(1.5f);
            Assert.Contains("DepthScale = 1.5", File.ReadAllText(Path.Combine(Play.ConfigDir, "com.telmevex.tarn.cfg")));
            // 7 is held to 3, the largest scale.
            Assert.StartsWith("tarn depth: 3 x the real depth", Play.Type("tarn depth 7"));
            Assert.StartsWith("usage: tarn depth <value>", Play.Type("tarn depth"));
            Assert.StartsWith("usage: tarn depth <value>", Play.Type("tarn depth deep"));
        }
        finally { Play.Type("tarn depth 0.5"); }
    }

    [Fact]
    public void Sound_PlaysTheOceanLoopAtLakes_QuieterFurtherOff_AndStopsAwayOrAtZero()
    {
        BuiltLake("Sound");
        var source = (AudioSource)typeof(LakeSound).GetField("_source", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(source.isPlaying);
        Assert.True(source.loop);
        Assert.Same(AudioMan.instance.m_oceanLoop, source.clip);
        // 0.35 is the full volume at the lake's centre, the SoundVolume value restored below.
        Assert.Equal(0.35f, source.volume, 3);

        Play.Goto(0f, 120f);
        Play.Frames(2);
        Assert.True(source.isPlaying);
        // 120 m off the sound is quieter, and at 220 m it stops.
        Assert.InRange(source.volume, 0.01f, 0.34f);
        Play.Goto(0f, 220f);
        Play.Frames(2);
        Assert.False(source.isPlaying);

        Play.Goto(0f, 0f);
        Play.Frames(2);
        Assert.True(source.isPlaying);
        try
        {
            // A volume of 0 stops the loop; setting it back starts it again.
            Plugin.SoundVolume.Value = 0f;
            Play.Frames(2);
            Assert.False(source.isPlaying);
        }
        finally { Plugin.SoundVolume.Value = 0.35f; }
        Play.Frames(2);
        Assert.True(source.isPlaying);
        // Leaving the world stops the sound.
        Game.LeaveWorld();
        Play.Frames(2);
        Assert.False(source.isPlaying);
    }
}
