/*
 * Defines the cluster command palette and the actor that turns parsed cluster commands into
 * messages for a cluster state manager. Each command definition declares a name, a description and
 * switch-based arguments, and the palette groups them under "cluster". The router actor matches an
 * incoming Command by name, pulls argument values out by switch, and parses or validates them. It
 * then forwards a typed message to the state manager, so the manager answers the original
 * requester directly. The manager is either injected or created as a child in PreStart, and
 * ClusterCommands exposes a singleton handler whose Props build the router without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Akka.Actor;
using Akka.Cluster;
using Akka.Util;
using Petabridge.Cmd.Host;

namespace Petabridge.Cmd.Cluster
{
    /// <summary>
    /// Static class containing name constants for all cluster-cmd commands
    /// </summary>
    internal static class ClusterCmd
    {
        /// <summary>
        /// Shared address format hint, appended to the address argument descriptions of join, leave
        /// and down.
        /// </summary>
        public const string AddressHelp = "Should be in the form of 'akka[scheme]://[actor system name]@[host]:[port]', i.e. 'akka.tcp://MyActorSystem@127.0.0.1:9001'";
        /// <summary>
        /// The address is mandatory and repeatable, so one join command can carry several -a
        /// values.
        /// </summary>
        public static readonly CommandDefinition JoinDef = new CommandDefinitionBuilder().WithName("join")
            .WithDescription("Has the current node JOIN one or more nodes at the specified address.")
            .WithArgument(a =>
                a.AllowMultiple(true).IsMandatory(true).WithName("address").WithSwitch("-A").WithSwitch("-a")
                    .WithDescription($"The Akka.NET address of the node we're going to attempt to join. {AddressHelp}"))
            .Build();
        
        /// <summary>
        /// Unlike join and down, the address is optional here; with no -a given, the router
        /// forwards an empty list.
        /// </summary>
        public static readonly CommandDefinition LeaveDef = new CommandDefinitionBuilder().WithName("leave")
            .WithDescription("Has the specified node LEAVE the cluster if it is currently a member.")
            .WithArgument(a =>
                a.AllowMultiple(true).IsMandatory(false).WithName("address").WithSwitch("-A").WithSwitch("-a")
                    .WithDescription($"The Akka.NET address of the node attempting to leave the cluster. If left blank, the current node will leave. {AddressHelp}"))
            .Build();

        public static readonly CommandDefinition DownDef = new CommandDefinitionBuilder().WithName("down")
            .WithDescription("Has the current node DOWN one or more nodes at the specified address.")
            .WithArgument(a =>
                a.AllowMultiple(true).IsMandatory(true).WithName("address").WithSwitch("-A").WithSwitch("-a")
                    .WithDescription($"The Akka.NET address of the node we're going to down. {AddressHelp}"))
            .Build();

        /// <summary>
        /// Takes no arguments; the router forwards one fixed message for it.
        /// </summary>
        public static readonly CommandDefinition DownUnreachableDef = new CommandDefinitionBuilder().WithName("down-unreachable")
            .WithDescription("Downs all of the currently unreachable nodes in the cluster.")
            .Build();

        public static readonly CommandDefinition ShowDef = new CommandDefinitionBuilder().WithName("show")
            .WithDescription("Describes the current state of the cluster from the perspective of the current node.")
            .WithArgument(b =>
            {
                b.WithName("role")
                    .WithDescription("Shows only nodes with 1 or more specified role names")
                    .AllowMultiple(true)
                    .WithSwitch("-r")
                    .WithSwitch("-R");
            })
            .WithArgument(b =>
            {
                // Default values are built with ToPrettyPrint, so they come out lowercase (for
                // example weaklyup) and match the case labels in TryGetMemberStatus.
                b.WithName("status")
                    .WithDescription("Shows only nodes with 1 or more specified member statuses. Valid values are [up, weaklyup, exiting, leaving, joining].")
                    .WithDefaultValues(MemberStatus.Up.ToPrettyPrint(), MemberStatus.WeaklyUp.ToPrettyPrint(), MemberStatus.Exiting.ToPrettyPrint(), MemberStatus.Leaving.ToPrettyPrint(), MemberStatus.Joining.ToPrettyPrint())
                    .WithSwitch("-s")
                    .WithSwitch("-S")
                    .AllowMultiple(true);
            })
            .WithArgument(b =>
            {
                // Flag arguments carry no value; the router only checks whether one of their
                // switches appears.
                b.WithName("unreachable")
                    .WithDescription("Show only nodes that are UNREACHABLE.")
                    .WithSwitch("-u")
                    .WithSwitch("-U")
                    .TreatAsFlag(true);
            })
            .WithArgument(b =>
            {
                // Reuses -a/-A, which other commands use for addresses; switches are looked up per
                // command definition, so this does not clash.
                b.WithName("reachable")
                    .WithDescription("Show only nodes that are REACHABLE.")
                    .WithSwitch("-a")
                    .WithSwitch("-A")
                    .TreatAsFlag(true);
            })
            .Build();

        public static readonly CommandDefinition StatusDef = new CommandDefinitionBuilder().WithName("status")
            .WithDescription("Gets the cluster status of the current node.")
            .Build();

        public static readonly CommandDefinition GetLeaderDef = new CommandDefinitionBuilder().WithName("leader")
            .WithDescription("Gets the current leader of the cluster. Useful for debugging.")
            .Build();

        public static readonly CommandDefinition TailDef = new CommandDefinitionBuilder().WithName("tail")
            .WithDescription("Tails all cluster events until termined via Control+C.")
            .Build();

        /// <summary>
        /// Static initializers run top to bottom, so this palette must stay below the eight
        /// definitions it lists, or it would capture null entries.
        /// </summary>
        public static readonly CommandPalette ClusterPalette = new CommandPalette("cluster", JoinDef, LeaveDef,DownDef,  StatusDef, ShowDef, GetLeaderDef, DownUnreachableDef, TailDef);
    }

    /// <summary>
    /// Main actor responsible for routing commands around the system.
    /// </summary>
    internal sealed class ClusterCommandRouter : CommandHandlerActor
    {
        /// <summary>
        /// Target of every forwarded message; set by the constructor or, if still null, created in
        /// PreStart.
        /// </summary>
        private IActorRef _clusterStateManager;
        /// <summary>
        /// Only ever grows, giving each tail child a unique name such as tail-0, tail-1.
        /// </summary>
        private int _tailActorCount;

        /// <summary>
        /// Chains to the parameterless constructor first so all handlers are registered, then
        /// injects the manager; the handlers read the field when a message arrives, not when they
        /// are registered.
        /// </summary>
        public ClusterCommandRouter(IActorRef clusterStateManager) : this()
        {
            _clusterStateManager = clusterStateManager;
        }

        public ClusterCommandRouter() : base(ClusterCmd.ClusterPalette)
        {
            // Handlers are tried in registration order, so each named handler must stay above the
            // catch-all at the end.
            Receive<Command>(c => c.Name.Equals(ClusterCmd.StatusDef.Name), c =>
            {
                ExecuteCommand(c,
                    command =>
                    {
                        // Forward keeps the original sender, so the manager replies straight to
                        // the client rather than to this router.
                        _clusterStateManager.Forward(ClusterCmdMsgs.GetMemberStatus.Instance);
                    });
            });
            

            Receive<Command>(c => c.Name.Equals(ClusterCmd.ShowDef.Name), c =>
            {
                ExecuteCommand(c,
                    command =>
                    {
                        // Arguments are (switch, value) pairs; a flag counts as set if any pair
                        // uses one of its switches.
                        var showUnreachable = c.Arguments.Any(x => ClusterCmd.ShowDef.ArgumentsByName["unreachable"].Switch.Contains(x.Item1));
                        var showReachable = c.Arguments.Any(x => ClusterCmd.ShowDef.ArgumentsByName["reachable"].Switch.Contains(x.Item1));
                        // With neither flag, both kinds of node are shown. With only -u,
                        // showReachable stays false and the message carries (true, false). Giving
                        // both flags also yields (true, true).
                        var showEveryone = !showUnreachable && !showReachable;

                        var roles = c.Arguments.Where(x => ClusterCmd.ShowDef.ArgumentsByName["role"].Switch.Contains(x.Item1))
                                .Select(x => x.Item2)
                                .ToArray();
                        var statusTypes = c.Arguments.Where(x => ClusterCmd.ShowDef.ArgumentsByName["status"].Switch.Contains(x.Item1))
                            .Select(x => x.Item2)
                            .ToArray();

                        // Any unrecognised status aborts the whole command with an error, and
                        // nothing is forwarded.
                        var statusFilter = new List<MemberStatus>();
                        foreach (var status in statusTypes)
                        {
                            if (TryGetMemberStatus(status, out var memberStatus))
                            {
                                statusFilter.Add(memberStatus);
                            }
                            else
                            {
                                Sender.Tell(new ErroredCommandResponse($"Found invalid member status [{status}]. Acceptable values are only [{MemberStatus.Up.ToPrettyPrint()}, {MemberStatus.Exiting.ToPrettyPrint()}, {MemberStatus.Leaving.ToPrettyPrint()}, {MemberStatus.Joining.ToPrettyPrint()}]."));
                                return;
                            }
                        }
                        
                        _clusterStateManager.Forward(new ClusterCmdMsgs.ShowCluster(roles, statusFilter.ToArray(), showUnreachable || showEveryone, showReachable || showEveryone));
                    });

            });
            
            Receive<Command>(c => c.Name.Equals(ClusterCmd.LeaveDef.Name), c =>
            {
                ExecuteCommand(c,
                    command =>
                    {
                        var addresses = c.Arguments.Where(x => ClusterCmd.LeaveDef.ArgumentsByName["address"].Switch.Contains(x.Item1))
                            .Select(x => x.Item2).ToList();
                        try
                        {
                            // Duplicates are removed by raw string before parsing, so the same
                            // address written twice is sent once. A parse failure on any entry
                            // sends the error response below instead.
                            _clusterStateManager.Forward(new ClusterCmdMsgs.ExecuteLeave(addresses.Distinct().Select(Address.Parse).ToList()));
                        }
                        catch (Exception ex)
                        {
                            Sender.Tell(new ErroredCommandResponse($"err: Unable to parse [{string.Join(",", addresses)}]. Ex: {ex.Message}"));
                        }
                    });
            });
            
            Receive<Command>(c => c.Name.Equals(ClusterCmd.JoinDef.Name), c =>
            {
                ExecuteCommand(c,
                    command =>
                    {
                        var addresses = c.Arguments.Where(x => ClusterCmd.JoinDef.ArgumentsByName["address"].Switch.Contains(x.Item1))
                            .Select(x => x.Item2).ToList();
                        try
                        {
                            // Select is lazy, so Address.Parse actually runs inside ToList on the
                            // next line, still within the try. Unlike leave, duplicates are not
                            // removed.
                            var addressArray = addresses.Select(x => Address.Parse(x));
                            _clusterStateManager.Forward(new ClusterCmdMsgs.ExecuteJoin(addressArray.ToList()));
                        }
                        catch (Exception ex)
                        {
                            Sender.Tell(new ErroredCommandResponse($"err: Unable to parse [{string.Join(",", addresses)}]. Ex: {ex.Message}"));
                        }
                    });
            });
            
            Receive<Command>(c => c.Name.Equals(ClusterCmd.DownDef.Name), c =>
            {
                ExecuteCommand(c,
                    command =>
                    {
                        var addresses = c.Arguments.Where(x => ClusterCmd.DownDef.ArgumentsByName["address"].Switch.Contains(x.Item1))
                            .Select(x => x.Item2).ToList();
                        try
                        {
                            // Parsed lazily as in join, so a bad address is caught below and
                            // nothing is forwarded.
                            var addressArray = addresses.Select(x => Address.Parse(x));
                            _clusterStateManager.Forward(new ClusterCmdMsgs.ExecuteDownByAddress(addressArray.ToList()));
                        }
                        catch (Exception ex)
                        {
                            Sender.Tell(new ErroredCommandResponse($"err: Unable to parse [{string.Join(",", addresses)}]. Ex: {ex.Message}"));
                        }
                    });
            });


            // Forwarded directly without ExecuteCommand; the command's arguments are not examined.
            Receive<Command>(c => c.Name.Equals(ClusterCmd.GetLeaderDef.Name), command =>
            {
                _clusterStateManager.Forward(ClusterCmdMsgs.GetLeader.Instance);
            });

            Process(ClusterCmd.DownUnreachableDef.Name, command =>
            {
                _clusterStateManager.Forward(ClusterCmdMsgs.ExecuteDownAllUnreachable.Instance);
            });

            // Each tail command gets its own child actor, handed the sender of the command so
            // events can reach that client.
            Process(ClusterCmd.TailDef.Name, command =>
            {
                // create a child actor per tail command
                Context.ActorOf(Props.Create(() => new ClusterTailActor(Sender)), name: $"tail-{_tailActorCount++}");
            });

            // Catch-all for any other Command, registered last so the named handlers above take
            // precedence.
            Receive<Command>(c =>
            {
                ExecuteCommand(c , DoNothing);
            });
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "up" succeeds, while "Up" or "weakly-up" fail.
        /// </summary>
        private static bool TryGetMemberStatus(string input, out MemberStatus status)
        {
            switch (input)
            {
                case "up":
                    status = MemberStatus.Up;
                    break;
                case "weaklyup":
                    status = MemberStatus.WeaklyUp;
                    break;
                case "exiting":
                    status = MemberStatus.Exiting;
                    break;
                case "joining":
                    status = MemberStatus.Joining;
                    break;
                case "leaving":
                    status = MemberStatus.Leaving;
                    break;
                default:
                    status = MemberStatus.Down; // doesn't matter
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs before any message is handled, so when no manager was injected, a child named
        /// cluster exists before the first command is forwarded.
        /// </summary>
        protected override void PreStart()
        {
            if (_clusterStateManager == null)
                _clusterStateManager = Context.ActorOf(Props.Create(() => new ClusterStateManager()), "cluster");
        }
    }

    /// <summary>
    /// Command handler for "cluster-cmd"
    /// </summary>
    public sealed class ClusterCommands : CommandPaletteHandler
    {
        /// <summary>
        /// Private constructor; the only instance is the static Instance below.
        /// </summary>
        private ClusterCommands() : base(ClusterCmd.ClusterPalette)
        {
            // Uses the parameterless router constructor, so routers made from these Props create
            // their own state manager in PreStart.
            HandlerProps = Props.Create(() => new ClusterCommandRouter());
        }

        public override Props HandlerProps { get; }

        public static readonly ClusterCommands Instance = new ClusterCommands();
    }
}
