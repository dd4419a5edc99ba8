/*
 * Holds access and refresh tokens, a tenant id and the latest client app version, all nullable.
 */
namespace AgentApp.Core
{
    public class ServerAuthorization
    {
        public string? access_token { get; set; }
        public string? refresh_token { get; set; }
        public string? tenantId { get; set; }
        public string? latestClientAppVersion { get; set; }
    }
}
