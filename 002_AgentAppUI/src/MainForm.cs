using AgentApp.Core;
using Microsoft.Extensions.Logging;

namespace AgentApp.UI;

/// <summary>
/// Main window. It shows the logged-in user, the tenant's devices with their ping state, the
/// internet status and the syslog events that the service streams over the event pipe.
/// </summary>
public partial class MainForm : Form
{
    private readonly ILogger<MainForm> logger;
    private readonly ISettingsService setManager;
    private TenantSettings tenantSettings = new TenantSettings();
    private CancellationTokenSource? eventsCts;
    // Events shown from GetBufferedSyslog; the event pipe replays them once when it subscribes.
    private readonly List<SyslogEventInfo> pendingReplay = new List<SyslogEventInfo>();
    private bool loggedIn;

    public MainForm(ILogger<MainForm> logger, ISettingsService manager)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.setManager = manager ?? throw new ArgumentNullException(nameof(manager));
        InitializeComponent();
        ShowLoggedOut();
    }

    /// <summary>
    /// A service that resumed a saved login is shown as logged in; a null status means the
    /// service is not running, and ServiceControlClient has already shown its connection error.
    /// </summary>
    private void MainForm_Load(object? sender, EventArgs e)
    {
        var status = setManager.GetServiceStatus();
        if (status != null && status.IsAuthenticated)
        {
            logger.LogInformation("Service already holds a login; showing it.");
            OnLoginCompleted();
        }
    }

    /// <summary>
    /// Called by UserLogin after a successful login, and at start for a resumed login.
    /// </summary>
    public void OnLoginCompleted()
    {
        loggedIn = true;
        FileMenuLoginEnable(false);
        logoutMenuItem.Enabled = true;
        var user = setManager.GetAuthInfo();
        lblUser.Text = "Logged in: " + user?.email + " (" + user?.tenant + ")";
        ShowDevices(setManager.GetTenantSettings());

        lvSyslog.Items.Clear();
        pendingReplay.Clear();
        foreach (var syslog in setManager.GetBufferedSyslog())
        {
            pendingReplay.Add(syslog);
            AddSyslog(syslog);
        }

        StartListening();
    }

    public void FileMenuLoginEnable(bool enable)
    {
        loginMenuItem.Enabled = enable;
    }

    private void StartListening()
    {
        StopListening();
        eventsCts = new CancellationTokenSource();
        _ = ServiceControlClient.ListenForEventsAsync(
            syslog => OnUi(() =>
            {
                if (!pendingReplay.Remove(syslog))
                {
                    AddSyslog(syslog);
                }
            }),
            ping => OnUi(() => ShowPing(ping)),
            internet => OnUi(() =>
            {
                lblInternet.Text = internet.Message;
                lblInternet.ForeColor = internet.IsUp ? Color.Green : Color.Red;
            }),
            status => OnUi(() =>
            {
                lblStatusMessage.Text = status.Message;
                lblStatusMessage.ForeColor = status.IsError ? Color.Red : SystemColors.ControlText;
            }),
            settings => OnUi(() =>
            {
                setManager.SetTenantSettings(settings);
                ShowDevices(settings);
            }),
            eventsCts.Token);
    }

    private void StopListening()
    {
        ServiceControlClient.UnsubscribeEvents();
        eventsCts?.Cancel();
        eventsCts = null;
    }

    /// <summary>
    /// The listener runs on a pool thread, so its updates are posted to the UI thread.
    /// </summary>
    private void OnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        BeginInvoke(action);
    }

    private void ShowLoggedOut()
    {
        loggedIn = false;
        FileMenuLoginEnable(true);
        logoutMenuItem.Enabled = false;
        lblUser.Text = "Not logged in";
        lblInternet.Text = string.Empty;
        lblStatusMessage.Text = string.Empty;
        tenantSettings = new TenantSettings();
        lvDevices.Items.Clear();
        lvSyslog.Items.Clear();
        pendingReplay.Clear();
    }

    private void ShowDevices(TenantSettings settings)
    {
        tenantSettings = settings ?? new TenantSettings();
        lvDevices.Items.Clear();
        foreach (var device in tenantSettings.devices ?? new List<Device>())
        {
            lvDevices.Items.Add(new ListViewItem(new[]
            {
                device.friendlyName ?? string.Empty, device.ipAddress ?? string.Empty,
                device.communicationTypeText ?? device.communicationType ?? string.Empty, string.Empty, string.Empty
            }));
        }
    }

    private void ShowPing(PingLatencyUpdate ping)
    {
        if (ping.DeviceIndex < 0 || ping.DeviceIndex >= lvDevices.Items.Count)
        {
            return;
        }
        var row = lvDevices.Items[ping.DeviceIndex];
        row.SubItems[3].Text = ping.Latency.ToString();
        row.SubItems[4].Text = ping.IsDeviceDown ? "Down" : "Up";
        row.ForeColor = ping.IsDeviceDown ? Color.Red : Color.Green;
    }

    private void AddSyslog(SyslogEventInfo syslog)
    {
        var devices = tenantSettings.devices;
        var name = devices != null && syslog.DeviceIndex >= 0 && syslog.DeviceIndex < devices.Count
            ? devices[syslog.DeviceIndex].friendlyName : null;
        lvSyslog.Items.Add(new ListViewItem(new[]
        {
            name ?? string.Empty, syslog.DeviceIp, syslog.Severity, syslog.DisplayMessage
        }));
    }

    private void loginMenuItem_Click(object? sender, EventArgs e)
    {
        FileMenuLoginEnable(false);
        using var login = new UserLogin(Program.LoggerFactory.CreateLogger<UserLogin>(), setManager, this);
        login.ShowDialog(this);
        // Closing the dialog with its title bar button does not go through Cancel.
        FileMenuLoginEnable(!loggedIn);
    }

    private void logoutMenuItem_Click(object? sender, EventArgs e)
    {
        StopListening();
        var response = setManager.Logout();
        if (!response.Success)
        {
            lblStatusMessage.Text = response.Error?.errorMessage ?? "Logout failed.";
            lblStatusMessage.ForeColor = Color.Red;
            return;
        }
        ShowLoggedOut();
    }

    private void exitMenuItem_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private void registeredDevicesMenuItem_Click(object? sender, EventArgs e)
    {
        using var form = new RegisteredDevices(Program.LoggerFactory.CreateLogger<RegisteredDevices>(), setManager);
        form.ShowDialog(this);
    }

    private void appSettingsMenuItem_Click(object? sender, EventArgs e)
    {
        using var form = new AppSettingsForm(setManager);
        form.ShowDialog(this);
    }

    private void aboutMenuItem_Click(object? sender, EventArgs e)
    {
        using var form = new HelpAbout(setManager);
        form.ShowDialog(this);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        StopListening();
        base.OnFormClosing(e);
    }
}
