/*
 * Stand-in for the widget framework (not the real one): boxes and text, pointer input, pixel
 * images, the text style and the inventory slot widgets. Nodes keep their parameters and draw
 * nothing; a GestureDetector keeps its callbacks so a tap or a hold can be made on it.
 */
using System;
using System.Collections.Generic;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Framework;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Col = OpenTK.Mathematics.Vector4;

namespace Gui.Rendering
{
    public record TextStyle(float Size, Col Color, bool OneLine = false, bool Centered = false);
}

namespace Gui.Widgets.Basic
{
    public class BoxStyle
    {
        public Col Color;
    }

    /* A box painted with the style (none when null), its child inset by the padding. */
    public class Container : Widget
    {
        public readonly BoxStyle? Style;
        public readonly EdgeInsets Padding;

        public Container(BoxStyle? style, Widget? child = null, EdgeInsets padding = default) : base(child)
        {
            Style = style; Padding = padding;
        }
    }

    public class Text : Widget
    {
        public readonly string Value;
        public readonly TextStyle Style;

        public Text(string value, TextStyle style) { Value = value; Style = style; }
    }

    /* Shows the message while the child is hovered. */
    public class Tooltip : Widget
    {
        public readonly string Message;

        public Tooltip(string message, Widget child) : base(child) { Message = message; }
    }
}

namespace Gui.Widgets.Input
{
    public enum MouseCursor { LinkSelect }

    public class IgnorePointer : Widget
    {
        public readonly bool Ignoring;

        public IgnorePointer(bool ignoring, Widget child) : base(child) { Ignoring = ignoring; }
    }

    public class MouseRegion : Widget
    {
        public readonly MouseCursor Cursor;

        public MouseRegion(Widget child, MouseCursor cursor) : base(child) { Cursor = cursor; }
    }

    /* A tap hands the detector to onTap; a press held for ms milliseconds hands ms to onHold. */
    public class GestureDetector : Widget
    {
        public readonly Action<GestureDetector>? OnTap;
        public readonly Action<float>? OnHold;

        public GestureDetector(Widget child, Action<GestureDetector>? onTap = null, Action<float>? onHold = null) : base(child)
        {
            OnTap = onTap; OnHold = onHold;
        }

        public void Tap() => OnTap?.Invoke(this);
        public void Hold(float ms) => OnHold?.Invoke(ms);
    }
}

namespace Gui.Widgets.Painting
{
    /* Draws the bitmap at width × height; it keeps only the reference. */
    public class PixelImage : Widget
    {
        public readonly SKBitmap Bitmap;
        public readonly float Width, Height;

        public PixelImage(SKBitmap bitmap, float width, float height) { Bitmap = bitmap; Width = width; Height = height; }
    }

    public static class PixelPaint
    {
        // Nothing is uploaded in the stand-in, so nothing is held for a bitmap.
        public static void Forget(SKBitmap bitmap) { }
    }
}

namespace Gui.Widgets.Inventory
{
    /* Drives the slot widgets of the inventories it watches. */
    public class SlotController : IDisposable
    {
        public readonly ICoreClientAPI Capi;
        public readonly List<InventoryBase> Watched = new();

        public SlotController(ICoreClientAPI capi) { Capi = capi; }

        public void WatchInventory(InventoryBase inv) => Watched.Add(inv);
        public void Dispose() => Watched.Clear();
    }

    /* One inventory slot, shown and clicked through its controller. */
    public class ItemSlotView : Widget
    {
        public readonly ItemSlot Slot;
        public readonly SlotController Controller;

        public ItemSlotView(ItemSlot slot, SlotController controller) { Slot = slot; Controller = controller; }
    }
}
