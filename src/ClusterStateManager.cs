/*
 * An actor that answers cluster commands (member status, member listing, leader, leave, down,
 * join) from the local Akka.Cluster state and runs the multi-step ones as a small state machine.
 * In Ready it answers queries at once. Leave, down and join commands make the cluster call, record
 * the requester in _subscriber, arm a receive timeout and switch to Leaving, Downing or Joining.
 * Those behaviors watch the IMemberEvent notifications subscribed in PreStart, stream progress to
 * the requester and return to Ready when the targets are settled or the timeout fires. Other
 * messages are stashed during a transition and replayed by BecomeReady, so only one cluster
 * operation runs at a time; stashing is why a deque-based mailbox is requested.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Akka.Actor;
using Akka.Cluster;
using static Akka.Cluster.ClusterEvent;
using Akka.Dispatch;
using static Petabridge.Cmd.Cluster.ClusterCmdMsgs;

namespace Petabridge.Cmd.Cluster
{
    /// <summary>
    /// Maintains our state machine
    /// </summary>
    internal sealed class ClusterStateManager : ReceiveActor, IWithUnboundedStash, IRequiresMessageQueue<IUnboundedDequeBasedMessageQueueSemantics>
    {
        /// <summary>
        /// Query message answered with the current State value; the private constructor makes
        /// Instance the only value that can be sent.
        /// </summary>
        public sealed class GetState
        {
            private GetState() { }

            public static readonly GetState Instance = new GetState();
        }

        /// <summary>
        /// Cluster extension for this actor's system, taken once when the actor is constructed and
        /// used for every state read and cluster call.
        /// </summary>
        private readonly Akka.Cluster.Cluster _cluster = Akka.Cluster.Cluster.Get(Context.System);

        /// <summary>
        /// Names the active behavior; each Become method sets it before switching. The constructor
        /// never assigns _currentState, so it starts as Ready, the first enum member.
        /// </summary>
        public enum State
        {
            Ready,
            Downing,
            Joining,
            Leaving
        }

        private State _currentState;
        /// <summary>
        /// Requester of the operation in progress; transition handlers reply here because Sender is
        /// then the cluster event publisher, not the command's caller.
        /// </summary>
        private IActorRef _subscriber;

        public ClusterStateManager()
        {
            Ready();
        }

        /// <summary>
        /// Null when this node's address is not in the member list, for example before any join has
        /// finished.
        /// </summary>
        public Member SelfMember => _cluster.State.Members.FirstOrDefault(x => x.Address.Equals(_cluster.SelfAddress));

        /// <summary>
        /// Assigned by Akka when the actor is created, because the class implements
        /// IWithUnboundedStash.
        /// </summary>
        public IStash Stash { get; set; }

        /// <summary>
        /// Registers the idle behavior: queries are answered immediately and leave, down or join
        /// hand off to a transition behavior.
        /// </summary>
        private void Ready()
        {
            Receive<GetMemberStatus>(_ =>
            {
                var self = _cluster.State.Members.FirstOrDefault(x => x.Address.Equals(_cluster.SelfAddress));
                // Reachability is checked by address, so the formatter can mark this node
                // unreachable even though the member object comes from the member list.
                var unreachable = _cluster.State.Unreachable.Any(x => x.Address.Equals(_cluster.SelfAddress));

                if (self == null)
                {
                    // The payload carries this node's own address so a client can use it when
                    // issuing the suggested join.
                    Sender.Tell(new CommandResponse($"Cluster member {_cluster.SelfAddress} is currently not a member of a cluster. Execute a `cluster join` command to have it join one.", isFinal: true,
                        payload: new Dictionary<string, string[]>
                        {
                            {
                                "address", new[]{_cluster.SelfAddress.ToString()}
                            }
                        }));
                }
                else
                {
                    Sender.Tell(new CommandResponse(ClusterMemberFormatter.ToPrettyPrint(self, unreachable), isFinal: true));
                }
            });

            Receive<ShowCluster>(show =>
            {
                if (_cluster.State.Members.IsEmpty)
                {
                    Sender.Tell(new CommandResponse($"Cluster member {_cluster.SelfAddress} is currently not a member of a cluster. Execute a `cluster join` command to have it join one.", isFinal: true,
                        payload: new Dictionary<string, string[]>
                        {
                            {
                                "address", new[]{_cluster.SelfAddress.ToString()}
                            }
                        }));
                    return;
                }

                // The filters below chain lazily over the live member set and are evaluated once
                // by ToList.
                IEnumerable<Member> members = _cluster.State.Members;

                // filter by reachability state
                if (show.ShowReachable && !show.ShowUnreachable)
                {
                    // When both reachability flags are set, or both are clear, neither branch runs
                    // and every member passes this stage.
                    members = members.Where(x => !_cluster.State.Unreachable.Contains(x));
                } else if (!show.ShowReachable && show.ShowUnreachable)
                {
                    members = members.Where(x => _cluster.State.Unreachable.Contains(x));
                }

                // filter by roles
                if (show.AllowedRoles.Any())
                {
                    // A member passes if it has at least one of the requested roles, e.g. roles
                    // [a, b] keep a node holding only b.
                    members = members.Where(x => show.AllowedRoles.Any(y => x.HasRole(y)));
                }

                // filter by status
                if (show.AllowedStatuses.Any())
                {
                    members = members.Where(x => { return show.AllowedStatuses.Any(y => y.Equals(x.Status)); });
                }

                // Materialising once lets the empty check, the loop and the count all see the same
                // snapshot.
                var memberList = members.ToList();

                if (memberList.Count == 0)
                {
                    Sender.Tell(new CommandResponse("No nodes match these filters.", true));
                }
                else
                {
                    // Each match is sent as a non-final response with its address and roles; the
                    // final count message ends the reply stream.
                    foreach (var m in memberList)
                    {
                        var isUnreachable = _cluster.State.Unreachable.Any(x => x.Address.Equals(m.Address));
                        Sender.Tell(new CommandResponse(ClusterMemberFormatter.ToPrettyPrint(m, isUnreachable),
                            isFinal: false, payload: new Dictionary<string, string[]>
                            {
                                { "address", new []{m.Address.ToString()} },
                                { "role", m.Roles.ToArray() }
                            }));
                    }

                    Sender.Tell(new CommandResponse($"Count: {memberList.Count} nodes", true));
                }
            });

            Receive<GetState>(_ =>
            {
                Sender.Tell(_currentState);
            });

            Receive<GetLeader>(_ =>
            {
                if (_cluster.State.Members.IsEmpty)
                {
                    Sender.Tell(new CommandResponse($"Cluster member {_cluster.SelfAddress} is currently not a member of a cluster. Execute a `cluster join` command to have it join one.", isFinal: true,
                        payload:
                        new Dictionary<string, string[]>
                        {
                            {
                                "address", new[]{_cluster.SelfAddress.ToString()}
                            }
                        }));
                }
                else
                {
                    // When the cluster reports no leader, interpolating the null value yields an
                    // empty message.
                    Sender.Tell(new CommandResponse($"{_cluster.State.Leader}", true));
                }
            });

            Receive<ExecuteLeave>(l =>
            {
                if (_cluster.State.Members.IsEmpty)
                {
                    Sender.Tell(new CommandResponse($"Cluster member {_cluster.SelfAddress} is currently not a member of a cluster. Execute a `cluster join` command to have it join one.",
                        isFinal: true,
                        payload: new Dictionary<string, string[]>
                        {
                            {
                                "address", new[]{_cluster.SelfAddress.ToString()}
                            }
                        }));
                    return;
                }

                // An empty address list means "leave this node"; the self address is added to the
                // command's own collection.
                if (!l.Addresses.Any())
                {
                    l.Addresses.Add(SelfMember?.Address);
                }

                var allAddresses = _cluster.State.Members.Select(x => x.Address).ToImmutableHashSet();

                // Keeps only requested addresses that are current members. With members {A, B} and
                // a request for {B, C}, addressesToLeave is {B}.
                var addressesToLeave = allAddresses.Intersect(l.Addresses);
                if (!addressesToLeave.SetEquals(l.Addresses))
                {
                    // The symmetric difference of the intersection with the request is the
                    // requested addresses that are not members: {C} in the example above. The
                    // warning is non-final so the reply stream continues.
                    var addressesNotPresent = addressesToLeave.SymmetricExcept(l.Addresses);
                    Sender.Tell(new ErroredCommandResponse("Warning: can't down the following nodes [" + string.Join(",", addressesNotPresent) + "] because they are no longer members of the cluster.", false));
                }

                if (addressesToLeave.IsEmpty)
                {
                    // Final reply without entering Leaving when none of the requested addresses is
                    // a member.
                    Sender.Tell(new CommandResponse("No nodes to leave", true));
                    return;
                }

                // A targeted member blocks the leave unless its status is Up, Joining or WeaklyUp;
                // a node already Leaving or Exiting, for instance, blocks it.
                var blockingMembers = _cluster.State.Members.Where(x => addressesToLeave.Any(addr => x.Address.Equals(addr))).ToList().Where(m => m.Status != MemberStatus.Up && m.Status != MemberStatus.Joining && m.Status != MemberStatus.WeaklyUp).ToList();
                // check for any members that aren't allowed to leave right now
                if (blockingMembers.Any())
                {
                    for (var i = 0; i < blockingMembers.Count; i++)
                    {
                        var m = blockingMembers[i];
                        // Only the last error is marked final, so the client sees every blocking
                        // node before the stream ends; the actor stays in Ready.
                        var last = i == blockingMembers.Count - 1;
                        Sender.Tell(new ErroredCommandResponse($"Node {m.Address} can't leave cluster right now, because it's status is {m.Status}.", last));
                    }
                }
                else
                {
                    // When every target is this node, the message labels it as this node instead
                    // of listing addresses.
                    var msg = !addressesToLeave.All(a => a.Equals(SelfMember?.Address))
                        ? "Nodes [" + string.Join(", ", addressesToLeave) + "] leaving..."
                        : $"{SelfMember?.Address} [this node] leaving...";
                    Sender.Tell(new CommandResponse(msg, false));
                    foreach (var nodeToLeave in addressesToLeave)
                    {
                        // Leave is requested for every target before the switch to Leaving, which
                        // captures the current Sender as the subscriber.
                        _cluster.Leave(nodeToLeave);
                    }

                    // enter transition mode
                    BecomeLeaving(addressesToLeave);
                }
            });

            Receive<ExecuteDownByAddress>(d =>
            {
                if (_cluster.State.Members.IsEmpty)
                {
                    Sender.Tell(new CommandResponse($"Cluster member {_cluster.SelfAddress} is currently not a member of a cluster. Execute a `cluster join` command to have it join one.", isFinal: true,
                        payload: new Dictionary<string, string[]>
                        {
                            {
                                "address", new[]{_cluster.SelfAddress.ToString()}
                            }
                        }));
                    return;
                }

                var allAddresses = _cluster.State.Members.Select(x => x.Address).ToImmutableHashSet();
                // Same membership check as for leave; with members {A, B} and a request for {A,
                // C}, only A is downed and C appears in the warning.
                var addressesToDown = allAddresses.Intersect(d.Nodes);
                if (!addressesToDown.SetEquals(d.Nodes))
                {
                    var addressesNotPresent = addressesToDown.SymmetricExcept(d.Nodes);
                    var noValidAddresses = addressesToDown.IsEmpty;

                    // The warning is final only when no requested address is a member, because
                    // nothing further will be sent in that case.
                    Sender.Tell(new ErroredCommandResponse("Warning: can't down the following nodes [" + string.Join(",", addressesNotPresent) + "] because they are no longer members of the cluster.", noValidAddresses));

                    // quit early if all addresses are invalid
                    if (noValidAddresses)
                    {
                        return;
                    }
                }

                Sender.Tell(new CommandResponse($"Proceeding with downing nodes [" + string.Join(",", addressesToDown) + "]", false));
                foreach (var nodeToDown in addressesToDown)
                {
                    // Each member is downed before entering Downing, which waits for a Down or
                    // Removed event for every address in this set.
                    _cluster.Down(nodeToDown);
                }

                // enter transition mode
                BecomeDowning(addressesToDown);
            });

            Receive<ExecuteDownAllUnreachable>(d =>
            {
                if (_cluster.State.Members.IsEmpty)
                {
                    Sender.Tell(new CommandResponse($"Cluster member {_cluster.SelfAddress} is currently not a member of a cluster. Execute a `cluster join` command to have it join one.", isFinal: true,
                        payload: new Dictionary<string, string[]>
                        {
                            {
                                "address", new[]{_cluster.SelfAddress.ToString()}
                            }
                        }));
                    return;
                }

                var allUnreachable = _cluster.State.Unreachable;
                if (allUnreachable.IsEmpty)
                {
                    Sender.Tell(new CommandResponse("There are currently no unreachable members in the cluster. No nodes will be downed.", true));
                    return;
                }

                // Targets are collected by address because Downing and its completion check
                // compare addresses, not member objects.
                var addressesToDown = allUnreachable.Select(x => x.Address).ToImmutableHashSet();
                Sender.Tell(new CommandResponse($"Proceeding with downing nodes [" + string.Join(",", addressesToDown) + "]", false));
                foreach (var nodeToDown in addressesToDown)
                {
                    _cluster.Down(nodeToDown);
                }

                // enter transition mode
                BecomeDowning(addressesToDown);
            });

            // joining cluster
            Receive<ExecuteJoin>(j =>
            {
                // Only an Up member is refused; a node in any other status, such as Joining, may
                // issue another join.
                if (SelfMember != null && SelfMember.Status == MemberStatus.Up)
                {
                    Sender.Tell(new ErroredCommandResponse($"Node {SelfMember.Address} is already a member of a cluster and can't join again.", true));
                    return;
                }

                if (!j.Nodes.Any())
                {
                    Sender.Tell(new ErroredCommandResponse($"No nodes specified for join.", true));
                    return;
                }

                // True when every target shares this system's name; the join is refused when this
                // is false.
                var sameActorSystem = j.Nodes.All(x => x.System.Equals(Context.System.Name));
                if (!sameActorSystem)
                {
                    var notMatchingActorSystem = j.Nodes.Where(x => !x.System.Equals(Context.System.Name));
                    Sender.Tell(new ErroredCommandResponse($"All nodes must have the same ActorSystem name in a cluster. Found [{string.Join(",", notMatchingActorSystem)}] which do not share the name of this node [{Context.System.Name}].", true));
                    return;
                }

                Sender.Tell(new CommandResponse($"Joining cluster with [" + string.Join(",", j.Nodes) + "]", false));
                // More than one address goes to JoinSeedNodes, exactly one to Join; zero was
                // rejected above.
                if (j.Nodes.Count > 1)
                    _cluster.JoinSeedNodes(j.Nodes); // be very careful with this usage - rarely used in practice
                else if (j.Nodes.Count == 1)
                {
                    _cluster.Join(j.Nodes.First());
                }

                // Captures the current Sender as the subscriber and waits for this node's own
                // member events.
                BecomeJoining();
            });

            // Member events that arrive while idle match here, so they are consumed rather than
            // left unhandled.
            Receive<IClusterDomainEvent>(_ =>
            {
                // no-op, used for cleanup of outdated events in mailbox
            });
        }

        /// <summary>
        /// Passing null cancels the receive timeout. UnstashAll puts stashed commands back at the
        /// front of the mailbox in their original order, ahead of anything newer.
        /// </summary>
        private void BecomeReady()
        {
            _currentState = State.Ready;
            Context.SetReceiveTimeout(null);
            Stash.UnstashAll();
            Become(Ready);
        }

        /// <summary>
        /// Must run inside the command handler so Sender is still the requester. The timeout is a
        /// fixed 15 seconds, whatever the number of targets, and Akka restarts it whenever a
        /// message arrives.
        /// </summary>
        private void BecomeLeaving(IImmutableSet<Address> leavingAddresses)
        {
            _currentState = State.Leaving;
            _subscriber = Sender;
            Context.SetReceiveTimeout(TimeSpan.FromSeconds(15));
            Become(() => { Leaving(leavingAddresses); });
        }

        private void BecomeDowning(ImmutableHashSet<Address> allDownableAddresses)
        {
            _currentState = State.Downing;
            _subscriber = Sender;
            // For three nodes the timeout is 45 seconds; the timeout message reports the same
            // product.
            Context.SetReceiveTimeout(TimeSpan.FromSeconds(15 * allDownableAddresses.Count)); // 15 seconds for each node we try to down
            Become(() => { Downing(allDownableAddresses); });
        }

        private void BecomeJoining()
        {
            _currentState = State.Joining;
            // The timeout is idle time; each JOINING progress event restarts it, so the overall
            // wait can exceed 15 seconds.
            Context.SetReceiveTimeout(TimeSpan.FromSeconds(15));
            _subscriber = Sender;
            Become(Joining);
        }

        private void Downing(ImmutableHashSet<Address> downableNodes)
        {
            // Local to this call, so each Downing run starts with an empty confirmation set that
            // its handlers capture and reassign.
            var confirmedDownMembers = ImmutableHashSet<Address>.Empty;

            // terminal events occurring against the local member
            Receive<IMemberEvent>(m => m.Member.Address.Equals(_cluster.SelfAddress),m =>
            {
                // Handlers are tried in registration order, so an event about this node lands here
                // even if it is a target. With targets {self, B} and self Removed, the reply lists
                // only [B].
                if (m.Member.Status == MemberStatus.Down || m.Member.Status == MemberStatus.Removed)
                {
                    _subscriber.Tell(new CommandResponse(
                        $"{m.Member.Address} (myself) is now {m.Member.Status}. Won't be able to receive updates on [" +
                        string.Join(",", downableNodes.Remove(m.Member.Address)) + "]", true));
                }

                // Any event about this node ends the Downing state, whether or not it reported
                // Down or Removed.
                BecomeReady();
            });

            Receive<IMemberEvent>(m => downableNodes.Contains(m.Member.Address), m =>
            {
                if (m.Member.Status == MemberStatus.Down || m.Member.Status == MemberStatus.Removed)
                {
                    _subscriber.Tell(new CommandResponse($"{m.Member.Address} is now {m.Member.Status}.", false));
                    // Adding to an immutable set returns a new set; a Down event followed by
                    // Removed for the same node counts once.
                    confirmedDownMembers = confirmedDownMembers.Add(m.Member.Address);
                }

                // Downing {A, B}: after A is Removed the set is {A} and waiting continues; once B
                // is Down the sets match and the final message is sent.
                if (confirmedDownMembers.SetEquals(downableNodes))
                {
                    _subscriber.Tell(new CommandResponse("Downing complete.", true));

                    BecomeReady();
                }
            });

            // Catches every other member event so the ReceiveAny below never stashes it.
            Receive<IMemberEvent>(_ =>
            {
                /* ignore all other nodes state transitions */
            });

            Receive<GetState>(_ =>
            {
                Sender.Tell(_currentState);
            });

            Receive<ReceiveTimeout>(_ =>
            {
                // Reports all targets, including those already confirmed down, and releases the
                // stashed commands through BecomeReady.
                _subscriber.Tell(new ErroredCommandResponse($"err: failed to down [{string.Join(",", downableNodes)}] after {downableNodes.Count * 15} seconds.", true));
                BecomeReady();
            });

            // Registered last so the specific handlers above take precedence; stashed messages are
            // replayed on return to Ready.
            ReceiveAny(_ =>
            {
                // stash all other messages
                Stash.Stash();
            });
        }

        private void Joining()
        {
            Receive<IMemberEvent>(m => m.Member.Address.Equals(_cluster.SelfAddress), m =>
            {
                // Up is the only successful outcome and ends the join with a final reply.
                if (m.Member.Status == MemberStatus.Up)
                {
                    // The payload lists every role in the cluster and every member address as seen
                    // at that moment.
                    _subscriber.Tell(new CommandResponse($"{m.Member.Address} is now UP.", true, new Dictionary<string, string[]>
                    {
                        {
                            "role", _cluster.State.AllRoles.ToArray()
                        },
                        {
                            "address", _cluster.State.Members.Select(x => x.Address.ToString()).ToArray()
                        }
                    }));
                }
                else if(m.Member.Status == MemberStatus.Joining)
                {
                    _subscriber.Tell(new CommandResponse($"{m.Member.Address} is now JOINING.", false));
                    // Returning skips BecomeReady, so Joining keeps waiting for Up or the timeout.
                    return;
                }
                else
                {
                    // Any other status for this node, such as Leaving, Down or WeaklyUp, fails the
                    // join with a final error.
                    _subscriber.Tell(new ErroredCommandResponse($"err: member {m.Member.Address} in unexpected state {m.Member.Status}. Join failed!", true));
                }

                BecomeReady();
            });

            Receive<IMemberEvent>(_ =>
            {
                /* ignore all other nodes state transitions */
            });

            Receive<GetState>(_ =>
            {
                Sender.Tell(_currentState);
            });

            Receive<ReceiveTimeout>(_ =>
            {
                _subscriber.Tell(new ErroredCommandResponse($"err: failed to join cluster after 15 seconds.", true));
                BecomeReady();
            });

            ReceiveAny(_ =>
            {
                Stash.Stash();
            });
        }

        private void Leaving(IImmutableSet<Address> targetedAddresses)
        {
            // Per-run set of targets counted as finished; completion needs it to equal the
            // targeted set.
            var confirmedLeaveMembers = ImmutableHashSet<Address>.Empty;

            Receive<IMemberEvent>(m => targetedAddresses.Any(a => m.Member.Address.Equals(a)), m =>
            {
                // Leaving and Exiting are intermediate steps, reported as progress without
                // counting the node as finished.
                if (m.Member.Status == MemberStatus.Leaving)
                {
                    _subscriber.Tell(new CommandResponse($"{m.Member.Address} is now LEAVING.", false));
                    return;
                }
                else if (m.Member.Status == MemberStatus.Exiting)
                {
                    _subscriber.Tell(new CommandResponse($"{m.Member.Address} is now EXITING.", false));
                    return;
                }
                else if (m.Member.Status == MemberStatus.Removed)
                {
                    _subscriber.Tell(new CommandResponse($"{m.Member.Address} is now REMOVED.", false));
                    // Removed is the normal end of a graceful leave and counts the node as
                    // finished.
                    confirmedLeaveMembers = confirmedLeaveMembers.Add(m.Member.Address);
                }
                else if (m.Member.Status == MemberStatus.Down)
                {
                    // Down is reported but not counted, so the node completes only if a Removed
                    // event follows before the timeout.
                    _subscriber.Tell(new CommandResponse($"{m.Member.Address} is now DOWN. Leave did not complete gracefully, but node is still removed.", false));
                }
                else
                {
                    _subscriber.Tell(new ErroredCommandResponse($"err: member {m.Member.Address} in unexpected state {m.Member.Status}. Leave failed!", false));
                    // An unexpected status is reported as a non-final error but still counts the
                    // node as finished, so completion does not wait on it.
                    confirmedLeaveMembers = confirmedLeaveMembers.Add(m.Member.Address);
                }

                // Leaving {A, B}: A Removed gives {A}; B Removed gives {A, B}, equal to the
                // targets, so "Leave complete." is sent.
                if (confirmedLeaveMembers.SetEquals(targetedAddresses))
                {
                    _subscriber.Tell(new CommandResponse("Leave complete.", true));

                    // enter ready state
                    BecomeReady();
                }
            });

            // Catches member events for non-target nodes so they are consumed rather than stashed.
            Receive<IMemberEvent>(_ =>
            {
                /* ignore all other nodes state transitions */
            });

            Receive<GetState>(_ =>
            {
                Sender.Tell(_currentState);
            });

            Receive<ReceiveTimeout>(_ =>
            {
                // Sent after 15 seconds without any message, then stashed commands are released.
                _subscriber.Tell(new ErroredCommandResponse("err: failed to leave cluster after 15 seconds.", true));
                BecomeReady();
            });

            Receive<GetState>(_ =>
            {
                Sender.Tell(_currentState);
            });

            ReceiveAny(_ =>
            {
                Stash.Stash();
            });
        }

        protected override void PreStart()
        {
            // Every member status change is delivered to this actor; the transition behaviors
            // depend on these events to finish.
            _cluster.Subscribe(Self, typeof(IMemberEvent));
        }

        protected override void PostStop()
        {
            // Stops event delivery once the actor is gone.
            _cluster.Unsubscribe(Self);
        }
    }
}
