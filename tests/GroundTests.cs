/*
 * Checks how ground is kept bare: a clearing mask file, lake beds in zones generated after a lake
 * exists, the clearbeds command and lakes painted on the minimap. Each check loads a world with
 * Play.World, moves with Play.Goto and reads only log lines written after a Play.Mark taken just
 * before the step. Objects gathers nearby ZDOs for assertions, and Mask writes the file the world
 * reads when it loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TelmeVex.Tarn;
using UnityEngine;
using Xunit;

public class GroundTests
{
    /// <summary>The objects standing in the zones within reach of (x, z).</summary>
    private static List<ZDO> Objects(float x, float z, int reach = 3)
    {
        var found = new List<ZDO>();
        Vector2i c = ZoneSystem.GetZone(new Vector3(x, 0f, z));
        ZDOMan.instance.FindSectorObjects(new Vector2s(c.x, c.y), new SimulationDistance(reach, 0, true), found, null);
        return found;
    }

    /// <summary>A 16 x 16 mask over +-1024 m (128 m cells) with the one cell x 128..256, z -384..-256 marked.</summary>
    private static void Mask(string world, bool whole)
    {
        // The mask sits beside the world's lakes file with a .clear suffix: an eight-character
        // header, the cells per side, the half-width in metres, then one bit per cell.
        using (var w = new BinaryWriter(File.Create(Play.TarnFile(world, ".clear"))))
        {
            w.Write("TARNCLR1".ToCharArray());
            w.Write(16);
            w.Write(1024f);
            var bits = new byte[32];
            // Row 10, column 9 gives index 169; column 9 spans x -1024 + 9 * 128 = 128 to 256, as
            // the summary says.
            int i = 10 * 16 + 9;
            // Bits are packed most significant first: 169 >> 3 = byte 21 and 169 & 7 = 1, so that
            // byte gets 0x80 >> 1 = 0x40.
            bits[i >> 3] |= (byte)(0x80 >> (i & 7));
            // The torn file stops after 5 of the 32 bytes, before byte 21 and short of the 256
            // bits its header promises.
            w.Write(bits, 0, whole ? bits.Length : 5);
        }
    }

    private static bool OnMarkedCell(ZDO z) => z.GetPosition().x >= 128f && z.GetPosition().x < 256f && z.GetPosition().z >= -384f && z.GetPosition().z < -256f;

    [Fact]
    public void ClearingMask_KeepsMarkedCellsBare_AndABadFileIsIgnored()
    {
        Directory.CreateDirectory(Path.Combine(Play.ConfigDir, "Tarn"));
        Mask("Masked", true);
        int mark = Play.Mark;
        Play.World("Masked", null, 190f, -320f);
        // One 128 m cell is 16384 m2, which the log rounds to 0.02 km2.
        Assert.Contains("clearing mask for world 'Masked': 16 x 16 over +-1024 m, 0.02 km2 kept free of vegetation", Play.Since(mark));
        Assert.Contains("clearing: first zone with marked ground at", Play.Since(0));
        List<ZDO> all = Objects(190f, -320f);
        Assert.DoesNotContain(all, OnMarkedCell);
        // Objects just west of the cell show that the ground there grows vegetation, so the empty
        // cell is the mask's doing.
        Assert.Contains(all, z => z.GetPosition().x >= 100f && z.GetPosition().x < 128f);

        Mask("Torn", false);
        mark = Play.Mark;
        Play.World("Torn", null, 190f, -320f);
        Assert.Matches("clearing mask .*Torn.clear could not be read", Play.Since(mark));
        // Vegetation stands on the marked cell again, so the unreadable file is ignored.
        Assert.Contains(Objects(190f, -320f), OnMarkedCell);
    }

    [Fact]
    public void LakeBeds_ZonesGeneratedAfterALakeGetNothingOnItsBedOrShore_AndShapesAreReadiedAhead()
    {
        // Starting at (-600, 600) and then going to lake1 at the origin makes its zones generate
        // after the lakes are loaded.
        Play.World("Beds", Play.LakeA + "\n" + Play.LakeB + "\n", -600f, 600f);
        Play.Goto(0f, 0f);
        Assert.True(Play.Until(() => Plugin.LakeList[0].Built && Plugin.LakeList[0].Boxes > 0));
        Assert.Contains("lake beds: first zone with a lake bed", Play.Since(0));
        List<ZDO> all = Objects(0f, 0f);
        // The hollow is 70 m round; the plateau west of it lies lower than the lake, but is no part of it.
        Func<float, float, bool> wet = (x, z) => x * x + z * z < 70f * 70f && WorldGenerator.instance.GetHeight(x, z) < 58.8f;
        // The bed is known from 4 m samples, so the shore it keeps clear is good to about 2 m.
        Assert.DoesNotContain(all, o => Enumerable.Range(0, 9).Any(k =>
            wet(o.GetPosition().x + (k < 8 ? (float)Math.Cos(k * Math.PI / 4) : 0f), o.GetPosition().z + (k < 8 ? (float)Math.Sin(k * Math.PI / 4) : 0f))));
        // Some object stands within 12 m of the water, so the cleared band hugs the shore rather
        // than emptying the whole zone.
        Assert.Contains(all, o => Enumerable.Range(0, 8).Any(k =>
            wet(o.GetPosition().x + 12f * (float)Math.Cos(k * Math.PI / 4), o.GetPosition().z + 12f * (float)Math.Sin(k * Math.PI / 4))));

        // From here lake2 lies more than 400 m off, beyond the BuildRange of 400 in the settings,
        // so its shape is readied but its water stays unbuilt.
        Play.Goto(450f, 200f);
        Plugin.LakeRt far = Plugin.LakeList.Single(r => r.L.Name == "lake2");
        Assert.True(Play.Until(() => far.Shape != null && far.Shape.Done, 200));
        Assert.False(far.Built);
    }

    [Fact]
    public void ClearBeds_CountsThenRemovesCreatorlessVegetationOnLakeBeds()
    {
        Play.World("Clear", null, 0f, 0f);
        Play.Frames(3);
        Assert.StartsWith("lake1:", Play.Type("tarn here"));
        // The first object on ground below 50 m, well inside the bed, is given a creator, so it is
        // no longer creatorless and must survive the clearing.
        ZDO built = Objects(0f, 0f).First(z => WorldGenerator.instance.GetHeight(z.GetPosition().x, z.GetPosition().z) < 50f);
        built.Set(ZDOVars.s_creator, 42L);

        Play.Type("tarn clearbeds lake1");
        Assert.StartsWith("tarn clearbeds: busy with 'lake1'", Play.Type("tarn clearbeds all"));
        string counted = Play.Answer("tarn clearbeds lake1", "stand on the bed(s)");
        // The answer must name five kinds with their counts, and group 1 holds the total that
        // confirm has to remove.
        Match m = Regex.Match(counted, @"tarn clearbeds lake1: (\d+) object\(s\) stand on the bed\(s\): (\w+ x\d+, ){4}\w+ x\d+");
        Assert.True(m.Success, counted);
        Assert.Contains("run `tarn clearbeds lake1 confirm` to remove them", counted);
        Assert.Contains("removed " + m.Groups[1].Value + " object(s)", Play.Answer("tarn clearbeds lake1 confirm", "removed"));
        Assert.True(built.IsValid());
        Assert.Contains("nothing stands on 1 lake bed(s) in explored ground", Play.Answer("tarn clearbeds LAKE1", "nothing stands"));
        Assert.Contains("tarn clearbeds all: counting on 1 lake bed(s)", Play.Answer("tarn clearbeds all", "nothing stands"));
        Assert.Equal("tarn clearbeds: no lake named 'nosuch' (tarn list shows the nearest)", Play.Type("tarn clearbeds nosuch"));
        Assert.StartsWith("tarn clearbeds <lake|all> - count", Play.Type("tarn clearbeds"));
    }

    [Fact]
    public void Map_LakesArePaintedAfterTheMapIsMadeOrLoaded_AndADryLakeIsLeftOut()
    {
        string map = Path.Combine(Play.Root, "worlds", "Mapped.map");
        // lake2's point lies off its deepest part, which the map still finds near it.
        string lakes = Play.LakeA + "\nlake2;980;180;68.9;942;144;1054;256;8.909\ndry;150;150;40;140;140;160;160;1\n";
        int mark = Play.Mark;
        Play.World("Mapped", lakes, -500f, 500f);
        // Only lake1 and lake2 are drawn; more than 40 pixels of 16 m each means over 10240 m2 of
        // water.
        Match m = Regex.Match(Play.Since(mark), @"map: 2 lake\(s\) drawn as water, (\d+) pixel\(s\) of 16 m");
        Assert.True(m.Success && int.Parse(m.Groups[1].Value) > 40);
        Color[] height = Texture("m_heightTexture").GetPixels(), forest = Texture("m_forestMaskTexture").GetPixels();
        // The textures are 256 pixels wide and pixel (128, 128) is the origin, lake1's centre; 137
        // lies 9 * 16 = 144 m along each axis, inside the dry lake's box of 140 to 160.
        int lake = 128 * 256 + 128, dry = 137 * 256 + 137;
        // Height is read from the red channel, lowered at most by lake1's 12.81 m depth.
        Assert.InRange(height[lake].r, 29f - 12.81f, 29f);
        Assert.Equal(0f, forest[lake].a);
        Assert.InRange(height[dry].r, 60f, 63f);

        DateTime saved = File.GetLastWriteTimeUtc(map);
        mark = Play.Mark;
        Play.World("Mapped", lakes, -500f, 500f);
        Assert.Equal(saved, File.GetLastWriteTimeUtc(map));
        Assert.Contains("map: 2 lake(s) drawn as water", Play.Since(mark));

        Play.Goto(300f, -700f);
        mark = Play.Mark;
        Play.Type("tarn here");
        Play.Frames(1);
        Assert.Contains("map: 3 lake(s) drawn as water", Play.Since(mark));
    }

    private static Texture2D Texture(string field) =>
        (Texture2D)typeof(Minimap).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Minimap.instance);
}
