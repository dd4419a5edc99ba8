/*
 * Shows a read-only dialog of the agent's current settings. The constructor stores the settings
 * service, builds the controls, then fills the four value labels from that service once.
 */
using AgentApp.Core;

namespace AgentApp.UI
{
    public partial class AppSettingsForm : Form
    {
        ISettingsService setManager;
        public AppSettingsForm(ISettingsService manager)
        {
            setManager = manager;
            InitializeComponent();
            // Must run after InitializeComponent, because the value labels only exist once it has
            // created them.
            ReadAndPopulateData();                

        }

        private void ReadAndPopulateData()
        {

            // Update the Label with the appSetting value
            this.lblAppVersionValue.Text = setManager.GetAgentAppVersionInfo();
            this.lblServerValue.Text = setManager.GetServerURI();
            this.lblSyslogPortValue.Text = setManager.GetSyslogPort().ToString();
            this.lblLogLevelValue.Text = CapitalizeFirstLetter(setManager.GetLoggingLevel());
        }

        static string CapitalizeFirstLetter(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // Example: "DEBUG" becomes "Debug". The first character is upper-cased and the rest
            // lower-cased.
            return char.ToUpper(input[0]) + input.Substring(1).ToLower();
        }
    }
}
