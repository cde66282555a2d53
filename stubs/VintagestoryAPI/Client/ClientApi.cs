/*
 * Stand-in for part of the game engine's client API (not the real engine): the client core API,
 * its world, events, network and player, and the GUI API with its custom icon painters. Only the
 * members the mod calls; the stand-in client implements the interfaces.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public interface ICoreClientAPI : ICoreAPI
{
    new IClientNetworkAPI Network { get; }
    new IClientWorldAccessor World { get; }
    new IClientEventAPI Event { get; }
    ITesselatorAPI Tesselator { get; }
    ITesselatorManager TesselatorManager { get; }
    IBlockTextureAtlasAPI BlockTextureAtlas { get; }
    IGuiAPI Gui { get; }
    IRenderAPI Render { get; }
    long ElapsedMilliseconds { get; }
    void TriggerIngameDiscovery(object sender, string errorCode, string text);
    void TriggerIngameError(object sender, string errorCode, string text);
}

public interface IClientWorldAccessor : IWorldAccessor
{
    IClientPlayer Player { get; }
}

public interface IClientPlayer : IPlayer
{
    EnumCameraMode CameraMode { get; }
}

public enum EnumCameraMode { FirstPerson, ThirdPerson }

public interface IClientEventAPI : IEventAPI
{
    void EnqueueMainThreadTask(Action action, string code);
}

public interface IClientNetworkAPI : INetworkAPI
{
    IClientNetworkChannel GetChannel(string channelName);
    void SendPacketClient(object packetClient);
    void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
}

public interface IClientNetworkChannel : INetworkChannel
{
    IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
}

public interface IGuiAPI
{
    IconUtil Icons { get; }
    // The dialogs open now, oldest first.
    List<GuiDialog> OpenedGuis { get; }
    void DrawSvg(IAsset svgAsset, Cairo.ImageSurface intoSurface, int posx, int posy, int width, int height, int color);
}

/* Paints a named icon into a Cairo context at x, y in a w × h box, tinted by rgba. */
public delegate void DrawCustomIconDelegate(Cairo.Context ctx, int x, int y, float w, float h, double[] rgba);

public class IconUtil
{
    public Dictionary<string, DrawCustomIconDelegate> CustomIcons = new();
}
