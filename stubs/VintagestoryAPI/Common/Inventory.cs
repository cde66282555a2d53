/*
 * Stand-in for part of the game engine's API (not the real engine): item slots and inventories.
 * A slot holds one stack and splits it on TakeOut; an inventory builds its slots through a factory,
 * finds a slot's index and raises SlotModified when a slot is marked dirty.
 */
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public delegate ItemSlot NewSlotDelegate(int slotId, InventoryGeneric self);
    public delegate void OnSlotModifiedDelegate(int slotId);

    public enum EnumMergePriority { AutoMerge }
    public enum EnumBlockEntityPacketId { Open = 1000, Close = 1001 }
    public record InventoryPacket(string InventoryID, bool Opened);

    public class ItemSlot
    {
        public ItemStack Itemstack { get; set; }
        public InventoryBase Inventory { get; }
        public string BackgroundIcon;
        public virtual int MaxSlotStackSize { get; set; } = 64;

        public ItemSlot(InventoryBase inventory) { Inventory = inventory; }

        public bool Empty => Itemstack == null;

        public virtual bool CanHold(ItemSlot sourceSlot) => sourceSlot?.Itemstack != null;
        public virtual bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => CanHold(sourceSlot);
        public virtual int GetRemainingSlotSpace(ItemStack forItemstack) => Math.Max(0, MaxSlotStackSize - (Itemstack?.StackSize ?? 0));

        // Takes the whole stack when quantity covers it, else splits off a copy of that size.
        public ItemStack TakeOut(int quantity)
        {
            var stack = Itemstack;
            if (stack == null || quantity >= stack.StackSize) { Itemstack = null; return stack; }
            var part = stack.Clone();
            part.StackSize = quantity;
            stack.StackSize -= quantity;
            return part;
        }

        public virtual void MarkDirty() { Inventory?.MarkSlotDirty(Inventory.GetSlotId(this)); }
    }

    public class ItemSlotSurvival : ItemSlot
    {
        public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { }
    }

    public interface IInventory
    {
        int Count { get; }
        ItemSlot this[int slotId] { get; }
    }

    public abstract class InventoryBase : IInventory
    {
        public string InventoryID;
        public ICoreAPI Api;
        // UIDs of the players that have this inventory open.
        public readonly HashSet<string> openedByPlayerGUIds = new();

        protected InventoryBase(string inventoryID, ICoreAPI api) { InventoryID = inventoryID; Api = api; }

        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; }

        public event OnSlotModifiedDelegate SlotModified;

        // Names an inventory that was built before its owner knew its place and side.
        public virtual void LateInitialize(string inventoryID, ICoreAPI api) { InventoryID = inventoryID; Api = api; }

        public int GetSlotId(ItemSlot slot)
        {
            for (int i = 0; i < Count; i++) if (this[i] == slot) return i;
            return -1;
        }

        public virtual void MarkSlotDirty(int slotId) { SlotModified?.Invoke(slotId); }

        // The returned packet tells the other side which inventory the player opened or closed.
        public virtual object Open(IPlayer player)
        {
            openedByPlayerGUIds.Add(player?.PlayerUID);
            return new InventoryPacket(InventoryID, true);
        }

        public virtual object Close(IPlayer player)
        {
            openedByPlayerGUIds.Remove(player?.PlayerUID);
            return new InventoryPacket(InventoryID, false);
        }
    }

    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots;

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, NewSlotDelegate onNewSlot) : base(invId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot(i, this);
        }

        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] => slots[slotId];
    }

    // An inventory owned by one player, named "className-playerUID".
    public abstract class InventoryBasePlayer : InventoryBase
    {
        public string PlayerUID;

        protected InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(className + "-" + playerUID, api) { PlayerUID = playerUID; }

        public IPlayer Player => Api?.World?.PlayerByUid(PlayerUID);
    }
}
