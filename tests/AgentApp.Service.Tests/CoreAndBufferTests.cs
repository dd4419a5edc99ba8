using AgentApp.Core;
using Microsoft.Extensions.Logging;
using Xunit;

namespace AgentApp.Service.Tests;

public class CoreAndBufferTests
{
    [Fact]
    public void FileLogger_Daily_WritesToADatedFile_AndFiltersLevelAndCategory()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using (var provider = new SimpleFileLoggerProvider(Path.Combine(folder, "Agent.log"), LogLevel.Information,
            category => category != "Hidden", SimpleFileLoggerProvider.RollingInterval.Daily))
        {
            provider.CreateLogger("Shown").LogInformation("kept line");
            provider.CreateLogger("Shown").LogDebug("below level");
            provider.CreateLogger("Hidden").LogWarning("other category");
        }

        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.Equal($"Agent_{DateTime.Now:yyyyMMdd}.log", Path.GetFileName(file));
        var line = Assert.Single(File.ReadAllLines(file));
        Assert.Contains("Information Shown 0 kept line", line);
    }

    [Fact]
    public void SyslogBuffer_KeepsTheNewestUpToItsCapacity()
    {
        var buffer = new SyslogBuffer(capacity: 3);

        for (var i = 1; i <= 5; i++)
        {
            buffer.Add(new SyslogEventInfo(0, "127.0.0.1", "Alert", "message " + i, "raw " + i));
        }

        Assert.Equal(new[] { "message 3", "message 4", "message 5" }, buffer.Snapshot().Select(e => e.DisplayMessage));
        buffer.Clear();
        Assert.Empty(buffer.Snapshot());
    }
}
