/*
 * Stand-in for part of the game engine's API (not the real engine): the side APIs handed to the mod
 * (ICoreAPI, ICoreServerAPI), mod loading (IModLoader, Mod, ModSystem), the logger, the events of both
 * sides (IEventAPI, IServerEventAPI) and the world save. The stand-in game implements the interfaces and calls the ModSystem hooks.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IAssetManager Assets { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        INetworkAPI Network { get; }
        IEventAPI Event { get; }
        Dictionary<string, object> ObjectCache { get; }
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterItemClass(string itemClassName, Type itemType);
        // Null when the file does not exist yet; throws on a file that does not parse.
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    // Events and the clock that both sides share.
    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void UnregisterGameTickListener(long listenerId);
        // Runs once, millisecondDelay ms from now; UnregisterGameTickListener cancels it.
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
    }

    public interface IModLoader
    {
        T GetModSystem<T>() where T : ModSystem;
    }

    public interface ILogger
    {
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
    }

    public class Mod
    {
        public ILogger Logger { get; set; }
    }

    // The game creates one instance of each ModSystem class in the mod, sets Mod and calls the hooks in
    // boot order on each side it loads for.
    public abstract class ModSystem
    {
        public Mod Mod { get; set; }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }
}

namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void BlockBreakDelegate(IServerPlayer byPlayer, int oldBlockId, BlockSelection blockSel);

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerNetworkAPI Network { get; }
        new IServerEventAPI Event { get; }
        IWorldManagerAPI WorldManager { get; }
        IChatCommandApi ChatCommands { get; }
        IPlayerDataManager PlayerData { get; }
    }

    public interface IServerEventAPI : IEventAPI
    {
        event Action SaveGameLoaded;
        event Action GameWorldSave;
        event PlayerDelegate PlayerJoin;
        event BlockBreakDelegate DidBreakBlock;
    }

    public interface IWorldManagerAPI
    {
        ISaveGame SaveGame { get; }
    }

    public interface ISaveGame
    {
        // Null when nothing was stored under the name.
        byte[] GetData(string name);
        void StoreData(string name, byte[] data);
    }
}
