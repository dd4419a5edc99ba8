using AgentApp.Core;

namespace AgentApp.Core
{
    public enum BackgroundCommandType
    {
        /// <summary>
        /// Members are numbered from zero in order; inserting or reordering changes the numbers of
        /// later members.
        /// </summary>
        Authenticate = 0,
        Logout,
        GetTenantSettings,
        GetConfiguration,
        GetStatus,
        GetBufferedSyslog,
        SubscribeEvents,
        UnSubscribeEvents
    }

    public static class IPCConfiguration
    {
        /// <summary>
        /// PipeName and BackgroundCommandPipeName hold the same name, so both refer to the same pipe.
        /// </summary>
        public const string PipeName = "AgentAppBackgroundCommandPipe"; // เดิม (คงไว้เผื่ออ้างอิง)
        public const string BackgroundCommandPipeName = "AgentAppBackgroundCommandPipe";
        public const string BackgroundEventPipeName = "AgentAppBackgroundEventPipe";
    }
}
