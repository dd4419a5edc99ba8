/*
 * Login payload of email, password and tenant; each defaults to an empty string.
 */
namespace AgentApp.Core
{
    public class LoginRequest
    {
        public string email { get; set; } = string.Empty;
        public string password { get; set; } = string.Empty;
        public string tenant { get; set; } = string.Empty;
    }
}
