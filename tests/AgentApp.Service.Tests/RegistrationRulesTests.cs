using AgentApp.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AgentApp.Service.Tests;

public class RegistrationRulesTests
{
    private static SettingsManager Manager(params Device[] devices)
    {
        var manager = new SettingsManager(NullLogger<SettingsManager>.Instance);
        manager.SetTenantSettings(new TenantSettings { devices = devices.ToList() });
        return manager;
    }

    private static Device Syslog(string ip, bool enabled, params (string Id, bool Enabled)[] events) => new Device
    {
        ipAddress = ip,
        communicationType = "SYSLOG_SONIC_FW",
        enabled = enabled,
        syslogEventSetting = new SyslogEventSetting
        {
            events = events.Select(e => new Event { eventId = e.Id, enabled = e.Enabled }).ToList()
        }
    };

    [Fact]
    public void SyslogEvent_CountsOnlyForAnEnabledEventOfAnEnabledDevice()
    {
        var manager = Manager(Syslog("10.0.0.1", true, ("24", true), ("1080", false)), Syslog("10.0.0.2", false, ("24", true)));

        Assert.True(manager.IsRegisteredDeviceAndSyslogEvent("10.0.0.1", 24));
        Assert.False(manager.IsRegisteredDeviceAndSyslogEvent("10.0.0.1", 1080));
        Assert.False(manager.IsRegisteredDeviceAndSyslogEvent("10.0.0.1", 25));
        Assert.False(manager.IsRegisteredDeviceAndSyslogEvent("10.0.0.2", 24));
        Assert.False(manager.IsRegisteredDeviceAndSyslogEvent("10.0.0.3", 24));
    }

    [Fact]
    public void SyslogDevice_IsFoundPastAPingDeviceOnTheSameAddress()
    {
        var ping = new Device { ipAddress = "10.0.0.1", communicationType = "ICMP_PING", enabled = true };
        var manager = Manager(ping, Syslog("10.0.0.1", true, ("24", true)));

        Assert.Equal(1, manager.GetDeviceIndex("10.0.0.1"));
        Assert.Equal("SYSLOG_SONIC_FW", manager.GetCommTypeSyslog("10.0.0.1"));
        Assert.Equal(-1, manager.GetDeviceIndex("10.0.0.9"));
        Assert.Equal("Error", manager.GetCommTypeSyslog("10.0.0.9"));
    }

    [Fact]
    public void PingDevice_IsEnabledOnlyWhenItsEntryIsEnabled()
    {
        var manager = Manager(new Device { ipAddress = "10.0.0.1", communicationType = "ICMP_PING", enabled = false },
            new Device { ipAddress = "10.0.0.2", communicationType = "ICMP_PING", enabled = true }, Syslog("10.0.0.3", true));

        Assert.False(manager.IsRegisteredICMPdeviceEnabled("10.0.0.1"));
        Assert.True(manager.IsRegisteredICMPdeviceEnabled("10.0.0.2"));
        Assert.False(manager.IsRegisteredICMPdeviceEnabled("10.0.0.3"));
        Assert.False(manager.IsRegisteredDeviceAcitve(0));
        Assert.False(manager.IsRegisteredDeviceAcitve(5));
    }
}
