/*
 * Stand-in for part of the game engine's API (not the real engine): block entities and the
 * container bases the mod's tables derive from (a broken container drops its contents). The
 * stand-in game sets Pos and Block, calls Initialize and the other virtual methods; syncing,
 * timers and saving are its work.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;

        public virtual void Initialize(ICoreAPI api) { Api = api; }
        public virtual void OnBlockPlaced(ItemStack byItemStack) { }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockUnloaded() { }
        public virtual void OnBlockBroken(IPlayer byPlayer) { }
        // True when the entity's meshes replace the block's default mesh.
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) { }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }

        public virtual void MarkDirty(bool redrawOnClient = false) => (Api?.World as StandIn.GameWorld)?.BlockAccessor.EntityDirty(this, redrawOnClient);
        public long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval) => Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
        public void UnregisterDelayedCallback(long listenerId) => Api.Event.UnregisterGameTickListener(listenerId);
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Common;

    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        // The inventory is named after its class and place once the entity has both.
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        }

        // Breaking the block drops what the inventory holds at the block and leaves its slots empty.
        public override void OnBlockBroken(IPlayer byPlayer)
        {
            base.OnBlockBroken(byPlayer);
            for (int i = 0; i < Inventory.Count; i++)
                if (Inventory[i].TakeOut(int.MaxValue) is { } stack) (Api.World as StandIn.GameWorld)?.BlockAccessor.Dropped.Add((stack, Pos.Copy()));
        }

        // The filled slots go into the tree under "inventory" by index; reading it back empties the others.
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inv = new TreeAttribute();
            for (int i = 0; i < Inventory.Count; i++)
                if (Inventory[i].Itemstack is { } stack) { var slot = new TreeAttribute(); stack.ToTree(slot); inv[i.ToString()] = slot; }
            tree["inventory"] = inv;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            if (tree.GetTreeAttribute("inventory") is not { } inv) return;
            for (int i = 0; i < Inventory.Count; i++)
                Inventory[i].Itemstack = inv.GetTreeAttribute(i.ToString()) is { } slot ? ItemStack.FromTree(slot, worldForResolving) : null;
        }
    }

    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        public abstract bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel);

        public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
        {
            if (packetid == (int)EnumBlockEntityPacketId.Open) Inventory.Open(fromPlayer);
            if (packetid == (int)EnumBlockEntityPacketId.Close) Inventory.Close(fromPlayer);
        }
    }
}
