// An example doing the command host's part, and no more: it starts a cluster node, loads the
// cluster palette into it and runs the commands typed on standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Configuration;
using Petabridge.Cmd;
using Petabridge.Cmd.Cluster;

namespace ExampleHost
{
    internal static class Program
    {
        /// <summary>
        /// Usage: ExampleHost &lt;port&gt; [role …]
        /// </summary>
        private static async Task Main(string[] args)
        {
            // Every argument after the port becomes one quoted role, joined into a HOCON list; for
            // example, args "2551 front back" give "front","back", so the roles line reads
            // ["front","back"], and no extra args give an empty list [].
            var roles = string.Join(",", args.Skip(1).Select(r => $"\"{r}\""));
            // The port is parsed here, so starting without a first argument or with a non-numeric
            // one throws before any node is created.
            var config = ConfigurationFactory.ParseString($@"
                akka.loglevel = WARNING
                akka.actor.provider = cluster
                akka.remote.dot-netty.tcp.hostname = 127.0.0.1
                akka.remote.dot-netty.tcp.port = {int.Parse(args[0])}
                akka.cluster.roles = [{roles}]
                # Ctrl+C is handled below; Akka's own hook would shut the node down on it.
                akka.coordinated-shutdown.run-by-clr-shutdown-hook = off
                akka.cluster.downing-provider-class = """"");
            var system = ActorSystem.Create("MyActorSystem", config);
            var palette = ClusterCommands.Instance.Palette;
            // The handler actor is named after the palette's module name, and that same name is
            // the first word every typed line must begin with.
            var handler = system.ActorOf(ClusterCommands.Instance.HandlerProps, palette.ModuleName);
            Console.WriteLine($"Node {Akka.Cluster.Cluster.Get(system).SelfAddress} is running. Type '{palette.ModuleName} <command> [switch [value]]…'.");

            // Ctrl+C stops the running command's reporter; with no command running it ends the program.
            IActorRef reporter = null;
            // The handler runs on a thread other than the loop, so it copies reporter once and
            // both checks and stops that copy; leaving e.Cancel false when no command runs lets
            // Ctrl+C end the process.
            Console.CancelKeyPress += (_, e) =>
            {
                var running = reporter;
                if (running == null)
                    return;
                e.Cancel = true;
                system.Stop(running);
            };

            while (true)
            {
                Console.Write("> ");
                // Reading on the thread pool lets the loop also stop when the actor system
                // terminates; a null line means standard input has ended.
                var read = Task.Run(Console.ReadLine);
                if (await Task.WhenAny(read, system.WhenTerminated) != read || read.Result == null)
                    break;

                // A null separator splits on whitespace; for example, "cluster show -r back" gives
                // [cluster, show, -r, back].
                var words = read.Result.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] != palette.ModuleName)
                {
                    Console.WriteLine($"Unknown palette [{words[0]}]; this node has [{palette.ModuleName}].");
                    continue;
                }

                var arguments = new List<(string Switch, string Value)>();
                // Switches start after the module and command name; a word takes the next word as
                // its value unless that one starts with "-", so [cluster, show, -r, back, -v]
                // gives (-r, back) and (-v, "").
                for (var i = 2; i < words.Length; i++)
                {
                    var takesValue = i + 1 < words.Length && !words[i + 1].StartsWith("-");
                    arguments.Add((words[i], takesValue ? words[++i] : ""));
                }

                // Continuations run asynchronously, so the loop below does not resume on the
                // thread that runs the reporter's PostStop.
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // A fresh reporter serves each command and is stored before the Tell, so Ctrl+C
                // can stop it while responses are still arriving.
                reporter = system.ActorOf(Props.Create(() => new Reporter(done)));
                // A line with only the module name sends a command with an empty name; the
                // reporter is the sender, so every response goes to it.
                handler.Tell(new Command(words.ElementAtOrDefault(1) ?? "", arguments), reporter);
                // Control returns once the reporter has stopped, after the final response or
                // Ctrl+C, or once the system terminates.
                await Task.WhenAny(done.Task, system.WhenTerminated);
                reporter = null;
            }

            await system.Terminate();
        }

        /// <summary>
        /// Prints every response to one command and stops after the final one.
        /// </summary>
        private sealed class Reporter : ReceiveActor
        {
            private readonly TaskCompletionSource<bool> _done;

            public Reporter(TaskCompletionSource<bool> done)
            {
                _done = done;
                Receive<CommandResponse>(r =>
                {
                    Console.WriteLine(r.Msg);
                    if (r.IsFinal)
                        Context.Stop(Self);
                });
            }

            /// <summary>
            /// PostStop runs on both kinds of stop, the final response and Ctrl+C; TrySetResult
            /// makes a second completion harmless.
            /// </summary>
            protected override void PostStop()
            {
                _done.TrySetResult(true);
            }
        }
    }
}
