/*
 * Slot types for the tables. The dye slot accepts only what Dyeing.IsPaint allows and holds a
 * liquid container alone. The banner slot holds a single banner block.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace SyriRex;

/// <summary>
/// Palette slot. Solid dyes stack up to 64, and a liquid container always sits alone so its content
/// is read as one stack.
/// </summary>
public class ItemSlotDye : ItemSlotSurvival
{
    public ItemSlotDye(InventoryBase inventory) : base(inventory) { }

    // Сосуд с жидкостью занимает слот один.
    public override int MaxSlotStackSize => Itemstack?.Collectible is BlockLiquidContainerBase ? 1 : 64;

    // Принимается только краситель.
    public override bool CanHold(ItemSlot sourceSlot) { return Dyeing.IsPaint(sourceSlot?.Itemstack) && base.CanHold(sourceSlot); }
    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) { return Dyeing.IsPaint(sourceSlot?.Itemstack) && base.CanTakeFrom(sourceSlot, priority); }

    // Сосуд кладётся только в пустой слот.
    public override int GetRemainingSlotSpace(ItemStack forItemstack)
    {
        // A container fits only into an empty slot, so it can never merge onto anything already
        // there; other dyes use the base rule.
        if (forItemstack?.Collectible is BlockLiquidContainerBase) return Empty ? 1 : 0;
        return base.GetRemainingSlotSpace(forItemstack);
    }
}

/// <summary>
/// Slot 0 of the table inventory; only a BlockBanner is accepted, one at a time.
/// </summary>
public class ItemSlotBanner : ItemSlotSurvival
{
    public ItemSlotBanner(InventoryBase inventory) : base(inventory) { }

    public override int MaxSlotStackSize => 1;
    public override bool CanHold(ItemSlot sourceSlot) { return (sourceSlot?.Itemstack?.Block is BlockBanner) && base.CanHold(sourceSlot); }

    // Из другого слота берётся только знамя.
    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) { return (sourceSlot?.Itemstack?.Block is BlockBanner) && base.CanTakeFrom(sourceSlot, priority); }
}
