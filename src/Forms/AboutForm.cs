using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using FileRelay.Client.Services;

namespace FileRelay.Client.Forms
{
    /// <summary>
    /// Dialog "À propos" : reprend les infos de l'assembly (Titre + Version + Description +
    /// Editeur + Copyright) ainsi que l'icône de l'application, avec un lien
    /// cliquable vers le site de l'éditeur.
    /// </summary>
    public partial class AboutForm : Form
    {
        private const string WebsiteUrl = "https://www.editeur.example/";

        private PictureBox _iconBox;
        private Label _appNameLabel;
        private Label _versionLabel;
        private Label _descriptionLabel;
        private Label _companyLabel;
        private Label _copyrightLabel;
        private LinkLabel _websiteLink;
        private Button _okButton;

        public AboutForm()
        {
            InitializeComponent();

            Icon = AppIcon.Load();
            // Must run after InitializeComponent, because it writes into the labels created there.
            PopulateFromAssembly();
        }

        private void PopulateFromAssembly()
        {
            var asm = Assembly.GetExecutingAssembly();

            _appNameLabel.Text = GetAttribute<AssemblyTitleAttribute>(asm, a => a.Title) ?? "FileRelay";
            // When the assembly has no version, the null-conditional gives null and the label
            // reads just "Version ".
            _versionLabel.Text = "Version " + asm.GetName().Version?.ToString();
            _descriptionLabel.Text = GetAttribute<AssemblyDescriptionAttribute>(asm, a => a.Description)
                                     ?? string.Empty;
            _companyLabel.Text = GetAttribute<AssemblyCompanyAttribute>(asm, a => a.Company) ?? string.Empty;
            _copyrightLabel.Text = GetAttribute<AssemblyCopyrightAttribute>(asm, a => a.Copyright)
                                   ?? string.Empty;

            var icon = AppIcon.Load();
            if (icon != null) _iconBox.Image = icon.ToBitmap();
        }

        private void OnWebsiteLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // The link is marked visited before the launch, so it shows as visited even when
                // opening fails.
                _websiteLink.LinkVisited = true;
                // UseShellExecute lets the shell open the address with its default handler instead
                // of treating it as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebsiteUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossible d'ouvrir le navigateur : " + ex.Message,
                    "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static string GetAttribute<T>(Assembly asm, Func<T, string> selector) where T : Attribute
        {
            // Only the first matching attribute is used and inherited ones are ignored; no match
            // returns null so each caller applies its own fallback.
            var attrs = asm.GetCustomAttributes(typeof(T), inherit: false);
            if (attrs == null || attrs.Length == 0) return null;
            return selector((T)attrs[0]);
        }
    }
}
