/*
 * Stand-in for part of the game engine's API (not the real engine): entities with the state the mod reads
 * (world, position, controls, animation manager); a player's entity finds its player through the world.
 */
using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public abstract class Entity
    {
        public IWorldAccessor World;
        public EntityPos Pos = new EntityPos();
        public bool Alive = true;
        public IAnimationManager AnimManager;
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public int Dimension;
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z)) { dimension = Dimension };
    }
}

namespace Vintagestory.API.Common
{
    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
    }

    public class EntityControls
    {
        public bool ShiftKey;
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
    }
}
