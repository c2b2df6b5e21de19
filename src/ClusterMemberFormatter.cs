/*
 * Extension methods render cluster members and their statuses as single lines of text for command
 * output. Statuses become lowercase names, and member rows join address, roles, status,
 * reachability and app version with pipes, optionally tagged as a shard coordinator.
 */
using System;
using System.Linq;
using Akka.Cluster;
using System.Runtime.CompilerServices;

namespace Petabridge.Cmd.Cluster
{
    /// <summary>
    /// Formats <see cref="MemberStatus"/> properly and returns member text.
    /// </summary>
    internal static class ClusterMemberFormatter
    {
        public static string ToPrettyPrint(this MemberStatus status)
        {
             // For example, WeaklyUp becomes weaklyup.
             return status.ToString().ToLowerInvariant();
        }

        public static string ToPrettyPrint(this Member m, bool isUnreachable)
        {
            return $"{m.Address} | [{string.Join(",", m.Roles)}] | {m.Status.ToPrettyPrint()} | {Reachability(isUnreachable)} | {m.AppVersion}";
        }

        public static string ToPrettyPrint(this Member m, bool isUnreachable, bool isShardRegionCoordinator, string regionName)
        {
            // Adds the coordinator tag and region name after the normal row.
            if (isShardRegionCoordinator)
                return m.ToPrettyPrint(isUnreachable) + $" [coordinator]({regionName})";
            return m.ToPrettyPrint(isUnreachable);
        }

        static string Reachability(bool isUnreachable)
        {
            return isUnreachable ? "unreachable" : "";
        }
    }
}
