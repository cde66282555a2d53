/*
 * Stand-in for part of the game engine's API (not the real engine): the world as the mod reaches it
 * (IWorldAccessor, IServerWorldAccessor), block access, chunks and land claims. The stand-in game
 * implements these.
 */
using System;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        IBlockAccessor BlockAccessor { get; }
        ILandClaimAPI Claims { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer PlayerByUid(string playerUid);
        // Null for a code that no block has.
        Block GetBlock(AssetLocation blockCode);
        Item GetItem(AssetLocation itemCode);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range);
    }

    public interface IBlockAccessor
    {
        // Air (id 0) where nothing was placed.
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);
        // Null where the chunk is not loaded.
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer);
        void MarkBlockDirty(BlockPos pos);
        Vec4f GetLightRGBs(BlockPos pos);
        int GetRainMapHeightAt(BlockPos pos);
        Vec3d GetWindSpeedAt(BlockPos pos);
    }

    public interface IWorldChunk { }

    public interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }

    [Flags]
    public enum EnumBlockAccessFlags { BuildOrBreak = 1, Use = 2 }
}

namespace Vintagestory.API.Server
{
    public interface IServerWorldAccessor : Vintagestory.API.Common.IWorldAccessor { }
}
