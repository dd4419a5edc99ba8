using System;
using System.Linq;
using System.Windows.Forms;
using AgentApp.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AgentApp.UI.Tests;

[Collection("service")]
public class MainFormTests
{
    public MainFormTests()
    {
        ServiceControlClient.SendLogout();
    }

    private static MainForm OpenMainForm()
    {
        var main = new MainForm(NullLogger<MainForm>.Instance, new SettingsServiceClient(NullLogger<SettingsServiceClient>.Instance));
        main.Show();
        Application.DoEvents();
        return main;
    }

    private static ToolStripMenuItem Menu(MainForm main, string name) => Ui.Field<ToolStripMenuItem>(main, name);

    private static string Text(Form form, string label) => Ui.Field<Control>(form, label).Text;

    private static void LogIn(MainForm main, string password = "agent-pass") =>
        Ui.WithDialog<UserLogin>(() => Menu(main, "loginMenuItem").PerformClick(), login =>
        {
            Ui.Field<TextBox>(login, "emailBox").Text = "admin@example.com";
            Ui.Field<TextBox>(login, "passwordBox").Text = password;
            Ui.Field<TextBox>(login, "tenantBox").Text = "demo";
            Ui.Click(login, "okButton");
        });

    [Fact]
    public void MainWindow_OpensLoggedOut_WithLoginEnabled()
    {
        using var main = OpenMainForm();

        Assert.Equal("Not logged in", Text(main, "lblUser"));
        Assert.True(Menu(main, "loginMenuItem").Enabled);
        Assert.False(Menu(main, "logoutMenuItem").Enabled);
        main.Close();
    }

    [Fact]
    public void MainWindow_ShowsALoginTheServiceAlreadyHolds()
    {
        Assert.True(ServiceControlClient.Authenticate(new LoginRequest { email = "admin@example.com", password = "agent-pass", tenant = "demo" }).Success);
        RunningService.SendSyslog("<134>id=firewall pri=1 m=24 msg=\"Buffered\" usr=\"admin\" n=1");
        Ui.WaitFor(() => ServiceControlClient.FetchBufferedSyslog().Count == 1);

        using var main = OpenMainForm();

        Assert.Equal("Logged in: admin@example.com (demo)", Text(main, "lblUser"));
        Assert.False(Menu(main, "loginMenuItem").Enabled);
        Assert.Equal(2, Ui.Field<ListView>(main, "lvDevices").Items.Count);
        // The event pipe replays the buffer that the window has already shown.
        var syslog = Ui.Field<ListView>(main, "lvSyslog");
        Ui.WaitFor(() => Ui.Field<System.Collections.Generic.List<SyslogEventInfo>>(main, "pendingReplay").Count == 0);
        Assert.Single(syslog.Items);
        main.Close();
    }

    [Fact]
    public void LoginDialog_ShowsItsMessages_AndCancelEnablesLoginAgain()
    {
        using var main = OpenMainForm();
        string? invalidEmail = null, missingPassword = null;
        var loginEnabledWhileOpen = true;

        Ui.WithDialog<UserLogin>(() => Menu(main, "loginMenuItem").PerformClick(), login =>
        {
            loginEnabledWhileOpen = Menu(main, "loginMenuItem").Enabled;
            Ui.Field<TextBox>(login, "emailBox").Text = "not-an-email";
            Ui.Click(login, "okButton");
            invalidEmail = Text(login, "lblSystemStatus");
            Ui.Field<TextBox>(login, "emailBox").Text = "admin@example.com";
            Ui.Field<TextBox>(login, "tenantBox").Text = "demo";
            Ui.Click(login, "okButton");
            missingPassword = Text(login, "lblSystemStatus");
            Ui.Click(login, "cancelButton");
        });

        Assert.False(loginEnabledWhileOpen);
        Assert.Equal("Invalid email address!", invalidEmail);
        Assert.Equal("Email address, password, and tenant information are required!", missingPassword);
        Assert.True(Menu(main, "loginMenuItem").Enabled);
        Assert.Equal("Not logged in", Text(main, "lblUser"));
        main.Close();
    }

    [Fact]
    public void Login_ShowsTheUserTheDevicesAndTheLiveEvents()
    {
        using var main = OpenMainForm();

        LogIn(main);

        Assert.Equal("Logged in: admin@example.com (demo)", Text(main, "lblUser"));
        Assert.False(Menu(main, "loginMenuItem").Enabled);
        var devices = Ui.Field<ListView>(main, "lvDevices");
        Assert.Equal(new[] { "Gateway", "SonicWall" }, devices.Items.Cast<ListViewItem>().Select(i => i.Text));
        RunningService.SendSyslog("<134>id=firewall pri=1 m=24 msg=\"Administrator login denied\" usr=\"admin\" n=1");
        var syslog = Ui.Field<ListView>(main, "lvSyslog");
        Ui.WaitFor(() => syslog.Items.Count == 1);
        Assert.Equal(new[] { "SonicWall", "127.0.0.1", "Alert" }, syslog.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text));
        Ui.WaitFor(() => devices.Items[0].SubItems[4].Text == "Up");
        Ui.WaitFor(() => Text(main, "lblInternet") == "Internet Connection: Up", 75);
        main.Close();
    }

    [Fact]
    public void Dialogs_OpenWithTheirContent()
    {
        using var main = OpenMainForm();
        LogIn(main);
        int tabs = 0;
        string? server = null, port = null, disclaimer = null;
        bool logo = false;

        Ui.WithDialog<RegisteredDevices>(() => Menu(main, "registeredDevicesMenuItem").PerformClick(), form =>
        {
            tabs = Ui.Field<TabControl>(form, "tabDevices").TabCount;
            form.Close();
        });
        Ui.WithDialog<AppSettingsForm>(() => Menu(main, "appSettingsMenuItem").PerformClick(), form =>
        {
            server = Text(form, "lblServerValue");
            port = Text(form, "lblSyslogPortValue");
            form.Close();
        });
        Ui.WithDialog<HelpAbout>(() => Menu(main, "aboutMenuItem").PerformClick(), form =>
        {
            disclaimer = Text(form, "rtLegalDisclaimer");
            logo = Ui.Field<PictureBox>(form, "pbLogo").Image != null;
            form.Close();
        });

        Assert.Equal(2, tabs);
        Assert.Equal("http://127.0.0.1:5080", server);
        Assert.Equal("514", port);
        Assert.False(string.IsNullOrWhiteSpace(disclaimer));
        Assert.True(logo);
        main.Close();
    }

    [Fact]
    public void Logout_ReturnsToTheLoggedOutState()
    {
        using var main = OpenMainForm();
        LogIn(main);

        Menu(main, "logoutMenuItem").PerformClick();

        Assert.Equal("Not logged in", Text(main, "lblUser"));
        Assert.True(Menu(main, "loginMenuItem").Enabled);
        Assert.Empty(Ui.Field<ListView>(main, "lvDevices").Items);
        Assert.False(ServiceControlClient.FetchStatus().IsAuthenticated);
        main.Close();
    }
}

public class ServiceStoppedTests
{
    [Fact]
    public void WithTheServiceStopped_TheConnectionErrorShows()
    {
        Ui.UseNullLoggers();
        string? caption = null;

        Ui.WithDialog<Form>(() =>
        {
            using var main = new MainForm(NullLogger<MainForm>.Instance, new SettingsServiceClient(NullLogger<SettingsServiceClient>.Instance));
            main.Show();
            main.Close();
        }, box =>
        {
            caption = box.Text;
            box.Close();
        }, form => form.Text == "Connection Error");

        Assert.Equal("Connection Error", caption);
    }
}
