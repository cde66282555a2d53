/*
 * Keeps a working banner design beside the one the stand already wears, and rebuilds the whole
 * overlay widget tree from them on each Build call. Every edit from a tile, chip, swatch or button
 * goes through Change: it records an undo snapshot, sanitizes the design and fires Poke. The host
 * wires in callbacks for composing pixels, applying, reading the held design and loading or
 * storing saved designs. Composed bitmaps are cached by key, and evicted ones stay alive for two
 * builds because displayed image elements still reference them. A dye plan built from both designs
 * and the palette decides row warnings, the status line and whether Apply is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SkiaSharp;
using Vintagestory.API.Config;
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using LHCore.Ui;

namespace SyriRex;

/// <summary>The banner widget tree.</summary>
public class HeraldryView : IDisposable
{
    /// <summary>
    /// Adds the finial chooser under the layer options when set.
    /// </summary>
    public bool IsPole;
    /// <summary>
    /// Chooses between BannerName and a placeholder label, and also picks the status colour;
    /// BannerName is only read when this is true.
    /// </summary>
    public bool HasBanner;
    public string? BannerName;
    /// <summary>
    /// Selects the saved-designs grid instead of the pattern grid in the picker.
    /// </summary>
    public bool SavedTab;

    public readonly Poke Poke = new();
    /// <summary>
    /// The design being edited; every Change snapshot and edit applies to this one.
    /// </summary>
    public BannerDesign Target = new();
    /// <summary>
    /// The design already worn; Reset copies it into Target, and ColorRow keeps its colour offered
    /// even when out of stock.
    /// </summary>
    public BannerDesign Current = new();
    public string SizeCode = "m";
    public List<Dyeing.Paint> Palette = new();
    public int PaletteSlots = 6;
    /// <summary>
    /// Index of the selected layer, 0 being the field; the code gives 1 and 4 line options, 2 and 5
    /// figure options and 3 details.
    /// </summary>
    public int Sel = BannerDesign.Charge;
    public bool FigureTiles = true;
    /// <summary>
    /// Slot 0 is drawn beside the banner name, slots 1 to PaletteSlots in the palette wrap.
    /// </summary>
    public Func<int, Widget> SlotWidget = _ => W.Box(48, 48);
    /// <summary>Composes a design at a size's resolution.</summary>
    public Func<BannerDesign, string, int[]?> Compose = (_, _) => null;
    public Action<BannerDesign> OnApply = _ => { };
    public Func<BannerDesign?> FromHand = () => null;
    public Func<List<SavedDesign>> LoadSaved = () => new();
    public Action<List<SavedDesign>> StoreSaved = _ => { };

    /// <summary>
    /// TotalW adds these with the column gaps: 270 + 16 + 24 + 236 + 24 + 372 = 942.
    /// </summary>
    public const float HeroW = 270, HeroH = 330, MidW = 236, PickW = 372, TileW = 52, TileH = 70;
    private const float RowH = 44;

    /// <summary>
    /// One generator shared by Pick and Randomize.
    /// </summary>
    private static readonly Random rnd = new();

    /// <summary>
    /// The list must not be empty: rnd.Next(0) returns 0 and l[0] then throws.
    /// </summary>
    internal static string Pick(List<string> l) => l[rnd.Next(l.Count)];

    private readonly Stack<BannerDesign> undo = new();
    /// <summary>
    /// Keys are "size/TexKey" for composed banners and "fig/…" for figure thumbnails, so both kinds
    /// count toward the same 400 limit.
    /// </summary>
    private readonly Dictionary<string, SKBitmap> bitmaps = new();

    /// <summary>Bitmaps evicted from the cache but still in the element tree: the image element
    /// only keeps a reference and the GL upload reads pixels. Freed two builds later.</summary>
    private readonly List<SKBitmap> retired = new();
    /// <summary>
    /// The generation retired before the latest build; ReapBitmaps disposes it.
    /// </summary>
    private readonly List<SKBitmap> retiredOld = new();

    /// <summary>
    /// Moves every cached bitmap to the retired list without disposing it, so the tree still on
    /// screen keeps valid pixels.
    /// </summary>
    private void RetireBitmaps()
    {
        retired.AddRange(bitmaps.Values);
        bitmaps.Clear();
    }

    /// <summary>
    /// Runs at the start of each Build. It disposes what was retired two builds ago, then ages the
    /// latest retirees into retiredOld. A bitmap retired during build N survives the reap at N+1
    /// and is freed at N+2.
    /// </summary>
    private void ReapBitmaps()
    {
        foreach (var b in retiredOld) { PixelPaint.Forget(b); b.Dispose(); }
        retiredOld.Clear();
        retiredOld.AddRange(retired);
        retired.Clear();
    }

    /// <summary>
    /// Frees all three generations at once, skipping the two-build delay.
    /// </summary>
    private void ClearBitmaps()
    {
        foreach (var b in bitmaps.Values) { PixelPaint.Forget(b); b.Dispose(); }
        bitmaps.Clear();
        foreach (var b in retired) { PixelPaint.Forget(b); b.Dispose(); }
        foreach (var b in retiredOld) { PixelPaint.Forget(b); b.Dispose(); }
        retired.Clear();
        retiredOld.Clear();
    }

    /// <summary>Width of every rule and the action row, so they agree with panel edges.</summary>
    public static float TotalW => HeroW + 16 + 24 + MidW + 24 + PickW;

    /// <summary>
    /// Looked up afresh on each access, so a changed SizeCode takes effect at once.
    /// </summary>
    private SizeDef Size => BannerComposer.Size(SizeCode);

    /// <summary>
    /// Drops every edit and all undo history.
    /// </summary>
    public void Reset()
    {
        Target = Current.Clone();
        undo.Clear();
    }

    /// <summary>
    /// The snapshot is taken before the edit, so one undo restores the pre-edit design.
    /// </summary>
    private void Change(Action<BannerDesign> edit)
    {
        undo.Push(Target.Clone());
        // Beyond 60 entries the stack is cut to its newest 40. Take enumerates from the top, which
        // is newest first, and Reverse lets the pushes restore that order. For example, 61 entries
        // become 40, with the latest still on top.
        if (undo.Count > 60)
        {
            var keep = undo.Take(40).Reverse().ToList();
            undo.Clear();
            foreach (var d in keep) undo.Push(d);
        }
        edit(Target);
        // Runs after the edit, so any option the edit left inconsistent is corrected before the
        // tree is built.
        Target.Sanitize();
        Poke.Fire();
    }

    /// <summary>One bitmap per <c>size/key</c>; refused designs are not cached, so they stay live.</summary>
    private SKBitmap? Bitmap(BannerDesign d, string size)
    {
        var key = size + "/" + d.TexKey;
        if (bitmaps.TryGetValue(key, out var hit)) return hit;

        // When the cache has grown past 400 entries, all of it is retired rather than freed,
        // because the current tree may still be drawing those bitmaps.
        if (bitmaps.Count > 400) RetireBitmaps();
        var sz = BannerComposer.Size(size);
        var px = Compose(d, size);
        // Refusals are not cached, so the next build asks Compose again.
        if (px is null) return null;

        var bmp = new SKBitmap(sz.TexW, sz.TexH, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        // Each int is one Bgra8888 pixel, and at most TexW×TexH of them are copied, so a longer
        // array cannot overrun the bitmap.
        Marshal.Copy(px, 0, bmp.GetPixels(), Math.Min(px.Length, sz.TexW * sz.TexH));
        // The pixels were written through the raw pointer, so SkiaSharp is told they changed.
        bmp.NotifyPixelsChanged();
        return bitmaps[key] = bmp;
    }

    public void Dispose() => ClearBitmaps();

    // ---- widget helpers ------------------------------------------------------

    /// <summary>A banner scaled to fit, by whole pixels from twice its size up.</summary>
    private static Widget Fit(SKBitmap? bmp, float w, float h, string size)
    {
        // Scales by the tighter axis. From 2× up the scale is floored to a whole number: a 20×40
        // texture in 270×330 gives min(13.5, 8.25) = 8.25, then 8, so it is drawn at 160×320.
        // Below 2 the fractional scale is kept. A null bitmap shows an ellipsis.
        var sz = BannerComposer.Size(size);
        var fit = Math.Min(w / sz.TexW, h / sz.TexH);
        if (fit >= 2) fit = (float)Math.Floor(fit);
        return W.Box(w, h, W.Mid(bmp is null
            ? W.Txt("…", T.Caption(13f))
            : new PixelImage(bmp, sz.TexW * fit, sz.TexH * fit)));
    }

    /// <summary>
    /// Lays a sized, near-transparent box with the gesture detector over the face, and the face
    /// ignores the pointer, so the whole w×h area takes the tap and shows the link cursor.
    /// </summary>
    private static Widget Click(Widget face, float w, float h, Action tap, string? tip) =>
        W.Tip(new Stack(new Widget[]
        {
            new IgnorePointer(true, face),
            new MouseRegion(new GestureDetector(new SizedBox(w, h,
                new Container(new BoxStyle { Color = Pal.A(Pal.Ink, 0.004f) })), _ => tap()),
                cursor: MouseCursor.LinkSelect),
        }), tip);

    /// <summary>
    /// Maps 0–255 channels to 0–1 with full alpha; for example, 255, 128, 0 becomes 1, 0.502, 0, 1.
    /// </summary>
    private static OpenTK.Mathematics.Vector4 Rgba(string color)
    {
        var c = BannerComposer.Rgb(color);
        return new(c[0] / 255f, c[1] / 255f, c[2] / 255f, 1);
    }

    // ---- build ---------------------------------------------------------------

    public Widget Build()
    {
        // Reaping first ages the previous builds' retirees before this build can retire more.
        ReapBitmaps();
        Target.Sanitize();
        // Compares the worn design with the target against the palette. Its Missing, Painted, Ok
        // and Changes values drive the layer rows, the status text and the Apply button.
        var plan = Dyeing.Make(Current, Target, Palette);

        const float left = HeroW + 16, mid = MidW, pick = PickW;

        // ---- the banner itself --------------------------------------
        var head = W.Col(8, new Widget[]
        {
            Head(Lang.Get("zalmeno:gui-banner"), left),
            W.Row(10, new Widget[]
            {
                SlotWidget(0),
                new SizedBox(left - 62, null, W.Txt(
                    HasBanner ? BannerName! : Lang.Get("zalmeno:gui-nobanner"),
                    HasBanner ? T.Body(16f) : T.Body(14f, Pal.Muted))),
            }),
            W.Well(Fit(Bitmap(Target, SizeCode), HeroW, HeroH, SizeCode), 8),
            new SizedBox(left, null, W.Txt(Target.Blazon(), T.Body(15f, Pal.ParchmentDim))),
        });

        // ---- layers, each with its own options ----------------------
        var rows = new List<Widget>();
        // Rows follow BannerDesign.Order, not index order.
        foreach (var i in BannerDesign.Order) rows.Add(LayerRow(i, plan));

        var layers = new List<Widget> { Head(Lang.Get("zalmeno:gui-layers"), mid), W.Well(W.Col(2, rows.ToArray()), 3) };
        layers.AddRange(LayerOptions());
        if (IsPole)
        {
            layers.Add(W.Gap(2));
            layers.Add(Head(Lang.Get("zalmeno:gui-finial"), mid));
            layers.Add(Choices(ZalmeNoSystem.Patterns.Finials,
                BannerDesign.FinialName, Target.Finial, (d, c) => d.Finial = c));
        }

        var layerCol = W.Col(6, layers.ToArray());

        // ---- tabs: patterns or saved designs ------------------------
        var tabs = W.Row(4,
            new LeatherTab(Lang.Get("zalmeno:gui-tab-patterns"), !SavedTab, () =>
            {
                // Switching tabs is not a design edit, so it bypasses Change and leaves no undo
                // entry.
                SavedTab = false;
                Sfx.Tab();
                Poke.Fire();
            }),
            new LeatherTab(Lang.Get("zalmeno:gui-tab-saved"), SavedTab, () =>
            {
                SavedTab = true;
                Sfx.Tab();
                Poke.Fire();
            }));

        // ---- pattern grid: framed, the central act of the overlay ----
        var pSlots = new List<Widget>();
        // Starts at 1 because slot 0 belongs to the banner row in the head column.
        for (var s = 1; s <= PaletteSlots; s++) pSlots.Add(SlotWidget(s));

        var picker = W.Col(6,
            tabs,
            new ScrollWell(SavedTab ? SavedGrid() : PatternGrid(), pick, 300),
            W.Gap(4),
            Head(Sel == BannerDesign.Field
                ? Lang.Get("zalmeno:gui-colors-field")
                : Lang.Get("zalmeno:gui-colors", BannerDesign.LayerName(Sel)), 380),
            ColorRow(),
            W.Gap(4),
            Head(Lang.Get("zalmeno:gui-palette"), 380),
            // Wraps rather than spilling when the slot count passes six.
            new SizedBox(pick, null, new Wrap(FlexDirection.Row, 4f, 4f, Gui.Widgets.Layout.MainAxisAlignment.Start,
                Gui.Widgets.Layout.CrossAxisAlignment.Start, Gui.Widgets.Layout.MainAxisAlignment.Start, pSlots)));

        var status = Dyeing.StatusText(plan, HasBanner);

        var controls = W.Row(8,
            new Plate(Lang.Get("zalmeno:gui-undo"), () =>
            {
                // Pops without pushing, so there is no redo. The count is checked again even
                // though the plate is disabled when the stack is empty.
                if (undo.Count > 0) { Target = undo.Pop(); Sfx.Page(); Poke.Fire(); }
            }, undo.Count > 0),
            new Plate(Lang.Get("zalmeno:gui-random"), () =>
            {
                Sfx.Toggle();
                // Goes through Change, so a random roll can be undone.
                Change(Randomize);
            }),
            new Plate(Lang.Get("zalmeno:gui-fromhand"), TakeFromHand, true, null,
                Lang.Get("zalmeno:gui-fromhand-hint"), 110),
            new Plate(Lang.Get("zalmeno:gui-save"), Save, true, null,
                Lang.Get("zalmeno:gui-save-hint"), 100));

        // Enabled only when the plan is Ok. It hands over Target; Current is not changed here.
        var apply = new HoldPlate(Lang.Get("zalmeno:gui-apply"), () => { OnApply(Target); }, plan.Ok,
            status, Lang.Get("lhcore:ui-hold-hint"), 200, 900);

        var total = TotalW;
        // Status colour: parchment when applicable, muted when a banner is present but nothing
        // changed, danger otherwise.
        var actions = W.Col(8,
            W.Rule(total),
            new SizedBox(total, null, W.Txt(status, T.Body(15f,
                plan.Ok ? Pal.ParchmentDim : HasBanner && !plan.Changes ? Pal.Muted : Pal.Danger))),
            new SizedBox(total, null, new Row(0, Gui.Widgets.Layout.MainAxisAlignment.Start,
                Gui.Widgets.Layout.CrossAxisAlignment.Start, MainAxisSize.Max, new Widget[]
                {
                    controls, new Expanded(new SizedBox()), apply,
                })));

        // Banner, layers and picker sit top-aligned in one row, with the full-width action strip
        // under them.
        return W.Col(10, W.RowTop(24, head, layerCol, picker), actions);
    }

    // ---- atoms ---------------------------------------------------------------

    private static Widget Head(string s, float width) => W.Col(0,
        W.Caps(s), W.Rule(width));

    /// <summary>The small cloth chip shown next to a selected or current colour.</summary>
    private static Widget Swatch(string color, float w, float h) => new Surface(new Look
    {
        Fill = Rgba(color),
        Radius = 2,
        Border = Pal.Hex("0e0b09", 0.7f),
        BorderW = 1,
    }, null, w, h);

    private Widget LayerRow(int i, Dyeing.Plan plan)
    {
        var sel = i == Sel;
        var has = Target.HasLayer(i);
        var blocked = plan.Missing.Contains(i);
        // A layer that lacks dye is shown as blocked even if it is also painted; "spent" is only
        // shown for painted layers whose dye is available.
        var spent = plan.Painted.Contains(i) && !blocked;

        const float rowW = 230f;
        const float dotW = 22f, pad = 16f, gap = 8f;
        // 230 − 16 − 22 − 8 leaves 184 for the text column.
        var txtW = rowW - pad - dotW - gap;

        Widget? note = blocked ? W.Txt(Lang.Get("zalmeno:gui-row-nodye"), T.OneLine(T.Body(14f, Pal.Danger)))
            : spent ? W.Txt(Lang.Get("zalmeno:gui-row-spend"), T.OneLine(T.Body(14f, Pal.Muted)))
            : null;

        Widget nameCol = W.Caps(BannerDesign.LayerName(i), sel ? Pal.Brass : Pal.ParchmentDim);

        var textWidget = new SizedBox(txtW, RowH - 26, new Row(0, Gui.Widgets.Layout.MainAxisAlignment.Start,
            Gui.Widgets.Layout.CrossAxisAlignment.Start, MainAxisSize.Max, note is null ? new Widget[] { new Expanded(nameCol) }
            : new Widget[] { new Expanded(nameCol), W.HGap(6), note }));

        Widget face = W.Col(0, new Widget[]
        {
            textWidget,
            new SizedBox(txtW, null, W.Txt(PatternName(i, Target.Pattern[i]), T.OneLine(T.Body(15f,
                sel || has ? Pal.Parchment : Pal.Muted)))),
        });

        // A coloured chip for a layer in use, an empty slot otherwise.
        Widget inside = W.Pad(EdgeInsets.Symmetric(3, 8), W.Row(gap, new Widget[]
        {
            has
                ? Swatch(Target.DrawColor(i), dotW, RowH - 28)
                : new Surface(Looks.Slot, null, dotW, RowH - 28),
            face,
        }));

        Widget box = sel
            ? new Surface(Looks.Selected, inside, rowW, RowH)
            : W.Box(rowW, RowH, inside);

        var tip = blocked ? Lang.Get("zalmeno:gui-needdye")
            : spent ? Lang.Get("zalmeno:gui-spend") : null;

        // Selecting a layer also returns to the patterns tab; it is not an edit, so it skips
        // Change.
        return Click(box, rowW, RowH, () =>
        {
            Sel = i;
            SavedTab = false;
            Sfx.Tab();
            Poke.Fire();
        }, tip);
    }

    /// <summary>
    /// The tooltip falls back to the label, so truncated one-line labels can still be read.
    /// </summary>
    private static Widget Choice(string label, bool on, Action tap, float w, string? tip = null) =>
        Click(new Surface(on ? Looks.Selected : Looks.Well,
            W.Mid(W.Txt(label, T.Centered(T.OneLine(T.Body(14f, on ? Pal.Parchment : Pal.ParchmentDim))))),
            w, 28), w, 28, tap, tip ?? label);

    private Widget Choices(IEnumerable<string> codes, Func<string, string> name, string current,
        Action<BannerDesign, string> set, int cols = 2)
    {
        // The width is shared evenly after 4-pixel gaps: two columns give floor((236 − 4) / 2) =
        // 116, three give floor((236 − 8) / 3) = 76.
        var w = (float)Math.Floor((MidW - 4 * (cols - 1)) / cols);
        var items = new List<Widget>();
        foreach (var c in codes)
        {
            items.Add(Choice(name(c), current == c, () =>
            {
                Sfx.Toggle();
                // Each choice goes through Change, so it is undoable and sanitized.
                Change(d => set(d, c));
            }, w));
        }
        return new SizedBox(MidW, null, new Wrap(FlexDirection.Row, 4f, 4f, Gui.Widgets.Layout.MainAxisAlignment.Start,
            Gui.Widgets.Layout.CrossAxisAlignment.Start, Gui.Widgets.Layout.MainAxisAlignment.Start, items));
    }

    // ---- per-layer options ----------------------------------------------------

    private List<Widget> LayerOptions()
    {
        var cfg = ZalmeNoSystem.Patterns;
        var o = new List<Widget>();
        // Copied so the line setter keeps the layer that was selected when the tree was built.
        var s = Sel;

        // The diaper is offered for the field only when there is more than one to choose from.
        if (s == BannerDesign.Field && cfg.Diapers.Count > 1)
        {
            Heading(o, "zalmeno:gui-diaper");
            o.Add(Choices(cfg.Diapers, BannerDesign.DiaperName, Target.Diaper, (d, c) => d.Diaper = c));
        }
        // Line styles appear only for layers 1 and 4, and only when their current pattern takes
        // lines.
        if ((s == BannerDesign.Division || s == BannerDesign.Ordinary) &&
            Target.HasLayer(s) && BannerDesign.HasLines(s, Target.Pattern[s]))
        {
            Heading(o, "zalmeno:gui-line");
            o.Add(Choices(cfg.Lines, BannerDesign.LineName, Target.Line[s], (d, c) => d.Line[s] = c));
        }
        if (s == BannerDesign.Charge && Target.HasLayer(s))
        {
            Heading(o, "zalmeno:gui-arrangement");
            // Only arrangements the current size supports are offered.
            o.Add(Choices(cfg.Arrangements.Where(Size.Has), BannerDesign.ArrangementName,
                Target.Arrangement, (d, c) => d.Arrangement = c));
            AddStyle(o);
            Heading(o, "zalmeno:gui-chargesize");
            o.Add(Choices(cfg.Sizes, BannerDesign.SizeName, Target.ChargeSize, (d, c) => d.ChargeSize = c, 3));
            o.Add(Choice(Lang.Get("zalmeno:gui-mirror"), Target.Mirror, () =>
            {
                Sfx.Toggle();
                Change(d => d.Mirror = !d.Mirror);
            }, 116, Lang.Get("zalmeno:gui-mirror-hint")));
        }
        // Layer 5 offers the charge style only when layer 2 is empty, so the style control appears
        // once.
        if (s == BannerDesign.Mark && Target.HasLayer(s) && !Target.HasLayer(BannerDesign.Charge))
        {
            AddStyle(o);
        }
        if (s == BannerDesign.Mark && Target.HasLayer(s) && cfg.MarkPositions.Count > 1)
        {
            Heading(o, "zalmeno:gui-markpos");
            o.Add(Choices(cfg.MarkPositions, BannerDesign.MarkPosName, Target.MarkPos,
                (d, c) => d.MarkPos = c));
        }
        return o;
    }

    private static void Heading(List<Widget> o, string key)
    {
        o.Add(W.Gap(2));
        o.Add(Head(Lang.Get(key), MidW));
    }

    private void AddStyle(List<Widget> o)
    {
        var cfg = ZalmeNoSystem.Patterns;
        // A single style is not worth a control.
        if (cfg.ChargeStyles.Count < 2) return;
        Heading(o, "zalmeno:gui-chargestyle");
        o.Add(Choices(cfg.ChargeStyles, BannerDesign.StyleName, Target.ChargeStyle, (d, c) => d.ChargeStyle = c, 3));
    }

    private string PatternName(int i, string code)
    {
        // A size with a fixed cut names the field by that cut instead of its pattern.
        if (i == BannerDesign.Field && Size.Cut is not null) return Lang.Get("zalmeno:field-" + Size.Cut);
        return BannerDesign.PatternName(i, code);
    }

    // ---- pattern grid --------------------------------------------------------

    private Widget PatternGrid()
    {
        // Starts from the configured codes for the selected layer.
        IEnumerable<string> codes = ZalmeNoSystem.Patterns.Layer(Sel);
        // A size with a fixed cut allows only the field's current pattern.
        if (Sel == BannerDesign.Field && Size.Cut is not null)
            codes = new List<string> { Target.Pattern[BannerDesign.Field] };
        // Details that the size cannot show are dropped.
        if (Sel == BannerDesign.Detail && Size.NoDetails.Count > 0)
            codes = codes.Where(x => !Size.NoDetails.Contains(x)).ToList();

        var tiles = new List<Widget>();
        foreach (var code in codes)
        {
            // Each tile previews Target with this code applied to a sanitized clone, which may
            // also pick up a default colour from SetPattern, so the tile shows what tapping would
            // produce.
            var sim = Target.Clone();
            SetPattern(sim, Sel, code);
            sim.Sanitize();
            var current = Target.Pattern[Sel] == code;

            // Figure layers may show the bare figure instead of the whole banner.
            Widget face = FigureTiles
                && (Sel == BannerDesign.Charge || Sel == BannerDesign.Mark)
                ? FigureFace(sim, code, TileW - 6, TileH - 6)
                : Fit(Bitmap(sim, SizeCode), TileW - 6, TileH - 6, SizeCode);

            var inner = new Surface(current ? Looks.Selected : Looks.Slot, face, TileW, TileH);
            tiles.Add(Click(inner, TileW, TileH, () =>
            {
                Sfx.Toggle();
                Change(t => SetPattern(t, Sel, code));
            }, PatternName(Sel, code)));
        }

        return new SizedBox(PickW - 16, null, new Wrap(FlexDirection.Row, 4f, 4f, Gui.Widgets.Layout.MainAxisAlignment.Start,
            Gui.Widgets.Layout.CrossAxisAlignment.Start, Gui.Widgets.Layout.MainAxisAlignment.Start, tiles));
    }

    /// <summary>A figure thumbnail with no field behind it, so the tile shows the thing itself.</summary>
    private Widget FigureFace(BannerDesign d, string code, float w, float h)
    {
        // "none" has no figure, so its name is shown instead.
        if (code == BannerDesign.None) return W.Box(w, h, W.Mid(W.Txt(PatternName(Sel, code), T.Centered(T.Caption(13f)))));

        var color = d.DrawColor(Sel);
        var mir = Sel == BannerDesign.Charge && d.Mirror;
        // The key holds everything that changes the figure's pixels: direction, code, colour and
        // mirroring.
        var key = $"fig/{d.ChargeDir}/{code}/{color}{(mir ? "/m" : "")}";

        if (!bitmaps.TryGetValue(key, out var bmp))
        {
            if (bitmaps.Count > 400) RetireBitmaps();
            // A missing composer or a null figure leaves bmp null, so an ellipsis is shown and
            // nothing is cached.
            var px = ZalmeNoSystem.Composer?.Painter.Figure(d.ChargeDir, code, color, mir,
                new[] { "M", "L", "S" });
            if (px is { } flat)
            {
                var (pixels, width, height) = flat;
                bmp = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                Marshal.Copy(pixels, 0, bmp.GetPixels(), pixels.Length);
                bmp.NotifyPixelsChanged();
                bitmaps[key] = bmp;
            }
        }
        if (bmp is null) return W.Box(w, h, W.Mid(W.Txt("…", T.Caption(13f))));

        // Uses the same fit rule as Fit, but on the figure's own size.
        var fit = Math.Min(w / bmp.Width, h / bmp.Height);
        if (fit >= 2) fit = (float)Math.Floor(fit);
        return W.Box(w, h, W.Mid(new PixelImage(bmp, bmp.Width * fit, bmp.Height * fit)));
    }

    /// <summary>An opposing tincture when the field borrows its tincture: a field that equals
    /// its charge is accepted but illegible, which is worse than refused.</summary>
    private string DefaultColor(BannerDesign d)
    {
        // Takes the first stocked paint that differs from the field, then any stocked paint, then
        // gold, or red when the field is gold. For example, stock {gold, blue} on a gold field
        // gives blue.
        var stock = Dyeing.Stock(Palette);
        return stock.Keys.FirstOrDefault(c => c != d.DrawColor(BannerDesign.Field))
            ?? stock.Keys.FirstOrDefault()
            ?? (d.DrawColor(BannerDesign.Field) == "gold" ? "red" : "gold");
    }

    /// <summary>Sets a pattern, giving an uncoloured layer a default tincture on the way in.</summary>
    private void SetPattern(BannerDesign t, int layer, string code)
    {
        t.Pattern[layer] = code;
        // The field is never given a default, and a colour already chosen is kept.
        if (layer != BannerDesign.Field && code != BannerDesign.None && string.IsNullOrEmpty(t.Color[layer]))
            t.Color[layer] = DefaultColor(t);
    }

    // ---- tincture picker -----------------------------------------------------

    private Widget ColorRow()
    {
        // Every paint the heap holds, plus whatever is already worn by the stand: a design built
        // with other means must not lose its own colours merely to be seen.
        if (!Target.HasLayer(Sel))
            return new SizedBox(PickW, null, W.Txt(Lang.Get("zalmeno:gui-nolayer"), T.Body(14f, Pal.Muted)));

        // Colour keys of the paints in stock.
        var stock = Dyeing.Stock(Palette);
        // Plain is offered for the field only.
        var colors = stock.Keys.ToList();
        // The worn colour goes first even when out of stock.
        var worn = Current.HasLayer(Sel) ? Current.DrawColor(Sel) : null;
        if (worn is not null && !colors.Contains(worn)) colors.Insert(0, worn);
        if (Sel == BannerDesign.Field && !colors.Contains(BannerDesign.Plain))
            colors.Add(BannerDesign.Plain);

        // Reached only when nothing is stocked, nothing is worn and the layer is not the field.
        if (colors.Count == 0)
            return new SizedBox(PickW, null, W.Txt(Lang.Get("zalmeno:gui-nopaint"),
                T.Body(14f, Pal.Muted)));

        var swatches = new List<Widget>();
        foreach (var c in colors)
        {
            var current = Target.DrawColor(Sel) == c;
            // Stocked colours show their name and count. Plain shows its own hint unless it is the
            // worn colour. Any other colour here is the worn, unstocked one.
            var tip = stock.TryGetValue(c, out var n)
                ? Lang.Get("zalmeno:gui-color-tip", BannerDesign.ColorName(c), n)
                : c == BannerDesign.Plain && c != worn
                    ? Lang.Get("zalmeno:gui-color-plain")
                    : Lang.Get("zalmeno:gui-color-current", BannerDesign.ColorName(c));

            var inner = new Surface(current ? Looks.Selected : Looks.Slot,
                W.Mid(Swatch(c, 28, 20)), 40, 32);
            swatches.Add(Click(inner, 40, 32, () =>
            {
                Sfx.Toggle();
                // The layer is read at tap time, and the colour goes through Change.
                Change(t => t.Color[Sel] = c);
            }, tip));
        }
        return new SizedBox(PickW, null, new Wrap(FlexDirection.Row, 4f, 4f, Gui.Widgets.Layout.MainAxisAlignment.Start,
            Gui.Widgets.Layout.CrossAxisAlignment.Start, Gui.Widgets.Layout.MainAxisAlignment.Start, swatches));
    }

    /// <summary>Rolls a random design from the configured patterns, in stocked paints where
    /// there are at least two.</summary>
    private void Randomize(BannerDesign d)
    {
        // Finial and charge style are not rolled here; the finial keeps its current value.
        var cfg = ZalmeNoSystem.Patterns;
        var pool = Dyeing.Stock(Palette).Keys.ToList();
        // A field must be a colour, and a single-paint set would give the same every time.
        if (pool.Count < 2) pool = ZalmeNoSystem.Colors.Colors.Keys.Where(c => c != BannerDesign.Plain).ToList();

        // The field takes a random cut and a random colour.
        d.Pattern[BannerDesign.Field] = Pick(cfg.Cuts);
        d.Color[BannerDesign.Field] = Pick(pool);
        var field = d.Color[BannerDesign.Field];

        // Picks any pool colour except the one given, falling back to the whole pool when nothing
        // else is left.
        string Other(string @not)
        {
            var rest = pool.Where(c => c != @not).ToList();
            return rest.Count > 0 ? Pick(rest) : Pick(pool);
        }

        // With chance p the layer gets a pattern other than "none" and a colour different from the
        // field; otherwise it is cleared. An empty filtered list would make Pick throw.
        void Fill(int layer, double p, List<string> list)
        {
            if (rnd.NextDouble() < p)
            {
                d.Pattern[layer] = Pick(list.Where(x => x != BannerDesign.None).ToList());
                d.Color[layer] = Other(field);
            }
            else { d.Pattern[layer] = BannerDesign.None; d.Color[layer] = null; }
        }

        Fill(BannerDesign.Division, 0.45, cfg.Divisions);
        Fill(BannerDesign.Ordinary, 0.35, cfg.Ordinaries);
        Fill(BannerDesign.Charge, 0.8, cfg.Emblems);
        Fill(BannerDesign.Mark, 0.15, cfg.Emblems);
        Fill(BannerDesign.Detail, 0.5, cfg.Details.Where(x => !Size.NoDetails.Contains(x)).ToList());

        // Weighted toward a single device.
        var arrangements = cfg.Arrangements.Where(Size.Has).ToList();
        // 55% of rolls force "one"; the rest draw from the arrangements this size supports, which
        // may also be "one".
        d.Arrangement = rnd.NextDouble() < 0.55
            ? "one"
            : Pick(arrangements);

        // Only layers whose rolled pattern takes lines can get a non-straight line, with a 40%
        // chance.
        for (var i = 0; i < BannerDesign.Layers; i++)
            d.Line[i] = BannerDesign.HasLines(i, d.Pattern[i]) && rnd.NextDouble() < 0.4
                ? Pick(cfg.Lines) : BannerDesign.Straight;

        d.Diaper = rnd.NextDouble() < 0.25 ? Pick(cfg.Diapers) : BannerDesign.None;
        d.ChargeSize = rnd.NextDouble() < 0.25 ? Pick(cfg.Sizes) : "normal";
        d.Mirror = rnd.NextDouble() < 0.2;
        d.MarkPos = Pick(cfg.MarkPositions);
        // The charge style is carried over from the working design instead of being rolled.
        d.ChargeStyle = Target.ChargeStyle;
    }

    /// <summary>Copies one design into another.</summary>
    private static void CopyInto(BannerDesign t, BannerDesign d) => t.CopyFrom(d);

    private void TakeFromHand()
    {
        var d = FromHand();
        // With nothing held, the only result is a refusal sound.
        if (d is null) { Sfx.Deny(); return; }
        Sfx.Write();
        // Copied through Change, so taking a design from hand can be undone.
        Change(t => CopyInto(t, d));
    }

    /// <summary>Saves the working design at the front of the list: at most sixty are kept,
    /// newest first, and a duplicate is refused.</summary>
    private void Save()
    {
        var saved = LoadSaved();
        // Compares each saved entry after converting it back to a design, so the check sees what
        // would actually be restored.
        if (saved.Any(s => s.ToDesign().SameAs(Target))) { Sfx.Deny(); return; }
        saved.Insert(0, SavedDesign.From(Target));
        if (saved.Count > 60) saved.RemoveRange(60, saved.Count - 60);
        StoreSaved(saved);
        Sfx.Write();
        // Jumps to the saved tab so the new entry is visible at the front.
        SavedTab = true;
        Poke.Fire();
    }

    private Widget SavedGrid()
    {
        // Reloaded on every build, so deletions and saves show at once.
        var saved = LoadSaved();
        if (saved.Count == 0)
            return new SizedBox(PickW - 16, null, W.Txt(Lang.Get("zalmeno:gui-saved-empty"), T.Body(14f, Pal.Muted)));

        var tiles = new List<Widget>();
        for (var k = 0; k < saved.Count; k++)
        {
            var idx = k;
            var d = saved[k].ToDesign();
            // Highlights the entry that matches the working design.
            var current = d.SameAs(Target);
            var inner = new Surface(current ? Looks.Selected : Looks.Slot, Fit(Bitmap(d, SizeCode), TileW - 6, TileH - 6, SizeCode), TileW, TileH);

            tiles.Add(W.ColC(2, Click(inner, TileW, TileH, () =>
            {
                Sfx.Write();
                // Loading a saved design is an undoable edit.
                Change(t => CopyInto(t, d));
            }, d.Blazon()), new Plate("×", () =>
            {
                var all = LoadSaved();
                // Deletes by index from a freshly loaded list; the bound check skips the removal
                // if the list has shrunk since the build. Deletion bypasses Change and cannot be
                // undone.
                if (idx < all.Count) { all.RemoveAt(idx); StoreSaved(all); }
                Sfx.Page();
                Poke.Fire();
            }, true, null, Lang.Get("zalmeno:gui-saved-delete"), 20, 20, 14, false, null, true)));
        }
        return new SizedBox(PickW - 16, null, new Wrap(FlexDirection.Row, 4f, 6f, Gui.Widgets.Layout.MainAxisAlignment.Start,
            Gui.Widgets.Layout.CrossAxisAlignment.Start, Gui.Widgets.Layout.MainAxisAlignment.Start, tiles));
    }
}
