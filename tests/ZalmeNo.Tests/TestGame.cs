/*
 * Boots the stand-in game with the real mod and its assets from the test output, into a fresh
 * temporary data folder (or a given one, to boot again on the same save); and the arms most tests carry.
 */
using System;
using System.IO;
using StandIn;
using SyriRex;

namespace ZalmeNo.Tests;

static class TestGame
{
    public static StandInGame Boot(string dataFolder = null)
    {
        var game = new StandInGame(typeof(ZalmeNoSystem).Assembly, AppContext.BaseDirectory,
            dataFolder ?? Path.Combine(Path.GetTempPath(), "zalmeno-tests", Guid.NewGuid().ToString("N")));
        game.Boot();
        return game;
    }

    // Arms: a gold lion on the given field.
    public static BannerDesign Lion(string field = "blue")
    {
        var d = new BannerDesign();
        d.Color[0] = field; d.Pattern[BannerDesign.Charge] = "lion"; d.Color[BannerDesign.Charge] = "gold";
        return d;
    }
}
