/*
 * The stand-in game (not the real game): one side's world (its block and item registries, where
 * the list index is the id, and its online players) and a joined player with a 10-slot hotbar,
 * privileges and game mode. The client world's Player is the first player who joined.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace StandIn;

public partial class GameWorld : IServerWorldAccessor, IClientWorldAccessor
{
    public GameApi Api { get; }
    public readonly List<Block> Blocks = new() { new Block { Code = new AssetLocation("game", "air"), Replaceable = 9999 } };
    public readonly List<Item> Items = new() { null };
    public readonly List<GamePlayer> Players = new();
    public GamePlayer Player { get; set; }

    public GameWorld(GameApi api) { Api = api; }

    ICoreAPI IWorldAccessor.Api => Api;
    IClientPlayer IClientWorldAccessor.Player => Player;
    public EnumAppSide Side => Api.Side;
    public IPlayer[] AllOnlinePlayers => Players.ToArray<IPlayer>();
    public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);
    public Block GetBlock(AssetLocation blockCode) => Blocks.FirstOrDefault(b => b.Code.Equals(blockCode));
    public Item GetItem(AssetLocation itemCode) => Items.FirstOrDefault(i => i != null && i.Code.Equals(itemCode));

}

public partial class GamePlayer : IServerPlayer, IClientPlayer, IPlayerInventoryManager, IWorldPlayerData
{
    public string PlayerUID { get; }
    public string PlayerName { get; }
    public EntityPlayer Entity { get; }
    public readonly HashSet<string> Privileges = new() { Privilege.chat };
    // By inventory class name, as GetOwnInventory asks for them.
    public readonly Dictionary<string, InventoryBase> Inventories = new();
    public int ActiveSlot;
    public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
    public EnumCameraMode CameraMode { get; set; }
    // Packets for a player whose client is not the one in this process.
    public readonly List<object> Inbox = new();

    public GamePlayer(GameApi api, string uid, string name, bool admin)
    {
        PlayerUID = uid; PlayerName = name;
        Entity = new EntityPlayer { World = api.World, PlayerUID = uid };
        if (admin) Privileges.Add(Privilege.controlserver);
        Inventories["hotbar"] = new GameHotbar(uid, api);
    }

    public IPlayerInventoryManager InventoryManager => this;
    public IWorldPlayerData WorldData => this;
    public bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);
    public ItemSlot ActiveHotbarSlot => Inventories["hotbar"][ActiveSlot];
    public IInventory GetOwnInventory(string className) => Inventories.GetValueOrDefault(className);
}

public partial class GameHotbar : InventoryBasePlayer
{
    readonly ItemSlot[] slots;

    public GameHotbar(string playerUID, ICoreAPI api) : base("hotbar", playerUID, api)
    {
        slots = new ItemSlot[10];
        for (int i = 0; i < slots.Length; i++) slots[i] = new ItemSlotSurvival(this);
    }

    public override int Count => slots.Length;
    public override ItemSlot this[int slotId] => slots[slotId];
}
