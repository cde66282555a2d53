/*
 * Passes a right click on the dye table to its block entity, which opens the dialog, and falls
 * back to default block behaviour when no such entity is present.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SyriRex;

/// <summary>Стол окрасочного набора: ПКМ передаётся сущности блока.</summary>
public class BlockDyeTable : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEDyeTable be)
            return be.OnPlayerRightClick(byPlayer, blockSel);
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }
}
