/*
 * Block entity shared by the dye table and the heraldry table. It owns an inventory whose slot 0
 * is the banner and whose other slots are the palette, opens the heraldry dialog on the client,
 * and applies designs on the server. The client sends a design as bytes under PacketApply. Apply
 * drops packets for a replaced block, a far or other-dimension player or one without use access,
 * then parses the design and passes it to ApplyDesign. ApplyDesign checks size and arms ownership,
 * asks Dyeing for a plan, and only on an Ok plan consumes dye and rewrites the banner stack.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using LHCore.Ui;

namespace SyriRex;

/// <summary>Стол окрасочного набора — общий предок с <c>BEHeraldTable</c>: инвентарь, окно и нанесение проекта.</summary>
public class BEDyeTable : BlockEntityOpenableContainer
{
    /// <summary>
    /// Checked before the base handler, so packets with this id never reach base handling.
    /// </summary>
    public const int PacketApply = 2001;
    /// <summary>
    /// Blocks from the block centre. Apply compares squared distances, so a player 9 blocks away
    /// (81 against 64) is ignored.
    /// </summary>
    public const double MaxUseDist = 8;
    protected readonly InventoryGeneric inventory;

    public override InventoryBase Inventory => inventory;
    public override string InventoryClassName => "lhdyetable";

    public BEDyeTable() : this(4) { }
    /// <summary>
    /// One banner slot plus the palette: 4 slots for the dye table, 6 for the heraldry table.
    /// </summary>
    protected BEDyeTable(int palette)
    {
        inventory = new InventoryGeneric(1 + palette, null, null, (id, inv) => id == 0
            ? new ItemSlotBanner(inv)
            : new ItemSlotDye(inv));
    }

    public ItemSlot BannerSlot => inventory[0];
    public int PaletteSize => inventory.Count - 1;
    public virtual string TitleKey => "zalmeno:dyetable-title";

    GuiDialogHeraldry dlg;

    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        // Окно открывается только на клиенте; сервер просто подтверждает взаимодействие.
        if (Api.Side != EnumAppSide.Client) return true;
        var capi = (ICoreClientAPI)Api;
        // A second right click while the dialog is open closes it.
        if (dlg != null) { dlg.TryClose(); return true; }

        var d = new GuiDialogHeraldry(Lang.Get(TitleKey), Inventory, Pos, capi);
        // A dialog reporting itself as a duplicate is neither opened nor tracked.
        if (d.IsDuplicate) return true;
        dlg = d;
        // Clears dlg only if it still refers to this dialog, so closing an older dialog does not
        // drop a newer one.
        d.OnClosed += () => { if (dlg == d) dlg = null; };
        d.TryOpen();
        // Tells the server side that the player opened the inventory, then sends the Open packet
        // for the block entity.
        capi.Network.SendPacketClient(Inventory.Open(byPlayer));
        capi.Network.SendBlockEntityPacket(Pos, (int)EnumBlockEntityPacketId.Open);
        return true;
    }

    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        // Сервер закрыл инвентарь — закрывается и окно.
        if (packetid == (int)EnumBlockEntityPacketId.Close) dlg?.TryClose();
        base.OnReceivedServerPacket(packetid, data);
    }

    /// <summary>
    /// Closes the dialog when the block breaks or unloads, so it does not outlive the inventory it
    /// shows.
    /// </summary>
    public override void OnBlockBroken(IPlayer byPlayer = null) { dlg?.TryClose(); base.OnBlockBroken(byPlayer); }
    public override void OnBlockUnloaded() { dlg?.TryClose(); base.OnBlockUnloaded(); }

    public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
        if (packetid == PacketApply) { Apply(player, data); return; }
        base.OnReceivedClientPacket(player, packetid, data);
    }

    /// <summary>Проект знамени в байты для пакета.</summary>
    public static byte[] Serialize(BannerDesign d) { var t = new TreeAttribute(); d.ToTree(t); return t.ToBytes(); }

    void Apply(IPlayer player, byte[] data)
    {
        if (Api.Side != EnumAppSide.Server || data == null) return;
        // Блок мог смениться или исчезнуть, пока пакет был в пути.
        if (Api.World.BlockAccessor.GetBlockEntity(Pos) != this) return;

        EntityPos p = player?.Entity?.Pos;
        if (p == null || p.Dimension != Pos.dimension || p.XYZ.SquareDistanceTo(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5) > MaxUseDist * MaxUseDist) return;
        if (!Api.World.Claims.TryAccess(player, Pos, EnumBlockAccessFlags.Use)) return;

        BannerDesign target;
        try { target = BannerDesign.FromTree(TreeAttribute.CreateFromBytes(data)); }
        catch (Exception) { return; } // битый пакет не должен ронять мастерскую

        // Failures go back to the player as a notice; success sends nothing from here.
        string error = ApplyDesign(target, player?.PlayerUID, ArmsRegistry.IsAdmin(player));
        if (error != null) LHNotice.SendText(player as Vintagestory.API.Server.IServerPlayer, "zalmeno-cantdye", error);
    }

    /// <summary>Наносит проект на знамя в слоте без проверки владельца герба. null — успех, иначе текст отказа.</summary>
    public string ApplyDesign(BannerDesign target) { return ApplyDesign(target, null, true); }

    public string ApplyDesign(BannerDesign target, string byUid, bool admin)
    {
        ItemStack stack = BannerSlot.Itemstack;
        var banner = stack?.Block as BlockBanner;
        if (banner == null) return Lang.Get("zalmeno:status-nobanner");

        BannerDesign current = banner.DesignOf(stack);
        // The design must fit the banner's size before anything else is checked.
        if (!target.FitsSize(banner.Size)) return Lang.Get("zalmeno:status-badsize");

        // Чужой зарегистрированный герб нельзя нанести, если знамя уже не несёт его.
        ArmsRecord foreign = ArmsRegistry.For(Api)?.Foreign(target, byUid, admin);
        // A foreign record blocks the change only when the banner's current fingerprint differs
        // from the target's.
        if (foreign != null && current.Fingerprint != target.Fingerprint) return ArmsRegistry.DenyText(foreign);

        // The plan reads the palette as the slots hold it now.
        Dyeing.Plan plan = Dyeing.Make(current, target, Dyeing.Palette(inventory));
        if (!plan.Ok) return Dyeing.StatusText(plan, true);

        // Takes exactly the layers counted in plan.Need, then writes the sanitized result over the
        // design on the same stack held in slot 0.
        Dyeing.Consume(inventory, plan);
        plan.Result.ToStack(stack);
        BannerSlot.MarkDirty();
        MarkDirty(true); // сохраняет и сразу перерисовывает блок
        Api.World.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"), Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5, null, true, 16f);
        return null;
    }
}
