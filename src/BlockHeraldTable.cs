/*
 * Places the heraldry table turned by the player's position and gives it a fixed slab-shaped
 * selection and collision box. On placement, the player's offset from the block centre picks the
 * dominant horizontal axis. The variant whose side code is the opposite of that facing is placed
 * in place of this block when such a variant exists.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace SyriRex;

/// <summary>
/// Стол геральдической мастерской. Сторона выбирается по положению игрока при установке.
/// </summary>
public class BlockHeraldTable : BlockDyeTable, IMultiBlockColSelBoxes
{
    // Плита высотой 15/16 блока.
    static readonly Cuboidf[] Box = { new Cuboidf(0, 0, 0, 1, 0.9375f, 1) };

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        // Сторона — по оси, на которой игрок дальше от центра блока.
        EntityPos to = byPlayer.Entity.Pos;
        double dx = to.X - (blockSel.Position.X + 0.5);
        double dz = to.Z - (blockSel.Position.Z + 0.5);
        // Ties go to the z axis. Example: dx 0.3, dz -2, so z wins, dz is negative and the facing
        // is NORTH, which places the SOUTH side variant.
        BlockFacing face = Math.Abs(dz) >= Math.Abs(dx)
            ? (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH)
            : (dx > 0 ? BlockFacing.EAST  : BlockFacing.WEST);

        // Falls back to this block when no variant with that side code exists.
        Block block = world.GetBlock(CodeWithVariant("side", face.Opposite.Code)) ?? this;
        if (!block.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
        return block.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
    }

    public Cuboidf[] MBGetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset) { return Box; }
    public Cuboidf[] MBGetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos, Vec3i offset) { return Box; }
}
