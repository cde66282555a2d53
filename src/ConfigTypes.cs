/*
 * Plain data classes for the pattern lists, colour table and mounting formats. Their lookups fall
 * back to defaults instead of failing. PatternsConfig maps a layer index to its allowed pattern
 * list. FormatsConfig resolves size codes through the m size to a built-in Legacy size. SizeDef
 * places emblems and marks, and FormatDef derives selection and collision boxes relative to the
 * controller block.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace SyriRex
{
    public class PatternsConfig
    {
        public List<string> Cuts = new List<string>();
        public List<string> Divisions = new List<string>();
        public List<string> Ordinaries = new List<string>();
        public List<string> Emblems = new List<string>();
        public List<string> Details = new List<string>();
        public List<string> Arrangements = new List<string>();
        public List<string> Finials = new List<string>();
        public List<string> Lines = new List<string>();
        public List<string> LineDivisions = new List<string>();
        public List<string> LineOrdinaries = new List<string>();
        public List<string> Diapers = new List<string>();
        public List<string> MarkPositions = new List<string>();
        public List<string> Sizes = new List<string>();
        public List<string> ChargeStyles = new List<string>();

        // Emblem patterns grouped by category.
        public Dictionary<string, List<string>> EmblemGroups = new Dictionary<string, List<string>>();

        /// <summary>
        /// Indices match the BannerDesign layer constants. The config's own list is returned, not a
        /// copy, so editing it changes the config.
        /// </summary>
        public List<string> Layer(int i)
        {
            switch (i)
            {
                case BannerDesign.Field:
                    return Cuts;

                case BannerDesign.Division:
                    return Divisions;

                case BannerDesign.Ordinary:
                    return Ordinaries;

                case BannerDesign.Detail:
                    return Details;

                default:
                    // Any other index also gets Emblems.
                    return Emblems;   // 2 = charge, 5 = mark
            }
        }
    }

    /// <summary>Heraldic colours: RGB per code, the metals, and their dye sources.</summary>
    public class ColorsConfig
    {
        public float LitresPerLayer = 0.25f;
        public Dictionary<string, int[]> Colors = new Dictionary<string, int[]>();
        public List<string> Metals = new List<string>();
        public Dictionary<string, string> Sources = new Dictionary<string, string>(); // fibre dyes: color -> dye code
        public Dictionary<string, string> SolidSources = new Dictionary<string, string>(); // pigments: color -> solid code
    }

    public class FormatsConfig
    {
        public Dictionary<string, int[]> Frames = new Dictionary<string, int[]>();
        public List<string> FrameOrder = new List<string>();
        public Dictionary<string, string[]> FrameSteps = new Dictionary<string, string[]>(); // e.g. M -> [D, E, F], drawn in order

        public Dictionary<string, SizeDef> Sizes = new Dictionary<string, SizeDef>();
        public Dictionary<string, FormatDef> Formats = new Dictionary<string, FormatDef>();

        /// <summary>
        /// An unknown or null code falls back to the m size if one is configured, else to the
        /// shared Legacy instance.
        /// </summary>
        public SizeDef Size(string code)
            => code != null && Sizes.TryGetValue(code, out var s) ? s : (Sizes.TryGetValue("m", out var m) ? m : SizeDef.Legacy);
        /// <summary>
        /// Unlike Size, an unknown code gives null, so callers must handle it.
        /// </summary>
        public FormatDef Format(string code) => code != null && Formats.TryGetValue(code, out var f) ? f : null;
    }

    /// <summary>A banner size: its atlas, mounted geometry, and where each arrangement may go.</summary>
    public class SizeDef
    {
        /// <summary>
        /// One shared instance carrying the field defaults below; changing it affects every lookup
        /// that falls back to it.
        /// </summary>
        public static readonly SizeDef Legacy = new SizeDef();

        public int TexW = 64, TexH = 136;
        public int ClothW = 16, ClothH = 32;          // mounted cloth in source px
        public Dictionary<string, List<SlotDef>> Slots = new Dictionary<string, List<SlotDef>>(); // arrangement -> placement for each emblem
        public string Cut;
        public SlotDef Mark = new SlotDef { Frame = "S", X = 2, Y = 6 }; // canton
        public Dictionary<string, SlotDef> Marks = new Dictionary<string, SlotDef>(); // position -> slot. No marks list, or a pos not in it, keeps the shared canton.
        public List<string> NoDetails = new List<string>(); // patterns that can't stand off-cloth here

        /// <summary>
        /// An unknown or null position falls back to the shared Mark slot.
        /// </summary>
        public SlotDef MarkAt(string pos) => pos != null && Marks.TryGetValue(pos, out var m) ? m : Mark;
        /// <summary>
        /// Falls back from the arrangement's slots to the "one" slots, then to a single frame-M
        /// slot at 8,22 built fresh on each call.
        /// </summary>
        public List<SlotDef> SlotsFor(string arrangement)
            => arrangement != null && Slots.TryGetValue(arrangement, out var l) ? l : (Slots.TryGetValue("one", out var one) ? one : new List<SlotDef> { new SlotDef { Frame = "M", X = 8, Y = 22 } });
        /// <summary>
        /// "one" is always available, even without a Slots entry, matching the built-in fallback in
        /// SlotsFor.
        /// </summary>
        public bool Has(string arrangement) => arrangement == "one" || (arrangement != null && Slots.ContainsKey(arrangement));
    }

    public class SlotDef
    {
        public string Frame = "M";
        public int X, Y;   // top-left of a pose inside the frame, in source px
    }

    /// <summary>A display format: mount kind and geometry.</summary>
    public class FormatDef
    {
        /// <summary>
        /// Cy wins when it isn't negative; otherwise poles use row 0 and other kinds use row
        /// Tall-1, so a Tall 2 wall banner gets row 1.
        /// </summary>
        public int ControllerRow => Cy >= 0 ? Cy : (IsPole ? 0 : Tall - 1); // which block row the controller sits in
        public bool IsPole => Kind == "pole";
        public bool IsCeiling => Kind == "ceiling";
        public bool IsShield => Kind == "shield" || Kind == "sign";
        public bool IsSpan => Kind == "span";
        public bool OnWall => Kind == "wall" || IsShield || IsSpan;
        public bool Waves => !IsShield && !IsSpan;     // shields and span banners ship straight
        public string Size = "m";       // size class (atlas + cloth dimensions + slots)
        public string Kind = "wall";
        public int Span = 1;
        public int Tall = 2;
        public int Cy = -1;
        public string Cut = "straight"; // pseudo-pattern for standing pieces: a carved sign is the whole shield

        /// <summary>Selection boxes for the item's row, in controller block coords.</summary>
        public Cuboidf[] SelBoxes(SizeDef s)
        {
            // Example: a Tall 2 wall banner with Cy 0 shifts up by 1. With the default row, the
            // shift is 0 for both poles and walls.
            float up = IsPole ? -ControllerRow : (Tall - 1 - ControllerRow);
            var boxes = SelBoxesRaw(s);
            // The boxes are new on every call, so shifting them in place changes no shared state.
            foreach (var box in boxes)
            {
                box.Y1 += up;
                box.Y2 += up;
            }
            return boxes;
        }

        private Cuboidf[] SelBoxesRaw(SizeDef s)
        {
            // Centres the cloth on the block: ClothW 16 spans 0 to 1, and ClothW 8 spans 0.25 to
            // 0.75.
            float x0 = (8f - s.ClothW / 2f) / 16f, x1 = (8f + s.ClothW / 2f) / 16f;
            if (IsPole)
            {
                // For Tall 3, poleTop is 46/16 = 2.875 and barY is 43/16 = 2.6875.
                float poleTop = (Tall * 16 - 2) / 16f;
                float barY = (Tall * 16 - 5) / 16f;
                return new[]
                {
                    new Cuboidf(0.4f, 0f, 0.4f, 0.6f, poleTop + 0.15f, 0.6f),
                    new Cuboidf(x0, barY - (s.ClothH + 2) / 16f, 0.58f, x1, barY + 0.09375f, 0.7f)
                };
            }
            // Shield, sign and span boxes are fixed and ignore the size.
            if (Kind == "shield") return new[] { new Cuboidf(0.125f, 0.0625f, 0f, 0.875f, 0.9375f, 0.1375f) };
            if (Kind == "sign") return new[] { new Cuboidf(0.4375f, 0f, 0f, 0.5625f, 1f, 0.96875f) };
            if (IsSpan) return new[] { new Cuboidf(0.34375f, 0.5625f, 0f, 0.65625f, 0.875f, 0.1875f) };
            if (IsCeiling)
            {
                float barY = 0.8125f;
                return new[] { new Cuboidf(x0 - 0.06f, barY - (s.ClothH + 2) / 16f, 0.36f, x1 + 0.06f, 1f, 0.64f) };
            }
            // The wall box covers at least the full block width. With ClothH 32, it reaches down
            // to -18/16 - 0.02 = -1.145.
            return new[] { new Cuboidf(Math.Min(0f, x0 - 0.05f), (16 - s.ClothH - 2) / 16f - 0.02f, 0f, Math.Max(1f, x1 + 0.05f), 1.1f, 0.24f) };
        }

        /// <summary>Collision boxes: only a pole banner has one, its pole.</summary>
        public Cuboidf[] ColBoxes()
        {
            // For Tall 3 with the controller on row 0, the pole box runs from 0 to 2.875.
            if (!IsPole) return Array.Empty<Cuboidf>();
            return new[] { new Cuboidf(0.4375f, -ControllerRow, 0.4375f, 0.5625f, Tall - 0.125f - ControllerRow, 0.5625f) };
        }
    }
}
