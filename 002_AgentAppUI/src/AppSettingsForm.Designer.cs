namespace AgentApp.UI {
    partial class AppSettingsForm {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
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
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            lblServerText = new Label();
            lblSyslogPortText = new Label();
            lblAppVersionText = new Label();
            lblLogLevelText = new Label();
            buttonCancel = new Button();
            lblAppVersionValue = new Label();
            lblServerValue = new Label();
            lblSyslogPortValue = new Label();
            lblLogLevelValue = new Label();
            SuspendLayout();
            // 
            // lblServerText
            // 
            lblServerText.AutoSize = true;
            lblServerText.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblServerText.Location = new Point(54, 69);
            lblServerText.Name = "lblServerText";
            lblServerText.Size = new Size(102, 15);
            lblServerText.TabIndex = 0;
            lblServerText.Text = "Cloud Server URI";
            // 
            // lblSyslogPortText
            // 
            lblSyslogPortText.AutoSize = true;
            lblSyslogPortText.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblSyslogPortText.Location = new Point(54, 102);
            lblSyslogPortText.Name = "lblSyslogPortText";
            lblSyslogPortText.Size = new Size(98, 15);
            lblSyslogPortText.TabIndex = 1;
            lblSyslogPortText.Text = "Syslog UDP Port";
            // 
            // lblAppVersionText
            // 
            lblAppVersionText.AutoSize = true;
            lblAppVersionText.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblAppVersionText.Location = new Point(54, 38);
            lblAppVersionText.Name = "lblAppVersionText";
            lblAppVersionText.Size = new Size(111, 15);
            lblAppVersionText.TabIndex = 2;
            lblAppVersionText.Text = "Application Version";
            // 
            // lblLogLevelText
            // 
            lblLogLevelText.AutoSize = true;
            lblLogLevelText.Location = new Point(54, 135);
            lblLogLevelText.Name = "lblLogLevelText";
            lblLogLevelText.Size = new Size(81, 15);
            lblLogLevelText.TabIndex = 3;
            lblLogLevelText.Text = "Logging Level";
            // 
            // buttonCancel
            // 
            buttonCancel.Font = new Font("Verdana", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            buttonCancel.Location = new Point(192, 185);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.TabIndex = 4;
            buttonCancel.Text = "Close";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // lblAppVersionValue
            // 
            lblAppVersionValue.AutoSize = true;
            lblAppVersionValue.Location = new Point(214, 38);
            lblAppVersionValue.Name = "lblAppVersionValue";
            lblAppVersionValue.Size = new Size(35, 15);
            lblAppVersionValue.TabIndex = 5;
            lblAppVersionValue.Text = "Value";
            // 
            // lblServerValue
            // 
            lblServerValue.AutoSize = true;
            lblServerValue.Location = new Point(214, 69);
            lblServerValue.Name = "lblServerValue";
            lblServerValue.Size = new Size(35, 15);
            lblServerValue.TabIndex = 6;
            lblServerValue.Text = "Value";
            // 
            // lblSyslogPortValue
            // 
            lblSyslogPortValue.AutoSize = true;
            lblSyslogPortValue.Location = new Point(214, 102);
            lblSyslogPortValue.Name = "lblSyslogPortValue";
            lblSyslogPortValue.Size = new Size(35, 15);
            lblSyslogPortValue.TabIndex = 7;
            lblSyslogPortValue.Text = "Value";
            // 
            // lblLogLevelValue
            // 
            lblLogLevelValue.AutoSize = true;
            lblLogLevelValue.Location = new Point(214, 135);
            lblLogLevelValue.Name = "lblLogLevelValue";
            lblLogLevelValue.Size = new Size(35, 15);
            lblLogLevelValue.TabIndex = 8;
            lblLogLevelValue.Text = "Value";
            // 
            // AppSettingsForm
            // 
            AcceptButton = buttonCancel;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(458, 232);
            Controls.Add(lblLogLevelValue);
            Controls.Add(lblSyslogPortValue);
            Controls.Add(lblServerValue);
            Controls.Add(lblAppVersionValue);
            Controls.Add(buttonCancel);
            Controls.Add(lblLogLevelText);
            Controls.Add(lblAppVersionText);
            Controls.Add(lblSyslogPortText);
            Controls.Add(lblServerText);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AppSettingsForm";
            ShowIcon = false;
            Text = "Application Settings";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private Label lblServerText;
        private Label lblSyslogPortText;
        private Label lblAppVersionText;
        private Label lblLogLevelText;
        private Button buttonCancel;
        private Label lblAppVersionValue;
        private Label lblServerValue;
        private Label lblSyslogPortValue;
        private Label lblLogLevelValue;
    }
}
