using AgentApp.Core;

namespace AgentApp.Core;

/// <summary>
/// Response containing tenant settings from the server.
/// </summary>
public record TenantSettingsResponse(
    TenantSettings Settings,
    ErrorResponse? Error = null
);

/// <summary>
/// Response containing configuration information from the server.
/// </summary>
public record ConfigurationResponse(
    string ServerUri,
    int SyslogPort,
    string AgentAppVersion,
    string LoggingLevel
);

/// <summary>
/// Response from authentication attempt.
/// </summary>
public record AuthenticateResponse(
    bool Success,
    AuthInfo? User,
    ErrorResponse? Error = null
);
