/*
 * Registers the banner, street banner and table block classes, then loads the pattern, colour and
 * format tables from assets into static fields, with fallback defaults. On the server, the
 * position of every broken block goes to BlockBanner.CheckPolesAbove. On the client, a tick once a
 * second decides which banners wave, using the set kept by Register and Unregister. Banners are
 * ranked by distance from the player, and the nearest unsheltered ones get a style and speed from
 * the local wind; all others are set still. The static fields are shared process-wide, and Dispose
 * clears Composer.
 */
using System;
using System.Collections.Generic;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace SyriRex
{
    public class ZalmeNoClientConfig
    {
        /// <summary>
        /// Radius in blocks around the player within which banners may wave. OnWaveTick squares it,
        /// so distances are compared without square roots.
        /// </summary>
        public int WaveRadius = 32;
        /// <summary>
        /// Upper limit on banners waving at once. Zero or less stops all waving.
        /// </summary>
        public int MaxWaving = 16;
    }

    public class ZalmeNoSystem : ModSystem
    {
        public static PatternsConfig Patterns;
        public static FormatsConfig Formats;
        public static ColorsConfig Colors;
        public static BannerComposer Composer;
        public static ZalmeNoClientConfig ClientConfig;

        ICoreClientAPI capi;
        /// <summary>
        /// Every registered banner. The sorted list is scratch space, refilled on each tick.
        /// </summary>
        readonly HashSet<BEBanner> loaded = new HashSet<BEBanner>();
        readonly List<BEBanner> sorted = new List<BEBanner>();

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterBlockClass("ZalmeNo.Banner", typeof(BlockBanner));
            api.RegisterBlockEntityClass("ZalmeNo.Banner", typeof(BEBanner));
            api.RegisterBlockClass("ZalmeNo.StreetBanner", typeof(BlockStreetBanner));
            api.RegisterBlockEntityClass("ZalmeNo.StreetBanner", typeof(BEStreetBanner));
            api.RegisterBlockClass("ZalmeNo.DyeTable", typeof(BlockDyeTable));
            api.RegisterBlockEntityClass("ZalmeNo.DyeTable", typeof(BEDyeTable));
            api.RegisterBlockClass("ZalmeNo.HeraldTable", typeof(BlockHeraldTable));
            api.RegisterBlockEntityClass("ZalmeNo.HeraldTable", typeof(BEHeraldTable));
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            base.AssetsLoaded(api);
            Patterns = api.Assets.TryGet(new AssetLocation("zalmeno", "config/patterns.json"))
                      ?.ToObject<PatternsConfig>() ?? new PatternsConfig();
            Colors = api.Assets.TryGet(new AssetLocation("zalmeno", "config/colors.json"))
                    ?.ToObject<ColorsConfig>() ?? new ColorsConfig();
            Formats = api.Assets.TryGet(new AssetLocation("zalmeno", "config/formats.json"))
                     ?.ToObject<FormatsConfig>() ?? new FormatsConfig();
            // Each option list gets at least one entry, so code picking from it never meets an
            // empty list. The codes added match the fallbacks used in SavedDesign.ToDesign.
            if (Patterns.Cuts.Count == 0) Patterns.Cuts.Add("straight");
            if (Patterns.Arrangements.Count == 0) Patterns.Arrangements.Add("one");
            if (Patterns.Finials.Count == 0) Patterns.Finials.Add("spear");
            if (Patterns.Lines.Count == 0) Patterns.Lines.Add("straight");
            if (Patterns.Diapers.Count == 0) Patterns.Diapers.Add("none");
            if (Patterns.Sizes.Count == 0) Patterns.Sizes.Add("normal");
            if (Patterns.ChargeStyles.Count == 0) Patterns.ChargeStyles.Add("sew");
            if (Patterns.MarkPositions.Count == 0) Patterns.MarkPositions.Add("canton");
            // "none" is inserted at index 0 unless it is already first. A "none" found further
            // down the list stays where it is, so the list then holds it twice.
            foreach (var list in new[] { Patterns.Divisions, Patterns.Emblems, Patterns.Details, Patterns.Ordinaries })
                if (list.Count == 0 || list[0] != "none") list.Insert(0, "none");
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            // Runs for any block a player breaks, not just banners.
            api.Event.DidBreakBlock += (IServerPlayer byPlayer, int oldBlockId, BlockSelection blockSel) =>
            {
                if (blockSel?.Position != null) BlockBanner.CheckPolesAbove(api.World, blockSel.Position);
            };
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            Composer = new BannerComposer(api);
            // A missing or unreadable file leaves ClientConfig null, so defaults are used and
            // written back. For an unreadable file this overwrites it after the warning.
            try { ClientConfig = api.LoadModConfig<ZalmeNoClientConfig>("zalmeno.json"); }
            catch (Exception e) { api.Logger.Warning("[zalmeno] не читается ModConfig/zalmeno.json: {0}", e.Message); }
            if (ClientConfig == null) { ClientConfig = new ZalmeNoClientConfig(); api.StoreModConfig(ClientConfig, "zalmeno.json"); }
            api.Event.RegisterGameTickListener(LHTicks.W("ZalmeNoSystem:66 OnWaveTick", OnWaveTick), 1000);
            // The null check matters because Dispose clears Composer while this listener may still
            // fire.
            api.Event.RegisterGameTickListener(LHTicks.W("ZalmeNoSystem: атлас FreeIdle", _ => Composer?.FreeIdle()), 10000);
        }

        public void Register(BEBanner be) { loaded.Add(be); }
        public void Unregister(BEBanner be) { loaded.Remove(be); }

        void OnWaveTick(float dt)
        {
            var player = capi.World?.Player?.Entity;
            // Nothing is computed until a player entity exists and at least one banner is
            // registered.
            if (player == null || loaded.Count == 0) return;
            var cfg = ClientConfig;
            double maxSq = (double)cfg.WaveRadius * cfg.WaveRadius;
            var eye = player.Pos.XYZ;
            sorted.Clear();
            foreach (var be in loaded)
            {
                // Distance is measured from the player's position to the centre of the cell above
                // the banner. It is stored on the entity so the sort can use it.
                be.DistSq = be.Pos.ToVec3d().Add(0.5, 1, 0.5).SquareDistanceTo(eye);
                // Banners outside the radius, or every banner when MaxWaving is zero or less, are
                // set still with a null style and speed 1.
                if (cfg.MaxWaving > 0 && be.DistSq <= maxSq) sorted.Add(be);
                else be.SetWave(null, 1f);
            }
            // Nearest first, so the cut at MaxWaving keeps the closest banners.
            sorted.Sort((a, b) => a.DistSq.CompareTo(b.DistSq));
            var ba = capi.World.BlockAccessor;
            for (int i = 0; i < sorted.Count; i++)
            {
                var be = sorted[i];
                if (i >= cfg.MaxWaving) { be.SetWave(null, 1f); continue; }
                var top = be.Pos.UpCopy(be.TopOffset);
                // A rain map height more than one block above the banner top means something
                // overhead blocks rain, so the banner counts as sheltered. For example, with the
                // top at y 70 under a roof at 75 the banner stays still; a rain height of 70 or 71
                // lets it wave.
                if (ba.GetRainMapHeightAt(top) > top.Y + 1) { be.SetWave(null, 1f); continue; }
                double w = ba.GetWindSpeedAt(top).Length();
                // The length of the wind vector picks the style: below 0.2 is calm, below 0.6 is
                // breeze, and anything higher is strong.
                string style = w < 0.2 ? "wave-calm" : w < 0.6 ? "wave-breeze" : "wave-strong";
                // Speed grows with the wind. For example, w 0.3 gives 0.75 + 0.15 = 0.9; from w
                // 1.3 upward it stays at the 1.4 cap, and it never drops below 0.75.
                float speed = (float)GameMath.Clamp(0.75 + w * 0.5, 0.75, 1.4);
                be.SetWave(style, speed);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            loaded.Clear();
            Composer = null;
        }
    }
}
