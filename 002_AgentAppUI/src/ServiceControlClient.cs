/*
 * Gives the UI static access to a background service over two local named pipes: a command pipe
 * used for one request and one reply per call, and an event pipe held open to receive pushed
 * events. Each public command method logs, then goes through TrySendCommandWithPayload or
 * TrySendCommandForResponse. These open a fresh pipe, write the command name and an optional JSON
 * payload as lines, read one JSON line back, and turn any failure into an error object or null.
 * ListenForEventsAsync connects the event pipe and registers it in the eventClient/eventWriter
 * statics under EventPipeLock, which UnsubscribeEvents later uses to send the unsubscribe line and
 * close the pipe. Connection failures raise at most one error dialog per process.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using AgentApp.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AgentApp.UI
{
    public static class ServiceControlClient
    {
        /// <summary>
        /// The factory is read once, on the first logging call, which is the static constructor,
        /// and the result is cached for the process. If Program.LoggerFactory is still null at that
        /// point, every later log goes to NullLogger.
        /// </summary>
        private static readonly Lazy<ILogger> _logger = new(
            () => Program.LoggerFactory?.CreateLogger("ServiceControlClient") ?? NullLogger.Instance);
        private static ILogger logger => _logger.Value;

        /// <summary>
        /// Bounds each Connect or ConnectAsync attempt. Command calls fail after one such wait,
        /// while the event listener keeps retrying.
        /// </summary>
        private const int PipeConnectTimeoutMs = 10000;
        /// <summary>
        /// Zero until the first dialog; ShowServiceConnectionHelpOnce flips it to 1 and never
        /// resets it.
        /// </summary>
        private static int serviceHelpMessageShown;

        private static void ShowServiceConnectionHelpOnce(string reason, Exception ex)
        {
            // Exchange writes 1 and returns the previous value, so only the first caller across
            // all threads sees 0 and goes on. Every later failure only logs.
            if (Interlocked.Exchange(ref serviceHelpMessageShown, 1) != 0)
            {
                return;
            }

            string message =
                "Cannot connect to AgentApp.Service.\r\n\r\n" +
                $"Reason: {reason}\r\n" +
                $"Error: {FormatExceptionChain(ex)}";
            // MessageBox.Show blocks the calling thread until the user dismisses it, which may be
            // the event listener's pool thread or a thread making a command call. Any failure to
            // show the box is swallowed so the IPC error path still returns normally.
            try
            {
                MessageBox.Show(
                    message,
                    "Connection Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
                // ignore UI errors
            }
        }

        /// <summary>
        /// Runs before any other member of the class is used, so it claims the one-time identity
        /// log with the "UI startup" context. The LogClientIdentityOnce calls in the command
        /// methods then return at once.
        /// </summary>
        static ServiceControlClient()
        {
            LogClientIdentityOnce("UI startup");
        }

        /// <summary>
        /// Wraps the credentials in an AuthenticateRequest and sends them as the JSON payload line
        /// after the command name.
        /// </summary>
        public static AuthenticateResponse Authenticate(LoginRequest credentials)
        {
            LogClientIdentityOnce("IPC Authenticate");
            logger.LogInformation($"IPC Authenticate: connecting to {IPCConfiguration.BackgroundCommandPipeName} (timeout {PipeConnectTimeoutMs}ms)");
            var request = new AuthenticateRequest(credentials);
            var response = TrySendCommandForResponse<AuthenticateResponse>(
                BackgroundCommandType.Authenticate,
                request);
            // A null result means the pipe call failed or the reply line was empty. The caller
            // then still gets a non-null failure response carrying the "ipc_error" code instead of
            // null.
            return response ?? new AuthenticateResponse(
                false,
                User: null,
                Error: new ErrorResponse { error = "ipc_error", errorMessage = "Authentication IPC failed" });
        }

        /// <summary>
        /// Sends only the command line with no payload and returns the service's StatusResponse.
        /// Failures come back as a StatusResponse with success false rather than as an exception.
        /// </summary>
        public static StatusResponse SendLogout()
        {
            LogClientIdentityOnce("IPC Logout");
            logger.LogInformation($"IPC Logout: connecting to {IPCConfiguration.BackgroundCommandPipeName} (timeout {PipeConnectTimeoutMs}ms)");
            return TrySendCommandWithPayload(BackgroundCommandType.Logout, payload: null);
        }

        /// <summary>
        /// Returns null when the service cannot be reached, the reply is empty, or parsing fails,
        /// so callers must check for null.
        /// </summary>
        public static ConfigurationResponse FetchConfiguration()
        {
            LogClientIdentityOnce("IPC GetConfiguration");
            logger.LogDebug($"IPC GetConfiguration: connecting to {IPCConfiguration.BackgroundCommandPipeName} (timeout {PipeConnectTimeoutMs}ms)");
            return TrySendCommandForResponse<ConfigurationResponse>(
                BackgroundCommandType.GetConfiguration,
                payload: null);
        }

        /// <summary>
        /// Same contract as FetchConfiguration: null on any IPC failure.
        /// </summary>
        public static ServiceStatusResponse FetchStatus()
        {
            LogClientIdentityOnce("IPC GetStatus");
            logger.LogDebug($"IPC GetStatus: connecting to {IPCConfiguration.BackgroundCommandPipeName} (timeout {PipeConnectTimeoutMs}ms)");
            return TrySendCommandForResponse<ServiceStatusResponse>(
                BackgroundCommandType.GetStatus,
                payload: null);
        }

        public static TenantSettings? FetchTenantSettings()
        {
            // TrySendCommandForResponse already catches its own exceptions. This outer catch
            // covers anything else in the method, so the result is always either the settings or
            // null.
            try
            {
                LogClientIdentityOnce("IPC GetTenantSettings");

                logger.LogDebug($"IPC GetTenantSettings: connecting to {IPCConfiguration.BackgroundCommandPipeName} (timeout {PipeConnectTimeoutMs}ms)");
                var response = TrySendCommandForResponse<TenantSettingsResponse>(
                    BackgroundCommandType.GetTenantSettings,
                    payload: null);

                return response?.Settings;
            }
            catch
            {
                // Service may not support it yet
            }
            return null;
        }

        public static List<SyslogEventInfo> FetchBufferedSyslog()
        {
            LogClientIdentityOnce("IPC GetBufferedSyslog");
            logger.LogDebug($"IPC GetBufferedSyslog: connecting to {IPCConfiguration.BackgroundCommandPipeName} (timeout {PipeConnectTimeoutMs}ms)");
            var response = TrySendCommandForResponse<SyslogBufferResponse>(
                BackgroundCommandType.GetBufferedSyslog,
                payload: null);
            // Both a failed call and a reply without an Events list yield an empty list, so
            // callers can iterate without a null check.
            return response?.Events ?? new List<SyslogEventInfo>();
        }

        /// <summary>
        /// Safe to call when no listener is connected, or more than once: it returns early when the
        /// statics are empty and clears them on every other path.
        /// </summary>
        public static void UnsubscribeEvents()
        {
            lock (EventPipeLock)
            {
                if (eventClient == null || eventWriter == null)
                {
                    return;
                }

                try
                {
                    // The unsubscribe line is written only while the pipe is still connected,
                    // since writing to a broken pipe would throw.
                    if (eventClient.IsConnected)
                    {
                        logger.LogInformation("IPC UnSubscribeEvents: sending unsubscribe request.");
                        eventWriter.WriteLine(BackgroundCommandType.UnSubscribeEvents.ToString());
                        eventWriter.Flush();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug($"IPC UnSubscribeEvents: failed to send unsubscribe: {FormatExceptionChain(ex)}", ex);
                }
                finally
                {
                    // Disposing the shared client is what ends a running ListenForEventsAsync read
                    // loop. When that listener's finally block runs, it finds eventClient already
                    // null and leaves the statics alone.
                    try
                    {
                        eventClient.Dispose();
                    }
                    catch (Exception)
                    {
                        // ignore dispose errors
                    }
                    eventClient = null;
                    eventWriter = null;
                }
            }
        }

        /// <summary>
        /// Each callback may be null; a received event whose callback is null is dropped. Callbacks
        /// run on a thread-pool thread, not on the UI thread.
        /// </summary>
        public static Task ListenForEventsAsync(
            Action<SyslogEventInfo> onSyslog,
            Action<PingLatencyUpdate> onPing,
            Action<InternetStatus> onInternetStatusGoogle,
            Action<StatusMessage> onStatusMessage,
            Action<TenantSettings> onTenantSettings,
            CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                LogClientIdentityOnce("IPC SubscribeEvents");
                logger.LogInformation($"IPC SubscribeEvents: connecting to {IPCConfiguration.BackgroundEventPipeName} (timeout {PipeConnectTimeoutMs}ms)");

                NamedPipeClientStream? client = null;
                StreamWriter? writer = null;
                StreamReader? reader = null;

                try
                {
                    // PipeOptions.Asynchronous is needed for ConnectAsync and ReadLineAsync to be
                    // truly awaitable and cancellable by disposal.
                    client = new NamedPipeClientStream(".", IPCConfiguration.BackgroundEventPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    
                    // CRITICAL: Register cancellation to unblock ReadLineAsync and ConnectAsync
                    using var ctReg = cancellationToken.Register(() => 
                    { 
                        try 
                        { 
                            // Disposing the client will cause ReadLineAsync/ConnectAsync to throw and exit cleanly
                            client.Dispose(); 
                        }
                        catch (Exception) { /* Ignore */ } 
                    });

                    // Connect attempts repeat until one succeeds or cancellation is requested. For
                    // example, with the service down, each pass waits up to 10000 ms in
                    // ConnectAsync, then 1000 ms in Task.Delay, so it retries about every 11
                    // seconds.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            // Listening is silent
                            await client.ConnectAsync(PipeConnectTimeoutMs, cancellationToken).ConfigureAwait(false);
                            logger.LogDebug("Client.ConnectAsync successful. Connected to the Event Named Pipe");
                            break;
                        }

                        catch (TimeoutException)
                        {
                            // If cancellation fires during this delay it throws
                            // OperationCanceledException, which the outer catch treats as a normal
                            // end.
                            await Task.Delay(1000, cancellationToken);
                            logger.LogDebug("Client.ConnectAsync timedout. Will try to re-connect");
                        }
                    }

                    logger.LogInformation($"IPC SubscribeEvents: connected to {IPCConfiguration.BackgroundEventPipeName}");

                    // The writer and reader here close the pipe when disposed, unlike the command
                    // helpers, which pass leaveOpen.
                    writer = new StreamWriter(client, Encoding.UTF8);
                    reader = new StreamReader(client, Encoding.UTF8);

                    // Register the client so UnsubscribeEvents can access it
                    lock (EventPipeLock)
                    {
                        // A connection left over from an earlier listener is closed before being
                        // replaced, so only one event pipe stays registered. Comparing with client
                        // prevents disposing the pipe that is about to be stored.
                        if (eventClient != null && eventClient != client)
                        {
                            try { eventClient.Dispose(); } catch (Exception) { /* Ignore */ }
                        }
                        eventClient = client;
                        eventWriter = writer;
                    }

                    // The service expects the subscription request as a single line holding the
                    // enum name. Events only start flowing after this flush.
                    await writer.WriteLineAsync(BackgroundCommandType.SubscribeEvents.ToString()).ConfigureAwait(false);
                    await writer.FlushAsync().ConfigureAwait(false);
                    logger.LogInformation("IPC SubscribeEvents: subscription request sent.");
                    logger.LogDebug("IPC SubscribeEvents: payload SubscribeEvents");

                    // Read events
                    // Loop will terminate when client is disposed (by UnsubscribeEvents) or cancel is requested
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // A null line means the service closed its end, which ends the listener
                        // just like cancellation.
                        string? line = await reader.ReadLineAsync().ConfigureAwait(false);
                        if (line == null)
                        {
                            break;
                        }

                        // Each line must be one JSON envelope. Malformed JSON throws, which ends
                        // the whole listener through the general catch without showing the dialog,
                        // since that exception is not I/O, timeout or access related.
                        var envelope = JsonConvert.DeserializeObject<IpcEventEnvelope>(line);
                        if (envelope == null)
                        {
                            continue;
                        }

                        // Dispatch needs both a known EventType string and its matching payload
                        // property. Any other type, or a missing payload, is skipped silently.
                        if (envelope.EventType == "syslog" && envelope.Syslog != null)
                        {
                            onSyslog?.Invoke(envelope.Syslog);
                        }
                        else if (envelope.EventType == "ping" && envelope.Ping != null)
                        {
                            onPing?.Invoke(envelope.Ping);
                        }
                        else if (envelope.EventType == "internet" && envelope.Internet != null)
                        {
                            onInternetStatusGoogle?.Invoke(envelope.Internet);
                        }
                        else if (envelope.EventType == "statusMessage" && envelope.StatusMessage != null)
                        {
                            onStatusMessage?.Invoke(envelope.StatusMessage);
                        }
                        else if (envelope.EventType == "tenantSettings" && envelope.TenantSettings != null)
                        {
                            onTenantSettings?.Invoke(envelope.TenantSettings);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Expected when cancellation is requested (or ReadLineAsync halts the loop)
                }
                catch (Exception ex)
                {
                    // Service not running, disposed mid-flight, or error
                    logger.LogWarning($"IPC SubscribeEvents: listener ended (pipe closed, timeout, or error): {FormatExceptionChain(ex)}", ex);
                    // Only connection-style failures show the help dialog. Other errors, such as
                    // JSON parse errors, are logged only.
                    if (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
                    {
                        logger.LogDebug($"IPC SubscribeEvents: showing connection help {FormatExceptionChain(ex)}");
                        ShowServiceConnectionHelpOnce("Event subscription to service failed.", ex);
                    }
                }
                finally
                {
                    // The statics are cleared only if they still point at this listener's pipe. A
                    // newer listener that has already registered its own pipe is therefore not
                    // cleared.
                    lock (EventPipeLock)
                    {
                        if (eventClient == client)
                        {
                            eventClient = null;
                            eventWriter = null;
                        }
                    }
                    
                    // Dispose all streams to break any pending read operations
                    try { writer?.Dispose(); } catch (Exception) { /* Ignore */ }
                    // Each disposal is isolated so a failure in one still lets the others run. The
                    // client may already have been disposed by the cancellation callback or
                    // UnsubscribeEvents.
                    try { reader?.Dispose(); } catch (Exception) { /* Ignore */ }
                    try { client?.Dispose(); } catch (Exception) { /* Ignore */ }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Runs one synchronous request/reply exchange on a new pipe connection. The result is the
        /// service's StatusResponse, or a failure StatusResponse whose error code says where it
        /// failed.
        /// </summary>
        private static StatusResponse TrySendCommandWithPayload(BackgroundCommandType command, object? payload)
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".",
                    IPCConfiguration.BackgroundCommandPipeName,
                    PipeDirection.InOut);

                logger.LogDebug($"IPC {command}: connecting to {IPCConfiguration.BackgroundCommandPipeName} (timeout {PipeConnectTimeoutMs}ms)");
                // Synchronous and blocking for up to PipeConnectTimeoutMs. A timeout surfaces as
                // TimeoutException in the catch below.
                client.Connect(PipeConnectTimeoutMs);
                logger.LogDebug($"IPC {command}: connected to {IPCConfiguration.BackgroundCommandPipeName}");
                logger.LogDebug($"IPC {command}: Before StreamWriter (IsConnected={client.IsConnected}, CanWrite={client.CanWrite})");
                StreamWriter? writer = null;
                StreamReader? reader = null;
                try
                {
                    // Buffer size 1024 with leaveOpen true, so disposing the writer and reader
                    // does not close the pipe; the using on client closes it.
                    writer = new StreamWriter(client, Encoding.UTF8, 1024, true);
                }
                catch (Exception ex)
                {
                    logger.LogDebug($"IPC {command}: StreamWriter creation failed: {ex}");
                    throw;
                }
                logger.LogDebug($"IPC {command}: After StreamWriter (IsConnected={client.IsConnected}, CanWrite={client.CanWrite})");
                reader = new StreamReader(client, Encoding.UTF8, false, 1024, true);

                logger.LogDebug($"IPC {command}: payload {FormatPayloadForLog(payload)}");
                // Wire format: the command name line, then a JSON payload line only when a payload
                // is given, then one flush so the service receives both together.
                writer.WriteLine(command.ToString());
                if (payload != null)
                {
                    writer.WriteLine(JsonConvert.SerializeObject(payload));
                }
                writer.Flush();

                // Only one reply line is read, so the service's response must be a single line of
                // JSON.
                string? line = reader.ReadLine();

                if (!string.IsNullOrWhiteSpace(line))
                {
                    var statusResp = JsonConvert.DeserializeObject<StatusResponse>(line);
                    // A reply that parses to null, such as the literal JSON null, yields an
                    // "ipc_parse_error" status instead of null.
                    return statusResp ?? new StatusResponse(false, new ErrorResponse { error = "ipc_parse_error", errorMessage = "Failed to parse status response" });
                }
                try { writer?.Dispose(); } catch (ObjectDisposedException) { } catch (IOException) { }
                try { reader?.Dispose(); } catch (ObjectDisposedException) { } catch (IOException) { }
            }
            catch (Exception ex)
            {
                logger.LogError($"IPC {command}: failed to connect/send on {IPCConfiguration.BackgroundCommandPipeName}: {FormatExceptionChain(ex)}", ex);
                // Timeout and pipe or access errors show the one-time dialog, each with its own
                // reason text. Other exceptions only produce the returned "ipc_error" status,
                // carrying the exception message.
                if (ex is TimeoutException)
                {
                    logger.LogDebug($"IPC {command}: showing connection help (timeout) {FormatExceptionChain(ex)}");
                    ShowServiceConnectionHelpOnce("Timeout connecting to service. Is the service running?", ex);
                }
                else if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    logger.LogDebug($"IPC {command}: showing connection help (io/unauthorized) {FormatExceptionChain(ex)}");
                    ShowServiceConnectionHelpOnce("Failed to connect to service named pipe.", ex);
                }

                return new StatusResponse(false, new ErrorResponse { error = "ipc_error", errorMessage = ex.Message });
            }

            // Reached when the reply line is null, empty or whitespace, meaning the service sent
            // no usable answer.
            return new StatusResponse(false, new ErrorResponse { error = "ipc_error", errorMessage = "IPC command failed" });
        }

        /// <summary>
        /// Generic form of the exchange above that deserializes the reply into T. It returns null
        /// for an empty reply, a JSON null, or any exception.
        /// </summary>
        private static T? TrySendCommandForResponse<T>(BackgroundCommandType command, object? payload) where T : class
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".",
                    IPCConfiguration.BackgroundCommandPipeName,
                    PipeDirection.InOut);

                logger.LogDebug($"IPC {command}: connecting to {IPCConfiguration.BackgroundCommandPipeName} (timeout {PipeConnectTimeoutMs}ms)");
                client.Connect(PipeConnectTimeoutMs);
                logger.LogDebug($"IPC {command}: connected to {IPCConfiguration.BackgroundCommandPipeName}");
                logger.LogDebug($"IPC {command}: Before StreamWriter (IsConnected={client.IsConnected}, CanWrite={client.CanWrite})");
                StreamWriter? writer = null;
                StreamReader? reader = null;
                try
                {
                    writer = new StreamWriter(client, Encoding.UTF8, 1024, true);
                }
                catch (Exception ex)
                {
                    logger.LogDebug($"IPC {command}: StreamWriter creation failed: {ex}");
                    throw;
                }
                reader = new StreamReader(client, Encoding.UTF8, false, 1024, true);

                logger.LogDebug($"IPC {command}: payload {FormatPayloadForLog(payload)}");
                writer.WriteLine(command.ToString());
                if (payload != null)
                {
                    writer.WriteLine(JsonConvert.SerializeObject(payload));
                }
                writer.Flush();

                string? line = reader.ReadLine();

                if (!string.IsNullOrWhiteSpace(line))
                {
                    // Malformed JSON throws here and goes to the catch, which, unlike
                    // TrySendCommandWithPayload, shows the dialog for any exception type.
                    var response = JsonConvert.DeserializeObject<T>(line);

                    return response;
                }
                try { writer?.Dispose(); } catch (ObjectDisposedException) { } catch (IOException) { }
            
                try { reader?.Dispose(); } catch (ObjectDisposedException) { } catch (IOException) { }
        }
        catch (Exception ex)
        {
            logger.LogWarning($"IPC {command}: failed to connect/send on {IPCConfiguration.BackgroundCommandPipeName} or parse response: {FormatExceptionChain(ex)}", ex);
            
                if (ex is TimeoutException)
                {
                    logger.LogDebug($"IPC {command}: showing connection help (timeout) {FormatExceptionChain(ex)}");
                    ShowServiceConnectionHelpOnce("Timeout connecting to service. Is the service running?", ex);
                }
                else if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    logger.LogDebug($"IPC {command}: showing connection help (io/unauthorized) {FormatExceptionChain(ex)}");
                    ShowServiceConnectionHelpOnce("Failed to connect to service named pipe.", ex);
                }
                else
                {
                    // Every remaining exception type, parse errors included, also gets the
                    // one-time dialog, with a generic reason.
                    logger.LogDebug($"IPC {command}: showing connection help (unknown) {FormatExceptionChain(ex)}");
                    ShowServiceConnectionHelpOnce($"Unknown error in IPC", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// One-shot flag for LogClientIdentityOnce, used with Interlocked.Exchange like
        /// serviceHelpMessageShown.
        /// </summary>
        private static int identityLogged = 0;

        /// <summary>
        /// Writes a single log line with the process user's name, SID and administrator role. The
        /// context only labels the first call that wins the flag.
        /// </summary>
        private static void LogClientIdentityOnce(string context)
        {
            if (Interlocked.Exchange(ref identityLogged, 1) != 0)
            {
                return;
            }

            try
            {
                // WindowsIdentity is only used on Windows NT platforms; elsewhere only a
                // placeholder line is logged.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    logger.LogInformation($"{context}: non-Windows identity");
                    return;
                }

                var identity = WindowsIdentity.GetCurrent();
                string name = identity?.Name ?? "<unknown>";
                string sid = identity?.User?.Value ?? "<unknown>";
                // Reports whether the current process token carries the built-in Administrators
                // role, which matters when pipe access is denied.
                bool isAdmin = identity != null && new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                logger.LogInformation($"{context}: identity {name} sid {sid} admin {isAdmin}");
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Failed to read UI identity: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Flattens an exception and all its inner exceptions into one line. For example, an
        /// IOException with message "A" wrapping a Win32Exception with message "B" gives
        /// "IOException: A | Win32Exception: B".
        /// </summary>
        private static string FormatExceptionChain(Exception ex)
        {
            var sb = new StringBuilder();
            var current = ex;
            while (current != null)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" | ");
                }
                sb.Append(current.GetType().Name);
                sb.Append(": ");
                sb.Append(current.Message);
                current = current.InnerException;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renders a command payload for debug logging with any password replaced by "***". Other
        /// payload types are serialized as they are.
        /// </summary>
        private static string FormatPayloadForLog(object? payload)
        {
            if (payload == null)
            {
                return "<null>";
            }

            try
            {
                // AuthenticateRequest is checked before LoginRequest because it nests the
                // credentials. An anonymous copy keeps email and tenant and masks the password,
                // and a null Credentials still serializes with null fields.
                if (payload is AuthenticateRequest req)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        Credentials = new
                        {
                            email = req.Credentials?.email,
                            tenant = req.Credentials?.tenant,
                            password = "***"
                        }
                    });
                }

                if (payload is LoginRequest login)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        email = login.email,
                        tenant = login.tenant,
                        password = "***"
                    });
                }

                
                // default, but still dangerous if you add new types with secrets
                return JsonConvert.SerializeObject(payload);
            }
            catch
            {
                // If serialization throws, the type's ToString output is logged instead.
                return payload.ToString() ?? "<unserializable>";
            }
        }

        private static string PrepareLogFilePath()
        {
            var baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SampleVendor",
                "Logs");
            var filePath = Path.Combine(baseDir, "SV-AlertMe.log");
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return filePath;
        }
        
        /// <summary>
        /// The current event pipe and its writer, set by ListenForEventsAsync after connecting and
        /// cleared by UnsubscribeEvents or the listener's finally block. Both fields are only read
        /// or changed while holding EventPipeLock.
        /// </summary>
        private static NamedPipeClientStream? eventClient;
        private static StreamWriter? eventWriter;
        /// <summary>
        /// Serializes access to eventClient and eventWriter between the listener's pool thread and
        /// whichever thread calls UnsubscribeEvents.
        /// </summary>
        private static readonly object EventPipeLock = new object();

    }
}
