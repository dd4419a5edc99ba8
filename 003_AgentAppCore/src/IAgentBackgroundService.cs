/*
 * Contract for the agent's background worker. Callers subscribe to its syslog, ping, internet,
 * status and tenant-settings events and apply or replace tenant settings. They control its
 * lifetime through StartAsync, which takes a cancellation token, and StopAsync.
 */
using AgentApp.Core;                   // PingLatencyUpdate, InternetStatus ฯลฯ
using System;
using System.Collections.Generic;     // List<T>
using System.Threading;
using System.Threading.Tasks;

namespace AgentApp.Core
{
    public interface IAgentBackgroundService
    {
        event EventHandler<SyslogEventInfo> SyslogEventReceived;
        event EventHandler<PingLatencyUpdate> PingLatencyUpdated;
        event EventHandler<InternetStatus> InternetStatusChanged;
        event EventHandler<StatusMessage> StatusMessagePublished;
        event EventHandler<TenantSettings> TenantSettingsUpdated;

        void ConfigureTenantSettings(TenantSettings tenantSettings);
        void RestartMonitoring(TenantSettings newSettings);

        Task StartAsync(CancellationToken cancellationToken);
        Task StopAsync();
    }
}
