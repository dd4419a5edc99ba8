/*
 * Carries the agent's identity and host machine details as nullable strings: processor, operating
 * system, memory and agent version.
 */
namespace AgentApp.Core
{
    public class AgentAppInfo
    {
        public string? agentAppId { get; set; }
        public string? processorName { get; set; }
        public string? processorSystem { get; set; }
        public string? osName { get; set; }
        public string? osVersion { get; set; }
        public string? memory { get; set; }
        public string? agentAppVersion { get; set; }
    }
}
