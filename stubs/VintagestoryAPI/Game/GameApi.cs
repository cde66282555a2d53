/*
 * The stand-in game (not the real game): the API each side hands the mod. GameApi holds what both
 * sides share (world, events, network, logger, mod systems, class registries, object cache, mod
 * config files); ServerApi and ClientApi add their side's members. Also the asset store, the log
 * and the save game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace StandIn;

public abstract partial class GameApi : ICoreAPI, IModLoader
{
    public readonly StandInGame Game;
    public EnumAppSide Side { get; }
    public GameWorld World { get; }
    public GameEvents Event { get; }
    public GameNetwork Network { get; }
    public GameLogger Logger { get; }
    public readonly List<ModSystem> Systems = new();
    public Dictionary<string, object> ObjectCache { get; } = new();
    public readonly Dictionary<string, Type> BlockClasses = new() { ["LiquidContainer"] = typeof(GameLiquidContainer), ["Multiblock"] = typeof(GameMultiblockPart) }, BlockEntityClasses = new(), ItemClasses = new();

    protected GameApi(StandInGame game, EnumAppSide side)
    {
        Game = game; Side = side;
        Logger = new GameLogger(Path.Combine(game.DataFolder, "logs", side.ToString().ToLowerInvariant() + ".log"));
        World = new GameWorld(this);
        Event = new GameEvents(game);
        Network = new GameNetwork(this);
    }

    IWorldAccessor ICoreAPI.World => World;
    IAssetManager ICoreAPI.Assets => Game.Assets;
    ILogger ICoreAPI.Logger => Logger;
    IModLoader ICoreAPI.ModLoader => this;
    INetworkAPI ICoreAPI.Network => Network;
    IEventAPI ICoreAPI.Event => Event;

    public T GetModSystem<T>() where T : ModSystem => Systems.OfType<T>().FirstOrDefault();

    public void RegisterBlockClass(string blockClassName, Type blockType) => BlockClasses[blockClassName] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockentityType) => BlockEntityClasses[className] = blockentityType;
    public void RegisterItemClass(string itemClassName, Type itemType) => ItemClasses[itemClassName] = itemType;

    string ConfigPath(string filename) => Path.Combine(Game.DataFolder, "ModConfig", filename);

    public T LoadModConfig<T>(string filename)
        => File.Exists(ConfigPath(filename)) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(ConfigPath(filename))) : default;

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(filename)));
        File.WriteAllText(ConfigPath(filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }
}

public partial class ServerApi : GameApi, ICoreServerAPI, IWorldManagerAPI, IPlayerDataManager
{
    public ChatCommandApi ChatCommands { get; } = new();

    public ServerApi(StandInGame game) : base(game, EnumAppSide.Server) { }

    IServerWorldAccessor ICoreServerAPI.World => World;
    IServerNetworkAPI ICoreServerAPI.Network => Network;
    IServerEventAPI ICoreServerAPI.Event => Event;
    IWorldManagerAPI ICoreServerAPI.WorldManager => this;
    IChatCommandApi ICoreServerAPI.ChatCommands => ChatCommands;
    IPlayerDataManager ICoreServerAPI.PlayerData => this;
    ISaveGame IWorldManagerAPI.SaveGame => Game.SaveGame;

    public IServerPlayerData GetPlayerDataByLastKnownName(string playerName)
        => Game.SaveGame.LastKnownNames.FirstOrDefault(e => string.Equals(e.Value, playerName, StringComparison.OrdinalIgnoreCase)) is { Key: { } uid, Value: { } name }
            ? new GamePlayerData(uid, name) : null;
}

public record GamePlayerData(string PlayerUID, string LastKnownPlayername) : IServerPlayerData;

public partial class ClientApi : GameApi, ICoreClientAPI
{
    public GameGui Gui { get; } = new();

    public ClientApi(StandInGame game) : base(game, EnumAppSide.Client) { }

    IClientNetworkAPI ICoreClientAPI.Network => Network;
    IClientWorldAccessor ICoreClientAPI.World => World;
    IClientEventAPI ICoreClientAPI.Event => Event;
    IGuiAPI ICoreClientAPI.Gui => Gui;
    public long ElapsedMilliseconds => Game.ElapsedMilliseconds;
}

public partial class GameGui : IGuiAPI
{
    public IconUtil Icons { get; } = new();
}

// Every file under each root's <domain>/ folder, keyed domain:relative/path; a later root wins.
public partial class GameAssets : IAssetManager
{
    public readonly Dictionary<AssetLocation, IAsset> All = new();

    public void LoadFolder(string root)
    {
        if (!Directory.Exists(root)) return;
        foreach (var domainDir in Directory.GetDirectories(root))
            foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
            {
                var loc = new AssetLocation(Path.GetFileName(domainDir), Path.GetRelativePath(domainDir, file).Replace('\\', '/'));
                All[loc] = new Asset(loc, File.ReadAllBytes(file));
            }
    }

    /// <summary>
    /// In this stub, loadAsset is ignored and TryGet only looks in what LoadFolder has already
    /// read. In the game, TryGet loads the asset's data when loadAsset is true.
    /// </summary>
    public IAsset TryGet(AssetLocation location, bool loadAsset = true) => All.GetValueOrDefault(location);
}

// Writes each line to the side's log file and keeps it in Lines.
public partial class GameLogger : ILogger
{
    readonly string path;
    public readonly List<string> Lines = new();

    public GameLogger(string path) { this.path = path; Directory.CreateDirectory(Path.GetDirectoryName(path)); }

    void Log(string level, string format, object[] args)
    {
        var line = "[" + level + "] " + (args.Length == 0 ? format : string.Format(format, args));
        lock (Lines) { Lines.Add(line); File.AppendAllText(path, line + Environment.NewLine); }
    }

    public void Warning(string format, params object[] args) => Log("Warning", format, args);
    public void Error(string format, params object[] args) => Log("Error", format, args);
    public void VerboseDebug(string format, params object[] args) => Log("VerboseDebug", format, args);
}

// Kept in memory; StandInGame.Save writes it to the data folder and Boot reads it back.
public partial class GameSaveGame : ISaveGame
{
    public Dictionary<string, byte[]> Data = new();
    public Dictionary<string, string> LastKnownNames = new();

    public byte[] GetData(string name) => Data.GetValueOrDefault(name);
    public void StoreData(string name, byte[] data) => Data[name] = data;
}
