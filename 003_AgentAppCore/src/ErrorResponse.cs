/*
 * Error value and its message for responses; both may be null.
 */
namespace AgentApp.Core
{
    public class ErrorResponse
    {
        public string? error { get; set; }
        public string? errorMessage { get; set; }
    }
}
