/*
 * Shows a read-only, tabbed view of the tenant's registered devices, with all content built once
 * when the form is constructed. The constructor stores the settings service, runs the designer
 * layout that creates the tab control and Close button, then calls CreateContent. CreateContent
 * reads tenant settings and counts from the service and adds one tab of labels per device. Each
 * tab shows name, IP, communication type and enabled state, then either three ping settings for
 * ICMP_PING devices or a table of syslog events for any other type. Nothing is written back to the
 * settings service.
 */
using Microsoft.Extensions.Logging;

namespace AgentApp.UI;

using AgentApp.Core;

public class RegisteredDevices : Form
{
    private readonly ILogger<RegisteredDevices> logger;
    /// <summary>
    /// Source of the tenant settings, the device count and the per-device event counts that
    /// CreateContent uses to size its label arrays.
    /// </summary>
    private readonly ISettingsService setManager;
    private System.ComponentModel.IContainer components = null!;
    private TabControl tabDevices = null!;
    private Button cancelButton = null!;
    /// <summary>
    /// Starts as an empty object so the field is non-null until CreateContent replaces it with the
    /// service's copy.
    /// </summary>
    private TenantSettings tenantSettings = new TenantSettings();

    /// <summary>
    /// InitializeComponent must run before CreateContent, because CreateContent adds pages to
    /// tabDevices, which is unset until the designer code creates it.
    /// </summary>
    public RegisteredDevices(ILogger<RegisteredDevices> logger, ISettingsService manager)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.setManager = manager ?? throw new ArgumentNullException(nameof(manager));
        InitializeComponent();

        CreateContent();
    }

    /// <summary>
    /// Fixed pixel layout: titles sit at x=20 and values at x=130, with rows 20 px apart starting
    /// at y=20, so the four base rows land at y=20, 40, 60 and 80 and the type-specific section
    /// starts at y=120.
    /// </summary>
    private void CreateContent()
    {
        tenantSettings = setManager.GetTenantSettings();
        // This count sizes every per-device label array, and those arrays are indexed by the
        // device's position in tenantSettings.devices, so the count must be at least the length of
        // that list.
        int devCount = setManager.GetDeviceCountTenant();

        Label[] lblDeviceNameTitle = new Label[devCount];
        Label[] lblDeviceName = new Label[devCount];
        Label[] lblIP = new Label[devCount];
        Label[] lblIPTitle = new Label[devCount];
        Label[] lblCommTitle = new Label[devCount];
        Label[] lblComm = new Label[devCount];
        Label[] lblEnabledTitle = new Label[devCount];
        Label[] lblEnabled = new Label[devCount];
        // One font instance is shared by every label the method creates.
        Font ft = new Font("Arial", 9.0f);
        int i = 0;
        // With no device list the tab control stays empty and the form shows only the Close
        // button.
        if (tenantSettings.devices is not null)
        {
            foreach (Device dev in tenantSettings.devices)
            {
                // Tab titles are one-based, so the first device (i = 0) gets the tab "Device-1".
                TabPage tabDevice = new TabPage("Device-" + (i + 1).ToString());
                tabDevice.AutoScroll = true;
                tabDevices.TabPages.Add(tabDevice);
                // Because pages are added only here, in order, index i is the page just added.
                tabDevices.TabPages[i].BackColor = SystemColors.Control;
                lblDeviceNameTitle[i] = new Label();
                lblDeviceNameTitle[i].Text = "Device Name:";
                lblDeviceNameTitle[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblDeviceNameTitle[i].AutoSize = true;
                lblDeviceNameTitle[i].Font = ft;
                lblDeviceNameTitle[i].Location = new System.Drawing.Point(20, 20);
                tabDevice.Controls.Add(lblDeviceNameTitle[i]);
                lblIPTitle[i] = new Label();
                lblIPTitle[i].Text = "IP Address:";
                lblIPTitle[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblIPTitle[i].AutoSize = true;
                lblIPTitle[i].Font = ft;
                lblIPTitle[i].Location = new System.Drawing.Point(20, 40);
                tabDevice.Controls.Add(lblIPTitle[i]);
                lblCommTitle[i] = new Label();
                lblCommTitle[i].Text = "Comm Type:";
                lblCommTitle[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblCommTitle[i].AutoSize = true;
                lblCommTitle[i].Font = ft;
                lblCommTitle[i].Location = new System.Drawing.Point(20, 60);
                tabDevice.Controls.Add(lblCommTitle[i]);
                lblEnabledTitle[i] = new Label();
                lblEnabledTitle[i].Text = "Enabled:";
                lblEnabledTitle[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblEnabledTitle[i].AutoSize = true;
                lblEnabledTitle[i].Font = ft;
                lblEnabledTitle[i].Location = new System.Drawing.Point(20, 80);
                tabDevice.Controls.Add(lblEnabledTitle[i]);
                lblDeviceName[i] = new Label();
                lblDeviceName[i].Text = dev.friendlyName;
                lblDeviceName[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblDeviceName[i].AutoSize = true;
                lblDeviceName[i].Font = ft;
                lblDeviceName[i].Location = new System.Drawing.Point(130, 20);
                tabDevice.Controls.Add(lblDeviceName[i]);
                lblIP[i] = new Label();
                lblIP[i].Text = dev.ipAddress;
                lblIP[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblIP[i].AutoSize = true;
                lblIP[i].Font = ft;
                lblIP[i].Location = new System.Drawing.Point(130, 40);
                tabDevice.Controls.Add(lblIP[i]);
                lblComm[i] = new Label();
                lblComm[i].Text = dev.communicationTypeText;
                lblComm[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblComm[i].AutoSize = true;
                lblComm[i].Font = ft;
                lblComm[i].Location = new System.Drawing.Point(130, 60);
                tabDevice.Controls.Add(lblComm[i]);
                lblEnabled[i] = new Label();
                // Enabled state is shown as a green "Yes" or a red "No"; the same pattern is used
                // for each syslog event row.
                lblEnabled[i].Text = dev.enabled ? "Yes" : "No";
                lblEnabled[i].ForeColor = dev.enabled ? System.Drawing.Color.Green : System.Drawing.Color.Red;
                lblEnabled[i].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                lblEnabled[i].AutoSize = true;
                lblEnabled[i].Font = ft;
                lblEnabled[i].Location = new System.Drawing.Point(130, 80);
                tabDevice.Controls.Add(lblEnabled[i]);
                // An exact, case-sensitive match; any other communication type, null included,
                // takes the syslog branch.
                if (dev.communicationType == "ICMP_PING")
                {
                    // Ping values go in a second column at x=200 rather than 130, since these
                    // title labels are longer than the base ones.
                    PingEventSetting pingSetting = dev.pingEventSetting;
                    Label[] lblPingSettings = new Label[3];
                    Label[] lblPingSettingsValue = new Label[3];
                    lblPingSettings[0] = new Label();
                    lblPingSettings[0].Text = "Probe Interval (In Sec):";
                    lblPingSettings[0].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    lblPingSettings[0].AutoSize = true;
                    lblPingSettings[0].Font = ft;
                    lblPingSettings[0].Location = new System.Drawing.Point(20, 120);
                    tabDevice.Controls.Add(lblPingSettings[0]);
                    lblPingSettings[1] = new Label();
                    lblPingSettings[1].Text = "Missed Interval Count:";
                    lblPingSettings[1].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    lblPingSettings[1].AutoSize = true;
                    lblPingSettings[1].Font = ft;
                    lblPingSettings[1].Location = new System.Drawing.Point(20, 140);
                    tabDevice.Controls.Add(lblPingSettings[1]);
                    lblPingSettings[2] = new Label();
                    lblPingSettings[2].Text = "Successful Interval Count:";
                    lblPingSettings[2].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    lblPingSettings[2].AutoSize = true;
                    lblPingSettings[2].Font = ft;
                    lblPingSettings[2].Location = new System.Drawing.Point(20, 160);
                    tabDevice.Controls.Add(lblPingSettings[2]);
                    lblPingSettingsValue[0] = new Label();
                    lblPingSettingsValue[0].Text = pingSetting.probeIntervalInSec.ToString();
                    lblPingSettingsValue[0].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    lblPingSettingsValue[0].AutoSize = true;
                    lblPingSettingsValue[0].Font = ft;
                    lblPingSettingsValue[0].Location = new System.Drawing.Point(200, 120);
                    tabDevice.Controls.Add(lblPingSettingsValue[0]);
                    lblPingSettingsValue[1] = new Label();
                    lblPingSettingsValue[1].Text = pingSetting.missedIntervalCount.ToString();
                    lblPingSettingsValue[1].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    lblPingSettingsValue[1].AutoSize = true;
                    lblPingSettingsValue[1].Font = ft;
                    lblPingSettingsValue[1].Location = new System.Drawing.Point(200, 140);
                    tabDevice.Controls.Add(lblPingSettingsValue[1]);
                    lblPingSettingsValue[2] = new Label();
                    lblPingSettingsValue[2].Text = pingSetting.successfulIntervalCount.ToString();
                    lblPingSettingsValue[2].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    lblPingSettingsValue[2].AutoSize = true;
                    lblPingSettingsValue[2].Font = ft;
                    lblPingSettingsValue[2].Location = new System.Drawing.Point(200, 160);
                    tabDevice.Controls.Add(lblPingSettingsValue[2]);
                }
                else
                {
                    int j = 0;
                    // The event count is looked up by the device's index i in the settings
                    // service, while the rows come from dev.syslogEventSetting.events, so both
                    // must describe the same device.
                    int eventListCount = setManager.GetDeviceEventSettingsCount(i);
                    // The arrays have one extra slot: index eventListCount holds the column header
                    // and indices 0 to eventListCount-1 hold the events, so the header row can be
                    // placed first without shifting the event indexes.
                    Label[] lblSyslogEventTitle = new Label[eventListCount + 1];
                    Label[] lblSyslogEventId = new Label[eventListCount + 1];
                    Label[] lblSyslogEnabled = new Label[eventListCount + 1];

                    // Header row at y=120, matching where the ping section would start.
                    lblSyslogEventTitle[eventListCount] = new Label();
                    lblSyslogEventTitle[eventListCount].Text = "Message Id";
                    lblSyslogEventTitle[eventListCount].TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    lblSyslogEventTitle[eventListCount].AutoSize = true;
                    lblSyslogEventTitle[eventListCount].Font = ft;
                    lblSyslogEventTitle[eventListCount].Location = new System.Drawing.Point(20, 120);
                    tabDevice.Controls.Add(lblSyslogEventTitle[eventListCount]);
                    lblSyslogEventId[eventListCount] = new Label();
                    lblSyslogEventId[eventListCount].Text = "Event/Message";
                    lblSyslogEventId[eventListCount].TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    lblSyslogEventId[eventListCount].AutoSize = true;
                    lblSyslogEventId[eventListCount].Font = ft;
                    lblSyslogEventId[eventListCount].Location = new System.Drawing.Point(100, 120);
                    tabDevice.Controls.Add(lblSyslogEventId[eventListCount]);
                    lblSyslogEnabled[eventListCount] = new Label();
                    lblSyslogEnabled[eventListCount].Text = "Enabled";
                    lblSyslogEnabled[eventListCount].TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    lblSyslogEnabled[eventListCount].AutoSize = true;
                    lblSyslogEnabled[eventListCount].Font = ft;
                    lblSyslogEnabled[eventListCount].Location = new System.Drawing.Point(400, 120);
                    tabDevice.Controls.Add(lblSyslogEnabled[eventListCount]);

                    // Each event goes on its own row 20 px lower than the last; with three events
                    // the rows sit at y=140, 160 and 180 below the header at 120, and the tab's
                    // AutoScroll makes long lists scrollable.
                    foreach (Event evt in dev.syslogEventSetting.events)
                    {
                        lblSyslogEventTitle[j] = new Label();
                        lblSyslogEventTitle[j].Text = evt.eventId;
                        lblSyslogEventTitle[j].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                        lblSyslogEventTitle[j].AutoSize = true;
                        lblSyslogEventTitle[j].Font = ft;
                        lblSyslogEventTitle[j].Location = new System.Drawing.Point(20, 140 + (j * 20));
                        tabDevice.Controls.Add(lblSyslogEventTitle[j]);
                        lblSyslogEventId[j] = new Label();
                        lblSyslogEventId[j].Text = evt.eventText;
                        lblSyslogEventId[j].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                        lblSyslogEventId[j].AutoSize = true;
                        lblSyslogEventId[j].Font = ft;
                        lblSyslogEventId[j].Location = new System.Drawing.Point(100, 140 + (j * 20));
                        tabDevice.Controls.Add(lblSyslogEventId[j]);
                        lblSyslogEnabled[j] = new Label();
                        lblSyslogEnabled[j].Text = evt.enabled ? "Yes" : "No";
                        lblSyslogEnabled[j].ForeColor = evt.enabled ? System.Drawing.Color.Green : System.Drawing.Color.Red;
                        lblSyslogEnabled[j].TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                        lblSyslogEnabled[j].AutoSize = true;
                        lblSyslogEnabled[j].Font = ft;
                        lblSyslogEnabled[j].Location = new System.Drawing.Point(400, 140 + (j * 20));
                        tabDevice.Controls.Add(lblSyslogEnabled[j]);
                        j++;
                    }
                }

                i++;
            }
        }
    }

    /// <summary>
    /// Wired to Load by the designer code but empty, because the content is already built in the
    /// constructor.
    /// </summary>
    private void RegisteredDevices_Load(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// The Close button is both AcceptButton and CancelButton, so Enter and Escape also reach this
    /// handler and close the form.
    /// </summary>
    private void cancelButton_Click(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Disposes the designer container only when called from Dispose rather than a finalizer; the
    /// base call then releases the form and its child controls, including the labels added to the
    /// tabs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer-style layout: a 620x402 tab control at (10,11) with the Close button below it in a
    /// fixed-size 640x474 dialog; font-based auto scaling assumes a 7x15 base character size.
    /// </summary>
    private void InitializeComponent()
    {
        tabDevices = new TabControl();
        cancelButton = new Button();
        SuspendLayout();
        // 
        // tabDevices
        // 
        tabDevices.Location = new System.Drawing.Point(10, 11);
        tabDevices.Name = "tabDevices";
        tabDevices.SelectedIndex = 0;
        tabDevices.Size = new System.Drawing.Size(620, 402);
        tabDevices.TabIndex = 1;
        // 
        // cancelButton
        // 
        cancelButton.Font = new Font("Arial", 9F);
        cancelButton.Location = new System.Drawing.Point(276, 429);
        cancelButton.Margin = new Padding(4);
        cancelButton.Name = "cancelButton";
        cancelButton.Size = new System.Drawing.Size(88, 28);
        cancelButton.TabIndex = 6;
        cancelButton.Text = "Close";
        cancelButton.UseVisualStyleBackColor = true;
        cancelButton.Click += cancelButton_Click;
        // 
        // RegisteredDevices
        // 
        AcceptButton = cancelButton;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = cancelButton;
        ClientSize = new System.Drawing.Size(640, 474);
        Controls.Add(cancelButton);
        Controls.Add(tabDevices);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Name = "RegisteredDevices";
        Text = "Registered Devices";
        Load += RegisteredDevices_Load;
        ResumeLayout(false);
    }
}
