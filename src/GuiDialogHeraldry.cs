/*
 * Runs a dye-table dialog whose first inventory slot holds the banner and whose other slots are
 * the palette. On every refresh, Sync copies the inventory into a HeraldryView. StateKey then
 * decides whether the painter widget must be rebuilt. The view's callbacks send the finished
 * design to the block entity, copy a design from the held banner, and read or write the player's
 * saved designs.
 */
using System.Text;
using Gui.Widgets.Framework;
using Gui.Widgets.Inventory;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace SyriRex;

public class GuiDialogHeraldry : LhBlockDialog
{
    private readonly string title;
    private readonly SlotController slots;

    public override string DialogCode => "syrirex";

    public GuiDialogHeraldry(string title, InventoryBase inventory, BlockPos pos, ICoreClientAPI capi)
        : base(pos, inventory, capi)
    {
        this.title = title;
        // A duplicate dialog returns here, so slots and view stay null; the null-conditional calls
        // in OnGuiClosed tolerate that.
        if (IsDuplicate) return;
        slots = new SlotController(capi);
        slots.WatchInventory(inventory);
        view = new HeraldryView
        {
            PaletteSlots = inventory.Count - 1,
            SlotWidget = i => W.Slot(Inventory[i], slots),
            Compose = (d, size) => ZalmeNoSystem.Composer?.Compose(d, size),
            OnApply = d =>
            {
                // An emptied frame stays with the client.
                if (!Inventory[0].Empty) capi.Network.SendBlockEntityPacket(BlockEntityPos, BEDyeTable.PacketApply, BEDyeTable.Serialize(d));
            },
            FromHand = () =>
            {
                var stack = capi.World.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
                if (stack?.Block is BlockBanner src)
                {
                    var design = src.DesignOf(stack);
                    var claim = ArmsRegistry.Foreign(capi, design, capi.World.Player);
                    // A non-null claim means the design belongs to someone else's arms, so the
                    // player sees the denial and nothing is copied.
                    if (claim != null) { LHNotice.Show(capi, "zalmeno-armsforeign", ArmsRegistry.DenyText(claim)); return null; }
                    return design;
                }
                LHNotice.Show(capi, "zalmeno-nohand", Lang.Get("zalmeno:gui-fromhand-none"));
                return null;
            },
            // The player's book. The palette view keeps no records of its own;
            // the saved ones are read at the table, and written back as the
            // whole list.
            LoadSaved = () => SavedDesigns.Load(capi).List,
            StoreSaved = l => { var sd = SavedDesigns.Load(capi); sd.List = l; sd.Store(capi); },
        };
        // Each poke changes the pokes counter inside StateKey, which forces a rebuild on the next
        // refresh.
        view.Poke.AddListener(() => pokes++);
        Sync();
    }

    private readonly HeraldryView view;
    private string lastBannerKey;

    protected override string Title => title;

    private BlockBanner Banner => Inventory[0].Itemstack?.Block as BlockBanner;

    /// <summary>Reads the inventory into the view, and resets the view when
    /// the banner or its design changes.</summary>
    private void Sync()
    {
        var stack = Inventory[0].Itemstack;
        var banner = Banner;
        view.Current = banner?.DesignOf(stack) ?? new BannerDesign();
        view.HasBanner = stack != null;
        view.SizeCode = banner?.SizeCode ?? "m";
        view.IsPole = banner?.IsStandard ?? false;
        view.BannerName = banner == null ? null : banner.GetHeldItemName(stack);
        view.Palette = Dyeing.Palette(Inventory);
        // The key combines the design key with the banner code, so swapping to a banner with
        // another code and the same design still resets the view. An empty slot gives null.
        var key = stack == null ? null : view.Current.Key + (string)banner?.Code;
        if (key != lastBannerKey)
        {
            view.Reset();
            lastBannerKey = key;
        }
    }

    protected override Widget Body()
    {
        // The painter's surface is rebuilt whenever its state key changes and
        // handed back unchanged when it does not.
        built = null;
        // Sync runs before the key is taken, so the comparison sees the current inventory.
        return new Live(() => { Sync(); var key = StateKey(); if (built != null && key == builtKey) return built; builtKey = key; return built = view.Build(); },
            150, view.Poke, null);
    }

    private Widget built;
    private string builtKey;
    private int pokes;

    /// <summary>Everything that makes two frames of the body look different.</summary>
    private string StateKey()
    {
        var sb = new StringBuilder(160);
        sb.Append(pokes).Append('|').Append(lastBannerKey).Append('|').Append(view.HasBanner).Append('|')
            .Append(view.SizeCode).Append('|').Append(view.IsPole).Append('|').Append(view.BannerName).Append('|').Append(view.Current.Key);
        // Each palette entry adds slot, colour and layers, so a change to any of them forces a
        // rebuild.
        foreach (var p in view.Palette) sb.Append('|').Append(p.Slot).Append(':').Append(p.Color).Append(':').Append(p.Layers);
        return sb.ToString();
    }

    public override void OnGuiClosed()
    {
        // The base close runs first; the slot watcher and the view are disposed afterwards.
        base.OnGuiClosed();
        slots?.Dispose();
        view?.Dispose();
    }
}
