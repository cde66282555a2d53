/*
 * Street banners are placed with two clicks. The first click on a wall stores the cell in front of
 * it in the held stack's attributes. The second click, on the facing wall, validates the span and,
 * on the server only, sets an end block at each side. The two BEStreetBanner entities store the
 * offset to each other and the cell count. Only the starting end draws the sagging rope, cloth and
 * ties; these are built as shape JSON text and tesselated with the banner textures. Removing
 * either end removes the other, and ordinary placement is refused, so this two-click path is the
 * only way to create a span.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LHCore.Ui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SyriRex
{
    public class BlockStreetBanner : BlockBanner
    {
        /// <summary>
        /// Holds the first anchor's cell and wall face on the held stack between the two clicks.
        /// </summary>
        public const string AnchorKey = "lhspanA";
        /// <summary>
        /// Limits on the cell count n, which includes both ends. A minimum of 3 leaves at least one
        /// open cell between the walls.
        /// </summary>
        public const int SpanMin = 3, SpanMax = 16;

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            // Only the first event of a click on a block with a stack in hand runs the span logic.
            // Anything else falls through to the base banner behaviour.
            if (blockSel == null || !firstEvent || slot?.Itemstack == null) { base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling); return; }
            handling = EnumHandHandling.Handled;
            var world = byEntity.World;
            var player = (byEntity as EntityPlayer)?.Player;
            if (player == null) return;
            var st = slot.Itemstack;
            var tree = st.Attributes.GetTreeAttribute(AnchorKey);
            // Shift-click while an anchor is pending discards it instead of placing anything.
            if (byEntity.Controls.ShiftKey && tree != null) { st.Attributes.RemoveAttribute(AnchorKey); slot.MarkDirty(); Say(world, "span-reset"); return; }
            // Both anchors must be on a side face of a wall; top and bottom faces are refused.
            if (!blockSel.Face.IsHorizontal) { Fail(world, "needwall"); return; }
            if (!world.Claims.TryAccess(player, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) return;
            // The end sits in the cell in front of the clicked face. That cell must be free, and
            // the clicked block must be able to hold the banner.
            var pos = blockSel.Position.AddCopy(blockSel.Face);
            if (!Holds(world.BlockAccessor, blockSel.Position, blockSel.Face, true, this)) { Fail(world, "span-needsolid"); return; }
            if (!Free(world, pos)) { Fail(world, "span-blocked"); return; }
            // First click: remember the cell and face, then stop without placing anything.
            if (tree == null)
            {
                var anchor = new TreeAttribute();
                anchor.SetInt("x", pos.X); anchor.SetInt("y", pos.Y); anchor.SetInt("z", pos.Z);
                anchor.SetString("face", blockSel.Face.Code);
                st.Attributes[AnchorKey] = anchor;
                slot.MarkDirty(); Say(world, "span-first"); return;
            }
            var a = new BlockPos(tree.GetInt("x"), tree.GetInt("y"), tree.GetInt("z"));
            // An unreadable face code falls back to north.
            var faceA = BlockFacing.FromCode(tree.GetString("face")) ?? BlockFacing.NORTH;
            var err = Check(world, a, faceA, pos, blockSel.Face, out int n);
            if (err != null) { Fail(world, err, n); return; }
            // The first wall is checked again because it may have changed between the clicks. That
            // wall sits one step from the stored cell along faceA's opposite.
            if (!Holds(world.BlockAccessor, a.AddCopy(faceA.Opposite), faceA, true, this)) { Fail(world, "span-needsolid"); return; }
            if (!world.Claims.TryAccess(player, a, EnumBlockAccessFlags.BuildOrBreak)) return;
            // The anchor is removed on both client and server, so the held item looks the same on
            // each side. Only the server places blocks, takes one item outside creative mode, and
            // plays the sound.
            st.Attributes.RemoveAttribute(AnchorKey);
            if (world.Side == EnumAppSide.Server)
            {
                var design = DesignOf(st);
                Place(world, a, faceA, pos, blockSel.Face, n, design);
                if (player.WorldData.CurrentGameMode != EnumGameMode.Creative) slot.TakeOut(1);
                world.PlaySoundAt(new AssetLocation("game:sounds/block/cloth"), a.X + 0.5, a.Y + 0.5, a.Z + 0.5, null, true, 32);
            }
            slot.MarkDirty();
        }

        /// <summary>
        /// Returns a lang key describing the failure, or null if the span is valid. The out value n
        /// is set as soon as the geometry checks pass, so the length errors can quote it.
        /// </summary>
        public static string Check(IWorldAccessor world, BlockPos a, BlockFacing faceA, BlockPos b, BlockFacing faceB, out int n)
        {
            n = 0;
            // The second face must point back at the first, and both ends must be at the same
            // height.
            if (faceB != faceA.Opposite || a.Y != b.Y) return "span-notopposite";
            Vec3i dir = faceA.Normali;
            int dx = b.X - a.X, dz = b.Z - a.Z;
            // dir is faceA's normal, pointing from the first wall toward the second. len is the
            // distance along dir, and the cross term must be zero so b lies on that line. For
            // example, with faceA east (dir 1,0,0), a at x 10 and b at x 14 on the same z, len is
            // 4 and n is 5.
            int len = dx * dir.X + dz * dir.Z;
            if (dx * dir.Z - dz * dir.X != 0 || len <= 0) return "span-notopposite";
            n = len + 1;                    // столбов; n-1 — щелей между ними
            if (n < SpanMin) return "span-short";
            if (n > SpanMax) return "span-long";
            // Every cell from a to b inclusive must be free.
            for (int i = 0; i <= len; i++)
            {
                var p = a.AddCopy(dir.X * i, 0, dir.Z * i);
                if (!Free(world, p)) return "span-blocked";
            }
            // Cells one row down near the middle must also be free, because the cloth hangs there.
            // With len 4, mid is 2.5 and k runs from 1 to 3; with len 3, mid is 2 and k runs from
            // 1 to 2.
            float mid = (len + 1) / 2f;
            for (int k = (int)Math.Floor(mid - 1); k <= (int)Math.Ceiling(mid + 1) - 1; k++)
            {
                var p = a.AddCopy(dir.X * k, -1, dir.Z * k);
                if (!Free(world, p)) return "span-blocked";
            }
            return null;
        }

        static bool Free(IWorldAccessor world, BlockPos p)
        {
            return world.BlockAccessor.GetBlock(p).Replaceable >= 6000;
        }

        public void Place(IWorldAccessor world, BlockPos a, BlockFacing faceA, BlockPos b, BlockFacing faceB, int n, BannerDesign design)
        {
            // Each end uses the side variant facing back toward its own wall, named after the
            // opposite of the clicked face. If that variant does not exist, the held block itself
            // is used.
            var ca = world.GetBlock(CodeWithVariant("side", faceA.Opposite.Code)) ?? this;
            var cb = world.GetBlock(CodeWithVariant("side", faceB.Opposite.Code)) ?? this;
            world.BlockAccessor.SetBlock(ca.Id, a);
            world.BlockAccessor.SetBlock(cb.Id, b);
            // Each end gets its own copy of the design and the offset to the other end. Only b is
            // marked IsEnd, so a is the end that draws the span.
            if (world.BlockAccessor.GetBlockEntity(a) is BEStreetBanner beA)
            {
                beA.Design = design.Clone();
                beA.Link(b.SubCopy(a).ToVec3i(), n, false);
            }
            if (world.BlockAccessor.GetBlockEntity(b) is BEStreetBanner beB)
            {
                beB.Design = design.Clone();
                beB.Link(a.SubCopy(b).ToVec3i(), n, true);
            }
        }

        static void Say(IWorldAccessor world, string key)
        {
            if (world.Api is ICoreClientAPI capi) capi.TriggerIngameDiscovery(null, "zalmeno-" + key, Lang.Get("zalmeno:" + key));
        }

        void Fail(IWorldAccessor world, string key, int n = 0)
        {
            // Client only. SpanMin, SpanMax and n are passed as format arguments for the lang
            // text.
            if (world.Api is ICoreClientAPI capi) LHNotice.Show(capi, "zalmeno-" + key, Lang.Get("zalmeno:" + key, SpanMin, SpanMax, n));
        }

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            // Normal placement always fails, so street banners only appear through the two-click
            // span in OnHeldInteractStart.
            failureCode = "__ignore__";
            return false;
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // The far end drops nothing, so a broken span returns only what the start end's base
            // drops give.
            if (world.BlockAccessor.GetBlockEntity(pos) is BEStreetBanner be && be.IsEnd)
                return Array.Empty<ItemStack>();
            return base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, System.Text.StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            if (inSlot.Itemstack?.Attributes.HasAttribute(AnchorKey) == true)
                dsc.AppendLine(Lang.Get("zalmeno:span-pending"));
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            bool pending = inSlot.Itemstack?.Attributes.HasAttribute(AnchorKey) == true;
            var items = new List<WorldInteraction>
            {
                new WorldInteraction { ActionLangCode = pending ? "zalmeno:span-help-second" : "zalmeno:span-help-first", MouseButton = EnumMouseButton.Right }
            };
            if (pending) items.Add(new WorldInteraction { ActionLangCode = "zalmeno:span-help-reset", MouseButton = EnumMouseButton.Right, HotKeyCode = "shift" });
            return items.ToArray();
        }
    }

    public class BEStreetBanner : BEBanner
    {
        /// <summary>
        /// Offset from this end to the other, which stays zero until Link runs. Len is the cell
        /// count, and IsEnd marks the far end.
        /// </summary>
        public Vec3i Peer = new Vec3i(0, 0, 0);
        public int Len;
        public bool IsEnd;
        /// <summary>
        /// Set once removal has been handled, so the two ends do not keep removing each other.
        /// </summary>
        bool unlinked;

        public void Link(Vec3i peer, int len, bool isEnd)
        {
            Peer = peer; Len = len; IsEnd = isEnd;
            MarkDirty(true);
        }

        BlockPos PeerPos { get { return Pos.AddCopy(Peer.X, Peer.Y, Peer.Z); } }

        protected override MeshData BuildMesh()
        {
            var block = Block as BlockBanner;
            var body = base.BuildMesh();
            // Only the starting end on the client adds span geometry. The far end, unlinked
            // entities and a missing body keep just the base mesh.
            if (IsEnd || Len <= 0 || body == null || block == null || !(Api is ICoreClientAPI capi)) return body;
            try
            {
                // The span is modelled along +Z from this cell and turned by the block's RotY.
                var shape = JsonUtil.FromString<Shape>(SpanShapeJson(block.Size, Len, Design.HasLayer(BannerDesign.Detail)));
                capi.Tesselator.TesselateShape("lhstreetbanner", shape, out MeshData span,
                    new BannerTextureSource(capi, block, Design), new Vec3f(0, block.RotY, 0));
                BlockBanner.SetNoCull(span);
                body.AddMeshData(span);
            }
            catch (Exception e)
            {
                Api.Logger.Warning("[zalmeno] растяжка {0}: {1}", Pos, e.Message);
            }
            return body;
        }

        /// <summary>
        /// Rope height and the inset of the rope ends from the outer faces, in sixteenths of a
        /// block.
        /// </summary>
        const float RopeY = 12f, RopeZ = 2.4f;

        public static string SpanShapeJson(SizeDef s, int len, bool trimmed)
        {
            // The rope is a parabola from z0 to z1 that drops by sag at the middle, and sag grows
            // with the cell count. For example, with len 5: z1 is 77.6 and sag is 2.75, so the
            // middle of the rope sits at y 9.25.
            float z0 = RopeZ, z1 = len * 16f - RopeZ;
            float zc = (z0 + z1) / 2f;
            float sag = 1f + 0.35f * len;
            Func<float, float> y = z =>
            {
                float k = (z - z0) / (z1 - z0);
                return RopeY - sag * 4f * k * (1 - k);
            };
            var parts = new List<string>();
            // The rope is split into straight pieces about 8 units long, at least 4 of them. Each
            // piece is a thin box tilted about its midpoint to follow the curve, and 0.15 is added
            // to its length so neighbouring pieces overlap at the joints.
            int segs = Math.Max(4, (int)Math.Ceiling((z1 - z0) / 8f));
            for (int i = 0; i < segs; i++)
            {
                float za = z0 + (z1 - z0) * i / segs, zb = z0 + (z1 - z0) * (i + 1) / segs;
                float ya = y(za), yb = y(zb);
                float dz = zb - za, dy = yb - ya;
                float length = (float)Math.Sqrt(dz * dz + dy * dy) + 0.15f;
                float mz = (za + zb) / 2, my = (ya + yb) / 2;
                float pitch = (float)(Math.Atan2(-dy, dz) * 180 / Math.PI);
                parts.Add(El("Rope" + i, 7.75f, my - 0.25f, mz - length / 2, 8.25f, my + 0.25f, mz + length / 2,
                    "trim", null, new float[] { 8, my, mz }, pitch));
            }
            // The cloth is two rows taller than the size's ClothH and centred on the span. Its top
            // sits 0.6 below the rope's lowest point, and the uv on the west face is mirrored.
            int W = s.ClothW, H = s.ClothH + 2;
            float yb0 = y(zc) - 0.6f, z0b = zc - W / 2f, z1b = zc + W / 2f;
            parts.Add("{ name: \"Cloth\", from: [" + F(7.875f) + ", " + F(yb0 - H) + ", " + F(z0b) +
                "], to: [" + F(8.125f) + ", " + F(yb0) + ", " + F(z1b) +
                "], faces: { east: { texture: \"#banner\", uv: [0, 0, " + W + ", " + H +
                "] }, west: { texture: \"#banner\", uv: [" + W + ", 0, 0, " + H + "] } } }");
            // Five ties are spread evenly from one unit inside the cloth's left edge to one unit
            // inside its right edge. Each reaches from below the cloth top to just above the rope
            // at its spot.
            for (int i = 0; i < 5; i++)
            {
                float z = z0b + 1 + i * (W - 3) / 4f;
                float yr = y(z + 0.5f);
                parts.Add(El("Tie" + i, 7.65f, yb0 - 0.6f, z, 8.35f, Math.Max(yb0 + 0.2f, yr + 0.3f), z + 1,
                    "trim", null, null, 0));
            }
            return "{ textureWidth: 16, textureHeight: 16, textureSizes: { banner: [" + W + ", " + H +
                "] }, textures: { banner: \"zalmeno:banner/cloth\", trim: \"game:block/cloth/linen/plain\" }, elements: [" + string.Join(", ", parts) + "] }";
        }

        /// <summary>
        /// Builds one box element as shape JSON text, with every face on the given texture. A
        /// rotation is written only when an origin is given.
        /// </summary>
        static string El(string name, float x0, float y0, float z0, float x1, float y1, float z1, string tex, string faces, float[] origin, float rotX)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{ name: \"").Append(name).Append("\", from: [").Append(F(x0)).Append(", ").Append(F(y0)).Append(", ").Append(F(z0))
              .Append("], to: [").Append(F(x1)).Append(", ").Append(F(y1)).Append(", ").Append(F(z1)).Append("], ");
            if (origin != null) sb.Append("rotationOrigin: [").Append(F(origin[0])).Append(", ").Append(F(origin[1])).Append(", ").Append(F(origin[2]))
                  .Append("], rotationX: ").Append(F(rotX)).Append(", ");
            sb.Append("faces: { ");
            var fs = new List<string>();
            foreach (var d in new[] { "north", "east", "south", "west", "up", "down" })
                fs.Add(d + ": { texture: \"#" + tex + "\", uv: [0, 0, 1, 1] }");
            sb.Append(string.Join(", ", fs)).Append(" } }");
            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot in the JSON, whatever the player's
        /// locale.
        /// </summary>
        static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("spanX", Peer.X);
            tree.SetInt("spanY", Peer.Y);
            tree.SetInt("spanZ", Peer.Z);
            tree.SetInt("spanLen", Len);
            tree.SetBool("spanEnd", IsEnd);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            // geom is computed before the fields are overwritten, so it records whether the length
            // or the end role changed.
            int len = tree.GetInt("spanLen"); bool end = tree.GetBool("spanEnd");
            bool geom = len != Len || end != IsEnd;
            Peer = new Vec3i(tree.GetInt("spanX"), tree.GetInt("spanY"), tree.GetInt("spanZ"));
            Len = len; IsEnd = end;
            var old = Design;
            base.FromTreeAttributes(tree, worldForResolving);
            // The mesh is rebuilt here only when the span changed and the design did not.
            if (geom && Design.SameAs(old) && Api is ICoreClientAPI) { GenMesh(); MarkDirty(true); }
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Only the server unlinks, and only for a linked end that has not been handled yet.
            if (Api?.Side != EnumAppSide.Server || unlinked || (Peer.X == 0 && Peer.Y == 0 && Peer.Z == 0)) return;
            unlinked = true;
            var peer = PeerPos;
            if (!(Api.World.BlockAccessor.GetBlockEntity(peer) is BEStreetBanner be) || be.unlinked) return;
            // The flags are set before the peer is touched, so the peer's own OnBlockRemoved
            // returns at once. Removing the far end breaks the start normally, so its drops apply.
            // Removing the start simply clears the far end.
            be.unlinked = true;
            if (IsEnd) Api.World.BlockAccessor.BreakBlock(peer, null);
            else Api.World.BlockAccessor.SetBlock(0, peer);
        }
    }
}
