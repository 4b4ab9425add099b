using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FileRelay.Client.Forms
{
    partial class AboutForm
    {
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._iconBox = new System.Windows.Forms.PictureBox();
            this._appNameLabel = new System.Windows.Forms.Label();
            this._versionLabel = new System.Windows.Forms.Label();
            this._descriptionLabel = new System.Windows.Forms.Label();
            this._companyLabel = new System.Windows.Forms.Label();
            this._copyrightLabel = new System.Windows.Forms.Label();
            this._websiteLink = new System.Windows.Forms.LinkLabel();
            this._okButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this._iconBox)).BeginInit();
            this.SuspendLayout();
            //
            // _iconBox
            //
            this._iconBox.Location = new System.Drawing.Point(20, 20);
            this._iconBox.Name = "_iconBox";
            this._iconBox.Size = new System.Drawing.Size(64, 64);
            this._iconBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this._iconBox.TabIndex = 0;
            this._iconBox.TabStop = false;
            //
            // _appNameLabel
            //
            this._appNameLabel.AutoSize = true;
            this._appNameLabel.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold);
            this._appNameLabel.Location = new System.Drawing.Point(100, 18);
            this._appNameLabel.Name = "_appNameLabel";
            this._appNameLabel.Size = new System.Drawing.Size(110, 30);
            this._appNameLabel.TabIndex = 1;
            this._appNameLabel.Text = "FileRelay";
            //
            // _versionLabel
            //
            this._versionLabel.AutoSize = true;
            this._versionLabel.ForeColor = System.Drawing.Color.DimGray;
            this._versionLabel.Location = new System.Drawing.Point(102, 54);
            this._versionLabel.Name = "_versionLabel";
            this._versionLabel.Size = new System.Drawing.Size(60, 15);
            this._versionLabel.TabIndex = 2;
            this._versionLabel.Text = "Version 0.0.0.0";
            //
            // _descriptionLabel
            //
            this._descriptionLabel.Location = new System.Drawing.Point(20, 110);
            this._descriptionLabel.Name = "_descriptionLabel";
            this._descriptionLabel.Size = new System.Drawing.Size(440, 40);
            this._descriptionLabel.TabIndex = 3;
            this._descriptionLabel.Text = "Description...";
            //
            // _companyLabel
            //
            this._companyLabel.AutoSize = true;
            this._companyLabel.Location = new System.Drawing.Point(20, 158);
            this._companyLabel.Name = "_companyLabel";
            this._companyLabel.Size = new System.Drawing.Size(60, 15);
            this._companyLabel.TabIndex = 4;
            this._companyLabel.Text = "Editeur";
            //
            // _copyrightLabel
            //
            this._copyrightLabel.AutoSize = true;
            this._copyrightLabel.ForeColor = System.Drawing.Color.DimGray;
            this._copyrightLabel.Location = new System.Drawing.Point(20, 178);
            this._copyrightLabel.Name = "_copyrightLabel";
            this._copyrightLabel.Size = new System.Drawing.Size(60, 15);
            this._copyrightLabel.TabIndex = 5;
            this._copyrightLabel.Text = "Copyright";
            //
            // _websiteLink
            //
            this._websiteLink.AutoSize = true;
            this._websiteLink.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this._websiteLink.Location = new System.Drawing.Point(20, 215);
            this._websiteLink.Name = "_websiteLink";
            this._websiteLink.Size = new System.Drawing.Size(80, 15);
            this._websiteLink.TabIndex = 6;
            this._websiteLink.TabStop = true;
            this._websiteLink.Text = WebsiteUrl;
            this._websiteLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnWebsiteLinkClicked);
            //
            // _okButton
            //
            this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._okButton.Location = new System.Drawing.Point(380, 275);
            this._okButton.Name = "_okButton";
            this._okButton.Size = new System.Drawing.Size(80, 28);
            this._okButton.TabIndex = 7;
            this._okButton.Text = "OK";
            this._okButton.UseVisualStyleBackColor = true;
            //
            // AboutForm
            //
            this.AcceptButton = this._okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._okButton;
            this.ClientSize = new System.Drawing.Size(480, 320);
            this.Controls.Add(this._okButton);
            this.Controls.Add(this._websiteLink);
            this.Controls.Add(this._copyrightLabel);
            this.Controls.Add(this._companyLabel);
            this.Controls.Add(this._descriptionLabel);
            this.Controls.Add(this._versionLabel);
            this.Controls.Add(this._appNameLabel);
            this.Controls.Add(this._iconBox);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "À propos de FileRelay";
            ((System.ComponentModel.ISupportInitialize)(this._iconBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
