/*
 * Banner blocks in the world, through the stand-in game's player calls: placing (side, support,
 * refusals with their notice, pole rows), losing support, drops and picks that keep the design,
 * the info texts, and the boxes; then the support rules' branches.
 */
using System;
using System.Linq;
using System.Text;
using StandIn;
using SyriRex;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Xunit;
using static ZalmeNo.Tests.TestGame;

namespace ZalmeNo.Tests;

public class PlacementTests : IDisposable
{
    readonly StandInGame game = TestGame.Boot();
    readonly GamePlayer ann;
    static readonly BlockPos Wall = new(0, 1, 0);

    public PlacementTests()
    {
        ann = game.Join("uid-ann", "Ann");
        ann.Entity.Pos.X = 5.5; ann.Entity.Pos.Y = 1; ann.Entity.Pos.Z = 0.5;    // east of the wall
        Set(game, "game:stone", Wall);
    }

    public void Dispose() => game.Dispose();

    GameBlockAccessor Server => game.Server.World.BlockAccessor;
    GameBlockAccessor Client => game.Client.World.BlockAccessor;
    void Hold(string code, BannerDesign design = null) => ann.ActiveHotbarSlot.Itemstack = Stack(game, code, 1, design);

    bool Place(string code, BlockPos at, BlockFacing face, BannerDesign design = null)
    {
        Hold(code, design);
        return game.PlaceBlock(ann, new BlockSelection { Position = at, Face = face });
    }

    // The client's copy of the placed entity has the server's design.
    void AssertPlaced(BlockPos at, string code, BannerDesign design)
    {
        Assert.Equal(code, Server.GetBlock(at).Code.ToString());
        Assert.Equal(code, Client.GetBlock(at).Code.ToString());
        Assert.Equal(design.Key, ((BEBanner)Server.GetBlockEntity(at)).Design.Key);
        Assert.Equal(design.Key, ((BEBanner)Client.GetBlockEntity(at)).Design.Key);
    }

    [Fact]
    public void WallBannerMountsOnTheClickedFaceAndTakesTheDesign()
    {
        Assert.True(Place("zalmeno:banner-north", Wall, BlockFacing.NORTH, Lion()));
        AssertPlaced(Wall.AddCopy(BlockFacing.NORTH), "zalmeno:banner-south", Lion());   // its wall lies south
        Assert.True(ann.ActiveHotbarSlot.Empty);
    }

    // Clicking a face of the air two cells above the wall, with room for the body; nothing is
    // placed and the client shows why.
    [Theory]
    [InlineData("zalmeno:shield-north", "up", "needwall", "zalmeno:place-needwall")]
    [InlineData("zalmeno:banner-north", "up", "needsupport", "zalmeno:place-needsupport-wall")]
    [InlineData("zalmeno:standard-north", "east", "needsupport", "zalmeno:place-needsupport-pole")]
    public void PlacingWithoutSupportIsRefusedWithANotice(string code, string face, string notice, string langKey)
    {
        var air = Wall.UpCopy(2);
        Assert.False(Place(code, air, BlockFacing.FromCode(face), Lion()));
        Assert.Equal((notice, Lang.Get(langKey)), game.Client.Notices.Single());
        Assert.Equal(0, Server.GetBlock(air).Id);
        Assert.Equal(0, Client.GetBlock(air).Id);
        Assert.False(ann.ActiveHotbarSlot.Empty);
    }

    // A part of a banner's body in the cells around its controller (two up and down), on either side.
    static bool HasParts(GameBlockAccessor ba, BlockPos at) => Enumerable.Range(-2, 5).Any(k => ba.GetBlock(at.UpCopy(k)) is GameMultiblockPart);

    // Each banner rests on the wall block: a wall banner on its east face, a ceiling banner under
    // it, a pole on top with its controller row 2 rows up (breaking reaches CheckPolesAbove).
    // Free-standing ones face Ann (east).
    [Theory]
    [InlineData("banner", 0, "east")]
    [InlineData("ceilingbanner", 0, "down")]
    [InlineData("standard", 2, "up")]
    public void BreakingTheSupportDropsTheBannerWithItsDesign(string type, int controllerRow, string face)
    {
        if (controllerRow > 0)
            foreach (var world in new[] { game.Server.World, game.Client.World })
                ((BlockBanner)world.GetBlock(new AssetLocation("zalmeno:" + type + "-north"))).Format.Cy = controllerRow;
        var at = Wall.AddCopy(BlockFacing.FromCode(face)).UpCopy(controllerRow);
        Assert.True(Place("zalmeno:" + type + "-north", Wall, BlockFacing.FromCode(face), Lion()));
        AssertPlaced(at, "zalmeno:" + type + "-west", Lion());
        Assert.True(HasParts(Server, at) && HasParts(Client, at));
        game.Client.TesselateDirty();
        Assert.True(game.Client.TerrainMeshes.ContainsKey(at));

        Assert.True(game.BreakBlock(ann, Wall));
        Assert.Equal(0, Server.GetBlock(at).Id);
        Assert.Null(Client.GetBlockEntity(at));
        Assert.False(HasParts(Server, at) || HasParts(Client, at));
        game.Client.TesselateDirty();
        Assert.False(game.Client.TerrainMeshes.ContainsKey(at));   // the client no longer draws it
        var drop = Assert.Single(Server.Dropped, d => d.Stack.Block is BlockBanner).Stack;
        Assert.Equal("zalmeno:" + type + "-north", drop.Block.Code.ToString());
        Assert.Equal(Lion().Key, BannerDesign.FromStack(drop).Key);
    }

    [Fact]
    public void PickedStandardAndItsInfoKeepTheDesignAndArms()
    {
        var d = Lion();
        d.Finial = "ball";
        Hold("zalmeno:standard-north", d);
        Assert.Equal(EnumCommandStatus.Success, game.RunCommand(ann, "/arms register Blue Lion").Status);
        Assert.True(game.PlaceBlock(ann, new BlockSelection { Position = Wall, Face = BlockFacing.UP }));
        var at = Wall.UpCopy();

        ann.CurrentGameMode = EnumGameMode.Creative;
        var picked = game.PickBlock(ann, at);
        Assert.Same(picked, ann.ActiveHotbarSlot.Itemstack);
        Assert.Equal("zalmeno:standard-north", picked.Block.Code.ToString());
        Assert.Equal(d.Key, BannerDesign.FromStack(picked).Key);

        var lines = new[] { Lang.Get("zalmeno:arms-of", "Blue Lion", "Ann"), d.Blazon(),
            Lang.Get("zalmeno:info-cut", Lang.Get("zalmeno:field-straight")), Lang.Get("zalmeno:info-finial", Lang.Get("zalmeno:finial-ball")) };
        var placed = Client.GetBlock(at).GetPlacedBlockInfo(game.Client.World, at, game.Client.World.Player);
        Assert.Equal(lines, placed.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        var held = new StringBuilder();
        var clientStack = new ItemStack(game.Client.World.Blocks[picked.Block.Id]) { Attributes = picked.Attributes.Clone() };
        clientStack.Collectible.GetHeldItemInfo(new ItemSlot(null) { Itemstack = clientStack }, held, game.Client.World, false);
        Assert.Equal(placed, held.ToString());
    }

    // The cloth cell under a wall banner, the two pole cells above a standard's foot and the heraldry
    // table's second cell are filled with parts that answer the controller's boxes in their own cell.
    [Fact]
    public void TallBannersAndTheHeraldTableFillTheirOtherCells()
    {
        Set(game, "game:stone", new BlockPos(1, 0, 0));
        Assert.False(Place("zalmeno:banner-north", Wall, BlockFacing.EAST, Lion()));   // its cloth cell is the ground
        Assert.Equal(0, Server.GetBlock(Wall.AddCopy(BlockFacing.EAST)).Id);

        var high = Wall.UpCopy();
        Set(game, "game:stone", high);
        Assert.True(Place("zalmeno:banner-north", high, BlockFacing.EAST, Lion()));
        var at = high.AddCopy(BlockFacing.EAST);
        var cloth = at.DownCopy(1);
        Assert.IsType<GameMultiblockPart>(Client.GetBlock(cloth));
        AssertBox(new[] { 0, 0, 0, 0.24f, 1, 1 }, Assert.Single(Server.GetBlock(cloth).GetSelectionBoxes(Server, cloth)));
        Assert.True(game.BreakBlock(ann, cloth));
        var drop = Assert.Single(Server.Dropped).Stack;
        Assert.Equal(Lion().Key, BannerDesign.FromStack(drop).Key);
        foreach (var ba in new[] { Server, Client }) Assert.Equal((0, 0), (ba.GetBlock(at).Id, ba.GetBlock(cloth).Id));

        Assert.True(Place("zalmeno:standard-north", high, BlockFacing.UP, Lion()));
        var top = high.UpCopy(3);
        Assert.IsType<GameMultiblockPart>(Client.GetBlock(top.DownCopy(1)));
        AssertBox(new[] { 0.4375f, 0, 0.4375f, 0.5625f, 0.875f, 0.5625f }, Assert.Single(Server.GetBlock(top).GetCollisionBoxes(Server, top)));

        Assert.True(Place("zalmeno:heraldtable-north", new BlockPos(1, 0, 0), BlockFacing.UP));   // faces Ann: its second cell is north
        var table = new BlockPos(1, 1, 0);
        Assert.IsType<GameMultiblockPart>(Client.GetBlock(table.AddCopy(BlockFacing.NORTH)));
        foreach (var cell in new[] { table, table.AddCopy(BlockFacing.NORTH) })
            AssertBox(new[] { 0, 0, 0, 1, 0.9375f, 1 }, Assert.Single(Server.GetBlock(cell).GetSelectionBoxes(Server, cell)));
    }

    static void AssertBox(float[] want, Cuboidf box) => Assert.Equal(want, new[] { box.X1, box.Y1, box.Z1, box.X2, box.Y2, box.Z2 });

    // The west-side banner hangs against the cell's west edge; its cloth reaches two cells down.
    [Fact]
    public void BoxesTurnWithTheSideAndShiftWithTheMultiblockOffset()
    {
        Assert.True(Place("zalmeno:banner-north", Wall, BlockFacing.EAST));
        var at = Wall.AddCopy(BlockFacing.EAST);
        var banner = (BlockBanner)Server.GetBlock(at);
        AssertBox(new[] { 0, 0, 0, 0.24f, 1, 1 }, Assert.Single(banner.GetSelectionBoxes(Server, at)));
        AssertBox(new[] { 0, 0.855f, 0, 0.24f, 1, 1 }, Assert.Single(banner.MBGetSelectionBoxes(Server, at, new Vec3i(0, 2, 0))));
        AssertBox(new[] { 0.3f, 0, 0.3f, 0.7f, 1, 0.7f }, Assert.Single(banner.MBGetSelectionBoxes(Server, at, new Vec3i(0, 3, 0))));
        Assert.Empty(banner.GetCollisionBoxes(Server, at));

        var pole = (BlockBanner)game.Server.World.GetBlock(new AssetLocation("zalmeno:standard-east"));
        AssertBox(new[] { 0.4375f, 0, 0.4375f, 0.5625f, 1, 0.5625f }, Assert.Single(pole.GetParticleCollisionBoxes(Server, at)));
        AssertBox(new[] { 0.4375f, 0, 0.4375f, 0.5625f, 0.875f, 0.5625f }, Assert.Single(pole.MBGetCollisionBoxes(Server, at, new Vec3i(0, -2, 0))));
    }

    // A banner west of the wall (at 1,1,0) when the wall turns into another block: lenient
    // walls take any real block, a span only a solid face, and no wall takes a liquid or a
    // replaceable block; a block above holds a banner but not a shield.
    [Theory]
    [InlineData("banner", "zalmeno:dyetable", false, true)]
    [InlineData("streetbanner", "zalmeno:dyetable", false, false)]
    [InlineData("banner", "game:water", false, false)]
    [InlineData("banner", "game:tallgrass", false, false)]
    [InlineData("banner", "game:air", true, true)]
    [InlineData("shield", "game:air", true, false)]
    public void SupportRulesWhenTheWallChanges(string type, string wallBecomes, bool stoneAbove, bool stays)
    {
        var at = Wall.AddCopy(BlockFacing.EAST);
        Set(game, "zalmeno:" + type + "-west", at);
        if (stoneAbove) Set(game, "game:stone", at.UpCopy());
        Set(game, wallBecomes, Wall);
        Assert.Equal(stays, Server.GetBlock(at).Id != 0);
        Assert.Equal(stays, Client.GetBlock(at).Id != 0);
    }

    // The cell under the pole's foot is in an unloaded chunk: that counts as support.
    [Fact]
    public void AnUnloadedChunkHoldsAPole()
    {
        game.UnloadChunk(new BlockPos(0, 31, 0));
        Assert.True(Place("zalmeno:standard-north", new BlockPos(0, 32, 0), BlockFacing.UP));
        Assert.IsType<BlockBanner>(Server.GetBlock(new BlockPos(0, 32, 0)));
    }
}
