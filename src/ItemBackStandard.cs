/*
 * Defines the back-worn standard item, its dedicated inventory slot and the texture source used to
 * build its mesh. Each stack's design is sanitized to the "m" size. MeshFor tesselates a cloned
 * shape once per distinct design key, takes a composer hold, and hands that hold to a client
 * object cache with the mesh; the hold is released if building fails, and the cache is disposed on
 * unload. OnBeforeRender swaps that mesh in with face culling off, the tooltip names the
 * registered owner, and crafting strips a registered design the crafting player may not use. The
 * texture source sends the banner and trim codes to the composer and all other codes to the item's
 * own textures.
 */
using System.Text;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace SyriRex;

/// <summary>
/// Штандарт за спиной: несёт рисунок знамени; сетка собирается по дизайну,
/// грани без отсечения.
/// </summary>
public class ItemBackStandard : Item
{
    /// <summary>
    /// Used by DesignOf's sanitizing, by Acquire and by BackStandardTextureSource.
    /// </summary>
    public const string SizeCode = "m";
    static readonly AssetLocation ShapeLoc = new AssetLocation("zalmeno", "shapes/item/backstandard.json");
    const string CacheKey = "zalmeno-backstandard";

    Shape shape;              // загруженная фигура; наружу отдаётся копия

    public BannerDesign DesignOf(ItemStack stack)
    {
        var d = BannerDesign.FromStack(stack);
        // When the formats table is unavailable, sanitizing falls back to SizeDef.Legacy.
        d.Sanitize(ZalmeNoSystem.Formats?.Size(SizeCode) ?? SizeDef.Legacy);
        return d;
    }

    /// <summary>
    /// Loaded once and cloned per call, so tesselation never touches the cached copy; a missing
    /// asset gives null, and ??= tries again on the next call.
    /// </summary>
    Shape LoadShape() => (shape ??= api.Assets.TryGet(ShapeLoc)?.ToObject<Shape>())?.Clone();

    public MultiTextureMeshRef MeshFor(ICoreClientAPI capi, ItemStack stack)
    {
        // One cache under CacheKey is shared by every back standard on this client, so identical
        // designs on many stacks are tesselated only once.
        var cache = ObjectCacheUtil.GetOrCreate(capi, CacheKey, () => new BlockBanner.InvMeshCache());
        var design = DesignOf(stack);
        var key = "back|" + design.Key;
        if (cache.Get(capi, key) is { } ready) return ready;
        // A missing shape returns before any hold is taken, so nothing needs releasing.
        if (LoadShape() is not { } shape) return null;
        var composer = ZalmeNoSystem.Composer;
        var texRef = composer?.Acquire(design, SizeCode);
        try
        {
            capi.Tesselator.TesselateShape("lhbackstandard", shape, out var mesh, new BackStandardTextureSource(capi, this, design));
            BlockBanner.SetNoCull(mesh);
            ready = capi.Render.UploadMultiTextureMesh(mesh);
        }
        catch (System.Exception e)
        {
            // Сетка не собралась — отпустить держание, взятое Acquire выше.
            composer?.Release(texRef);
            capi.Logger.Warning("[zalmeno] штандарт за спиной: сетка не собралась: {0}", e.Message);
            return null;
        }
        // On success, the hold from Acquire goes to the cache with the mesh instead of being
        // released here.
        cache.Put(capi, key, ready, texRef);
        return ready;
    }

    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
    {
        if (MeshFor(capi, itemstack) is { } mesh)
        {
            renderinfo.ModelRef = mesh;
            // Without a mesh the default model renders; culling is turned off only for the custom
            // mesh, whose faces SetNoCull has also cleared.
            renderinfo.CullFaces = false;
        }
        base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
    }

    public override void OnUnloaded(ICoreAPI api)
    {
        base.OnUnloaded(api);
        if (api is ICoreClientAPI capi && capi.ObjectCache.TryGetValue(CacheKey, out var o) && o is BlockBanner.InvMeshCache c)
        {
            // Disposes every cached mesh and drops the cache entry, so a later load builds a fresh
            // cache.
            c.DisposeAll();
            capi.ObjectCache.Remove(CacheKey);
        }
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        var design = DesignOf(inSlot.Itemstack);
        // Чей это герб — по записи гербовника.
        if (ArmsRegistry.InfoLine(world.Api, design) is { } arms) dsc.AppendLine(arms);
        design.Describe(dsc, true, false);
    }

    /// <summary>
    /// Чужой зарегистрированный герб при крафте снимается: выходит заготовка.
    /// Проверка та же, что у подсказки (<see cref="ArmsRegistry.MayUse"/>).
    /// </summary>
    public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe)
    {
        base.OnCreatedByCrafting(allInputslots, outputSlot, byRecipe);
        var stack = outputSlot?.Itemstack;
        if (!BannerDesign.HasDesign(stack)) return;
        // Unregistered designs pass unchanged, as does crafting on a side where the registry is
        // not available.
        if (ArmsRegistry.For(api)?.Find(BannerDesign.FromStack(stack)) is not { } rec) return;
        // Кто крафтит: по выходному слоту, иначе по входам.
        var player = (outputSlot.Inventory as InventoryBasePlayer)?.Player;
        if (player == null)
            foreach (var slot in allInputslots)
                if ((player = (slot?.Inventory as InventoryBasePlayer)?.Player) != null) break;
        // If no player can be found, the UID is null and the caller is not an admin, so a
        // registered design is always stripped.
        if (ArmsRegistry.MayUse(rec, player?.PlayerUID, ArmsRegistry.IsAdmin(player))) return;
        // Removing the lhbanner attribute leaves a blank standard.
        stack.Attributes.RemoveAttribute(BannerDesign.AttrKey);
        // The notice is shown only on the client; on the server the design is stripped silently.
        if (api is ICoreClientAPI capi) LHNotice.Show(capi, "zalmeno-armsforeign", ArmsRegistry.DenyText(rec));
    }
}

/// <summary>
/// Слот штандарта за спиной: держит только штандарт, по одному.
/// </summary>
public class ItemSlotBackStandard : ItemSlot
{
    /// <summary>Значок фона слота.</summary>
    public const string Icon = "lhbackstandard";

    public ItemSlotBackStandard(InventoryBase inv) : base(inv)
    {
        BackgroundIcon = Icon;
        // The stack size is set in the constructor and also fixed by the override below, so it
        // stays 1.
        MaxSlotStackSize = 1;
    }
    public override int MaxSlotStackSize => 1;
    public override bool CanHold(ItemSlot sourceSlot)
        => sourceSlot?.Itemstack?.Collectible is ItemBackStandard && base.CanHold(sourceSlot);
    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => sourceSlot?.Itemstack?.Collectible is ItemBackStandard && base.CanTakeFrom(sourceSlot, priority);
}

/// <summary>
/// «banner» — картинка полотнища (<see cref="BannerComposer.BannerTexPos"/>),
/// «trim» — полоса по цвету слоя 3; без композитора и для прочих кодов —
/// текстуры самого предмета.
/// </summary>
public class BackStandardTextureSource : ITexPositionSource
{
    readonly ICoreClientAPI capi;
    readonly ITexPositionSource itemSource;
    readonly BannerDesign design;

    public BackStandardTextureSource(ICoreClientAPI capi, Item item, BannerDesign design)
    {
        this.capi = capi;
        this.design = design;
        itemSource = capi.Tesselator.GetTextureSource(item);
    }

    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            var composer = ZalmeNoSystem.Composer;
            if (composer != null)
            {
                if (textureCode == "banner") return composer.BannerTexPos(design, ItemBackStandard.SizeCode);
                // When the detail layer is present, the trim uses its draw color; otherwise null is
                // passed to TrimTexPos.
                if (textureCode == "trim") return composer.TrimTexPos(design.HasLayer(BannerDesign.Detail) ? design.DrawColor(BannerDesign.Detail) : null);
            }
            return itemSource[textureCode];
        }
    }
}
