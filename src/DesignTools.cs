/*
 * Converts banner designs to and from a flat record with short field names, so a list of favourite
 * designs can be kept in a client-side JSON mod config file. One in-memory copy of that list is
 * shared for the whole session: SavedDesigns.Load fills it once, and Store replaces it.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace SyriRex
{
    public class SavedDesign
    {
        public string[] P = System.Array.Empty<string>(), C = System.Array.Empty<string>();
        public string A = "one", F = "spear";
        public string[] L;
        public string D, Z, MP, CS;
        public bool M;
        public static SavedDesign From(BannerDesign d)
        {
            // The arrays are cloned, so later edits to the live design do not change the saved
            // copy.
            return new SavedDesign { P = (string[])d.Pattern.Clone(), C = (string[])d.Color.Clone(), A = d.Arrangement, F = d.Finial,
                L = (string[])d.Line.Clone(), D = d.Diaper, Z = d.ChargeSize, M = d.Mirror, MP = d.MarkPos, CS = d.ChargeStyle };
        }
        public BannerDesign ToDesign()
        {
            var d = new BannerDesign();
            // Only the first six entries are read. A shorter array leaves the BannerDesign
            // defaults in place, and a null pattern entry keeps its default, while colour entries
            // are copied as they are.
            for (int i = 0; i < BannerDesign.Layers; i++)
            {
                if (i < P.Length && P[i] != null) d.Pattern[i] = P[i];
                if (i < C.Length) d.Color[i] = C[i];
            }
            // Fields missing from the JSON come back null and fall back to fixed defaults before
            // Sanitize runs.
            d.Arrangement = A ?? "one"; d.Finial = F ?? "spear";
            if (L != null) for (int i = 0; i < BannerDesign.Layers && i < L.Length; i++) d.Line[i] = L[i] ?? "straight";
            d.Diaper = D ?? "none"; d.ChargeSize = Z ?? "normal"; d.Mirror = M; d.ChargeStyle = CS ?? "sew"; d.MarkPos = MP ?? "canton";
            d.Sanitize();
            return d;
        }
    }

    public class SavedDesigns
    {
        public const string File = "zalmeno-designs.json";
        public List<SavedDesign> List = new List<SavedDesign>();
        static SavedDesigns cached;
        public static SavedDesigns Load(ICoreClientAPI capi)
        {
            // The first load is cached for the session, so later calls never reread the file. A
            // failed read is logged and yields a new, empty list, which is also cached.
            if (cached != null) return cached;
            try { cached = capi.LoadModConfig<SavedDesigns>(File); }
            catch (System.Exception e) { capi.Logger.Warning("[zalmeno] {0}: {1}", File, e.Message); }
            return cached ?? (cached = new SavedDesigns());
        }
        public void Store(ICoreClientAPI capi)
        {
            // The cache is set first, so the next Load returns this instance even if writing the
            // file fails.
            cached = this;
            try { capi.StoreModConfig(this, File); }
            catch (System.Exception e) { capi.Logger.Warning("[zalmeno] {0}: {1}", File, e.Message); }
        }
    }
}
