/*
 * The stand-in game (not the real game): the character side of a joined player. Join gives each
 * side's player the character inventory (GlobalConstants.characterInvClassName); the client's copy
 * is loaded from the server's through ToTreeAttributes/FromTreeAttributes, as the game hands it
 * on, and again after MoveToCharacter moves a held stack into one of its slots. Each player's
 * entity gets an animation manager over the stand-in's player shape and, on the client, a shape
 * renderer. The client opens the character window; RenderFrame draws every
 * player's shape as a client frame does, the shadow pass first, then the opaque pass. SVG icons
 * are recorded, not drawn.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace StandIn;

public partial class StandInGame
{
    static readonly AssetLocation PlayerShape = new("game", "shapes/entity/player.json");

    static InventoryCharacter CharacterOf(GamePlayer player) => (InventoryCharacter)player.Inventories[GlobalConstants.characterInvClassName];

    void JoinCharacter(GamePlayer player, GamePlayer own)
    {
        player.Inventories[GlobalConstants.characterInvClassName] = new InventoryCharacter(GlobalConstants.characterInvClassName, player.PlayerUID, Server);
        own.Inventories[GlobalConstants.characterInvClassName] = new InventoryCharacter(GlobalConstants.characterInvClassName, own.PlayerUID, Client);
        SendCharacter(player);
        foreach (var p in new[] { player, own }) p.Entity.AnimManager = new PlayerAnimationManager(Assets.TryGet(PlayerShape).ToObject<Shape>());
        own.ShapeRenderer = new EntityPlayerShapeRenderer(own.Entity);
    }

    // The client's copy of the player's character inventory is loaded from the server's tree.
    void SendCharacter(GamePlayer player)
    {
        var tree = new TreeAttribute();
        CharacterOf(player).ToTreeAttributes(tree);
        CharacterOf(Client.World.Players.First(p => p.PlayerUID == player.PlayerUID)).FromTreeAttributes(tree);
    }

    // A slot click in the character window moving part of the held stack into a character slot by its rules.
    public int MoveToCharacter(GamePlayer player, int slotId, int quantity)
    {
        int moved = Move(player.ActiveHotbarSlot, CharacterOf(player)[slotId], quantity);
        if (moved > 0) SendCharacter(player);
        return moved;
    }

    public GuiDialogCharacter OpenCharacterWindow()
    {
        var dialog = new GuiDialogCharacter(Client);
        dialog.TryOpen();
        return dialog;
    }

    // Every player's shape, in the shadow pass with the shadow program in use, then in the opaque pass
    // with the entity program in use, which takes each shape's model matrix before it is drawn.
    public void RenderFrame(float dt)
    {
        var render = Client.Renderer;
        render.ShadowShader.Use();
        foreach (var p in Client.World.Players) p.ShapeRenderer.DoRender3DOpaque(dt, true);
        render.ShadowShader.Stop();
        render.EntityShader.Use();
        foreach (var p in Client.World.Players)
        {
            render.EntityShader.UniformMatrix("modelMatrix", p.ShapeRenderer.ModelMat);
            p.ShapeRenderer.DoRender3DOpaque(dt, false);
        }
        render.EntityShader.Stop();
    }
}

public partial class GameRender
{
    GameShader shadowShader;
    public GameShader ShadowShader => shadowShader ??= new GameShader(this);
    GameShader entityShader;
    public GameShader EntityShader => entityShader ??= new GameShader(this);
}

public partial class GamePlayer
{
    public EntityPlayerShapeRenderer ShapeRenderer;
}

// The running animations by code; poses come from the player shape.
public class PlayerAnimationManager : IAnimationManager
{
    public Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode { get; } = new();
    public IAnimator Animator { get; }

    public PlayerAnimationManager(Shape shape) { Animator = new ShapeAnimator(shape, ActiveAnimationsByAnimCode); }
}

// The stand-in world has no light sources or shade: every block is in full daylight.
public partial class GameBlockAccessor
{
    public Vec4f GetLightRGBs(BlockPos pos) => new(1, 1, 1, 1);
}

public partial class GameGui
{
    public readonly List<(AssetLocation svg, int x, int y, int width, int height, int color)> DrawnSvgs = new();

    public void DrawSvg(IAsset svgAsset, Cairo.ImageSurface intoSurface, int posx, int posy, int width, int height, int color)
        => DrawnSvgs.Add((svgAsset.Location, posx, posy, width, height, color));
}
