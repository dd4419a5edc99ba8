using AgentApp.Core;

namespace AgentApp.Core;

/// <summary>
/// Represents a new syslog event received from the server.
/// </summary>
public record SyslogEventInfo(
    int DeviceIndex,
    string DeviceIp,
    string Severity,
    string DisplayMessage,
    string RawMessage
);

/// <summary>
/// Represents a ping latency update for a device.
/// </summary>
public record PingLatencyUpdate(
    int DeviceIndex,
    long Latency,
    bool IsDeviceDown
);

/// <summary>
/// Represents internet connectivity status.
/// </summary>
public record InternetStatus(
    bool IsUp,
    string Message
);

/// <summary>
/// Represents a status message from the server.
/// </summary>
public record StatusMessage(
    string Message,
    bool IsError
);

/// <summary>
/// Represents the authentication request sent to the server.
/// </summary>
public record AuthenticateRequest(
    LoginRequest Credentials
);

/// <summary>
/// Represents the status response received from the server.
/// </summary>
public record StatusResponse(
    bool Success,
    ErrorResponse? Error = null
);
