/*
 * Stand-in for part of the game engine's API (not the real engine): named network channels carrying
 * message types between the sides. The stand-in game implements them; the client side (IClientNetworkAPI,
 * IClientNetworkChannel) lives with the client types and uses the handler delegate here.
 */
using Vintagestory.API.Common;

namespace Vintagestory.API.Common
{
    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface INetworkChannel
    {
        INetworkChannel RegisterMessageType<T>();
    }
}

namespace Vintagestory.API.Server
{
    public interface IServerNetworkAPI : INetworkAPI
    {
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }
}

namespace Vintagestory.API.Client
{
    // Runs on the client for each packet of type T the server sends.
    public delegate void NetworkServerMessageHandler<T>(T packet);
}
