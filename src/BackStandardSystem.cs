/*
 * Adds a slot at index 15 to the character clothing inventory and draws the item in it on the
 * player's back. On both sides, Harmony postfixes on the inventory type's NewSlot, its
 * constructors and FromTreeAttributes make slot 15 an ItemSlotBackStandard, growing a 15-slot
 * array to 16 when needed. On the client, a postfix on the character dialog adds a one-slot grid
 * under the inset with a custom SVG icon. A postfix on the player shape renderer draws the item's
 * mesh on the UpperTorso pose in both the shadow pass and the opaque pass. The static postfixes
 * read the static fields that Start and StartClientSide fill in.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SyriRex;

/// <summary>
/// Дополнительная ячейка инвентаря одежды (slotId 15): штандарт, носимый за спиной.
/// Её значок — SVG-ассет мода, рисуется через кастомные иконки.
/// Сама вещь — <see cref="ItemBackStandard"/>; здесь только ячейка.
///
/// Инвентарь персонажа растёт через патчи: в конструкторе и при загрузке
/// из атрибутов. На клиенте ячейка видна в окне персонажа и в 3D.
/// </summary>
public class BackStandardSystem : ModSystem
{
    /// <summary>
    /// Index of the added slot; PostGrow only grows arrays whose length equals this value, so the
    /// inventory gets the slot only when it is built with exactly slots 0–14.
    /// </summary>
    public const int SlotIndex = 15;

    /// <summary>
    /// Resolved by reflection in Start and read by the static postfixes, which have no instance of
    /// this system.
    /// </summary>
    static Type invCharType;
    static FieldInfo fSlots;
    static ILogger log;

    /// <summary>
    /// Stays null when the inventory type or its slots field is missing; StartClientSide then
    /// installs no client patches and Dispose does nothing.
    /// </summary>
    Harmony harmony;

    public override void Start(ICoreAPI api)
    {
        log = Mod.Logger;
        api.RegisterItemClass("ZalmeNo.BackStandard", typeof(ItemBackStandard));

        // Both the type and its slots field are looked up by name; if either is missing only the
        // item class is registered.
        invCharType = AccessTools.TypeByName("Vintagestory.Common.InventoryCharacter");
        fSlots = invCharType == null ? null : AccessTools.Field(invCharType, "slots");
        if (invCharType == null || fSlots == null)
        {
            log.Warning("[zalmeno] штандарт: InventoryCharacter не найден — ячейки не будет");
            return;
        }

        // The id includes the side, so each side's instance unpatches only its own patches in
        // Dispose.
        harmony = new Harmony("zalmeno.backstandard." + api.Side);
        try
        {
            // Covers slots the inventory creates itself through NewSlot.
            harmony.Patch(AccessTools.Method(invCharType, "NewSlot", null, null),
                postfix: new HarmonyMethod(typeof(BackStandardSystem), nameof(PostNewSlot)));
            // Every declared constructor and FromTreeAttributes run PostGrow, so inventories built
            // or loaded with 15 slots end up with 16.
            foreach (var ctor in AccessTools.GetDeclaredConstructors(invCharType))
            {
                harmony.Patch(ctor,
                    postfix: new HarmonyMethod(typeof(BackStandardSystem), nameof(PostGrow)));
            }
            harmony.Patch(AccessTools.Method(invCharType, "FromTreeAttributes", null, null),
                postfix: new HarmonyMethod(typeof(BackStandardSystem), nameof(PostGrow)));
        }
        catch (Exception e)
        {
            // Patches applied before the failure stay in place; only the message is logged.
            log.Warning("[zalmeno] штандарт: патч инвентаря одежды не лёг: {0}", e.Message);
        }
    }

    /// <summary>
    /// Client-only: capi is used by Render, and the dialog members are cached on the first
    /// PostComposeTab call.
    /// </summary>
    static ICoreClientAPI capi;
    static FieldInfo fInset, fCharInv;
    static MethodInfo mSend;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // A null harmony means Start found no inventory, so there is no slot to show or render.
        if (harmony == null) return;

        try
        {
            var tabType = AccessTools.TypeByName("Vintagestory.Client.NoObf.GuiDialogCharacter");
            var compose = tabType == null ? null : AccessTools.Method(tabType, "ComposeCharacterTab");
            if (compose != null)
            {
                harmony.Patch(compose,
                    postfix: new HarmonyMethod(typeof(BackStandardSystem), nameof(PostComposeTab)));
            }
            else
            {
                log.Warning("[zalmeno] штандарт: GuiDialogCharacter.ComposeCharacterTab не найден — ячейки в окне не будет");
            }

            // Runs after each opaque and shadow draw of a player shape.
            harmony.Patch(
                AccessTools.Method(typeof(EntityPlayerShapeRenderer), "DoRender3DOpaque"),
                postfix: new HarmonyMethod(typeof(BackStandardSystem), nameof(PostRender)));
        }
        catch (Exception e)
        {
            log.Warning("[zalmeno] штандарт: клиентские патчи не легли: {0}", e.Message);
        }

        try
        {
            var loc = new AssetLocation("zalmeno", "textures/icons/backstandard.svg");
            IAsset svg = null;
            // Keyed by the icon name passed to AddItemSlotGrid below; the SVG is loaded on first
            // draw and retried while it has no data, and nothing is drawn unless the Cairo target
            // is an image surface.
            api.Gui.Icons.CustomIcons[ItemSlotBackStandard.Icon] = (ctx, x, y, w, h, rgba) =>
            {
                if (svg?.Data == null) svg = api.Assets.TryGet(loc);
                if (svg?.Data == null || ctx.GetTarget() is not Cairo.ImageSurface s) return;
                api.Gui.DrawSvg(svg, s, x, y, (int)w, (int)h,
                    ColorUtil.ColorFromRgba(rgba));
            };
        }
        catch (Exception e)
        {
            log.Warning("[zalmeno] штандарт: значок ячейки: {0}", e.Message);
        }
    }

    public override void Dispose()
    {
        // Clearing capi makes Render return early if a renderer postfix still fires.
        harmony?.UnpatchAll(harmony.Id);
        harmony = null;
        capi = null;
    }

    public static void PostNewSlot(InventoryBase __instance, int slotId, ref ItemSlot __result)
    {
        // Only slot 15 is replaced; other slots keep what NewSlot produced.
        if (slotId != SlotIndex) return;
        __result = new ItemSlotBackStandard(__instance);
    }

    /// <summary>Досоздание ячейки, если инвентарь создан без неё.</summary>
    public static void PostGrow(InventoryBase __instance)
    {
        try
        {
            var cur = fSlots.GetValue(__instance) as ItemSlot[];
            // A 15-element array becomes 16, with elements 0–14 copied and element 15 a new slot;
            // null or any other length is left alone, so a constructor followed by
            // FromTreeAttributes doesn't grow it twice. Exceptions are swallowed so building the
            // inventory is never interrupted.
            if (cur == null || cur.Length != SlotIndex) return;
            var grown = new ItemSlot[SlotIndex + 1];
            Array.Copy(cur, grown, cur.Length);
            grown[SlotIndex] = new ItemSlotBackStandard(__instance);
            fSlots.SetValue(__instance, grown);
        }
        catch { }
    }

    /// <summary>Ячейка штандарта игрока.</summary>
    public static ItemSlot SlotOf(EntityPlayer ep)
    {
        // Any null link in the chain gives null, as does an inventory of 15 or fewer slots or a
        // slot 15 of another class.
        var inv = ep?.World?.PlayerByUid(ep.PlayerUID)?.InventoryManager?
            .GetOwnInventory(GlobalConstants.characterInvClassName);
        return inv?.Count > SlotIndex && inv[SlotIndex] is ItemSlotBackStandard ? inv[SlotIndex] : null;
    }

    /// <summary>Ячейка в окне персонажа: под вставкой, по центру.</summary>
    public static void PostComposeTab(object __instance, GuiComposer compo)
    {
        try
        {
            // Members are cached from the first dialog's type and reused for later instances.
            var t = __instance.GetType();
            fInset ??= AccessTools.Field(t, "insetSlotBounds");
            fCharInv ??= AccessTools.Field(t, "characterInv");
            mSend ??= AccessTools.Method(t, "SendInvPacket");
            var r = fInset?.GetValue(__instance) as ElementBounds;
            var inv = fCharInv?.GetValue(__instance) as IInventory;
            // Returns silently when growing failed, so no grid appears.
            if (r == null || inv == null || mSend == null || inv.Count <= SlotIndex || inv[SlotIndex] is not ItemSlotBackStandard) return;

            // Grid packets go through the dialog's own SendInvPacket.
            Action<object> send = p => mSend.Invoke(__instance, new object[] { p });
            double pad = GuiElementItemSlotGridBase.unscaledSlotPadding;
            double sz = GuiElementPassiveItemSlot.unscaledSlotSize;
            // The box is sz+2·pad square; X is the inset's X plus half of (inset width − sz),
            // minus pad, so the slot itself is centred under the inset; Y is 6 units below the
            // inset's bottom.
            var b = ElementBounds.Fixed(r.fixedX + (r.fixedWidth - sz) / 2.0 - pad,
                r.fixedY + r.fixedHeight + 6, sz + 2 * pad, sz + 2 * pad);
            compo.AddItemSlotGrid(inv, send, 1, new[] { SlotIndex }, b, ItemSlotBackStandard.Icon);
        }
        catch (Exception e)
        {
            log?.Warning("[zalmeno] штандарт: ячейка в окне: {0}", e.Message);
        }
    }

    // --- Отрисовка за спиной ---------------------------------------------

    static readonly AccessTools.FieldRef<EntityShapeRenderer, Vec4f> lightRef = SafeRef();

    /// <summary>
    /// Returns null if lightrgbs can't be bound; Render then uses the block light at the player's
    /// position.
    /// </summary>
    static AccessTools.FieldRef<EntityShapeRenderer, Vec4f> SafeRef()
    {
        try { return AccessTools.FieldRefAccess<EntityShapeRenderer, Vec4f>("lightrgbs"); }
        catch { return null; }
    }

    /// <summary>
    /// Reused every frame instead of allocating; being static, they are shared by all render calls.
    /// </summary>
    static readonly Matrixf mat = new Matrixf();
    static readonly float[] mvp = new float[16];
    /// <summary>
    /// Only the first render exception is logged, so a failure doesn't log every frame.
    /// </summary>
    static bool warned;

    public static void PostRender(EntityPlayerShapeRenderer __instance, float dt, bool isShadowPass)
    {
        try { Render(__instance, isShadowPass); }
        catch (Exception e)
        {
            if (!warned) { warned = true; log?.Warning("[zalmeno] штандарт: отрисовка: {0}", e); }
        }
    }

    static void Render(EntityPlayerShapeRenderer esr, bool shadow)
    {
        var capi = BackStandardSystem.capi;
        if (capi == null || esr?.entity is not EntityPlayer ep || !ep.Alive) return;
        // От первого лица свой штандарт не рисуется; тень при этом рисуется.
        var clientPlayer = capi.World.Player;
        // The local player's own banner is skipped in first person outside the shadow pass.
        if (!shadow && ep == clientPlayer?.Entity && clientPlayer.CameraMode == EnumCameraMode.FirstPerson) return;

        var manager = ep.AnimManager;
        // Nothing is drawn while the "lie" animation is active.
        if (manager == null || manager.ActiveAnimationsByAnimCode.ContainsKey("lie")) return;

        var slot = SlotOf(ep);
        var item = slot?.Itemstack?.Collectible as ItemBackStandard;
        if (item == null) return;

        var pose = manager.Animator?.GetPosebyName("UpperTorso");
        if (pose?.AnimModelMatrix == null || esr.ModelMat == null) return;

        var meshRef = item.MeshFor(capi, slot.Itemstack);
        if (meshRef == null) return;

        // The entity's model matrix times the animated UpperTorso matrix is the model matrix used
        // by both passes.
        mat.Set(esr.ModelMat).Mul(pose.AnimModelMatrix);

        var render = capi.Render;
        if (shadow)
        {
            // The shadow pass uses whichever shader is active and gives it a full mvp: the model
            // matrix combined with the current modelview, then projection; origin is zero since
            // the matrix already holds the position.
            var sp = render.CurrentActiveShader;
            if (sp == null) return;
            Array.Copy(mat.Values, mvp, 16);
            Mat4f.Multiply(mvp, render.CurrentModelviewMatrix, mvp);
            Mat4f.Multiply(mvp, render.CurrentProjectionMatrix, mvp);
            sp.UniformMatrix("mvpMatrix", mvp);
            sp.Uniform("origin", 0f, 0f, 0f);
            // Culling is off for the draw so both faces render, then turned back on.
            render.GlDisableCullFace();
            render.RenderMultiTextureMesh(meshRef, "tex2d");
            render.GlEnableCullFace();
            return;
        }

        // The opaque pass sets every standard shader uniform itself: white tint, no glow, damage
        // or overlay. The entity loop's own shader is stopped for the draw and put back after it.
        var prev = render.CurrentActiveShader;
        prev?.Stop();
        var prog = render.StandardShader;
        prog.Use();
        prog.Uniform("dontWarpVertices", 2);
        prog.Uniform("addRenderFlags", 0);
        prog.Uniform("normalShaded", 1);
        prog.Uniform("tempGlowMode", 0);
        prog.Uniform("rgbaTint", ColorUtil.WhiteArgbVec);
        prog.Uniform("alphaTest", 0.05f);
        prog.Uniform("damageEffect", 0f);
        prog.Uniform("overlayOpacity", 0f);
        prog.Uniform("averageColor", 1f, 1f, 1f, 1f);
        prog.Uniform("extraGlow", 0);
        prog.Uniform("rgbaAmbientIn", render.AmbientColor);
        // Light comes from the renderer's lightrgbs when bound, otherwise from the block light at
        // the player's block.
        prog.Uniform("rgbaLightIn", lightRef?.Invoke(esr) ?? capi.World.BlockAccessor.GetLightRGBs(ep.Pos.AsBlockPos));
        prog.Uniform("rgbaGlowIn", 0f, 0f, 0f, 0f);
        prog.Uniform("rgbaFogIn", render.FogColor);
        prog.Uniform("fogMinIn", render.FogMin);
        prog.Uniform("fogDensityIn", render.FogDensity);
        prog.UniformMatrix("projectionMatrix", render.CurrentProjectionMatrix);
        // The origin-relative camera matrix is paired with a model matrix based on esr.ModelMat.
        prog.UniformMatrix("viewMatrix", render.CameraMatrixOriginf);
        prog.UniformMatrix("modelMatrix", mat.Values);
        render.GlDisableCullFace();
        render.RenderMultiTextureMesh(meshRef, "tex");
        render.GlEnableCullFace();
        // The shader is stopped once the mesh is drawn and culling restored.
        prog.Stop();
        prev?.Use();
    }
}
