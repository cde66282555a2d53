/*
 * The dialog over a block entity's inventory: one per inventory, its body a widget tree built when
 * it opens and refreshed by its Live widgets while open; closing it closes the inventory on both
 * sides. Beside it the notices and the interface sounds.
 */
using System.Collections.Generic;
using System.Linq;
using Gui.Widgets.Framework;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LHCore.Ui;

public abstract class LhBlockDialog : GuiDialog
{
    readonly List<long> ticks = new();

    public InventoryBase Inventory { get; }
    public BlockPos BlockEntityPos { get; }
    public bool IsDuplicate { get; }
    /* The tree shown while open: the title over the body. */
    public Widget? Content { get; private set; }

    protected LhBlockDialog(BlockPos pos, InventoryBase inventory, ICoreClientAPI capi) : base(capi)
    {
        BlockEntityPos = pos;
        Inventory = inventory;
        // A second dialog over an inventory that one open dialog already shows is refused.
        IsDuplicate = capi.Gui.OpenedGuis.OfType<LhBlockDialog>().Any(d => d.Inventory == inventory);
        Sfx.Capi = capi;
    }

    public abstract string DialogCode { get; }
    protected abstract string Title { get; }
    protected abstract Widget Body();

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        Content = W.Col(8, W.Txt(Title, T.Body(18f, Pal.Brass)), Body());
        foreach (var live in Content.All().OfType<Live>().ToList())
            ticks.Add(capi.Event.RegisterGameTickListener(_ => live.Refresh(), live.IntervalMs));
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        foreach (var id in ticks) capi.Event.UnregisterGameTickListener(id);
        ticks.Clear();
        capi.Network.SendPacketClient(Inventory.Close(capi.World.Player));
        capi.Network.SendBlockEntityPacket(BlockEntityPos, (int)EnumBlockEntityPacketId.Close);
    }
}

public static class LHNotice
{
    public static void Show(ICoreClientAPI capi, string code, string text) => capi.TriggerIngameError(null, code, text);

    // The player may be gone (or not a server player): then nobody is told.
    public static void SendText(IServerPlayer? player, string code, string text) => player?.SendIngameError(code, text);
}

/* Interface sounds, played at the local player of the client that last opened a dialog. */
public static class Sfx
{
    public static ICoreClientAPI? Capi;

    public static void Tab() => Play("tab");
    public static void Page() => Play("page");
    public static void Toggle() => Play("toggle");
    public static void Deny() => Play("deny");
    public static void Write() => Play("write");

    static void Play(string name)
    {
        var p = Capi?.World.Player?.Entity?.Pos?.XYZ;
        if (p != null) Capi.World.PlaySoundAt(new AssetLocation("lhcore:sounds/ui/" + name), p.X, p.Y, p.Z, null, false, 16f);
    }
}
