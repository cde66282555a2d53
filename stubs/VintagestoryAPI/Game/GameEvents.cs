/*
 * The stand-in game (not the real game): one side's events and scheduler (tick listeners, delayed
 * callbacks and main-thread tasks, run by StandInGame.Tick on the game's clock), and its network:
 * named channels whose packets are copied through JSON as they go to the client of the player
 * they are for, so no object is shared between the sides.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace StandIn;

public partial class GameEvents : IServerEventAPI, IClientEventAPI
{
    // A listener repeats every Interval ms; a delayed callback runs once, Interval ms after it was set.
    // UnregisterGameTickListener removes either.
    public class Timer
    {
        public long Id, Last;
        public int Interval;
        public bool Repeat;
        public Action<float> Handler;
    }

    readonly StandInGame game;
    long lastId;
    public readonly List<Timer> Timers = new();
    public readonly ConcurrentQueue<Action> MainThreadTasks = new();

    public GameEvents(StandInGame game) { this.game = game; }

    public event Action SaveGameLoaded, GameWorldSave;
    public event PlayerDelegate PlayerJoin;
    public event BlockBreakDelegate DidBreakBlock;

    internal void FireSaveGameLoaded() => SaveGameLoaded?.Invoke();
    internal void FireGameWorldSave() => GameWorldSave?.Invoke();
    internal void FirePlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);

    long Add(Action<float> handler, int ms, bool repeat)
    {
        Timers.Add(new Timer { Id = ++lastId, Last = game.ElapsedMilliseconds, Interval = ms, Repeat = repeat, Handler = handler });
        return lastId;
    }

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) => Add(onGameTick, millisecondInterval, true);
    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => Add(onDelayedCallback, millisecondDelay, false);
    public void UnregisterGameTickListener(long listenerId) => Timers.RemoveAll(t => t.Id == listenerId);
    public void EnqueueMainThreadTask(Action action, string code) => MainThreadTasks.Enqueue(action);

    internal void Tick()
    {
        long now = game.ElapsedMilliseconds;
        foreach (var t in Timers.ToList())
        {
            if (now - t.Last < t.Interval || !Timers.Contains(t)) continue;
            float dt = (now - t.Last) / 1000f;
            t.Last = now;
            if (!t.Repeat) Timers.Remove(t);
            t.Handler(dt);
        }
        for (int n = MainThreadTasks.Count; n > 0 && MainThreadTasks.TryDequeue(out var task); n--) task();
    }
}

public partial class GameNetwork : IServerNetworkAPI, IClientNetworkAPI
{
    public readonly GameApi Api;
    public readonly Dictionary<string, GameChannel> Channels = new();

    public GameNetwork(GameApi api) { Api = api; }

    public INetworkChannel RegisterChannel(string channelName) => Channels[channelName] = new GameChannel(this, channelName);
    IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
    IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
}

public partial class GameChannel : IServerNetworkChannel, IClientNetworkChannel
{
    readonly GameNetwork network;
    public readonly string Name;
    public readonly HashSet<Type> MessageTypes = new();
    public readonly Dictionary<Type, Action<object>> Handlers = new();

    public GameChannel(GameNetwork network, string name) { this.network = network; Name = name; }

    public INetworkChannel RegisterMessageType<T>() { MessageTypes.Add(typeof(T)); return this; }

    public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
    {
        Handlers[typeof(T)] = p => handler((T)p);
        return this;
    }

    // To the game's client when it is that player's; other players' copies wait in their Inbox.
    public void SendPacket<T>(T message, params IServerPlayer[] players)
    {
        if (!MessageTypes.Contains(typeof(T))) throw new InvalidOperationException("Message type " + typeof(T).Name + " is not registered on channel " + Name);
        var client = network.Api.Game.Client;
        foreach (var p in players)
        {
            var copy = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(message), typeof(T));
            if (client?.World.Player?.PlayerUID == p.PlayerUID) client.Network.Channels.GetValueOrDefault(Name)?.Receive(copy);
            else (p as GamePlayer)?.Inbox.Add(copy);
        }
    }

    public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        => SendPacket(message, network.Api.World.Players.Except(exceptPlayers.OfType<GamePlayer>()).ToArray<IServerPlayer>());

    public void Receive(object packet) => Handlers.GetValueOrDefault(packet.GetType())?.Invoke(packet);
}
