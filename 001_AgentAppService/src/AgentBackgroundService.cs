/*
 * Runs the agent's background monitoring on dedicated background threads. One thread receives
 * syslog UDP datagrams from registered firewalls and queues them, and another drains that queue,
 * parses each message by firewall type and reports matching events to the server. Other threads
 * ping each ICMP device, ping an internet address and send the periodic heartbeat. Results reach
 * subscribers through the public events, and parsed syslog also goes into the shared syslog
 * buffer. Tenant settings must be set before StartAsync, which otherwise starts nothing; a newer
 * settings version seen after a heartbeat cancels every thread, rebinds the UDP port and starts
 * all threads again with a new token.
 */
using AgentApp.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Microsoft.Win32;  // For PowerModeChanged event

namespace AgentApp.Service;

/// <summary>
/// Owns the UDP client, the thread references and the cancellation source, while SettingsManager
/// supplies login state, device lookups and every server call made here.
/// </summary>
public class AgentBackgroundService : IAgentBackgroundService, IDisposable
{
    private readonly ILogger<AgentBackgroundService> logger;
    /// <summary>
    /// Separate logger category used only for the raw text of accepted packets, trimmed to 2048
    /// characters.
    /// </summary>
    private readonly ILogger syslogRawLogger;
    private readonly SettingsManager setManager;
    private readonly SyslogBuffer syslogBuffer;
    /// <summary>
    /// Replaced on each start or restart. A listener thread keeps its own reference, so this field
    /// can point to a newer client than the one a running listener reads from.
    /// </summary>
    private UdpClient udpClient;

    /// <summary>
    /// Replaced from the heartbeat thread on a settings refresh while other threads read it. A null
    /// value stops StartAsync and makes incoming packets and queued messages be ignored.
    /// </summary>
    private TenantSettings tenantSettings;

    // Event definitions
    public event EventHandler<SyslogEventInfo> SyslogEventReceived;
    /// <summary>
    /// Raised synchronously on the device's own ping thread, once per probe, even when the probe
    /// fails.
    /// </summary>
    public event EventHandler<PingLatencyUpdate> PingLatencyUpdated;
    /// <summary>
    /// Raised once a minute from the internet ping thread, with false on any exception.
    /// </summary>
    public event EventHandler<InternetStatus> InternetStatusChanged;
    /// <summary>
    /// The second value is true for the token refresh failure and session expiry messages and false
    /// for the update notices.
    /// </summary>
    public event EventHandler<StatusMessage> StatusMessagePublished;
    public event EventHandler<TenantSettings> TenantSettingsUpdated;  // Notify when settings change

    /// <summary>
    /// Maps a firewall communication type to the key that comes before its event id in the syslog
    /// text. A type with no entry is dropped by ProcessSyslogMessage.
    /// </summary>
    private readonly Dictionary<string, string> commTypeEventKeyWordPair = [];
    /// <summary>
    /// Holds "ip#syslog" strings between the listener and the reader thread, and is touched only
    /// while holding the mutex.
    /// </summary>
    private readonly Queue<string> messageQueue = new();
    /// <summary>
    /// A Mutex is owned by a thread, so WaitOne and ReleaseMutex must run on the same thread, which
    /// each try/finally here keeps.
    /// </summary>
    private readonly Mutex mutex = new();
    /// <summary>
    /// Linked to the host token on the first start but replaced by an unlinked source on each
    /// restart. Each thread loop polls the token it was given when started.
    /// </summary>
    private CancellationTokenSource linkedCts;
    private Thread udpListenerThread, udpReaderThread, pingGoogleThread, clientHeartbeatThread;
    /// <summary>
    /// Indexed by device position in tenantSettings.devices, and entries for devices that are not
    /// ICMP_PING stay null.
    /// </summary>
    private Thread[] deviceThreads;

    /// <summary>
    /// With 100, the 101st queued message pushes out the oldest one.
    /// </summary>
    private const int MessageQueueBufferSize = 100;
    /// <summary>
    /// One minute between internet pings.
    /// </summary>
    private readonly int pingGoogleInterval = 60000;
    private readonly string ipAddressGoogle = System.Configuration.ConfigurationManager.AppSettings["InternetPingAddress"] ?? "1.1.1.1";
    private readonly string delimiterIpSyslog = "#";
    /// <summary>
    /// One hour between heartbeats while someone is logged in.
    /// </summary>
    private int heartbeatInterval = 3600000;
    private bool needsReconnection;
    private HttpClient httpClient;

    /// <summary>
    /// Only subscribes to power events and fills the keyword map; no thread or socket is created
    /// until StartAsync.
    /// </summary>
    public AgentBackgroundService(ILogger<AgentBackgroundService> logger, 
        ILoggerFactory loggerFactory, SettingsManager settingsManager, SyslogBuffer syslogBuffer)
    {
        logger.LogDebug("AgentBackgroundService");
        this.logger = logger;
        this.syslogRawLogger = loggerFactory.CreateLogger("SyslogRaw");

        setManager = settingsManager;
        this.syslogBuffer = syslogBuffer;

        // Subscribe to PowerModeChanged for handling sleep/wake
        if (OperatingSystem.IsWindows())
        {
            // SystemEvents.PowerModeChanged is a static event, so the subscription keeps this
            // instance reachable until Dispose removes it.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            logger.LogDebug("Subscribed to PowerModeChanged events");
        }

        InitializeCommTypeEventKeyWordPair();
    }

    /// <summary>
    /// Raised by SystemEvents on its own thread, so the wake handling below, including its two
    /// second wait and network calls, blocks that thread.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case PowerModes.Resume:
                logger.LogDebug("Computer resumed from sleep - initiating reconnection");
                HandleWakeFromSleep();
                break;

            case PowerModes.Suspend:
                logger.LogDebug("Computer is going to sleep - marking connections for refresh");
                needsReconnection = true;
                break;
        }
    }

    /// <summary>
    /// Refreshes the token pair, then sends a heartbeat and, only if that succeeds, runs the same
    /// version and settings checks as the heartbeat thread. A failed refresh is only logged, and
    /// the next heartbeat, up to an hour later, is the retry.
    /// </summary>
    private void HandleWakeFromSleep()
    {
        // Give network interface a moment to fully recover
        Thread.Sleep(2000);

        logger.LogDebug("Refreshing authentication after wake from sleep");

        try
        {
            // A null authorization means no stored login, so nothing is sent.
            var authResponse = setManager.GetServerAuthorization();

            if (authResponse != null)
            {
                // Refresh token
                var refreshResponse = setManager.ServerRefreshTokenAPI(authResponse.refresh_token);

                if (refreshResponse.IsSuccessStatusCode)
                {
                    logger.LogDebug("Successfully refreshed tokens after wake from sleep");
                    needsReconnection = false;

                    // Perform heartbeat to verify connection
                    var heartbeat = setManager.AgentHeartbeatAPI();
                    if (heartbeat != null && heartbeat.IsSuccessStatusCode)
                    {
                        logger.LogDebug("Heartbeat successful after wake - connection verified");
                        setManager.SetHeartbeatSnapshot();
                        // EvaluateHeartbeatUpdates is synchronized, so this call waits if the
                        // heartbeat thread is already inside it.
                        EvaluateHeartbeatUpdates();
                    }
                }
                else
                {
                    logger.LogWarning("Failed to refresh tokens after wake, status: {StatusCode}",
                        refreshResponse.StatusCode);
                    // Let the normal heartbeat loop handle retry logic
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error refreshing authentication after wake from sleep");
        }
    }

    /// <summary>
    /// Cancels the threads and closes the socket. Closing it makes a blocked Receive in the
    /// listener throw, so that thread can leave its loop; threads sleeping in their loops stop only
    /// when their sleep ends.
    /// </summary>
    public void Dispose()
    {
        linkedCts?.Cancel();
        udpClient?.Dispose();

        // Unsubscribe from PowerModeChanged
        if (OperatingSystem.IsWindows())
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            logger.LogDebug("Unsubscribed from PowerModeChanged events");
        }
    }

    /// <summary>
    /// Must be called before StartAsync, because StartAsync starts no threads while this field is
    /// null.
    /// </summary>
    public void ConfigureTenantSettings(TenantSettings tenantSettings)
    {
        this.tenantSettings = tenantSettings;
    }

    /// <summary>
    /// Returns at once: all work runs on background threads, which do not keep the process alive on
    /// their own.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linking means both the host's token and StopAsync cancel the threads started here.
        linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = linkedCts.Token;


        // The token source is created before this check, so a later StopAsync or Dispose still has
        // a source to cancel.
        if (this.tenantSettings == null)
        {
            logger.LogWarning("Tenant settings is null, background service will not start monitoring");
            return Task.CompletedTask;
        }

        // Initialize and start all monitoring threads
        InitializeUdpClient();
        // The UDP client must be bound first, because the listener thread reads the field when it
        // starts and exits if it is null.
        StartUdpListener(token);
        StartClientHeartbeat(token);
        StartPingGoogle(token);
        StartDeviceThreads(token);


        logger.LogInformation("AgentBackgroundService started successfully");
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        linkedCts?.Cancel();
        // As in Dispose, closing the client unblocks the listener, so the port is free before the
        // next start binds it again.
        udpClient?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keys must match the devices' communication type strings. Dictionary.Add throws on a
    /// duplicate key, and this runs once, from the constructor.
    /// </summary>
    private void InitializeCommTypeEventKeyWordPair()
    {
        // SonicWall key words
        commTypeEventKeyWordPair.Add("SYSLOG_SONIC_FW", "m=");
        // FortiGate key words
        commTypeEventKeyWordPair.Add("SYSLOG_FORTI_FW", "logid=");
        // Sophos key words
        commTypeEventKeyWordPair.Add("SYSLOG_SOPHOS_FW", "log_id=");
    }

    /// <summary>
    /// Binds a new UdpClient to the configured syslog port on all local addresses. If binding
    /// throws, the error is only logged and the field keeps its previous value; on a first start or
    /// a restart that value is null, and the listener then logs an error and exits.
    /// </summary>
    private void InitializeUdpClient()
    {
        var port = setManager.GetSyslogPort();
        logger.LogDebug("Initializing UDP client on port {Port}", port);

        try
        {
            // Dispose old client if exists
            if (udpClient != null)
            {
                logger.LogDebug("Disposing existing UDP client before recreating");
                // Closing the old socket first releases the port that the new client binds next.
                udpClient.Close();
                udpClient.Dispose();
            }

            // Create NEW UDP client with configured port
            udpClient = new UdpClient(port);

            logger.LogDebug("UDP client successfully bound to UDP port {Port}", port);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to bind UDP client to UDP port {Port}", port);
        }
    }

    /// <summary>
    /// Starts the producer and consumer threads, which share only messageQueue and the mutex.
    /// </summary>
    private void StartUdpListener(CancellationToken token)
    {
        logger.LogDebug("Starting UDP listener thread");
        udpListenerThread = new Thread(() => ListenForUdpPackets(token))
        {
            IsBackground = true
        };
        udpListenerThread.Start();

        logger.LogDebug("Starting UDP reader thread");
        udpReaderThread = new Thread(() => ReadUdpPacketsFromBuffer(token))
        {
            IsBackground = true
        };
        udpReaderThread.Start();
    }

    private void StartPingGoogle(CancellationToken token)
    {
        logger.LogDebug("Starting Google ping");
        pingGoogleThread = new Thread(() => PingGoogleIP(token))
        {
            IsBackground = true
        };
        pingGoogleThread.Start();
    }

    private void StartClientHeartbeat(CancellationToken token)
    {
        logger.LogDebug("Starting client heartbeat");
        clientHeartbeatThread = new Thread(() => SendClientHeartbeat(token))
        {
            IsBackground = true
        };
        clientHeartbeatThread.Start();
    }

    /// <summary>
    /// Starts one thread per device whose communication type is ICMP_PING. Syslog devices get no
    /// thread here, since their traffic arrives through the UDP listener.
    /// </summary>
    private void StartDeviceThreads(CancellationToken token)
    {
        if (tenantSettings == null) return;

        if(tenantSettings.devices == null)
        {
            logger.LogWarning("StartDeviceThreads: Tenant does not have any devices, tenantSettings.devices is null");
            return;
        }

        logger.LogDebug("Starting device ping threads");
        deviceThreads = new Thread[tenantSettings.devices.Count];

        var i = 0;
        foreach (var device in tenantSettings.devices)
        {
            if (device.communicationType == "ICMP_PING")
            {
                // i changes after this lambda is created, so without this copy the thread would
                // read a later index.
                var indexCopy = i;
                var ipCopy = device.ipAddress;
                // Seconds to milliseconds: a 30 second probe interval becomes 30000 ms for
                // Thread.Sleep.
                var probeInterval = device.pingEventSetting.probeIntervalInSec * 1000;
                var successCount = device.pingEventSetting.successfulIntervalCount;
                var missedCount = device.pingEventSetting.missedIntervalCount;

                deviceThreads[i] = new Thread(() =>
                    PingDevice(indexCopy, ipCopy, probeInterval, successCount, missedCount, token))
                {
                    IsBackground = true
                };
                deviceThreads[i].Start();
            }

            // Incremented for every device, so the index passed to PingDevice matches the device's
            // position in the list.
            i++;
        }
    }

    /// <summary>
    /// Producer loop: blocks on Receive, keeps only packets from registered devices whose parsed
    /// event id is registered, and queues them as "ip#message". The event id is parsed here as a
    /// filter and parsed again by the reader thread.
    /// </summary>
    private void ListenForUdpPackets(CancellationToken token)
    {
        // This thread's own client: after a new login the field already holds the next thread's.
        var udpClient = this.udpClient;
        if (udpClient == null)
        {
            logger.LogError("UDP client is null, cannot listen for packets");
            return;
        }

        logger.LogInformation("UDP listener thread started, waiting for packets");

        // Reset for each packet, so a packet whose id does not parse is not taken for the one
        // before it.
        int eventId = -1;
        string eventIdStr;
        // Counts every datagram received, including ignored ones, for the log lines.
        int packetCount = 0;

        try
        {
            // Receive overwrites this with each sender's address and port.
            var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

            while (!token.IsCancellationRequested)
            {
                // This blocks until a packet arrives or socket is closed/disposed
                var data = udpClient.Receive(ref remoteEndPoint);
                packetCount++;
                eventId = -1;
                // ASCII decoding turns bytes above 127 into '?'.
                var message = Encoding.ASCII.GetString(data);

                // Packets that arrive while no one is logged in are discarded rather than queued.
                if (setManager.GetCurrentLoggedinEmail() == null)
                {
                    logger.LogDebug("UDP packet received but no user logged in - ignoring");
                }
                else if (this.tenantSettings == null || this.tenantSettings.devices == null)
                {
                    logger.LogDebug("UDP packet received but tenantSettings not initialized - ignoring");
                }
                else if (setManager.GetCurrentLoggedinEmail() != null && this.tenantSettings != null)
                {
                    logger.LogDebug("User logged in, processing packet from {IP}", remoteEndPoint.Address);

                    // -1 means the sender's address does not belong to any registered device.
                    if (setManager.GetDeviceIndex(remoteEndPoint.Address.ToString()) != -1)
                    {
                        logger.LogDebug("Device {IP} is registered", remoteEndPoint.Address);
                        var commType = setManager.GetCommTypeSyslog(remoteEndPoint.Address.ToString());
                        logger.LogDebug("Communication type for {IP}: {CommType}", remoteEndPoint.Address, commType);
                        // A null or unmapped type leaves the keyword null and falls to the final
                        // else below, leaving eventId at -1.
                        var eventKeyWord = commType != null && commTypeEventKeyWordPair.TryGetValue(commType, out var keyWord) ? keyWord : null;

                        if (commType == "SYSLOG_SONIC_FW")
                        {
                            eventId = ParseSonicEventId(message, eventKeyWord);
                        }
                        else if (commType == "SYSLOG_SOPHOS_FW")
                        {
                            eventIdStr = ParseSophosLogId(message, eventKeyWord); // log example: M191701011126050903

                            // Sophos ids use their last five digits with leading zeros removed:
                            // "0000210020" gives "10020", which parses to 10020. The "error"
                            // fallback has five letters, does not parse, and leaves eventId at -1.
                            var digits = eventIdStr.Length >= 5 ? eventIdStr[^5..] : eventIdStr;
                            // All zeros trim to an empty string, which is rejected below, so an id
                            // of 0 is never produced.
                            var newDigitsStr = digits.TrimStart('0');
                            if (!string.IsNullOrEmpty(newDigitsStr) && int.TryParse(newDigitsStr, out var parsedId))
                            { eventId = parsedId; }  // log example: 0000210020M191701011126050903
                        }
                        else if (commType == "SYSLOG_FORTI_FW")
                        {
                            eventIdStr = ParseFortiLogId(message, eventKeyWord);
                            // FortiGate ids use their last six digits: "0100032001" gives
                            // "032001", trimmed to 32001. The five letter "error" fallback is kept
                            // whole and fails to parse.
                            var digits = eventIdStr.Length >= 6 ? eventIdStr[^6..] : eventIdStr;
                            var newDigitsStr = digits.TrimStart('0');
                            if (!string.IsNullOrEmpty(newDigitsStr) && int.TryParse(newDigitsStr, out var parsedId))
                            { eventId = parsedId; }
                        }
                        else
                        {
                            // Reached for a registered device whose type is none of the three
                            // syslog types; eventId stays -1, so the packet is not queued.
                            logger.LogWarning("Received packet from unregistered device: {IP}", remoteEndPoint.Address);
                        }
                    }
                    else
                    {
                        // Reached when the sender is not a registered device; eventId stays -1.
                        logger.LogWarning("Received packet but user not logged in or tenant settings null");
                    }

                    // The reader thread repeats this check, and it also requires a communication
                    // type that has a keyword.
                    if (eventId >= 0 && setManager.IsRegisteredDeviceAndSyslogEvent(remoteEndPoint.Address.ToString(), eventId))
                    {
                        syslogRawLogger.LogInformation("Received UDP packet #{Count} from {IP}: {Data}",
                                    packetCount, remoteEndPoint.Address,
                                    message.Substring(0, Math.Min(2048, message.Length)));

                        // The IP goes first because the reader splits at the first '#', so a '#'
                        // inside the syslog text survives.
                        WriteToBuffer(remoteEndPoint.Address?.ToString() + delimiterIpSyslog + message);
                    }
                }
            }
        }
        catch (SocketException ex) when (ex.ErrorCode == 10004)
        {
            // 10004 is the Windows socket code for an interrupted blocking call, raised when the
            // socket is closed while Receive waits, as StopAsync, Dispose and a restart do.
            logger.LogInformation("UDP listener thread cancelled gracefully (packets received: {Count})", packetCount);
        }
        catch (SocketException ex)
        {
            logger.LogError(ex, "Unexpected socket exception in UDP listener");
        }
        catch (ObjectDisposedException)
        {
            logger.LogInformation("UDP listener thread stopped - client disposed (packets received: {Count})", packetCount);
        }
        finally
        {
            // Runs on every exit path and disposes only this thread's client, so a newer client
            // bound by a restart stays open.
            logger.LogInformation("UDP listener thread stopped, total packets received: {Count}", packetCount);
            // Close the UDP client to release the port
            try
            {
                udpClient?.Close();
                udpClient?.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Error disposing UDP client");
            }
        }
    }

    /// <summary>
    /// Enqueue then trim keeps at most MessageQueueBufferSize entries by dropping the oldest. The
    /// listener blocks here while the reader holds the mutex, including during the reader's server
    /// calls.
    /// </summary>
    private void WriteToBuffer(string message)
    {
        mutex.WaitOne();
        try
        {
            messageQueue.Enqueue(message);
            if (messageQueue.Count > MessageQueueBufferSize)
            {
                messageQueue.Dequeue();
            }
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Consumer loop: every 500 ms takes the mutex and processes all queued messages while still
    /// holding it, so each server call delays the listener's next enqueue.
    /// </summary>
    private void ReadUdpPacketsFromBuffer(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            mutex.WaitOne();
            try
            {
                while (messageQueue.Count > 0)
                {
                    // A logout between enqueue and processing clears the whole queue, so nothing
                    // is reported for a session that has ended.
                    if (setManager.GetCurrentLoggedinEmail() == null)
                    {
                        messageQueue.Clear();
                        break;
                    }

                    var message = messageQueue.Dequeue();
                    ProcessSyslogMessage(message);
                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
            // The wait is outside the mutex so the listener can enqueue between passes.
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Splits "ip#syslog", parses the event id and text by firewall type, skips ids not registered
    /// for the device, and reports the event to the server. Only when the server answers 200 OK
    /// does it work out a severity and publish the event to the buffer and subscribers; any other
    /// status drops it with no retry.
    /// </summary>
    private void ProcessSyslogMessage(string message)
    {
        if (this.tenantSettings == null) { return; }
        
        var idx = message.IndexOf(this.delimiterIpSyslog, StringComparison.Ordinal);

        // 0 is rejected too, since an empty IP before '#' cannot match a device.
        if (idx <= 0)
        {
            return;
        }

        var deviceIP = message.Substring(0, idx);
        var syslog = message[(idx + 1)..];
        var deviceIndex = setManager.GetDeviceIndex(deviceIP);
        var commType = setManager.GetCommTypeSyslog(deviceIP);
        // The type is looked up again here, so a settings refresh between enqueue and processing
        // applies; types without a keyword are dropped.
        if (commType == null || !commTypeEventKeyWordPair.TryGetValue(commType, out var eventKeyWord))
        {
            return;
        }

        var eventId = -1;
        var eventMessage = string.Empty;


        if (commType == "SYSLOG_SONIC_FW")
        {
            eventId = ParseSonicEventId(syslog, eventKeyWord);
            // With neither usr nor msg present, the text is just " - ".
            eventMessage = ExtractEventUser(syslog) + " - " + ExtractEventMessage(syslog);
        }
        else if (commType == "SYSLOG_SOPHOS_FW")
        {
            var eventIdStr = ParseSophosLogId(syslog, eventKeyWord);

            var digits = eventIdStr.Length >= 5 ? eventIdStr[^5..] : eventIdStr;
            var newDigitsStr = digits.TrimStart('0');
            if (!string.IsNullOrEmpty(newDigitsStr) && int.TryParse(newDigitsStr, out var parsedId))
            { eventId = parsedId; }
            eventMessage = string.Empty;
        }
        else if (commType == "SYSLOG_FORTI_FW")
        {
            var eventIdStr = ParseFortiLogId(syslog, eventKeyWord);
            var digits = eventIdStr.Length >= 6 ? eventIdStr[^6..] : eventIdStr;
            var newDigitsStr = digits.TrimStart('0');
            if (!string.IsNullOrEmpty(newDigitsStr) && int.TryParse(newDigitsStr, out var parsedId))
            { eventId = parsedId; }
            eventMessage = ExtractEventMessage(syslog);
        }

        if (eventId < 0 || !setManager.IsRegisteredDeviceAndSyslogEvent(deviceIP, eventId))
        {
            return;
        }

        // deviceIndex comes from the same address lookup the listener used, and the event id is
        // sent as text.
        var response = setManager.ServerEventAPI(commType, deviceIP, setManager.GetDeviceId(deviceIndex), eventId.ToString(), setManager.GetUTCTime(), eventMessage);

        // Only a 200 status counts; other success codes such as 201 also drop the event here.
        if (response.StatusCode == HttpStatusCode.OK)
        {
            // message is reused to hold the severity name from here on.
            if (commType == "SYSLOG_SONIC_FW")
            {
                message = ParseSeveritySonic(syslog);
            }
            else if (commType == "SYSLOG_SOPHOS_FW")
            {
                // Sophos and FortiGate give words such as "critical" or "warning", title-cased to
                // match the names the SonicWall mapping returns; a missing value stays empty.
                message = ToTitleCase(ParseSeveritySophos(syslog));
            }
            else if (commType == "SYSLOG_FORTI_FW")
            {
                message = ToTitleCase(ParseSeverityForti(syslog));
            }
            else
            {
                message = "Information";
            }

            string eventSeverityValue = message;

            // The buffer and subscribers get both the text with "<nnn>" priority tags removed and
            // the raw syslog.
            var info = new SyslogEventInfo(deviceIndex, deviceIP,
                eventSeverityValue, StripSyslog(syslog), syslog);
            logger.LogDebug("AgentBackgroundService: Adding syslog to the buffer");

            // Add to cross-platform syslog buffer
            syslogBuffer.Add(info);

            // Raised on the reader thread while it still holds the mutex, so a slow handler also
            // holds up the listener.
            SyslogEventReceived?.Invoke(this, info);
        }
    }

    /// <summary>
    /// Uppercases the first character and lowercases the rest with the invariant culture: "WARNING"
    /// and "warning" both become "Warning". Null, empty and whitespace input come back unchanged.
    /// </summary>
    private static string ToTitleCase(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return input;

        if (input.Length == 1)
            return input.ToUpperInvariant();

        return char.ToUpperInvariant(input[0]) + input[1..].ToLowerInvariant();
    }

    /// <summary>
    /// Probes one device on its own thread and reports a state change only after a run of equal
    /// results. With successCountSettings 3, it takes three successes in a row to report the device
    /// up, and any failure restarts that count. Reports go to the server only on a change of state
    /// and only if the device is enabled for ICMP, while latency is published after every probe.
    /// </summary>
    private void PingDevice(int deviceIndex, string deviceIP, int pingInterval,
        int successCountSettings, int missedCountSettings, CancellationToken token)
    {
        logger.LogDebug("Ping threat started");
        int currentMissedCount = 0, currentSuccessCount = 0;
        // Starts as down, so the first full run of successes sends the "1" (up) event, while
        // failures at start send nothing.
        var isDeviceDown = true;

        // Checked once: an inactive device ends the thread, and it is not started again until the
        // next restart.
        if (!setManager.IsRegisteredDeviceAcitve(deviceIndex))
            return;

        while (!token.IsCancellationRequested)
        {
            bool success = false;
            PingReply result = null;

            try
            {
                // A new Ping for each probe, disposed at the end of the try block; each reply
                // waits at most 2000 ms.
                using var pingSender = new Ping();
                result = pingSender.Send(deviceIP, 2000);
                success = result.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Only PingException is caught; any other exception from Send leaves this loop and
                // ends the thread.
                success = false; // Soft fail, no exception bubbling up
            }

            if (success)
            {
                currentMissedCount = 0;
                currentSuccessCount++;
                if (currentSuccessCount >= successCountSettings)
                {
                    // Each counter resets after reaching its threshold, so while the device stays
                    // up this check repeats every successCountSettings probes but sends nothing,
                    // because isDeviceDown is already false.
                    if (isDeviceDown && setManager.IsRegisteredICMPdeviceEnabled(deviceIP))
                    {
                        setManager.ServerEventAPI("ICMP_PING", deviceIP, setManager.GetDeviceId(deviceIndex), "1", setManager.GetUTCTime(), string.Empty);
                    }
                    isDeviceDown = false;
                    currentSuccessCount = 0;
                }
            }
            else
            {
                currentSuccessCount = 0;
                currentMissedCount++;
                // With missedCountSettings 2, two failures in a row mark the device down, and a
                // single success between them restarts the count.
                if (currentMissedCount >= missedCountSettings)
                {
                    // The "0" event is sent only on a change from up to down.
                    if (!isDeviceDown && setManager.IsRegisteredICMPdeviceEnabled(deviceIP))
                    {
                        setManager.ServerEventAPI("ICMP_PING", deviceIP, setManager.GetDeviceId(deviceIndex), "0", setManager.GetUTCTime(), string.Empty);
                    }
                    isDeviceDown = true;
                    currentMissedCount = 0;
                }
            }

            // Publish latency light event (always fire, even on failure)
            var latency = result?.RoundtripTime ?? 0;
            // Failed probes report a latency of 0 along with the current down flag.
            PingLatencyUpdated?.Invoke(this, new PingLatencyUpdate(deviceIndex, latency, isDeviceDown));

            // Cancellation is seen only after this wait, so stopping can take up to one probe
            // interval.
            Thread.Sleep(pingInterval);
        }
    }

    /// <summary>
    /// Pings the configured internet address once a minute with one reused Ping and reports the
    /// result, with any exception counted as down. Nothing here talks to the server.
    /// </summary>
    private void PingGoogleIP(CancellationToken token)
    {
        using var pingSender = new Ping();

        while (!token.IsCancellationRequested)
        {
            try
            {
                var result = pingSender.Send(ipAddressGoogle);
                var connected = result.Status == IPStatus.Success;
                InternetStatusChanged?.Invoke(this, 
                    new InternetStatus(connected, connected ? "Internet Connection: Up" : "Internet Connection: Down"));
            }
            catch
            {
                InternetStatusChanged?.Invoke(this, new InternetStatus(false, "Internet Connection: Down"));
            }

            Thread.Sleep(pingGoogleInterval);
        }
    }

    /// <summary>
    /// Sends a heartbeat hourly while a user is logged in, and otherwise checks for a login every
    /// 10 seconds. On success it updates the heartbeat snapshot, runs the update checks and
    /// refreshes the tokens; on failure or a null response it only checks whether the access token
    /// has expired.
    /// </summary>
    private void SendClientHeartbeat(CancellationToken token)
    {
        logger.LogDebug("Client Heartbeat threat started");
        while (!token.IsCancellationRequested)
        {
            if (setManager.GetCurrentLoggedinEmail() != null)
            {
                var response = setManager.AgentHeartbeatAPI();

                if (response != null && response.IsSuccessStatusCode)
                {
                    setManager.SetHeartbeatSnapshot();
                    // May restart monitoring, which cancels this thread's token and starts a new
                    // heartbeat thread; this thread still refreshes tokens, sleeps, and then exits
                    // at the loop check.
                    EvaluateHeartbeatUpdates();
                    RefreshTokens();
                }
                else
                {
                    CheckAccessTokenExpiration();
                }


                // Cancellation is seen only after this hour-long wait.
                Thread.Sleep(heartbeatInterval);
            }
            else
            {
                Thread.Sleep(10000);
            }
        }
    }

    /// <summary>
    /// Called by the heartbeat thread and, after a wake from sleep, by the power-event thread. One
    /// call runs at a time, so a newer settings version restarts monitoring only once.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void EvaluateHeartbeatUpdates()
    {
        // Check version
        var appVersion = setManager.GetAgentAppVersionInfo();
        // Both callers run this only after a successful heartbeat and SetHeartbeatSnapshot.
        var serverVersion = setManager.GetServerHeartbeatInfoAgentVersion();

        // Versions are compared part by part, and nothing is published when either value does not
        // parse.
        if (Version.TryParse(appVersion, out var currentVer) &&
            Version.TryParse(serverVersion, out var serverVer) &&
            currentVer < serverVer)
        {
            // For example, 1.4.9 against 1.4.10 publishes the notice, since 9 is less than 10.
            StatusMessagePublished?.Invoke(this,
                new StatusMessage($"A newer version (v{serverVersion}) of this software is now available for download!", false));
            logger.LogDebug($"A newer version (v{serverVersion}) of this software is now available for download!");
        }

        // Check tenant settings
        var currentVersion = setManager.GetCurrentTenantSettingsVersion();
        var latestVersion = setManager.GetLatestTenantSettingsVersion();

        logger.LogDebug("Current Tenant Settings Version: {currentVersion}", currentVersion);
        logger.LogDebug("Latest Tenant Settings Version: {latestVersion}", latestVersion);

        // A version of 0 on either side, or a non-numeric value, never triggers a refresh. With
        // current "4" and latest "5", the settings are fetched and monitoring restarts.
        if (int.TryParse(currentVersion, out int currentInt) &&
            int.TryParse(latestVersion, out int latestInt) &&
            currentInt != 0 && latestInt != 0 && currentInt < latestInt)
        {
            // These message will only shows up when the application is online.
            StatusMessagePublished?.Invoke(this, new StatusMessage("Tenant device settings are updated on the portal. App will be refreshed shortly!", false));
            logger.LogDebug("Tenant device settings are updated on the portal. App will be refreshed shortly!");

            // Waits five seconds inside the synchronized method, so a caller arriving from the
            // other thread waits as well.
            System.Threading.Thread.Sleep(5000);

            var response = setManager.GetServerTenantSettingsAPI(setManager.GetServerAuthorization().access_token);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                logger.LogDebug("Tenant Settings retrieved from the cloud server.");
                // The new settings are read back from SettingsManager after the fetch, and then
                // the stored version is advanced, so the next heartbeat does not trigger the
                // refresh again.
                tenantSettings = setManager.GetTenantSettings();
                setManager.SetCurrentTenantSettingsVersion();
                setManager.SetHeartbeatSnapshot();

                logger.LogInformation("EvaluateHeartbeatUpdates: Restarting background monitoring with new settings");
                // Runs on the calling thread and takes several seconds of waits. It cancels and
                // replaces every monitoring thread, including the heartbeat thread that may be
                // running this code.
                RestartMonitoring(tenantSettings);

                // Notify UI that settings changed
                TenantSettingsUpdated?.Invoke(this, tenantSettings);
            }
        }
    }

    /// <summary>
    /// Uses the stored refresh token. A 503 from the server is not reported as a failure and still
    /// leads to PersistAuthorization, while any other non-success status publishes an error and
    /// skips saving.
    /// </summary>
    private void RefreshTokens()
    {
        var authorizationResponse = setManager.GetServerAuthorization();
        
        // Refresh access token
        var refreshResponse = setManager.ServerRefreshTokenAPI(authorizationResponse.refresh_token);

        if (!refreshResponse.IsSuccessStatusCode && refreshResponse.StatusCode != HttpStatusCode.ServiceUnavailable)
        {
            StatusMessagePublished?.Invoke(this, new StatusMessage("Heartbeat token refresh failed.", true));
            return;
        }

        setManager.PersistAuthorization();
    }

    private void CheckAccessTokenExpiration()
    {
        var accessToken = setManager.GetServerAuthorization()?.access_token;
        JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
        // The token is only decoded, not validated; a null or unreadable token yields no claim and
        // no message.
        JwtSecurityToken? jwtTokenObj = handler.CanReadToken(accessToken) ? handler.ReadToken(accessToken) as JwtSecurityToken : null;
        Claim? claim = jwtTokenObj?.Claims.FirstOrDefault(c => c.Type == "exp");

        if(claim != null && long.TryParse(claim.Value, out long exp))
        {
            // exp is in Unix seconds. The message is published on every failed heartbeat once exp
            // is at or before the current UTC time.
            DateTimeOffset dtOffset = DateTimeOffset.FromUnixTimeSeconds(exp);
            DateTime utcNow = DateTime.UtcNow;

            if (dtOffset <= utcNow)
            {
                StatusMessagePublished?.Invoke(this, new StatusMessage("Session is expired. Close the application and re-login!", true));
            }
        }
    }

    /// <summary>
    /// Removes every "&lt;", three digits, "&gt;" group, such as "&lt;134&gt;"; a tag with fewer
    /// digits, such as "&lt;13&gt;", is kept.
    /// </summary>
    private string StripSyslog(string syslog)
    {
        string pattern = @"<\d{3}>";
        string result = Regex.Replace(syslog, pattern, string.Empty);

        return result;
    }

    /// <summary>
    /// Reads the digits after "pri=" up to the next space and maps 0 to 7 to names: "pri=5" gives
    /// "Notice", and a missing or other value gives "Error".
    /// </summary>
    private string ParseSeveritySonic(string syslog)
    {
        var token = "pri=";
        var idx = syslog.IndexOf(token, StringComparison.Ordinal);
        var priValue = string.Empty;
        if (idx != -1)
        {
            idx += token.Length;
            var nextIndx = syslog.IndexOf(' ', idx);
            priValue = nextIndx == -1 ? syslog[idx..] : syslog.Substring(idx, nextIndx - idx);
        }

        var serverity = priValue switch
        {
            "0" => "Emergency",
            "1" => "Alert",
            "2" => "Critical",
            "3" => "Error",
            "4" => "Warning",
            "5" => "Notice",
            "6" => "Information",
            "7" => "Debug",
            _ => "Error"
        };

        return serverity;

        // Severity & Priority options
        // 0  Emergency	: Device is unusable. Warning condition.
        // 1  Alert     : Immediate attention is needed.
        // 2  Critical  : Device operation is severely at risk.
        // 3  Error     : Device operation may be impaired.
        // 4  Warning   : Device operation is normal, but a significant condition has occurred.
        // 5  Notice	: Device operation is normal, but an insignificant condition has occurred.
        // 6  Information	: For information only. No action is required.
        // 7  Debug	    : Debug-level messages. Log the information.
    }

    /// <summary>
    /// Returns the quoted value after level=, so level="warning" gives "warning"; a missing key or
    /// closing quote gives an empty string.
    /// </summary>
    private string ParseSeverityForti(string syslog)
    {
        var token = "level=\"";
        var idx = syslog.IndexOf(token, StringComparison.Ordinal);
        if (idx == -1)
        {
            return string.Empty;
        }
        idx += token.Length;
        var nextIndx = syslog.IndexOf("\"", idx, StringComparison.Ordinal);
        if (nextIndx == -1)
        {
            return string.Empty;
        }
        var priValue = syslog.Substring(idx, nextIndx - idx);

        return priValue;
    }

    /// <summary>
    /// Returns the text after "priority=" up to the next space or the end, so "priority=Critical"
    /// gives "Critical"; a missing key gives an empty string.
    /// </summary>
    private string ParseSeveritySophos(string syslog)
    {
        var token = "priority=";
        var idx = syslog.IndexOf(token, StringComparison.Ordinal);
        if (idx == -1)
        {
            return string.Empty;
        }
        idx += token.Length;
        var nextIndx = syslog.IndexOf(" ", idx, StringComparison.Ordinal);
        var priValue = nextIndx == -1 ? syslog[idx..] : syslog.Substring(idx, nextIndx - idx);

        return priValue;
    }

    /// <summary>
    /// Skips exactly two characters after the match, which fits the "m=" keyword, then reads up to
    /// the next space: "m=537 " gives 537, and a missing or non-numeric value gives -1.
    /// </summary>
    private int ParseSonicEventId(string syslog, string eventKeyWord)
    {
        var idx = syslog.IndexOf(eventKeyWord, StringComparison.Ordinal);

        if (idx != -1)
        {
            var substring = syslog.Substring(idx + 2); // skipped m and =
            var endIndex = substring.IndexOf(' ');
            if (endIndex != -1)
            {
                substring = substring.Substring(0, endIndex);
            }
            if (int.TryParse(substring, out int id))
            {
                return id;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns the value after the keyword up to the next space, or "error" when the keyword is
    /// missing or no space follows it, so a log_id at the very end of the message is not read.
    /// </summary>
    private string ParseSophosLogId(string syslog, string eventKeyWord)
    {
        var idx = syslog.IndexOf(eventKeyWord, StringComparison.Ordinal);

        if (idx != -1)
        {
            var substring = syslog.Substring(idx + eventKeyWord.Length);
            var endIndex = substring.IndexOf(' ');
            if (endIndex != -1)
            {
                return substring.Substring(0, endIndex);
            }
        }
        return "error";
    }

    /// <summary>
    /// Expects the value to be wrapped in quotes: start skips the opening quote, and the length
    /// drops the closing one. For logid="0100032001" followed by a space this returns 0100032001;
    /// otherwise it returns "error".
    /// </summary>
    private string ParseFortiLogId(string syslog, string eventKeyWord)
    {
        var idx = syslog.IndexOf(eventKeyWord, StringComparison.Ordinal);

        if (idx != -1)
        {
            var start = idx + eventKeyWord.Length + 1;
            // start can exceed the length by one when the keyword ends the message, and Substring
            // would throw for that.
            if (start > syslog.Length)
            {
                return "error";
            }
            var substring = syslog.Substring(start);
            var endIndex = substring.IndexOf(' ');
            // endIndex 0 means a space right after the skipped quote, which is treated as no
            // value.
            if (endIndex > 0)
            {
                return substring.Substring(0, endIndex - 1);
            }
        }
        return "error";
    }

    /// <summary>
    /// Returns the text between msg=" and the next quote, so the message ends at its first inner
    /// quote; a missing key or closing quote gives an empty string.
    /// </summary>
    private string ExtractEventMessage(string syslogMessage)
    {
        var token = "msg=\"";
        var idx = syslogMessage.IndexOf(token, StringComparison.Ordinal);

        if (idx == -1)
        {
            return string.Empty;
        }

        idx += token.Length;
        var endIdx = syslogMessage.IndexOf("\"", idx, StringComparison.Ordinal);
        if (endIdx == -1)
        {
            return string.Empty;
        }

        return syslogMessage.Substring(idx, endIdx - idx);
    }

    /// <summary>
    /// Same quoted form as ExtractEventMessage but for usr=, with "User " added in front; a missing
    /// or unclosed value gives an empty string without that prefix.
    /// </summary>
    private string ExtractEventUser(string syslogMessage)
    {
        var token = "usr=\"";
        var idx = syslogMessage.IndexOf(token, StringComparison.Ordinal);

        if (idx == -1)
        {
            return string.Empty;
        }

        idx += token.Length;
        var endIdx = syslogMessage.IndexOf("\"", idx, StringComparison.Ordinal);
        if (endIdx == -1)
        {
            return string.Empty;
        }

        string user = syslogMessage.Substring(idx, endIdx - idx);
        return "User " + user;
    }

    #region Background Monitoring Lifecycle

    /// <summary>
    /// Cancels the token, waits a fixed two seconds, then disposes and clears the source. Threads
    /// still sleeping stop when they next check their token, which for the heartbeat thread can be
    /// up to an hour later.
    /// </summary>
    private void StopAllMonitoring()
    {
        logger.LogInformation("AgentBackgroundService: Stopping all monitoring tasks");

        // Cancel all background tasks
        linkedCts?.Cancel();

        // Wait for tasks to gracefully shut down
        Thread.Sleep(2000);

        // Dispose cancellation token source
        linkedCts?.Dispose();
        linkedCts = null;

        logger.LogInformation("AgentBackgroundService: All monitoring tasks stopped");
    }

    /// <summary>
    /// Public entry that also runs from the heartbeat thread. The order matters: cancel the old
    /// threads, close the socket so the old listener's Receive throws and the port is freed, wait,
    /// swap the settings, then bind again and start new threads. The syslog buffer is emptied
    /// first.
    /// </summary>
    public void RestartMonitoring(TenantSettings newSettings)
    {
        logger.LogInformation("AgentBackgroundService: Restarting monitoring with new tenant settings");

        syslogBuffer.Clear();

        StopAllMonitoring();

        // CRITICAL: Close and dispose UDP client BEFORE returning
        // This ensures the port is released before InitializeUdpClient() tries to bind it
        logger.LogInformation("AgentBackgroundService: Disposing old UDP client");
        try
        {
            udpClient?.Close();
            udpClient?.Dispose();
            udpClient = null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error disposing UDP client during restart");
        }

        // Give OS time to fully release the port
        Thread.Sleep(2000);

        tenantSettings = newSettings;

        // Create NEW cancellation token for restarted threads
        logger.LogInformation("AgentBackgroundService: Creating new cancellation token and restarting threads");
        // This source is not linked to the host token given to StartAsync, so after a restart only
        // StopAsync or Dispose cancel the threads.
        linkedCts = new CancellationTokenSource();
        var token = linkedCts.Token;

        // Recreate UDP client with fresh port data
        InitializeUdpClient();

        // Start all threads with new token
        StartUdpListener(token);
        StartClientHeartbeat(token);
        StartPingGoogle(token);
        StartDeviceThreads(token);

        logger.LogInformation("AgentBackgroundService: Monitoring restarted successfully with {DeviceCount} devices", tenantSettings.devices?.Count ?? 0);
    }

    #endregion
}
