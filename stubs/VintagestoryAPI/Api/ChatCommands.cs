/*
 * Stand-in for part of the game engine's API (not the real engine): the chat-command builder and its data.
 * Create ... HandleWith builds a tree of ChatCommand nodes (name, aliases, privilege, subcommands,
 * argument parsers, handler) that the stand-in game's dispatcher walks; each parser takes its own value
 * from the typed line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Vintagestory.API.Common
{
    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string commandName);
    }

    public interface IChatCommand
    {
        string Name { get; }
        IReadOnlyList<string> Aliases { get; }
        // Null when the command asks for no privilege of its own.
        string RequiredPrivilege { get; }
        bool PlayerRequired { get; }
        IReadOnlyDictionary<string, IChatCommand> Subcommands { get; }
        IReadOnlyList<ICommandArgumentParser> ArgumentParsers { get; }
        OnCommandDelegate Handler { get; }
        IChatCommand WithAlias(params string[] names);
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
    }

    // Keeps the root commands by name; the stand-in game's dispatcher looks them up here.
    public class ChatCommandApi : IChatCommandApi
    {
        public readonly Dictionary<string, IChatCommand> Commands = new();
        public CommandArgumentParsers Parsers { get; } = new();
        public IChatCommand Create(string commandName) => Commands[commandName] = new ChatCommand(commandName, null);
    }

    public class ChatCommand : IChatCommand
    {
        readonly ChatCommand parent;
        readonly List<string> aliases = new();
        readonly Dictionary<string, IChatCommand> subcommands = new();
        readonly List<ICommandArgumentParser> parsers = new();
        public string Name { get; }
        public IReadOnlyList<string> Aliases => aliases;
        public string RequiredPrivilege { get; private set; }
        public bool PlayerRequired { get; private set; }
        public IReadOnlyDictionary<string, IChatCommand> Subcommands => subcommands;
        public IReadOnlyList<ICommandArgumentParser> ArgumentParsers => parsers;
        public OnCommandDelegate Handler { get; private set; }

        public ChatCommand(string name, ChatCommand parent) { Name = name; this.parent = parent; }

        public IChatCommand WithAlias(params string[] names) { aliases.AddRange(names); return this; }
        // No help is shown here, so the text is not kept.
        public IChatCommand WithDescription(string description) => this;
        public IChatCommand RequiresPrivilege(string privilege) { RequiredPrivilege = privilege; return this; }
        public IChatCommand RequiresPlayer() { PlayerRequired = true; return this; }
        public IChatCommand BeginSubCommand(string name) => subcommands[name] = new ChatCommand(name, this);
        public IChatCommand EndSubCommand() => parent;
        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers.AddRange(parsers); return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
    }

    public interface ICommandArgumentParser
    {
        string ArgumentName { get; }
        // Takes this argument's value from the front of rest and leaves the remainder there; false when the
        // text is missing (for a mandatory argument) or does not fit.
        bool TryParse(ref string rest, out object value);
    }

    public class CommandArgumentParsers
    {
        public ICommandArgumentParser All(string argName) => new Parser(argName, true, true, w => w);
        public ICommandArgumentParser Word(string argName) => new Parser(argName, true, false, w => w);
        public ICommandArgumentParser OptionalWord(string argName) => new Parser(argName, false, false, w => w);
        public ICommandArgumentParser Int(string argName) => new Parser(argName, true, false,
            w => int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null);

        // One word, or with toEnd all the rest of the line, turned into a value by convert (null: no fit).
        sealed class Parser : ICommandArgumentParser
        {
            readonly bool toEnd;
            readonly Func<string, object> convert;
            public string ArgumentName { get; }
            public bool IsMandatoryArg { get; }

            public Parser(string name, bool mandatory, bool toEnd, Func<string, object> convert)
            { ArgumentName = name; IsMandatoryArg = mandatory; this.toEnd = toEnd; this.convert = convert; }

            public bool TryParse(ref string rest, out object value)
            {
                value = null;
                rest = (rest ?? "").TrimStart();
                if (rest.Length == 0) return !IsMandatoryArg;
                int end = 0;
                while (end < rest.Length && (toEnd || !char.IsWhiteSpace(rest[end]))) end++;
                value = convert(rest.Substring(0, end).TrimEnd());
                if (value == null) return false;
                rest = rest.Substring(end);
                return true;
            }
        }
    }

    public class Caller
    {
        public IPlayer Player { get; set; }
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller { get; set; }
        // The parsed values in the order of the command's parsers.
        public object[] Values { get; set; } = Array.Empty<object>();
        public object this[int index] => Values[index];
    }

    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status { get; set; }
        public string StatusMessage { get; set; }
        public static TextCommandResult Success(string message) => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
    }
}

namespace Vintagestory.API.Server
{
    public static class Privilege
    {
        public const string chat = "chat";
        public const string controlserver = "controlserver";
    }
}
