/*
 * Holds a banner design as three parallel six-slot arrays (pattern, colour, line), plus single
 * settings for the emblem, mark, diaper and finial, and keeps them consistent with the loaded
 * pattern and colour lists. FromTree reads a design from an item's attribute subtree and always
 * ends in Sanitize. ToTree writes it back, omitting every value equal to the default FromTree
 * supplies, so the two must agree on defaults. TexKey and Key turn the visible parts into strings
 * used as cache identity and for equality, Fingerprint captures the arms alone, and Blazon
 * assembles readable text from lang keys. BannerLayerMap records which layer covers each rendered
 * pixel.
 */
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace SyriRex
{
    /// <summary>Six stacked layers with characterised tinctures, plus arrangement for the emblem layer.</summary>
    public class BannerDesign
    {
        /// <summary>
        /// Name of the attribute subtree holding the design; HasDesign, FromTree and ToTree look
        /// only there.
        /// </summary>
        public const string AttrKey = "lhbanner";
        public const string None = "none";
        public const string Plain = "plain";
        public const int Layers = 6;
        /// <summary>
        /// These indices address Pattern, Color and Line; they are storage slots, not drawing
        /// order, which Order gives.
        /// </summary>
        public const int Field = 0;
        public const int Division = 1;
        public const int Charge = 2;
        public const int Detail = 3;
        public const int Ordinary = 4;
        public const int Mark = 5;

        /// <summary>
        /// Slot i belongs to layer i; the field starts on the straight cut and every other layer
        /// starts absent.
        /// </summary>
        public string[] Pattern = { "straight", "none", "none", "none", "none", "none" };
        /// <summary>
        /// A null colour means none recorded; Sanitize always gives the field a concrete colour,
        /// while other layers may stay null.
        /// </summary>
        public string[] Color = { "plain", null, null, null, null, null };
        public string Arrangement = "one";   // placement of the emblem layer
        public string Finial = "spear";
        public string[] Line = { "straight", "straight", "straight", "straight", "straight", "straight" }; // per-layer line
        public string Diaper = "none";   // repeated motif on the field
        public string ChargeSize = "normal"; // emblem size step
        public bool Mirror;                  // emblem mirrored horizontally
        public const string DefaultStyle = "sew";
        public const string Straight = "straight";  // the "no line" code (not blazoned)
        /// <summary>
        /// Charge texture-set directory for the applied style: "charge" for the default
        /// set, "charge-&lt;style&gt;" for the alternatives.
        /// </summary>
        public string ChargeDir => ChargeStyle == DefaultStyle ? "charge" : "charge-" + ChargeStyle;
        public string ChargeStyle = DefaultStyle;  // stitching style of the emblem/mark layers
        public string MarkPos = "canton";    // mark placement

        /// <summary>
        /// The arrays are cloned so the copy can be edited without touching this design. Any new
        /// field must be added here, in CopyFrom, ToTree, FromTree and, if visible, TexKey.
        /// </summary>
        public BannerDesign Clone()
        {
            return new BannerDesign
            {
                Pattern = (string[])Pattern.Clone(),
                Color = (string[])Color.Clone(),
                Arrangement = Arrangement,
                Finial = Finial,
                Line = (string[])Line.Clone(),
                Diaper = Diaper,
                ChargeSize = ChargeSize,
                Mirror = Mirror,
                MarkPos = MarkPos,
                ChargeStyle = ChargeStyle
            };
        }

        /// <summary>
        /// Overwrites this instance in place, so anyone holding a reference sees the new values; d
        /// must not be null.
        /// </summary>
        public void CopyFrom(BannerDesign d)
        {
            Pattern = (string[])d.Pattern.Clone();
            Color = (string[])d.Color.Clone();
            Arrangement = d.Arrangement;
            Finial = d.Finial;
            Line = (string[])d.Line.Clone();
            Diaper = d.Diaper;
            ChargeSize = d.ChargeSize;
            Mirror = d.Mirror;
            MarkPos = d.MarkPos;
            ChargeStyle = d.ChargeStyle;
        }

        /// <summary>
        /// The field counts as present whatever its pattern; other layers count only when their
        /// pattern is neither null nor none. i must be 0 to 5.
        /// </summary>
        public bool HasLayer(int i) => i == Field || (Pattern[i] != null && Pattern[i] != None);
        // A layer's tincture; none recorded means plain, applied at draw time.
        public string DrawColor(int i) => string.IsNullOrEmpty(Color[i]) ? Plain : Color[i];
        // Stacking order: field; then division, ordinary and charge; then the mark; then the detail over all.
        public static readonly int[] Order = { Field, Division, Ordinary, Charge, Mark, Detail };

        // Stable identity for art caches, built from every visible layer in stacking order.
        // The charge size is part of the identity, so a smaller charge caches apart from the full-size one.
        public string TexKey
        {
            get
            {
                var sb = new StringBuilder();
                // Example: a plain straight field with division pattern pale in red and nothing
                // else yields straight-plain_pale-red_none_none_none_none, one segment per layer
                // in Order.
                foreach (int i in Order)
                {
                    if (sb.Length > 0) sb.Append('_');
                    // Absent layers still write their pattern code, so each layer keeps its own
                    // segment.
                    sb.Append(Pattern[i] ?? None);
                    // Colour, line and emblem extras are appended only for present layers, so
                    // leftover values on an absent layer never change the key.
                    if (HasLayer(i)) sb.Append('-').Append(DrawColor(i));
                    if (Line[i] != Straight && HasLayer(i)) sb.Append('~').Append(Line[i]);
                    if (i == Field && Diaper != None) sb.Append('+').Append(Diaper);
                    // Default arrangement, size and mirror add nothing, so a design using none of
                    // these options keeps the same key it would have without them.
                    if (i == Charge && HasLayer(i)) { if (Arrangement != "one") sb.Append('-').Append(Arrangement); if (ChargeSize != "normal") sb.Append('-').Append(ChargeSize); if (Mirror) sb.Append("-m"); }
                    if (i == Mark && HasLayer(i) && MarkPos != "canton") sb.Append('@').Append(MarkPos);
                    // Charge and mark share one ChargeStyle, so a non-default style marks both
                    // segments.
                    if ((i == Charge || i == Mark) && HasLayer(i) && ChargeStyle != DefaultStyle) sb.Append('^').Append(ChargeStyle);
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// TexKey leaves out the finial, so a finial change keeps texture caches but changes the
        /// whole-item key.
        /// </summary>
        public string Key => TexKey + "~" + Finial;  // whole-item render cache (finial only shows in the world)
        /// <summary>
        /// Equality goes through Key, so designs that differ only in values that don't show (for
        /// example a colour on an absent layer) count as the same.
        /// </summary>
        public bool SameAs(BannerDesign o) => o != null && Key == o.Key;

        // ---- persistence ----
        public void ToTree(ITreeAttribute root)
        {
            // A fresh tree replaces the whole subtree at the end, so keys from an earlier write
            // that now hold defaults are dropped rather than left stale.
            var t = new TreeAttribute();
            for (int i = 0; i < Layers; i++)
            {
                // Inactive ordinary/mark layers store nothing; skipped layers keep their Sanitize defaults on read.
                if (i <= Detail || HasLayer(i))
                {
                    t.SetString("p" + i, Pattern[i] ?? None);
                    // With no key written, FromTree falls back to the constructor default: plain
                    // for the field, null for the other layers.
                    if (!string.IsNullOrEmpty(Color[i])) t.SetString("c" + i, Color[i]);
                }
            }
            // Each optional value is written only when it differs from the fallback FromTree uses
            // for a missing key.
            if (Arrangement != "one") t.SetString("a", Arrangement);
            if (Finial != "spear") t.SetString("f", Finial);
            for (int i = 0; i < Layers; i++)
                if (Line[i] != Straight && HasLayer(i)) t.SetString("l" + i, Line[i]);
            if (Diaper != None) t.SetString("dp", Diaper);
            if (ChargeSize != "normal") t.SetString("sz", ChargeSize);
            if (Mirror) t.SetBool("mi", true);
            if (MarkPos != "canton") t.SetString("mp", MarkPos);
            if (ChargeStyle != DefaultStyle) t.SetString("cs", ChargeStyle);
            root[AttrKey] = t;
        }

        /// <summary>
        /// False for a null stack or attributes, or when the subtree is missing or not a tree.
        /// </summary>
        public static bool HasDesign(ItemStack stack) => stack?.Attributes?[AttrKey] is ITreeAttribute;

        /// <summary>
        /// A null root or missing subtree gives the default design, which still passes through
        /// Sanitize.
        /// </summary>
        public static BannerDesign FromTree(ITreeAttribute root)
        {
            var d = new BannerDesign();
            if (root?[AttrKey] is ITreeAttribute t)
            {
                for (int i = 0; i < Layers; i++)
                {
                    // Missing pattern and colour keys keep the constructor defaults, matching what
                    // ToTree leaves out.
                    d.Pattern[i] = t.GetString("p" + i, d.Pattern[i]);
                    d.Color[i] = t.GetString("c" + i, d.Color[i]);
                }
                d.Arrangement = t.GetString("a", "one");
                d.Finial = t.GetString("f", "spear");
                for (int i = 0; i < Layers; i++) d.Line[i] = t.GetString("l" + i, Straight);
                d.Diaper = t.GetString("dp", None);
                d.ChargeSize = t.GetString("sz", "normal");
                d.Mirror = t.GetBool("mi", false);
                d.MarkPos = t.GetString("mp", "canton");
                d.ChargeStyle = t.GetString("cs", DefaultStyle);
            }
            // Every read is repaired, so stored codes no longer in the loaded lists are replaced
            // before use.
            d.Sanitize();
            return d;
        }

        public static BannerDesign FromStack(ItemStack stack) => FromTree(stack?.Attributes);

        /// <summary>
        /// A null stack is ignored.
        /// </summary>
        public void ToStack(ItemStack stack) { if (stack != null) ToTree(stack.Attributes); }

        /// <summary>
        /// Repairs the design in place against the loaded lists. If the pattern config isn't
        /// loaded, it returns without changing anything.
        /// </summary>
        public void Sanitize()
        {
            var cfg = ZalmeNoSystem.Patterns;
            var colCfg = ZalmeNoSystem.Colors;
            if (cfg == null) return;
            for (int i = 0; i < Layers; i++)
            {
                var list = cfg.Layer(i);
                // A layer with no configured patterns is switched off (the field falls back to
                // straight); continue skips the colour steps below for it.
                if (list.Count == 0)
                {
                    Pattern[i] = i == Field ? Straight : None;
                    continue;
                }
                // An unknown or null pattern becomes the first entry of that layer's list,
                // whatever the config lists first.
                if (Pattern[i] == null || !list.Contains(Pattern[i])) Pattern[i] = list[0];
                // Unknown colour codes are cleared only once the colour config is loaded.
                if (Color[i] != null && colCfg != null && !colCfg.Colors.ContainsKey(Color[i])) Color[i] = null;
                if (!HasLayer(i) && i != Field) Color[i] = null;  // an absent layer carries no tincture
            }
            // The field always ends with a concrete colour.
            if (Color[Field] == null) Color[Field] = Plain;
            // An empty arrangement list accepts any non-null arrangement; the finials check below
            // works the same way.
            if (Arrangement == null || (cfg.Arrangements.Count > 0 && !cfg.Arrangements.Contains(Arrangement)))
                Arrangement = "one";
            for (int i = 0; i < Layers; i++)
            {
                // Only division and ordinary can keep a line, and only when their pattern is in
                // the matching line list and the line is listed. Every other layer, and absent
                // ones (pattern none), are reset to straight.
                var ok = i == Division ? cfg.LineDivisions : i == Ordinary ? cfg.LineOrdinaries : null;
                if (Line[i] == null || ok == null || !ok.Contains(Pattern[i]) || !cfg.Lines.Contains(Line[i])) Line[i] = Straight;
            }
            // Unlike arrangements and finials, an empty diaper, size, mark-position or style list
            // resets the value to its default.
            if (Diaper == null || !cfg.Diapers.Contains(Diaper)) Diaper = None;
            if (ChargeSize == null || !cfg.Sizes.Contains(ChargeSize)) ChargeSize = "normal";
            if (MarkPos == null || !cfg.MarkPositions.Contains(MarkPos)) MarkPos = "canton";
            if (ChargeStyle == null || !cfg.ChargeStyles.Contains(ChargeStyle)) ChargeStyle = DefaultStyle;
            if (Finial == null || (cfg.Finials.Count > 0 && !cfg.Finials.Contains(Finial)))
                Finial = "spear";
        }

        /// <summary>
        /// Sanitizes, then drops what this size can't show: arrangements it has no slots for, detail patterns it
        /// lists as unsupported, and mark positions it lacks.
        /// </summary>
        public BannerDesign Sanitize(SizeDef size)
        {
            // General repairs come first, so the size checks below see valid codes.
            Sanitize();
            if (size == null) return this;
            // Has always accepts "one", so this reset never fails.
            if (!size.Has(Arrangement)) Arrangement = "one";
            // The detail is cleared together with its colour, matching the rule that an absent
            // layer carries no tincture.
            if (HasLayer(Detail) && size.NoDetails != null && size.NoDetails.Contains(Pattern[Detail]))
            { Pattern[Detail] = None; Color[Detail] = null; }
            // A size with no marks, or an empty marks dictionary, accepts any position; otherwise
            // only positions it lists survive.
            if (MarkPos != "canton" && size.Marks != null && size.Marks.Count > 0 && !size.Marks.ContainsKey(MarkPos))
                MarkPos = "canton";
            return this;
        }

        /// <summary>A remembered design applies wholesale only when every layer is valid for this mounting.</summary>
        public bool FitsSize(SizeDef size)
        {
            // Repairs a copy and compares Keys, leaving this design untouched. Any change at all
            // makes it false, including general repairs and an invalid finial, since Key includes
            // the finial.
            return size == null || Clone().Sanitize(size).Key == Key;
        }

        // ---- blazon ----
        /// <summary>Whether the design carries anything beyond its field.</summary>
        public bool IsArms => HasLayer(Division) || HasLayer(Ordinary) || HasLayer(Charge) || HasLayer(Mark);

        /// <summary>Identity of the arms alone: field colour and charged layers, without detail, size, style or finial.</summary>
        public string Fingerprint
        {
            // Returns null when only the field is set. Diaper is also left out. Example: a blue
            // field with emblem X in gold arranged "two" gives f-blue|c-X-gold-two.
            get
            {
                if (!IsArms) return null;
                var sb = new StringBuilder("f-").Append(DrawColor(Field));
                // The same tag, pattern, colour and line form serves every charged layer; absent
                // layers add nothing.
                void AddLayer(int i, string tag) { if (HasLayer(i)) { sb.Append('|').Append(tag).Append('-').Append(Pattern[i]).Append('-').Append(DrawColor(i)); if (Line[i] != Straight) sb.Append('~').Append(Line[i]); } }
                AddLayer(Division, "d"); AddLayer(Ordinary, "o"); AddLayer(Charge, "c");
                // Mirror counts toward the arms but charge size doesn't.
                if (HasLayer(Charge)) { if (Arrangement != "one") sb.Append('-').Append(Arrangement); if (Mirror) sb.Append("-m"); }
                AddLayer(Mark, "m"); if (HasLayer(Mark) && MarkPos != "canton") sb.Append('@').Append(MarkPos);
                return sb.ToString();
            }
        }

        // Lang-file keys (tooltips, blazon): display names live in the lang file, not the data files.
        public static readonly string[] LayerCodes = { "field", "division", "emblem", "detail", "ordinary", "mark" };
        /// <summary>
        /// i must be 0 to 5, since it indexes LayerCodes.
        /// </summary>
        public static string LayerName(int i) => Lang.Get("zalmeno:layer-" + LayerCodes[i]);
        /// <summary>
        /// Mark patterns use the emblem keys because both layers draw from the Emblems list; mark
        /// code X looks up zalmeno:emblem-X.
        /// </summary>
        private static string NameKey(int i, string code) => "zalmeno:" + (i == Mark ? "emblem" : LayerCodes[i]) + "-" + code;
        public static string PatternName(int i, string code) => Lang.Get(NameKey(i, code));
        /// <summary>
        /// A null colour looks up the plain name.
        /// </summary>
        public static string ColorName(string code) => Lang.Get("zalmeno:color-" + (code ?? Plain));
        public static string ArrangementName(string code) => Lang.Get("zalmeno:arr-" + code);
        public static string FinialName(string code) => Lang.Get("zalmeno:finial-" + code);
        public static string LineName(string code) => Lang.Get("zalmeno:line-" + code);
        public static string DiaperName(string code) => Lang.Get("zalmeno:diaper-" + code);
        public static string SizeName(string code) => Lang.Get("zalmeno:size-" + code);
        public static string StyleName(string code) => Lang.Get("zalmeno:chargestyle-" + code);
        public static string MarkPosName(string code) => Lang.Get("zalmeno:markpos-" + code);

        /// <summary>Divisions and ordinaries take a line; other layers don't.</summary>
        public static bool HasLines(int layer, string pattern)
        {
            // Before the pattern config is loaded, no layer takes a line.
            var cfg = ZalmeNoSystem.Patterns;
            if (cfg == null) return false;
            if (layer == Division) return cfg.LineDivisions.Contains(pattern);
            return layer == Ordinary && cfg.LineOrdinaries.Contains(pattern);
        }

        /// <summary>
        /// The ?? fallbacks below depend on this yielding null for a missing key.
        /// </summary>
        private static string Opt(string key) => Lang.GetIfExists(key);

        // Optional per-gender lang keys, falling back to the plain colour name.
        public static string ColorAdj(string color, string gender) => Opt("zalmeno:color-" + (color ?? Plain) + "-" + gender) ?? ColorName(color);

        /// <summary>
        /// Returns the noun's blazon form (key plus -bl, else the display name) and its grammatical
        /// gender (key plus -g, else m). The gender selects the gendered colour, line, size and
        /// mirror forms in Part.
        /// </summary>
        private static (string bl, string g) Noun(int i, string code)
        {
            string k = NameKey(i, code);
            return (Opt(k + "-bl") ?? Lang.Get(k), Opt(k + "-g") ?? "m");
        }

        /// <summary>
        /// Builds the colour phrase, then formats it with the noun through zalmeno:bl-part.
        /// </summary>
        private string Part(int i)
        {
            var (bl, g) = Noun(i, Pattern[i]);
            var col = ColorAdj(DrawColor(i), g);
            if (Line[i] != Straight) col += " " + (Opt("zalmeno:line-" + Line[i] + "-" + g) ?? LineName(Line[i]));
            // The size word goes before colour and line, so a non-normal charge reads size,
            // colour, line, then noun.
            if (i == Charge && ChargeSize != "normal") col = (Opt("zalmeno:size-" + ChargeSize + "-" + g) ?? SizeName(ChargeSize)) + " " + col;
            string p = Lang.Get("zalmeno:bl-part", col, bl);
            if (i == Charge && Mirror) p += Opt("zalmeno:mirror-" + g) ?? Lang.Get("zalmeno:mirror");
            return p;
        }

        /// <summary>
        /// Order: the field with its diaper, then a colon and the comma-joined division, ordinary,
        /// emblem and mark, then the detail, then a period. This is not the drawing order.
        /// </summary>
        public string Blazon()
        {
            var dyn = new List<string>();
            if (HasLayer(Division)) dyn.Add(Part(Division));
            if (HasLayer(Ordinary)) dyn.Add(Part(Ordinary));
            if (HasLayer(Charge))
            {
                string e = Part(Charge);
                if (Arrangement != "one") e += Lang.Get("zalmeno:bl-arr-" + Arrangement);
                dyn.Add(e);
            }
            // The mark phrase template is chosen by position, so each mark position needs its own
            // bl-mark key.
            if (HasLayer(Mark)) dyn.Add(Lang.Get("zalmeno:bl-mark-" + MarkPos, Part(Mark)));

            // The field colour uses its -prep form when one exists.
            var bl = new StringBuilder(Lang.Get("zalmeno:bl-field", Opt("zalmeno:color-" + DrawColor(Field) + "-prep") ?? ColorName(DrawColor(Field))));
            if (Diaper != None) bl.Append(Lang.Get("zalmeno:bl-diaper", Lang.Get("zalmeno:diaper-" + Diaper)));
            if (dyn.Count > 0) bl.Append(Lang.Get("zalmeno:bl-colon")).Append(string.Join(", ", dyn));
            if (HasLayer(Detail)) bl.Append(Lang.Get("zalmeno:bl-detail", Part(Detail)));
            bl.Append('.');
            string s = bl.ToString();
            // Only the first character is uppercased; the rest keeps the lang strings' case.
            return s.Length > 0 ? char.ToUpper(s[0]) + s.Substring(1) : s;
        }

        /// <summary>
        /// The finial line appears only for pole mounts with a non-spear finial.
        /// </summary>
        public void Describe(StringBuilder dsc, bool pole, bool showCut = true)
        {
            dsc.AppendLine(Blazon());
            if (showCut) dsc.AppendLine(Lang.Get("zalmeno:info-cut", PatternName(Field, Pattern[Field])));
            if (pole && Finial != "spear") dsc.AppendLine(Lang.Get("zalmeno:info-finial", FinialName(Finial)));
        }
    }

    /// <summary>Per-pixel layer map of a rendered design.</summary>
    public sealed class BannerLayerMap
    {
        /// <summary>
        /// Layer and Shade are row-major arrays of W times H entries.
        /// </summary>
        public int W, H;
        public sbyte[] Layer;     // per pixel: layer index, -1 = outside
        public byte[] Shade;      // per pixel shade
        /// <summary>Layer value for pixels outside the shape.</summary>
        public const sbyte Outside = -1;
        /// <summary>Mask of all six layer bits.</summary>
        public const int AllLayers = 0x3F;
        /// <summary>The field, division and ordinary bits.</summary>
        public const int GlassLayers = (1 << BannerDesign.Field) | (1 << BannerDesign.Division) | (1 << BannerDesign.Ordinary);

        /// <summary>
        /// Casting to uint makes negative coordinates fail the bound check too, so any out-of-range
        /// point returns Outside instead of throwing.
        /// </summary>
        public int At(int x, int y) => (uint)x < (uint)W && (uint)y < (uint)H ? Layer[y * W + x] : Outside;
    }
}
