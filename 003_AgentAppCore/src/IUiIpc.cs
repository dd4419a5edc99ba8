using System.Collections.Generic;

namespace AgentApp.Core
{
    /// <summary>
    /// Error defaults to null, so a reply built without it carries no error alongside the status
    /// fields.
    /// </summary>
    public record ServiceStatusResponse(
        bool IsAuthenticated,
        AuthInfo? User,
        TenantSettings? Settings,
        HeartbeatSnapshot? Heartbeat,
        string? LatestAgentVersion,
        ErrorResponse? Error = null);

    /// <summary>
    /// Error is optional here as well and defaults to null when left out.
    /// </summary>
    public record SyslogBufferResponse(List<SyslogEventInfo>? Events, ErrorResponse? Error = null);

    // ===== Events (server → UI): ส่งผ่านทาง Event Pipe ที่ IPCConfiguration แล้ว ใช้แค่ชนิด DTO =====
    public record IpcEventEnvelope(
        string EventType, // "Syslog", "Ping", "Internet", "Status", "Settings"
        SyslogEventInfo? Syslog = null,
        PingLatencyUpdate? Ping = null,
        InternetStatus? Internet = null,
        StatusMessage? StatusMessage = null,
        TenantSettings? TenantSettings = null);
}
