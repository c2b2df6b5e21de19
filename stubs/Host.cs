// Stand-in for the command host library's handler base classes, which can't be had. It holds only
// what src/ calls.
using System;
using System.Linq;
using Akka.Actor;

namespace Petabridge.Cmd.Host
{
    /// <summary>
    /// Base of a palette's handler actor: it receives the palette's <see cref="Command"/>s.
    /// </summary>
    public abstract class CommandHandlerActor : ReceiveActor
    {
        protected static readonly Action<Command> DoNothing = _ => { };

        protected CommandHandlerActor(CommandPalette palette)
        {
            Palette = palette;
        }

        public CommandPalette Palette { get; }

        /// <summary>
        /// Runs the handler for a command of this palette; any other command is answered with a
        /// final error naming it.
        /// </summary>
        protected void ExecuteCommand(Command command, Action<Command> handler)
        {
            if (Palette.Commands.Any(x => x.Name.Equals(command.Name)))
                handler(command);
            else
                Sender.Tell(new ErroredCommandResponse($"Unknown command [{command.Name}] for palette [{Palette.ModuleName}]."));
        }

        protected void Process(string name, Action<Command> handler)
        {
            Receive<Command>(c => c.Name.Equals(name), c => ExecuteCommand(c, handler));
        }
    }

    /// <summary>
    /// What a host loads: the palette and the props of the actor that handles its commands.
    /// </summary>
    public abstract class CommandPaletteHandler
    {
        protected CommandPaletteHandler(CommandPalette palette)
        {
            Palette = palette;
        }

        public CommandPalette Palette { get; }

        public abstract Props HandlerProps { get; }
    }
}
