/*
 * Asks for the sender's code and closes with OK only after the server has returned sender
 * information for it. The OK handler loads the settings, opens a short-lived ApiClient, connects,
 * then looks the code up. Password and SenderInfo are filled only when that lookup succeeds, just
 * before DialogResult is set, so a caller should read them only after ShowDialog returns OK.
 * Cancel closes through the button's own DialogResult and never contacts the server.
 */
using System;
using System.Windows.Forms;
using FileRelay.Client.Services;

namespace FileRelay.Client.Forms
{
    /// <summary>
    /// Demande le code de l'expéditeur et ne se ferme sur OK que si le serveur le connaît.
    /// </summary>
    public class PasswordPromptForm : Form
    {
        private Label _promptLabel;
        private TextBox _passwordBox;
        private Label _statusLabel;
        private Button _okButton;
        private Button _cancelButton;

        /// <summary>
        /// Set together with SenderInfo only after the lookup succeeds; both stay null when the
        /// dialog is cancelled.
        /// </summary>
        public string Password { get; private set; }
        public ApiClient.SenderInfo SenderInfo { get; private set; }

        public PasswordPromptForm()
        {
            InitializeComponent();
            Icon = AppIcon.Load();
        }

        private async void OnOkButtonClick(object sender, EventArgs e)
        {
            string code = _passwordBox.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show(this, "Saisis le code communiqué par l'expéditeur.", "FileRelay",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabled while the request runs so that Enter or a second click cannot start a
            // parallel check; the finally block re-enables it, including after a refusal.
            _okButton.Enabled = false;
            _statusLabel.Text = "Vérification du code...";
            try
            {
                var s = SettingsManager.Load();
                // ConnectAsync must come before GetSenderInfoAsync. Any exception from either
                // call, including a refused code, lands in the catch and leaves the dialog open
                // for another try.
                using (var api = new ApiClient(s.ServerUrl, s.MasterKey))
                {
                    await api.ConnectAsync();
                    SenderInfo = await api.GetSenderInfoAsync(code);
                }
                Password = code;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _statusLabel.Text = string.Empty;
                MessageBox.Show(this, "Code refusé : " + ex.Message, "FileRelay",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _okButton.Enabled = true;
            }
        }

        #region UI construction

        private void InitializeComponent()
        {
            _promptLabel = new Label();
            _passwordBox = new TextBox();
            _statusLabel = new Label();
            _okButton = new Button();
            _cancelButton = new Button();

            this.SuspendLayout();

            _promptLabel.AutoSize = true;
            _promptLabel.Location = new System.Drawing.Point(12, 15);
            _promptLabel.Name = "_promptLabel";
            _promptLabel.Size = new System.Drawing.Size(220, 15);
            _promptLabel.TabIndex = 0;
            _promptLabel.Text = "Code de l'expéditeur :";

            _passwordBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _passwordBox.Location = new System.Drawing.Point(12, 38);
            _passwordBox.Name = "_passwordBox";
            _passwordBox.Size = new System.Drawing.Size(336, 23);
            _passwordBox.TabIndex = 1;

            _statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _statusLabel.AutoEllipsis = true;
            _statusLabel.ForeColor = System.Drawing.Color.DimGray;
            _statusLabel.Location = new System.Drawing.Point(12, 68);
            _statusLabel.Name = "_statusLabel";
            _statusLabel.Size = new System.Drawing.Size(336, 18);
            _statusLabel.TabIndex = 2;

            _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _okButton.Location = new System.Drawing.Point(182, 94);
            _okButton.Name = "_okButton";
            _okButton.Size = new System.Drawing.Size(80, 28);
            _okButton.TabIndex = 3;
            _okButton.Text = "OK";
            _okButton.UseVisualStyleBackColor = true;
            _okButton.Click += OnOkButtonClick;

            _cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(268, 94);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new System.Drawing.Size(80, 28);
            _cancelButton.TabIndex = 4;
            _cancelButton.Text = "Annuler";
            _cancelButton.UseVisualStyleBackColor = true;

            this.AcceptButton = _okButton;
            this.CancelButton = _cancelButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(360, 134);
            this.Controls.Add(_cancelButton);
            this.Controls.Add(_okButton);
            this.Controls.Add(_statusLabel);
            this.Controls.Add(_passwordBox);
            this.Controls.Add(_promptLabel);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordPromptForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "FileRelay – Code de l'expéditeur";

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
