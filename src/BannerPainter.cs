/*
 * Builds a banner's pixel buffer from per-size mask images without touching the engine: the loader
 * passed to the constructor turns a path into a mask, and Rgb and IsMetal decide the tints.
 * Compose and LayerMap gather the same full-texture masks (cloth, cut, division and ordinary with
 * optional line variants, detail) and stamp charges and the mark into coverage and shade buffers
 * through Blit. Both then walk every pixel with one fixed layer priority. A mask's red channel
 * carries brightness, with 200 as neutral. Every mask read goes through one locked cache bounded
 * by total pixel count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriRex;

/// <summary>
/// Сборка текстуры щита. Ничего не зависит от движка — только от того, как данные берутся и чем красятся.
/// Загрузчик получает путь и отдаёт маску.
/// </summary>
public class BannerPainter
{
    /// <summary>
    /// Neutral brightness: a mask red value of 200 gives factor 1.0, so 100 halves a colour and 255
    /// brightens it by 1.275 before clamping.
    /// </summary>
    private const int Base = 200;
    /// <summary>
    /// Loader from path to mask pixels and size; a null result marks a missing mask and is cached
    /// like any other.
    /// </summary>
    private readonly Func<string, (int[] px, int w, int h)?> load;

    /// <summary>
    /// Default tint until the owner replaces it; it takes a colour code and must return at least
    /// three channels.
    /// </summary>
    public Func<string, int[]> Rgb = _ => new[] { 188, 173, 156 };
    public Func<string, bool> IsMetal = _ => false;
    /// <summary>
    /// Charge frames from smallest to largest; FrameFor steps along this list.
    /// </summary>
    public List<string> FrameOrder = new() { "XS", "S", "M", "L" };
    /// <summary>
    /// Read once when the painter is built; FrameFor treats null as having no extra steps.
    /// </summary>
    public Dictionary<string, string[]> FrameSteps = ZalmeNoSystem.Formats?.FrameSteps;

    public BannerPainter(Func<string, (int[] px, int w, int h)?> load)
    {
        this.load = load;
    }

    /// <summary>Сколько пикселей масок может лежать в памяти одновременно; больше — вытесняется что давно не читали.</summary>
    public const long MaxCachePixels = 6_000_000L;
    /// <summary>
    /// Keyed by full mask path; lookups and eviction both happen under a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<string, Entry> cache = new();
    /// <summary>
    /// Sum of the pixel counts of cached masks; failed loads add nothing.
    /// </summary>
    private long cachePixels;
    /// <summary>
    /// Increasing counter used as the last-read time; a higher value means more recent.
    /// </summary>
    private long stamp;

    /// <summary>Масок в памяти.</summary>
    public int CachedMasks { get { lock (cache) return cache.Count; } }
    /// <summary>Суммарный размер в пикселях.</summary>
    public long CachedPixels { get { lock (cache) return cachePixels; } }

    /// <summary>
    /// Returns the cached mask or loads it, all under the lock, so a slow load makes every other
    /// caller wait. When the total passes 6,000,000 pixels, entries go oldest first until it is at
    /// most 4,500,000; e.g. 5,990,000 plus a new 40,000-pixel mask gives 6,030,000 and starts
    /// eviction.
    /// </summary>
    private (int[] px, int w, int h)? Mask(string path)
    {
        lock (cache)
        {
            // A hit refreshes its stamp, which moves it to the back of the eviction order.
            if (cache.TryGetValue(path, out var hit)) { hit.Used = ++stamp;  return hit.Mask; }
            var e = new Entry {
                Mask = load(path)   // неудачное чтение тоже кэшируется
            };
            e.Used = ++stamp;
            cache[path] = hit = e;
            cachePixels += hit.Mask?.px.Length ?? 0;
            if (cachePixels > MaxCachePixels)
            {
                // ToList takes a snapshot so entries can be removed while iterating, oldest stamp
                // first.
                foreach (var kv in cache.OrderBy(kv => kv.Value.Used).ToList())
                {
                    if (cachePixels <= MaxCachePixels * 3 / 4) break;
                    // The new entry has the highest stamp and so comes last; stopping here keeps
                    // it even if the total is still above the target.
                    if (kv.Value == hit) break;            // только что прочитанное не выселяется
                    cachePixels -= kv.Value.Mask?.px.Length ?? 0;
                    cache.Remove(kv.Key);
                }
            }
            return hit.Mask;
        }
    }

    /// <summary>
    /// Full-texture mask for a layer; null when it is missing or its size differs from W×H, and
    /// callers then skip the layer.
    /// </summary>
    private int[] Canvas(string path, int w, int h)
    {
        var m = Mask(path);
        return m == null || m.Value.w != w || m.Value.h != h ? null : m.Value.px;
    }

    /// <summary>
    /// Блик металла: шум по xy без времени, множитель от 0,93 до 1,07.
    /// </summary>
    public static float Sheen(int x, int y)
    {
        // Halving x and y gives the same value to each 2×2 block, and the hash is masked to
        // 0..255; n = 0 yields 0.93 and n = 255 yields 1.07.
        uint n = (uint)(((x >> 1) * 73856093 ^ (y >> 1) * 19349663) & 255);
        return 0.93f + 0.14f * n / 255f;
    }

    /// <summary>
    /// Each pixel on the cloth and inside the cut gets the field colour scaled by cloth red/200.
    /// Each later layer's Paint overwrites r, g, b instead of blending, so the last present layer
    /// wins: division, ordinary, charge, mark, then detail. Pixels no layer reaches stay 0, which
    /// is fully transparent.
    /// </summary>
    public int[] Compose(BannerDesign d, string sizeCode, SizeDef s)
    {
        int W = s.TexW, H = s.TexH;
        string root = sizeCode + "/";
        var pixels = new int[W * H];
        var cloth = Canvas(root + "cloth", W, H);
        // A cut set in the size definition overrides the code in pattern slot 0.
        var cut = Canvas(root + "cut/" + (s.Cut ?? d.Pattern[BannerDesign.Field]), W, H);
        var div = d.HasLayer(BannerDesign.Division) ? Lined(root + "division/", d, BannerDesign.Division, W, H) : null;
        var ord = d.HasLayer(BannerDesign.Ordinary) ? Lined(root + "ordinary/", d, BannerDesign.Ordinary, W, H) : null;
        var dia = d.Diaper != BannerDesign.None ? Canvas(root + "diaper/" + d.Diaper, W, H) : null;
        // The detail mask is chosen per cut: its name joins the detail code and the cut code with
        // a hyphen.
        var det = d.HasLayer(BannerDesign.Detail) ? Canvas(root + "detail/" + d.Pattern[BannerDesign.Detail] + "-" + (s.Cut ?? d.Pattern[BannerDesign.Field]), W, H) : null;

        // Charges and the mark are not full-texture masks; they are stamped at positions into
        // coverage (nonzero) and shade (mask red) buffers.
        int[] charge = null, chargeShade = null, mark = null, markShade = null;
        if (d.HasLayer(BannerDesign.Charge))
        {
            charge = new int[W * H];
            chargeShade = new int[W * H];
            foreach (var slot in s.SlotsFor(d.Arrangement))
            {
                // The frame may step up only if it fits the texture width and s.ClothH * 4 in
                // height.
                string frame = FrameFor(slot.Frame, d.ChargeSize, W, s.ClothH * 4);
                var ox = 0; var oy = 0;
                if (frame != slot.Frame)   // другая рамка центрируется в месте прежней
                {
                    var old = Mask(d.ChargeDir + "/" + slot.Frame + "/" + d.Pattern[BannerDesign.Charge]);
                    var cur = Mask(d.ChargeDir + "/" + frame + "/" + d.Pattern[BannerDesign.Charge]);
                    // The offsets centre the replacement frame on the old one; e.g. old 48×56 and
                    // new 96×112 give ox −24 and oy −28, and FloorHalf turns −3 into −2 rather
                    // than −1.
                    if (old != null && cur != null) { ox = FloorHalf(old.Value.w - cur.Value.w); oy = FloorHalf(old.Value.h - cur.Value.h); }
                }
                // Slots are stamped in order and later ones overwrite overlaps; Mirror flips every
                // charge horizontally.
                Blit(charge, chargeShade, W, H, d.ChargeDir + "/" + frame + "/" + d.Pattern[BannerDesign.Charge], slot.X + ox, slot.Y + oy, d.Mirror);
            }
        }
        if (d.HasLayer(BannerDesign.Mark))
        {
            mark = new int[W * H];
            markShade = new int[W * H];
            var spot = s.MarkAt(d.MarkPos);
            // The mark is never mirrored.
            Blit(mark, markShade, W, H, d.ChargeDir + "/" + spot.Frame + "/" + d.Pattern[BannerDesign.Mark], spot.X, spot.Y);
        }

        // Six tincture slots indexed by layer number as the pixel loop uses them: 0 field, 1
        // division, 2 charge, 3 detail, 4 ordinary, 5 mark.
        var rgb = new int[BannerDesign.Layers][];
        var metal = new bool[BannerDesign.Layers];
        for (int i = 0; i < BannerDesign.Layers; i++)
        {
            rgb[i] = Rgb(d.DrawColor(i));
            metal[i] = IsMetal(d.DrawColor(i));
        }
        for (int p = 0; p < pixels.Length; p++)
        {
            int x = p % W, y = p / W;
            // Without a cloth mask every pixel counts as cloth at neutral brightness.
            int ground = cloth != null ? R(cloth[p]) : Base;
            bool covered = cloth == null || A(cloth[p]);
            float r = 0, g = 0, b = 0;
            bool any = false;
            if (covered && (cut == null || A(cut[p])))
            {
                // k carries cloth brightness into every layer on this pixel and each layer's red
                // multiplies it; cloth 180 and division 220 give 0.9 × 1.1 = 0.99.
                float k = ground / 200f;
                Paint(rgb[BannerDesign.Field], metal[BannerDesign.Field], k, x, y, ref r, ref g, ref b);
                if (dia != null && A(dia[p]))   // рисунок затемняет саму обивку
                {
                    // Diaper red/200 scales only the field colour, and since later Paint calls
                    // overwrite r, g, b it shows only where no higher layer covers.
                    float t = R(dia[p]) / 200f;
                    r *= t; g *= t; b *= t;
                }
                if (div != null && A(div[p]))
                    Paint(rgb[BannerDesign.Division], metal[BannerDesign.Division], k * R(div[p]) / 200f, x, y, ref r, ref g, ref b);
                if (ord != null && A(ord[p]))
                    Paint(rgb[BannerDesign.Ordinary], metal[BannerDesign.Ordinary], k * R(ord[p]) / 200f, x, y, ref r, ref g, ref b);
                if (charge != null && charge[p] != 0)
                    Paint(rgb[BannerDesign.Charge], metal[BannerDesign.Charge], k * chargeShade[p] / 200f, x, y, ref r, ref g, ref b);
                if (mark != null && mark[p] != 0)
                    Paint(rgb[BannerDesign.Mark], metal[BannerDesign.Mark], k * markShade[p] / 200f, x, y, ref r, ref g, ref b);
                any = true;
            }
            // детали кладутся поверх всего
            if (det != null && A(det[p]))
            {
                // Detail also paints off the cloth or outside the cut, and there it uses neutral
                // brightness because the cloth value does not apply.
                float k = (any ? ground : Base) / 200f * (R(det[p]) / 200f);
                Paint(rgb[BannerDesign.Detail], metal[BannerDesign.Detail], k, x, y, ref r, ref g, ref b);
                any = true;
            }
            // Channels are clamped to 0..255 under full alpha.
            pixels[p] = any ? unchecked((int)0xff000000) | Clamp(r) << 16 | Clamp(g) << 8 | Clamp(b) : 0;
        }
        return pixels;
    }

    /// <summary>
    /// Какой слой владеет каждым пикселем и с какой тенью; строится из масок, а не из готовых пикселей.
    /// </summary>
    public BannerLayerMap LayerMap(BannerDesign d, string sizeCode, SizeDef s, int layers = BannerLayerMap.AllLayers)
    {
        // Bit n of layers enables layer n, and the default AllLayers enables all six; cloth and cut
        // always apply, and the diaper has no layer number and is not recorded.
        bool On(int layer) => (layers >> layer & 1) != 0 && d.HasLayer(layer);
        int W = s.TexW, H = s.TexH;
        string root = sizeCode + "/";
        var cloth = Canvas(root + "cloth", W, H);
        var cut = Canvas(root + "cut/" + (s.Cut ?? d.Pattern[BannerDesign.Field]), W, H);
        var div = On(BannerDesign.Division) ? Lined(root + "division/", d, BannerDesign.Division, W, H) : null;
        var ord = On(BannerDesign.Ordinary) ? Lined(root + "ordinary/", d, BannerDesign.Ordinary, W, H) : null;
        var det = On(BannerDesign.Detail) ? Canvas(root + "detail/" + d.Pattern[BannerDesign.Detail] + "-" + (s.Cut ?? d.Pattern[BannerDesign.Field]), W, H) : null;

        int[] charge = null, chargeShade = null, mark = null, markShade = null;
        if (On(BannerDesign.Charge))
        {
            charge = new int[W * H]; chargeShade = new int[W * H];
            foreach (var slot in s.SlotsFor(d.Arrangement))
            {
                string frame = FrameFor(slot.Frame, d.ChargeSize, W, s.ClothH * 4);
                var ox = 0; var oy = 0;
                if (frame != slot.Frame)
                {
                    var old = Mask(d.ChargeDir + "/" + slot.Frame + "/" + d.Pattern[BannerDesign.Charge]);
                    var cur = Mask(d.ChargeDir + "/" + frame + "/" + d.Pattern[BannerDesign.Charge]);
                    if (old != null && cur != null) { ox = FloorHalf(old.Value.w - cur.Value.w); oy = FloorHalf(old.Value.h - cur.Value.h); }
                }
                Blit(charge, chargeShade, W, H, d.ChargeDir + "/" + frame + "/" + d.Pattern[BannerDesign.Charge], slot.X + ox, slot.Y + oy, d.Mirror);
            }
        }
        if (On(BannerDesign.Mark))
        {
            mark = new int[W * H]; markShade = new int[W * H];
            var spot = s.MarkAt(d.MarkPos);
            Blit(mark, markShade, W, H, d.ChargeDir + "/" + spot.Frame + "/" + d.Pattern[BannerDesign.Mark], spot.X, spot.Y);
        }

        var map = new BannerLayerMap { W = W, H = H, Layer = new sbyte[W * H], Shade = new byte[W * H] };
        for (int p = 0; p < W * H; p++)
        {
            bool covered = cloth == null || A(cloth[p]);
            // −1 marks pixels outside the cloth or cut that no detail covers.
            int l = BannerLayerMap.Outside;
            // The field keeps the neutral 200 rather than the cloth red; only division, ordinary,
            // charge, mark and detail record their own shade.
            int shade = Base;
            if (covered && (cut == null || A(cut[p])))
            {
                l = BannerDesign.Field;
                // Same priority as Compose: later checks overwrite, so mark beats charge, charge
                // beats ordinary, ordinary beats division.
                if (div != null && A(div[p])) { l = BannerDesign.Division; shade = R(div[p]); }
                if (ord != null && A(ord[p])) { l = BannerDesign.Ordinary; shade = R(ord[p]); }
                if (charge != null && charge[p] != 0) { l = BannerDesign.Charge; shade = chargeShade[p]; }
                if (mark != null && mark[p] != 0) { l = BannerDesign.Mark; shade = markShade[p]; }
            }
            if (det != null && A(det[p])) { l = BannerDesign.Detail; shade = R(det[p]); }   // детали поверх всего
            map.Layer[p] = (sbyte)l;
            // Shade is clamped to byte range before storing.
            map.Shade[p] = (byte)Math.Clamp(shade, 0, 255);
        }
        return map;
    }

    /// <summary>
    /// Один слой: цвет, умноженный на яркость маски; металл — ещё и на блик.
    /// </summary>
    private static void Paint(int[] c, bool metal, float k, int x, int y, ref float r, ref float g, ref float b)
    {
        // Sheen uses the coordinates it is given, so on the full texture the shimmer lines up
        // across every metal layer.
        if (metal) k *= Sheen(x, y);
        // Overwrites the running colour rather than adding to it.
        r = c[0] * k; g = c[1] * k; b = c[2] * k;
    }

    private static int FloorHalf(int v) => (int)Math.Floor(v / 2.0);

    /// <summary>
    /// Prefers the pattern-line variant when the line is not "straight", falling back to the plain
    /// pattern when that variant is missing or the wrong size.
    /// </summary>
    private int[] Lined(string dir, BannerDesign d, int layer, int W, int H)
    {
        string pattern = d.Pattern[layer];
        if (d.Line[layer] != BannerDesign.Straight)
        {
            var lined = Canvas(dir + pattern + "-" + d.Line[layer], W, H);
            if (lined != null) return lined;
        }
        return Canvas(dir + pattern, W, H);
    }

    /// <summary>
    /// Рамка фигуры на шаг меньше или больше базовой; больший шаг берётся, только если помещается в текстуру.
    /// </summary>
    public string FrameFor(string baseFrame, string size, int texW, int clothH = int.MaxValue)
    {
        // For frames in FrameOrder, "small" steps one down, "large" one up and anything else
        // stays, clamped to the ends; "S" small gives "XS", "L" large stays "L".
        int i = FrameOrder.IndexOf(baseFrame);
        if (i < 0)
        {
            // A frame outside FrameOrder needs a FrameSteps entry with at least a smaller and a
            // larger step, or it is kept.
            var steps = FrameSteps != null && FrameSteps.TryGetValue(baseFrame, out var s) && s.Length >= 2 ? s : null;
            if (steps == null || size is not ("small" or "large")) return baseFrame;
            var forward = size == "small" ? steps[0] : steps[1];
            if (ZalmeNoSystem.Formats?.Frames is { } frames && frames.TryGetValue(forward, out var bounds))
            {
                var (fw, fh) = (bounds[0], bounds[1]);
                // Here the smaller step is also checked against the texture and cloth bounds; a
                // step with no catalog bounds is taken unchecked.
                if (fw > texW || fh > clothH) return baseFrame;
            }
            return forward;
        }
        int j = Math.Clamp(i + (size == "small" ? -1 : size == "large" ? 1 : 0), 0, FrameOrder.Count - 1);
        var f = FrameOrder[j];
        // Only a step up is checked; a step down or no change is returned as is.
        if (j > i)
        {
            // Catalog bounds come first, else built-in sizes per frame; "M" large becomes "L",
            // whose built-in width 96 exceeds a 64-wide texture, so "M" is kept.
            int w = ZalmeNoSystem.Formats?.Frames is { } r && r.TryGetValue(f, out var b) ? b[0] : f == "L" ? 96 : f == "M" ? 48 : f == "S" ? 24 : 16;
            int h = ZalmeNoSystem.Formats?.Frames is { } r2 && r2.TryGetValue(f, out var b2) ? b2[1] : f == "L" ? 112 : f == "M" ? 56 : f == "S" ? 28 : 19;
            if (w > texW || h > clothH) return baseFrame;
        }
        return f;
    }

    /// <summary>
    /// Отдельно окрашенная фигура из первой найденной рамки.
    /// </summary>
    public (int[] px, int w, int h)? Figure(string chargeDir, string code, string color,
        bool mirror, params string[] frames)
    {
        // Frames are tried in the given order and the first one that loads is used.
        foreach (var frame in frames)
        {
            var m = Mask(chargeDir + "/" + frame + "/" + code);
            if (m == null) continue;
            var (px, w, h) = m.Value;
            var tint = Rgb(color);
            var metal = IsMetal(color);
            var shown = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Mirroring reads the source right to left while writing left to right.
                    int c = px[y * w + (mirror ? w - 1 - x : x)];
                    if (A(c))
                    {
                        float r = 0, g = 0, b = 0;
                        // Brightness comes only from mask red/200, with no cloth factor;
                        // transparent mask pixels stay 0.
                        Paint(tint, metal, R(c) / 200f, x, y, ref r, ref g, ref b);
                        shown[y * w + x] = unchecked((int)0xff000000) | Clamp(r) << 16 | Clamp(g) << 8 | Clamp(b);
                    }
                }
            return (shown, w, h);
        }
        // Null when no frame has a mask.
        return null;
    }

    /// <summary>
    /// Stamps a mask into the cover and shade buffers at (x0, y0), clipped to W×H; only opaque mask
    /// pixels write, overwriting earlier stamps.
    /// </summary>
    private void Blit(int[] cover, int[] shade, int W, int H, string path, int x0, int y0, bool mirror = false)
    {
        var m = Mask(path);
        if (m == null) return;
        var (px, mw, mh) = m.Value;
        for (int y = 0; y < mh; y++)
        {
            int dy = y0 + y;
            if (dy < 0 || dy >= H) continue;
            for (int x = 0; x < mw; x++)
            {
                int dx = x0 + x;
                if (dx < 0 || dx >= W) continue;
                int c = px[y * mw + (mirror ? mw - 1 - x : x)];
                if (A(c)) { cover[dy * W + dx] = 1; shade[dy * W + dx] = R(c); }
            }
        }
    }
    private static int Clamp(float v) => v < 0 ? 0 : v > 255 ? 255 : (int)v;
    /// <summary>
    /// Alpha above 127 counts as covered.
    /// </summary>
    private static bool A(int p) => (p >> 24 & 255) > 127;
    /// <summary>
    /// Only the red channel is read, as brightness.
    /// </summary>
    private static int R(int p) => p >> 16 & 255;

    /// <summary>
    /// Cache record: the mask, null for a failed load, and its last-read stamp.
    /// </summary>
    private sealed class Entry
    {
        public (int[] px, int w, int h)? Mask;
        public long Used;
    }
}
