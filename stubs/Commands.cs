// Stand-in for the command host library's command definitions, palettes, commands and responses,
// which can't be had. It holds only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Petabridge.Cmd
{
    /// <summary>
    /// One argument of a command, with every switch that names it.
    /// </summary>
    public sealed class CommandArgument
    {
        public CommandArgument(string name, string description, IReadOnlyCollection<string> switches,
            bool allowMultiple, bool isMandatory, string[] defaultValues, bool isFlag)
        {
            Name = name;
            Description = description;
            Switch = switches;
            AllowMultiple = allowMultiple;
            IsMandatory = isMandatory;
            DefaultValues = defaultValues;
            IsFlag = isFlag;
        }

        public string Name { get; }

        public string Description { get; }

        public IReadOnlyCollection<string> Switch { get; }

        public bool AllowMultiple { get; }

        public bool IsMandatory { get; }

        public string[] DefaultValues { get; }

        public bool IsFlag { get; }
    }

    public sealed class CommandArgumentBuilder
    {
        private readonly List<string> _switches = new List<string>();
        private string _name;
        private string _description;
        private bool _allowMultiple;
        private bool _isMandatory;
        private string[] _defaultValues = new string[0];
        private bool _isFlag;

        public CommandArgumentBuilder WithName(string name)
        {
            _name = name;
            return this;
        }

        public CommandArgumentBuilder WithDescription(string description)
        {
            _description = description;
            return this;
        }

        /// <summary>
        /// Each call adds one more switch for the same argument.
        /// </summary>
        public CommandArgumentBuilder WithSwitch(string argumentSwitch)
        {
            _switches.Add(argumentSwitch);
            return this;
        }

        public CommandArgumentBuilder AllowMultiple(bool allowMultiple)
        {
            _allowMultiple = allowMultiple;
            return this;
        }

        public CommandArgumentBuilder IsMandatory(bool isMandatory)
        {
            _isMandatory = isMandatory;
            return this;
        }

        public CommandArgumentBuilder WithDefaultValues(params string[] defaultValues)
        {
            _defaultValues = defaultValues;
            return this;
        }

        public CommandArgumentBuilder TreatAsFlag(bool isFlag)
        {
            _isFlag = isFlag;
            return this;
        }

        public CommandArgument Build()
        {
            return new CommandArgument(_name, _description, _switches.ToArray(), _allowMultiple, _isMandatory, _defaultValues, _isFlag);
        }
    }

    public sealed class CommandDefinition
    {
        public CommandDefinition(string name, string description, IReadOnlyDictionary<string, CommandArgument> argumentsByName)
        {
            Name = name;
            Description = description;
            ArgumentsByName = argumentsByName;
        }

        public string Name { get; }

        public string Description { get; }

        public IReadOnlyDictionary<string, CommandArgument> ArgumentsByName { get; }
    }

    public sealed class CommandDefinitionBuilder
    {
        private readonly List<CommandArgument> _arguments = new List<CommandArgument>();
        private string _name;
        private string _description;

        public CommandDefinitionBuilder WithName(string name)
        {
            _name = name;
            return this;
        }

        public CommandDefinitionBuilder WithDescription(string description)
        {
            _description = description;
            return this;
        }

        public CommandDefinitionBuilder WithArgument(Action<CommandArgumentBuilder> configure)
        {
            var builder = new CommandArgumentBuilder();
            configure(builder);
            _arguments.Add(builder.Build());
            return this;
        }

        public CommandDefinition Build()
        {
            return new CommandDefinition(_name, _description, _arguments.ToDictionary(x => x.Name));
        }
    }

    /// <summary>
    /// The commands of one module, such as "cluster".
    /// </summary>
    public sealed class CommandPalette
    {
        public CommandPalette(string moduleName, params CommandDefinition[] commands)
        {
            ModuleName = moduleName;
            Commands = commands;
        }

        public string ModuleName { get; }

        public IReadOnlyList<CommandDefinition> Commands { get; }
    }

    /// <summary>
    /// A command as typed: its name and its (switch, value) pairs; a flag's value is empty.
    /// </summary>
    public sealed class Command
    {
        public Command(string name, IReadOnlyList<(string Switch, string Value)> arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; }

        public IReadOnlyList<(string Switch, string Value)> Arguments { get; }
    }

    /// <summary>
    /// One answer to a command; the one with IsFinal set is the command's last.
    /// </summary>
    public class CommandResponse
    {
        public CommandResponse(string msg, bool isFinal = false, IReadOnlyDictionary<string, string[]> payload = null)
        {
            Msg = msg;
            IsFinal = isFinal;
            Payload = payload;
        }

        public string Msg { get; }

        public bool IsFinal { get; }

        public IReadOnlyDictionary<string, string[]> Payload { get; }
    }

    public class ErroredCommandResponse : CommandResponse
    {
        public ErroredCommandResponse(string msg, bool isFinal = true) : base(msg, isFinal)
        {
        }
    }
}
