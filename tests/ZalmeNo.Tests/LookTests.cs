/*
 * Banner look: a placed banner's mesh with its composed textures in the block atlas, held stacks
 * drawn from the inventory mesh cache, waving on the client clock, and the painter's and the
 * composer's public calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using SkiaSharp;
using StandIn;
using SyriRex;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;
using static ZalmeNo.Tests.TestGame;

namespace ZalmeNo.Tests;

public class LookTests
{
    // Opaque masks of neutral brightness in place of the blank placeholders.
    static void Opaque(StandInGame game, params string[] masks)
    {
        // 64×136 matches the texture size asserted for the composed banner below.
        using var bmp = new SKBitmap(64, 136);
        bmp.Erase(new SKColor(0xffc80000));
        var png = bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        // Every listed mask is replaced at the composer's asset location for it.
        foreach (var loc in masks.Select(BannerComposer.MaskLocation)) game.Assets.All[loc] = new Asset(loc, png);
    }

    /// <summary>
    /// Sets the field colour and layer 3, the detail, with its colour.
    /// </summary>
    static BannerDesign Design(string field, string detail = "none", string detailColor = null)
    {
        var d = new BannerDesign();
        d.Color[0] = field; d.Pattern[3] = detail; d.Color[3] = detailColor;
        return d;
    }

    // The player places a standard with the design on stone at (x, 64, z).
    static BlockPos Place(StandInGame game, GamePlayer player, BannerDesign d, int x = 0, int z = 0)
    {
        // Stone is set at y 64, the player stands at y 65, and the standard is placed on the
        // stone's top face; the banner's position, one block up, is returned.
        var ground = new BlockPos(x, 64, z);
        Set(game, "game:stone", ground);
        var block = (BlockBanner)game.Server.World.GetBlock(new AssetLocation("zalmeno:standard-north"));
        player.ActiveHotbarSlot.Itemstack = block.StackFor(d);
        player.Entity.Pos.Y = 65;
        Assert.True(game.PlaceBlock(player, new BlockSelection { Position = ground, Face = BlockFacing.UP }));
        return ground.UpCopy();
    }

    /// <summary>
    /// Atlas location of a composed texture: "banner-composed/" followed by RefKey of the design
    /// with "m".
    /// </summary>
    static AssetLocation Composed(BannerDesign d) => new("zalmeno", "banner-composed/" + BannerComposer.RefKey(d, "m"));

    static BEBanner ClientBanner(StandInGame game, BlockPos at) => (BEBanner)game.Client.World.BlockAccessor.GetBlockEntity(at);

    [Fact]
    public void PlacedBannerMeshShowsTheComposedDesign()
    {
        using var game = TestGame.Boot();
        Opaque(game, "m/cloth", "m/cut/straight");
        var at = Place(game, game.Join("uid-ann", "Ann"), Design("red", "fringe", "gold"));
        // Advances the clock by 100 ms before reading client state.
        game.Tick(100);

        var atlas = game.Client.Atlas;
        var (pos, bmp) = atlas.Textures[Composed(ClientBanner(game, at).Design)];
        Assert.Equal((64, 136), (bmp.Width, bmp.Height));
        // With both masks opaque, every pixel takes one colour from the red field.
        Assert.All(bmp.TexturePixels, p => Assert.Equal(unchecked((int)0xffaa2020), p));
        // The gold detail adds its own trim texture to the atlas.
        Assert.True(atlas.Textures.ContainsKey(new AssetLocation("zalmeno", "banner-trim/gold")));
        var mesh = game.Client.TerrainMeshes[at];
        Assert.True(mesh.VerticesCount > 0);
        // The terrain mesh's UVs point into the composed texture's atlas position.
        Assert.Contains(pos.x1, mesh.Uv);
        Assert.All(mesh.RenderPassesAndExtraBits, p => Assert.Equal((short)EnumChunkRenderPass.OpaqueNoCull, p));
        Assert.Equal(new[] { 0 }, atlas.MipRegens);
    }

    /// <summary>
    /// Reads the private animUtil field by reflection.
    /// </summary>
    static BlockEntityAnimationUtil Anim(BEBanner be)
        => (BlockEntityAnimationUtil)typeof(BEBanner).GetField("animUtil", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(be);

    /// <summary>
    /// The single active animation code, or null when there is no animation util or no animation.
    /// </summary>
    static string Wave(StandInGame game, BlockPos at) => Anim(ClientBanner(game, at))?.activeAnimationsByAnimCode.Keys.SingleOrDefault();

    [Fact]
    public void ClockWavesANearBannerAndBringsBackItsStaticMesh()
    {
        using var game = TestGame.Boot();
        var at = Place(game, game.Join("uid-ann", "Ann"), Design("red"));
        // The wind vector (0.3, 0, 0.4) has length 0.5, the speed that gives "wave-breeze" in the
        // theory below.
        game.Wind = new Vec3d(0.3, 0, 0.4);
        game.Tick(1000);
        Assert.Equal("wave-breeze", Wave(game, at));
        Assert.Equal(0, game.Client.TerrainMeshes[at].VerticesCount);   // the animated model draws it now
        game.Tick(1);
        var anim = Anim(ClientBanner(game, at));
        // The animation's start frame comes from a hash of the block position, modulo 60.
        Assert.Equal(GameMath.MurmurHash3Mod(at.X, at.Y, at.Z, 60), anim.animator.GetAnimationState("wave-breeze").CurrentFrame);

        game.Client.World.Player.Entity.Pos.X = 100;     // out of the wave radius
        game.Tick(1000);
        Assert.Null(Wave(game, at));
        game.Client.World.Player.Entity.Pos.X = 0;      // back within 2.5 s: the same animator waves again
        game.Tick(1000);
        game.Tick(2000);
        // The same animator object is kept, not built again.
        Assert.Same(anim, Anim(ClientBanner(game, at)));
        Assert.Equal("wave-breeze", Wave(game, at));

        game.Client.World.Player.Entity.Pos.X = 100;
        game.Tick(1000);
        game.Tick(2000);
        // After 3 s away, the static mesh is still empty; after 3.5 s the animator is dropped and
        // the static mesh is back.
        Assert.Equal(0, game.Client.TerrainMeshes[at].VerticesCount);
        game.Tick(500);
        Assert.Null(Anim(ClientBanner(game, at)));
        Assert.True(game.Client.TerrainMeshes[at].VerticesCount > 0);
    }

    [Theory]
    [InlineData(0.1, 0, "wave-calm", 0.8f)]
    [InlineData(0.5, 1, "wave-breeze", 1.0f)]   // rain reaches one block above the top
    [InlineData(2.0, 0, "wave-strong", 1.4f)]
    [InlineData(0.5, 2, null, 0f)]              // sheltered by a roof two blocks above the top
    public void WindPicksStyleAndSpeedUnlessSheltered(double wind, int roof, string? style, float speed)
    {
        using var game = TestGame.Boot();
        var at = Place(game, game.Join("uid-ann", "Ann"), Design("red"));
        // The roof goes TopOffset + roof blocks above the banner.
        if (roof > 0) Set(game, "game:stone", at.UpCopy(ClientBanner(game, at).TopOffset + roof));
        game.Wind = new Vec3d(wind, 0, 0);
        game.Tick(1000);
        Assert.Equal(style, Wave(game, at));
        // The speed is compared to 3 decimals.
        if (style != null) Assert.Equal(speed, Anim(ClientBanner(game, at)).activeAnimationsByAnimCode[style].AnimationSpeed, 3);
    }

    [Fact]
    public void MaxWavingKeepsTheNearestBanners()
    {
        using var game = TestGame.Boot();
        var player = game.Join("uid-ann", "Ann");
        var far = Place(game, player, Design("red"), x: 0);
        var near = Place(game, player, Design("red"), x: 8);
        var outside = Place(game, player, Design("red"), x: 50);
        // MaxWaving is a static client setting and is set here to 1.
        ZalmeNoSystem.ClientConfig.MaxWaving = 1;
        game.Client.World.Player.Entity.Pos.X = 9;
        game.Tick(1000);
        // The player at x 9 is 1 block from the banner at x 8 and 9 blocks from the one at x 0, so
        // only x 8 waves; the banner at x 50 does not wave either.
        Assert.Equal(("wave-calm", null, null), (Wave(game, near), Wave(game, far), Wave(game, outside)));
    }

    [Fact]
    public void HeldBannerIsDrawnFromOneUploadedMeshPerDesign()
    {
        using var game = TestGame.Boot();
        var block = (BlockBanner)game.Client.World.GetBlock(new AssetLocation("zalmeno:banner-north"));
        var red = block.StackFor(Design("red"));
        var mesh = game.Client.RenderStack(red, EnumItemRenderTarget.HandFp).ModelRef;
        // A clone rendered for another target gets the same mesh, so meshes are shared per design
        // and not per stack or target.
        Assert.Same(mesh, game.Client.RenderStack(red.Clone(), EnumItemRenderTarget.Gui).ModelRef);
        var blue = game.Client.RenderStack(block.StackFor(Design("blue")), EnumItemRenderTarget.Gui).ModelRef;
        Assert.NotSame(mesh, blue);
        var render = game.Client.Renderer;
        // Each render call is recorded: two red draws and one blue.
        Assert.Equal(new[] { mesh, mesh, blue }, render.Rendered.Select(r => r.Mesh));
        Assert.Equal(2, render.Uploaded.Count);
        Assert.Contains(game.Client.Atlas.Textures[Composed(block.DesignOf(red))].Pos.x1, render.Uploaded[mesh].Uv);
        var composer = ZalmeNoSystem.Composer;
        // RefStats reads (2, 0) while both meshes live and (0, 2) once dispose has released them.
        Assert.Equal((2, 0), composer.RefStats());
        game.Dispose();
        Assert.True(mesh.Disposed && blue.Disposed);
        Assert.Equal((0, 2), composer.RefStats());
    }

    [Fact]
    public void InvMeshCacheEvictsTheLeastRecentlyUsedAndFreesThemASecondLater()
    {
        using var game = TestGame.Boot();
        var capi = game.Client;
        var cache = new BlockBanner.InvMeshCache();
        // 161 meshes, for keys k0 to k160.
        var meshes = Enumerable.Range(0, 161).Select(_ => new MultiTextureMeshRef()).ToArray();
        string texRef = ZalmeNoSystem.Composer.Acquire(Design("red"), "m");
        // Keys are put one clock millisecond apart, and only k1 carries a texture ref.
        for (int i = 0; i < 160; i++) { cache.Put(capi, "k" + i, meshes[i], i == 1 ? texRef : null); game.Tick(1); }
        // Reading k0 makes it recently used again.
        cache.Get(capi, "k0");
        var replaced = new MultiTextureMeshRef();
        cache.Put(capi, "k159", replaced, null);        // the old mesh of k159 is parked too
        cache.Put(capi, "k160", meshes[160], null);
        // 161 keys shrink to 121: the 40 least recently used, k1 to k40, are dropped, and k0 is
        // spared because it was read.
        Assert.Equal(121, cache.Count);
        game.Tick(999);
        cache.Get(capi, "k0");
        // Evicted meshes are not disposed until 1000 ms have passed.
        Assert.DoesNotContain(meshes, m => m.Disposed);
        game.Tick(1);
        Assert.Null(cache.Get(capi, "k1"));
        // At 1000 ms, k1 to k40 and the replaced k159 mesh are disposed, and k1's texture ref is
        // released.
        Assert.Equal(Enumerable.Range(1, 40).Append(159), Enumerable.Range(0, 161).Where(i => meshes[i].Disposed));
        Assert.Equal((0, 1), ZalmeNoSystem.Composer.RefStats());
        // DisposeAll frees everything still cached, including the mesh that replaced k159.
        cache.DisposeAll();
        Assert.All(meshes.Append(replaced), m => Assert.True(m.Disposed));
    }

    /// <summary>
    /// Moves every idle timestamp back by FreeAfterMs, so entries look expired without waiting.
    /// </summary>
    static void Age(BannerComposer composer)
    {
        var idle = (Dictionary<string, long>)typeof(BannerComposer).GetField("idleSince", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(composer);
        foreach (var k in idle.Keys.ToList()) idle[k] -= BannerComposer.FreeAfterMs;
    }

    /// <summary>
    /// Runs f on a new thread and waits for it to finish.
    /// </summary>
    static T OffMainThread<T>(Func<T> f)
    {
        T result = default;
        var thread = new Thread(() => result = f());
        thread.Start(); thread.Join();
        return result;
    }

    [Fact]
    public void ComposerFreesAtlasSpaceSixtySecondsAfterTheLastRelease()
    {
        using var game = TestGame.Boot();
        var composer = ZalmeNoSystem.Composer;
        var atlas = game.Client.Atlas;
        BannerDesign red = Design("red"), blue = Design("blue"), green = Design("green");
        foreach (var d in new[] { red, blue }) composer.BannerTexPos(d, "m");
        // Green's texture position is first asked for off the main thread, and the test's comment
        // marks it pinned.
        OffMainThread(() => composer.BannerTexPos(green, "m"));    // pinned

        string r = composer.Acquire(red, "m");
        // Red is acquired twice, so releasing it once leaves three designs in use.
        composer.Acquire(red, "m");
        string b = composer.Acquire(blue, "m"), g = composer.Acquire(green, "m");
        composer.Release(r);
        Assert.Equal((3, 0), composer.RefStats());
        foreach (var k in new[] { r, b, g }) composer.Release(k);
        Assert.Equal((0, 3), composer.RefStats());
        game.Tick(10000);                                 // FreeIdle runs: nothing idle for 60 s yet
        Assert.Equal(3, atlas.Textures.Keys.Count(k => k.Path.StartsWith("banner-composed/")));

        composer.Acquire(blue, "m");
        Age(composer);
        // FreeIdle called off the main thread frees nothing; the freeing happens on the next clock
        // tick.
        Assert.Equal(0, OffMainThread(composer.FreeIdle));
        game.Tick(10000);
        Assert.False(atlas.Textures.ContainsKey(Composed(red)));
        // Red is freed, blue is in use again, and pinned green stays.
        Assert.True(atlas.Textures.ContainsKey(Composed(blue)) && atlas.Textures.ContainsKey(Composed(green)));
        Assert.Equal((1, 0), composer.RefStats());
    }

    /// <summary>
    /// An opaque pixel whose red channel carries the mask's brightness, where 200 leaves a colour
    /// unchanged.
    /// </summary>
    static int Px(int red) => unchecked((int)0xff000000) | red << 16;

    /// <summary>
    /// The float channels are truncated to integers.
    /// </summary>
    static int Argb(float r, float g, float b) => unchecked((int)0xff000000) | (int)r << 16 | (int)g << 8 | (int)b;

    [Fact]
    public void ComposeAndLayerMapPaintLayersInOnePriority()
    {
        // A 4×2 texture: x3 of the top row is outside the cut, x0 of the bottom row off the cloth.
        var masks = new Dictionary<string, (int[] px, int w, int h)?>
        {
            // Mask table: cloth, cut, cross and fringe masks span the 4×2 texture, while the lion
            // and star masks are charge masks placed by the slot definitions.
            ["t/cloth"] = (new[] { Px(200), Px(200), Px(200), Px(200), 0, Px(100), Px(200), Px(200) }, 4, 2),
            ["t/cut/straight"] = (new[] { Px(200), Px(200), Px(200), 0, Px(200), Px(200), Px(200), Px(200) }, 4, 2),
            ["t/ordinary/cross"] = (new[] { Px(200), Px(200), 0, 0, 0, 0, 0, 0 }, 4, 2),
            ["t/detail/fringe-straight"] = (new[] { 0, 0, 0, 0, Px(200), 0, 0, Px(200) }, 4, 2),
            ["charge/M/lion"] = (new[] { Px(100), Px(100) }, 2, 1),
            ["charge/S/star"] = (new[] { Px(200) }, 1, 1),
        };
        var colors = new Dictionary<string, int[]> { ["blue"] = new[] { 0, 0, 100 }, ["red"] = new[] { 200, 0, 0 }, ["gold"] = new[] { 200, 200, 0 }, ["green"] = new[] { 0, 100, 0 }, ["white"] = new[] { 100, 100, 100 } };
        var painter = new BannerPainter(p => masks.GetValueOrDefault(p)) { Rgb = c => colors.GetValueOrDefault(c), IsMetal = c => c == "gold" };
        var d = new BannerDesign();
        (d.Color[0], d.Pattern[4], d.Color[4], d.Pattern[2], d.Color[2], d.Pattern[5], d.Color[5], d.Pattern[3], d.Color[3])
            = ("blue", "cross", "red", "lion", "gold", "star", "green", "fringe", "white");
        // The lion's M frame starts at x 1 and is 2 wide, so it covers x 1 and x 2; the star mark
        // sits on x 2.
        var size = new SizeDef { TexW = 4, TexH = 2, Slots = { ["one"] = new() { new SlotDef { Frame = "M", X = 1 } } }, Mark = new SlotDef { Frame = "S", X = 2 } };

        float sheen = 100 * BannerPainter.Sheen(1, 0);
        // Traced by pixel: x 0 is the red cross; x 1 is the gold lion with sheen over the cross; x
        // 2 is the green star over the lion; x 3 is clear because it lies outside the cut; on the
        // bottom row, the white fringe shows off the cloth, and the cloth's 100 halves the blue
        // field to 50.
        Assert.Equal(new[] { Argb(200, 0, 0), Argb(sheen, sheen, 0), Argb(0, 100, 0), 0, Argb(100, 100, 100), Argb(0, 0, 50), Argb(0, 0, 100), Argb(100, 100, 100) },
            painter.Compose(d, "t", size));
        var map = painter.LayerMap(d, "t", size);
        // The layer map names the winning layer for each pixel, -1 where nothing is drawn; the
        // lion pixel keeps its mask shade of 100.
        Assert.Equal(new sbyte[] { 4, 2, 5, -1, 3, 0, 0, 3 }, map.Layer);
        Assert.Equal(new byte[] { 200, 100, 200, 200, 200, 200, 200, 200 }, map.Shade);
        // Mask 0b111011 has bit 2 clear, so the lion is left out and x 1 falls back to the cross,
        // layer 4.
        Assert.Equal(new sbyte[] { 4, 4, 5, -1, 3, 0, 0, 3 }, painter.LayerMap(d, "t", size, 0b111011).Layer);
    }

    [Theory]
    [InlineData("S", "small", 64, 1000, "XS")]
    [InlineData("XS", "small", 64, 1000, "XS")]
    [InlineData("M", "large", 128, 1000, "L")]
    [InlineData("M", "large", 64, 1000, "M")]    // L is 96 wide
    [InlineData("S", "large", 64, 40, "S")]      // M is 56 high
    [InlineData("D", "small", 64, 1000, "C")]
    [InlineData("D", "normal", 64, 1000, "D")]
    [InlineData("Q", "large", 64, 1000, "Q")]
    public void FrameForStepsWithinTheTexture(string frame, string size, int texW, int clothH, string expected)
    {
        // A step table for D only; the cases show small taking its first entry and normal leaving
        // D as it is.
        var painter = new BannerPainter(_ => null) { FrameSteps = new() { ["D"] = new[] { "C", "E" } } };
        Assert.Equal(expected, painter.FrameFor(frame, size, texW, clothH));
    }

    [Fact]
    public void FigureTintsTheFirstFrameFound()
    {
        var painter = new BannerPainter(p => p == "charge/S/lion" ? (new[] { Px(100), 0 }, 2, 1) : null)
        {
            Rgb = _ => new[] { 200, 200, 0 }, IsMetal = c => c == "gold"
        };
        float sheen = 100 * BannerPainter.Sheen(1, 0);
        // Frame XS has no lion mask, so S is used; the transparent pixel stays 0, and gold, being
        // a metal, gets the sheen.
        var (px, w, h) = painter.Figure("charge", "lion", "gold", true, "XS", "S").Value;
        Assert.Equal(new[] { 0, Argb(sheen, sheen, 0) }, px);
        Assert.Equal((2, 1), (w, h));
        // An unknown figure gives null.
        Assert.Null(painter.Figure("charge", "eagle", "gold", false, "XS", "S"));
    }

    [Fact]
    public void MaskCacheDropsTheOldestPastItsBound()
    {
        var loads = new Dictionary<string, int>();
        var painter = new BannerPainter(p =>
        {
            loads[p] = loads.GetValueOrDefault(p) + 1;
            // Each mask that loads holds 2,000,000 pixels, and codes ending in x load as null.
            return p.EndsWith("x") ? null : (new int[2_000_000], 2000, 1000);
        });
        void Read(string code) => painter.Figure("c", code, "red", false, "F");
        foreach (var code in new[] { "a", "b", "c", "a", "x", "x" }) Read(code);
        // a, b, c and the null x make four entries over 6 M pixels; the repeat reads of a and x
        // load nothing.
        Assert.Equal((4, 6_000_000L), (painter.CachedMasks, painter.CachedPixels));
        // Adding d would reach 8 M pixels, so the oldest-used, b and c, are dropped, leaving a, x
        // and d over 4 M.
        Read("d");                                       // 8 M pixels: b and c go, a was read again
        Assert.Equal((3, 4_000_000L), (painter.CachedMasks, painter.CachedPixels));
        foreach (var code in new[] { "a", "d", "x", "b" }) Read(code);
        // The loader gets kind/frame/code paths, and only b was loaded a second time.
        Assert.Equal(new[] { 1, 2, 1, 1, 1 }, new[] { "a", "b", "c", "d", "x" }.Select(c => loads["c/F/" + c]));
    }
}
