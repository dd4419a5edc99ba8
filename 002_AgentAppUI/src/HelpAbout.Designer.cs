namespace AgentApp.UI {
    partial class HelpAbout {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HelpAbout));
            rtLegalDisclaimer = new RichTextBox();
            cancelButton = new Button();
            pbLogo = new PictureBox();
            lblAppName = new Label();
            ((System.ComponentModel.ISupportInitialize)pbLogo).BeginInit();
            SuspendLayout();
            // 
            // rtLegalDisclaimer
            // 
            this.rtLegalDisclaimer.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.rtLegalDisclaimer.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.rtLegalDisclaimer.Location = new System.Drawing.Point(36, 123);
            this.rtLegalDisclaimer.Name = "rtLegalDisclaimer";
            this.rtLegalDisclaimer.ReadOnly = true;
            this.rtLegalDisclaimer.Size = new System.Drawing.Size(411, 278);
            this.rtLegalDisclaimer.TabIndex = 1;
            this.rtLegalDisclaimer.Text = resources.GetString("rtLegalDisclaimer.Text");
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(204, 425);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Close";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // pbLogo
            // 
            this.pbLogo.Image = ((System.Drawing.Image)(resources.GetObject("pbLogo.Image")));
            this.pbLogo.Location = new System.Drawing.Point(36, 12);
            this.pbLogo.Name = "pbLogo";
            this.pbLogo.Size = new System.Drawing.Size(100, 97);
            this.pbLogo.TabIndex = 3;
            this.pbLogo.TabStop = false;
            // 
            // lblAppName
            // 
            this.lblAppName.AutoSize = true;
            this.lblAppName.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblAppName.Location = new System.Drawing.Point(167, 51);
            this.lblAppName.Name = "lblAppName";
            this.lblAppName.Size = new System.Drawing.Size(222, 21);
            this.lblAppName.TabIndex = 4;
            this.lblAppName.Text = "EvtaRix AlertMe Agent App";
            // 
            // HelpAbout
            // 
            this.AcceptButton = this.cancelButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(484, 460);
            this.Controls.Add(this.lblAppName);
            this.Controls.Add(this.pbLogo);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.rtLegalDisclaimer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HelpAbout";
            this.ShowIcon = false;
            this.Text = "About";
            ((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private RichTextBox rtLegalDisclaimer;
        private Button cancelButton;
        private PictureBox pbLogo;
        private Label lblAppName;
    }
}
