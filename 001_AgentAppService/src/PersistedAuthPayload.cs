/*
 * Holds the server authorization and the signed-in user together as one object, either of which
 * may be null.
 */
using AgentApp.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace AgentApp.Service
{
    internal class PersistedAuthPayload
    {
        public ServerAuthorization? Authorization { get; set; }
        public AuthInfo? User { get; set; }
    }
}
