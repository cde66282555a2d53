/*
 * The stand-in game (not the real game): what a player does at a block with an inventory. Interact
 * is a right click: the block's OnBlockInteractStart runs on this process's client for its own
 * player, then on the server. Block-entity packets go from the client to the server's entity, as
 * from the client's player, and from the server to a player's client; an inventory packet opens or
 * closes the server's copy of that inventory. Hold puts a stack in a player's hand (and its copy in
 * the hand on the player's own client); MoveToBlock is a slot click moving part of the held stack
 * into an open block inventory by the target slot's rules; CloseInventory is the server closing
 * one. The client keeps its open dialogs. The stand-in's liquid container (class "LiquidContainer",
 * game:bucket) keeps its content stack in the container stack's attributes. Items are tesselated
 * as a flat plate, a block's default mesh is a cube.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace StandIn;

public partial class StandInGame
{
    // This process's client copy of the player, null for another player's.
    GamePlayer Own(GamePlayer player) => Client.World.Player?.PlayerUID == player.PlayerUID ? Client.World.Player : null;

    public bool Interact(GamePlayer player, BlockSelection blockSel)
    {
        if (Own(player) is { } own) Client.World.BlockAccessor.GetBlock(blockSel.Position).OnBlockInteractStart(Client.World, own, blockSel.Clone());
        return Server.World.BlockAccessor.GetBlock(blockSel.Position).OnBlockInteractStart(Server.World, player, blockSel.Clone());
    }

    // Only into an inventory the player has open; the client's copy follows through the entity's tree.
    public int MoveToBlock(GamePlayer player, BlockPos pos, int slotId, int quantity)
    {
        if (Server.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer be || !be.Inventory.openedByPlayerGUIds.Contains(player.PlayerUID)) return 0;
        int moved = Move(player.ActiveHotbarSlot, be.Inventory[slotId], quantity);
        if (moved > 0) { be.MarkDirty(); MirrorHand(player); }
        return moved;
    }

    // Puts the stack in the player's hand; the player's own client holds its copy.
    public void Hold(GamePlayer player, ItemStack stack)
    {
        player.ActiveHotbarSlot.Itemstack = stack;
        MirrorHand(player);
    }

    void MirrorHand(GamePlayer player)
    {
        if (Own(player) is not { } own) return;
        own.ActiveSlot = player.ActiveSlot;
        own.ActiveHotbarSlot.Itemstack = player.ActiveHotbarSlot.Itemstack is { } stack ? OnSide(Client, stack) : null;
    }

    // As far as the target slot takes the stack and has room; a filled slot only takes more of the same.
    static int Move(ItemSlot from, ItemSlot to, int quantity)
    {
        var stack = from.Itemstack;
        if (stack == null || !to.CanTakeFrom(from)) return 0;
        if (!to.Empty && (to.Itemstack.Collectible != stack.Collectible
            || !((TreeAttribute)to.Itemstack.Attributes).ToBytes().SequenceEqual(((TreeAttribute)stack.Attributes).ToBytes()))) return 0;
        int n = Math.Min(Math.Min(quantity, stack.StackSize), to.GetRemainingSlotSpace(stack));
        if (n <= 0) return 0;
        var part = from.TakeOut(n);
        if (to.Empty) to.Itemstack = part; else to.Itemstack.StackSize += n;
        from.MarkDirty();
        to.MarkDirty();
        return n;
    }

    public void CloseInventory(GamePlayer player, BlockPos pos)
    {
        if (Server.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityContainer be) return;
        be.Inventory.Close(player);
        Server.Network.SendBlockEntityPacket(player, pos, (int)EnumBlockEntityPacketId.Close);
    }
}

public partial class GameNetwork
{
    GamePlayer Sender => (GamePlayer)Api.Game.Server.World.PlayerByUid(Api.Game.Client.World.Player.PlayerUID);

    public void SendPacketClient(object packetClient)
    {
        if (packetClient is not InventoryPacket p || Api.Game.Server.FindInventory(Sender, p.InventoryID) is not { } inv) return;
        if (p.Opened) inv.Open(Sender); else inv.Close(Sender);
    }

    public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data)
        => Api.Game.Server.World.BlockAccessor.GetBlockEntity(pos)?.OnReceivedClientPacket(Sender, packetId, data?.ToArray());

    // From the server: to the entity at pos on the player's client, or into another player's Inbox.
    public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId)
    {
        var client = Api.Game.Client;
        if (client.World.Player?.PlayerUID == player.PlayerUID) client.World.BlockAccessor.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, null);
        else (player as GamePlayer)?.Inbox.Add((pos, packetId));
    }
}

public partial class GameApi
{
    // One of the player's own inventories or a loaded block entity's.
    public InventoryBase FindInventory(GamePlayer player, string inventoryId)
        => player.Inventories.Values.Concat(World.BlockAccessor.Entities.OfType<BlockEntityContainer>().Select(be => be.Inventory))
            .FirstOrDefault(i => i.InventoryID == inventoryId);
}

public partial class GameBlockAccessor
{
    public IEnumerable<BlockEntity> Entities => chunks.Values.SelectMany(c => c.Entities.Values);
}

public partial class GameGui
{
    public List<GuiDialog> OpenedGuis { get; } = new();
}

public partial class ClientApi : ITesselatorManager
{
    readonly Dictionary<int, MeshData> defaultBlockMeshes = new();
    public ITesselatorManager TesselatorManager => this;

    public MeshData GetDefaultBlockMesh(Block block)
    {
        if (defaultBlockMeshes.TryGetValue(block.Id, out var mesh)) return mesh;
        Tesselator.TesselateShape(block.Code.ToString(), Plate(new[] { 0, 0, 0, 16, 16, 16 }, "all", new[] { "north", "east", "south", "west", "up", "down" }), out mesh, Tesselator.GetTextureSource(block));
        return defaultBlockMeshes[block.Id] = mesh;
    }

    // One element from (x, y, z) to (x2, y2, z2) in sixteenths whose named faces show the texture code.
    internal static Shape Plate(int[] box, string texture, IEnumerable<string> faces) => new()
    {
        Elements = new[]
        {
            new ShapeElement
            {
                From = box[..3].Select(v => (double)v).ToArray(), To = box[3..].Select(v => (double)v).ToArray(),
                Faces = faces.ToDictionary(f => f, _ => new ShapeElementFace { Texture = "#" + texture }),
            }
        }
    };
}

public partial class GameTesselator
{
    // A one-sixteenth thick plate standing in the block's middle, both sides showing the item's first texture.
    public void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource)
        => TesselateShape(item.Code.ToString(), ClientApi.Plate(new[] { 0, 0, 7, 16, 16, 8 }, item.Textures?.Keys.FirstOrDefault() ?? "all", new[] { "north", "south" }),
            out modeldata, texSource);
}

// Its content is a stack kept in the container stack's "content" attribute; an empty one has none.
public class GameLiquidContainer : BlockLiquidContainerBase, IContainedMeshSource
{
    public override ItemStack GetContent(ItemStack containerStack)
        => containerStack?.Attributes.GetTreeAttribute("content") is { } tree ? ItemStack.FromTree(tree, api.World) : null;

    public void SetContent(ItemStack containerStack, ItemStack content)
    {
        containerStack.Attributes.RemoveAttribute("content");
        if (content == null || content.StackSize <= 0) return;
        var tree = new TreeAttribute();
        content.ToTree(tree);
        containerStack.Attributes["content"] = tree;
    }

    public override ItemStack TryTakeContent(ItemStack containerStack, int quantityItems)
    {
        var content = GetContent(containerStack);
        if (content == null) return null;
        var taken = content.Clone();
        taken.StackSize = Math.Min(quantityItems, content.StackSize);
        content.StackSize -= taken.StackSize;
        SetContent(containerStack, content);
        return taken;
    }

    // The container as its default block mesh; the content is not drawn.
    public MeshData GenMesh(ItemSlot itemslot, ITextureAtlasAPI targetAtlas, BlockPos atBlockPos)
        => ((ICoreClientAPI)api).TesselatorManager.GetDefaultBlockMesh(this).Clone();
}
