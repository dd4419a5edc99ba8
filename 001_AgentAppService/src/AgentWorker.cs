/*
 * Hosted worker that, on service start, loads local settings and tries to restore a stored
 * authorization. If that works, it fetches tenant settings from the server, passes them to the
 * background service and starts it through the shared coordinator. A failed tenant-settings fetch
 * is retried three more times with growing delays. If every attempt fails, or no stored
 * authorization exists, nothing is started and the service stays idle until the command pipe's
 * authenticate command starts the coordinator. Either way, the method then waits on the stopping
 * token until the host stops the service.
 */
using AgentApp.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace AgentApp.Service
{
    public class AgentWorker : BackgroundService
    {
        private readonly IAgentBackgroundService backgroundService;
        private readonly SettingsManager settingsManager;
        private readonly BackgroundCoordinator coordinator;
        private readonly ILogger<AgentWorker> logger;
        private HttpResponseMessage settingsResponse;

        public AgentWorker(
            IAgentBackgroundService backgroundService,
            SettingsManager settingsManager,
            BackgroundCoordinator coordinator,
            ILogger<AgentWorker> logger)
        {
            this.backgroundService = backgroundService;
            this.settingsManager = settingsManager;
            this.coordinator = coordinator;
            this.logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The account name is read only on Windows; elsewhere it stays null and the log shows
            // "<unknown>".
            var currentIdentity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent()?.Name : null;
            logger.LogInformation("Agent service starting (identity: {Identity}); checking for persisted authentication.", currentIdentity ?? "<unknown>");

            // Initialize settings before the persisted authentication is refreshed against the server
            settingsManager.ReadServerURI();
            settingsManager.ReadSyslogPort();
            settingsManager.ReadAgentAppVersionInfo();

            // Check if we have persisted authentication
            if (settingsManager.TryRefreshAuthorizationFromStore())
            {
                logger.LogInformation("Persisted authentication found; resuming background tasks.");
                
                // Get tenant settings
                var settingsResponse = settingsManager.GetServerTenantSettingsAPI(settingsManager.GetServerAuthorization().access_token);
                if (settingsResponse.IsSuccessStatusCode)
                {
                    logger.LogInformation("AgentWorker: Tenant Settings retrieved successfully, starting the Coordinator");
                    // Tenant settings are pushed into the background service before the
                    // coordinator starts it, so the started run already has them.
                    backgroundService.ConfigureTenantSettings(settingsManager.GetTenantSettings());
                    // The coordinator ignores a second start while a run is active, so a later IPC
                    // authenticate cannot start a parallel run.
                    await coordinator.StartAsync(stoppingToken).ConfigureAwait(false);
                    logger.LogInformation("AgentWorker: Background service started successfully with restored authentication");
                }
                else
                {
                    logger.LogError("AgentWorker: Failed to retrieve tenant settings (Status: {StatusCode}). Retrying...", settingsResponse.StatusCode);
                    
                    // Retry a few times before giving up
                    for (int retry = 1; retry <= 3; retry++)
                    {
                        logger.LogInformation("AgentWorker: Retrying tenant settings fetch (attempt {Retry}/3)...", retry);
                        // If stop is signaled during the wait, this throws
                        // OperationCanceledException out of ExecuteAsync, which ends the worker
                        // without reaching the idle wait at the end.
                        await Task.Delay(TimeSpan.FromSeconds(5 * retry), stoppingToken);
                        
                        // The previous failed response is disposed before the variable is
                        // overwritten; the last one is disposed after the loop.
                        settingsResponse.Dispose();
                        settingsResponse = settingsManager.GetServerTenantSettingsAPI(settingsManager.GetServerAuthorization().access_token);
                        if (settingsResponse.IsSuccessStatusCode)
                        {
                            logger.LogInformation("AgentWorker: Tenant Settings retrieved successfully on retry {Retry}", retry);
                            backgroundService.ConfigureTenantSettings(settingsManager.GetTenantSettings());
                            await coordinator.StartAsync(stoppingToken).ConfigureAwait(false);
                            logger.LogInformation("AgentWorker: Background service started successfully after retry");
                            break;
                        }
                    }
                    
                    // After the loop settingsResponse holds the last attempt, so a failing status
                    // here means all three retries failed.
                    if (!settingsResponse.IsSuccessStatusCode)
                    {
                        logger.LogWarning("AgentWorker: All retries failed. Service will remain idle until UI triggers login.");
                    }
                }

                // Disposes whichever response was assigned last, whether it succeeded or not.
                settingsResponse.Dispose();
            }
            else
            {
                logger.LogInformation("AgentWorker: No persisted authentication found. Service will wait for UI login.");
                // Do not start background work; wait for UI login (authenticate command) on the command pipe.
                settingsManager.ResetState();
            }

            // The worker task itself should not complete; background work runs under the coordinator.
            // Keep the service alive until stop is signaled by the host.
            await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken);
        }

        /// <summary>
        /// Logs, then lets the base class cancel the stopping token, which ends the infinite delay
        /// in ExecuteAsync.
        /// </summary>
        public override Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Agent service shutting down.");
            return base.StopAsync(cancellationToken);
        }
    }
}
