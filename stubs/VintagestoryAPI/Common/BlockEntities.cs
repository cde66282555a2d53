/*
 * Stand-in for part of the game engine's API (not the real engine): block entities and the
 * container bases the mod's tables derive from. The stand-in game sets Pos and Block, calls
 * Initialize and the other virtual methods; syncing, timers and saving are its work.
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
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockUnloaded() { }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        // True when the entity's meshes replace the block's default mesh.
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) { }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }

        public virtual void MarkDirty(bool redrawOnClient = false) { }
        public long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval) => 0;
        public void UnregisterDelayedCallback(long listenerId) { }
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
