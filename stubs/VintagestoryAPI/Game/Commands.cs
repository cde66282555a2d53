/*
 * The stand-in game (not the real game): runs a typed chat line such as "/arms register Red Lion"
 * as a player. It finds the command and its subcommands by name or alias, checks each level's
 * privilege and player requirement, parses the arguments and calls the handler.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace StandIn;

public partial class StandInGame
{
    public TextCommandResult RunCommand(IServerPlayer player, string line)
    {
        string rest = line.Trim().TrimStart('/'), word = "";
        IChatCommand cmd = null;
        IEnumerable<IChatCommand> choices = Server.ChatCommands.Commands.Values;
        while (true)
        {
            rest = rest.TrimStart();
            word = new string(rest.TakeWhile(c => !char.IsWhiteSpace(c)).ToArray());
            var next = choices.FirstOrDefault(c => c.Name == word || c.Aliases.Contains(word));
            if (next == null) break;
            cmd = next;
            rest = rest.Substring(word.Length);
            if (cmd.RequiredPrivilege != null && player?.HasPrivilege(cmd.RequiredPrivilege) != true)
                return TextCommandResult.Error("You lack the privilege " + cmd.RequiredPrivilege + " for /" + cmd.Name);
            if (cmd.PlayerRequired && player == null) return TextCommandResult.Error("/" + cmd.Name + " must be run by a player");
            choices = cmd.Subcommands.Values;
        }
        if (cmd == null) return TextCommandResult.Error("Unknown command /" + word);
        if (cmd.Handler == null) return TextCommandResult.Error(word == "" ? "/" + cmd.Name + " needs a subcommand" : "Unknown subcommand " + word + " of /" + cmd.Name);

        var values = new object[cmd.ArgumentParsers.Count];
        for (int i = 0; i < values.Length; i++)
            if (!cmd.ArgumentParsers[i].TryParse(ref rest, out values[i]))
                return TextCommandResult.Error("Missing or bad argument " + cmd.ArgumentParsers[i].ArgumentName + " of /" + cmd.Name);
        return cmd.Handler(new TextCommandCallingArgs { Caller = new Caller { Player = player }, Values = values });
    }
}
