/*
 * Stand-in for the game engine's dialog classes (not the real engine): the GuiDialog base with its
 * open/close cycle (an open dialog is in the client's OpenedGuis), a composer that keeps the slot
 * grids added to it so a caller can look at them, fixed element bounds and the slot layout
 * constants. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public abstract class GuiDialog
{
    protected ICoreClientAPI capi;
    bool opened;

    /* Raised after the dialog closed and OnGuiClosed ran. */
    public event Action OnClosed;

    protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

    public virtual bool TryOpen()
    {
        if (opened) return false;
        opened = true;
        capi.Gui.OpenedGuis.Add(this);
        OnGuiOpened();
        return true;
    }

    public virtual bool TryClose()
    {
        if (!opened) return false;
        opened = false;
        capi.Gui.OpenedGuis.Remove(this);
        OnGuiClosed();
        OnClosed?.Invoke();
        return true;
    }

    public virtual void OnGuiOpened() { }
    public virtual void OnGuiClosed() { }
}

public class GuiComposer
{
    public readonly List<GuiElementItemSlotGridBase> SlotGrids = new();

    /* Keeps a grid of the given slots of the inventory; nothing is clicked here, so sendPacket and columns go unused. */
    public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key)
    {
        SlotGrids.Add(new GuiElementItemSlotGridBase { inventory = inventory, selectiveSlots = selectiveSlots, Bounds = bounds, Key = key });
        return this;
    }
}

/* Bounds in unscaled units. */
public class ElementBounds
{
    public double fixedX, fixedY, fixedWidth, fixedHeight;

    public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
        => new() { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
}

public class GuiElementItemSlotGridBase
{
    public static double unscaledSlotPadding = 3;
    public IInventory inventory;
    public int[] selectiveSlots;
    public ElementBounds Bounds;
    public string Key;
}

public class GuiElementPassiveItemSlot
{
    // The mod's own slot placeholders are 48 units square.
    public static double unscaledSlotSize = 48;
}
