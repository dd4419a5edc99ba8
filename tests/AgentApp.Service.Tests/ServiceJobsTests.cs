using AgentApp.Core;
using Newtonsoft.Json;
using Xunit;

namespace AgentApp.Service.Tests;

public class ServiceJobsTests
{
    [Fact]
    public async Task StartUp_WritesLogs_OpensPipes_AndWaitsForLogin()
    {
        await using var agent = await Agent.StartAsync();

        var status = Agent.Command<ServiceStatusResponse>("GetStatus");
        Assert.False(status.IsAuthenticated);
        var day = DateTime.Now.ToString("yyyyMMdd");
        Assert.True(File.Exists($"/usr/share/EvtaRixAgentApp/Logs/AgentApp.Service_{day}.log"));
        Assert.True(File.Exists($"/usr/share/EvtaRixAgentApp/Logs/AgentApp.Service.Syslogs_{day}.log"));
        using var events = Agent.Subscribe();
        Thread.Sleep(500);
        Assert.False(events.Ended);
    }

    [Fact]
    public async Task Login_SavesTokens_FetchesSettings_AndStartsMonitoring()
    {
        await using var agent = await Agent.StartAsync();
        var heartbeats = Agent.Received("heartbeat").Count;

        var response = Agent.Login("demo");

        Assert.True(response.Success);
        Assert.Equal(Agent.Email, response.User!.email);
        var saved = File.ReadAllText(Agent.AuthFile);
        Assert.Contains("access_token", saved);
        Assert.Contains("refresh_token", saved);
        var settings = Agent.Command<TenantSettingsResponse>("GetTenantSettings").Settings;
        Assert.Equal("tenant-demo", settings.tenantId);
        Assert.Equal(2, settings.devices.Count);
        Agent.WaitFor(() => Agent.Received("heartbeat").Count > heartbeats);
    }

    [Fact]
    public async Task Login_RefusedOrMalformed_GivesTheError()
    {
        await using var agent = await Agent.StartAsync();

        var wrong = Agent.Login("demo", "wrong-password");
        Assert.False(wrong.Success);
        Assert.Equal("invalid_grant", wrong.Error!.error);
        Assert.Equal("Invalid email, password or tenant.", wrong.Error.errorMessage);
        Assert.False(File.Exists(Agent.AuthFile));

        var malformed = Agent.Command<AuthenticateResponse>("Authenticate", "");
        Assert.Equal("parse_error", malformed.Error!.error);
    }

    [Fact]
    public async Task SavedLogin_IsResumedWhenTheServiceStarts()
    {
        await using (var first = await Agent.StartAsync())
        {
            Assert.True(Agent.Login("demo").Success);
        }

        await using var agent = await Agent.StartAsync(keepLogin: true);

        Agent.WaitFor(() => Agent.Command<ServiceStatusResponse>("GetStatus").Settings?.tenantId != null);
        var status = Agent.Command<ServiceStatusResponse>("GetStatus");
        Assert.Equal(Agent.Email, status.User!.email);
        Assert.Equal("tenant-demo", status.Settings!.tenantId);

        // Stopping the host ends the resumed monitoring: the gateway is pinged every 5 s.
        await agent.Host.StopAsync();
        Thread.Sleep(300);
        var pings = 0;
        agent.Service<IAgentBackgroundService>().PingLatencyUpdated += (_, _) => Interlocked.Increment(ref pings);
        Thread.Sleep(6000);
        Assert.Equal(0, pings);
    }

    [Fact]
    public async Task Logout_StopsMonitoring_AndClearsBufferStateAndSavedLogin()
    {
        await using var agent = await Agent.StartAsync();
        Agent.Login("demo");
        Agent.SendSyslog("<134>id=firewall pri=1 m=24 msg=\"Login denied\" usr=\"admin\" n=1");
        Agent.WaitFor(() => agent.Service<SyslogBuffer>().Snapshot().Count == 1);

        var response = Agent.Command<StatusResponse>("Logout");

        Assert.True(response.Success);
        Assert.False(Agent.Command<ServiceStatusResponse>("GetStatus").IsAuthenticated);
        Assert.Empty(Agent.Command<SyslogBufferResponse>("GetBufferedSyslog").Events!);
        Assert.Empty(Agent.Command<TenantSettingsResponse>("GetTenantSettings").Settings.devices);
        Assert.False(File.Exists(Agent.AuthFile));
        var alerts = Agent.Received("alert").Count;
        Agent.SendSyslog("<134>id=firewall pri=1 m=24 msg=\"Login denied\" usr=\"admin\" n=2");
        Thread.Sleep(1500);
        Assert.Equal(alerts, Agent.Received("alert").Count);
    }

    [Fact]
    public async Task Queries_AnswerConfigurationStatusSettingsAndBuffer()
    {
        await using var agent = await Agent.StartAsync();
        Agent.Login("demo");
        Agent.SendSyslog("<134>id=firewall pri=4 m=24 msg=\"Login denied\" usr=\"admin\" n=1");
        Agent.WaitFor(() => agent.Service<SyslogBuffer>().Snapshot().Count == 1);

        var configuration = Agent.Command<ConfigurationResponse>("GetConfiguration");
        Assert.StartsWith("http://127.0.0.1:", configuration.ServerUri);
        Assert.Equal(Agent.SyslogPort, configuration.SyslogPort);
        Assert.Equal("1.0", configuration.AgentAppVersion);
        Assert.Equal("Debug", configuration.LoggingLevel);
        var status = Agent.Command<ServiceStatusResponse>("GetStatus");
        Assert.True(status.IsAuthenticated);
        Assert.Equal("demo", status.User!.tenant);
        Assert.Equal("SonicWall", Agent.Command<TenantSettingsResponse>("GetTenantSettings").Settings.devices[1].friendlyName);
        var buffered = Agent.Command<SyslogBufferResponse>("GetBufferedSyslog").Events!;
        Assert.Equal("Warning", Assert.Single(buffered).Severity);
    }

    [Fact]
    public async Task CommandPipe_AnswersCommandsSentBackToBack()
    {
        await using var agent = await Agent.StartAsync();

        for (var i = 0; i < 100; i++)
        {
            Assert.False(Agent.Command<ServiceStatusResponse>("GetStatus").IsAuthenticated);
        }
    }

    [Fact]
    public async Task EventPipe_ReplaysTheBuffer_StreamsLive_AndEndsOnUnsubscribe()
    {
        await using var agent = await Agent.StartAsync();
        Agent.Login("demo");
        Agent.SendSyslog("<134>id=firewall pri=1 m=24 msg=\"First\" usr=\"admin\" n=1");
        Agent.WaitFor(() => agent.Service<SyslogBuffer>().Snapshot().Count == 1);

        using var events = Agent.Subscribe();
        Agent.WaitFor(() => events.Events("syslog").Count == 1);
        Agent.SendSyslog("<134>id=firewall pri=1 m=24 msg=\"Second\" usr=\"admin\" n=2");
        Agent.WaitFor(() => events.Events("syslog").Count == 2);
        Assert.Contains("First", events.Events("syslog")[0].Syslog!.RawMessage);
        Assert.Contains("Second", events.Events("syslog")[1].Syslog!.RawMessage);

        events.Send("UnSubscribeEvents");
        Agent.WaitFor(() => events.Ended);

        using var wrong = Agent.Subscribe("GetStatus");
        Agent.WaitFor(() => wrong.Ended);
        var reply = JsonConvert.DeserializeObject<StatusResponse>(Assert.Single(wrong.Lines))!;
        Assert.Equal("invalid_command", reply.Error!.error);
    }

    [Theory]
    [InlineData("demo", "<134>id=firewall sn=0017C5 time=\"2026-12-13 10:00:00\" fw=127.0.0.1 pri=2 c=32 m=24 msg=\"Administrator login denied\" usr=\"admin\" n=5", "SYSLOG_SONIC_FW", "24", "Critical", "User admin - Administrator login denied")]
    [InlineData("forti", "<189>date=2026-12-13 time=10:00:00 devname=\"FGT\" logid=\"0100032002\" type=\"event\" subtype=\"system\" level=\"alert\" msg=\"Administrator admin login failed\" ", "SYSLOG_FORTI_FW", "32002", "Alert", "Administrator admin login failed")]
    [InlineData("sophos", "<30>device=\"SFW\" date=2026-12-13 log_id=010302602001 log_type=\"Firewall\" priority=WARNING status=\"Deny\" ", "SYSLOG_SOPHOS_FW", "2001", "Warning", "")]
    public async Task Syslog_FromARegisteredEvent_ReachesServerBufferAndStream(string tenant, string message, string type, string eventId, string severity, string description)
    {
        await using var agent = await Agent.StartAsync();
        using var events = Agent.Subscribe();
        Assert.True(Agent.Login(tenant).Success);
        var alerts = Agent.Received("alert").Count(a => (string?)a["tenant"] == tenant);

        Agent.SendSyslog(message);

        Agent.WaitFor(() => events.Events("syslog").Count == 1);
        var alert = Agent.Received("alert").Where(a => (string?)a["tenant"] == tenant).Skip(alerts).Single()["body"]!;
        Assert.Equal(type, (string?)alert["communicationType"]);
        Assert.Equal(eventId, (string?)alert["eventId"]);
        Assert.Equal(description, (string?)alert["eventDesc"]);
        Assert.Equal(severity, events.Events("syslog")[0].Syslog!.Severity);
        Assert.Equal(severity, Assert.Single(agent.Service<SyslogBuffer>().Snapshot()).Severity);
    }

    [Fact]
    public async Task Syslog_OfADisabledOrUnknownEvent_IsDropped()
    {
        await using var agent = await Agent.StartAsync();
        Agent.Login("demo");
        var alerts = Agent.Received("alert").Count(a => (string?)a["body"]!["communicationType"] == "SYSLOG_SONIC_FW");

        Agent.SendSyslog("<134>id=firewall pri=6 m=1080 msg=\"VPN login\" n=1");
        Agent.SendSyslog("<134>id=firewall pri=6 m=999 msg=\"Other\" n=2");
        Thread.Sleep(1500);

        Assert.Empty(agent.Service<SyslogBuffer>().Snapshot());
        Assert.Equal(alerts, Agent.Received("alert").Count(a => (string?)a["body"]!["communicationType"] == "SYSLOG_SONIC_FW"));
    }

    [Fact]
    public async Task Syslog_AfterLogoutAndANewLogin_StillArrives()
    {
        await using var agent = await Agent.StartAsync();

        for (var i = 1; i <= 3; i++)
        {
            Agent.Login("demo");
            Agent.SendSyslog($"<134>id=firewall pri=1 m=24 msg=\"Login {i}\" usr=\"admin\" n={i}");
            Agent.WaitFor(() => agent.Service<SyslogBuffer>().Snapshot().Count == 1, 5);
            Agent.Command<StatusResponse>("Logout");
        }
    }

    [Fact]
    public async Task DevicePing_GivesLatencyEvents_AndAnUpAlert()
    {
        await using var agent = await Agent.StartAsync();
        using var events = Agent.Subscribe();
        var upAlerts = Agent.Received("alert").Count(a => (string?)a["body"]!["deviceId"] == "dev-gateway");

        Agent.Login("demo");

        Agent.WaitFor(() => events.Events("ping").Count > 0);
        var ping = events.Events("ping")[0].Ping!;
        Assert.Equal(0, ping.DeviceIndex);
        Assert.False(ping.IsDeviceDown);
        Agent.WaitFor(() => Agent.Received("alert").Count(a => (string?)a["body"]!["deviceId"] == "dev-gateway") > upAlerts);
        var alert = Agent.Received("alert").Last(a => (string?)a["body"]!["deviceId"] == "dev-gateway")["body"]!;
        Assert.Equal("ICMP_PING", (string?)alert["communicationType"]);
        Assert.Equal("1", (string?)alert["eventId"]);
    }

    [Fact]
    public async Task InternetStatus_IsStreamed()
    {
        await using var agent = await Agent.StartAsync();
        using var events = Agent.Subscribe();

        Agent.Login("demo");

        Agent.WaitFor(() => events.Events("internet").Count > 0);
        var internet = events.Events("internet")[0].Internet!;
        Assert.True(internet.IsUp);
        Assert.Equal("Internet Connection: Up", internet.Message);
    }
}
