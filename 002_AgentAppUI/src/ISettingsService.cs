using AgentApp.Core;

namespace AgentApp.UI;

/// <summary>
/// Interface for Settings service.
/// This interface provides methods for managing settings and authentication.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Authenticate server with user provided email and password.
    /// </summary>
    /// <param name="credentials">Login credentials</param>
    /// <returns>Authentication response</returns>
    AuthenticateResponse Authenticate(LoginRequest credentials);

    /// <summary>
    /// Logout the current session.
    /// </summary>
    /// <returns>Logout response</returns>
    StatusResponse Logout();

    /// <summary>
    /// Get service status.
    /// </summary>
    /// <returns>Service status response</returns>
    ServiceStatusResponse GetServiceStatus();

    /// <summary>
    /// Get tenant settings.
    /// </summary>
    /// <returns>Tenant settings</returns>
    TenantSettings GetTenantSettings();

    /// <summary>
    /// Set tenant settings.
    /// </summary>
    /// <param name="settings">Tenant settings to set</param>
    void SetTenantSettings(TenantSettings settings);

    /// <summary>
    /// Get device count of the tenant in the session.
    /// </summary>
    /// <returns>Device count</returns>
    int GetDeviceCountTenant();

    /// <summary>
    /// Check if the device of the given deviceIndex in the list of tenant is active.
    /// </summary>
    /// <param name="deviceIndex">Index of the device</param>
    /// <returns>true if the device is active</returns>
    bool IsRegisteredDeviceAcitve(int deviceIndex);

    /// <summary>
    /// Get number of event settings for a given device index.
    /// </summary>
    /// <param name="deviceIndex">Device index</param>
    /// <returns>Number of event settings</returns>
    int GetDeviceEventSettingsCount(int deviceIndex);

    /// <summary>
    /// Check if the device with the given IP address is enabled for ICMP test.
    /// </summary>
    /// <param name="deviceIP">IP Address of the device</param>
    /// <returns>true if the device is enabled for ICMP test</returns>
    bool IsRegisteredICMPdeviceEnabled(string deviceIP);

    /// <summary>
    /// Get device ID of the device with the given index in the list of devices assigned to the tenant.
    /// </summary>
    /// <param name="deviceIndex">Index of the device in the list</param>
    /// <returns>Device ID</returns>
    string GetDeviceId(int deviceIndex);

    /// <summary>
    /// Get if communication type is Syslog, .
    /// Syslog - Sending syslog UDP string.
    /// NOT Syslog - Agent sends JSON string as a message.
    /// </summary>
    /// <param name="deviceIP">IP Address of the device</param>
    /// <returns>Communication type such as IsSyslog, IsJSON is returned.</returns>
    string GetCommTypeSyslog(string deviceIP);

    /// <summary>
    /// Get current UTC time.
    /// </summary>
    /// <returns>UTC time in string</returns>
    string GetUTCTime();

    /// <summary>
    /// Get authentication info including email(or loginID) and authToken if available.
    /// </summary>
    /// <returns>Authentication info such as loginID and authToken</returns>
    AuthInfo GetAuthInfo();

    /// <summary>
    /// Set current logged in email.
    /// </summary>
    /// <param name="email">Logged in email</param>
    void SetCurrentLoggedinEmail(string email);

    /// <summary>
    /// Get current logged in email.
    /// </summary>
    /// <returns>Current logged in email</returns>
    string GetCurrentLoggedinEmail();

    /// <summary>
    /// Get agent app ID assigned by the server (secret key).
    /// </summary>
    /// <returns>Agent app ID</returns>
    string GetAgentAppId();

    /// <summary>
    /// Get agent app version.
    /// </summary>
    /// <returns>Agent app version information</returns>
    string GetAgentAppVersionInfo();

    /// <summary>
    /// Get server URI (loaded from App.config).
    /// </summary>
    /// <returns>Server URI</returns>
    string GetServerURI();

    /// <summary>
    /// Get syslog port (loaded from App.config).
    /// </summary>
    /// <returns>Syslog port number</returns>
    int GetSyslogPort();

    /// <summary>
    /// Get logging level (loaded from App.config).
    /// </summary>
    /// <returns>Logging level</returns>
    string GetLoggingLevel();

    /// <summary>
    /// Set Processor info.
    /// </summary>
    /// <param name="deviceId">Device ID</param>
    /// <param name="processorName">Processor name</param>
    /// <param name="processorSystem">Processor system information</param>
    void SetProcessorInfo(string deviceId, string processorName, string processorSystem);

    /// <summary>
    /// Set Operating System Info.
    /// It is assumed SetComputerInfoProcessor is called before this function in order to update memory size.
    /// </summary>
    /// <param name="osName">OS name</param>
    /// <param name="osVersion">OS version</param>
    /// <param name="memorySize">Memory size</param>
    void SetOperatingSystemInfo(string osName, string osVersion, string memorySize);

    /// <summary>
    /// Refresh configuration from server.
    /// </summary>
    void RefreshConfiguration();

    /// <summary>
    /// Gets syslog events that have been buffered on the server and need to be processed by the agent.
    /// </summary>
    /// <returns>List of buffered syslog events</returns>
    List<SyslogEventInfo> GetBufferedSyslog();
}
