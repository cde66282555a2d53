/*
 * The stand-in game (not the real game): the blocks of a world. Each side's GameBlockAccessor keeps
 * block ids and block entities in chunks of 32 cubed; a chunk is loaded (air where nothing was set)
 * until UnloadChunk. SetBlock replaces the cell's block entity (made from the block's EntityClass
 * and Initialized), mirrors a server change to the client world, marks a client cell for redrawing
 * and tells the six neighbours; a server entity's MarkDirty sends its tree to the client's entity.
 * BreakBlock keeps what the block drops. A multiblock (a block type's "Multiblock" behaviour: its
 * size and controller cell, per type where they differ) fills its other cells with part blocks;
 * replacing the controller clears them, and breaking a part breaks the controller. Also the host's
 * calls for a player's placing, breaking and picking, the land claims (shared by both sides, none
 * at first), the sounds played and the client's in-game notices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace StandIn;

public partial class GameChunk : IWorldChunk
{
    public readonly Dictionary<BlockPos, int> Blocks = new();
    public readonly Dictionary<BlockPos, BlockEntity> Entities = new();
}

public partial class GameBlockAccessor : IBlockAccessor
{
    readonly GameWorld world;
    readonly Dictionary<(int, int, int), GameChunk> chunks = new();
    readonly HashSet<(int, int, int)> unloaded = new();
    // What broken blocks dropped, and where; the cells the client was asked to redraw.
    public readonly List<(ItemStack Stack, BlockPos Pos)> Dropped = new();
    public readonly HashSet<BlockPos> DirtyBlocks = new();

    public GameBlockAccessor(GameWorld world) { this.world = world; }

    static (int, int, int) Key(BlockPos p) => (p.X >> 5, p.Y >> 5, p.Z >> 5);

    GameChunk Chunk(BlockPos pos)
    {
        var key = Key(pos);
        if (unloaded.Contains(key)) return null;
        return chunks.TryGetValue(key, out var c) ? c : chunks[key] = new GameChunk();
    }

    public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => Chunk(pos);
    public Block GetBlock(BlockPos pos) => world.Blocks[Chunk(pos)?.Blocks.GetValueOrDefault(pos) ?? 0];
    public BlockEntity GetBlockEntity(BlockPos position) => Chunk(position)?.Entities.GetValueOrDefault(position);
    public void MarkBlockDirty(BlockPos pos) => DirtyBlocks.Add(pos.Copy());

    public void SetBlock(int blockId, BlockPos pos)
    {
        var chunk = Chunk(pos);
        if (chunk == null || chunk.Blocks.GetValueOrDefault(pos) == blockId) return;
        pos = pos.Copy();
        var (block, was) = (world.Blocks[blockId], GetBlock(pos));
        if (blockId == 0) chunk.Blocks.Remove(pos); else chunk.Blocks[pos] = blockId;
        if (world.Side == EnumAppSide.Client) MarkBlockDirty(pos);
        if (chunk.Entities.Remove(pos, out var old)) old.OnBlockRemoved();
        if (block.EntityClass != null && world.Api.BlockEntityClasses.TryGetValue(block.EntityClass, out var type))
        {
            var be = (BlockEntity)Activator.CreateInstance(type);
            be.Pos = pos; be.Block = block;
            chunk.Entities[pos] = be;
            be.Initialize(world.Api);
        }
        if (world.Side == EnumAppSide.Server) world.Api.Game.Client?.World.BlockAccessor.SetBlock(blockId, pos);
        was.Multiblock?.Clear(this, pos);
        foreach (var face in BlockFacing.ALLFACES)
        {
            var n = pos.AddCopy(face);
            if (Chunk(n) != null) GetBlock(n).OnNeighbourBlockChange(world, n, pos);
        }
    }

    // The drops are asked for while the block and its entity are still there.
    public void BreakBlock(BlockPos pos, IPlayer byPlayer)
    {
        var block = GetBlock(pos);
        if (block.Id == 0) return;
        if (block is GameMultiblockPart part) { BreakBlock(part.Controller(pos), byPlayer); return; }
        var drops = block.GetDrops(world, pos, byPlayer) ?? Array.Empty<ItemStack>();
        GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
        SetBlock(0, pos);
        foreach (var stack in drops.Where(s => s != null)) Dropped.Add((stack, pos.Copy()));
    }

    // A server entity's state reaches the client's entity of the same class at the same place.
    internal void EntityDirty(BlockEntity be, bool redrawOnClient)
    {
        var client = world.Side == EnumAppSide.Server ? world.Api.Game.Client?.World : world;
        var mirror = client?.BlockAccessor.GetBlockEntity(be.Pos);
        if (mirror == null || mirror.GetType() != be.GetType()) return;
        if (mirror != be)
        {
            var tree = new TreeAttribute();
            be.ToTreeAttributes(tree);
            mirror.FromTreeAttributes(TreeAttribute.CreateFromBytes(tree.ToBytes()), client);
        }
        if (redrawOnClient) client.BlockAccessor.MarkBlockDirty(be.Pos);
    }

    // The chunk's entities are unloaded; its blocks read as air and its chunk as null from then on.
    public void UnloadChunk(BlockPos pos)
    {
        unloaded.Add(Key(pos));
        if (chunks.Remove(Key(pos), out var c)) foreach (var be in c.Entities.Values) be.OnBlockUnloaded();
    }

}

// A block type's multiblock body: Size cells with the controller at Controller; the cells come from
// the corner below, north and west, so a controller at (0, 1, 0) of a 1x2x1 body has its part below.
public record GameMultiblock(Vec3i Size, Vec3i Controller)
{
    // From the type's "Multiblock" behaviour: its "properties", or the first "propertiesByType" whose
    // key (with * for any text) matches the block's code.
    public static GameMultiblock From(JToken type, string code)
    {
        var b = type["behaviors"]?.FirstOrDefault(x => (string)x["name"] == "Multiblock");
        var p = b?["propertiesByType"] is JObject byType
            ? byType.Properties().FirstOrDefault(kv => Regex.IsMatch(code, "^" + Regex.Escape(kv.Name).Replace("\\*", ".*") + "$"))?.Value
            : b?["properties"];
        if (p == null) return null;
        var c = p["cposition"];
        return new GameMultiblock(new Vec3i((int?)p["sizex"] ?? 1, (int?)p["sizey"] ?? 1, (int?)p["sizez"] ?? 1),
            new Vec3i((int?)c?["x"] ?? 0, (int?)c?["y"] ?? 0, (int?)c?["z"] ?? 0));
    }

    // Every other cell of the body whose controller is at ctrl, with the way back from it to ctrl.
    public IEnumerable<(BlockPos Pos, Vec3i Back)> Parts(BlockPos ctrl)
    {
        for (int x = 0; x < Size.X; x++)
            for (int y = 0; y < Size.Y; y++)
                for (int z = 0; z < Size.Z; z++)
                {
                    var (dx, dy, dz) = (x - Controller.X, y - Controller.Y, z - Controller.Z);
                    if (dx != 0 || dy != 0 || dz != 0) yield return (ctrl.AddCopy(dx, dy, dz), new Vec3i(-dx, -dy, -dz));
                }
    }

    public void Fill(IWorldAccessor world, BlockPos ctrl)
    {
        foreach (var (pos, back) in Parts(ctrl)) world.BlockAccessor.SetBlock(world.GetBlock(GameMultiblockPart.CodeFor(back)).Id, pos);
    }

    // Only the parts that still lead back to ctrl.
    public void Clear(GameBlockAccessor ba, BlockPos ctrl)
    {
        foreach (var (pos, _) in Parts(ctrl))
            if (ba.GetBlock(pos) is GameMultiblockPart part && part.Controller(pos).Equals(ctrl)) ba.SetBlock(0, pos);
    }
}

// The part block (game:multiblock-<dx>-<dy>-<dz>, each n2..p2) that fills a multiblock's other cells;
// its variant is the way back to the controller. Its boxes are the controller's, asked through
// IMultiBlockColSelBoxes with that offset, so a box in controller coordinates lands in this cell.
public class GameMultiblockPart : Block
{
    public Vec3i Back => new(Num(Variant["dx"]), Num(Variant["dy"]), Num(Variant["dz"]));
    public BlockPos Controller(BlockPos pos) => pos.AddCopy(Back.X, Back.Y, Back.Z);

    static int Num(string state) => int.Parse(state.Replace('n', '-').TrimStart('p'));
    static string State(int v) => v < 0 ? "n" + -v : v > 0 ? "p" + v : "0";
    public static AssetLocation CodeFor(Vec3i back) => new("game", "multiblock-" + State(back.X) + "-" + State(back.Y) + "-" + State(back.Z));

    IMultiBlockColSelBoxes Body(IBlockAccessor ba, BlockPos pos) => ba.GetBlock(Controller(pos)) as IMultiBlockColSelBoxes;
    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor ba, BlockPos pos) => Body(ba, pos)?.MBGetSelectionBoxes(ba, Controller(pos), Back);
    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor ba, BlockPos pos) => Body(ba, pos)?.MBGetCollisionBoxes(ba, Controller(pos), Back);
    public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor ba, BlockPos pos) => GetCollisionBoxes(ba, pos);
}

public partial class GameWorld
{
    GameBlockAccessor blockAccessor;
    public readonly List<(AssetLocation Location, Vec3d Pos)> Sounds = new();

    public GameBlockAccessor BlockAccessor => blockAccessor ??= new GameBlockAccessor(this);
    IBlockAccessor IWorldAccessor.BlockAccessor => BlockAccessor;
    public ILandClaimAPI Claims => Api.Game.Claims;

    public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, bool randomizePitch, float range)
        => Sounds.Add((location, new Vec3d(posx, posy, posz)));
}

// An owner's cuboid (both corners inclusive): only the owner may build, break or use in it.
public record GameClaim(string OwnerUID, BlockPos Min, BlockPos Max)
{
    public bool Contains(BlockPos p) => p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
}

public partial class GameClaims : ILandClaimAPI
{
    public readonly List<GameClaim> All = new();

    public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
        => !All.Any(c => c.Contains(pos) && c.OwnerUID != player?.PlayerUID);
}

public partial class ClientApi
{
    // What LHNotice.Show and the server's SendIngameError put on the screen, in order.
    public readonly List<(string Code, string Text)> Notices = new();
    public void TriggerIngameError(object sender, string errorCode, string text) => Notices.Add((errorCode, text));
}

public partial class GamePlayer
{
    // Shown on the game's client when it is this player's; another player's waits in the Inbox.
    public void SendIngameError(string code, string message)
    {
        var client = ((GameWorld)Entity.World).Api.Game.Client;
        if (client?.World.Player?.PlayerUID == PlayerUID) client.TriggerIngameError(null, code, message);
        else Inbox.Add((code, message));
    }
}

public partial class GameEvents
{
    internal void FireDidBreakBlock(IServerPlayer byPlayer, int oldBlockId, BlockSelection blockSel) => DidBreakBlock?.Invoke(byPlayer, oldBlockId, blockSel);
}

public partial class StandInGame
{
    public readonly GameClaims Claims = new();

    // A right click with the active hotbar slot's block, aiming at blockSel's face: the block goes
    // into the aimed cell when that is replaceable, else into the cell in front of the face. The
    // player's own client tries first with its copy of the stack and the player's place; then the
    // server places, and takes the item outside creative mode.
    public bool PlaceBlock(GamePlayer player, BlockSelection blockSel)
    {
        var slot = player.ActiveHotbarSlot;
        if (slot.Itemstack?.Block is not Block block) return false;
        var sel = blockSel.Clone();
        if (Server.World.BlockAccessor.GetBlock(sel.Position).Replaceable < 6000) sel.Position = sel.Position.AddCopy(sel.Face);
        string failureCode = null;
        if (Own(player) is { } own)
        {
            var pos = player.Entity.Pos;
            own.Entity.Pos = new EntityPos { X = pos.X, Y = pos.Y, Z = pos.Z, Dimension = pos.Dimension };
            var mine = Client.World.Blocks[block.Id];
            var copy = new ItemStack(mine, slot.Itemstack.StackSize) { Attributes = slot.Itemstack.Attributes.Clone() };
            if (!mine.TryPlaceBlock(Client.World, own, copy, sel.Clone(), ref failureCode)) return false;
        }
        if (!block.TryPlaceBlock(Server.World, player, slot.Itemstack, sel, ref failureCode)) return false;
        if (player.CurrentGameMode != EnumGameMode.Creative) { slot.TakeOut(1); slot.MarkDirty(); }
        return true;
    }

    // A player's break, refused in another's claim; the player's own client breaks its copy first.
    // DidBreakBlock follows the server's break.
    public bool BreakBlock(GamePlayer player, BlockPos pos)
    {
        var ba = Server.World.BlockAccessor;
        int oldId = ba.GetBlock(pos).Id;
        if (oldId == 0 || !Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)) return false;
        if (Own(player) is { } own) Client.World.BlockAccessor.BreakBlock(pos, own);
        ba.BreakBlock(pos, player);
        Server.Event.FireDidBreakBlock(player, oldId, new BlockSelection { Position = pos.Copy() });
        return true;
    }

    // A creative player's pick puts the block's stack in hand.
    public ItemStack PickBlock(GamePlayer player, BlockPos pos)
    {
        var stack = Server.World.BlockAccessor.GetBlock(pos).OnPickBlock(Server.World, pos);
        if (player.CurrentGameMode == EnumGameMode.Creative) player.ActiveHotbarSlot.Itemstack = stack;
        return stack;
    }

    // The player went away: both sides unload the chunk holding pos.
    public void UnloadChunk(BlockPos pos)
    {
        Server.World.BlockAccessor.UnloadChunk(pos);
        Client.World.BlockAccessor.UnloadChunk(pos);
    }
}
