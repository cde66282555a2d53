/*
 * Ties the painter to the client: masks load as PNG assets, tints and metals come from the colour
 * catalog, and finished banners and trims go into the block texture atlas under keys built from
 * the size code and the design's texture key. Acquire and Release count users per key. The last
 * Release records an idle time, and FreeIdle, on the main thread, frees the atlas space once a key
 * has been idle 60 s, unless an off-thread request pinned it. Each new atlas insert queues at most
 * one pending mip-map regeneration per atlas. BannerTextureSource routes a banner block's "banner"
 * and "trim" codes to these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace SyriRex;

/// <summary>
/// Игровая сторона: сборка текстуры щита в атласе блоков, учёт ссылок и освобождение неиспользуемых мест.
/// </summary>
public class BannerComposer
{
    private readonly ICoreClientAPI capi;
    public readonly BannerPainter Painter;

    private readonly object refLock = new();
    /// <summary>
    /// Live user count per key; a key is removed once its count reaches zero.
    /// </summary>
    private readonly Dictionary<string, int> refs = new();
    /// <summary>
    /// When each key lost its last user, in Environment.TickCount64 milliseconds; only keys listed
    /// here can ever be freed.
    /// </summary>
    private readonly Dictionary<string, long> idleSince = new();
    /// <summary>
    /// Keys whose atlas space is never freed, filled by BannerTexPos calls off the main thread.
    /// </summary>
    private readonly HashSet<string> pinned = new();
    /// <summary>
    /// Static and so shared by every composer; holds the atlas and atlas-number pairs that already
    /// have a regeneration queued.
    /// </summary>
    private static readonly HashSet<(ITextureAtlasAPI, int)> mipsPending = new();

    public BannerComposer(ICoreClientAPI capi)
    {
        this.capi = capi;
        // The painter uses this composer's asset loader and the catalog colours and metals.
        Painter = new BannerPainter(Load) {
            Rgb = Rgb,
            IsMetal = c => ZalmeNoSystem.Colors?.Metals?.Contains(c) ?? false
        };
        // The catalog frame order replaces the default only when it is non-empty.
        if (ZalmeNoSystem.Formats?.FrameOrder?.Count > 0) Painter.FrameOrder = ZalmeNoSystem.Formats.FrameOrder;
    }

    private (int[] px, int w, int h)? Load(string path)
    {
        // A missing asset logs a warning and returns null; the painter caches that null, so the
        // asset lookup and warning are not repeated while the entry stays cached.
        var asset = capi.Assets.TryGet(MaskLocation(path), true);
        if (asset == null) { capi.Logger.Warning("[zalmeno] нет маски {0}", path); return null; }
        var bmp = asset.ToBitmap(capi);
        try { return (bmp.Pixels, bmp.Width, bmp.Height); }
        finally { bmp.Dispose(); }
    }

    /// <summary>
    /// Путь PNG маски в ресурсах; приводится к нижнему регистру.
    /// </summary>
    public static AssetLocation MaskLocation(string path) =>
        new("zalmeno", $"textures/banner/{path}.png".ToLowerInvariant());

    /// <summary>Цвет из каталога; без каталога или цвета — цвет небелёного полотна.</summary>
    public static int[] Rgb(string color) =>
        ZalmeNoSystem.Colors?.Colors is { } colors && color != null && colors.TryGetValue(color, out var c) && c.Length >= 3
            ? c : new[] { 188, 173, 156 };

    /// <summary>Формат по коду размера; без каталога форматов — прежний формат.</summary>
    public static SizeDef Size(string sizeCode) => ZalmeNoSystem.Formats?.Size(sizeCode) ?? SizeDef.Legacy;

    /// <summary>Пиксельный буфер щита, не текстура.</summary>
    public int[] Compose(BannerDesign d, string sizeCode) => Painter.Compose(d, sizeCode, Size(sizeCode));
    public BannerLayerMap LayerMap(BannerDesign d, string sizeCode, int layers = BannerLayerMap.AllLayers)
        => Painter.LayerMap(d, sizeCode, Size(sizeCode), layers);

    /// <summary>
    /// Позиция щита в атласе; собирается при первом запросе под ключом.
    /// </summary>
    public TextureAtlasPosition BannerTexPos(BannerDesign d, string sizeCode)
    {
        var s = Size(sizeCode);
        string key = RefKey(d, sizeCode);
        lock (refLock)
        {
            // запрос не из главного потока закрепляет место навсегда
            if (Environment.CurrentManagedThreadId != RuntimeEnv.MainThreadId) pinned.Add(key);
            // A released key that is requested again gets its idle timer restarted, which
            // postpones freeing without giving it a reference.
            if (idleSince.ContainsKey(key)) idleSince[key] = Environment.TickCount64;
        }
        var location = ComposedLoc(key);
        bool fresh = false;
        // The factory runs only when the location is not yet in the atlas, so fresh tells whether
        // this call inserted it.
        capi.BlockTextureAtlas.GetOrInsertTexture(location, out _, out var pos, () =>
        {
            fresh = true;
            return new BakedBitmap {
                Width = s.TexW, Height = s.TexH,
                TexturePixels = SnapAlpha(Compose(d, sizeCode))
            };
        });
        // Mip levels are regenerated only after a new insert.
        if (fresh) QueueMips(capi, capi.BlockTextureAtlas, pos);
        // Falls back to the atlas's unknown-texture position when no position came back.
        return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
    }

    /// <summary>Ключ щита в атласе: код размера и ключ текстуры рисунка.</summary>
    public static string RefKey(BannerDesign d, string sizeCode) => sizeCode + "/" + d.TexKey;
    private static AssetLocation ComposedLoc(string key) => new("zalmeno", "banner-composed/" + key);

    /// <summary>
    /// Учёт ссылок щита в атласе под ключом. Освобождение места — в FreeIdle, в главном потоке.
    /// </summary>
    public string Acquire(BannerDesign d, string sizeCode)
    {
        if (d == null) return null;
        string k = RefKey(d, sizeCode);
        lock (refLock)
        {
            // A new key starts at 1; removing its idle timestamp cancels a pending free.
            refs[k] = (refs.TryGetValue(k, out var c) ? c : 0) + 1;
            idleSince.Remove(k);
        }
        return k;
    }

    public void Release(string key)
    {
        if (key == null) return;
        lock (refLock)
        {
            // Releasing an unknown or already released key does nothing, so the count cannot go
            // negative.
            if (!refs.TryGetValue(key, out var c)) return;
            if (c > 1) { refs[key] = c - 1; return; }
            refs.Remove(key);
            // The idle timer starts at the last release; released at 10,000 ms, the key is freed
            // by the first FreeIdle at or after 70,000 ms.
            idleSince[key] = Environment.TickCount64;
        }
    }

    /// <summary>Через сколько миллисекунд без ссылок место в атласе освобождается.</summary>
    public const long FreeAfterMs = 60_000L;

    /// <summary>
    /// Освобождает места в атласе, простоявшие без ссылок дольше FreeAfterMs; только в главном потоке.
    /// Возвращает число освобождённых мест.
    /// </summary>
    public int FreeIdle()
    {
        if (Environment.CurrentManagedThreadId != RuntimeEnv.MainThreadId) return 0;   // не главный поток — ждём следующего вызова
        long now = Environment.TickCount64;
        List<string> freed;
        lock (refLock)
        {
            freed = idleSince.Where(kv => now - kv.Value >= FreeAfterMs).Select(kv => kv.Key).ToList();
            // Due keys leave idleSince even when pinned, so a pinned key is not checked again
            // until released again.
            foreach (var k in freed) idleSince.Remove(k);
            // Keys acquired again or pinned stay in the atlas.
            freed.RemoveAll(k => refs.ContainsKey(k) || pinned.Contains(k));
            // Freeing runs inside the lock, so no key is acquired or pinned between the check and
            // the free; a failure is logged and still counted.
            foreach (var k in freed)
            {
                try { capi.BlockTextureAtlas.FreeTextureSpace(new AssetLocationAndSource(ComposedLoc(k))); }
                catch (Exception e) { capi.Logger.Warning("[zalmeno] освобождение места в атласе {0}: {1}", k, e.Message); }
            }
        }
        return freed.Count;
    }

    /// <summary>Число ключей со ссылками и ключей без ссылок.</summary>
    public (int refs, int cold) RefStats()
    {
        // cold counts released keys waiting to be freed, including those not yet due.
        lock (refLock) return (refs.Count, idleSince.Count);
    }

    /// <summary>
    /// Окантовка цвета как текстура атласа: льняное полотно, перекрашенное в цвет; металл — с бликом.
    /// </summary>
    public TextureAtlasPosition TrimTexPos(string color)
    {
        // A null colour uses the key "plain", and Rgb falls back to the default cloth colour if
        // the catalog lacks it.
        color ??= "plain";
        var loc = new AssetLocation("zalmeno", "banner-trim/" + color);
        bool fresh = false;
        capi.BlockTextureAtlas.GetOrInsertTexture(loc, out _, out var pos, () =>
        {
            fresh = true;
            var asset = capi.Assets.TryGet(new AssetLocation("game", "textures/block/cloth/linen/plain.png"), true);
            // With no linen asset the factory builds no trim texture.
            if (asset == null) return null;
            var bmp = asset.ToBitmap(capi);
            int[] px = bmp.Pixels; int tw = bmp.Width, th = bmp.Height;
            bmp.Dispose();
            var rgb = Rgb(color);
            var metal = ZalmeNoSystem.Colors?.Metals?.Contains(color) ?? false;
            for (int i = 0; i < px.Length; i++)
            {
                int c = px[i];
                float k = metal ? BannerPainter.Sheen(i % tw, i / tw) : 1f;
                // Each channel is divided by the default cloth colour 188, 173, 156, so a linen
                // pixel of exactly that colour becomes exactly the target; linen red 94 with
                // target red 200 gives 100. Metals also multiply by the sheen.
                float r = ((c >> 16 & 255) / 188f) * k, g = ((c >> 8 & 255) / 173f) * k, b = ((c & 255) / 156f) * k;
                // The linen's own alpha is kept.
                px[i] = c & unchecked((int)0xff000000) | Clamp(rgb[0] * r) << 16 | Clamp(rgb[1] * g) << 8 | Clamp(rgb[2] * b);
            }
            return new BakedBitmap { Width = tw, Height = th, TexturePixels = px };
        });
        if (fresh) QueueMips(capi, capi.BlockTextureAtlas, pos);
        return pos ?? capi.BlockTextureAtlas.UnknownTexturePosition;
    }

    private static int Clamp(float v) => v < 0 ? 0 : v > 255 ? 255 : (int)v;

    /// <summary>
    /// Ставит пересчёт мип-уровней атласа в очередь главного потока; один раз на атлас, пока задача не выполнена.
    /// </summary>
    public static void QueueMips(ICoreClientAPI capi, ITextureAtlasAPI atlas, TextureAtlasPosition pos)
    {
        if (capi == null || atlas == null || pos == null) return;
        int no = pos.atlasNumber;
        lock (mipsPending)
        {
            // Add returns false when a task for this atlas number is already waiting, so at most
            // one is queued.
            if (!mipsPending.Add((atlas, no))) return;
        }
        capi.Event.EnqueueMainThreadTask(() =>
        {
            // Removed before regenerating, so an insert during regeneration queues another pass.
            lock (mipsPending) { mipsPending.Remove((atlas, no)); }
            try { atlas.RegenMipMaps(no); }
            catch (Exception e) { capi.Logger.Warning("[zalmeno] мип-уровни атласа {0}: {1}", no, e.Message); }
        }, "zalmeno-mips");
    }

    /// <summary>Почти прозрачные пиксели обнуляются целиком, чтобы по краю не было тёмной каймы.</summary>
    public static int[] SnapAlpha(int[] px)
    {
        if (px == null) return px;
        for (int i = 0; i < px.Length; i++)
            if ((px[i] >> 24 & 255) < 13) px[i] = 0;
        return px;
    }
}

/// <summary>
/// Источник текстур блока щита: «banner» и «trim» собираются по рисунку, остальное — от блока.
/// </summary>
public class BannerTextureSource : ITexPositionSource
{
    private readonly ICoreClientAPI capi;
    private readonly ITexPositionSource blockSource;
    private readonly BannerDesign design;
    private readonly string sizeCode;

    public BannerTextureSource(ICoreClientAPI capi, BlockBanner block, BannerDesign design)
    {
        this.capi = capi;
        this.design = design;
        sizeCode = block.SizeCode;
        // Supplies every texture code other than "banner" and "trim".
        blockSource = capi.Tesselator.GetTextureSource(block, 0);
    }

    public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

    public TextureAtlasPosition this[string textureCode] {
        get {
            var composer = ZalmeNoSystem.Composer;
            // Without a composer every code, including "banner" and "trim", comes from the block.
            if (composer != null)
            {
                if (textureCode == "banner") return composer.BannerTexPos(design, sizeCode);
                // The trim follows the detail colour when the detail layer is present, otherwise
                // null, which becomes "plain".
                if (textureCode == "trim") return composer.TrimTexPos(design.HasLayer(BannerDesign.Detail) ? design.DrawColor(BannerDesign.Detail) : null);
            }
            return blockSource[textureCode];   // остальные текстуры — от блока
        }
    }
}
