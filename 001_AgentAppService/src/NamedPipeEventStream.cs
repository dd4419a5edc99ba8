/*
 * Streams service events to one local client at a time over a named pipe, as newline-delimited
 * JSON. ExecuteAsync loops: it creates a pipe server, waits for a client and reads a first line
 * that must be SubscribeEvents. It then attaches handlers to the background service's five events,
 * replays the buffered syslog entries and holds the connection until the client disconnects, sends
 * UnSubscribeEvents, a write fails or the host stops. The handlers and the replay all write
 * through one per-connection writer, guarded by a semaphore and a connectionAlive flag that either
 * the writer or the reader loop may clear. CreatePipeServerStream applies an access-control
 * descriptor on Windows and makes a plain two-instance pipe elsewhere.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using AgentApp.Core;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;


namespace AgentApp.Service
{
    /// <summary>
    /// Hosted service whose ExecuteAsync runs until the host signals stoppingToken, serving one
    /// connection per pass of its loop.
    /// </summary>
    public class NamedPipeEventStream : BackgroundService
    {
        private readonly ILogger<NamedPipeEventStream> logger;
        /// <summary>
        /// Holds recent syslog events; each new subscriber gets a snapshot of it before live events
        /// follow.
        /// </summary>
        private readonly SyslogBuffer syslogBuffer;
        /// <summary>
        /// Source of the five events forwarded to the client; handlers are attached per connection
        /// and removed when it ends.
        /// </summary>
        private readonly IAgentBackgroundService backgroundService;

        public NamedPipeEventStream(
            ILogger<NamedPipeEventStream> logger,
            SyslogBuffer syslogBuffer,
            IAgentBackgroundService backgroundService
        )
        {
            this.logger = logger;
            this.syslogBuffer = syslogBuffer;
            this.backgroundService = backgroundService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {

            // Used only for the startup log line; on other platforms the log shows "<unknown>".
            var serviceIdentity = OperatingSystem.IsWindows()
                ? WindowsIdentity.GetCurrent()?.Name
                : null;
            logger.LogInformation(
                "Named pipe event stream starting (identity: {Identity}) on pipe {PipeName}",
                serviceIdentity ?? "<unknown>",
                "AgentAppBackgroundEventPipe"
            );
            LogCurrentIdentity("Event pipe listener start");
            // On Unix a pipe is one socket that closes with its last server instance, resetting a
            // client that connected meanwhile; an idle second instance keeps it open between passes.
            using var keepOpen = OperatingSystem.IsWindows() ? null : CreatePipeServerStream("AgentAppBackgroundEventPipe");

            // Every pass, including one that ends in an exception caught below, returns here and
            // creates a fresh server, so the next client is served after the previous connection
            // is fully disposed.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Disposed at the end of each pass together with the reader and writer
                    // declared below, in reverse order of declaration.
                    using var server = CreatePipeServerStream("AgentAppBackgroundEventPipe");

                    logger.LogInformation("IPC EVENT pipe created; waiting for client connection on {PipeName}", "AgentAppBackgroundEventPipe");

                    // On shutdown this throws OperationCanceledException, caught by the outer
                    // handler; the loop condition then ends the loop.
                    await server.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                    logger.LogInformation("IPC EVENT client connected on {PipeName}", "AgentAppBackgroundEventPipe");

                    // Cleared by a failed write or by the read loop; once false, every later
                    // WriteEventAsync call returns without writing and the read loop exits within
                    // one 500 ms tick.
                    var connectionAlive = true;
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // Event handlers may run concurrently, so this one-slot semaphore keeps one
                    // WriteLineAsync and FlushAsync pair from interleaving with another on the
                    // shared writer.
                    var writeLock = new SemaphoreSlim(1, 1);
                    using var writer = new StreamWriter(server, Encoding.UTF8);

                    // Writes one payload as one line. It checks the connection before waiting on
                    // the lock to skip a dead pipe cheaply, and again after acquiring it, because
                    // another writer may have marked the connection dead while this one waited.
                    async Task WriteEventAsync(string payload)
                    {
                        if (!connectionAlive || !server.IsConnected)
                        {
                            logger.LogDebug($"ConnectionAlive {connectionAlive} Server.IsConnected {server.IsConnected}: Not writing the event to the Event Pipe");
                            return;
                        }

                        // Taken outside the try, so a cancellation here throws without a matching
                        // Release; the caller's catch logs it.
                        await writeLock.WaitAsync(stoppingToken).ConfigureAwait(false);
                        try
                        {
                            if (!connectionAlive || !server.IsConnected)
                            {
                                logger.LogDebug($"ConnectionAlive {connectionAlive} Server.IsConnected {server.IsConnected}: Not writing the event to the Event Pipe");
                                return;
                            }

                            await writer.WriteLineAsync(payload).ConfigureAwait(false);
                            // Flushing a disconnected pipe would throw; skipping the flush leaves
                            // the line in the writer's buffer, discarded when the connection is
                            // torn down.
                            if (server.IsConnected)
                            {
                                await writer.FlushAsync().ConfigureAwait(false);
                            }
                        }
                        catch (IOException)
                        {
                            connectionAlive = false;
                        }
                        catch (ObjectDisposedException)
                        {
                            connectionAlive = false;
                        }
                        finally
                        {
                            writeLock.Release();
                        }
                    }

                    // Event handlers are async void, so an exception could not reach the code
                    // raising the event; each handler therefore catches and logs everything
                    // itself.
                    async void OnSyslogEvent(object? sender, SyslogEventInfo e)
                    {
                        try
                        {
                            logger.LogDebug("NamedPipeEventStream: Handling Syslog event");
                            // Each event is wrapped in an envelope whose EventType string
                            // ("syslog", "ping", "internet", "statusMessage", "tenantSettings")
                            // tells the client which payload property is set.
                            var envelope = new IpcEventEnvelope(
                                EventType: "syslog",
                                Syslog: e);
                            await WriteEventAsync(JsonConvert.SerializeObject(envelope)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Failed to send syslog event over IPC.");
                        }
                    }

                    async void OnPingLatencyUpdated(object? sender, PingLatencyUpdate e)
                    {
                        try
                        {
                            var envelope = new IpcEventEnvelope(
                                EventType: "ping",
                                Ping: e);
                            await WriteEventAsync(JsonConvert.SerializeObject(envelope)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Failed to send ping event over IPC.");
                        }
                    }

                    async void OnInternetStatusChanged(object? sender, InternetStatus e)
                    {
                        try
                        {
                            logger.LogDebug("NamedPipeEventStream: Handling Internet Status event: {Status}", e.Message);
                            var envelope = new IpcEventEnvelope(
                                EventType: "internet",
                                Internet: e);
                            await WriteEventAsync(JsonConvert.SerializeObject(envelope)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Failed to send internet status event over IPC.");
                        }
                    }

                    async void OnStatusMessagePublished(object? sender, StatusMessage e)
                    {
                        try
                        {
                            logger.LogDebug("NamedPipeEventStream: Handling Status Message event: {Message}", e.Message);
                            var envelope = new IpcEventEnvelope(
                                EventType: "statusMessage",
                                StatusMessage: e);
                            await WriteEventAsync(JsonConvert.SerializeObject(envelope)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Failed to send status message event over IPC.");
                        }
                    }

                    async void OnTenantSettingsUpdated(object? sender, TenantSettings e)
                    {
                        try
                        {
                            logger.LogDebug("NamedPipeEventStream: Handling Tenant Settings Update");
                            var envelope = new IpcEventEnvelope(
                                EventType: "tenantSettings",
                                TenantSettings: e);
                            await WriteEventAsync(JsonConvert.SerializeObject(envelope)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Failed to send tenant settings update over IPC.");
                        }
                    }


                    // The first line decides whether this client subscribes. If the client closes
                    // before sending one, the result is null and TryParse fails below.
                    var firstLine = await reader.ReadLineAsync(stoppingToken).ConfigureAwait(false);
                    // Called after the first line has been read; any failure is only logged as a
                    // warning and does not affect the connection.
                    LogClientIdentity(server, "AgentAppBackgroundEventPipe");

                    logger.LogInformation("IPC event stream first line: {CommandLine}", firstLine);

                    logger.LogInformation("Connection state before replay: IsConnected={IsConnected}, CanWrite={CanWrite}", server.IsConnected, server.CanWrite);

                    // Parsing ignores case, so "subscribeevents" is accepted. Enum.TryParse also
                    // accepts numeric strings, so only the comparison with SubscribeEvents decides
                    // whether the client subscribes.
                    if (!Enum.TryParse<BackgroundCommandType>(firstLine, true, out var command) ||
                        command != BackgroundCommandType.SubscribeEvents)
                    {
                        // The rejection uses the same one-line JSON format and write path. No
                        // handlers have been attached yet, so continue only ends this pass, and
                        // the using declarations dispose the connection.
                        await WriteEventAsync(JsonConvert.SerializeObject(new StatusResponse(
                            false,
                            new ErrorResponse
                            {
                                error = "invalid_command",
                                errorMessage = "Expected SubscribeEvents"
                            }))).ConfigureAwait(false);
                        continue;
                    }

                    // Handlers attach only for a subscribed client, before the buffer is copied, so
                    // an event raised during the replay below is written live, possibly amid the
                    // backlog, and not lost. They capture this connection's server and writer, so
                    // they must be detached in the finally block below.
                    backgroundService.SyslogEventReceived += OnSyslogEvent;
                    backgroundService.PingLatencyUpdated += OnPingLatencyUpdated;
                    backgroundService.InternetStatusChanged += OnInternetStatusChanged;
                    backgroundService.StatusMessagePublished += OnStatusMessagePublished;
                    backgroundService.TenantSettingsUpdated += OnTenantSettingsUpdated;

                    // Taken after the handlers are attached, so no event falls into a gap between
                    // the snapshot and live delivery. An event raised in that window may reach the
                    // client both live and from the snapshot.
                    var buffered = syslogBuffer.Snapshot();

                    logger.LogInformation("Replaying {Count} buffered syslog events to UI", buffered.Count);

                    // Each buffered entry is sent in the same envelope shape as a live syslog
                    // event. If the client drops mid-replay, the remaining calls return early
                    // without writing.
                    foreach (var evt in buffered)
                    {
                        logger.LogDebug("WriteEventAsync: looping through the SyslogBuffer - ConnectionAlive: {ConnectionAlive}, IsConnected: {IsConnected}", connectionAlive, server.IsConnected);
                        await WriteEventAsync(JsonConvert.SerializeObject(new IpcEventEnvelope(
                            EventType: "syslog",
                            Syslog: evt))).ConfigureAwait(false);
                    }

                    // A single pending read is kept across loop passes and replaced only after it
                    // completes, because a StreamReader does not allow a second read while one is
                    // outstanding. A timeout therefore must not start a new read.
                    var readTask = reader.ReadLineAsync();
                    try
                    {
                        while (connectionAlive && server.IsConnected && !stoppingToken.IsCancellationRequested)
                        {
                            // The 500 ms delay wakes the loop to re-check connectionAlive,
                            // IsConnected and the stopping token even when the client sends
                            // nothing. On shutdown the delay completes cancelled, WhenAny returns
                            // it without throwing, and the loop condition ends the loop.
                            var completed = await Task.WhenAny(readTask, Task.Delay(500, stoppingToken)).ConfigureAwait(false);
                            if (completed == readTask)
                            {
                                // Awaiting the completed read surfaces any fault it hit; IO and
                                // disposal errors mean the client is gone.
                                string? line = null;
                                try
                                {
                                    line = await readTask.ConfigureAwait(false);
                                }
                                catch (IOException)
                                {
                                    connectionAlive = false;
                                }
                                catch (ObjectDisposedException)
                                {
                                    connectionAlive = false;
                                }
                                if (!connectionAlive)
                                {
                                    break;
                                }
                                // A null line means the client closed its end of the pipe.
                                if (line == null)
                                {
                                    connectionAlive = false;
                                    break;
                                }

                                // Matched case-insensitively like the first line; any other text,
                                // including a repeated SubscribeEvents, is logged and ignored.
                                if (Enum.TryParse<BackgroundCommandType>(line, true, out var innerCommand) &&
                                    innerCommand == BackgroundCommandType.UnSubscribeEvents)
                                {
                                    logger.LogInformation("IPC event stream received UnSubscribeEvents; closing connection.");
                                    connectionAlive = false;
                                    break;
                                }

                                logger.LogDebug("IPC event stream ignored command: {CommandLine}", line);
                                // Only after a line has been consumed is the next read started,
                                // keeping exactly one read outstanding.
                                readTask = reader.ReadLineAsync();
                            }
                        }

                        logger.LogInformation("Event pipe connection loop exited, IsConnected={IsConnected}", server.IsConnected);
                    }
                    catch (OperationCanceledException)
                    {
                        logger.LogInformation("Event pipe connection cancelled");
                    }
                    finally
                    {
                        logger.LogInformation("Unsubscribing event handlers");
                        // Runs on every exit from the read loop, normal or cancelled, so the
                        // background service stops calling handlers that hold this connection's
                        // server, writer and lock.
                        backgroundService.SyslogEventReceived -= OnSyslogEvent;
                        backgroundService.PingLatencyUpdated -= OnPingLatencyUpdated;
                        backgroundService.InternetStatusChanged -= OnInternetStatusChanged;
                        backgroundService.StatusMessagePublished -= OnStatusMessagePublished;
                        backgroundService.TenantSettingsUpdated -= OnTenantSettingsUpdated;
                        logger.LogInformation("Event handlers unsubscribed");

                        try
                        {
                            // Disposing flushes buffered text, which throws IOException if the
                            // client already disconnected. Disposing here inside a try keeps that
                            // from escaping, and the later implicit disposal by the using
                            // declaration does no further work.
                            writer.Dispose();
                        }
                        catch (IOException)
                        {
                            logger.LogInformation("Event pipe writer disposed after client disconnect");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    logger.LogInformation("Event pipe outer loop cancelled");
                }
                catch (IOException ex) when (ex.Message.Contains("Pipe is broken", StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogInformation("IPC event pipe closed by client.");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "IPC event stream encountered an unexpected error.");
                }

                logger.LogInformation("Event pipe loop iteration complete, restarting...");
            }

            logger.LogInformation("Event pipe ExecuteAsync exiting");
        }

        /// <summary>
        /// Builds one server instance; ExecuteAsync calls it for the keep-open instance on
        /// non-Windows hosts and once per connection pass.
        /// </summary>
        private NamedPipeServerStream CreatePipeServerStream(string pipeName)
        {
            if (!OperatingSystem.IsWindows())
            {
                logger.LogInformation("Creating event pipe (non-Windows) {PipeName}", pipeName);
                // One instance serves and the other only keeps the pipe open, so only one client
                // is connected at a time. A second client waits until the current pass ends and a
                // new pipe is created.
                return new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 2,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
            }

            // Windows path: the pipe gets the descriptor from CreatePipeSecurity, logged first so
            // a creation failure can be related to the rules used.
            PipeSecurity security = CreatePipeSecurity();
            LogPipeSecurity(pipeName, security);

            try
            {
                // maxNumberOfServerInstances is 1 on Windows. Creating the next instance works
                // only because the previous pass's server has already been disposed.
                var aclServer = NamedPipeServerStreamAcl.Create(
                    pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    pipeSecurity: security,
                    inheritability: HandleInheritability.None,
                    additionalAccessRights: default);
                return aclServer;
            }
            catch (Exception ex)
            {
                // If creating with the descriptor throws, the pipe is still created, with the
                // platform's default security, so the event stream keeps working; only this
                // warning records the difference.
                logger.LogWarning(
                    ex,
                    "Failed to create pipe with ACL; falling back to default pipe security for {PipeName}",
                    pipeName);
            }

            return new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Builds the access list used on Windows. Authenticated users get read and write access to
        /// data and attributes plus permission to read the descriptor, but not FullControl. Local
        /// System and the built-in Administrators group get FullControl.
        /// </summary>
        private PipeSecurity CreatePipeSecurity()
        {
            var security = new PipeSecurity();

            // Passing null as the domain SID is valid for well-known SIDs that do not belong to a
            // domain, as all three here do.
            var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            security.AddAccessRule(new PipeAccessRule(
                authenticatedUsers,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadPermissions,
                System.Security.AccessControl.AccessControlType.Allow));

            var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            security.AddAccessRule(new PipeAccessRule(
                localSystem,
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            security.AddAccessRule(new PipeAccessRule(
                administrators,
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            return security;
        }

        /// <summary>
        /// Logs the service account name, SID and whether it is in the Administrators role. Missing
        /// values are shown as "&lt;unknown&gt;", and any exception is logged as a warning so
        /// startup continues.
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
                // Role membership is only evaluated when an identity was obtained; otherwise it is
                // logged as false.
                var isAdmin = identity != null && new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                logger.LogInformation("{Context}: identity {Identity} sid {Sid} admin {IsAdmin}", context, name, sid, isAdmin);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read service identity for {Context}", context);
            }
        }

        /// <summary>
        /// Logs the connected client's account name on Windows only; elsewhere nothing is logged.
        /// </summary>
        private void LogClientIdentity(NamedPipeServerStream server, string pipeName)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            try
            {
                var clientIdentity = server.GetImpersonationUserName();
                logger.LogInformation("IPC client identity on {PipeName}: {ClientIdentity}", pipeName, clientIdentity);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read client identity for {PipeName}", pipeName);
            }
        }

        /// <summary>
        /// Rendering the descriptor and reading its rules can throw. The catch keeps such a failure
        /// from stopping CreatePipeServerStream, which calls this just before creating the pipe.
        /// </summary>
        private void LogPipeSecurity(string pipeName, PipeSecurity pipeSecurity)
        {
            try
            {
                var sddl = pipeSecurity.GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.All);
                // Requests both explicit and inherited rules, with identities given as
                // SecurityIdentifier rather than account names.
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
