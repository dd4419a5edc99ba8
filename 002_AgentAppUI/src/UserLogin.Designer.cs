namespace AgentApp.UI;

partial class UserLogin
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
            emailText = new Label();
            PasswordText = new Label();
            emailBox = new TextBox();
            passwordBox = new TextBox();
            cancelButton = new Button();
            okButton = new Button();
            lblSystemStatus = new Label();
            tenantBox = new TextBox();
            tenantText = new Label();
            SuspendLayout();
            // 
            // emailText
            // 
            emailText.AutoSize = true;
            emailText.Font = new Font("Arial", 9F);
            emailText.Location = new Point(54, 38);
            emailText.Margin = new Padding(4, 0, 4, 0);
            emailText.Name = "emailText";
            emailText.Size = new Size(39, 15);
            emailText.TabIndex = 0;
            emailText.Text = "Email";
            // 
            // PasswordText
            // 
            PasswordText.AutoSize = true;
            PasswordText.Font = new Font("Arial", 9F);
            PasswordText.Location = new Point(53, 88);
            PasswordText.Margin = new Padding(4, 0, 4, 0);
            PasswordText.Name = "PasswordText";
            PasswordText.Size = new Size(63, 15);
            PasswordText.TabIndex = 1;
            PasswordText.Text = "Password";
            // 
            // emailBox
            // 
            emailBox.BorderStyle = BorderStyle.FixedSingle;
            emailBox.Cursor = Cursors.IBeam;
            emailBox.Font = new Font("Arial", 9F);
            emailBox.Location = new Point(141, 33);
            emailBox.Margin = new Padding(4);
            emailBox.MaxLength = 100;
            emailBox.Name = "emailBox";
            emailBox.Size = new Size(302, 21);
            emailBox.TabIndex = 1;
            emailBox.TextChanged += emailBox_TextChanged;
            // 
            // passwordBox
            // 
            passwordBox.BorderStyle = BorderStyle.FixedSingle;
            passwordBox.Cursor = Cursors.IBeam;
            passwordBox.Font = new Font("Arial", 9F);
            passwordBox.ImeMode = ImeMode.Disable;
            passwordBox.Location = new Point(141, 84);
            passwordBox.Margin = new Padding(4);
            passwordBox.MaxLength = 32;
            passwordBox.Name = "passwordBox";
            passwordBox.PasswordChar = '*';
            passwordBox.Size = new Size(302, 21);
            passwordBox.TabIndex = 2;
            // 
            // cancelButton
            // 
            cancelButton.Font = new Font("Arial", 9F);
            cancelButton.Location = new Point(99, 205);
            cancelButton.Margin = new Padding(4);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(100, 30);
            cancelButton.TabIndex = 5;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += cancelButton_Click;
            // 
            // okButton
            // 
            okButton.Font = new Font("Arial", 9F);
            okButton.Location = new Point(293, 205);
            okButton.Margin = new Padding(4);
            okButton.Name = "okButton";
            okButton.Size = new Size(100, 30);
            okButton.TabIndex = 4;
            okButton.Text = "Login";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += okButton_Click;
            // 
            // lblSystemStatus
            // 
            lblSystemStatus.AutoSize = true;
            lblSystemStatus.ForeColor = Color.Red;
            lblSystemStatus.Location = new Point(12, 247);
            lblSystemStatus.Name = "lblSystemStatus";
            lblSystemStatus.Size = new Size(0, 15);
            lblSystemStatus.TabIndex = 6;
            // 
            // tenantBox
            // 
            tenantBox.BorderStyle = BorderStyle.FixedSingle;
            tenantBox.Cursor = Cursors.IBeam;
            tenantBox.Font = new Font("Arial", 9F);
            tenantBox.ImeMode = ImeMode.Disable;
            tenantBox.Location = new Point(141, 135);
            tenantBox.Margin = new Padding(4);
            tenantBox.MaxLength = 15;
            tenantBox.Name = "tenantBox";
            tenantBox.Size = new Size(302, 21);
            tenantBox.TabIndex = 3;
            // 
            // tenantText
            // 
            tenantText.AutoSize = true;
            tenantText.Font = new Font("Arial", 9F);
            tenantText.Location = new Point(53, 139);
            tenantText.Margin = new Padding(4, 0, 4, 0);
            tenantText.Name = "tenantText";
            tenantText.Size = new Size(44, 15);
            tenantText.TabIndex = 7;
            tenantText.Text = "Tenant";
            // 
            // UserLogin
            // 
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new Size(502, 273);
            Controls.Add(tenantBox);
            Controls.Add(tenantText);
            Controls.Add(lblSystemStatus);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            Controls.Add(passwordBox);
            Controls.Add(emailBox);
            Controls.Add(PasswordText);
            Controls.Add(emailText);
            Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Margin = new Padding(4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UserLogin";
            ShowIcon = false;
            Text = "Account Login";
            Load += UserLogin_Load;
            ResumeLayout(false);
            PerformLayout();
    }

    #endregion

    /// <summary>
    /// Part of UserLogin GUI, which is email address for login.
    /// </summary>
    private System.Windows.Forms.Label emailText;

    /// <summary>
    /// Part of UserLogin GUI, which is password for login.
    /// </summary>
    private System.Windows.Forms.Label PasswordText;

    /// <summary>
    /// Textbox to enter email address in UserLogin GUI.
    /// </summary>
    private System.Windows.Forms.TextBox emailBox;

    /// <summary>
    /// Textbox to enter password in UserLogin GUI.
    /// </summary>
    private System.Windows.Forms.TextBox passwordBox;

    /// <summary>
    /// Button to cancel this window.
    /// </summary>
    private System.Windows.Forms.Button cancelButton;

    /// <summary>
    /// Button to authenticate server with user inputs
    /// </summary>
    private System.Windows.Forms.Button okButton;

    /// <summary>
    /// System status to display current status such as "Connecting server".
    /// </summary>
    private System.Windows.Forms.Label lblSystemStatus;

    private TextBox tenantBox;
    private Label tenantText;
}
