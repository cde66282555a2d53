/*
 * The interface kit over the widget framework: W's shorthands for boxes, rows, columns and text,
 * the text styles (T), the palette (Pal) and panel looks (Looks), and the kit's own widgets: the
 * panel (Surface), buttons (Plate, HoldPlate), tabs (LeatherTab), the scrolling well, and Live,
 * which rebuilds its child when its Poke fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Inventory;
using Gui.Widgets.Layout;
using Vintagestory.API.Common;
using Col = OpenTK.Mathematics.Vector4;

namespace LHCore.Ui;

public static class W
{
    public static Widget Box(float w, float h, Widget? child = null) => new SizedBox(w, h, child);
    public static Widget Mid(Widget child) => new Flex(FlexDirection.Row, 0, MainAxisAlignment.Center, CrossAxisAlignment.Center, MainAxisSize.Max, child);
    public static Widget Txt(string text, TextStyle style) => new Text(text, style);
    public static Widget Col(float gap, params Widget[] children) => new Flex(FlexDirection.Column, gap, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, children);
    public static Widget ColC(float gap, params Widget[] children) => new Flex(FlexDirection.Column, gap, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, children);
    public static Widget Row(float gap, params Widget[] children) => new Row(gap, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Min, children);
    public static Widget RowTop(float gap, params Widget[] children) => new Row(gap, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Min, children);
    public static Widget Well(Widget child, float pad) => new Container(new BoxStyle { Color = Looks.Well.Fill }, child, EdgeInsets.Symmetric(pad, pad));
    public static Widget Gap(float size) => new SizedBox(null, size);
    public static Widget HGap(float size) => new SizedBox(size, null);
    public static Widget Caps(string text, Col? color = null) => new Text(text.ToUpperInvariant(), T.Body(12f, color ?? Pal.ParchmentDim));
    public static Widget Rule(float width) => new SizedBox(width, 1, new Container(new BoxStyle { Color = Pal.A(Pal.Brass, 0.5f) }));
    public static Widget Pad(EdgeInsets insets, Widget child) => new Container(null, child, insets);
    public static Widget Tip(Widget child, string? tip) => tip == null ? child : new Tooltip(tip, child);
    public static Widget Slot(ItemSlot slot, SlotController ctl) => new ItemSlotView(slot, ctl);
}

public static class T
{
    public static TextStyle Caption(float size) => new(size, Pal.ParchmentDim);
    public static TextStyle Body(float size, Col? color = null) => new(size, color ?? Pal.Parchment);
    public static TextStyle OneLine(TextStyle s) => s with { OneLine = true };
    public static TextStyle Centered(TextStyle s) => s with { Centered = true };
}

public static class Pal
{
    public static readonly Col Ink = Hex("1a1410"), Muted = Hex("8a7f70"), Parchment = Hex("e8dcc0"),
        ParchmentDim = Hex("b8ab90"), Danger = Hex("c8553d"), Brass = Hex("c9a24a");

    public static Col A(Col c, float alpha) => new(c.X, c.Y, c.Z, alpha);

    public static Col Hex(string rrggbb, float alpha = 1f)
    {
        var v = int.Parse(rrggbb, NumberStyles.HexNumber);
        return new((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f, alpha);
    }
}

public class Look
{
    public Col Fill, Border;
    public float Radius, BorderW;
}

public static class Looks
{
    public static readonly Look Slot = new() { Fill = Pal.Hex("2a211a", 0.9f), Border = Pal.Hex("0e0b09", 0.8f), Radius = 2, BorderW = 1 };
    public static readonly Look Selected = new() { Fill = Pal.Hex("4a3a22"), Border = Pal.Brass, Radius = 2, BorderW = 2 };
    public static readonly Look Well = new() { Fill = Pal.Hex("1e1813", 0.9f), Border = Pal.Hex("0e0b09", 0.8f), Radius = 3, BorderW = 1 };
}

/* A w × h panel in the look, holding the child. */
public class Surface : Widget
{
    public Surface(Look look, Widget? child, float w, float h) : base(new SizedBox(w, h, child)) { }
}

/* A button: a GestureDetector over a Container; a tap on a disabled one does nothing. Its tip
 * explains why when it is disabled and a reason is given. */
public class Plate : Widget
{
    public Plate(string label, Action onTap, bool enabled = true, string? reason = null, string? tip = null,
        float width = 0, float height = 28, float fontSize = 15, bool caps = true, Col? color = null, bool flat = false)
        : base(W.Tip(new GestureDetector(Face(caps ? label.ToUpperInvariant() : label, enabled, width, height, fontSize, color, flat),
            _ => { if (enabled) onTap(); }), enabled ? tip : reason ?? tip)) { }

    internal static Widget Face(string label, bool enabled, float width, float height, float fontSize, Col? color, bool flat) =>
        new SizedBox(width > 0 ? width : null, height, new Container(flat ? null : new BoxStyle { Color = Looks.Well.Fill },
            W.Mid(W.Txt(label, T.Centered(T.OneLine(T.Body(fontSize, enabled ? color ?? Pal.Parchment : Pal.Muted)))))));
}

/* A button that confirms by being held: the action runs once a press lasts holdMs. */
public class HoldPlate : Widget
{
    public HoldPlate(string label, Action onHeld, bool enabled, string? reason, string? tip, float width, int holdMs)
        : base(W.Tip(new GestureDetector(Plate.Face(label.ToUpperInvariant(), enabled, width, 28, 15, null, false), null,
            ms => { if (enabled && ms >= holdMs) onHeld(); }), enabled ? tip : reason ?? tip)) { }
}

public class LeatherTab : Widget
{
    public LeatherTab(string label, bool active, Action onTap)
        : base(new GestureDetector(new Container(new BoxStyle { Color = active ? Looks.Selected.Fill : Looks.Well.Fill },
            W.Txt(label, T.Body(15f, active ? Pal.Parchment : Pal.ParchmentDim)), EdgeInsets.Symmetric(4, 12)), _ => onTap())) { }
}

/* A width × height well whose content scrolls up and down. */
public class ScrollWell : Widget
{
    public ScrollWell(Widget child, float width, float height) : base(new SizedBox(width, height, W.Well(child, 4))) { }
}

/* A change signal: Fire tells every listener. */
public class Poke
{
    readonly List<Action> listeners = new();

    public void AddListener(Action listener) => listeners.Add(listener);
    public void Fire() { foreach (var l in listeners.ToArray()) l(); }
}

/* Hosts what build returns: built at once, again every intervalMs while its dialog is open and
 * whenever the poke fires; with a key, only when the key has changed. The same widget handed back
 * stays. */
public class Live : Widget
{
    readonly Func<Widget> build;
    readonly Func<string>? key;
    string? lastKey;
    public readonly int IntervalMs;

    public Live(Func<Widget> build, int intervalMs, Poke? poke, Func<string>? key)
    {
        this.build = build; this.key = key; IntervalMs = intervalMs;
        Refresh();
        poke?.AddListener(Refresh);
    }

    public void Refresh()
    {
        if (key != null) { var k = key(); if (k == lastKey && Children.Count > 0) return; lastKey = k; }
        var w = build();
        if (Children.Count == 1 && Children[0] == w) return;
        Children.Clear();
        Children.Add(w);
    }
}
