/*
 * Defines a banner block that decides where it may be placed, stays up only while something
 * supports it, keeps its design when it drops and draws held stacks from cached meshes. OnLoaded
 * must run first, because it resolves Format, Size, RotY and the unrotated box sets that every
 * other method reads. TryPlaceBlock picks the side variant and calls HasSupport.
 * OnNeighbourBlockChange and CheckPolesAbove route through DropIfUnsupported, which uses the same
 * HasSupport rules. GetDrops and OnPickBlock rebuild a north-side stack from the block entity's
 * design. Rendering goes from RenderKeyOf to InvMeshCache to GenMesh; boxes come from BoxesAt's
 * per-instance cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace SyriRex;

/// <summary>
/// A banner block. How it attaches (floor pole / wall hung / span between
/// two walls / ceiling), how tall it is and where the pole sits are data
/// (FormatDef): format / size / side variants, one shape per format x
/// finial, and block boxes rotated with the facing.
///
/// - The inventory mesh cache evicts the least recently used entries
///   instead of growing forever.
/// - A stack without a design uses one cached render key, no per-render
///   allocation.
/// - Placing a shield / span on nothing is refused with a message (needs a
///   wall).
/// - Selection and collision boxes are cached per box set and offset.
/// </summary>
public class BlockBanner : Block, IMultiBlockColSelBoxes
{
    /// <summary>Format id ("banner" / "shield" / "span" / "standard").
    /// Attribute "format"; the legacy "kind" attribute still maps.</summary>
    public string FormatCode;
    /// <summary>Resolved from the Formats pack (built-in fallback).</summary>
    public FormatDef Format;
    /// <summary>
    /// Size resolved from the format's size code, or SizeDef.Legacy when no Formats pack is loaded;
    /// designs are sanitized against it and the selection boxes are built from it.
    /// </summary>
    public SizeDef Size;
    /// <summary>
    /// Yaw in degrees taken from the "side" variant. It rotates every selection and collision box,
    /// while meshes take their yaw as a parameter.
    /// </summary>
    public float RotY;

    /// <summary>True for the pole form.</summary>
    public bool IsStandard => Format.IsPole;
    /// <summary>The banner's size code.</summary>
    public string SizeCode => Format.Size;
    /// <summary>Kind code the cloth generator / labels key on (= format
    /// id).</summary>
    public string KindCode => FormatCode;

    /// <summary>
    /// Null on the server, so GenMesh and the render path work only on the client.
    /// </summary>
    ICoreClientAPI capi;
    /// <summary>
    /// Unrotated box sets taken from the format in OnLoaded; BoxesAt rotates them by RotY and
    /// shifts them per multiblock offset.
    /// </summary>
    Cuboidf[] sel, col;
    Cuboidf[] stub;                      // fallback selection box when an offset clips everything away
    /// <summary>
    /// Per block instance, because the boxes depend on this variant's RotY; keyed by the packed
    /// value BoxesAt builds.
    /// </summary>
    readonly ConcurrentDictionary<long, Cuboidf[]> boxCache = new();
    /// <summary>
    /// Built lazily on the first render of a stack with no "lhbanner" tree, then shared by all such
    /// stacks of this block.
    /// </summary>
    RenderKey plainKey;

    // One render key per design attribute tree; entries go with the tree.
    static readonly ConditionalWeakTable<object, RenderKey> renderKeys = new();
    /// <summary>
    /// BlockId records which block built the key, since Key starts with that block's KindCode and
    /// Design was sanitized against that block's Size.
    /// </summary>
    sealed class RenderKey { public int BlockId; public string Key; public BannerDesign Design; }

    /// <summary>No offset: the block's own cell.</summary>
    static readonly Vec3i Zero = new(0, 0, 0);

    /// <summary>GUI / hand / ground mesh cache, keyed on exactly what the
    /// mesh depends on, bounded by Max and trimmed by Evict least recently
    /// used entries.</summary>
    public class InvMeshCache
    {
        /// <summary>
        /// Adding a 161st entry removes the 40 least recently used, which leaves 121.
        /// </summary>
        public const int Max = 160, Evict = 40;
        /// <summary>
        /// TexRef is handed back to the composer when the entry is freed; Used holds the
        /// milliseconds of the last Get or Put.
        /// </summary>
        class Entry { public MultiTextureMeshRef Mesh; public string TexRef; public long Used; }
        readonly Dictionary<string, Entry> map = new();
        // (entry, time parked): displaced and evicted entries are freed a
        // second later, not while a frame may still use them.
        readonly List<(Entry e, long parked)> dead = new();

        /// <summary>
        /// A hit refreshes Used, which keeps the entry out of the next eviction; null means the
        /// caller must build and Put the mesh.
        /// </summary>
        public MultiTextureMeshRef Get(ICoreClientAPI capi, string key)
        {
            long now = capi.ElapsedMilliseconds;
            // Parked entries are freed on reads, so a cache that is only read still releases what
            // it parked.
            Reap(now);
            if (!map.TryGetValue(key, out var e)) return null;
            e.Used = now; return e.Mesh;
        }

        public void Put(ICoreClientAPI capi, string key, MultiTextureMeshRef mesh, string texRef)
        {
            long now = capi.ElapsedMilliseconds;
            if (map.TryGetValue(key, out var old)) dead.Add((old, now));  // freed later
            map[key] = new Entry { Mesh = mesh, TexRef = texRef, Used = now };
            if (map.Count <= Max) return;
            // ToList materializes the oldest entries first, because removing from map while the
            // ordered query still enumerates it would throw.
            foreach (var stale in map.OrderBy(kv => kv.Value.Used).Take(Evict).ToList())
            { map.Remove(stale.Key); dead.Add((stale.Value, now)); }
        }

        void Reap(long now)     // free what has been parked for a second
        {
            if (dead.Count == 0) return;
            // Walks backward so RemoveAt does not skip the element that shifts into the freed
            // index. The tuple's second value is the parking time, and an entry is freed once 1000
            // ms have passed since then.
            for (int i = dead.Count - 1; i >= 0; i--)
                if (now - dead[i].parked >= 1000) { Free(dead[i].e); dead.RemoveAt(i); }
        }

        /// <summary>
        /// A failing Dispose is swallowed so the texture reference is still released.
        /// </summary>
        static void Free(Entry e)
        { try { e.Mesh?.Dispose(); } catch { } ZalmeNoSystem.Composer?.Release(e.TexRef); }

        public void DisposeAll()
        {
            // Frees everything at once with no one-second delay, so it is meant for unload, when
            // no frame will use these meshes.
            foreach (var e in map.Values) Free(e);
            foreach (var d in dead) Free(d.e);
            map.Clear(); dead.Clear();
        }

        public int Count => map.Count;
    }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        capi = api as ICoreClientAPI;
        // Format choice: an explicit "format" wins. Otherwise a "kind" of "standard" gives
        // "standard", and a missing or other kind gives "banner", because the default "wall" is
        // not "standard".
        FormatCode = Attributes?["format"].AsString(null)
            ?? (Attributes?["kind"].AsString("wall") == "standard" ? "standard" : "banner");
        // Fallback when the pack is missing or does not know the code: a 3-tall pole with Cy 0 for
        // "standard", else a 2-tall wall format.
        Format = ZalmeNoSystem.Formats?.Format(FormatCode) ?? (FormatCode == "standard"
                ? new FormatDef { Kind = "pole", Tall = 3, Cy = 0 }
                : new FormatDef { Kind = "wall", Tall = 2 });
        Size = ZalmeNoSystem.Formats?.Size(Format.Size) ?? SizeDef.Legacy;
        RotY = SideAngle(Variant["side"]);
        // Computed once per block; BoxesAt caches the rotated and shifted copies.
        sel = Format.SelBoxes(Size);
        col = Format.ColBoxes();
    }

    /// <summary>
    /// "north", a missing side and any unknown code all give 0 degrees.
    /// </summary>
    public static float SideAngle(string side) => side switch
    {
        "east" => 270, "south" => 180, "west" => 90, _ => 0
    };

    /// <summary>Base model for a design's format: poles pick the shape of
    /// their finial (spear by default), other formats the block's "shape"
    /// attribute or the format's stock shape.</summary>
    public AssetLocation ShapeLocFor(BannerDesign d)
    {
        if (Format.IsPole)
            return new AssetLocation("zalmeno", "shapes/block/" + FormatCode + "-" + (d?.Finial ?? "spear") + ".json");
        // The stock path is used only when there is no "shape" attribute; a location without a
        // domain takes the block's own domain.
        return AssetLocation.Create(Attributes?["shape"].AsString("zalmeno:shapes/block/" + FormatCode + ".json"), Code.Domain);
    }

    /// <summary>Places the side variant that faces the right way, after the
    /// support check.</summary>
    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
        BlockSelection blockSel, ref string failureCode)
    {
        BlockFacing side;
        if (Format.OnWall && blockSel.Face.IsHorizontal)
        {   // Wall / span / ceiling: the block MOUNTS ON the face you clicked.
            // Clicking the south-facing side of a wall gives side north, and WallSide then points
            // back north into that wall, which is the cell HasSupport checks.
            side = blockSel.Face.Opposite;
        }
        else
        {
            // Reached for free-standing formats, or for wall formats when the clicked face is the
            // top or bottom.
            if (Format.IsShield || Format.IsSpan)
            {   // No wall under it: refuse with a message.
                if (api is ICoreClientAPI ca) LHNotice.Show(ca, "needwall", Lang.Get("zalmeno:place-needwall"));
                failureCode = "__ignore__"; return false;
            }
            // Free-standing: face the player.
            var pp = byPlayer.Entity.Pos;
            double dx = pp.X - (blockSel.Position.X + 0.5), dz = pp.Z - (blockSel.Position.Z + 0.5);
            // The larger horizontal distance decides the axis, and a tie picks north/south. For
            // example, a player at dx = 2, dz = -1 gives EAST, so side is WEST.
            BlockFacing toward = Math.Abs(dz) >= Math.Abs(dx)
                ? (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH)
                : (dx > 0 ? BlockFacing.EAST : BlockFacing.WEST);
            side = toward.Opposite;
        }

        // Falls back to this block if the rotated variant is not registered.
        Block use = world.GetBlock(CodeWithVariant("side", side.Code)) ?? this;
        // A pole whose controller is not its bottom row is placed with the controller that many
        // rows above the clicked spot. The selection is cloned so the caller's copy is left
        // unchanged.
        if (Format.IsPole && Format.ControllerRow > 0)
        {
            blockSel = blockSel.Clone();
            blockSel.Position = blockSel.Position.UpCopy(Format.ControllerRow);
        }
        if (!use.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;

        // Support is checked on the chosen variant, because its side decides which wall cell is
        // examined.
        if (use is BlockBanner b && !b.HasSupport(world.BlockAccessor, blockSel.Position))
        {   // No support: refuse instead of placing a floating banner.
            if (api is ICoreClientAPI ca) LHNotice.Show(ca, "needsupport", Lang.Get("zalmeno:place-needsupport-" + (Format.IsPole ? "pole" : "wall")));
            failureCode = "__ignore__"; return false;
        }
        return use.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
    }

    /// <summary>The direction of the variant's "side" (north if
    /// missing): the wall a wall banner mounts on lies that way.</summary>
    public BlockFacing WallSide =>
        BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;

    /// <summary>Real support at p, judged with forBlock's own attach rules
    /// (CanAttachBlockAt needs a block instance): SideSolid on that face
    /// is the bar every vanilla hanging type uses; a replaceable block
    /// never counts; other banners count only on the STRICT check.</summary>
    public static bool Holds(IBlockAccessor ba, BlockPos p, BlockFacing face, bool strict, Block forBlock)
    {
        // An unloaded chunk counts as support, so neighbour checks at chunk borders never break
        // banners.
        if (ba.GetChunkAtBlockPos(p) == null) return true;        // unloaded: don't destroy
        Block b = ba.GetBlock(p);
        if (b == null || b.Id == 0) return false;
        if (b.SideSolid[face.Index] || b.CanAttachBlockAt(ba, forBlock, p, face, null)) return true;
        // Attach rules said no: a STRICT check must fail here;
        // a lenient one takes any real, non-banner, non-liquid block.
        if (strict) return false;
        // Blocks with Replaceable of 6000 or more, other banners and liquids never count on the
        // lenient path.
        return b.Replaceable < 6000 && b is not BlockBanner && !b.IsLiquid();
    }

    /// <summary>Whether the banner whose controller block sits at ctrl is
    /// held up: a pole by the block under its foot, a ceiling banner by the
    /// block above its top, a span by its wall (strict), a wall banner by
    /// its wall or, unless it is a shield, by the block above.</summary>
    public bool HasSupport(IBlockAccessor ba, BlockPos ctrl)
    {
        if (Format.IsPole)
            // The block below the pole's bottom row must hold a pole on its top.
            return Holds(ba, ctrl.DownCopy(Format.ControllerRow + 1), BlockFacing.UP, false, this);

        // The cell just above the top row. For example, with Tall 2 and ControllerRow 0 the rows
        // are ctrl and ctrl+1, so top is ctrl+2.
        BlockPos top = ctrl.UpCopy(Format.Tall - Format.ControllerRow);
        if (Format.IsCeiling) return Holds(ba, top, BlockFacing.DOWN, false, this);   // hangs BELOW a block

        BlockFacing inward = WallSide;
        // The wall cell is one step from the controller in the WallSide direction, and it must
        // hold on its face that points back at the banner.
        BlockPos wall = ctrl.AddCopy(inward);
        if (Format.IsSpan) return Holds(ba, wall, inward.Opposite, true, this);   // span: strict wall check
        // A wall banner holds on its wall, or (not a shield) on the block above.
        if (Holds(ba, wall, inward.Opposite, false, this)) return true;
        return !Format.IsShield && Holds(ba, top, BlockFacing.DOWN, false, this);
    }

    /// <summary>Server side: when the wall / span / post behind a banner
    /// goes, the banner drops instead of floating. Any neighbour change is
    /// checked, as any neighbour might have been its support.</summary>
    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);
        if (world.Side != EnumAppSide.Server) return;                            // server side only
        // Checks its own block at pos, whichever neighbour changed.
        DropIfUnsupported(world, pos);
    }

    /// <summary>Break a banner with no support behind it; true if it
    /// dropped.</summary>
    public bool DropIfUnsupported(IWorldAccessor world, BlockPos pos)
    {
        // Returns false if pos now holds another block or another side variant, so a block cannot
        // break a cell it does not own.
        if (!ReferenceEquals(world.BlockAccessor.GetBlock(pos), this)) return false;   // not this block at pos
        if (HasSupport(world.BlockAccessor, pos)) return false;
        // No player is passed, so nobody is credited with the break.
        world.BlockAccessor.BreakBlock(pos, null);
        return true;
    }

    /// <summary>When the block under a pole goes, the pole banner whose
    /// controller row sits above it loses its support and must drop.
    /// Banners resting directly on the block are caught by
    /// OnNeighbourBlockChange.</summary>
    public static void CheckPolesAbove(IWorldAccessor world, BlockPos broken)
    {
        // A pole with controller row r at broken+up has its bottom row at broken+1 only when up =
        // r+1. For example, with row 2 the controller is at broken+3 and HasSupport looks at
        // broken+3-3, which is the broken block.
        for (int up = 2; up <= 4; up++)       // controller rows 1 to 3
        {
            var p = broken.UpCopy(up);
            if (world.BlockAccessor.GetBlock(p) is not BlockBanner b || !b.Format.IsPole || b.Format.ControllerRow != up - 1) continue;
            b.DropIfUnsupported(world, p);
        }
    }

    // ===== DROPS: a picked block keeps its design =====

    public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe)
    {
        base.OnCreatedByCrafting(allInputslots, outputSlot, byRecipe);
        var st = outputSlot?.Itemstack;
        if (!BannerDesign.HasDesign(st)) return;
        // Only designs found in the registry are checked; unregistered or design-less results are
        // kept as crafted. The design is looked up as this block shows it, as the tooltip does.
        var rec = ArmsRegistry.For(api)?.Find(DesignOf(st));
        if (rec == null) return;                                    // not registered arms
        var player = (outputSlot.Inventory as InventoryBasePlayer)?.Player;
        // Crafting-grid outputs may not belong to a player inventory, so the first input slot in a
        // player inventory names the crafter.
        if (player == null && allInputslots != null)                // find the crafter through the inputs
            foreach (var s in allInputslots)
            {
                player = (s?.Inventory as InventoryBasePlayer)?.Player;
                if (player != null) break;
            }
        // A null player passes a null UID and the admin flag for null, and MayUse decides whether
        // that is allowed.
        if (ArmsRegistry.MayUse(rec, player?.PlayerUID, ArmsRegistry.IsAdmin(player))) return;
        st.Attributes.RemoveAttribute(BannerDesign.AttrKey);                  // arms not allowed: the result is blank
        if (api is ICoreClientAPI ca) LHNotice.Show(ca, "zalmeno-armsforeign", ArmsRegistry.DenyText(rec));
    }

    /// <summary>The design a stack carries; without one, the format's own
    /// cut is used.</summary>
    public BannerDesign DesignOf(ItemStack stack)
    {
        var d = BannerDesign.FromStack(stack);
        // A design-less stack takes the format's own cut as its first pattern entry, so plain
        // banners of a cut format still show that cut.
        if (!BannerDesign.HasDesign(stack) && Format.Cut != null) d.Pattern[BannerDesign.Field] = Format.Cut;
        // Sanitized against this block's Size, so one stack can yield different designs under
        // blocks of different sizes.
        d.Sanitize(Size);
        return d;
    }

    /// <summary>Render key of a stack: one shared key for stacks without a
    /// design, else one cached per design attribute tree, so a frame does
    /// not rebuild the design and its key.</summary>
    RenderKey RenderKeyOf(ItemStack stack)
    {
        var attrs = stack?.Attributes?[BannerDesign.AttrKey];          // no design: the shared plain key
        if (attrs == null) return plainKey ??= MakeKey(stack);
        // Keyed by the tree object, checked against this block's id.
        if (renderKeys.TryGetValue(attrs, out var hit) && hit.BlockId == Id) return hit;
        hit = MakeKey(stack);
        // AddOrUpdate replaces an entry that another block built for the same tree.
        renderKeys.AddOrUpdate(attrs, hit);        // key on the CURRENT tree
        return hit;
    }

    RenderKey MakeKey(ItemStack stack)
    {
        var d = DesignOf(stack);
        // KindCode prefixes the design key, so the same design in two formats gets separate
        // meshes.
        return new RenderKey { BlockId = Id, Design = d, Key = KindCode + "|" + d.Key };
    }

    public ItemStack StackFor(BannerDesign design)
    {
        // Always the north variant, so drops from banners placed on any side stack together.
        var stack = new ItemStack(api.World.GetBlock(CodeWithVariant("side", "north")) ?? this, 1);
        // A null design leaves a plain stack.
        design?.ToStack(stack);
        return stack;
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
        float dropQuantityMultiplier = 1)
        => new[] { StackFor((world.BlockAccessor.GetBlockEntity(pos) as BEBanner)?.Design) };

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        => StackFor((world.BlockAccessor.GetBlockEntity(pos) as BEBanner)?.Design);

    // ===== info text ==========================

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world,
        bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // Uses DesignOf, so design-less stacks also describe the format's default cut.
        var d = DesignOf(inSlot.Itemstack);
        string arms = ArmsRegistry.InfoLine(world.Api, d);
        if (arms != null) dsc.AppendLine(arms);
        d.Describe(dsc, IsStandard, Size.Cut == null);
        if (withDebugInfo) dsc.AppendLine(d.Key);
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        var sb = new StringBuilder(base.GetPlacedBlockInfo(world, pos, forPlayer));
        var d = (world.BlockAccessor.GetBlockEntity(pos) as BEBanner)?.Design;
        // Without a block entity or design, only the base text is shown.
        if (d == null) return sb.ToString();
        string arms = ArmsRegistry.InfoLine(world.Api, d);
        if (arms != null) sb.AppendLine(arms);
        d.Describe(sb, IsStandard, Size.Cut == null);
        return sb.ToString();
    }

    // ===== shapes =============

    /// <summary>Load the shape for a design: the "itemShape" attribute for
    /// inventory rendering if set, else the format's shape; a pole whose
    /// finial shape is missing falls back to the default finial. Returns a
    /// clone, or null if no shape loads.</summary>
    public Shape LoadShape(BannerDesign d, bool inventory = false)
    {
        var loc = ShapeLocFor(d);
        string viaItem = inventory ? Attributes?["itemShape"].AsString(null) : null;
        if (viaItem != null) loc = AssetLocation.Create(viaItem, Code.Domain);
        var shape = CachedShape(loc);
        // For a pole, ShapeLocFor(null) gives the spear finial, so an unknown finial still
        // renders; other formats return null.
        if (shape == null && Format.IsPole) shape = CachedShape(ShapeLocFor(null));
        // The cached instance is shared, so callers get a clone they may change.
        return shape?.Clone();
    }

    /// <summary>Parsed shapes by asset location.</summary>
    static readonly ConcurrentDictionary<string, Shape> shapes = new();

    private Shape CachedShape(AssetLocation loc)
    {
        string k = loc.ToString();
        if (shapes.TryGetValue(k, out var hit)) return hit;
        // Failures are not cached, so a missing shape is looked up again on every call.
        var s = api.Assets.TryGet(loc, true)?.ToObject<Shape>();
        if (s != null) shapes[k] = s;
        return s;
    }

    /// <summary>Drop the parsed-shape cache.</summary>
    public static void ClearShapeCache() => shapes.Clear();

    /// <summary>Build the 3D mesh for a design at a yaw. Client-only.</summary>
    public MeshData GenMesh(BannerDesign design, float rotY, bool inventory = false)
    {
        var shape = LoadShape(design, inventory);
        // A missing shape gives no mesh instead of a crash in TesselateShape.
        if (shape == null) return null;
        // Textures come from the design through this source during tessellation.
        var src = new BannerTextureSource(capi, this, design);
        // Inventory rendering passes yaw 0; placed rendering passes the block's angle.
        capi.Tesselator.TesselateShape("lhbanner", shape, out var mesh, src,
            new Vec3f(0, rotY, 0));
        SetNoCull(mesh);
        return mesh;
    }

    /// <summary>Put every render pass of the mesh on the opaque no-cull
    /// pass.</summary>
    public static void SetNoCull(MeshData mesh)
    {
        if (mesh?.RenderPassesAndExtraBits == null) return;
        // Only the first RenderPassCount entries are rewritten.
        for (int i = 0; i < mesh.RenderPassCount; i++)
            mesh.RenderPassesAndExtraBits[i] = (short)EnumChunkRenderPass.OpaqueNoCull;
    }

    const string InvCacheKey = "zalmeno-inv";

    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack,
        EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
    {
        // One cache per client, shared by all banner blocks through the object cache.
        var cache = ObjectCacheUtil.GetOrCreate(capi, InvCacheKey, () => new InvMeshCache());

        // A stack without a design always hits the same plainKey, so this path allocates nothing
        // on a cache hit.
        var rk = RenderKeyOf(itemstack);
        BannerDesign design = rk.Design;
        string key = rk.Key;

        var mesh = cache.Get(capi, key);
        if (mesh == null)
        {
            // Build and upload the mesh once per key; without a shape the
            // default rendering is used.
            var composer = ZalmeNoSystem.Composer;
            // The texture reference is taken before the mesh is built. It is released at once if
            // the build fails; otherwise the cache entry owns it until Free.
            string texRef = composer?.Acquire(design, SizeCode);
            var meshData = GenMesh(design, 0, inventory: true);
            // Returns without caching, so the build and release are retried on the next frame for
            // this key.
            if (meshData == null) { composer?.Release(texRef); base.OnBeforeRender(capi, itemstack, target, ref renderinfo); return; }
            mesh = capi.Render.UploadMultiTextureMesh(meshData);
            // Put may park and then free an older mesh for the same key or evicted meshes, but
            // only after a second.
            cache.Put(capi, key, mesh, texRef);
        }
        renderinfo.ModelRef = mesh;
        base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
    }

    // Free the shape cache and the inventory meshes on unload.
    public override void OnUnloaded(ICoreAPI api)
    {
        base.OnUnloaded(api);
        // Static and shared by every banner block, so each unloading block clears it.
        ClearShapeCache();
        if (api is not ICoreClientAPI capi) return;
        // Only the first block to unload finds the cache; later ones skip it because the entry was
        // removed.
        if (capi.ObjectCache.TryGetValue(InvCacheKey, out object obj) && obj is InvMeshCache invCache)
        {
            invCache.DisposeAll();
            capi.ObjectCache.Remove(InvCacheKey);
        }
    }

    // ===== MULTI-BLOCK body: takes the SAME yaw as the
    // rendered flag, so what you click is what you see ===================

    /// <summary>Rotated boxes shifted to a multiblock offset, cached per
    /// box set and offset.</summary>
    Cuboidf[] BoxesAt(Cuboidf[] boxes, Vec3i off)
    {
        // Bit 60 marks the sel set, and every other set uses 0. Each offset component is masked to
        // 20 bits, so a negative value wraps inside its own field; for example, Y = -1 fills that
        // field with 0xFFFFF.
        long key = ((boxes == sel ? 1L : 0L) << 60) | (((long)off.X & 0xFFFFF) << 40)
                 | (((long)off.Y & 0xFFFFF) << 20) | ((long)off.Z & 0xFFFFF);
        return boxCache.GetOrAdd(key, _ => BuildBoxes(boxes, off));
    }

    Cuboidf[] BuildBoxes(Cuboidf[] boxes, Vec3i off)
    {
        var list = new List<Cuboidf>();
        // Rotation turns around the cell centre, matching the rendered mesh's yaw.
        var pivot = new Vec3d(0.5, 0.5, 0.5);
        foreach (var b in boxes)
        {
            var c = b.RotatedCopy(0, RotY, 0, pivot);
            // For example, a box spanning y 0..2 with offset Y -1 becomes -1..1, and is then
            // clipped to 0..1 below.
            c.X1 += off.X; c.X2 += off.X;
            c.Y1 += off.Y; c.Y2 += off.Y;
            c.Z1 += off.Z; c.Z2 += off.Z;
            // Drop boxes outside this block's cell and clip the rest to it.
            if (c.X2 <= 0f || c.X1 >= 1f || c.Y2 <= 0f || c.Y1 >= 1f || c.Z2 <= 0f || c.Z1 >= 1f) continue;
            // Clipping keeps each box inside the unit cell of the part block queried.
            c.X1 = Math.Max(0, c.X1); c.X2 = Math.Min(1, c.X2);
            c.Y1 = Math.Max(0, c.Y1); c.Y2 = Math.Min(1, c.Y2);
            c.Z1 = Math.Max(0, c.Z1); c.Z2 = Math.Min(1, c.Z2);
            list.Add(c);
        }
        return list.ToArray();
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => BoxesAt(sel, Zero);

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => BoxesAt(col, Zero);

    /// <summary>
    /// Particles collide with the same boxes as entities.
    /// </summary>
    public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        => GetCollisionBoxes(blockAccessor, pos);

    public Cuboidf[] MBGetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset)
    {
        var list = BoxesAt(sel, offset);    // never empty: fall back to a thin post box
        // The stub is built once per block and rotated with RotY. It is used only when clipping
        // left no selection box, so every part stays clickable.
        return list.Length > 0 ? list : (stub ??= new[]
        {
            new Cuboidf(0.30f, 0, 0.30f, 0.70f, 1, 0.70f).RotatedCopy(0, RotY, 0, new Vec3d(0.5, 0.5, 0.5))
        });
    }

    public Cuboidf[] MBGetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset)
        => BoxesAt(col, offset);
}
