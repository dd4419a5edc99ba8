using AgentApp.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AgentApp.Service
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Use the logger configured by CreateHostBuilder (do not override with a Console.Out logger).
            var host = CreateHostBuilder(args).Build();

            // Obtain the configured logger (this will be the file+EventLog logger configured in CreateHostBuilder)
            var loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();
            var logger = loggerFactory.CreateLogger("AgentApp.Service");

            // Ensure an initial entry appears so the log file is created immediately (helps diagnose startup issues)
            logger.LogInformation("AgentApp.Service starting (initial log entry to confirm logging is configured).");

            // Register lifetime callbacks to observe startup/shutdown transitions
            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            // These callbacks are registered before Run so that ApplicationStarted is not missed.
            lifetime.ApplicationStarted.Register(() => logger.LogInformation("AgentApp.Service started and host lifetime signaled ApplicationStarted."));
            lifetime.ApplicationStopping.Register(() => logger.LogInformation("AgentApp.Service stopping (ApplicationStopping)."));
            lifetime.ApplicationStopped.Register(() => logger.LogInformation("AgentApp.Service stopped (ApplicationStopped)."));

            // Run blocks until the host shuts down.
            host.Run(); // Run as service or interactive
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureLogging(logging =>
                {
                    // Use a dedicated log folder under ProgramData so the service (SYSTEM) and
                    // regular user sessions can both read/write logs. Ensure the folder exists.
                    var baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvtaRixAgentApp");
                    var logDir = Path.Combine(baseFolder, "Logs");
                    // A failure to create the folder or set its ACL is only written to Trace, and
                    // startup continues.
                    try
                    {
                        if (!Directory.Exists(logDir))
                        {
                            Directory.CreateDirectory(logDir);
                        }
                        // Grant Users modify rights on the log folder alone so UI (running as Users) can create files in it
                        GrantModifyAccessToUsers(logDir);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Failed to set directory permissions: " + ex.Message);
                    }

                    // Determine desired level
                    string levelStr = System.Configuration.ConfigurationManager.AppSettings["LogLevel"] ?? "Information";
                    // Case is ignored, and a missing or unparsable value falls back to
                    // Information. Numeric strings also parse.
                    var minLevel = Enum.TryParse<LogLevel>(levelStr, true, out var level) ? level : LogLevel.Information;

                    // This drops the console, debug and event log providers added by
                    // CreateDefaultBuilder. Any provider registered before this line would be
                    // lost, so all providers are added after it.
                    logging.ClearProviders();
                    // Set global minimum level
                    logging.SetMinimumLevel(minLevel);

                    // Write warnings and errors to the Windows Application event log
                    try
                    {
                        // Checking for or creating the source can throw without admin rights. The
                        // empty catch then skips event log output while file logging still goes
                        // ahead.
                        if (!EventLog.SourceExists("AgentApp.Service"))
                        {
                            EventLog.CreateEventSource("AgentApp.Service", "Application");
                        }
                        // Only Warning and above reach the event log, and the global minimum is
                        // applied first. With a minimum of Error, warnings never appear here.
                        logging.AddEventLog(new EventLogSettings
                        {
                            LogName = "Application",
                            SourceName = "AgentApp.Service",
                            Filter = (category, logLevel) => logLevel >= LogLevel.Warning
                        });
                    }
                    catch (Exception)
                    {
                    }

                    var logFilePath = Path.Combine(logDir, "AgentApp.Service.log");

                    // Add simple file logger with rolling files
                    logging.AddProvider(new SimpleFileLoggerProvider(logFilePath, minLevel, null, SimpleFileLoggerProvider.RollingInterval.Daily));

                    // Add separate log file specifically for Syslog receiver with Information level
                    var syslogLogFilePath = Path.Combine(logDir, "AgentApp.Service.Syslogs.log");

                    // Create a category filter that only allows logs from SyslogRaw category
                    Func<string, bool> categoryMatcher = category =>
                        category == "SyslogRaw";

                    // SetMinimumLevel above still applies to this provider. With LogLevel set to
                    // Warning, Information entries in SyslogRaw are dropped before they reach this
                    // file.
                    logging.AddProvider(new SimpleFileLoggerProvider(
                        syslogLogFilePath,
                        LogLevel.Information,
                        categoryMatcher,
                        SimpleFileLoggerProvider.RollingInterval.Daily));

                    // Write early diagnostic messages to the console
                    using var loggerFactory = LoggerFactory.Create(b => b.AddConsole());
                    // This throwaway factory writes only to the console and is disposed when the
                    // lambda ends. These lines never reach the file or event log.
                    var diagLogger = loggerFactory.CreateLogger("Startup");
                    diagLogger.LogInformation("Logging configured with minimum level: {LogLevel}", minLevel);
                    diagLogger.LogInformation("Log directory: {LogDir}", logDir);
                })
                .ConfigureServices((_, services) =>
                {
                    // This repeats the parsing in ConfigureLogging. Both must stay in step, or
                    // SettingsManager will report a different level from the one the providers
                    // use.
                    var levelStr = System.Configuration.ConfigurationManager.AppSettings["LogLevel"] ?? "Information";
                    var minLogLevel = Enum.TryParse<LogLevel>(levelStr, true, out var level) ? level : LogLevel.Information;

                    // Register Syslog buffer so both agent and Named Pipe handler can access it
                    services.AddSingleton<SyslogBuffer>();

                    // Register SettingsManager so it can be injected into background workers (applies LogLevel at startup)
                    services.AddSingleton(sp =>
                    {
                        // This runs on first resolution, so the level is applied when a worker
                        // first asks for SettingsManager.
                        var mgr = new SettingsManager(sp.GetRequiredService<ILogger<SettingsManager>>());
                        mgr.SetLogLevel(minLogLevel);
                        return mgr;
                    });

                    // Register AgentApp service and related hosted services
                    services.AddSingleton<IAgentBackgroundService, AgentBackgroundService>();
                    services.AddSingleton<BackgroundCoordinator>();
                    services.AddHostedService<AgentWorker>();
                    services.AddHostedService<NamedPipeCommandListener>();
                    services.AddHostedService<NamedPipeEventStream>();
                });
        }

        /// <summary>
        /// SetAccessRule replaces any existing Allow rules for Users on this folder instead of
        /// adding another one, so running this on every start does not pile up entries. The
        /// inheritance flags pass the rule on to log files and subfolders created later.
        /// </summary>
        private static void GrantModifyAccessToUsers(string path)
        {
            var dirInfo = new DirectoryInfo(path);
            var dirSecurity = dirInfo.GetAccessControl();

            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var accessRule = new FileSystemAccessRule(
                usersSid,
                FileSystemRights.ReadAndExecute | FileSystemRights.ListDirectory | FileSystemRights.Write | FileSystemRights.Modify | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            dirSecurity.SetAccessRule(accessRule);
            dirInfo.SetAccessControl(dirSecurity);
        }
    }
}
