// Stand-in for System.Management (WMI) on systems other than Windows, where the real package
// throws PlatformNotSupportedException. It holds only the members that SettingsManager calls and
// answers the WMI classes queried there from the machine's own files: the kernel's processor and
// memory information, the OS release file, the machine id and the host name.
namespace System.Management;

public class ManagementObject
{
    internal ManagementObject(Dictionary<string, object> values)
    {
        Properties = new PropertyDataCollection(values);
    }

    public PropertyDataCollection Properties { get; }

    public object this[string propertyName] => Properties[propertyName].Value;
}

public class PropertyDataCollection
{
    private readonly Dictionary<string, object> values;

    internal PropertyDataCollection(Dictionary<string, object> values)
    {
        this.values = values;
    }

    public PropertyData this[string propertyName] =>
        values.TryGetValue(propertyName, out var value)
            ? new PropertyData(value)
            : throw new ArgumentException("Not found: " + propertyName, nameof(propertyName));
}

public class PropertyData
{
    internal PropertyData(object value)
    {
        Value = value;
    }

    public object Value { get; }
}

public class ManagementObjectCollection : IEnumerable<ManagementObject>
{
    private readonly List<ManagementObject> objects;

    internal ManagementObjectCollection(List<ManagementObject> objects)
    {
        this.objects = objects;
    }

    public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();

    Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ManagementClass
{
    private readonly string path;

    public ManagementClass(string path)
    {
        this.path = path;
    }

    public ManagementObjectCollection GetInstances() => LocalMachine.Instances(path);
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly string query;

    public ManagementObjectSearcher(string queryString)
    {
        query = queryString;
    }

    /// <summary>
    /// Runs "SELECT ... FROM Class"; every property of the class is returned whatever the list.
    /// </summary>
    public ManagementObjectCollection Get()
    {
        var from = query.LastIndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
        if (from < 0)
        {
            throw new ArgumentException("Unsupported query: " + query);
        }
        return LocalMachine.Instances(query.Substring(from + 6).Trim());
    }

    public void Dispose()
    {
    }
}

internal static class LocalMachine
{
    internal static ManagementObjectCollection Instances(string className)
    {
        var values = className.ToLowerInvariant() switch
        {
            "win32_processor" => new Dictionary<string, object>
            {
                ["Name"] = ReadField("/proc/cpuinfo", "model name", ':')
                    ?? Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                ["SystemName"] = Environment.MachineName
            },
            "win32_computersystemproduct" => new Dictionary<string, object>
            {
                ["UUID"] = Guid.ParseExact(File.ReadAllText("/etc/machine-id").Trim(), "N").ToString().ToUpperInvariant()
            },
            "win32_operatingsystem" => new Dictionary<string, object>
            {
                ["Caption"] = ReadField("/etc/os-release", "PRETTY_NAME", '=')?.Trim('"') ?? "Linux",
                ["Version"] = File.ReadAllText("/proc/sys/kernel/osrelease").Trim(),
                // In KB, as WMI gives it.
                ["TotalVisibleMemorySize"] = ulong.Parse(ReadField("/proc/meminfo", "MemTotal", ':')!.Split(' ')[0])
            },
            _ => throw new ArgumentException("Invalid class: " + className)
        };
        return new ManagementObjectCollection(new List<ManagementObject> { new ManagementObject(values) });
    }

    private static string? ReadField(string file, string key, char separator)
    {
        foreach (var line in File.ReadLines(file))
        {
            var at = line.IndexOf(separator);
            if (at > 0 && line.Substring(0, at).Trim() == key)
            {
                return line.Substring(at + 1).Trim();
            }
        }
        return null;
    }
}
