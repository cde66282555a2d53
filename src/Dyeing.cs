/*
 * Turns the palette slots of a table inventory into counted dye stocks and plans a banner repaint
 * against them. Make compares the current and target designs layer by layer. It records which
 * layers get painted, how many layers of each colour they need, and which of them cannot be paid
 * for, using Palette and Stock for what is on hand. Consume then removes exactly the planned
 * layers from the slots, and CostText and StatusText turn a plan into player text. Slot 0 of the
 * inventory is always skipped, so palette indexes start at 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace SyriRex;

/// <summary>Окраска знамени: палитра, план и списание красителя слоями.</summary>
public static class Dyeing
{
    /// <summary>
    /// One palette slot read as dye: its slot index, its colour key from the colours config, how
    /// many whole layers it can pay for, and whether it is a solid item counted per piece rather
    /// than a liquid.
    /// </summary>
    public struct Paint
    {
        public int Slot;
        public string Color;
        public int Layers;
        public bool Solid;
    }

    /// <summary>
    /// Returns null for an empty slot, a missing config, a liquid container whose content is not a
    /// configured liquid source, or an item that is neither kind. Liquid layers are the content
    /// stack size divided by items per layer, rounded down: at 100 items per litre and 0.25 litres
    /// per layer that is 25 items per layer, so 60 items make 2 layers.
    /// </summary>
    public static Paint? PaintIn(ItemSlot slot, int index = 0)
    {
        ItemStack stack = slot?.Itemstack;
        if (stack == null) return null;
        ColorsConfig colors = ZalmeNoSystem.Colors;
        if (colors == null) return null;

        if (stack.Collectible is BlockLiquidContainerBase container)
        {
            ItemStack content = container.GetContent(stack);
            if (content == null || !colors.Sources.TryGetValue(content.Collectible.Code.ToString(), out string liquid)) return null;
            // Content without containable props falls back to 100 items per litre.
            int per = ItemsPerLayer(BlockLiquidContainerBase.GetContainableProps(content)?.ItemsPerLitre ?? 100f);
            return new Paint { Slot = index, Color = liquid, Layers = content.StackSize / per };
        }
        if (colors.SolidSources.TryGetValue(stack.Collectible.Code.ToString(), out string solid))
            return new Paint { Slot = index, Color = solid, Layers = stack.StackSize, Solid = true };
        return null;
    }

    /// <summary>Годится ли стак в слот палитры: любой сосуд для жидкости или твёрдый краситель из конфига.</summary>
    public static bool IsPaint(ItemStack stack)
    {
        if (stack == null) return false;
        if (stack.Collectible is BlockLiquidContainerBase) return true;
        return ZalmeNoSystem.Colors?.SolidSources.ContainsKey(stack.Collectible.Code.ToString()) ?? false;
    }

    /// <summary>
    /// Converts the configured litres per layer (0.25 with no config) into a whole item count that
    /// is never below 1, so the division in PaintIn cannot be by zero. Example: 0.25 × 10 = 2.5,
    /// which Math.Round rounds to even, giving 2.
    /// </summary>
    public static int ItemsPerLayer(float itemsPerLitre)
    {
        float litres = ZalmeNoSystem.Colors?.LitresPerLayer ?? 0.25f;
        return Math.Max(1, (int)Math.Round(litres * itemsPerLitre));
    }

    /// <summary>
    /// Starts at 1 because slot 0 holds the banner, and unusable slots are dropped. List positions
    /// therefore need not match slot indexes, which is why each Paint carries its own Slot.
    /// </summary>
    public static List<Paint> Palette(InventoryBase inv)
    {
        var list = new List<Paint>();
        for (int i = 1; i < inv.Count; i++)
        {
            Paint? p = PaintIn(inv[i], i);
            if (p != null) list.Add(p.Value);
        }
        return list;
    }

    /// <summary>
    /// Sums layers per colour across slots: two slots of one dye with 2 and 3 layers give a stock
    /// of 5.
    /// </summary>
    public static Dictionary<string, int> Stock(List<Paint> palette)
    {
        var map = new Dictionary<string, int>();
        foreach (Paint p in palette)
            map[p.Color] = (map.TryGetValue(p.Color, out int n) ? n : 0) + p.Layers;
        return map;
    }

    /// <summary>План: что перекрасить, чего не хватит и как выглядит результат.</summary>
    public class Plan
    {
        /// <summary>
        /// Sanitized copy of the target; it is what gets written to the banner.
        /// </summary>
        public BannerDesign Result;
        /// <summary>
        /// Layers needed per colour key, one per painted layer of that colour.
        /// </summary>
        public Dictionary<string, int> Need = new();
        public List<int> Painted = new();
        /// <summary>
        /// Painted layers with no colour, or whose colour stock is short.
        /// </summary>
        public List<int> Missing = new();
        public bool Changes;

        /// <summary>
        /// A plan is usable only when nothing is missing and the result actually differs from the
        /// current design.
        /// </summary>
        public bool Ok => Missing.Count == 0 && Changes;
        public int LayersToPaint => Painted.Count;
    }

    public static Plan Make(BannerDesign current, BannerDesign target, List<Paint> palette)
    {
        // Результат — очищенная копия заказа.
        var r = new Plan { Result = target.Clone() };
        BannerDesign result = r.Result;
        result.Sanitize();

        // Layer 0 is the field and layers 1 to 5 are optional. A layer the result lacks has its
        // colour cleared and costs nothing.
        for (int i = 0; i < BannerDesign.Layers; i++)
        {
            if (i != BannerDesign.Field && !result.HasLayer(i)) { result.Color[i] = null; continue; }

            // A layer counts as changed when its colour differs or it is newly added; pattern,
            // arrangement (layer 2 only) and the line group below are further reasons. Each
            // changed layer costs exactly one unit of its colour, however many reasons apply.
            bool byColor   = result.Color[i] != current.Color[i] || (i != BannerDesign.Field && !current.HasLayer(i));
            bool byPattern = i != BannerDesign.Field && result.Pattern[i] != current.Pattern[i];
            bool byArrange = i == BannerDesign.Charge && result.Arrangement != current.Arrangement;
            // Смена линии, узора поля, фигуры или метки тоже перекрашивает слой.
            bool byLine    = result.Line[i] != current.Line[i]
                          || (i == BannerDesign.Field && result.Diaper != current.Diaper)
                          || (i == BannerDesign.Charge && (result.ChargeSize != current.ChargeSize || result.Mirror != current.Mirror))
                          || ((i == BannerDesign.Charge || i == BannerDesign.Mark) && result.ChargeStyle != current.ChargeStyle)
                          || (i == BannerDesign.Mark && result.MarkPos != current.MarkPos);
            if (!(byColor || byPattern || byArrange || byLine)) continue;
            // Простой холст без смены линии не перекрашивается.
            if (i == BannerDesign.Field && !byLine && result.DrawColor(i) == BannerDesign.Plain) continue;

            r.Painted.Add(i);
            // A painted layer without a colour cannot be priced, so it is marked missing at once
            // and adds nothing to Need.
            if (string.IsNullOrEmpty(result.Color[i])) { r.Missing.Add(i); continue; }
            r.Need[result.Color[i]] = (r.Need.TryGetValue(result.Color[i], out int n) ? n : 0) + 1;
        }

        // For each colour whose stock falls short, every painted layer of that colour is marked
        // missing, even if the stock could cover some of them. Example: red needed 3, red stocked
        // 2, so all three red layers are missing.
        Dictionary<string, int> stock = Stock(palette);
        foreach (KeyValuePair<string, int> need in r.Need)
            if (!stock.TryGetValue(need.Key, out int have) || have < need.Value)
                foreach (int i in r.Painted)
                    if (result.Color[i] == need.Key && !r.Missing.Contains(i)) r.Missing.Add(i);

        // Compares whole designs. A plan with nothing to paint can still be a change, and then Ok
        // holds with an empty Need.
        r.Changes = !result.SameAs(current);
        return r;
    }

    /// <summary>Списывает с палитры нужное число слоёв каждого цвета, по слотам по порядку.</summary>
    public static void Consume(InventoryBase inv, Plan plan)
    {
        // Walks the same per-colour counts Make summed, taking from matching slots from 1 upwards
        // until each need is met. ApplyDesign calls it only after plan.Ok.
        foreach (KeyValuePair<string, int> need in plan.Need)
        {
            int left = need.Value;
            for (int i = 1; i < inv.Count && left > 0; i++)
            {
                ItemSlot slot = inv[i];
                Paint? paint = PaintIn(slot, i);
                if (paint == null || paint.Value.Color != need.Key || paint.Value.Layers <= 0) continue;

                int take = Math.Min(left, paint.Value.Layers);
                // Solid dye loses one item per layer. A liquid container loses layers times the
                // items per layer of its current content, the same rate PaintIn used to count
                // them.
                if (paint.Value.Solid) slot.TakeOut(take);
                else if (slot.Itemstack.Collectible is BlockLiquidContainerBase can)
                {
                    can.TryTakeContent(slot.Itemstack, take * ItemsPerLayer(BlockLiquidContainerBase.GetContainableProps(can.GetContent(slot.Itemstack))?.ItemsPerLitre ?? 100f));
                }
                slot.MarkDirty();
                left -= take;
            }
        }
    }

    /// <summary>Цена заказа: краситель — литрами, металл — штуками.</summary>
    public static string CostText(Plan p)
    {
        // Metals listed in the config are priced by layer count and other colours in litres: 3
        // layers at 0.25 litres read as 0.75.
        float litres = ZalmeNoSystem.Colors?.LitresPerLayer ?? 0.25f;
        List<string> metals = ZalmeNoSystem.Colors?.Metals ?? new List<string>();

        return string.Join(", ", p.Need.Select(kv => metals.Contains(kv.Key)
            ? Lang.Get("zalmeno:cost-metal", kv.Value, BannerDesign.ColorName(kv.Key))
            : Lang.Get("zalmeno:cost-dye", (kv.Value * litres).ToString("0.##"), BannerDesign.ColorName(kv.Key))));
    }

    /// <summary>
    /// Checks run in this order: no banner, then missing layers (each layer name once), then no
    /// change, then a free change, and only then the ready text with layer count and cost.
    /// </summary>
    public static string StatusText(Plan p, bool hasBanner)
    {
        if (!hasBanner) return Lang.Get("zalmeno:status-nobanner");
        if (p.Missing.Count > 0)
        {
            IEnumerable<string> names = p.Missing.Select(BannerDesign.LayerName).Distinct();
            return Lang.Get("zalmeno:status-needdye", string.Join(", ", names));
        }
        if (!p.Changes)       return Lang.Get("zalmeno:status-nochange");
        if (p.Need.Count == 0)    return Lang.Get("zalmeno:status-free");
        return Lang.Get("zalmeno:status-ready", p.LayersToPaint, CostText(p));
    }
}
