/*
 * The stand-in game (not the real game): the crafting step. The real game matches a grid against its
 * recipes; here the caller names the recipe's output. The inputs fill the crafting player's grid, the
 * output its output slot, and the output's collectible is told it was crafted (OnCreatedByCrafting)
 * on the server and, when the player is this process's client, on the client too, each side with
 * its own blocks, items and copy of the player. Craft returns the server's result.
 */
using System.Linq;
using Vintagestory.API.Common;

namespace StandIn;

public partial class StandInGame
{
    public ItemStack Craft(GamePlayer player, ItemStack output, params ItemStack[] inputs)
    {
        if (Own(player) is { } own) CraftOn(Client, own, output, inputs);
        return CraftOn(Server, player, output, inputs);
    }

    static ItemStack CraftOn(GameApi api, GamePlayer player, ItemStack output, ItemStack[] inputs)
    {
        var grid = new GameCraftingGrid(player.PlayerUID, api);
        for (int i = 0; i < inputs.Length; i++) grid[i].Itemstack = OnSide(api, inputs[i]);
        var outputSlot = grid[GameCraftingGrid.Output];
        outputSlot.Itemstack = OnSide(api, output);
        outputSlot.Itemstack.Collectible.OnCreatedByCrafting(grid.Inputs, outputSlot, null);
        return outputSlot.Itemstack;
    }

    // A copy of the stack made of this side's block or item with the same id.
    static ItemStack OnSide(GameApi api, ItemStack stack)
    {
        var copy = stack.Clone();
        copy.Collectible = stack.Collectible is Block ? api.World.Blocks[stack.Collectible.Id] : api.World.Items[stack.Collectible.Id];
        return copy;
    }
}

// A player's 3x3 grid and its output slot.
public partial class GameCraftingGrid : InventoryBasePlayer
{
    public const int Output = 9;
    readonly ItemSlot[] slots;

    public GameCraftingGrid(string playerUID, ICoreAPI api) : base("craftinggrid", playerUID, api)
    {
        slots = Enumerable.Range(0, Output + 1).Select(_ => new ItemSlot(this)).ToArray();
    }

    public ItemSlot[] Inputs => slots[..Output];
    public override int Count => slots.Length;
    public override ItemSlot this[int slotId] => slots[slotId];
}
