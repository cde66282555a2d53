/*
 * Street banners through the stand-in game's player calls: the two-click span with its ends linked
 * on both sides, the refusals with their notices, the pending anchor, breaking a span; then
 * Check's branches.
 */
using System;
using System.Linq;
using System.Text;
using StandIn;
using SyriRex;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Xunit;
using static ZalmeNo.Tests.TestGame;

namespace ZalmeNo.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets a fresh game from Boot and its own
/// Ann, and Dispose releases that game afterwards; the walls at x 0 and 5 are set anew each time.
/// </summary>
public class SpanTests : IDisposable
{
    readonly StandInGame game = TestGame.Boot();
    readonly GamePlayer ann;
    // Two stone walls on x 0 and 5; the span's ends go in front of them, at x 1 and 4 (4 cells).
    static readonly BlockPos WallA = new(0, 1, 0), WallB = new(5, 1, 0), A = new(1, 1, 0), B = new(4, 1, 0);

    public SpanTests()
    {
        ann = game.Join("uid-ann", "Ann");
        Set(game, "game:stone", WallA);
        Set(game, "game:stone", WallB);
        // Ann holds two banners with the Lion design, so a test can tell whether a span used one
        // (1 left) or none (2 left, as after a refusal or in creative mode).
        ann.ActiveHotbarSlot.Itemstack = Stack(game, "zalmeno:streetbanner-north", 2, Lion());
    }

    public void Dispose() => game.Dispose();

    GameBlockAccessor Server => game.Server.World.BlockAccessor;
    GameBlockAccessor Client => game.Client.World.BlockAccessor;
    /// <summary>
    /// Reads the pending first-click anchor from the held stack's attributes; it is null when the
    /// slot is empty or no anchor is stored, which is how the tests tell whether a first click is
    /// still pending.
    /// </summary>
    ITreeAttribute Anchor => ann.ActiveHotbarSlot.Itemstack?.Attributes.GetTreeAttribute(BlockStreetBanner.AnchorKey);

    /// <summary>
    /// Street banners are laid by using the held item, not by ordinary block placement, which is
    /// refused; shift carries the shift-click that drops a pending anchor.
    /// </summary>
    bool Click(BlockPos at, BlockFacing face, bool shift = false)
        => game.UseHeld(ann, new BlockSelection { Position = at, Face = face }, shift);

    /// <summary>
    /// The first click on WallA's east face only stores an anchor for A (1,1,0), and the second on
    /// WallB's west face places both ends; each click must report success.
    /// </summary>
    void MakeSpan()
    {
        Assert.True(Click(WallA, BlockFacing.EAST));
        Assert.True(Click(WallB, BlockFacing.WEST));
    }

    [Fact]
    public void TwoClicksSpanTheWallsLinkedOnBothSidesAndBreakingAnEndRemovesBoth()
    {
        Assert.True(Click(WallA, BlockFacing.EAST));
        // The first click places nothing yet: A stays air and the client only gets the first-click
        // discovery message.
        Assert.Equal(0, Server.GetBlock(A).Id);
        Assert.Equal(("zalmeno-span-first", Lang.Get("zalmeno:span-first")), game.Client.Discoveries.Single());
        Assert.True(Click(WallB, BlockFacing.WEST));

        foreach (var ba in new[] { Server, Client })
        {
            Assert.Equal("zalmeno:streetbanner-west", ba.GetBlock(A).Code.ToString());   // its wall lies west
            Assert.Equal("zalmeno:streetbanner-east", ba.GetBlock(B).Code.ToString());
            var start = (BEStreetBanner)ba.GetBlockEntity(A);
            var end = (BEStreetBanner)ba.GetBlockEntity(B);
            // Peer is the offset to the other end: from A (1,1,0) to B (4,1,0) is +3 on x, and
            // back is -3. Len counts the cells from x 1 through 4 inclusive, so 4. Only the far
            // end has IsEnd set.
            Assert.Equal((3, 0, 0, 4, false), (start.Peer.X, start.Peer.Y, start.Peer.Z, start.Len, start.IsEnd));
            Assert.Equal((-3, 0, 0, 4, true), (end.Peer.X, end.Peer.Y, end.Peer.Z, end.Len, end.IsEnd));
            Assert.Equal(Lion().Key, start.Design.Key);
            Assert.Equal(Lion().Key, end.Design.Key);
        }
        Assert.Null(Anchor);
        // Both ends together use a single banner from the stack of two.
        Assert.Equal(1, ann.ActiveHotbarSlot.Itemstack.StackSize);
        Assert.Equal("game:sounds/block/cloth", game.Server.World.Sounds.Single().Location.ToString());
        Assert.Empty(game.Client.Notices);

        // The start end adds 8 rope pieces, the cloth's 2 faces and 5 ties: a quad of 4 vertices a face.
        game.Tick(1);
        // After the tick the client has built both meshes; the start end carries the extra pieces:
        // (8*6 + 2 + 5*6) = 80 faces, times 4 vertices, gives 320 more vertices than the far end.
        Assert.Equal(game.Client.TerrainMeshes[B].VerticesCount + 4 * (8 * 6 + 2 + 5 * 6), game.Client.TerrainMeshes[A].VerticesCount);

        // Breaking the start end also clears the far end's block and its entity, on the server and
        // on the client.
        Assert.True(game.BreakBlock(ann, A));
        foreach (var ba in new[] { Server, Client })
        {
            Assert.Equal(0, ba.GetBlock(A).Id);
            Assert.Equal(0, ba.GetBlock(B).Id);
            Assert.Null(ba.GetBlockEntity(B));
        }
    }

    // Breaking the far end takes the start end too; only the start end drops the banner, with its
    // design.
    [Fact]
    public void TheOtherEndGoesTooAndOnlyTheStartDrops()
    {
        MakeSpan();
        Assert.True(game.BreakBlock(ann, B));
        foreach (var ba in new[] { Server, Client })
        {
            Assert.Equal(0, ba.GetBlock(A).Id);
            Assert.Equal(0, ba.GetBlock(B).Id);
        }
        // Although B was the block broken, the only banner stack dropped lies at A, so the drop
        // follows the start end.
        var drop = Assert.Single(Server.Dropped, d => d.Stack.Block is BlockBanner);
        Assert.Equal(A, drop.Pos);
        Assert.Equal("zalmeno:streetbanner-north", drop.Stack.Block.Code.ToString());
        Assert.Equal(Lion().Key, BannerDesign.FromStack(drop.Stack).Key);
    }

    [Fact]
    public void AnchorShowsInTheHeldInfoAndHelpUntilTheSpanIsMade()
    {
        // Each help entry becomes "action button hotkey"; an entry without a hotkey ends in a
        // trailing space, as in the expected strings.
        string[] Help(ItemSlot slot) => slot.Itemstack.Collectible.GetHeldInteractionHelp(slot)
            .Select(h => h.ActionLangCode + " " + h.MouseButton + " " + h.HotKeyCode).ToArray();
        string Info(ItemSlot slot)
        {
            var sb = new StringBuilder();
            slot.Itemstack.Collectible.GetHeldItemInfo(slot, sb, game.Client.World, false);
            return sb.ToString();
        }
        // The client's own slot is checked, so the anchor state must have reached the client copy
        // of the stack.
        var own = game.Client.World.Player.ActiveHotbarSlot;
        Assert.True(Click(WallA, BlockFacing.EAST));
        Assert.Contains(Lang.Get("zalmeno:span-pending"), Info(own));
        Assert.Equal(new[] { "zalmeno:span-help-second Right ", "zalmeno:span-help-reset Right shift" }, Help(own));

        Assert.True(Click(WallB, BlockFacing.WEST));
        Assert.DoesNotContain(Lang.Get("zalmeno:span-pending"), Info(own));
        Assert.Equal(new[] { "zalmeno:span-help-first Right " }, Help(own));
    }

    [Fact]
    public void ShiftClickDropsThePendingAnchor()
    {
        Assert.True(Click(WallA, BlockFacing.EAST));
        // The shift click clears the anchor instead of finishing the span, so nothing is placed at
        // B.
        Assert.True(Click(WallB, BlockFacing.WEST, shift: true));
        Assert.Null(Anchor);
        Assert.Equal(("zalmeno-span-reset", Lang.Get("zalmeno:span-reset")), game.Client.Discoveries.Last());
        Assert.Equal(0, Server.GetBlock(B).Id);
    }

    // The first click on a wall's top, on a block without a solid side, or with the cell in front
    // taken: the client shows why and no anchor is kept.
    [Theory]
    [InlineData("up", "game:stone", "game:air", "needwall")]
    [InlineData("east", "game:tallgrass", "game:air", "span-needsolid")]
    [InlineData("east", "game:stone", "game:stone", "span-blocked")]
    public void FirstClickRefusalsKeepNoAnchor(string face, string wall, string cell, string key)
    {
        // The first row clicks the wall's top, the second gives a wall of tall grass, and the
        // third fills the cell in front with stone.
        Set(game, wall, WallA);
        Set(game, cell, A);
        Assert.True(Click(WallA, BlockFacing.FromCode(face)));
        Assert.Null(Anchor);
        Assert.Equal(("zalmeno-" + key, Lang.Get("zalmeno:" + key)), game.Client.Notices.Single());
    }

    // A second wall 3 along (2 cells, quoted with the limits), or the first wall gone since the
    // first click: nothing is placed and the anchor stays for another try.
    [Theory]
    [InlineData(3, false, "span-short", 2)]
    [InlineData(5, true, "span-needsolid", 0)]
    public void SecondClickRefusalsKeepTheAnchor(int wallX, bool firstWallGone, string key, int n)
    {
        // A wall at x 3 puts the ends at x 1 and 2, a span of 2 cells, below the quoted minimum of
        // 3; with the first wall removed the notice quotes 0 cells.
        var wall = new BlockPos(wallX, 1, 0);
        Set(game, "game:air", WallB);
        Set(game, "game:stone", wall);
        Assert.True(Click(WallA, BlockFacing.EAST));
        if (firstWallGone) Set(game, "game:air", WallA);
        Assert.True(Click(wall, BlockFacing.WEST));
        // The notice text is built with the limits 3 and 16 and the measured count n.
        Assert.Equal(("zalmeno-" + key, Lang.Get("zalmeno:" + key, 3, 16, n)), game.Client.Notices.Single());
        Assert.NotNull(Anchor);
        Assert.Equal(0, Server.GetBlock(A).Id);
        // Still 2: a refused second click uses up no banner.
        Assert.Equal(2, ann.ActiveHotbarSlot.Itemstack.StackSize);
    }

    [Fact]
    public void OrdinaryPlacementIsRefused()
    {
        Assert.False(game.PlaceBlock(ann, new BlockSelection { Position = WallA, Face = BlockFacing.EAST }));
        Assert.Equal(0, Server.GetBlock(A).Id);
        Assert.Equal(0, Client.GetBlock(A).Id);
    }

    [Fact]
    public void ACreativePlayerKeepsTheBanner()
    {
        // In creative mode both ends are placed, yet the stack stays at 2.
        ann.CurrentGameMode = EnumGameMode.Creative;
        MakeSpan();
        Assert.IsType<BEStreetBanner>(Server.GetBlockEntity(B));
        Assert.Equal(2, ann.ActiveHotbarSlot.Itemstack.StackSize);
    }

    // The first end at (0,1,0) faces east, or north, with no walls about; blocks are "code x y z".
    [Theory]
    [InlineData("east", 4, 1, 0, "east", "span-notopposite", 0)]
    [InlineData("east", 4, 2, 0, "west", "span-notopposite", 0)]
    [InlineData("east", 4, 1, 1, "west", "span-notopposite", 0)]
    [InlineData("east", -4, 1, 0, "west", "span-notopposite", 0)]
    [InlineData("east", 16, 1, 0, "west", "span-long", 17)]
    [InlineData("east", 4, 1, 0, "west", "span-blocked", 5, "game:stone 2 1 0")]
    [InlineData("east", 4, 1, 0, "west", "span-blocked", 5, "game:stone 3 0 0")]
    [InlineData("east", 15, 1, 0, "west", null, 16, "game:tallgrass 8 1 0", "game:stone 6 0 0", "game:stone 9 0 0")]
    [InlineData("north", 0, 1, -2, "south", null, 3)]
    public void CheckBranches(string faceA, int bx, int by, int bz, string faceB, string? expected, int n, params string[] blocks)
    {
        // Both walls are cleared so only the listed blocks count; Check is called directly on the
        // server world, without clicks.
        Set(game, "game:air", WallA);
        Set(game, "game:air", WallB);
        foreach (var b in blocks)
        {
            var p = b.Split(' ');
            Set(game, p[0], new BlockPos(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3])));
        }
        // Check returns null when the span is accepted and otherwise the notice key, and gives the
        // length through got: from x 0 to 16 is 17 cells and is refused as span-long, from x 0 to
        // 15 is 16 cells and is accepted, and north from z 0 to -2 is 3 cells.
        Assert.Equal(expected, BlockStreetBanner.Check(game.Server.World, new BlockPos(0, 1, 0), BlockFacing.FromCode(faceA),
            new BlockPos(bx, by, bz), BlockFacing.FromCode(faceB), out int got));
        Assert.Equal(n, got);
    }
}
