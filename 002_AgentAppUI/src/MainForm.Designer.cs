namespace AgentApp.UI;

partial class MainForm
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
            menuStrip = new MenuStrip();
            fileMenu = new ToolStripMenuItem();
            loginMenuItem = new ToolStripMenuItem();
            logoutMenuItem = new ToolStripMenuItem();
            exitMenuItem = new ToolStripMenuItem();
            settingsMenu = new ToolStripMenuItem();
            registeredDevicesMenuItem = new ToolStripMenuItem();
            appSettingsMenuItem = new ToolStripMenuItem();
            helpMenu = new ToolStripMenuItem();
            aboutMenuItem = new ToolStripMenuItem();
            lblUser = new Label();
            lblInternet = new Label();
            lblStatusMessage = new Label();
            lvDevices = new ListView();
            lvSyslog = new ListView();
            menuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // menuStrip
            // 
            menuStrip.Items.AddRange(new ToolStripItem[] { fileMenu, settingsMenu, helpMenu });
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(784, 24);
            menuStrip.TabIndex = 0;
            // 
            // fileMenu
            // 
            fileMenu.DropDownItems.AddRange(new ToolStripItem[] { loginMenuItem, logoutMenuItem, exitMenuItem });
            fileMenu.Name = "fileMenu";
            fileMenu.Text = "&File";
            // 
            // loginMenuItem
            // 
            loginMenuItem.Name = "loginMenuItem";
            loginMenuItem.Text = "Login...";
            loginMenuItem.Click += loginMenuItem_Click;
            // 
            // logoutMenuItem
            // 
            logoutMenuItem.Name = "logoutMenuItem";
            logoutMenuItem.Text = "Logout";
            logoutMenuItem.Click += logoutMenuItem_Click;
            // 
            // exitMenuItem
            // 
            exitMenuItem.Name = "exitMenuItem";
            exitMenuItem.Text = "Exit";
            exitMenuItem.Click += exitMenuItem_Click;
            // 
            // settingsMenu
            // 
            settingsMenu.DropDownItems.AddRange(new ToolStripItem[] { registeredDevicesMenuItem, appSettingsMenuItem });
            settingsMenu.Name = "settingsMenu";
            settingsMenu.Text = "&Settings";
            // 
            // registeredDevicesMenuItem
            // 
            registeredDevicesMenuItem.Name = "registeredDevicesMenuItem";
            registeredDevicesMenuItem.Text = "Registered Devices...";
            registeredDevicesMenuItem.Click += registeredDevicesMenuItem_Click;
            // 
            // appSettingsMenuItem
            // 
            appSettingsMenuItem.Name = "appSettingsMenuItem";
            appSettingsMenuItem.Text = "Application Settings...";
            appSettingsMenuItem.Click += appSettingsMenuItem_Click;
            // 
            // helpMenu
            // 
            helpMenu.DropDownItems.AddRange(new ToolStripItem[] { aboutMenuItem });
            helpMenu.Name = "helpMenu";
            helpMenu.Text = "&Help";
            // 
            // aboutMenuItem
            // 
            aboutMenuItem.Name = "aboutMenuItem";
            aboutMenuItem.Text = "About...";
            aboutMenuItem.Click += aboutMenuItem_Click;
            // 
            // lblUser
            // 
            lblUser.AutoSize = true;
            lblUser.Font = new Font("Arial", 9F);
            lblUser.Location = new Point(12, 34);
            lblUser.Name = "lblUser";
            lblUser.Size = new Size(80, 15);
            lblUser.TabIndex = 1;
            // 
            // lblInternet
            // 
            lblInternet.AutoSize = true;
            lblInternet.Font = new Font("Arial", 9F);
            lblInternet.Location = new Point(500, 34);
            lblInternet.Name = "lblInternet";
            lblInternet.Size = new Size(80, 15);
            lblInternet.TabIndex = 2;
            // 
            // lblStatusMessage
            // 
            lblStatusMessage.AutoSize = true;
            lblStatusMessage.Font = new Font("Arial", 9F);
            lblStatusMessage.Location = new Point(12, 536);
            lblStatusMessage.Name = "lblStatusMessage";
            lblStatusMessage.Size = new Size(0, 15);
            lblStatusMessage.TabIndex = 5;
            // 
            // lvDevices
            // 
            lvDevices.Columns.Add("Device", 200);
            lvDevices.Columns.Add("IP Address", 140);
            lvDevices.Columns.Add("Comm Type", 180);
            lvDevices.Columns.Add("Latency (ms)", 100);
            lvDevices.Columns.Add("Status", 100);
            lvDevices.FullRowSelect = true;
            lvDevices.Location = new Point(12, 60);
            lvDevices.Name = "lvDevices";
            lvDevices.Size = new Size(760, 150);
            lvDevices.TabIndex = 3;
            lvDevices.View = View.Details;
            // 
            // lvSyslog
            // 
            lvSyslog.Columns.Add("Device", 150);
            lvSyslog.Columns.Add("IP Address", 120);
            lvSyslog.Columns.Add("Severity", 90);
            lvSyslog.Columns.Add("Message", 400);
            lvSyslog.FullRowSelect = true;
            lvSyslog.Location = new Point(12, 220);
            lvSyslog.Name = "lvSyslog";
            lvSyslog.Size = new Size(760, 306);
            lvSyslog.TabIndex = 4;
            lvSyslog.View = View.Details;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(784, 561);
            Controls.Add(lvSyslog);
            Controls.Add(lvDevices);
            Controls.Add(lblStatusMessage);
            Controls.Add(lblInternet);
            Controls.Add(lblUser);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            Name = "MainForm";
            Text = "AgentApp";
            Load += MainForm_Load;
            menuStrip.ResumeLayout(false);
            menuStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
    }

    #endregion

    private MenuStrip menuStrip;
    private ToolStripMenuItem fileMenu;
    private ToolStripMenuItem loginMenuItem;
    private ToolStripMenuItem logoutMenuItem;
    private ToolStripMenuItem exitMenuItem;
    private ToolStripMenuItem settingsMenu;
    private ToolStripMenuItem registeredDevicesMenuItem;
    private ToolStripMenuItem appSettingsMenuItem;
    private ToolStripMenuItem helpMenu;
    private ToolStripMenuItem aboutMenuItem;
    private Label lblUser;
    private Label lblInternet;
    private Label lblStatusMessage;
    private ListView lvDevices;
    private ListView lvSyslog;
}
