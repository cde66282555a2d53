/*
 * Draws the heraldry table's contents on the client: the banner in slot 0 as a tilted cloth on the
 * frame, and each palette item at a spot from the block's paletteSpots attribute. Meshes are
 * rebuilt into a cached list on initialization and whenever tree attributes arrive, and
 * OnTesselation only adds that list to the chunk mesh. On the server, any slot change marks the
 * entity dirty, which sends new attributes to clients and triggers that rebuild. The class is also
 * the texture source for item tesselation, answering for the item ItemMesh set last.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SyriRex;

/// <summary>
/// Стол геральдической мастерской: знамя натянуто на раме, предметы палитры разложены на столешнице.
/// </summary>
public class BEHeraldTable : BEDyeTable, ITexPositionSource
{
    /// <summary>
    /// Key into the composer's shared pool. Each value is released when replaced, when the block
    /// unloads and when it is removed.
    /// </summary>
    string clothRef; // из пула ZalmeNoSystem.Composer
    Item tesselatingItem; // предмет, чьи текстуры отдаёт индексатор при тесселяции

    /// <summary>
    /// Built in UpdateMeshes and only read in OnTesselation.
    /// </summary>
    List<MeshData> meshes = new();

    public BEHeraldTable() : base(6) { }
    public override string InventoryClassName => "lhheraldtable";
    public override string TitleKey => "zalmeno:heraldtable-title";

    /// <summary>
    /// Rotation in degrees taken from the side variant, applied to both the cloth and the items.
    /// </summary>
    float RotY => BlockBanner.SideAngle(Block?.Variant?["side"]);

    // Ткань возвращается в пул и при выгрузке, и при удалении блока.
    public override void OnBlockUnloaded() { base.OnBlockUnloaded(); ReleaseCloth(); }
    public override void OnBlockRemoved() { base.OnBlockRemoved(); ReleaseCloth(); }
    void ReleaseCloth() { if (!(Api is ICoreClientAPI)) return; ZalmeNoSystem.Composer?.Release(clothRef); clothRef = null; }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // On the server, every slot change marks the entity dirty, so clients get the new contents
        // and rebuild their meshes.
        inventory.SlotModified += _ => { if (Api?.Side == EnumAppSide.Server) MarkDirty(true); };
        if (api is ICoreClientAPI) UpdateMeshes();
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        if (!(Api is ICoreClientAPI capi)) return;
        UpdateMeshes();
        capi.World.BlockAccessor.MarkBlockDirty(Pos);
    }

    // Ткань знамени берётся из общего пула рисунков, предметы палитры кладутся на места из атрибута paletteSpots.
    void UpdateMeshes()
    {
        if (!(Api is ICoreClientAPI capi)) return;
        // Built apart and swapped in whole, so a tesselation running meanwhile sees the old set.
        var meshes = new List<MeshData>();

        BannerComposer composer = ZalmeNoSystem.Composer;
        ItemStack stack = BannerSlot.Itemstack;
        // The new reference is acquired before the old one is released. With no banner in slot 0,
        // clothRef becomes null.
        string fresh = stack?.Block is BlockBanner b ? composer?.Acquire(b.DesignOf(stack), b.SizeCode) : null;
        composer?.Release(clothRef);
        clothRef = fresh;

        try
        {
            MeshData cloth = ClothMesh(capi);
            if (cloth != null) meshes.Add(cloth);

            // Spot i-1 belongs to palette slot i, and slots beyond the listed spots are not drawn.
            // Each spot gives x, y, z in sixteenths of a block.
            float[][] spots = Block?.Attributes?["paletteSpots"].AsArray<float[]>(null, "game");
            if (spots != null)
                for (int i = 1; i < inventory.Count && i - 1 < spots.Length; i++)
                {
                    MeshData m = ItemMesh(capi, inventory[i], spots[i - 1]);
                    if (m != null) meshes.Add(m);
                }
        }
        catch (Exception ex) { Api.Logger.Warning("[zalmeno] мастерская {0}: {1}", Pos, ex.Message); }
        this.meshes = meshes;
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        foreach (MeshData m in meshes) mesher.AddMeshData(m);
        // Returning false keeps the default block shape drawn under the added meshes.
        return false;
    }

    // Полотно знамени на раме: плоский элемент с текстурой знамени с обеих сторон, наклонённый на tilt.
    MeshData ClothMesh(ICoreClientAPI capi)
    {
        ItemStack stack = BannerSlot.Itemstack;
        var banner = stack?.Block as BlockBanner;
        if (banner == null) return null;

        JsonObject c = Block?.Attributes?["frameCloth"];
        if (c == null || !c.Exists) return null;

        SizeDef size = banner.Size;
        // Полотно вписывается в рамку w×h с сохранением пропорций.
        float w = c["w"].AsFloat(12), h = c["h"].AsFloat(12);
        // Height counts two extra pixels, matching the ClothH + 2 texture size below. Example: a
        // 12×12 frame with cloth 10×14 gives ratio 10/16 = 0.625, z = 12 and x = 7.5, which fits.
        float ratio = (float)size.ClothW / (size.ClothH + 2);
        float z = h;
        float x = z * ratio;
        // A cloth too wide for the frame is fitted to the width instead, and its height shrinks to
        // keep the ratio.
        if (x > w) { x = w; z = x / ratio; }

        float px = c["x"].AsFloat(16), py = c["y"].AsFloat(15), pz = c["z"].AsFloat(8);
        float tilt = c["tilt"].AsFloat(-70);

        // A 0.05-thick element. Its south face shows the banner and its north face reverses the u
        // range, so the back shows the banner mirrored.
        Shape cloth = JsonUtil.FromString<Shape>("{ textureWidth: 16, textureHeight: 16, textureSizes: { banner: [" +
            size.ClothW + ", " + (size.ClothH + 2) + "] }, textures: { banner: \"zalmeno:banner/cloth\" }, elements: [ { name: \"Cloth\", "
            + $"from: [{F(px - x / 2)}, {F(py)}, {F(pz)}], to: [{F(px + x / 2)}, {F(py + z)}, {F(pz + 0.05f)}], "
            + $"rotationOrigin: [{F(px)}, {F(py)}, {F(pz)}], rotationX: {F(tilt)}, "
            + "faces: { south: { texture: \"#banner\", uv: [0, 0, " + size.ClothW + ", " + (size.ClothH + 2) + "] }, "
            + "north: { texture: \"#banner\", uv: [" + size.ClothW + ", 0, 0, " + (size.ClothH + 2) + "] } } } ] }");

        var tex = new BannerTextureSource(capi, banner, banner.DesignOf(stack));
        capi.Tesselator.TesselateShape("lhheraldtable-cloth", cloth, out MeshData mesh, tex, new Vec3f(0, RotY, 0));
        BlockBanner.SetNoCull(mesh);
        return mesh;
    }

    // В InvariantCulture, чтобы дробная часть шла точкой в любой локали.
    static string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    // Предмет палитры на своём месте столешницы: свой меш у содержимого, блок или предмет, уменьшенный и повёрнутый со столом.
    MeshData ItemMesh(ICoreClientAPI capi, ItemSlot slot, float[] spot)
    {
        ItemStack stack = slot?.Itemstack;
        if (stack == null || spot == null || spot.Length < 3) return null;

        MeshData mesh = null;
        // Container meshes and blocks are drawn at 0.75 scale, plain items at 0.5.
        float scale = 0.75f;
        if (stack.Collectible is IContainedMeshSource source)
            mesh = source.GenMesh(slot, capi.BlockTextureAtlas, Pos);
        else if (stack.Block != null)
            mesh = capi.TesselatorManager.GetDefaultBlockMesh(stack.Block)?.Clone();
        else if (stack.Item != null)
        {
            // Set before tesselating so the indexer below returns this item's textures.
            tesselatingItem = stack.Item;
            capi.Tesselator.TesselateItem(stack.Item, out mesh, this);
            scale = 0.5f;
        }
        if (mesh == null) return null;

        // Scales about the bottom centre, moves from the block centre to the spot, then rotates
        // around the block centre with the table.
        mesh.Scale(new Vec3f(0.5f, 0, 0.5f), scale, scale, scale);
        mesh.Translate(spot[0] / 16f - 0.5f, spot[1] / 16f, spot[2] / 16f - 0.5f);
        mesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, RotY * GameMath.DEG2RAD, 0);
        return mesh;
    }

    /// <summary>
    /// Null outside the client.
    /// </summary>
    public Size2i AtlasSize { get { if (!(Api is ICoreClientAPI capi)) return null; return capi.BlockTextureAtlas.Size; } }

    // Текстуры предмета, который сейчас тесселируется: по коду, иначе «all», иначе первая.
    public TextureAtlasPosition this[string textureCode]
    {
        get
        {
            var capi = (ICoreClientAPI)Api;
            Item item = tesselatingItem;
            CompositeTexture tex = null;
            // Tries the requested code first, then "all", then the item's first texture. Anything
            // without a base path resolves to the unknown texture.
            if (item?.Textures != null && !item.Textures.TryGetValue(textureCode, out tex))
                item.Textures.TryGetValue("all", out tex);
            if (tex == null) tex = item?.FirstTexture;
            if (tex?.Base == null) return capi.BlockTextureAtlas.UnknownTexturePosition;

            // Builds the textures/…png asset path without doubling prefix or suffix, and inserts
            // it into the block atlas if absent.
            AssetLocation loc = tex.Base.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png");
            capi.BlockTextureAtlas.GetOrInsertTexture(loc, out _, out TextureAtlasPosition pos);
            return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
        }
    }
}
