/*
 * Dialog that lists the local Windows services and returns the chosen one in SelectedService. The
 * list is filled on load, and the service whose name was passed to the constructor is preselected
 * and scrolled into view.
 */
using System;
using System.Windows.Forms;
using FileRelay.Client.Services;

namespace FileRelay.Client.Forms
{
    /// <summary>
    /// Liste les services Windows locaux pour en choisir un à arrêter pendant la réception.
    /// </summary>
    public class ServicePickerForm : Form
    {
        private readonly string _currentName;

        private ListView _servicesList;
        private ColumnHeader _colDisplayName;
        private ColumnHeader _colName;
        private ColumnHeader _colState;
        private Button _okButton;
        private Button _cancelButton;

        public WindowsServiceInfo SelectedService { get; private set; }

        public ServicePickerForm(string currentName)
        {
            // Compared case-insensitively with each service's Name, not its display name; a null
            // or unknown name simply preselects nothing.
            _currentName = currentName;
            InitializeComponent();
            Icon = AppIcon.Load();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                foreach (var svc in WindowsServiceHelper.ListAll())
                {
                    var item = new ListViewItem(new[] { svc.DisplayName, svc.Name, svc.State }) { Tag = svc };
                    _servicesList.Items.Add(item);
                    if (string.Equals(svc.Name, _currentName, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Selected = true;
                        item.EnsureVisible();
                    }
                }
            }
            catch (Exception ex)
            {
                // After a listing failure the list stays empty; OK then does nothing, and only
                // Cancel closes the dialog.
                MessageBox.Show(this, "Impossible de lister les services Windows : " + ex.Message, "FileRelay",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnChoose(object sender, EventArgs e)
        {
            // OK, Enter and double-click all use this handler. With no row selected, the dialog
            // stays open and SelectedService stays null; MultiSelect is off, so index 0 is the
            // only selection.
            if (_servicesList.SelectedItems.Count == 0) return;
            SelectedService = (WindowsServiceInfo)_servicesList.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }

        #region UI construction

        private void InitializeComponent()
        {
            _servicesList = new ListView();
            _colDisplayName = new ColumnHeader();
            _colName = new ColumnHeader();
            _colState = new ColumnHeader();
            _okButton = new Button();
            _cancelButton = new Button();

            this.SuspendLayout();

            _servicesList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _servicesList.Columns.AddRange(new ColumnHeader[] { _colDisplayName, _colName, _colState });
            _servicesList.FullRowSelect = true;
            _servicesList.HideSelection = false;
            _servicesList.Location = new System.Drawing.Point(12, 12);
            _servicesList.MultiSelect = false;
            _servicesList.Name = "_servicesList";
            _servicesList.Size = new System.Drawing.Size(596, 380);
            _servicesList.TabIndex = 0;
            _servicesList.UseCompatibleStateImageBehavior = false;
            _servicesList.View = View.Details;
            _servicesList.DoubleClick += OnChoose;

            _colDisplayName.Text = "Nom affiché";
            _colDisplayName.Width = 300;
            _colName.Text = "Nom";
            _colName.Width = 180;
            _colState.Text = "État";
            _colState.Width = 90;

            _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _okButton.Location = new System.Drawing.Point(442, 402);
            _okButton.Name = "_okButton";
            _okButton.Size = new System.Drawing.Size(80, 28);
            _okButton.TabIndex = 1;
            _okButton.Text = "OK";
            _okButton.UseVisualStyleBackColor = true;
            _okButton.Click += OnChoose;

            _cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new System.Drawing.Point(528, 402);
            _cancelButton.Name = "_cancelButton";
            _cancelButton.Size = new System.Drawing.Size(80, 28);
            _cancelButton.TabIndex = 2;
            _cancelButton.Text = "Annuler";
            _cancelButton.UseVisualStyleBackColor = true;

            this.AcceptButton = _okButton;
            this.CancelButton = _cancelButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(620, 442);
            this.Controls.Add(_cancelButton);
            this.Controls.Add(_okButton);
            this.Controls.Add(_servicesList);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MinimizeBox = false;
            this.Name = "ServicePickerForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "FileRelay – Choisir un service Windows";

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
