/*
 * Heartbeat data: tenant name, an interval in hours, and the latest tenant settings and agent app
 * versions; the interval defaults to 0.
 */
namespace AgentApp.Core
{
    public class ServerHeartbeatInfo
    {
        public string? tenantName { get; set; }
        public int heartbeatIntervalInHour { get; set; }
        public string? latestTenantSettingsVersion { get; set; }
        public string? latestAgentAppVersion { get; set; }
    }
}
