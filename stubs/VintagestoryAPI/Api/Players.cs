/*
 * Stand-in for part of the game engine's API (not the real engine): players as the mod sees them, their
 * inventories, per-world data and the server's record of players who are offline. The stand-in game
 * implements these for the players that join it.
 */
using Vintagestory.API.Common;

namespace Vintagestory.API.Common
{
    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
        bool HasPrivilege(string privilegeCode);
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        IInventory GetOwnInventory(string className);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
    }

    public enum EnumGameMode { Survival, Creative }
}

namespace Vintagestory.API.Server
{
    public interface IServerPlayer : IPlayer
    {
        // Shows the text to this player as an in-game error notice under the code.
        void SendIngameError(string code, string message);
    }

    public interface IServerPlayerData
    {
        string PlayerUID { get; }
        string LastKnownPlayername { get; }
    }

    public interface IPlayerDataManager
    {
        // Null when no player ever joined under that name.
        IServerPlayerData GetPlayerDataByLastKnownName(string playerName);
    }
}
