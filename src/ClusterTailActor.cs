/*
 * Streams cluster events to a reporter actor as text lines. It subscribes when started and formats
 * each event with the node address and UTC time. It unsubscribes when stopped, and it watches the
 * reporter so that it stops itself once the reporter terminates.
 */
using Akka.Actor;
using Akka.Cluster;
using static Akka.Cluster.ClusterEvent;
using System;
using Phobos.Actor.Common;

namespace Petabridge.Cmd.Cluster
{
    /// <summary>
    /// INTERNAL ACTOR
    /// </summary>
    internal sealed class ClusterTailActor : ReceiveActor, INeverInstrumented
    {
        private readonly IActorRef _reporter;
        private readonly Akka.Cluster.Cluster _cluster = Akka.Cluster.Cluster.Get(Context.System);

        public ClusterTailActor(IActorRef reporter)
        {
            _reporter = reporter;

            Receive<IClusterDomainEvent>(clusterEvent =>
            {
                // For example, an event becomes "[address][time]:event" using the event's own
                // ToString output.
                var msg = $"[{_cluster.SelfAddress}][{DateTime.UtcNow}]:{clusterEvent}";
                _reporter.Tell(new CommandResponse(msg, false));
            });

            // Only the reporter is watched, so any Terminated message means the reporter is gone.
            Receive<Terminated>(t =>
            {
                Context.Stop(Self);
            });
        }

        protected override void PreStart()
        {
            // InitialStateAsEvents replays the current cluster state as events, so the first lines
            // describe existing members before live changes.
            _cluster.Subscribe(Self, ClusterEvent.SubscriptionInitialStateMode.InitialStateAsEvents, new[]
            {
                typeof(ClusterEvent.LeaderChanged), 
                typeof(ClusterEvent.IMemberEvent), 
                typeof(ClusterEvent.IReachabilityEvent),
                typeof(ClusterEvent.ClusterShuttingDown)
            });

            _reporter.Tell(new CommandResponse($"Now observing cluster events from [{_cluster.SelfAddress}][{DateTime.UtcNow}]"));

            // end subscription when reporter terminates
            Context.Watch(_reporter);
        }

        protected override void PostStop()
        {
            // Unsubscribing here stops the cluster from sending further events to this stopped
            // actor.
            _cluster.Unsubscribe(Self);
        }
    }
}
