/*
 * Boots the stand-in game with the real mod and its assets from the test output, into a fresh
 * temporary data folder (or a given one, to boot again on the same save); the arms most tests carry,
 * and the stacks and blocks the tests set up on the server.
 */
using System;
using System.IO;
using StandIn;
using SyriRex;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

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

    // A stack of the block or item with the code, carrying the design when one is given.
    public static ItemStack Stack(StandInGame game, string code, int size = 1, BannerDesign design = null)
    {
        var stack = new ItemStack((CollectibleObject)game.Server.World.GetBlock(new AssetLocation(code)) ?? game.Server.World.GetItem(new AssetLocation(code)), size);
        design?.ToStack(stack);
        return stack;
    }

    public static ItemStack Banner(StandInGame game, BannerDesign design) => Stack(game, "zalmeno:banner-north", 1, design);

    public static void Set(StandInGame game, string code, BlockPos pos)
        => game.Server.World.BlockAccessor.SetBlock(game.Server.World.GetBlock(new AssetLocation(code)).Id, pos);
}
