/*
 * Implements the settings service for the UI by caching values fetched through
 * ServiceControlClient and answering queries from that cache. Configuration (server URI, syslog
 * port, app version and logging level) is loaded at construction and again on
 * RefreshConfiguration. When the service returns nothing, it falls back to App.config keys.
 * Authenticate, Logout, GetServiceStatus and GetTenantSettings update the cached user, email and
 * tenant settings as a side effect. The device queries read only the cached tenant settings, so
 * they reflect whichever of those calls, or SetTenantSettings, ran last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using AgentApp.Core;

namespace AgentApp.UI
{
    public class SettingsServiceClient : ISettingsService
    {
        private readonly ILogger<SettingsServiceClient> logger;
        /// <summary>
        /// Null until a successful login or an authenticated status, and set back to null by a
        /// successful logout.
        /// </summary>
        private AuthInfo? authInfo;
        private string? currentEmail;
        /// <summary>
        /// Starts as an empty object rather than null, so device queries answer before any fetch.
        /// It is replaced on fetch and reset on a successful logout.
        /// </summary>
        private TenantSettings tenantSettings = new TenantSettings();
        /// <summary>
        /// Holds the last authentication error and is replaced on each failed Authenticate.
        /// </summary>
        private ErrorResponse errorResponse = new ErrorResponse();
        private string agentAppId = string.Empty;
        private string processorName = string.Empty;
        private string processorSystem = string.Empty;
        private string osName = string.Empty;
        private string osVersion = string.Empty;
        private string memory = string.Empty;
        private string serverUri = string.Empty;
        /// <summary>
        /// 514 is the standard syslog UDP port. The App.config fallback supplies only the version
        /// and the server URI, so the port and logging level keep their previous values, which
        /// start as these defaults.
        /// </summary>
        private int syslogPort = 514;
        private string agentAppVersion = "0.0";
        private string loggingLevel = "Info";

        public SettingsServiceClient(ILogger<SettingsServiceClient> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            logger.LogDebug("SettingsServiceClient initialized");
            // Loads configuration eagerly so the getters return service or App.config values right
            // after construction.
            RefreshConfiguration();
        }

        public void RefreshConfiguration()
        {
            logger.LogDebug("SettingsServiceClient: RefreshConfiguration start");
            var cfg = ServiceControlClient.FetchConfiguration();
            // With a non-null result, all four values come from the service together. With a null
            // result, none of them are taken from it.
            if (cfg != null)
            {
                serverUri = cfg.ServerUri;
                syslogPort = cfg.SyslogPort;
                agentAppVersion = cfg.AgentAppVersion;
                loggingLevel = cfg.LoggingLevel;
                logger.LogDebug("SettingsServiceClient: RefreshConfiguration from service ok");
            }
            else
            {
                string? appVersion = System.Configuration.ConfigurationManager.AppSettings["AgentAppVersion"];
                // Blank or whitespace entries are ignored, so the earlier value stays.
                if (!string.IsNullOrWhiteSpace(appVersion))
                {
                    agentAppVersion = appVersion;
                }
                string? server = System.Configuration.ConfigurationManager.AppSettings["ServerURI"];
                if (!string.IsNullOrWhiteSpace(server))
                {
                    serverUri = server;
                }
                logger.LogDebug("SettingsServiceClient: RefreshConfiguration fallback to App.config");
            }
        }

        public AuthenticateResponse Authenticate(LoginRequest credentials)
        {
            logger.LogDebug("SettingsServiceClient: Authenticate start");
            var response = ServiceControlClient.Authenticate(credentials);
            if (response.Success)
            {
                authInfo = response.User;
                // Set to null when the response carries no user.
                currentEmail = response.User?.email;
                // Tenant settings are reloaded after login. If that fetch returns null, the
                // previously cached settings stay.
                tenantSettings = ServiceControlClient.FetchTenantSettings() ?? tenantSettings;
                logger.LogDebug("SettingsServiceClient: Authenticate success");
            }
            else
            {
                // A failed response without an error object still records a generic message, so
                // later logging has text to show.
                errorResponse = response.Error ?? new ErrorResponse { errorMessage = "Authentication failed." };
                logger.LogDebug("SettingsServiceClient: Authenticate failed: " + errorResponse?.errorMessage);
            }
            return response;
        }

        public StatusResponse Logout()
        {
            logger.LogDebug("SettingsServiceClient: Logout start");
            var response = ServiceControlClient.SendLogout();
            // Cached identity and tenant data are cleared only when the service confirms the
            // logout. On a failed logout they stay as they were.
            if (response.Success)
            {
                authInfo = null;
                currentEmail = null;
                tenantSettings = new TenantSettings();
                logger.LogDebug("SettingsServiceClient: Logout success");
            }
            return response;
        }

        public ServiceStatusResponse GetServiceStatus()
        {
            logger.LogDebug("SettingsServiceClient: GetServiceStatus start");
            var status = ServiceControlClient.FetchStatus();
            if (status != null)
            {
                // Identity is updated only when the status reports an authenticated user. An
                // unauthenticated status leaves the previous user and email in place.
                if (status.IsAuthenticated)
                {
                    authInfo = status.User;
                    currentEmail = status.User?.email;
                }
                // A status without settings keeps the cached tenant settings rather than clearing
                // them.
                if (status.Settings != null)
                {
                    tenantSettings = status.Settings;
                }
                logger.LogDebug("SettingsServiceClient: GetServiceStatus ok");
            }
            else
            {
                logger.LogDebug("SettingsServiceClient: GetServiceStatus null (service unavailable?)");
            }
            return status!;
        }

        public TenantSettings GetTenantSettings()
        {
            logger.LogDebug("SettingsServiceClient: GetTenantSettings start");
            var fetched = ServiceControlClient.FetchTenantSettings();
            // On a null fetch the cache is returned unchanged, so callers get the last known
            // settings.
            if (fetched != null)
            {
                tenantSettings = fetched;
                logger.LogDebug("SettingsServiceClient: GetTenantSettings ok");
            }
            else
            {
                logger.LogDebug("SettingsServiceClient: GetTenantSettings null");
            }
            return tenantSettings;
        }

        public List<SyslogEventInfo> GetBufferedSyslog()
        {
            logger.LogDebug("SettingsServiceClient: GetBufferedSyslog start");
            // Buffered events are not cached; each call fetches them again.
            var events = ServiceControlClient.FetchBufferedSyslog();
            logger.LogDebug($"SettingsServiceClient: GetBufferedSyslog count {events.Count}");
            return events;
        }
        public void SetTenantSettings(TenantSettings settings)
        {
            logger.LogDebug("SettingsServiceClient: SetTenantSettings");
            // Replaces the cache directly. Later device queries read these settings until the next
            // fetch, login or logout.
            tenantSettings = settings;
        }
        public int GetDeviceCountTenant() {
            // The null-conditional chain yields 0 when the settings or the device list is missing.
            int count = tenantSettings?.devices?.Count ?? 0;
            logger.LogDebug("Tenant device count retrieved: {DeviceCount}", count);
            return count;
        }

        public bool IsRegisteredDeviceAcitve(int deviceIndex)
        {
            logger.LogDebug($"SettingsServiceClient: IsRegisteredDeviceAcitve index {deviceIndex}");
            // Indexes follow the order of the cached device list. A missing list or an
            // out-of-range index returns false instead of throwing; for example, with 3 devices,
            // index 3 returns false.
            if (tenantSettings?.devices == null || deviceIndex < 0 || deviceIndex >= tenantSettings.devices.Count)
            {
                return false;
            }
            return tenantSettings.devices[deviceIndex].enabled;
        }

        public int GetDeviceEventSettingsCount(int deviceIndex)
        {
            logger.LogDebug($"SettingsServiceClient: GetDeviceEventSettingsCount index {deviceIndex}");
            if (tenantSettings?.devices == null || deviceIndex < 0 || deviceIndex >= tenantSettings.devices.Count)
            {
                return 0;
            }
            // Yields 0 when either the device's syslog event setting or its event list is null.
            return tenantSettings.devices[deviceIndex].syslogEventSetting?.events?.Count ?? 0;
        }

        public bool IsRegisteredICMPdeviceEnabled(string deviceIP)
        {
            logger.LogDebug("SettingsServiceClient: IsRegisteredICMPdeviceEnabled ip " + deviceIP);
            if (tenantSettings?.devices == null)
            {
                return false;
            }
            // True only if some device with exactly this IP string is both of type ICMP_PING and
            // enabled. A disabled match or another communication type does not count.
            return tenantSettings.devices.Any(d => d.ipAddress == deviceIP && d.communicationType == "ICMP_PING" && d.enabled);
        }

        public string GetDeviceId(int deviceIndex)
        {
            logger.LogDebug($"SettingsServiceClient: GetDeviceId index {deviceIndex}");
            // Uses the same bounds check as the other index-based queries and returns an empty
            // string instead of throwing.
            if (tenantSettings?.devices == null || deviceIndex < 0 || deviceIndex >= tenantSettings.devices.Count)
            {
                return string.Empty;
            }
            return tenantSettings.devices[deviceIndex].deviceId;
        }

        public string GetCommTypeSyslog(string deviceIP)
        {
            logger.LogDebug("SettingsServiceClient: GetCommTypeSyslog ip " + deviceIP);
            if (tenantSettings?.devices == null)
            {
                return string.Empty;
            }
            // Takes the first device whose IP matches, so when several share an address the later
            // ones are ignored. No match gives an empty string.
            return tenantSettings.devices.FirstOrDefault(d => d.ipAddress == deviceIP)?.communicationType ?? string.Empty;
        }

        public string GetUTCTime()
        {
            // The "o" round-trip format gives an ISO 8601 timestamp, and a UTC DateTime ends with
            // the Z suffix.
            string utc = DateTime.UtcNow.ToString("o");
            logger.LogDebug("SettingsServiceClient: GetUTCTime " + utc);
            return utc;
        }

        public AuthInfo? GetAuthInfo()
        {
            logger.LogDebug("SettingsServiceClient: GetAuthInfo " + (authInfo != null ? "set" : "null"));
            return authInfo;
        }

        public void SetCurrentLoggedinEmail(string email)
        {
            // The log shows <null> for a null, empty or whitespace email, but the argument is
            // stored exactly as given.
            logger.LogDebug("SettingsServiceClient: SetCurrentLoggedinEmail " + (string.IsNullOrWhiteSpace(email) ? "<null>" : email));
            currentEmail = email;
        }

        public string GetCurrentLoggedinEmail()
        {
            logger.LogDebug("SettingsServiceClient: GetCurrentLoggedinEmail " + (string.IsNullOrWhiteSpace(currentEmail) ? "<null>" : currentEmail));
            // Holds null before any login, after a logout, or when the logged-in user has no
            // email.
            return currentEmail!;
        }

        public string GetAgentAppId()
        {
            logger.LogDebug("SettingsServiceClient: GetAgentAppId " + (string.IsNullOrWhiteSpace(agentAppId) ? "<empty>" : agentAppId));
            return agentAppId;
        }

        public string GetAgentAppVersionInfo()
        {
            logger.LogDebug("SettingsServiceClient: GetAgentAppVersionInfo " + agentAppVersion);
            return agentAppVersion;
        }

        public string GetServerURI()
        {
            logger.LogDebug("SettingsServiceClient: GetServerURI " + serverUri);
            return serverUri;
        }

        public int GetSyslogPort()
        {
            logger.LogDebug($"SettingsServiceClient: GetSyslogPort {syslogPort}");
            return syslogPort;
        }

        public string GetLoggingLevel()
        {
            logger.LogDebug("SettingsServiceClient: GetLoggingLevel " + loggingLevel);
            return loggingLevel;
        }

        public void SetProcessorInfo(string deviceId, string processorName, string processorSystem)
        {
            logger.LogDebug("SettingsServiceClient: SetProcessorInfo");
            // The device id given here is what GetAgentAppId later returns.
            agentAppId = deviceId;
            this.processorName = processorName;
            this.processorSystem = processorSystem;
        }

        public void SetOperatingSystemInfo(string osName, string osVersion, string memorySize)
        {
            logger.LogDebug("SettingsServiceClient: SetOperatingSystemInfo");
            this.osName = osName;
            this.osVersion = osVersion;
            this.memory = memorySize;
        }
    }
}
