using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentApp.UI.Tests;

/// <summary>
/// Starts the stand-in cloud server and the service as the README does, with the shipped configs
/// (server on 127.0.0.1:5080, syslog on UDP 514), and stops them at the end.
/// </summary>
public sealed class RunningService : IDisposable
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    private readonly Process server;
    private readonly Process service;

    public RunningService()
    {
        Ui.UseNullLoggers();
        File.Delete("/usr/share/EvtaRixAgentApp/Login/auth.dat");
        File.Delete("/tmp/CoreFxPipe_" + AgentApp.Core.IPCConfiguration.BackgroundCommandPipeName);
        server = Start($"stubs/CloudServer/bin/{Configuration}/net10.0/CloudServer.dll",
            "--urls http://127.0.0.1:5080 --received " + Path.Combine(Path.GetTempPath(), "agentapp-ui-tests-received.jsonl"));
        Thread.Sleep(2000);
        service = Start($"001_AgentAppService/bin/{Configuration}/net10.0/AgentApp.Service.dll", string.Empty);
        Ui.WaitFor(() => File.Exists("/tmp/CoreFxPipe_" + AgentApp.Core.IPCConfiguration.BackgroundCommandPipeName));
        Thread.Sleep(1000);
    }

    private static Process Start(string dll, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(Root, dll) + " " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static void SendSyslog(string message)
    {
        using var udp = new UdpClient();
        var bytes = Encoding.ASCII.GetBytes(message);
        udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 514));
    }

    public void Dispose()
    {
        foreach (var process in new[] { service, server })
        {
            process.Kill();
            process.WaitForExit(10000);
        }
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<RunningService>
{
}

public static class Ui
{
    public static void UseNullLoggers() =>
        typeof(MainForm).Assembly.GetType("AgentApp.UI.Program")!.GetProperty("LoggerFactory")!
            .SetValue(null, NullLoggerFactory.Instance);

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    public static void Click(object form, string button) => Field<Button>(form, button).PerformClick();

    /// <summary>
    /// Pumps the message loop until the condition holds.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
            {
                throw new TimeoutException("Condition not met in time.");
            }
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Runs open, which shows a modal dialog, and hands the first shown form that matches to use,
    /// which must close it.
    /// </summary>
    public static void WithDialog<T>(Action open, Action<T> use, Func<T, bool>? match = null) where T : Form
    {
        Exception? error = null;
        EventHandler? idle = null;
        idle = (_, _) =>
        {
            var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
            if (dialog == null)
            {
                return;
            }
            Application.Idle -= idle;
            try
            {
                use(dialog);
            }
            catch (Exception ex)
            {
                error = ex;
                dialog.Close();
            }
        };
        Application.Idle += idle;
        open();
        Application.Idle -= idle;
        if (error != null)
        {
            throw error;
        }
    }
}
