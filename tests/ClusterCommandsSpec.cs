/*
 * Tests drive the cluster palette's handler actor the way a host does: each test sends a Command
 * with a test probe as sender and gathers CommandResponses up to the final one. The test kit's
 * system is the first node, with the role "front"; StartNode adds systems with the role "back",
 * which are tracked and shut down in AfterAll. Join and StartSecondNode form the cluster through
 * the join command itself. They then wait until Cluster.State shows every node Up, so later
 * commands see a settled membership. Test parallelization is off for the assembly, so the specs
 * run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Akka.Actor;
using Akka.Cluster;
using Akka.Configuration;
using Akka.TestKit.Xunit2;
using Petabridge.Cmd;
using Petabridge.Cmd.Cluster;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClusterCommandTests
{
    /// <summary>
    /// Drives the cluster palette as a host does, on real nodes bound to 127.0.0.1: the first node is
    /// the test kit's own system, with the role "front"; others are started with the role "back".
    /// </summary>
    public class ClusterCommandsSpec : TestKit
    {
        /// <summary>
        /// Port 0 lets each node bind any free port. The short gossip, leader, reaper and heartbeat
        /// settings make joins, leaves and unreachability show within seconds. With coordinated
        /// shutdown not run on terminate, a shut-down node stops without leaving, which
        /// KillOtherNodes relies on.
        /// </summary>
        private static readonly Config NodeConfig = ConfigurationFactory.ParseString(@"
            akka.actor.provider = cluster
            akka.remote.dot-netty.tcp.hostname = 127.0.0.1
            akka.remote.dot-netty.tcp.port = 0
            akka.cluster.downing-provider-class = """"
            akka.coordinated-shutdown.run-by-actor-system-terminate = off
            akka.cluster.periodic-tasks-initial-delay = 0s
            akka.cluster.gossip-interval = 200ms
            akka.cluster.leader-actions-interval = 200ms
            akka.cluster.unreachable-nodes-reaper-interval = 200ms
            akka.cluster.failure-detector.heartbeat-interval = 250ms
            akka.cluster.failure-detector.acceptable-heartbeat-pause = 2s");

        /// <summary>
        /// This bounds each wait for a single response and the wait for nodes to become
        /// unreachable.
        /// </summary>
        private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Join expects 1 + this count of Up members, and AfterAll shuts each of these nodes down.
        /// </summary>
        private readonly List<ActorSystem> _otherNodes = new List<ActorSystem>();
        private readonly IActorRef _handler;

        /// <summary>
        /// The role "front" is layered over NodeConfig; the system name "ClusterSpec" is reused by
        /// StartNode, since nodes of one cluster must share it.
        /// </summary>
        public ClusterCommandsSpec(ITestOutputHelper output)
            : base(ConfigurationFactory.ParseString("akka.cluster.roles = [front]").WithFallback(NodeConfig), "ClusterSpec", output)
        {
            _handler = Sys.ActorOf(ClusterCommands.Instance.HandlerProps);
        }

        private Address SelfAddress => Akka.Cluster.Cluster.Get(Sys).SelfAddress;

        /// <summary>
        /// Sends one command and returns every response up to the final one.
        /// </summary>
        private List<CommandResponse> Run(IActorRef handler, string name, params (string Switch, string Value)[] arguments)
        {
            // A new probe per call keeps responses of earlier commands out of this list.
            var reporter = CreateTestProbe();
            handler.Tell(new Command(name, arguments), reporter.Ref);
            var responses = new List<CommandResponse>();
            do
            {
                // Each wait fails the test if no response comes within CommandTimeout. The
                // do-while takes at least one, and the returned list always ends with a final
                // response.
                responses.Add(reporter.ExpectMsg<CommandResponse>(CommandTimeout));
            } while (!responses[^1].IsFinal);
            return responses;
        }

        private ActorSystem StartNode()
        {
            // Sys.Name gives the new node the same system name, with the role "back" instead of
            // "front".
            var node = ActorSystem.Create(Sys.Name, ConfigurationFactory.ParseString("akka.cluster.roles = [back]").WithFallback(NodeConfig));
            _otherNodes.Add(node);
            return node;
        }

        /// <summary>
        /// Has the node of this handler join the first node.
        /// </summary>
        private void Join(IActorRef handler)
        {
            // Every node joins the first node's address; for the first node, that is its own.
            var responses = Run(handler, "join", ("-a", SelfAddress.ToString()));
            Assert.EndsWith(" is now UP.", responses[^1].Msg);
            // Cluster.State, which the commands read, follows the member events a moment later.
            AwaitCondition(() => Akka.Cluster.Cluster.Get(Sys).State.Members.Count(m => m.Status == MemberStatus.Up) == 1 + _otherNodes.Count);
        }

        /// <summary>
        /// Has the first node join itself, then a second node join it.
        /// </summary>
        private Address StartSecondNode()
        {
            // The first node must be a member before the second can join it; after both joins,
            // Join has waited for 2 Up members.
            Join(_handler);
            var second = StartNode();
            Join(second.ActorOf(ClusterCommands.Instance.HandlerProps));
            return Akka.Cluster.Cluster.Get(second).SelfAddress;
        }

        /// <summary>
        /// Terminates the other nodes without leaving, until the first node finds them unreachable.
        /// </summary>
        private void KillOtherNodes()
        {
            foreach (var node in _otherNodes)
                Shutdown(node);
            // With one other node, this waits until exactly 1 member is unreachable from the first
            // node.
            AwaitCondition(() => Akka.Cluster.Cluster.Get(Sys).State.Unreachable.Count == _otherNodes.Count, CommandTimeout);
        }

        protected override void AfterAll()
        {
            // These nodes are shut down before base.AfterAll tears down Sys.
            foreach (var node in _otherNodes)
                Shutdown(node);
            base.AfterAll();
        }

        [Fact]
        public void Join_has_the_node_join_its_own_address_and_reports_it_up()
        {
            var responses = Run(_handler, "join", ("-a", SelfAddress.ToString()));

            Assert.Equal($"Joining cluster with [{SelfAddress}]", responses[0].Msg);
            Assert.Equal($"{SelfAddress} is now UP.", responses[^1].Msg);
        }

        [Fact]
        public void Status_shows_the_node_itself()
        {
            Join(_handler);

            var response = Assert.Single(Run(_handler, "status"));

            Assert.StartsWith($"{SelfAddress} | [front] | up |", response.Msg);
        }

        [Fact]
        public void Show_filters_members_by_role_and_by_status()
        {
            var second = StartSecondNode();

            // Only the "back" node matches, so the list holds its row and then the count line, and
            // the row's payload carries the role.
            var byRole = Run(_handler, "show", ("-r", "back"));
            Assert.Equal(2, byRole.Count);
            Assert.StartsWith($"{second} | [back] | up |", byRole[0].Msg);
            Assert.Equal("Count: 1 nodes", byRole[1].Msg);
            Assert.Equal(new[] { "back" }, byRole[0].Payload["role"]);

            // The first node stays Leaving while the second is unreachable, so the two differ in status.
            KillOtherNodes();
            // This node's own leave cannot complete while the second node is unreachable, so it is
            // held in Leaving.
            Akka.Cluster.Cluster.Get(Sys).Leave(SelfAddress);
            AwaitCondition(() => Akka.Cluster.Cluster.Get(Sys).SelfMember.Status == MemberStatus.Leaving, CommandTimeout);

            var byStatus = Run(_handler, "show", ("-s", "leaving"));
            Assert.Equal(2, byStatus.Count);
            Assert.StartsWith($"{SelfAddress} | [front] | leaving |", byStatus[0].Msg);
            Assert.Equal("Count: 1 nodes", byStatus[1].Msg);
        }

        [Fact]
        public void Leader_names_the_leader()
        {
            Join(_handler);

            Assert.Equal(SelfAddress.ToString(), Assert.Single(Run(_handler, "leader")).Msg);
        }

        [Fact]
        public void Leave_of_the_second_node_completes()
        {
            var second = StartSecondNode();

            // The removal report is the second-to-last response, and "Leave complete." is the
            // final one.
            var responses = Run(_handler, "leave", ("-a", second.ToString()));

            Assert.Equal($"{second} is now REMOVED.", responses[^2].Msg);
            Assert.Equal("Leave complete.", responses[^1].Msg);
        }

        [Fact]
        public void Down_of_the_second_node_completes()
        {
            var second = StartSecondNode();

            var responses = Run(_handler, "down", ("-a", second.ToString()));

            Assert.Equal($"Proceeding with downing nodes [{second}]", responses[0].Msg);
            Assert.Equal("Downing complete.", responses[^1].Msg);
        }

        [Fact]
        public void Down_unreachable_downs_a_node_that_stopped_without_leaving()
        {
            var second = StartSecondNode();
            // The second node is shut down without leaving, so it is the only unreachable member
            // that down-unreachable picks up.
            KillOtherNodes();

            var responses = Run(_handler, "down-unreachable");

            Assert.Equal($"Proceeding with downing nodes [{second}]", responses[0].Msg);
            Assert.Equal("Downing complete.", responses[^1].Msg);
        }

        [Fact]
        public void Tail_reports_member_events_until_its_reporter_stops()
        {
            Join(_handler);
            var reporter = CreateTestProbe();
            // Run is not used here, because tail's responses are not final and Run would keep
            // waiting. The probe is kept so that later events can be read from it.
            _handler.Tell(new Command("tail", new (string, string)[0]), reporter.Ref);

            var opening = reporter.ExpectMsg<CommandResponse>();
            Assert.StartsWith($"Now observing cluster events from [{SelfAddress}]", opening.Msg);
            Assert.False(opening.IsFinal);

            var second = StartNode();
            // The second node joins through the Cluster API, so the only palette command running
            // on this node is tail.
            Akka.Cluster.Cluster.Get(second).Join(SelfAddress);
            var secondAddress = Akka.Cluster.Cluster.Get(second).SelfAddress.ToString();
            // Other events, such as status changes, are skipped until the MemberJoined event for
            // the second node arrives.
            reporter.FishForMessage<CommandResponse>(r => r.Msg.Contains("MemberJoined") && r.Msg.Contains(secondAddress), CommandTimeout);
        }

        [Theory]
        [InlineData("join", "-a", "not-an-address", "err: Unable to parse [not-an-address].")]
        [InlineData("join", "-a", "akka.tcp://OtherSystem@127.0.0.1:1", "All nodes must have the same ActorSystem name in a cluster. Found [akka.tcp://OtherSystem@127.0.0.1:1]")]
        [InlineData("join", null, null, "No nodes specified for join.")]
        [InlineData("show", "-s", "bogus", "Found invalid member status [bogus].")]
        [InlineData("nothing", null, null, "Unknown command [nothing]")]
        public void Refused_commands_answer_with_one_final_error(string name, string argumentSwitch, string value, string expected)
        {
            // A null switch stands for a command sent with no arguments.
            var arguments = argumentSwitch == null ? new (string, string)[0] : new[] { (argumentSwitch, value) };

            var response = Assert.Single(Run(_handler, name, arguments));

            Assert.IsType<ErroredCommandResponse>(response);
            // Only the prefix is compared, since some messages go on after the part given here.
            Assert.StartsWith(expected, response.Msg);
        }

        [Theory]
        [InlineData("status")]
        [InlineData("show")]
        [InlineData("leader")]
        [InlineData("leave")]
        [InlineData("down")]
        [InlineData("down-unreachable")]
        public void Commands_on_a_node_that_is_not_a_member_say_so(string name)
        {
            // No Join runs first, so this node is not a cluster member; each command answers with
            // one response whose payload names this node's address.
            var response = Assert.Single(Run(_handler, name));

            Assert.Equal($"Cluster member {SelfAddress} is currently not a member of a cluster. Execute a `cluster join` command to have it join one.", response.Msg);
            Assert.Equal(new[] { SelfAddress.ToString() }, response.Payload["address"]);
        }

        [Fact]
        public void Down_of_an_address_that_is_not_a_member_downs_nothing()
        {
            Join(_handler);
            // Port 1 with this system's name gives a well-formed address that is never a member.
            var stranger = $"akka.tcp://{Sys.Name}@127.0.0.1:1";

            var response = Assert.Single(Run(_handler, "down", ("-a", stranger)));

            Assert.IsType<ErroredCommandResponse>(response);
            Assert.Equal($"Warning: can't down the following nodes [{stranger}] because they are no longer members of the cluster.", response.Msg);
        }
    }
}
