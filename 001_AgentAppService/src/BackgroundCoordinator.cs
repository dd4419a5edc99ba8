/*
 * Keeps at most one run of the background service active, shared by the worker and the command
 * pipe listener. StartAsync starts the service under a token linked to the host's stopping token.
 * StopAsync cancels that token and stops the service. A lock makes both calls idempotent.
 */
using AgentApp.Core;
using System.Threading;
using System.Threading.Tasks;

namespace AgentApp.Service
{
    /// <summary>
    /// Coordinates start/stop of background service with a cancellation token.
    /// </summary>
    public class BackgroundCoordinator
    {
        private readonly IAgentBackgroundService backgroundService;
        private CancellationTokenSource cts;
        private readonly object gate = new object();

        public BackgroundCoordinator(IAgentBackgroundService backgroundService)
        {
            this.backgroundService = backgroundService;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            lock (gate)
            {
                if (cts != null)
                {
                    return Task.CompletedTask;
                }

                // cts stays non-null until StopAsync runs, which is what turns repeated starts
                // into no-ops; host shutdown also cancels this token.
                cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                return backgroundService.StartAsync(cts.Token);
            }
        }

        public Task StopAsync()
        {
            lock (gate)
            {
                if (cts == null)
                {
                    return Task.CompletedTask;
                }

                cts.Cancel();
                cts.Dispose();
                // Clearing the source lets a later StartAsync, for example after a new login,
                // begin a fresh run.
                cts = null;
                return backgroundService.StopAsync();
            }
        }
    }
}
