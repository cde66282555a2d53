/*
 * The start: boots the stand-in game (which stands in for the real game) with the mod from this
 * program's build output, keeping its data (save game, mod config, logs) in data/ there. One admin
 * player joins; the host prints what was loaded, then reads lines from standard input:
 *   /...                              runs a chat command as that player and prints the answer
 *   hold <block or item code> [json]  puts a stack in hand, with a BannerDesign given as JSON
 *                                     (its Pattern, Color and Line arrays have all 6 layers)
 *   quit                              saves the game and ends, as the end of input does
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using StandIn;
using SyriRex;
using Vintagestory.API.Common;

var dir = AppContext.BaseDirectory;
using var game = new StandInGame(typeof(ZalmeNoSystem).Assembly, dir, Path.Combine(dir, "data"));
game.Boot();
var player = game.Join("host-player", "Player", admin: true);

Console.WriteLine("Server systems: " + string.Join(", ", game.Server.Systems.Select(s => s.GetType().Name)));
Console.WriteLine("Client systems: " + string.Join(", ", game.Client.Systems.Select(s => s.GetType().Name)));
Console.WriteLine("Blocks: " + string.Join(", ", game.Server.World.Blocks.Where(b => b is not GameMultiblockPart).Select(b => b.Code)));
Console.WriteLine("Items: " + string.Join(", ", game.Server.World.Items.Skip(1).Select(i => i.Code)));
Console.WriteLine("Patterns: " + string.Join(", ", typeof(PatternsConfig).GetFields().Where(f => f.FieldType == typeof(List<string>))
    .Select(f => f.Name + " " + ((List<string>)f.GetValue(ZalmeNoSystem.Patterns)).Count)));
Console.WriteLine("Colors: " + ZalmeNoSystem.Colors.Colors.Count + ", formats: " + ZalmeNoSystem.Formats.Formats.Count);
Console.WriteLine("Type /command, hold <code> [design JSON], or quit.");

for (string line; (line = Console.ReadLine()?.Trim()) != null && line != "quit";)
{
    if (line.StartsWith("/"))
    {
        var result = game.RunCommand(player, line);
        Console.WriteLine(result.Status + ": " + result.StatusMessage);
    }
    else if (line.StartsWith("hold "))
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var code = new AssetLocation(parts[1]);
        CollectibleObject what = (CollectibleObject)game.Server.World.GetBlock(code) ?? game.Server.World.GetItem(code);
        if (what == null) { Console.WriteLine("No block or item " + code); continue; }
        var stack = new ItemStack(what);
        try { if (parts.Length > 2) JsonConvert.DeserializeObject<BannerDesign>(parts[2]).ToStack(stack); }
        catch (Exception e) { Console.WriteLine("Bad design JSON: " + e.Message); continue; }
        game.Hold(player, stack);
        Console.WriteLine("Holding " + what.Code);
    }
    else if (line.Length > 0) Console.WriteLine("Type /command, hold <code> [design JSON], or quit.");
}
game.Save();
