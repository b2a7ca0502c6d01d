// Stand-in for the game's API (Vintagestory.API.Common): chat commands, their arguments and results.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vintagestory.API.Common
{
    /// <summary>Runs a command with its parsed arguments.</summary>
    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    /// <summary>Registers chat commands; the stand-in game implements it and runs typed commands.</summary>
    public interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string commandName);
        /// <summary>The command of that name, made by Create if it does not exist yet.</summary>
        IChatCommand GetOrCreate(string commandName);
    }

    /// <summary>A command or subcommand, built fluently.</summary>
    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
        /// <summary>Starts a subcommand; its builder calls apply to it until EndSubCommand.</summary>
        IChatCommand BeginSubCommand(string name);
        /// <summary>Returns to the parent command.</summary>
        IChatCommand EndSubCommand();
    }

    /// <summary>Who runs a command.</summary>
    public class Caller
    {
        public IPlayer Player;
        /// <summary>Privileges of a caller without a player (e.g. the console); "*" means all.</summary>
        public string[] CallerPrivileges;

        public bool HasPrivilege(string privilege)
        {
            if (Player != null) return Player.HasPrivilege(privilege);
            return CallerPrivileges != null && (CallerPrivileges.Contains("*") || CallerPrivileges.Contains(privilege));
        }
    }

    /// <summary>The words of a typed command not consumed yet.</summary>
    public class CmdArgs
    {
        readonly List<string> words;

        public CmdArgs(string joinedArgs)
        {
            words = (joinedArgs ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public int Length => words.Count;

        public string PeekWord(string defaultValue = null) => words.Count > 0 ? words[0] : defaultValue;

        public string PopWord(string defaultValue = null)
        {
            if (words.Count == 0) return defaultValue;
            string w = words[0];
            words.RemoveAt(0);
            return w;
        }

        /// <summary>All remaining words, joined by spaces.</summary>
        public string PopAll()
        {
            string s = string.Join(" ", words);
            words.Clear();
            return s;
        }

        public override string ToString() => string.Join(" ", words);
    }

    /// <summary>Everything a command handler gets.</summary>
    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public IChatCommand Command;
        public CmdArgs RawArgs;
        public List<ICommandArgumentParser> Parsers = new List<ICommandArgumentParser>();

        /// <summary>The parsed value of the index-th argument.</summary>
        public object this[int index] => Parsers[index].GetValue();
    }

    /// <summary>What a command answers.</summary>
    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public string ErrorCode;

        public static TextCommandResult Success(string message = "")
            => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message };

        public static TextCommandResult Error(string message, string errorCode = "")
            => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
    }

    /// <summary>Parses one argument from the remaining words.</summary>
    public interface ICommandArgumentParser
    {
        string ArgumentName { get; }
        bool IsMandatoryArg { get; }
        string LastErrorMessage { get; }
        /// <summary>Resets to the default value before parsing.</summary>
        void PreProcess(TextCommandCallingArgs args);
        /// <summary>Consumes words from args.RawArgs.</summary>
        EnumParseResult TryProcess(TextCommandCallingArgs args);
        object GetValue();
    }

    /// <summary>Shared parts of the argument parsers.</summary>
    public abstract class ArgumentParserBase : ICommandArgumentParser
    {
        public string ArgumentName { get; protected set; }
        public bool IsMandatoryArg { get; protected set; }
        public string LastErrorMessage { get; protected set; }

        protected ArgumentParserBase(string argName, bool isMandatoryArg)
        {
            ArgumentName = argName;
            IsMandatoryArg = isMandatoryArg;
        }

        public virtual void PreProcess(TextCommandCallingArgs args)
        {
            LastErrorMessage = null;
        }

        public EnumParseResult TryProcess(TextCommandCallingArgs args)
        {
            if (args.RawArgs == null || args.RawArgs.Length == 0)
            {
                if (!IsMandatoryArg) return EnumParseResult.Good;
                LastErrorMessage = "Missing argument " + ArgumentName;
                return EnumParseResult.Bad;
            }
            return Parse(args.RawArgs);
        }

        protected abstract EnumParseResult Parse(CmdArgs raw);

        protected EnumParseResult Fail(string message)
        {
            LastErrorMessage = message;
            return EnumParseResult.Bad;
        }

        public abstract object GetValue();
    }

    /// <summary>One word, optionally limited to a set of words.</summary>
    public class WordArgParser : ArgumentParserBase
    {
        readonly string[] allowed;
        string value;

        public WordArgParser(string argName, bool isMandatoryArg, string[] allowedWords = null) : base(argName, isMandatoryArg)
        {
            allowed = allowedWords;
        }

        public override void PreProcess(TextCommandCallingArgs args)
        {
            base.PreProcess(args);
            value = null;
        }

        protected override EnumParseResult Parse(CmdArgs raw)
        {
            string w = raw.PopWord();
            if (allowed != null && !allowed.Contains(w))
                return Fail(ArgumentName + " must be one of: " + string.Join(", ", allowed));
            value = w;
            return EnumParseResult.Good;
        }

        public override object GetValue() => value;
    }

    /// <summary>A whole number.</summary>
    public class IntArgParser : ArgumentParserBase
    {
        readonly int defaultValue;
        int value;

        public IntArgParser(string argName, int defaultValue, bool isMandatoryArg) : base(argName, isMandatoryArg)
        {
            this.defaultValue = defaultValue;
        }

        public override void PreProcess(TextCommandCallingArgs args)
        {
            base.PreProcess(args);
            value = defaultValue;
        }

        protected override EnumParseResult Parse(CmdArgs raw)
        {
            string w = raw.PopWord();
            if (!int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                return Fail(ArgumentName + ": not a number: " + w);
            value = v;
            return EnumParseResult.Good;
        }

        public override object GetValue() => value;
    }

    /// <summary>A decimal number within a range.</summary>
    public class DoubleArgParser : ArgumentParserBase
    {
        readonly double min;
        readonly double max;
        double value;

        public DoubleArgParser(string argName, double min, double max, bool isMandatoryArg) : base(argName, isMandatoryArg)
        {
            this.min = min;
            this.max = max;
        }

        public override void PreProcess(TextCommandCallingArgs args)
        {
            base.PreProcess(args);
            value = 0;
        }

        protected override EnumParseResult Parse(CmdArgs raw)
        {
            string w = raw.PopWord();
            if (!double.TryParse(w.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return Fail(ArgumentName + ": not a number: " + w);
            if (v < min || v > max)
                return Fail(string.Format(CultureInfo.InvariantCulture, "{0} must be between {1} and {2}", ArgumentName, min, max));
            value = v;
            return EnumParseResult.Good;
        }

        public override object GetValue() => value;
    }

    /// <summary>All remaining words as one string.</summary>
    public class AllArgParser : ArgumentParserBase
    {
        string value;

        public AllArgParser(string argName, bool isMandatoryArg) : base(argName, isMandatoryArg)
        {
        }

        public override void PreProcess(TextCommandCallingArgs args)
        {
            base.PreProcess(args);
            value = null;
        }

        protected override EnumParseResult Parse(CmdArgs raw)
        {
            value = raw.PopAll();
            return EnumParseResult.Good;
        }

        public override object GetValue() => value;
    }

    /// <summary>Makes argument parsers (api.ChatCommands.Parsers).</summary>
    public class CommandArgumentParsers
    {
        public ICommandArgumentParser Word(string argName) => new WordArgParser(argName, true);
        public ICommandArgumentParser OptionalWord(string argName) => new WordArgParser(argName, false);
        public ICommandArgumentParser WordRange(string argName, params string[] words) => new WordArgParser(argName, true, words);
        public ICommandArgumentParser Int(string argName) => new IntArgParser(argName, 0, true);
        public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new IntArgParser(argName, defaultValue, false);
        public ICommandArgumentParser DoubleRange(string argName, double min, double max) => new DoubleArgParser(argName, min, max, true);
        public ICommandArgumentParser OptionalAll(string argName) => new AllArgParser(argName, false);
    }
}
