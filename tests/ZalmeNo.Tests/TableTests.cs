/*
 * The dye table and the heraldry table: a player's right click opens the heraldry dialog and the
 * ways it closes, editing a design by tapping the dialog's widgets, applying it with the dyes in
 * the palette, the heraldry table's placement and look, Dyeing's rules and ApplyDesign's refusals.
 */
using System;
using System.Linq;
using Gui.Widgets.Basic;
using Gui.Widgets.Input;
using StandIn;
using SyriRex;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;
using static ZalmeNo.Tests.TestGame;

namespace ZalmeNo.Tests;

public class TableTests
{
    /// <summary>
    /// The table's block position in every test; Game puts Ann two blocks south of it, so placement
    /// faces and interactions all refer to this one spot.
    /// </summary>
    static readonly BlockPos At = new(10, 5, 10);

    // Ann stands two blocks south of the table's place.
    static StandInGame Game(out GamePlayer ann)
    {
        // Boot without a folder gives each game its own new temporary data folder, so the saved
        // designs written in one test are not seen by another.
        var game = TestGame.Boot();
        ann = game.Join("uid-ann", "Ann");
        (ann.Entity.Pos.X, ann.Entity.Pos.Y, ann.Entity.Pos.Z) = (10.5, 5, 12.5);
        return game;
    }

    static ItemStack Bucket(StandInGame game, string dye, int items)
    {
        var stack = Stack(game, "game:bucket");
        ((GameLiquidContainer)stack.Block).SetContent(stack, Stack(game, "game:dye-" + dye, items));
        return stack;
    }

    /// <summary>
    /// Reads the stack size of the dye inside the bucket in slot, so a bucket filled by
    /// Bucket(game, "red", 60) reads 60; an empty bucket gives 0 through the null content.
    /// </summary>
    static int Litres(ItemSlot slot) => ((GameLiquidContainer)slot.Itemstack.Block).GetContent(slot.Itemstack)?.StackSize ?? 0;

    /// <summary>
    /// This class's own Lion hides the imported TestGame.Lion: it sets only the charge, leaving the
    /// field without a colour, whereas TestGame.Lion also paints the field.
    /// </summary>
    static BannerDesign Lion(string color)
    {
        var d = new BannerDesign();
        d.Pattern[BannerDesign.Charge] = "lion"; d.Color[BannerDesign.Charge] = color;
        return d;
    }

    /// <summary>
    /// Places the block held by the player on the top face at At, fails the test if placing is
    /// refused, and returns the server's block entity there as a dye table.
    /// </summary>
    static BEDyeTable Place(StandInGame game, GamePlayer p, string code = "zalmeno:dyetable")
    {
        game.Hold(p, Stack(game, code));
        Assert.True(game.PlaceBlock(p, new BlockSelection { Position = At, Face = BlockFacing.UP }));
        return (BEDyeTable)game.Server.World.BlockAccessor.GetBlockEntity(At);
    }

    /// <summary>
    /// The same right click both opens and closes the dialog, as the "click" case of the close test
    /// shows.
    /// </summary>
    static void Click(StandInGame game, GamePlayer p) => game.Interact(p, new BlockSelection { Position = At, Face = BlockFacing.UP });

    /// <summary>
    /// Gives null when no heraldry dialog is open and throws if more than one is.
    /// </summary>
    static GuiDialogHeraldry Dialog(StandInGame game) => game.Client.Gui.OpenedGuis.OfType<GuiDialogHeraldry>().SingleOrDefault();

    // Opens the table and moves the stacks into its slots from the hand, in order from slot 0.
    static GuiDialogHeraldry Fill(StandInGame game, GamePlayer p, params ItemStack[] stacks)
    {
        // Clicks first, so Fill must be called while the dialog is closed; a null entry leaves its
        // slot empty but keeps the later stacks at their own indices.
        Click(game, p);
        for (int i = 0; i < stacks.Length; i++)
        {
            if (stacks[i] == null) continue;
            game.Hold(p, stacks[i]);
            // MoveToBlock returns how many items moved, so a partly refused move fails here
            // instead of leaving a short palette.
            Assert.Equal(stacks[i].StackSize, game.MoveToBlock(p, At, i, stacks[i].StackSize));
        }
        game.Tick(200);   // the dialog's Live refresh reads the mirrored inventory
        return Dialog(game);
    }

    // The one gesture of the smallest part of the dialog that shows the label as its text or tip.
    static GestureDetector Gesture(GuiDialogHeraldry dlg, string label) => dlg.Content.All()
        .Where(w => w.All().Any(n => n is Text t && string.Equals(t.Value, label, StringComparison.OrdinalIgnoreCase) || n is Tooltip tip && tip.Message == label))
        .Select(w => (Size: w.All().Count(), Found: w.All().OfType<GestureDetector>().ToList())).Where(c => c.Found.Count == 1)
        .OrderBy(c => c.Size).First().Found[0];

    /// <summary>
    /// Each label is looked up again after the previous tap, so widgets rebuilt by that tap are
    /// found fresh.
    /// </summary>
    static void Tap(GuiDialogHeraldry dlg, params string[] labels) { foreach (var l in labels) Gesture(dlg, l).Tap(); }
    /// <summary>
    /// Unlike Gesture, this is an exact, case-sensitive match on Text values only.
    /// </summary>
    static bool Shows(GuiDialogHeraldry dlg, string text) => dlg.Content.All().OfType<Text>().Any(t => t.Value == text);
    /// <summary>
    /// The swatch tip carries the stocked count: a 60-item red bucket at 25 items a layer shows as
    /// Swatch("red", 2).
    /// </summary>
    static string Swatch(string color, int n) => Lang.Get("zalmeno:gui-color-tip", BannerDesign.ColorName(color), n);

    [Theory]
    [InlineData("click")]
    [InlineData("server")]
    [InlineData("break")]
    [InlineData("unload")]
    public void RightClickOpensTheDialogAndEachCloseEndsIt(string how)
    {
        using var game = Game(out var ann);
        var be = Place(game, ann);
        Click(game, ann);
        // The dye table's dialog shows five slots: the frame at 0 and the palette at 1 to 4.
        Assert.Equal(5, Dialog(game).Inventory.Count);
        Assert.Contains(ann.PlayerUID, be.Inventory.openedByPlayerGUIds);

        if (how == "click") Click(game, ann);
        if (how == "server") game.CloseInventory(ann, At);
        if (how == "break") game.BreakBlock(ann, At);
        if (how == "unload") game.UnloadChunk(At);
        Assert.Empty(game.Client.Gui.OpenedGuis);
        // Only the click and server closes are checked on the server's opener list; break and
        // unload are checked only on the client's dialogs.
        if (how is "click" or "server") Assert.Empty(be.Inventory.openedByPlayerGUIds);
    }

    [Fact]
    public void BreakingATableDropsItsContents()
    {
        using var game = Game(out var ann);
        var be = Place(game, ann);
        // Slots are filled straight on the server inventory, without the dialog.
        be.Inventory[0].Itemstack = Banner(game, Lion("gold"));
        be.Inventory[2].Itemstack = Bucket(game, "red", 60);
        Assert.True(game.BreakBlock(ann, At));
        // The drops come in slot order, then the table block itself.
        Assert.Equal(new[] { "zalmeno:banner-north", "game:bucket", "zalmeno:dyetable" },
            game.Server.World.BlockAccessor.Dropped.Select(d => d.Stack.Collectible.Code.ToString()));
        // The dropped banner keeps its design.
        Assert.Equal(Lion("gold").Key, BannerDesign.FromStack(game.Server.World.BlockAccessor.Dropped[0].Stack).Key);
    }

    [Fact]
    public void TappingTheWidgetsEditsTheDesign()
    {
        using var game = Game(out var ann);
        var bob = game.Join("uid-bob", "Bob");
        Place(game, ann);
        var dlg = Fill(game, ann, Banner(game, null), Bucket(game, "red", 100), Stack(game, "game:pigment-gold", 3));
        // The target starts equal to the blank banner, so the status reports no change.
        Assert.True(Shows(dlg, Lang.Get("zalmeno:status-nochange")));
        Assert.True(Shows(dlg, Lang.Get("zalmeno:block-banner")));
        game.Hold(ann, Banner(game, null));
        Assert.Equal(0, game.MoveToBlock(ann, At, 1, 1));   // no banner in the palette,
        game.Hold(ann, Bucket(game, "blue", 100));
        Assert.Equal(0, game.MoveToBlock(ann, At, 1, 1));   // a container only alone,
        game.Hold(ann, Stack(game, "game:pigment-gold"));
        Assert.Equal(0, game.MoveToBlock(ann, At, 0, 1));   // only a banner in the frame

        Tap(dlg, Lang.Get("zalmeno:emblem-lion"));   // the emblem row is selected; the lion takes the first stocked colour
        Assert.True(Shows(dlg, Lang.Get("zalmeno:status-ready", 1, Lang.Get("zalmeno:cost-dye", "0.25", "red"))));
        // The gold swatch recolours the lion, then the arrangement becomes two; the cost switches
        // from one layer of red dye to one piece of gold.
        Tap(dlg, Swatch("gold", 3), Lang.Get("zalmeno:arr-two"));
        Assert.True(Shows(dlg, Lang.Get("zalmeno:status-ready", 1, Lang.Get("zalmeno:cost-metal", 1, "gold"))));
        var twoGold = Lion("gold"); twoGold.Arrangement = "two";
        Assert.True(Shows(dlg, twoGold.Blazon()));

        Tap(dlg, Lang.Get("zalmeno:gui-save"));
        // Saving writes the list under ModConfig in the game's data folder; the quoted "two" shows
        // the arrangement was stored.
        Assert.Contains("\"two\"", System.IO.File.ReadAllText(System.IO.Path.Combine(game.DataFolder, "ModConfig", SavedDesigns.File)));
        // Two undos step back over the arrangement and the gold, leaving the red lion from the
        // first tap.
        Tap(dlg, Lang.Get("zalmeno:gui-undo"), Lang.Get("zalmeno:gui-undo"));
        Assert.True(Shows(dlg, Lion("red").Blazon()));
        Tap(dlg, Lang.Get("zalmeno:gui-tab-saved"), twoGold.Blazon());   // loads the saved design
        Assert.True(Shows(dlg, Lang.Get("zalmeno:status-ready", 1, Lang.Get("zalmeno:cost-metal", 1, "gold"))));
        // Counts are read back from disk before and after, so the delete is checked where it is
        // stored.
        int saved = SavedDesigns.Load(game.Client).List.Count;
        Tap(dlg, Lang.Get("zalmeno:gui-saved-delete"));
        Assert.Equal(saved - 1, SavedDesigns.Load(game.Client).List.Count);

        // Bob's registered arms in Ann's hand are refused.
        bob.ActiveHotbarSlot.Itemstack = Banner(game, Lion("red"));
        // Bob registers the red lion as his arms while holding it.
        Assert.Equal(EnumCommandStatus.Success, game.RunCommand(bob, "/arms register Bob's Lion").Status);
        game.Hold(ann, Banner(game, Lion("red")));
        Tap(dlg, Lang.Get("zalmeno:gui-fromhand"));
        Assert.Equal("zalmeno-armsforeign", game.Client.Notices.Last().Code);
        // The refused design from the hand leaves the target as it was before.
        Assert.True(Shows(dlg, Lang.Get("zalmeno:status-ready", 1, Lang.Get("zalmeno:cost-metal", 1, "gold"))));
    }

    [Fact]
    public void ApplyPaintsTheBannerAndTakesTheDyes()
    {
        using var game = Game(out var ann);
        var be = Place(game, ann);
        var dlg = Fill(game, ann, Banner(game, null), Bucket(game, "red", 60), Stack(game, "game:pigment-gold", 3));
        // Lion takes red first, the gold swatch recolours it, then the field row is selected and
        // painted red.
        Tap(dlg, Lang.Get("zalmeno:emblem-lion"), Swatch("gold", 3), Lang.Get("zalmeno:layer-field"), Swatch("red", 2));
        // Apply is triggered by holding its gesture for 900 rather than by a tap.
        Gesture(dlg, Lang.Get("zalmeno:gui-apply")).Hold(900);

        var done = BannerDesign.FromStack(be.BannerSlot.Itemstack);
        Assert.Equal(("red", "lion", "gold"), (done.Color[0], done.Pattern[2], done.Color[2]));
        // One red layer for the field takes 25 of the bucket's 60, leaving 35; one gold piece for
        // the lion leaves 2 of 3.
        Assert.Equal((35, 2), (Litres(be.Inventory[1]), be.Inventory[2].Itemstack.StackSize));
        // The client's copy of the frame slot carries the same design as the server's.
        Assert.Equal(done.Key, BannerDesign.FromStack(dlg.Inventory[0].Itemstack).Key);   // the client's table follows
        Assert.Contains(game.Server.World.Sounds, s => s.Location.Path == "sounds/block/cloth");
    }

    [Fact]
    public void HeraldTableFacesThePlayerAndDrawsItsContents()
    {
        using var game = Game(out var ann);
        var be = (BEHeraldTable)Place(game, ann, "zalmeno:heraldtable-east");   // Ann stands south: it faces her
        Assert.Equal("zalmeno:heraldtable-north", be.Block.Code.ToString());
        // The client's world sees the same turned block as the server.
        Assert.Equal("zalmeno:heraldtable-north", game.Client.World.BlockAccessor.GetBlock(At).Code.ToString());

        var dlg = Fill(game, ann, Banner(game, Lion("gold")), Stack(game, "game:pigment-gold", 2), Bucket(game, "red", 50));
        // The herald table's dialog shows seven slots.
        Assert.Equal(7, dlg.Inventory.Count);
        game.Client.TesselateDirty();
        // The cloth's two faces, the pigment's plate and the bucket's cube, four corners a face.
        Assert.Equal((2 + 2 + 6) * 4, game.Client.TerrainMeshes[At].VerticesCount);
        Assert.Contains(new AssetLocation("game:textures/item/pigment.png"), game.Client.Atlas.Textures.Keys);
    }

    [Fact]
    public void PaletteCountsLiquidByLitresPerLayerAndSolidsByThePiece()
    {
        using var game = Game(out var ann);
        var inv = Place(game, ann, "zalmeno:heraldtable-north").Inventory;
        // Only slots holding paint enter the palette: the empty bucket in slot 2 is left out,
        // while the 24-item blue bucket enters with 0 layers.
        inv[1].Itemstack = Bucket(game, "red", 60);          // 25 items a layer: 2 layers
        inv[2].Itemstack = Stack(game, "game:bucket");        // empty: no paint
        inv[3].Itemstack = Stack(game, "game:pigment-gold", 3);
        inv[4].Itemstack = Stack(game, "game:pigment-red");
        inv[5].Itemstack = Bucket(game, "blue", 24);         // less than a layer
        var palette = Dyeing.Palette(inv);
        Assert.Equal(new[] { (1, 2, false), (3, 3, true), (4, 1, true), (5, 0, false) }, palette.Select(p => (p.Slot, p.Layers, p.Solid)));
        // Stock sums layers per colour in the order first met: red has 2 bucket layers plus 1
        // piece, making 3.
        Assert.Equal(new[] { ("red", 3), ("gold", 3), ("blue", 0) }, Dyeing.Stock(palette).Select(kv => (kv.Key, kv.Value)));
    }

    [Fact]
    public void AShortColourMarksAllItsLayersMissing()
    {
        using var game = Game(out _);
        var target = Lion("red");
        target.Pattern[BannerDesign.Division] = "pale"; target.Color[BannerDesign.Division] = "red";
        target.Pattern[BannerDesign.Ordinary] = "cross";    // no colour: it can't be painted at all
        // One layer of red is stocked, against two red layers wanted.
        var red = new Dyeing.Paint { Slot = 1, Color = "red", Layers = 1 };

        // Planned from a blank banner, so every coloured layer of the target counts as painted.
        var plan = Dyeing.Make(new BannerDesign(), target, new() { red });
        Assert.Equal(new[] { 1, 2, 4 }, plan.Painted);
        Assert.Equal(new[] { 1, 2, 4 }, plan.Missing.OrderBy(i => i));
        // Red is short by one, so all of its layers are marked missing, not just the one beyond
        // the stock.
        Assert.Equal(2, plan.Need["red"]);
        Assert.Equal(Lang.Get("zalmeno:status-needdye", "Ordinary, Division, Emblem"), Dyeing.StatusText(plan, true));
        red.Layers = 2;
        // With two red layers only the colourless layer stays missing.
        Assert.Equal(new[] { 4 }, Dyeing.Make(new BannerDesign(), target, new() { red }).Missing);
    }

    [Fact]
    public void ConsumeTakesEachColourFromTheLowestSlotsFirst()
    {
        using var game = Game(out var ann);
        var inv = Place(game, ann).Inventory;
        inv[1].Itemstack = Stack(game, "game:pigment-red");
        inv[2].Itemstack = Bucket(game, "red", 60);
        inv[3].Itemstack = Stack(game, "game:pigment-gold", 2);
        inv[4].Itemstack = Stack(game, "game:pigment-red", 5);
        var target = Lion("red");   // red for the field, the division and the lion; gold for the cross
        // Red is needed for three layers and gold for one.
        target.Color[0] = "red";
        target.Pattern[BannerDesign.Division] = "pale"; target.Color[BannerDesign.Division] = "red";
        target.Pattern[BannerDesign.Ordinary] = "cross"; target.Color[BannerDesign.Ordinary] = "gold";

        var plan = Dyeing.Make(new BannerDesign(), target, Dyeing.Palette(inv));
        Assert.True(plan.Ok);
        // Red is drawn from slot 1 first: its single piece is used up, then two layers take 50 of
        // slot 2's 60, leaving 10, and slot 4's five pieces are untouched; gold goes from 2 to 1.
        Dyeing.Consume(inv, plan);
        Assert.Null(inv[1].Itemstack);
        Assert.Equal((10, 1, 5), (Litres(inv[2]), inv[3].Itemstack.StackSize, inv[4].Itemstack.StackSize));
    }

    [Theory]
    [InlineData("nobanner")]
    [InlineData("badsize")]
    [InlineData("foreign")]
    [InlineData("nodye")]
    [InlineData("nochange")]
    public void ApplyRefusesAndTellsThePlayer(string why)
    {
        using var game = Game(out var ann);
        var bob = game.Join("uid-bob", "Bob");
        var be = Place(game, ann);
        var target = Lion("gold");
        be.Inventory[0].Itemstack = why switch
        {
            "nobanner" => null,
            "badsize" => Stack(game, "zalmeno:shield-north"),
            "nochange" => Banner(game, target),
            _ => Banner(game, null),
        };
        // Two pigments sit in slot 1; in the nodye case they are red, while the target's lion is
        // gold.
        be.Inventory[1].Itemstack = Stack(game, why == "nodye" ? "game:pigment-red" : "game:pigment-gold", 2);
        if (why == "badsize") target.Pattern[BannerDesign.Detail] = "fringe";   // a shield shows no fringe
        if (why == "foreign")
        {
            // Bob registers the very design Ann will apply, making it foreign to her.
            bob.ActiveHotbarSlot.Itemstack = Banner(game, target);
            Assert.Equal(EnumCommandStatus.Success, game.RunCommand(bob, "/arms register Gold Lion").Status);
        }
        // Null while the frame is empty, else the key of the banner's design.
        string Key() => be.BannerSlot.Empty ? null : BannerDesign.FromStack(be.BannerSlot.Itemstack).Key;
        var before = Key();

        // The apply packet is sent straight from the client, without the dialog, so the server's
        // own refusals are what is tested.
        game.Client.Network.SendBlockEntityPacket(At, BEDyeTable.PacketApply, BEDyeTable.Serialize(target));
        var expected = why switch
        {
            "foreign" => ArmsRegistry.DenyText(ArmsRegistry.Server.Records.Values.Single()),
            "nodye" => Lang.Get("zalmeno:status-needdye", Lang.Get("zalmeno:layer-emblem")),
            _ => Lang.Get("zalmeno:status-" + why),
        };
        Assert.Equal(("zalmeno-cantdye", expected), game.Client.Notices.Last());
        // A refusal leaves the banner's design and both pigments in slot 1 as they were.
        Assert.Equal((before, 2), (Key(), be.Inventory[1].Itemstack.StackSize));
    }
}
