/*
 * Stand-in for part of the game engine's API (not the real engine): collectibles (CollectibleObject,
 * Block, Item), the stacks that carry them, the interaction types their virtual methods take, and
 * the liquid container base. The stand-in game sets the fields from the blocktypes/itemtypes JSON
 * and calls the virtual methods the mod overrides; engine behaviour beyond placing (a multiblock
 * fills its other cells), dropping and picking stays a plain default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    // Variant values in the order of the code's parts; a missing group reads as null.
    public class VariantDictionary : Dictionary<string, string>
    {
        public new string this[string key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }

    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public VariantDictionary Variant = new();
        public JsonObject Attributes;
        protected ICoreAPI api;

        // The code's first part followed by every variant value, with the one group replaced.
        public AssetLocation CodeWithVariant(string type, string value)
        {
            string tail = Variant.Count == 0 ? "" : "-" + string.Join("-", Variant.Values);
            var sb = new StringBuilder(Code.Path.EndsWith(tail) ? Code.Path[..^tail.Length] : Code.Path);
            foreach (var kv in Variant) sb.Append('-').Append(kv.Key == type ? value : kv.Value);
            return new AssetLocation(Code.Domain, sb.ToString());
        }

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }
        public virtual void OnUnloaded(ICoreAPI api) { }
        // The name is looked up for the whole code, then for the code without its variant values.
        public virtual string GetHeldItemName(ItemStack itemStack)
        {
            string key = Code?.Domain + ":" + (this is Block ? "block-" : "item-") + Code?.Path, tail = Variant.Count == 0 ? "" : "-" + string.Join("-", Variant.Values);
            return Lang.GetIfExists(key) ?? Lang.Get(key.EndsWith(tail) ? key[..^tail.Length] : key);
        }
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
        public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => null;
    }

    public class Item : CollectibleObject
    {
        public Dictionary<string, CompositeTexture> Textures = new();
        public CompositeTexture FirstTexture => Textures?.Values.FirstOrDefault();
    }

    public class Block : CollectibleObject
    {
        public string EntityClass;
        // At or above 6000 another block may be placed over this one (air is 9999).
        public int Replaceable;
        // Indexed by BlockFacing.Index.
        public bool[] SideSolid = new bool[6];

        internal bool Liquid;
        // The block type's own boxes and multiblock body, where its JSON gives them.
        internal Cuboidf[] SelectionBoxes, CollisionBoxes;
        internal StandIn.GameMultiblock Multiblock;

        public virtual bool IsLiquid() => Liquid;
        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea) => false;
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
            => CanPlaceBlock(world, byPlayer, blockSel, ref failureCode) && DoPlaceBlock(world, byPlayer, blockSel, itemstack);

        public bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            if (world.BlockAccessor.GetBlock(blockSel.Position)?.Replaceable < 6000
                || Multiblock?.Parts(blockSel.Position).Any(p => world.BlockAccessor.GetBlock(p.Pos)?.Replaceable < 6000) == true) { failureCode = "notreplaceable"; return false; }
            if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) { failureCode = "claimed"; return false; }
            return true;
        }

        public bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(Id, blockSel.Position);
            Multiblock?.Fill(world, blockSel.Position);
            world.BlockAccessor.GetBlockEntity(blockSel.Position)?.OnBlockPlaced(byItemStack);
            return true;
        }

        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => new[] { new ItemStack(this) };
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new ItemStack(this);
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => null;
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stacksize = 1) { Collectible = collectible; StackSize = stacksize; }

        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;

        // Attributes are copied through their byte form, so the copy shares no subtree.
        public ItemStack Clone() => new(Collectible, StackSize) { Attributes = TreeAttribute.CreateFromBytes(((TreeAttribute)Attributes).ToBytes()) };

        // Kept in a tree as its kind, code, size and attributes, and read back as the world's block or item of that code.
        public void ToTree(ITreeAttribute tree)
        {
            tree.SetString("kind", Block != null ? "block" : "item");
            tree.SetString("code", Collectible.Code.ToString());
            tree.SetInt("size", StackSize);
            tree["attributes"] = Attributes.Clone();
        }

        public static ItemStack FromTree(ITreeAttribute tree, IWorldAccessor world)
        {
            var code = new AssetLocation(tree.GetString("code"));
            CollectibleObject c = tree.GetString("kind") == "block" ? world.GetBlock(code) : world.GetItem(code);
            return c == null ? null : new ItemStack(c, tree.GetInt("size")) { Attributes = tree.GetTreeAttribute("attributes")?.Clone() ?? new TreeAttribute() };
        }
    }

    public interface IRecipeBase { }
    public interface IMultiBlockColSelBoxes
    {
        Cuboidf[] MBGetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset);
        Cuboidf[] MBGetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset);
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public BlockSelection Clone() => new() { Position = Position?.AddCopy(0, 0, 0), Face = Face };
    }

    public class EntitySelection { }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
    }

    public enum EnumHandHandling { NotHandled, Handled }
    public enum EnumMouseButton { Right }
    public enum EnumItemRenderTarget { Gui, HandFp }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common;

    public class WaterTightContainableProps
    {
        public float ItemsPerLitre = 1;
    }

    // The stand-in game's liquid container says where it keeps its content.
    public class BlockLiquidContainerBase : Block
    {
        // From the content's "waterTightContainerProps" attribute; null when it has none.
        public static WaterTightContainableProps GetContainableProps(ItemStack stack)
        {
            var props = stack?.Collectible?.Attributes?["waterTightContainerProps"];
            return props?.Exists == true ? new WaterTightContainableProps { ItemsPerLitre = props["itemsPerLitre"].AsFloat(1) } : null;
        }

        public virtual ItemStack GetContent(ItemStack containerStack) => null;
        public virtual ItemStack TryTakeContent(ItemStack containerStack, int quantityItems) => null;
    }

    public interface IContainedMeshSource
    {
        MeshData GenMesh(ItemSlot itemslot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos);
    }
}
