using AgentApp.Core; // for SimpleFileLoggerProvider
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Configuration;

namespace AgentApp.UI;

static class Program
{
    // Expose a logger factory for forms
    public static ILoggerFactory LoggerFactory { get; set; } = null!;

    [STAThread]
    static void Main()
    {
        // The provider is built before anything else so that even the single-instance refusal
        // below is written to the log file.
        var serviceProvider = ConfigureServices();
        LoggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
        var logger = LoggerFactory.CreateLogger("Startup");

        // Prove logging works on startup
        logger.LogInformation("AgentApp.UI starting (initial log entry to confirm logging is configured).");

        // Single‑instance guard
        using var single = new Mutex(initiallyOwned: true, @"Local\AgentApp.UI.SingleInstance", out bool createdNew);
        // The mutex name is in the Local namespace, so the guard holds per user session; another
        // session can run its own copy.
        if (!createdNew)
        {
            logger.LogWarning("Another UI instance detected; exiting.");
            MessageBox.Show("AgentApp is already running. Close the other instance to open a new one.", "Already running", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // GDI scaling is used instead of per-monitor awareness, so the fixed pixel layouts in
        // forms are scaled as bitmaps by the system rather than re-laid out.
#if NET
        Application.SetHighDpiMode(HighDpiMode.DpiUnawareGdiScaled);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // These handlers only log; a UI thread exception is then swallowed by the ThreadException
        // subscription and the message loop keeps running.
        Application.ThreadException += (_, e) => logger.LogError(e.Exception, "Unhandled UI thread exception");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => logger.LogError(e.ExceptionObject as Exception, "Unhandled domain exception");
        Application.ApplicationExit += (_, _) => logger.LogInformation("Application exit initiated");

        try
        {
            logger.LogInformation("Creating MainForm and starting application");
            var settingsService = serviceProvider.GetRequiredService<ISettingsService>();
            Application.Run(new MainForm(serviceProvider.GetRequiredService<ILogger<MainForm>>(), settingsService));
            logger.LogInformation("MainForm exited normally");
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside Application.Run also land here, not just those before it;
            // rethrowing keeps the process failing after the entry is written.
            logger.LogCritical(ex, "Fatal exception before Application.Run");
            throw;
        }
    }

    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        ConfigureLogging(services);
        services.AddSingleton<ISettingsService, SettingsServiceClient>();
        return services.BuildServiceProvider();
    }

    private static void ConfigureLogging(ServiceCollection services)
    {
        services.AddLogging(logging =>
        {
            // Log level (config)
            var lvl = ConfigurationManager.AppSettings["LogLevel"] ?? "Information";
            // An unknown or misspelled LogLevel value falls back to Information instead of failing
            // startup; parsing ignores case.
            var level = Enum.TryParse(lvl, true, out LogLevel minLevel) ? minLevel : LogLevel.Information;

            // Clear and set file as the only provider
            logging.ClearProviders();
            // The same level is passed to the file provider too, so both the logging pipeline and
            // the provider filter at it.
            logging.SetMinimumLevel(level);

            // Master log folder
            var masterLogFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvtaRixAgentApp", "Logs");

            // File provider -> C:\ProgramData\EvtaRixAgentApp\Logs\AgentApp.UI.log
            logging.AddProvider(new SimpleFileLoggerProvider(
                path: System.IO.Path.Combine(masterLogFolder, "AgentApp.UI.log"),
                minLevel: level,
                categoryFilter: null,
                rolling: SimpleFileLoggerProvider.RollingInterval.Daily));
        });
    }
}
