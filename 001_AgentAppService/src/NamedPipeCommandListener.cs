/*
 * Serves the UI's request/reply protocol on a named pipe. Each connection carries one command name
 * on its first line, plus a JSON line for authenticate. It gets one JSON reply line and is then
 * closed, and a new pipe instance is created for the next client. Authenticate repeats the
 * worker's startup path with the supplied credentials and then starts the shared coordinator.
 * Logout stops the coordinator and clears the syslog buffer and settings state. On Windows, pipes
 * get an explicit access list, with a fallback to default security.
 */
using AgentApp.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AgentApp.Service
{
    /// <summary>
    /// Listens for commands from the UI application over a named pipe.
    /// </summary>
    public class NamedPipeCommandListener : BackgroundService
    {
        private readonly ILogger<NamedPipeCommandListener> logger;
        private readonly BackgroundCoordinator coordinator;
        private readonly SettingsManager settingsManager;
        private readonly SyslogBuffer syslogBuffer;
        private readonly IAgentBackgroundService backgroundService;

        public NamedPipeCommandListener(
            ILogger<NamedPipeCommandListener> logger,
            BackgroundCoordinator coordinator,
            SettingsManager settingsManager,
            SyslogBuffer syslogBuffer,
            IAgentBackgroundService backgroundService)
        {
            this.logger = logger;
            this.coordinator = coordinator;
            this.settingsManager = settingsManager;
            this.syslogBuffer = syslogBuffer;
            this.backgroundService = backgroundService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var currentIdentity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent()?.Name : null;
            logger.LogInformation("IPC COMMAND listener starting (identity: {Identity}) on pipe {PipeName}", currentIdentity ?? "<unknown>", "AgentAppBackgroundCommandPipe");
            LogCurrentIdentity("Command pipe listener start");
            // On Unix a pipe is one socket that closes with its last server instance, resetting a
            // client that connected meanwhile; an idle second instance keeps it open between passes.
            using var keepOpen = OperatingSystem.IsWindows() ? null : CreatePipeServerStream("AgentAppBackgroundCommandPipe");

            // Each pass serves exactly one client. Errors other than cancellation are logged, and
            // the loop goes on with a fresh pipe instance.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    using (var server = CreatePipeServerStream("AgentAppBackgroundCommandPipe"))
                    {
                        logger.LogInformation("IPC command pipe created; waiting for client connection on {PipeName}", "AgentAppBackgroundCommandPipe");
                        // Shutdown cancels this wait through stoppingToken. The resulting
                        // OperationCanceledException is swallowed below, and the loop condition
                        // then ends the method.
                        await server.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                        logger.LogInformation("IPC command client connected on {PipeName}", "AgentAppBackgroundCommandPipe");
                        // Every reply below is followed by an explicit FlushAsync, so the line is
                        // sent at once rather than only when the writer is disposed.
                        using (var reader = new StreamReader(server, Encoding.UTF8))
                        using (var writer = new StreamWriter(server, Encoding.UTF8))
                        {
                            // This is null if the client closes without sending a line; TryParse
                            // then fails and no reply is written.
                            var commandLine = await reader.ReadLineAsync().ConfigureAwait(false);
                            LogClientIdentity(server, "AgentAppBackgroundCommandPipe");
                            logger.LogInformation("IPC command received: {CommandLine}", commandLine);

                            logger.LogDebug("IPC command raw line: {CommandLine}", commandLine ?? "<null>");

                            // Matching ignores case. A line that names no command gets no reply,
                            // and the connection is simply closed when the using blocks end.
                            if (Enum.TryParse<BackgroundCommandType>(commandLine, true, out var command))
                            {
                                switch (command)
                                {
                                    case BackgroundCommandType.Authenticate:
                                        logger.LogInformation("Received authenticate via IPC.");
                                        // The credentials arrive as a second line of JSON on the
                                        // same connection; an empty or whitespace-only line gives
                                        // a null request.
                                        var payload = await reader.ReadLineAsync().ConfigureAwait(false);
                                        logger.LogDebug("IPC authenticate payload received ({Length} chars)", payload?.Length ?? 0);
                                        // Malformed JSON makes DeserializeObject throw. That
                                        // exception is caught by the outer handler and logged, and
                                        // the client gets no reply.
                                        var request = string.IsNullOrWhiteSpace(payload) ? null : JsonConvert.DeserializeObject<AuthenticateRequest>(payload);
                                        if (request != null)
                                        {
                                            // Only email and tenant reach the log; the password is
                                            // replaced by a fixed mask.
                                            var safePayload = new { request.Credentials?.email, request.Credentials?.tenant, password = "***" };
                                            logger.LogDebug("IPC authenticate payload redacted: {Payload}", JsonConvert.SerializeObject(safePayload));
                                        }
                                        if (request == null)
                                        {
                                            await writer.WriteLineAsync(JsonConvert.SerializeObject(new AuthenticateResponse(false, null, new ErrorResponse
                                            {
                                                error = "parse_error",
                                                errorMessage = "Invalid authentication payload"
                                            }))).ConfigureAwait(false);
                                            await writer.FlushAsync().ConfigureAwait(false);
                                        }
                                        else
                                        {
                                            // Settings are re-read before each login, so
                                            // authentication uses the current values rather than
                                            // those read when the service started.
                                            settingsManager.ReadServerURI();
                                            settingsManager.ReadSyslogPort();
                                            settingsManager.ReadAgentAppVersionInfo();

                                            var authResponse = settingsManager.AuthenticateWithCredentials(request.Credentials);
                                            // Only status 200 counts as success; any other code,
                                            // including other 2xx codes, is reported as failure
                                            // with the settings manager's error detail.
                                            if (authResponse.StatusCode != HttpStatusCode.OK)
                                            {
                                                await writer.WriteLineAsync(JsonConvert.SerializeObject(new AuthenticateResponse(false, null, settingsManager.GetErrorResponse()))).ConfigureAwait(false);
                                                await writer.FlushAsync().ConfigureAwait(false);
                                                // Leaves the switch, which skips the tenant settings
                                                // and the coordinator start; the connection is
                                                // closed after this reply.
                                                break;
                                            }

                                            // Tenant settings are fetched with the token from the
                                            // login just made. Unlike in the worker, a failure
                                            // here is reported at once without retrying.
                                            var settingsResponse = settingsManager.GetServerTenantSettingsAPI(settingsManager.GetServerAuthorization().access_token);
                                            if (!settingsResponse.IsSuccessStatusCode)
                                            {
                                                await writer.WriteLineAsync(JsonConvert.SerializeObject(new AuthenticateResponse(false, null, new ErrorResponse
                                                {
                                                    error = "settings_error",
                                                    errorMessage = "Failed to retrieve tenant settings."
                                                }))).ConfigureAwait(false);
                                                await writer.FlushAsync().ConfigureAwait(false);
                                                break;
                                            }

                                            backgroundService.ConfigureTenantSettings(settingsManager.GetTenantSettings());
                                            // If the coordinator is already running, this start is
                                            // a no-op, and the client still receives success with
                                            // the current auth info.
                                            await coordinator.StartAsync(stoppingToken).ConfigureAwait(false);

                                            var info = settingsManager.GetAuthInfo();
                                            await writer.WriteLineAsync(JsonConvert.SerializeObject(new AuthenticateResponse(true, info, null))).ConfigureAwait(false);
                                            await writer.FlushAsync().ConfigureAwait(false);
                                        }
                                        break;
                                    case BackgroundCommandType.Logout:
                                        logger.LogInformation("Received logout via IPC.");
                                        // Stopping a coordinator that is not running returns
                                        // immediately, so a logout while already logged out still
                                        // reaches the success reply.
                                        await coordinator.StopAsync().ConfigureAwait(false);
                                        syslogBuffer.Clear();
                                        settingsManager.ResetState();
                                        await writer.WriteLineAsync(JsonConvert.SerializeObject(new StatusResponse(true, null))).ConfigureAwait(false);
                                        await writer.FlushAsync().ConfigureAwait(false);
                                        break;
                                    case BackgroundCommandType.GetTenantSettings:
                                        logger.LogInformation("Received tenant settings request via IPC.");
                                        // No server call is made; the reply carries the tenant
                                        // settings as the settings manager currently holds them,
                                        // with a null error.
                                        var tenantSettings = settingsManager.GetTenantSettings();
                                        var tenantResponse = JsonConvert.SerializeObject(new TenantSettingsResponse(tenantSettings, null));
                                        await writer.WriteLineAsync(tenantResponse).ConfigureAwait(false);
                                        await writer.FlushAsync().ConfigureAwait(false);
                                        break;
                                    case BackgroundCommandType.GetConfiguration:
                                        logger.LogInformation("Received configuration request via IPC.");
                                        // Configuration is re-read on every request, so the UI
                                        // sees current values together with the logging level.
                                        settingsManager.ReadServerURI();
                                        settingsManager.ReadSyslogPort();
                                        settingsManager.ReadAgentAppVersionInfo();
                                        var configurationResponse = new ConfigurationResponse(
                                            settingsManager.GetServerURI(),
                                            settingsManager.GetSyslogPort(),
                                            settingsManager.GetAgentAppVersionInfo(),
                                            settingsManager.GetLoggingLevel());
                                        await writer.WriteLineAsync(JsonConvert.SerializeObject(configurationResponse)).ConfigureAwait(false);
                                        await writer.FlushAsync().ConfigureAwait(false); 
                                        break;
                                    case BackgroundCommandType.GetStatus:
                                        logger.LogInformation("Received status request via IPC.");
                                        // Status combines the authenticated flag, auth info,
                                        // tenant settings, the latest heartbeat snapshot and the
                                        // agent version from the server heartbeat info, with no
                                        // error.
                                        var info2 = settingsManager.GetAuthInfo();
                                        var tenantSettings2 = settingsManager.GetTenantSettings();
                                        var heartbeat = settingsManager.GetHeartbeatSnapshot();
                                        var heartbeatResponse = new ServiceStatusResponse(
                                            settingsManager.IsAuthenticated(),
                                            info2,
                                            tenantSettings2,
                                            heartbeat,
                                            settingsManager.GetServerHeartbeatInfoAgentVersion(),
                                            null
                                            );
                                        await writer.WriteLineAsync(JsonConvert.SerializeObject(heartbeatResponse)).ConfigureAwait(false);
                                        await writer.FlushAsync().ConfigureAwait(false);
                                        break;
                                    case BackgroundCommandType.GetBufferedSyslog:
                                        logger.LogInformation("Received buffered syslog request via IPC.");
                                        // Replies with the buffer's current snapshot; unlike
                                        // logout, this request leaves the buffer as it is.
                                        var buffered = syslogBuffer.Snapshot();
                                        await writer.WriteLineAsync(JsonConvert.SerializeObject(new SyslogBufferResponse(buffered, null))).ConfigureAwait(false);
                                        await writer.FlushAsync().ConfigureAwait(false);
                                        break;
                                    case BackgroundCommandType.SubscribeEvents:
                                        // handled in event pipe
                                        await writer.WriteLineAsync(JsonConvert.SerializeObject(new StatusResponse(false, new ErrorResponse
                                        {
                                            error = "wrong_pipe",
                                            errorMessage = "SubscribeEvents must connect to the event pipe."
                                        }))).ConfigureAwait(false);
                                        await writer.FlushAsync().ConfigureAwait(false);
                                        break;
                                    case BackgroundCommandType.UnSubscribeEvents:
                                        // handled in event pipe
                                        await writer.WriteLineAsync(JsonConvert.SerializeObject(new StatusResponse(false, new ErrorResponse
                                        {
                                            error = "wrong_pipe",
                                            errorMessage = "UnSubscribeEvents must connect to the event pipe."
                                        }))).ConfigureAwait(false);
                                        await writer.FlushAsync().ConfigureAwait(false);
                                        break;
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure, such as malformed JSON or a broken pipe, is logged, and
                    // the current client gets no reply; the loop then serves the next client on a
                    // new pipe.
                    logger.LogError(ex, "IPC listener encountered an error.");
                }
            }
        }

        /// <summary>
        /// Creates one server instance of the named pipe, in byte mode with asynchronous I/O. The
        /// setup depends on the platform.
        /// </summary>
        private NamedPipeServerStream CreatePipeServerStream(string pipeName)
        {
            // Outside Windows the instance limit is 2, so the idle keep-open instance and the
            // per-connection instance can exist together; no access list is applied here.
            if (!OperatingSystem.IsWindows())
            {
                logger.LogInformation("Creating command pipe (non-Windows) {PipeName}", pipeName);
                return new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    2,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
            }

            logger.LogInformation("Creating command pipe (Windows) {PipeName}", pipeName);
            var pipeSecurity = CreatePipeSecurity();
            LogPipeSecurity(pipeName, pipeSecurity);
            try
            {
                // On Windows at most one instance may exist. The listener loop respects this
                // because it disposes each instance before it creates the next.
                var stream = NamedPipeServerStreamAcl.Create(
                    pipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0,
                    0,
                    pipeSecurity,
                    HandleInheritability.None,
                    0);
                return stream;
            }
            catch (Exception ex)
            {
                // If creating the pipe with the access list throws, the method falls through to a
                // plain pipe with default security instead of failing the listener.
                logger.LogWarning(ex, "Failed to create pipe with ACL; falling back to default pipe security for {PipeName}", pipeName);
            }

            return new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Builds the access list. Authenticated users may read and write data, create new
        /// instances, read and write attributes and read permissions. Built-in Users get ReadWrite.
        /// LocalSystem and Administrators get full control. If adding a rule throws, the rules
        /// added so far are kept and that partial list is still returned.
        /// </summary>
        private PipeSecurity CreatePipeSecurity()
        {
            var pipeSecurity = new PipeSecurity();
            try
            {
                var authUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(
                    authUsers,
                    PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
                    System.Security.AccessControl.AccessControlType.Allow));

                var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(users, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                var systemAccount = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(systemAccount, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

                var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error creating pipe security; falling back to default pipe ACL.");
            }

            return pipeSecurity;
        }

        /// <summary>
        /// On Windows, logs the service account's name, SID and whether it is in the Administrator
        /// role. A failure only produces a warning, so the listener still starts.
        /// </summary>
        private void LogCurrentIdentity(string context)
        {
            if (!OperatingSystem.IsWindows())
            {
                logger.LogInformation("{Context}: non-Windows identity", context);
                return;
            }
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                var name = identity?.Name ?? "<unknown>";
                var sid = identity?.User?.Value ?? "<unknown>";
                var isAdmin = identity != null && new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                logger.LogInformation("{Context}: identity {Identity} sid {Sid} admin {IsAdmin}", context, name, sid, isAdmin);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read service identity for {Context}", context);
            }
        }

        /// <summary>
        /// Logs the connected client's account name on Windows and does nothing elsewhere; a
        /// failure here only produces a warning and does not interrupt the command.
        /// </summary>
        private void LogClientIdentity(NamedPipeServerStream server, string pipeName)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            try
            {
                var clientName = server.GetImpersonationUserName();
                logger.LogInformation("IPC client identity on {PipeName}: {ClientIdentity}", pipeName, clientName);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read client identity for {PipeName}", pipeName);
            }
        }

        /// <summary>
        /// Any exception while reading the access list's SDDL form or its rules is caught and
        /// logged as a warning, so pipe creation continues.
        /// </summary>
        private void LogPipeSecurity(string pipeName, PipeSecurity pipeSecurity)
        {
            try
            {
                var sddl = pipeSecurity.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All);
                var rules = pipeSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier));
                foreach (PipeAccessRule rule in rules)
                {
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to render pipe ACL for {PipeName}", pipeName);
            }
        }
    }
}
