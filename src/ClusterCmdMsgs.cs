/*
 * Defines immutable request objects for cluster commands. Requests with no parameters are
 * singletons behind a private constructor. Requests that carry addresses or filters take all their
 * values in the constructor and expose them as get-only properties.
 */
using System.Collections.Generic;
using Akka.Actor;
using Akka.Cluster;

namespace Petabridge.Cmd.Cluster
{
    internal static class ClusterCmdMsgs
    {
        public sealed class GetMemberStatus
        {
            private GetMemberStatus()
            {
            }

            /// <summary>
            /// The constructor is private, so every GetMemberStatus request shares this one
            /// instance.
            /// </summary>
            public static readonly GetMemberStatus Instance = new GetMemberStatus();
        }

        public sealed class GetLeader
        {
            private GetLeader()
            {
            }

            public static readonly GetLeader Instance = new GetLeader();
        }

        public sealed class ShowCluster
        {
            /// <summary>
            /// The default uses empty role and status arrays and sets both reachability flags to
            /// true.
            /// </summary>
            public ShowCluster() : this(new string[0], new MemberStatus[0], true, true)
            {
            }

            /// <summary>
            /// The arrays are stored by reference, not copied, so later changes by the caller show
            /// through these properties.
            /// </summary>
            public ShowCluster(string[] allowedRoles, MemberStatus[] allowedStatuses,
                bool showUnreachable, bool showReachable)
            {
                AllowedRoles = allowedRoles;
                AllowedStatuses = allowedStatuses;
                ShowUnreachable = showUnreachable;
                ShowReachable = showReachable;
            }

            public string[] AllowedRoles { get; }

            public MemberStatus[] AllowedStatuses { get; }

            public bool ShowUnreachable { get; }

            public bool ShowReachable { get; }
        }

        public sealed class ExecuteJoin
        {
            /// <summary>
            /// The list is stored as passed, with no check for null, empty or duplicate addresses.
            /// </summary>
            public ExecuteJoin(IReadOnlyList<Address> nodes)
            {
                Nodes = nodes;
            }

            public IReadOnlyList<Address> Nodes { get; }
        }

        public sealed class ExecuteDownByAddress
        {
            public ExecuteDownByAddress(IReadOnlyList<Address> nodes)
            {
                Nodes = nodes;
            }

            public IReadOnlyList<Address> Nodes { get; }
        }

        public sealed class ExecuteDownAllUnreachable
        {
            private ExecuteDownAllUnreachable()
            {
            }

            public static readonly ExecuteDownAllUnreachable Instance = new ExecuteDownAllUnreachable();
        }

        public sealed class ExecuteLeave
        {
            /// <summary>
            /// Unlike the join and down requests, this keeps a mutable List, so holders can change
            /// its contents after construction.
            /// </summary>
            public ExecuteLeave(List<Address> addresses)
            {
                Addresses = addresses;
            }

            public List<Address> Addresses { get; }
        }

        public sealed class ExecuteTail
        {
            private ExecuteTail(){}

            public static readonly ExecuteTail Instance = new ExecuteTail();
        }
    }
}
