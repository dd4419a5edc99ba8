/*
 * Shows the About dialog. The constructor builds the designer controls and then runs a further
 * layout pass, and the Close button's click handler closes the form.
 */
using AgentApp.Core;

namespace AgentApp.UI {
    public partial class HelpAbout : Form {
        // Initialize Form
        public HelpAbout(ISettingsService setManager) {
            InitializeComponent();
            InitializeContent();

        }
        #region Initalize Content
        // Init Content
        private void InitializeContent() {
            SuspendLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion Initalize Content
        #region Events    
        private void cancelButton_Click(object sender, EventArgs e) {
            Close();
        }
        #endregion Events
    }
}
