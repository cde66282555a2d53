/*
 * The mod's pure design code: a design's round trip through tree attribute bytes, Sanitize against
 * the pattern lists, the arms fingerprint, and the painter composing pixels from small masks.
 */
using System.Collections.Generic;
using SyriRex;
using Vintagestory.API.Datastructures;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeNo.Tests;

public class DesignTests
{
    /// <summary>
    /// Each list's first entry is what Sanitize falls back to; index 0 of a design is the cut, 1
    /// the division, 2 the emblem, 3 the detail and 4 the ordinary.
    /// </summary>
    static PatternsConfig Lists() => new()
    {
        Cuts = { "straight", "swallowtail" }, Divisions = { "none", "pale" }, Emblems = { "none", "lion" },
        Details = { "none", "fringe" }, Ordinaries = { "none", "cross" }, Arrangements = { "one", "two" },
        Finials = { "spear", "ball" }, Lines = { "straight", "wavy" }, LineDivisions = { "pale" },
        Diapers = { "none" }, Sizes = { "normal" }, ChargeStyles = { "sew" }, MarkPositions = { "canton" },
    };

    [Fact]
    public void DesignSurvivesTreeBytes()
    {
        // Patterns is a static field, and the assembly attribute runs the tests one at a time, so
        // tests that set it do not race.
        ZalmeNoSystem.Patterns = Lists();
        var d = new BannerDesign { Arrangement = "two", Finial = "ball", Mirror = true };
        d.Pattern[1] = "pale"; d.Color[1] = "red"; d.Line[1] = "wavy";
        d.Pattern[2] = "lion"; d.Color[2] = "gold";
        var root = new TreeAttribute();
        d.ToTree(root);
        // Round trip through serialized bytes; Key compares the layers and settings, and Mirror is
        // checked on its own.
        var back = BannerDesign.FromTree(TreeAttribute.CreateFromBytes(root.ToBytes()));
        Assert.Equal(d.Key, back.Key);
        Assert.True(back.Mirror);
    }

    [Fact]
    public void SanitizeRepairsUnknownCodes()
    {
        ZalmeNoSystem.Patterns = Lists();
        ZalmeNoSystem.Colors = new ColorsConfig { Colors = { ["red"] = new[] { 200, 0, 0 }, ["plain"] = new[] { 1, 1, 1 } } };
        // Arrangement "nine", finial "crown" and diaper "dots" are all unknown, so each falls back
        // to the first entry of its list.
        var d = new BannerDesign { Arrangement = "nine", Finial = "crown", Diaper = "dots" };
        d.Pattern[0] = "ragged"; d.Pattern[1] = "bend"; d.Color[1] = "red";
        d.Pattern[4] = "cross"; d.Color[4] = "mauve"; d.Line[4] = "wavy";
        d.Sanitize();
        Assert.Equal("straight", d.Pattern[0]);
        Assert.Equal("none", d.Pattern[1]);
        Assert.Null(d.Color[1]);              // an absent layer carries no tincture
        Assert.Null(d.Color[4]);              // unknown colour cleared
        Assert.Equal("straight", d.Line[4]);  // cross is not in the line ordinaries
        Assert.Equal(("one", "spear", "none"), (d.Arrangement, d.Finial, d.Diaper));
        // Colors is reset to null so that other tests do not see these colours.
        ZalmeNoSystem.Colors = null;
    }

    [Fact]
    public void FingerprintNamesOnlyTheChargedLayers()
    {
        var d = new BannerDesign();
        d.Color[0] = "blue";
        d.Pattern[3] = "fringe";
        // A field colour and a detail alone give no fingerprint.
        Assert.Null(d.Fingerprint);
        d.Pattern[2] = "lion"; d.Color[2] = "gold"; d.Arrangement = "two"; d.ChargeSize = "small";
        // Only the field colour and the emblem with its colour and arrangement appear; ChargeSize
        // and the fringe detail do not.
        Assert.Equal("f-blue|c-lion-gold-two", d.Fingerprint);
    }

    [Fact]
    public void ComposePaintsFieldAndDivision()
    {
        // A 2×1 texture: the cloth covers both pixels, the pale mask only the right one.
        int opaque = unchecked((int)0xff000000) | 200 << 16;
        var masks = new Dictionary<string, (int[] px, int w, int h)?>
        {
            ["m/cloth"] = (new[] { opaque, opaque }, 2, 1),
            ["m/division/pale"] = (new[] { 0, opaque }, 2, 1),
        };
        // The loader returns null for any mask missing from the table, and Rgb maps each colour
        // code to an RGB triple.
        var painter = new BannerPainter(p => masks.TryGetValue(p, out var m) ? m : null)
        {
            Rgb = c => c == "red" ? new[] { 200, 0, 0 } : new[] { 0, 0, 100 },
        };
        var d = new BannerDesign();
        d.Color[0] = "blue"; d.Pattern[1] = "pale"; d.Color[1] = "red";
        var px = painter.Compose(d, "m", new SizeDef { TexW = 2, TexH = 1 });
        // The left pixel is the blue field (0, 0, 100), and the right one, under the pale mask, is
        // red (200, 0, 0); both are opaque at the cloth's brightness of 200.
        Assert.Equal(unchecked((int)0xff000064), px[0]);
        Assert.Equal(unchecked((int)0xffc80000), px[1]);
    }
}
