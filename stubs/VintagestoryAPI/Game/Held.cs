/*
 * The stand-in game (not the real game): a player's right click with what is in hand. The held
 * stack's collectible runs OnHeldInteractStart on the player's own client first, with its copy of
 * the hotbar slot, then on the server; the server's slot is then sent to the client again, as the
 * game keeps a player's inventory in step. Also what the client's discovery notices show.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace StandIn;

public partial class StandInGame
{
    // Aiming at blockSel, with shift held or not; true when the server's collectible handled it.
    public bool UseHeld(GamePlayer player, BlockSelection blockSel, bool shift)
    {
        if (Own(player) is { } own) { MirrorHand(player); Interact(own, blockSel, shift); }
        bool handled = Interact(player, blockSel, shift);
        MirrorHand(player);
        return handled;
    }

    static bool Interact(GamePlayer player, BlockSelection blockSel, bool shift)
    {
        var slot = player.ActiveHotbarSlot;
        var handling = EnumHandHandling.NotHandled;
        player.Entity.Controls.ShiftKey = shift;
        slot.Itemstack?.Collectible.OnHeldInteractStart(slot, player.Entity, blockSel.Clone(), null, true, ref handling);
        return handling == EnumHandHandling.Handled;
    }
}

public partial class ClientApi
{
    // The discovery texts shown on the screen, in order.
    public readonly List<(string Code, string Text)> Discoveries = new();
    public void TriggerIngameDiscovery(object sender, string errorCode, string text) => Discoveries.Add((errorCode, text));
}
