/*
 * Tenant configuration tree: a tenant id, a settings version and a list of devices. Each device
 * carries syslog event toggles and ping probing settings. Every list and nested settings object
 * starts as an empty instance, so a newly constructed object has no null collections or
 * sub-objects.
 */
using System.Collections.Generic;

namespace AgentApp.Core
{
    public class TenantSettings
    {
        public string? tenantId { get; set; }
        public string? settingsVersion { get; set; }
        public List<Device> devices { get; set; } = new();
    }

    public class Device
    {
        public string? deviceId { get; set; }             // ✅ ป้องกัน null
        public string? friendlyName { get; set; }         // ✅
        public string? ipAddress { get; set; }            // ✅
        public string? communicationType { get; set; }        // ✅
        public string? communicationTypeText { get; set; }    // ✅
        public bool enabled { get; set; }

        public SyslogEventSetting syslogEventSetting { get; set; } = new();
        public PingEventSetting pingEventSetting { get; set; } = new();
    }

    public class SyslogEventSetting
    {
        public List<Event> events { get; set; } = new();
    }

    /// <summary>
    /// One Event type serves both the syslog and the ping event lists.
    /// </summary>
    public class Event
    {
        public string? eventId { get; set; }   // ✅
        public string? eventText { get; set; } // ✅
        public bool enabled { get; set; }
    }
    public class PingEventSetting
    {
        /// <summary>
        /// The probe interval in seconds and both interval counts default to 0.
        /// </summary>
        public int probeIntervalInSec { get; set; }
        public int successfulIntervalCount { get; set; }
        public int missedIntervalCount { get; set; }
        public List<Event> events { get; set; } = new();
    }
}
