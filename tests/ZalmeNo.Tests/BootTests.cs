/*
 * The start: the stand-in game boots the mod with its assets, and a player's typed command reaches
 * the mod's own handler.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SyriRex;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Xunit;

namespace ZalmeNo.Tests;

public class BootTests
{
    /// <summary>
    /// Reads a config file copied to the build output under assets/zalmeno/config.
    /// </summary>
    static JObject Config(string name) => JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets/zalmeno/config", name)));

    [Fact]
    public void BootLoadsTheModAndAnswersArmsList()
    {
        using var game = TestGame.Boot();
        // Both sides run exactly these three systems, sorted by name for the comparison.
        var systems = new[] { "ArmsRegistrySystem", "BackStandardSystem", "ZalmeNoSystem" };
        Assert.Equal(systems, game.Server.Systems.Select(s => s.GetType().Name).OrderBy(n => n));
        Assert.Equal(systems, game.Client.Systems.Select(s => s.GetType().Name).OrderBy(n => n));
        // Each block and item code is registered with its own class, checked on either side.
        Assert.IsType<BlockBanner>(game.Server.World.GetBlock(new AssetLocation("zalmeno:banner-west")));
        Assert.IsType<BlockStreetBanner>(game.Client.World.GetBlock(new AssetLocation("zalmeno:streetbanner-north")));
        Assert.IsType<BlockDyeTable>(game.Server.World.GetBlock(new AssetLocation("zalmeno:dyetable")));
        Assert.IsType<ItemBackStandard>(game.Server.World.GetItem(new AssetLocation("zalmeno:backstandard")));

        // The loaded configs hold the same entries, in the same order, as the JSON files.
        Assert.Equal(Config("patterns.json")["Emblems"].ToObject<string[]>(), ZalmeNoSystem.Patterns.Emblems);
        Assert.Equal(Config("colors.json")["Colors"].ToObject<JObject>().Properties().Select(p => p.Name), ZalmeNoSystem.Colors.Colors.Keys);
        Assert.Equal(Config("formats.json")["Formats"].ToObject<JObject>().Properties().Select(p => p.Name), ZalmeNoSystem.Formats.Formats.Keys);
        // Booting writes the mod config into the data folder.
        Assert.True(File.Exists(Path.Combine(game.DataFolder, "ModConfig", "zalmeno.json")));

        var player = game.Join("uid-ann", "Ann");
        var answer = game.RunCommand(player, "/arms list");
        Assert.Equal(EnumCommandStatus.Success, answer.Status);
        Assert.Equal(Lang.Get("zalmeno:arms-list-empty"), answer.StatusMessage);
        // Lang.Get returns the key itself when it has no entry, so this proves the text exists.
        Assert.NotEqual("zalmeno:arms-list-empty", answer.StatusMessage);
    }
}
