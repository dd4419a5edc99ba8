/*
 * Pairs an email with a tenant; both default to empty strings.
 */
namespace AgentApp.Core
{
    public class AuthInfo
    {
        public string email { get; set; } = string.Empty;
        public string tenant { get; set; } = string.Empty;
    }
}
