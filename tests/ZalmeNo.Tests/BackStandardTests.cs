/*
 * The back standard: slot 15 of the character inventory on both sides, its slot rules, its grid in
 * the character window with the custom icon, and its drawing on the player's back in a render
 * frame, with the rules that skip it. Crafting and the tooltip are with the arms (ArmsTests).
 */
using System.Linq;
using StandIn;
using SyriRex;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.Common;
using Xunit;
using static ZalmeNo.Tests.TestGame;

namespace ZalmeNo.Tests;

public class BackStandardTests
{
    /// <summary>
    /// The character inventory is looked up by the game's class name for it.
    /// </summary>
    static InventoryBase CharacterOf(GamePlayer player) => player.Inventories[GlobalConstants.characterInvClassName];

    [Fact]
    public void JoinedPlayerHasTheBackStandardSlotOnBothSides()
    {
        using var game = TestGame.Boot();
        game.Join("uid-ann", "Ann");
        // Both the server's player and the client's own player must have the slot.
        foreach (var player in new[] { game.Server.World.Players[0], game.Client.World.Player })
        {
            var inv = CharacterOf(player);
            // Sixteen slots: index 15 is the back standard slot, and none of indices 0 to 14 is.
            Assert.Equal(16, inv.Count);
            Assert.IsType<ItemSlotBackStandard>(inv[BackStandardSystem.SlotIndex]);
            Assert.All(Enumerable.Range(0, 15), i => Assert.IsNotType<ItemSlotBackStandard>(inv[i]));
        }
    }

    [Fact]
    public void SlotFifteenTakesOneBackStandardAndNothingElse()
    {
        using var game = TestGame.Boot();
        var ann = game.Join("uid-ann", "Ann");
        ann.ActiveHotbarSlot.Itemstack = Stack(game, "game:stone", 5);
        // Stone is refused outright: 0 of 5 move.
        Assert.Equal(0, game.MoveToCharacter(ann, BackStandardSystem.SlotIndex, 5));
        ann.ActiveHotbarSlot.Itemstack = Stack(game, "zalmeno:backstandard", 3);
        // Of a stack of 3, the slot takes only 1; a second move adds nothing, and 3 - 1 = 2 stay
        // in the hand.
        Assert.Equal(1, game.MoveToCharacter(ann, BackStandardSystem.SlotIndex, 3));
        Assert.Equal(0, game.MoveToCharacter(ann, BackStandardSystem.SlotIndex, 2));
        Assert.Equal(2, ann.ActiveHotbarSlot.Itemstack.StackSize);
        // The client's copy of the inventory holds the item too, so the move was synced.
        Assert.IsType<ItemBackStandard>(CharacterOf(game.Client.World.Player)[BackStandardSystem.SlotIndex].Itemstack.Collectible);
    }

    /// <summary>
    /// A saved count of 15 grows to 16 on load, while 12 stays 12.
    /// </summary>
    [Theory]
    [InlineData(15, 16)]
    [InlineData(12, 12)]
    public void LoadingGrowsOnlyAFifteenSlotInventory(int saved, int loaded)
    {
        using var game = TestGame.Boot();
        var inv = new InventoryCharacter(GlobalConstants.characterInvClassName, "uid-ann", game.Server);
        var tree = new TreeAttribute();
        tree.SetInt("qslots", saved);
        inv.FromTreeAttributes(tree);
        Assert.Equal(loaded, inv.Count);
        // The last slot is the back standard slot only when the loaded count is greater than
        // SlotIndex.
        Assert.Equal(loaded > BackStandardSystem.SlotIndex, inv[loaded - 1] is ItemSlotBackStandard);
    }

    [Fact]
    public void CharacterWindowShowsTheSlotUnderTheInsetWithItsIcon()
    {
        using var game = TestGame.Boot();
        game.Join("uid-ann", "Ann");
        var dialog = game.OpenCharacterWindow();
        // The character window gains exactly one slot grid, over the client's character inventory.
        var grid = Assert.Single(dialog.SingleComposer.SlotGrids);
        Assert.Same(CharacterOf(game.Client.World.Player), grid.inventory);
        // The grid shows only slot 15, and it is keyed by the slot's icon name.
        Assert.Equal(new[] { BackStandardSystem.SlotIndex }, grid.selectiveSlots);
        Assert.Equal(ItemSlotBackStandard.Icon, grid.Key);
        // The 48-unit slot with 3 units of padding, centred under the 200-wide inset that ends at 280.
        Assert.Equal((73.0, 286.0, 54.0, 54.0), (grid.Bounds.fixedX, grid.Bounds.fixedY, grid.Bounds.fixedWidth, grid.Bounds.fixedHeight));

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, 54, 54);
        using var ctx = new Cairo.Context(surface);
        // Draws the registered icon into a 54×54 surface at (3, 3) with size 48; the draw is
        // recorded as a single SVG call with that asset and these bounds.
        game.Client.Gui.Icons.CustomIcons[grid.Key](ctx, 3, 3, 48, 48, new[] { 1.0, 1, 1, 1 });
        Assert.Equal((new AssetLocation("zalmeno:textures/icons/backstandard.svg"), 3, 3, 48, 48, -1), Assert.Single(game.Client.Gui.DrawnSvgs));
    }

    /// <summary>
    /// Joins a player whose name is the uid and moves one back standard carrying d into slot 15.
    /// </summary>
    static GamePlayer Wearing(StandInGame game, string uid, BannerDesign d)
    {
        var player = game.Join(uid, uid);
        player.ActiveHotbarSlot.Itemstack = Stack(game, "zalmeno:backstandard", 1, d);
        Assert.Equal(1, game.MoveToCharacter(player, BackStandardSystem.SlotIndex, 1));
        return player;
    }

    [Fact]
    public void WornStandardIsDrawnOnTheBackInBothPassesWithOneMeshPerDesign()
    {
        // Not under using, because the test disposes the game itself to check that the mesh is
        // freed.
        var game = TestGame.Boot();
        Wearing(game, "uid-ann", Lion("red"));
        Wearing(game, "uid-bob", Lion("red"));
        // Third person, so the client's own wearer is drawn too.
        game.Client.World.Player.CameraMode = EnumCameraMode.ThirdPerson;
        game.RenderFrame(0.016f);
        game.RenderFrame(0.016f);
        var render = game.Client.Renderer;
        // Two wearers of the same design share one uploaded mesh.
        var mesh = Assert.Single(render.Uploaded.Keys);
        // Each frame draws both wearers first in the shadow pass, with sampler "tex2d", and then
        // in the opaque pass, with "tex".
        Assert.Equal(Enumerable.Repeat((mesh, "tex2d", false), 2).Concat(Enumerable.Repeat((mesh, "tex", false), 2)).ToArray(),
            render.Rendered.Take(4).ToArray());
        // 2 frames × 2 wearers × 2 passes = 8 draws.
        Assert.Equal(8, render.Rendered.Count);
        // After drawing, face culling is on and no shader is left active.
        Assert.True(render.CullFace);
        Assert.Null(render.CurrentActiveShader);
        // The standard shader's view matrix is the camera matrix at the origin, and the shadow
        // shader was given an mvpMatrix.
        Assert.Equal(render.CameraMatrixOriginf, ((GameShader)render.StandardShader).Uniforms["viewMatrix"]);
        Assert.True(render.ShadowShader.Uniforms.ContainsKey("mvpMatrix"));
        // The second wearer's shape still finds the entity program in use.
        Assert.True(render.EntityShader.Uniforms.ContainsKey("modelMatrix"));

        var worn = CharacterOf(game.Client.World.Player)[BackStandardSystem.SlotIndex].Itemstack;
        // Rendering the worn stack for the GUI reuses the same mesh with cull faces off, and
        // uploads nothing new.
        var info = game.Client.RenderStack(worn, EnumItemRenderTarget.Gui);
        Assert.Equal((mesh, false), (info.ModelRef, info.CullFaces));
        Assert.Single(render.Uploaded);
        game.Dispose();
        // Disposing the game frees the mesh.
        Assert.True(mesh.Disposed);
    }

    // The client's player is the first to join; the others are seen in the third person.
    [Theory]
    [InlineData("dead", 0, 0)]
    [InlineData("lying", 0, 0)]
    [InlineData("firstperson", 1, 0)]
    [InlineData("other in firstperson", 1, 1)]
    [InlineData("empty slot", 0, 0)]
    public void RenderSkipsByTheRules(string state, int shadowDraws, int opaqueDraws)
    {
        using var game = TestGame.Boot();
        var own = game.Client.World;
        // In the "other" states a first player joins, so Ann is someone else and is drawn even
        // when the client's camera is in first person.
        if (state.StartsWith("other")) game.Join("uid-me", "Me");
        var ann = state == "empty slot" ? game.Join("uid-ann", "Ann") : Wearing(game, "uid-ann", Lion("blue"));
        var seen = own.Players.First(p => p.PlayerUID == ann.PlayerUID);
        if (state == "dead") seen.Entity.Alive = false;
        // An active "lie" animation is what counts as lying.
        if (state == "lying") seen.Entity.AnimManager.ActiveAnimationsByAnimCode["lie"] = new AnimationMetaData { Code = "lie" };
        own.Player.CameraMode = state.EndsWith("firstperson") ? EnumCameraMode.FirstPerson : EnumCameraMode.ThirdPerson;
        game.RenderFrame(0.016f);
        var rendered = game.Client.Renderer.Rendered;
        // Draws are counted per pass by sampler; in first person the client's own standard still
        // casts a shadow but is not drawn in the opaque pass.
        Assert.Equal((shadowDraws, opaqueDraws), (rendered.Count(r => r.Sampler == "tex2d"), rendered.Count(r => r.Sampler == "tex")));
    }
}
