using AgentApp.Core;
using Xunit;

namespace AgentApp.Service.Tests;

public class HeartbeatTests
{
    [Fact]
    public async Task Heartbeat_SendsAgentInfo_ReportsANewerVersion_AndRefreshesTheToken()
    {
        Agent.EditData(data => data["latestAgentAppVersion"] = "2.5");
        try
        {
            await using var agent = await Agent.StartAsync();
            using var events = Agent.Subscribe();
            var heartbeats = Agent.Received("heartbeat").Count;
            var refreshes = Agent.Received("refresh").Count;

            Agent.Login("demo");

            Agent.WaitFor(() => events.Events("statusMessage").Count > 0);
            var message = events.Events("statusMessage")[0].StatusMessage!;
            Assert.Equal("A newer version (v2.5) of this software is now available for download!", message.Message);
            Assert.False(message.IsError);
            var info = Agent.Received("heartbeat").Skip(heartbeats).First()["body"]!["agentAppInfo"]!;
            Assert.Equal("1.0", (string?)info["agentAppVersion"]);
            Assert.False(string.IsNullOrEmpty((string?)info["agentAppId"]));
            Assert.False(string.IsNullOrEmpty((string?)info["osName"]));
            Agent.WaitFor(() => Agent.Received("refresh").Count > refreshes);
            Assert.True(Agent.Command<ServiceStatusResponse>("GetStatus").Heartbeat!.Heartbeat.heartbeatIntervalInHour > 0);

            // A refused heartbeat with a stored token that is not a JWT is passed over quietly.
            agent.Service<SettingsManager>().SetAuthorization(new ServerAuthorization { access_token = "opaque-token" });
            await agent.Service<BackgroundCoordinator>().StopAsync();
            await agent.Service<BackgroundCoordinator>().StartAsync(CancellationToken.None);
            Thread.Sleep(2000);
            Assert.True(Agent.Command<ServiceStatusResponse>("GetStatus").IsAuthenticated);
            Assert.Single(events.Events("statusMessage"));
        }
        finally
        {
            Agent.EditData(data => data["latestAgentAppVersion"] = "1.0");
        }
    }

    [Fact]
    public async Task Heartbeat_WithNewerTenantSettings_ReloadsAndRestartsMonitoring()
    {
        await using var agent = await Agent.StartAsync();
        // A logout keeps the settings version of the first login, so the next login's first
        // heartbeat sees the newer one; without it the check waits an hour for the next heartbeat.
        Agent.Login("demo");
        Agent.Command<StatusResponse>("Logout");
        Agent.EditData(data =>
        {
            var settings = data["tenants"]![0]!["settings"]!;
            settings["settingsVersion"] = "2";
            settings["devices"]![1]!["friendlyName"] = "SonicWall HQ";
        });
        try
        {
            using var events = Agent.Subscribe();

            Agent.Login("demo");

            Agent.WaitFor(() => events.Events("tenantSettings").Count > 0, 30);
            Assert.Equal("SonicWall HQ", events.Events("tenantSettings")[0].TenantSettings!.devices[1].friendlyName);
            Assert.Contains(events.Events("statusMessage"), e => e.StatusMessage!.Message.StartsWith("Tenant device settings are updated"));
            Agent.SendSyslog("<134>id=firewall pri=1 m=24 msg=\"After restart\" usr=\"admin\" n=1");
            Agent.WaitFor(() => events.Events("syslog").Count == 1);
        }
        finally
        {
            Agent.EditData(data =>
            {
                var settings = data["tenants"]![0]!["settings"]!;
                settings["settingsVersion"] = "1";
                settings["devices"]![1]!["friendlyName"] = "SonicWall";
            });
        }
    }
}
