/*
 * Pairs a server heartbeat with the UTC time it was retrieved.
 */
using System;

namespace AgentApp.Core
{
    public record HeartbeatSnapshot(ServerHeartbeatInfo Heartbeat, DateTime RetrievedAtUtc);
}
