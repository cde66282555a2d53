/*
 * Keeps a banner's design, builds a static coloured mesh for it on the client, and switches to a
 * skeletal wave animation while waving is asked for. Initialize cleans up the design, builds the
 * mesh and, for formats that wave, registers the entity with ZalmeNoSystem, which later drives
 * SetWave. Stopping a wave schedules the animator's disposal, and that disposal brings the static
 * mesh back through MarkDirty. Composite colour textures come from the shared Composer and are
 * reference-counted through Acquire and Release. The design is saved and loaded through tree
 * attributes, and a changed design on the client rebuilds the mesh and drops the animator.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SyriRex;

// Blockentity wywieszonego znamienia.
public class BEBanner : BlockEntity
{
    public double DistSq;

    public BannerDesign Design = new();

    MeshData? mesh;
    BlockEntityAnimationUtil? animUtil;
    string? waveCode;
    /// <summary>
    /// Id of a pending delayed disposal; zero means none is pending.
    /// </summary>
    long disposeCallback;
    /// <summary>
    /// Set once building the animator throws, so it is not tried again until FromTreeAttributes
    /// receives a different design.
    /// </summary>
    bool animFailed;
    /// <summary>
    /// Static, so shared by every banner entity.
    /// </summary>
    static bool animStackLogged; // pierwszy stack w sesji LOUD
    string? texRef; // skompozytowane kolory na atlasie

    BlockBanner? BannerBlock => Block as BlockBanner;

    public bool IsStandard => BannerBlock?.IsStandard ?? false;

    /// <summary>
    /// The count of rows above the controller row, e.g. Tall 3 with ControllerRow 0 gives 2; it is
    /// zero when the block is not a BlockBanner.
    /// </summary>
    public int TopOffset => BannerBlock is BlockBanner b ? b.Format.Tall - 1 - b.Format.ControllerRow : 0;

    float RotY => BannerBlock?.RotY ?? 0;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        Design.Sanitize();
        if (Api is ICoreClientAPI capi)
        {
            GenMesh();
            // If the block is not a BlockBanner, this defaults to true and the banner still
            // registers.
            if (BannerBlock?.Format.Waves ?? true)
            {
                capi.ModLoader.GetModSystem<ZalmeNoSystem>()?.Register(this);
            }
        }
    }

    public override void OnBlockPlaced(ItemStack? byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        if (byItemStack != null)
        {
            Design = BannerBlock?.DesignOf(byItemStack) ?? BannerDesign.FromStack(byItemStack);
        }
        if (Api?.Side == EnumAppSide.Client)
        {
            GenMesh();
        }
        MarkDirty(true);
    }

    protected void GenMesh()
    {
        if (Api is not ICoreClientAPI || BannerBlock is not BlockBanner) return;

        // Najpierw zyskujemy nowy kolor schowka, dopiero potem uwalniamy stary, by remesh po
        // tej samej zmianie koloru nie zrzucal wlasnego schowka.
        var composer = ZalmeNoSystem.Composer;
        string? fresh = composer?.Acquire(Design, BannerBlock.SizeCode);
        composer?.Release(texRef);
        texRef = fresh;
        mesh = BuildMesh();
    }

    protected virtual MeshData? BuildMesh() => BannerBlock!.GenMesh(Design, RotY, false);

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        if (animUtil != null && (animUtil.activeAnimationsByAnimCode.Count > 0 || (animUtil.animator?.ActiveAnimationCount ?? 0) > 0))
        {
            return true; // animowane zyje w renderze przez animUtil, statyczna siatka by dublowala
        }
        if (mesh != null)
        {
            mesher.AddMeshData(mesh);
        }
        return true;
    }

    public void SetWave(string? code, float speed)
    {
        // Only an explicit false from the format stops this; a missing BlockBanner passes.
        if (Api is not ICoreClientAPI capi || BannerBlock?.Format.Waves == false) return;

        if (code == null)
        {
            // With nothing running, a stop does nothing and schedules no disposal.
            if (animUtil == null || waveCode == null) return;
            animUtil.StopAnimation(waveCode);
            waveCode = null;
            // The animator is kept for 2500 ms, then disposed with a remesh so the static mesh
            // returns.
            disposeCallback = RegisterDelayedCallback(_ => DisposeAnimator(true), 2500);
            return;
        }
        // A new wave inside that delay cancels the pending disposal, so the existing animator is
        // reused.
        if (disposeCallback != 0)
        {
            UnregisterDelayedCallback(disposeCallback);
            disposeCallback = 0;
        }
        if (!EnsureAnimator(capi)) return;

        if (waveCode != code)
        {
            if (waveCode != null) animUtil!.StopAnimation(waveCode);
            waveCode = code;
            animUtil!.StartAnimation(new AnimationMetaData
            {
                Animation = code,
                Code = code,
                AnimationSpeed = speed,
                EaseInSpeed = 1.5f,
                EaseOutSpeed = 1.5f,
            }.Init());

            // The frame count falls back to 60 when no state is known, and Math.Max keeps the
            // modulus at least 1, so a zero-frame animation always starts at frame 0.
            int frames = animUtil.animator?.GetAnimationState(code)?.Animation?.QuantityFrames ?? 60;
            // Hashing the position gives each banner its own fixed phase, so neighbours do not
            // wave in step.
            float start = GameMath.MurmurHash3Mod(Pos.X, Pos.Y, Pos.Z, Math.Max(1, frames));
            // The state is read again when the callback runs and skipped if the animator was
            // disposed by then.
            RegisterDelayedCallback(_ =>
            {
                var st = animUtil?.animator?.GetAnimationState(code);
                if (st != null) st.CurrentFrame = start;
            }, 1);
        }
        else
        {
            // samo strojenie prędkości bez ponownego zakolejkowania
            if (animUtil!.activeAnimationsByAnimCode.TryGetValue(code, out var meta))
            {
                // Only the speed changes; a code missing from the active map is left alone.
                meta.AnimationSpeed = speed;
            }
        }
    }

    bool EnsureAnimator(ICoreClientAPI capi)
    {
        if (animUtil != null) return true;
        if (animFailed) return false;
        var block = BannerBlock;
        Shape? shape = block?.LoadShape(Design, false);
        if (shape == null) return false;
        try
        {
            animUtil = new BlockEntityAnimationUtil(Api, this);
            animUtil.InitializeAnimator(
                "zalmeno-" + block!.KindCode + "-" + Design.Finial,
                shape,
                new BannerTextureSource(capi, block, Design),
                new Vec3f(0, RotY, 0));

            // Turned off so the cloth renders from both sides.
            if (animUtil.renderer != null) animUtil.renderer.backfaceCulling = false;
            return true;
        }
        catch (Exception ex)
        {
            animFailed = true;
            if (!animStackLogged)
            {
                animStackLogged = true;
                Api.Logger.Warning("[zalmeno] аниматор знамени {0} ({1}): {2}", Pos, Block?.Code, ex);
            }
            else Api.Logger.VerboseDebug("[zalmeno] аниматор знамени {0} ({1}): {2}", Pos, Block?.Code, ex.Message);
            // Drops a partly initialised util before clearing it.
            animUtil?.Dispose();
            animUtil = null;
            return false;
        }
    }

    void DisposeAnimator(bool remesh)
    {
        // A pending disposal is cancelled, so it cannot later dispose an animator built after this
        // one; cleared first, whether run by the timer or called directly.
        if (disposeCallback != 0) UnregisterDelayedCallback(disposeCallback);
        disposeCallback = 0;
        if (animUtil == null) return;
        animUtil.Dispose();
        animUtil = null;
        waveCode = null;
        // Only the calm-timeout path asks for a remesh here; the other callers mark dirty
        // themselves or are being removed.
        if (remesh) MarkDirty(true); // spokoj -> statyczna siatka
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        Design.ToTree(tree);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        var fresh = BannerDesign.FromTree(tree);
        // Comparing the designs avoids a rebuild on every sync that carries an unchanged design.
        bool changed = !fresh.SameAs(Design);
        Design = fresh;
        if (changed && Api is ICoreClientAPI)
        {
            animFailed = false;
            GenMesh();
            // The old animator was built from the previous design's shape and textures.
            DisposeAnimator(false);
            MarkDirty(true);
        }
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        Cleanup();
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        Cleanup();
    }

    void Cleanup()
    {
        if (Api is ICoreClientAPI capi)
        {
            capi.ModLoader.GetModSystem<ZalmeNoSystem>()?.Unregister(this);
        }
        DisposeAnimator(false);
        ZalmeNoSystem.Composer?.Release(texRef);
        // Cleared so a later GenMesh or Cleanup does not release this reference a second time.
        texRef = null;
    }
}
