/*
 * The stand-in game (not the real game): boots a mod the way the game would, with a server and a
 * client side in one process. Boot reads the assets (the stand-in's own assets/ beside this assembly,
 * then the mod's, which win on a clash), loads every domain's lang/en.json, and per side creates the
 * mod's ModSystems, runs Start and AssetsLoaded, loads the block and item types, then
 * StartServerSide or StartClientSide; the server then fires SaveGameLoaded. Tick advances the clock,
 * Join brings a player in, Save writes the save game, Dispose unloads each side's blocks and items,
 * then disposes the systems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace StandIn;

public partial class StandInGame : IDisposable
{
    public readonly Assembly ModAssembly;
    public readonly string ModFolder, DataFolder;
    public readonly GameAssets Assets = new();
    public ServerApi Server { get; private set; }
    public ClientApi Client { get; private set; }
    public long ElapsedMilliseconds { get; private set; }
    public GameSaveGame SaveGame = new();

    public StandInGame(Assembly modAssembly, string modFolder, string dataFolder)
    {
        ModAssembly = modAssembly; ModFolder = modFolder; DataFolder = dataFolder;
    }

    string SavePath => Path.Combine(DataFolder, "savegame.json");

    public void Boot()
    {
        RuntimeEnv.MainThreadId = Environment.CurrentManagedThreadId;
        Directory.CreateDirectory(DataFolder);
        var own = Path.Combine(Path.GetDirectoryName(typeof(StandInGame).Assembly.Location), "assets");
        foreach (var root in new[] { own, Path.Combine(ModFolder, "assets") }.Select(Path.GetFullPath).Distinct())
            Assets.LoadFolder(root);
        Lang.Clear();
        foreach (var a in Assets.All.Values.Where(a => a.Location.Path == "lang/en.json"))
            Lang.Load(a.Location.Domain, a.ToObject<Dictionary<string, string>>());
        if (File.Exists(SavePath)) SaveGame = JsonConvert.DeserializeObject<GameSaveGame>(File.ReadAllText(SavePath));

        Server = new ServerApi(this);
        StartSide(Server, s => s.StartServerSide(Server));
        Server.Event.FireSaveGameLoaded();
        Client = new ClientApi(this);
        StartSide(Client, s => s.StartClientSide(Client));
    }

    void StartSide(GameApi api, Action<ModSystem> startSide)
    {
        var mod = new Mod { Logger = api.Logger };
        foreach (var t in ModAssembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
        {
            var system = (ModSystem)Activator.CreateInstance(t);
            system.Mod = mod;
            if (system.ShouldLoad(api.Side)) api.Systems.Add(system);
        }
        foreach (var s in api.Systems) s.Start(api);
        foreach (var s in api.Systems) s.AssetsLoaded(api);
        LoadTypes(api, "blocktypes/", api.World.Blocks, api.BlockClasses);
        LoadTypes(api, "itemtypes/", api.World.Items, api.ItemClasses);
        foreach (var c in api.World.Blocks.Concat<CollectibleObject>(api.World.Items).Where(c => c != null)) c.OnLoaded(api);
        foreach (var s in api.Systems) startSide(s);
    }

    // One collectible per combination of variant states, of the class registered under "class"; the
    // list index is the id (blocks start after air, items at 1). A block also takes its type's boxes
    // and multiblock body.
    void LoadTypes<T>(GameApi api, string folder, List<T> into, Dictionary<string, Type> classes) where T : CollectibleObject
    {
        foreach (var asset in Assets.All.Values.Where(a => a.Location.Path.StartsWith(folder) && a.Location.Path.EndsWith(".json"))
                     .OrderBy(a => a.Location.ToString(), StringComparer.Ordinal))
        {
            var json = JObject.Parse(Encoding.UTF8.GetString(asset.Data));
            string className = (string)json["class"];
            var type = className != null && classes.TryGetValue(className, out var ct) ? ct : typeof(T);
            if (className != null && type == typeof(T)) api.Logger.Warning("No class {0} registered for {1}, using {2}", className, asset.Location, type.Name);
            IEnumerable<List<(string group, string state)>> combos = new[] { new List<(string, string)>() };
            foreach (var g in json["variantgroups"] ?? new JArray())
                combos = combos.SelectMany(c => g["states"].Select(s => c.Append(((string)g["code"], (string)s)).ToList())).ToList();
            foreach (var combo in combos)
            {
                var c = (T)Activator.CreateInstance(type);
                c.Id = into.Count;
                c.Code = new AssetLocation(asset.Location.Domain, string.Concat(combo.Select(v => "-" + v.state).Prepend((string)json["code"])));
                foreach (var (group, state) in combo) c.Variant[group] = state;
                c.Attributes = json["attributes"] is JToken attr ? new JsonObject(attr) : null;
                if (c is Block b)
                {
                    b.EntityClass = (string)json["entityClass"];
                    if ((bool?)json["sideSolid"] == true) Array.Fill(b.SideSolid, true);
                    b.Replaceable = (int?)json["replaceable"] ?? 0;
                    b.Liquid = (bool?)json["liquid"] == true;
                    b.SelectionBoxes = json["selectionBox"]?.ToObject<Cuboidf>() is { } sel ? new[] { sel } : null;
                    b.CollisionBoxes = json["collisionBox"]?.ToObject<Cuboidf>() is { } col ? new[] { col } : null;
                    b.Multiblock = GameMultiblock.From(json, b.Code.Path);
                }
                if (c is Item item && json["textures"] is JToken tex) item.Textures = tex.ToObject<Dictionary<string, CompositeTexture>>();
                into.Add(c);
            }
        }
    }

    // Runs every due tick listener and delayed callback of both sides, then their queued main-thread
    // tasks, then the client's tesselation; a listener runs at most once per call, with dt the seconds
    // since its last run.
    public void Tick(int ms)
    {
        ElapsedMilliseconds += ms;
        Server.Event.Tick();
        Client.Event.Tick();
        Client.TesselateDirty();
    }

    public GamePlayer Join(string uid, string name, bool admin = false)
    {
        var player = new GamePlayer(Server, uid, name, admin);
        Server.World.Players.Add(player);
        var own = new GamePlayer(Client, uid, name, admin);
        Client.World.Players.Add(own);
        Client.World.Player ??= own;
        SaveGame.LastKnownNames[uid] = name;
        JoinCharacter(player, own);
        Server.Event.FirePlayerJoin(player);
        return player;
    }

    public void Save()
    {
        Server.Event.FireGameWorldSave();
        File.WriteAllText(SavePath, JsonConvert.SerializeObject(SaveGame));
    }

    public void Dispose()
    {
        foreach (var api in new GameApi[] { Client, Server }.Where(a => a != null))
            foreach (var c in api.World.Blocks.Concat<CollectibleObject>(api.World.Items).Where(c => c != null)) c.OnUnloaded(api);
        foreach (var s in (Client?.Systems ?? new()).Concat(Server?.Systems ?? new())) s.Dispose();
    }
}
