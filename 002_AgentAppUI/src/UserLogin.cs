using AgentApp.Core;
using AgentApp.UI.Properties;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace AgentApp.UI;

/// <summary>
/// Form for user account login.
/// It can be accessed in Menu File -> Login...
/// If you already have an account, you can log in here.
/// </summary>
public partial class UserLogin : Form
{
    private ISettingsService setManager;
    private MainForm mainForm;
    private readonly ILogger<UserLogin> logger;

    public UserLogin(ILogger<UserLogin> logger, ISettingsService manager, MainForm mainForm)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.setManager = manager ?? throw new ArgumentNullException(nameof(manager));
        this.mainForm = mainForm ?? throw new ArgumentNullException(nameof(mainForm));
        InitializeComponent();
        ToolTips();
    }

    /// <summary>
    /// Display tooltip.
    /// </summary>
    private void ToolTips()
    {
        ToolTip tt = new ToolTip
        {
            AutoPopDelay = 5000,
            InitialDelay = 500,
            ReshowDelay = 500,
            ShowAlways = true,
            IsBalloon = true
        };
        // Set up the ToolTip text for the text boxes.
        tt.SetToolTip(this.emailBox, "Enter your email address.");
        tt.SetToolTip(this.passwordBox, "Enter your password.");
        tt.SetToolTip(this.tenantBox, "Enter the tenant name.");
    }

    /// <summary>
    /// Authenticate server with user provided email and password.
    /// If it is successful, authentication token will be stored and agent can communicate with server.
    /// </summary>
    private void okButton_Click(object? sender, EventArgs e)
    {
        // Only the email is trimmed; password and tenant go to the server exactly as typed, spaces
        // included.
        string userEmail = emailBox.Text.Trim();
        string userPassword = passwordBox.Text;
        string userTenant = tenantBox.Text;

        // Check if email address is valid or not.
        if (!EmailValidation().IsMatch(userEmail))
        {
            UpdateLabelSystemStatus("Invalid email address!", Color.Red);
            emailBox.Focus();
            return;
        }

        // Check if email address and password are empty or not.
        if (string.IsNullOrWhiteSpace(userEmail) || string.IsNullOrWhiteSpace(userPassword) || string.IsNullOrWhiteSpace(userTenant))
        {
            UpdateLabelSystemStatus("Email address, password, and tenant information are required!", Color.Red);
            emailBox.Focus();
            return;
        }

        UpdateLabelSystemStatus("Connecting to server for authentication...", Color.Blue);
        LoginRequest loginRequest = new LoginRequest
        {
            email = userEmail,
            password = userPassword,
            tenant = userTenant
        };
        // This call runs on the UI thread, so the form stops responding until the server answers,
        // and the "Connecting" status may not repaint before then.
        AuthenticateResponse authResp = setManager.Authenticate(loginRequest);
        if (!authResp.Success)
        {
            // A failed response with no error object still gets a message, so the label is never
            // left blank.
            string message = authResp.Error?.errorMessage ?? "Authentication failed.";
            UpdateLabelSystemStatus(message, Color.Red);
            emailBox.Focus();
            return;
        }
        logger.LogDebug("Server authentication successful for Email:" + userEmail + " Tenant:" + userTenant);
        CompleteLogin();
    }

    /// <summary>
    /// Stores email address for the current agent session and closes this window of UserLogin.
    /// </summary>
    private void CompleteLogin()
    {
        // Store email address for the current session so that the user doesn't need to type in email every time the user wants to login.
        setManager.SetCurrentLoggedinEmail(emailBox.Text.Trim());
        // The main window is notified before this form closes.
        mainForm.OnLoginCompleted();
        this.Close();
    }

    private void UpdateLabelSystemStatus(string message, Color fontColor)
    {
        lblSystemStatus.Text = message;
        lblSystemStatus.ForeColor = fontColor;
    }

    // Check if the email address is valid or not.
    private static Regex EmailValidation()
    {
        // A new Regex is built on every call, so each Login click compiles the pattern again;
        // IgnoreCase lets upper-case letters pass the lower-case classes.
        Regex convertRegex = new Regex(
            "^(?!\\.)(\"([^\"\\r\\\\]|\\\\[\"\\r\\\\])*\"|" +
            "([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\\.)\\.)*)(?<!\\.)" +
            "@[a-z0-9][\\w\\.-]*[a-z0-9]\\.[a-z][a-z\\.]*[a-z]$",
            RegexOptions.IgnoreCase);

        return convertRegex;
    }

    private void emailBox_TextChanged(object sender, EventArgs e)
    {
    }

    private void UserLogin_Load(object sender, EventArgs e)
    {
    }

    private void cancelButton_Click(object? sender, EventArgs e)
    {
        // Cancel re-enables the File menu Login entry; a successful login does not make this call.
        mainForm.FileMenuLoginEnable(true);
        this.Close();
    }
}
