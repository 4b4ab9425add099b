/*
 * Lists the files waiting on a relay server for a sender code, downloads the chosen ones into a
 * local folder and deletes them from the server once received. When the form is shown, the code
 * prompt must succeed before the auto-refresh timer starts and RefreshAsync fills the list through
 * ApiClient. RefreshAsync, ReceiveAsync and the purge share _currentFiles, the list's checked
 * state and the _refreshInProgress and _cts flags, which keep a timed refresh from overlapping a
 * manual refresh or a running transfer. ReceiveAsync can stop a named Windows service around the
 * copy and restart it afterward. It downloads folders as temporary ZIP archives that
 * ExtractZipWithBackup unpacks, and any local file about to be overwritten is first renamed to a
 * timestamped .bak.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using FileRelay.Client.Models;
using FileRelay.Client.Services;

namespace FileRelay.Client.Forms
{
    public class ReceiveForm : Form
    {
        /// <summary>
        /// Size above which ReceiveAsync asks for confirmation before starting: 100 × 1024 × 1024 =
        /// 104,857,600 bytes.
        /// </summary>
        private const long WarnThresholdBytes = 100L * 1024 * 1024; // 100 Mo

        /// <summary>
        /// Code typed in the prompt dialog; RefreshAsync, the timer tick and ReceiveAsync all do
        /// nothing while it is null or empty.
        /// </summary>
        private string _senderPassword;
        private ApiClient.SenderInfo _senderInfo;
        /// <summary>
        /// Result of the last successful listing. "Receive all" and the purge work from this list
        /// rather than from the rows shown in the ListView.
        /// </summary>
        private List<RemoteFileInfo> _currentFiles = new List<RemoteFileInfo>();
        /// <summary>
        /// Non-null only while ReceiveAsync is running, from just after ToggleBusy until its
        /// finally block. The timer tick and the cancel button read it as the "transfer in
        /// progress" signal.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Computed once in the constructor. ToggleBusy and ApplyServicePermissionGate both read
        /// it, so the service controls stay locked even after a busy phase ends.
        /// </summary>
        private readonly bool _canManageServices;
        /// <summary>
        /// Re-entrancy guard for RefreshAsync, so a timer tick and a button click cannot rebuild
        /// the list at the same time.
        /// </summary>
        private bool _refreshInProgress;

        private System.ComponentModel.IContainer components;
        private Label _senderInfoLabel;
        private Button _refreshButton;
        private LinkLabel _destinationLabel;
        private ComboBox _destinationCombo;
        private Button _browseButton;
        private CheckBox _serviceCheck;
        private TextBox _serviceNameBox;
        private Button _serviceBrowseButton;
        private Label _serviceDisplayLabel;
        private Label _filesLabel;
        private ListView _filesList;
        private ColumnHeader _colName;
        private ColumnHeader _colSize;
        private ColumnHeader _colCount;
        private ColumnHeader _colMachine;
        private ColumnHeader _colDate;
        private ProgressBar _progress;
        private Label _statusLabel;
        private Button _receiveSelectedButton;
        private Button _receiveAllButton;
        private Button _cancelTransferButton;
        private Button _purgeButton;
        private Button _aboutButton;
        private System.Windows.Forms.Timer _autoRefreshTimer;

        public ReceiveForm()
        {
            InitializeComponent();
            Icon = AppIcon.Load();
            // The permission check must come before LoadFromSettings and the gate, which both
            // depend on it.
            _canManageServices = WindowsServiceHelper.CurrentProcessCanManageServices();
            LoadFromSettings();
            // Runs after LoadFromSettings so that, without privileges, a service option restored
            // from settings is unchecked and locked again.
            ApplyServicePermissionGate();
        }

        /// <summary>
        /// Nothing reaches the server until the code prompt returns OK; cancelling the prompt
        /// closes the form.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!await PromptForPasswordAsync())
            {
                Close();
                return;
            }
            UpdateSenderInfoLabel();
            // The timer starts before the first refresh. If a tick arrives while that refresh is
            // still awaiting the server, the _refreshInProgress guard makes the tick return.
            _autoRefreshTimer.Start();
            await RefreshAsync(silent: false);

            // Vérification des mises à jour en arrière-plan : ne bloque pas l'UI,
            // et n'affiche rien si l'application est déjà à jour ou hors-ligne.
            UpdateChecker.RunAsync(this, msg => _statusLabel.Text = msg);
        }

        /// <summary>
        /// Returns false when the dialog is dismissed without OK. On OK, it stores both the code
        /// and the sender details that the dialog exposes.
        /// </summary>
        private async Task<bool> PromptForPasswordAsync()
        {
            using (var dlg = new PasswordPromptForm())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                _senderPassword = dlg.Password;
                _senderInfo = dlg.SenderInfo;
            }
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Shows a waiting text until both the sender details and the code are known. After that,
        /// it shows the user and machine together with the code.
        /// </summary>
        private void UpdateSenderInfoLabel()
        {
            if (_senderInfo == null || string.IsNullOrEmpty(_senderPassword))
                _senderInfoLabel.Text = "Recevoir de : (en attente de saisie du code)";
            else
                _senderInfoLabel.Text = "Recevoir de : " + _senderInfo.UserName
                    + " (" + _senderInfo.MachineName + ") — Code : " + _senderPassword;
        }

        /// <summary>
        /// Runs every 10 seconds. It skips the refresh while the form is being torn down, while
        /// another refresh is running, while a transfer is active and not yet cancelled, or before
        /// a code has been entered. Otherwise it refreshes silently, so errors go only to the
        /// status label and no message box appears.
        /// </summary>
        private async void OnAutoRefreshTick(object sender, EventArgs e)
        {
            if (IsDisposed || Disposing) return;
            if (_refreshInProgress) return;
            if (_cts != null && !_cts.IsCancellationRequested) return;
            if (string.IsNullOrEmpty(_senderPassword)) return;
            await RefreshAsync(silent: true);
        }

        /// <summary>
        /// Restores the recent destination folders, the last folder and the last service name. The
        /// "stop service" box is checked only when the saved flag is set and a service name was
        /// also saved.
        /// </summary>
        private void LoadFromSettings()
        {
            var s = SettingsManager.Load();
            _destinationCombo.Items.Clear();
            foreach (var p in s.RecentDestinationFolders) _destinationCombo.Items.Add(p);
            _destinationCombo.Text = s.LastDestinationFolder ?? string.Empty;
            _serviceNameBox.Text = s.LastServiceName ?? string.Empty;
            _serviceCheck.Checked = s.ServiceStopOnReceive && !string.IsNullOrEmpty(s.LastServiceName);
            // Applies the checkbox state to the dependent controls directly, without relying on
            // the CheckedChanged handler.
            _serviceNameBox.Enabled = _serviceCheck.Checked;
            _serviceBrowseButton.Enabled = _serviceCheck.Checked;
            UpdateServiceDisplayLabel();
        }

        /// <summary>
        /// Reloads the stored settings and overwrites only the destination and service fields, so
        /// other stored values are kept. The service name is added to its recent list only when the
        /// option is checked; the destination is added every time.
        /// </summary>
        private void PersistSettings()
        {
            var s = SettingsManager.Load();
            s.LastDestinationFolder = _destinationCombo.Text.Trim();
            s.LastServiceName = _serviceNameBox.Text.Trim();
            s.ServiceStopOnReceive = _serviceCheck.Checked;
            Settings.PushMru(s.RecentDestinationFolders, s.LastDestinationFolder);
            if (_serviceCheck.Checked) Settings.PushMru(s.RecentServices, s.LastServiceName);
            SettingsManager.Save(s);
        }

        private async void OnRefreshButtonClick(object sender, EventArgs e)
        {
            await RefreshAsync(silent: false);
        }

        private void OnBrowseButtonClick(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choisir le dossier de réception";
                dialog.SelectedPath = _destinationCombo.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _destinationCombo.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Gives the name column all the width the fixed columns leave, with a floor of 120 pixels.
        /// Example: the fixed columns total 80+90+110+120 = 400. An 800-pixel client area gives
        /// 800−400−4 = 396, while a 500-pixel one gives 96, which is raised to 120.
        /// </summary>
        private void OnFilesListResized(object sender, EventArgs e)
        {
            int fixedWidth = _colSize.Width + _colCount.Width + _colMachine.Width + _colDate.Width;
            int nameWidth = _filesList.ClientSize.Width - fixedWidth - 4;
            if (nameWidth < 120) nameWidth = 120;
            _colName.Width = nameWidth;
        }

        /// <summary>
        /// The list is owner-drawn only to lay out the headers: the text is left-aligned,
        /// vertically centred, on one line, cut with an ellipsis and inset by 4 pixels.
        /// </summary>
        private void OnFilesListDrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawBackground();
            using (var sf = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter
            })
            {
                Rectangle b = e.Bounds;
                b.X += 4;
                b.Width -= 4;
                e.Graphics.DrawString(e.Header.Text, e.Font, SystemBrushes.WindowText, b, sf);
            }
        }

        /// <summary>
        /// With OwnerDraw on, rows are handed back to default drawing so only the headers are
        /// custom.
        /// </summary>
        private void OnFilesListDrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void OnFilesListDrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// The link opens the destination folder in the shell and creates the folder first if it is
        /// missing. An empty destination or any failure is reported in the status label instead.
        /// </summary>
        private void OnDestinationLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string folder = (_destinationCombo.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(folder))
            {
                _statusLabel.Text = "Choisis d'abord un dossier de destination.";
                return;
            }
            try
            {
                if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
                _destinationLabel.LinkVisited = true;
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Impossible d'ouvrir le dossier : " + ex.Message;
            }
        }

        /// <summary>
        /// Only enables or disables the service inputs. The name stays as typed and is used by
        /// ReceiveAsync only while the box is checked.
        /// </summary>
        private void OnServiceCheckChanged(object sender, EventArgs e)
        {
            _serviceNameBox.Enabled = _serviceCheck.Checked;
            _serviceBrowseButton.Enabled = _serviceCheck.Checked;
        }

        private void OnServiceNameTextChanged(object sender, EventArgs e)
        {
            UpdateServiceDisplayLabel();
        }

        /// <summary>
        /// Opens the picker with the current name. On OK with a selection, it passes the chosen
        /// service's details to the label so the service is not looked up again.
        /// </summary>
        private void OnServiceBrowseButtonClick(object sender, EventArgs e)
        {
            using (var picker = new ServicePickerForm(_serviceNameBox.Text.Trim()))
            {
                if (picker.ShowDialog(this) == DialogResult.OK && picker.SelectedService != null)
                {
                    _serviceNameBox.Text = picker.SelectedService.Name;
                    UpdateServiceDisplayLabel(picker.SelectedService);
                }
            }
        }

        private async void OnReceiveSelectedClick(object sender, EventArgs e)
        {
            await ReceiveAsync(checkedOnly: true);
        }

        private async void OnReceiveAllClick(object sender, EventArgs e)
        {
            await ReceiveAsync(checkedOnly: false);
        }

        /// <summary>
        /// Only signals the token. ReceiveAsync observes it during the connection, the downloads,
        /// the server deletions and the extraction, then reports the cancellation in its own
        /// handler.
        /// </summary>
        private void OnCancelTransferClick(object sender, EventArgs e)
        {
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                try { _cts.Cancel(); } catch { }
                _cancelTransferButton.Enabled = false;
                _statusLabel.Text = "Annulation en cours...";
            }
        }

        /// <summary>
        /// Deletes every file of the last listing from the server after a confirmation that
        /// defaults to No. This works from _currentFiles, not from the checked rows.
        /// </summary>
        private async void OnPurgeButtonClick(object sender, EventArgs e)
        {
            if (_currentFiles == null || _currentFiles.Count == 0)
            {
                MessageBox.Show(this, "Aucun fichier à purger pour le code courant.",
                    "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string friend = _senderInfo != null ? _senderInfo.UserName : "(inconnu)";
            long totalBytes = _currentFiles.Sum(f => f.Size);
            var confirm = MessageBox.Show(this,
                "Supprimer définitivement " + _currentFiles.Count + " fichier(s) ("
                    + HumanSize(totalBytes) + ") de l'expéditeur '" + friend + "' ?\r\n\r\n"
                    + "Action IRRÉVERSIBLE.",
                "FileRelay - Purge",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            ToggleBusy(true);
            try
            {
                var s = SettingsManager.Load();
                using (var api = new ApiClient(s.ServerUrl, s.MasterKey))
                {
                    await api.ConnectAsync();
                    int total = _currentFiles.Count;
                    int done = 0;
                    int failed = 0;
                    // Loops over a copy of the list. One failed delete is counted and the loop
                    // continues with the next file. Progress example with 3 files: 33, 66, then
                    // 100 %.
                    foreach (var f in _currentFiles.ToList())
                    {
                        done++;
                        _statusLabel.Text = "Suppression " + done + "/" + total + " : " + f.FileName;
                        _progress.Value = total > 0 ? (int)(done * 100L / total) : 0;
                        // DoEvents lets the label and the progress bar repaint between deletions.
                        Application.DoEvents();
                        try
                        {
                            await api.DeleteAsync(f.Id);
                        }
                        catch
                        {
                            failed++;
                        }
                    }
                    _progress.Value = 100;
                    _statusLabel.Text = (done - failed) + " fichier(s) supprimé(s)"
                        + (failed > 0 ? " (" + failed + " échec(s))" : "") + ".";
                }
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Erreur : " + ex.Message;
                MessageBox.Show(this, ex.Message, "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ToggleBusy(false);
                // The refresh in finally runs whether the purge succeeded, partly failed or threw,
                // so the list matches what remains on the server.
                await RefreshAsync(silent: false);
            }
        }

        private void OnAboutButtonClick(object sender, EventArgs e)
        {
            using (var f = new AboutForm()) f.ShowDialog(this);
        }

        /// <summary>
        /// Without the right to manage services, the option is unchecked, locked and explained in
        /// red instead of failing later during a receive.
        /// </summary>
        private void ApplyServicePermissionGate()
        {
            if (_canManageServices) return;

            // Sans privilèges, on n'affiche pas la fonctionnalité comme cassée : on la
            // verrouille proprement et on indique pourquoi.
            _serviceCheck.Checked = false;
            _serviceCheck.Enabled = false;
            _serviceNameBox.Enabled = false;
            _serviceBrowseButton.Enabled = false;
            _serviceDisplayLabel.Text = "↳ Privilèges administrateur requis pour piloter un service Windows";
            _serviceDisplayLabel.ForeColor = Color.Firebrick;
        }

        /// <summary>
        /// An empty name clears the label. A service passed in by the picker is shown as is.
        /// Otherwise the name is looked up through ServiceController to show its display name and
        /// status, and any failure of that lookup shows "introuvable" in red.
        /// </summary>
        private void UpdateServiceDisplayLabel(WindowsServiceInfo info = null)
        {
            string name = _serviceNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                _serviceDisplayLabel.Text = string.Empty;
                return;
            }

            if (info != null)
            {
                // Résultat de la fenêtre de sélection : on a déjà tous les détails.
                _serviceDisplayLabel.Text = "↳ " + info.DisplayName;
                _serviceDisplayLabel.ForeColor = Color.DimGray;
                return;
            }

            try
            {
                using (var sc = new ServiceController(name))
                {
                    _serviceDisplayLabel.Text = "↳ " + sc.DisplayName + " (état : " + sc.Status + ")";
                    _serviceDisplayLabel.ForeColor = Color.DimGray;
                }
            }
            catch
            {
                _serviceDisplayLabel.Text = "↳ service introuvable";
                _serviceDisplayLabel.ForeColor = Color.Firebrick;
            }
        }

        // ================= Actions =================

        private async Task RefreshAsync(bool silent = false)
        {
            // Returns at once when a refresh is already running or no code is known. The flag is
            // set only after these checks, and is cleared again on the missing-URL return as well
            // as in finally.
            if (_refreshInProgress) return;
            if (string.IsNullOrEmpty(_senderPassword)) return;
            _refreshInProgress = true;

            var s = SettingsManager.Load();
            // A missing server URL is reported only for non-silent calls, so the 10-second timer
            // does not keep opening the same dialog.
            if (string.IsNullOrWhiteSpace(s.ServerUrl))
            {
                _refreshInProgress = false;
                if (!silent)
                    MessageBox.Show(this, "URL serveur manquante. Vérifie la clé Server.Url dans App.config.",
                        "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _refreshButton.Enabled = false;
            _statusLabel.Text = "Lecture des fichiers...";

            // Mémorise l'état décoché des fichiers actuellement affichés pour le conserver
            // après rechargement. Sans cela, le rechargement périodique (auto-refresh toutes
            // les 10 s) recoche systématiquement tous les fichiers et l'utilisateur n'a plus
            // moyen d'en sélectionner un seul à recevoir.
            var previouslyUnchecked = new HashSet<string>(
                _filesList.Items.Cast<ListViewItem>()
                    .Where(i => !i.Checked && i.Tag is RemoteFileInfo)
                    .Select(i => ((RemoteFileInfo)i.Tag).Id),
                StringComparer.OrdinalIgnoreCase);

            try
            {
                // The list is cleared only after the listing call has succeeded. On an error, the
                // previous rows and _currentFiles stay in place.
                using (var api = new ApiClient(s.ServerUrl, s.MasterKey))
                {
                    await api.ConnectAsync();
                    _currentFiles = await api.ListByPasswordAsync(_senderPassword);
                }

                _filesList.BeginUpdate();
                try
                {
                    _filesList.Items.Clear();
                    foreach (var f in _currentFiles)
                    {
                        string nameDisplay;
                        string countDisplay;
                        // A folder's name ends with a backslash. Its count column shows
                        // EntryCount, or "?" when that count is zero or negative; a plain file
                        // always counts as 1.
                        if (f.IsDirectory)
                        {
                            nameDisplay = f.FileName + "\\";
                            countDisplay = f.EntryCount > 0 ? f.EntryCount.ToString() : "?";
                        }
                        else
                        {
                            nameDisplay = f.FileName;
                            countDisplay = "1";
                        }

                        var item = new ListViewItem(new[]
                        {
                            nameDisplay,
                            f.DisplaySize,
                            countDisplay,
                            f.SenderMachineName ?? string.Empty,
                            f.UploadedUtc.ToString("dd/MM/yyyy HH:mm")
                        });
                        if (f.IsDirectory)
                        {
                            // Couleur bleue simple + nom terminé par '\' pour distinguer
                            // visuellement un dossier reçu d'un fichier.
                            item.ForeColor = Color.FromArgb(0, 90, 158);
                        }
                        item.Tag = f;
                        // Rows not in the previously unchecked set start checked, so files that
                        // appear for the first time are selected by default.
                        item.Checked = !previouslyUnchecked.Contains(f.Id);
                        _filesList.Items.Add(item);
                    }
                }
                finally
                {
                    _filesList.EndUpdate();
                }
                _statusLabel.Text = _currentFiles.Count + " fichier(s) en attente.";
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Erreur : " + ex.Message;
                if (!silent)
                    MessageBox.Show(this, ex.Message, "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _refreshButton.Enabled = true;
                _refreshInProgress = false;
            }
        }

        /// <summary>
        /// Order of steps: save settings, validate the code and the destination, choose the
        /// records, confirm large transfers, optionally stop the service, then download, extract
        /// and delete each record. Finally the service is restarted if needed, the controls are
        /// restored and the list is refreshed.
        /// </summary>
        private async Task ReceiveAsync(bool checkedOnly)
        {
            // Settings are saved before validation, so the folder and service choices are kept
            // even when the receive stops right after.
            PersistSettings();

            if (string.IsNullOrEmpty(_senderPassword))
            {
                MessageBox.Show(this, "Aucun code d'expéditeur saisi.", "FileRelay",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string dest = _destinationCombo.Text.Trim();
            if (string.IsNullOrEmpty(dest))
            {
                MessageBox.Show(this, "Choisir un dossier de destination.", "FileRelay",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // CreateDirectory does nothing when the folder exists, so this one call both creates
            // the folder and checks that the path is usable.
            try { Directory.CreateDirectory(dest); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossible de créer/accéder au dossier : " + ex.Message, "FileRelay",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Records sélectionnés pour le téléchargement.
            List<RemoteFileInfo> files;
            // "Receive checked" reads the rows' Tag records. "Receive all" takes the whole last
            // listing, checked or not.
            if (checkedOnly)
            {
                files = _filesList.Items
                    .Cast<ListViewItem>()
                    .Where(i => i.Checked)
                    .Select(i => (RemoteFileInfo)i.Tag)
                    .ToList();
            }
            else
            {
                files = _currentFiles.ToList();
            }

            if (files.Count == 0)
            {
                MessageBox.Show(this, "Aucun fichier à recevoir.", "FileRelay",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            long totalBytes = files.Sum(f => f.Size);
            // Example: 150 MB selected exceeds the 100 MB threshold. The question defaults to No,
            // and any answer other than Yes stops before anything is locked or downloaded.
            if (totalBytes > WarnThresholdBytes)
            {
                var confirm = MessageBox.Show(this,
                    "Le transfert pèse environ " + HumanSize(totalBytes) + " (" + files.Count + " fichier(s)).\r\n"
                    + "Cela dépasse 100 Mo et peut prendre du temps.\r\n\r\n"
                    + "Lancer quand même la réception ?",
                    "FileRelay – Transfert volumineux",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (confirm != DialogResult.Yes)
                {
                    _statusLabel.Text = "Réception annulée par l'utilisateur.";
                    return;
                }
            }

            ToggleBusy(true, allowCancel: true);
            // The token source is created right after ToggleBusy. From then on, the auto-refresh
            // tick sees a running transfer and stays idle.
            _cts = new CancellationTokenSource();

            string serviceName = _serviceCheck.Checked ? _serviceNameBox.Text.Trim() : null;
            bool serviceStopped = false;
            // The service status is taken before stopping. The finally block uses it to restart
            // the service only when it was running beforehand.
            ServiceControllerStatus? originalStatus = null;

            try
            {
                if (!string.IsNullOrEmpty(serviceName))
                {
                    if (!WindowsServiceHelper.ServiceExists(serviceName))
                    {
                        if (MessageBox.Show(this,
                            "Le service '" + serviceName + "' est introuvable.\nContinuer sans gérer le service ?",
                            "FileRelay", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                        {
                            ToggleBusy(false);
                            // This return still goes through finally, which restores the controls,
                            // disposes _cts and refreshes the list.
                            return;
                        }
                        // Clearing the name means the finally block will not try to restart
                        // anything.
                        serviceName = null;
                    }
                    else
                    {
                        originalStatus = WindowsServiceHelper.GetStatus(serviceName);
                        _statusLabel.Text = "Arrêt du service '" + serviceName + "'...";
                        Application.DoEvents();
                        try
                        {
                            // The helper is given a 60-second wait. serviceStopped is set only
                            // when Stop returns without throwing.
                            WindowsServiceHelper.Stop(serviceName, TimeSpan.FromSeconds(60));
                            serviceStopped = true;
                        }
                        catch (Exception ex)
                        {
                            if (MessageBox.Show(this,
                                "Impossible d'arrêter le service '" + serviceName + "' : " + ex.Message
                                + "\r\n\r\nContinuer sans gérer le service ?",
                                "FileRelay", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                            {
                                ToggleBusy(false);
                                return;
                            }
                            serviceName = null;
                        }
                    }
                }

                var s = SettingsManager.Load();
                using (var api = new ApiClient(s.ServerUrl, s.MasterKey))
                {
                    await api.ConnectAsync(_cts.Token);

                    // The total of the selected sizes is the denominator for one overall progress
                    // bar that spans all the files.
                    long totalExpected = files.Sum(f => f.Size);
                    long doneBefore = 0;
                    int index = 0;

                    foreach (var f in files)
                    {
                        index++;
                        _statusLabel.Text = "Réception " + index + "/" + files.Count + " : " + f.FileName
                            + (f.IsDirectory ? "\\" : "") + " (" + f.DisplaySize + ")";

                        // Les dossiers sont téléchargés sous forme d'archive ZIP temporaire
                        // (écrite dans le dossier de destination) puis extraits sur place.
                        string downloadTarget;
                        if (f.IsDirectory)
                        {
                            // A unique name in the destination folder keeps the temporary archive
                            // from colliding with real files or with other downloads.
                            downloadTarget = Path.Combine(dest, "FileRelay_" + Guid.NewGuid().ToString("N") + ".zip");
                        }
                        else
                        {
                            // This call may already rename an existing file of the same name to a
                            // .bak before the download starts.
                            downloadTarget = PrepareDestinationPath(dest, f.FileName);
                        }

                        // Each file's progress callback captures its own starting offset, so the
                        // bar keeps rising across files. Example: with files of 40 MB and 60 MB,
                        // receiving 30 MB of the second gives (40+30)×100/100 = 70 %. Math.Min
                        // keeps the value at or below 100.
                        long localBefore = doneBefore;
                        var progress = new Progress<long>(b =>
                        {
                            long totalRecv = localBefore + b;
                            int pct = totalExpected > 0 ? (int)Math.Min(100L, totalRecv * 100L / totalExpected) : 0;
                            _progress.Value = pct;
                        });

                        // On a cancelled folder download, the partial temporary ZIP is deleted
                        // before the cancellation is rethrown. A cancelled plain file is rethrown
                        // without that cleanup.
                        try { await api.DownloadAsync(f.Id, downloadTarget, progress, _cts.Token); }
                        catch (OperationCanceledException) when (f.IsDirectory) { try { File.Delete(downloadTarget); } catch { } throw; }
                        // The offset moves forward by the size from the listing, not by the bytes
                        // actually received.
                        doneBefore += f.Size;

                        if (f.IsDirectory)
                        {
                            _statusLabel.Text = "Extraction " + index + "/" + files.Count + " : " + f.FileName + "\\";
                            Application.DoEvents();
                            try
                            {
                                // Extraction runs on a worker thread so the form stays responsive,
                                // and the same token lets the cancel button stop it between
                                // entries or chunks.
                                await Task.Run(() => ExtractZipWithBackup(downloadTarget, dest, _cts.Token), _cts.Token);
                            }
                            catch (OperationCanceledException) { try { File.Delete(downloadTarget); } catch { } throw; }
                            catch (Exception ex)
                            {
                                // Extraction impossible (archive corrompue, etc.) : on conserve l'archive
                                // dans le dossier de destination pour ne pas perdre les données.
                                string fallbackZip = PrepareDestinationPath(dest, f.FileName + ".zip");
                                try { File.Move(downloadTarget, fallbackZip); } catch { }
                                MessageBox.Show(this,
                                    "Le dossier '" + f.FileName + "' a été reçu mais n'a pas pu être extrait :\r\n" + ex.Message
                                        + "\r\n\r\nL'archive est conservée dans le dossier de destination.",
                                    "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                // A null target marks the archive as kept, so the cleanup below
                                // skips it.
                                downloadTarget = null;
                            }
                            if (downloadTarget != null)
                            {
                                try { File.Delete(downloadTarget); } catch { }
                            }
                        }

                        // The record is deleted from the server once its download has finished,
                        // even if extraction failed. Delete errors are ignored.
                        try { await api.DeleteAsync(f.Id, _cts.Token); }
                        catch { }
                    }

                    _progress.Value = 100;
                    _statusLabel.Text = files.Count + " fichier(s) reçu(s) dans " + dest;
                }
            }
            catch (OperationCanceledException)
            {
                _statusLabel.Text = "Réception annulée.";
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Erreur : " + ex.Message;
                MessageBox.Show(this, ex.Message, "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The restart happens only if this run stopped the service itself, the name was
                // not cleared by a "continue without the service" answer, and the service was not
                // already stopped or stopping beforehand.
                if (serviceStopped && !string.IsNullOrEmpty(serviceName)
                    && originalStatus.HasValue && originalStatus.Value != ServiceControllerStatus.Stopped
                    && originalStatus.Value != ServiceControllerStatus.StopPending)
                {
                    try
                    {
                        _statusLabel.Text += "  Redémarrage du service '" + serviceName + "'...";
                        Application.DoEvents();
                        WindowsServiceHelper.Start(serviceName, TimeSpan.FromSeconds(60));
                        // The Replace swaps the "restarting" suffix for a "restarted" one, leaving
                        // the rest of the status text intact.
                        _statusLabel.Text = _statusLabel.Text.Replace("Redémarrage du service '" + serviceName + "'...",
                            "Service '" + serviceName + "' redémarré.");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this,
                            "Le service '" + serviceName + "' n'a pas pu être redémarré : " + ex.Message,
                            "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                ToggleBusy(false);
                _cts?.Dispose();
                _cts = null;
                // The fallback text is used only when no earlier step left a status message.
                if (string.IsNullOrEmpty(_statusLabel.Text)) _statusLabel.Text = "Terminé.";
                await RefreshAsync(silent: false);
            }
        }

        /// <summary>
        /// Cancel is enabled only when a caller asks for it, which the receive does and the purge
        /// does not. The service controls also honour the permission flag and the checkbox, so
        /// ending a busy phase cannot unlock them.
        /// </summary>
        private void ToggleBusy(bool busy, bool allowCancel = false)
        {
            _refreshButton.Enabled = !busy;
            _receiveAllButton.Enabled = !busy;
            _receiveSelectedButton.Enabled = !busy;
            _purgeButton.Enabled = !busy;
            _browseButton.Enabled = !busy;
            _destinationCombo.Enabled = !busy;
            _serviceCheck.Enabled = !busy && _canManageServices;
            _serviceNameBox.Enabled = !busy && _canManageServices && _serviceCheck.Checked;
            _serviceBrowseButton.Enabled = !busy && _canManageServices && _serviceCheck.Checked;
            _cancelTransferButton.Enabled = busy && allowCancel;
        }

        /// <summary>
        /// Replaces each invalid file-name character with "_" by splitting on those characters and
        /// rejoining, so "a:b" becomes "a_b". An existing file at that path is moved to
        /// "&lt;path&gt;.&lt;yyyyMMddHHmmssfff&gt;.bak", so the returned path is free to be
        /// written.
        /// </summary>
        private static string PrepareDestinationPath(string folder, string fileName)
        {
            string safe = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
            string candidate = Path.Combine(folder, safe);
            if (File.Exists(candidate))
            {
                string stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                string backup = candidate + "." + stamp + ".bak";
                if (File.Exists(backup))
                {
                    try { File.Delete(backup); } catch { }
                }
                File.Move(candidate, backup);
            }
            return candidate;
        }

        /// <summary>
        /// Uses 1024-based steps with the current culture's decimal separator. Examples: 500 gives
        /// "500 o", 1536 gives 1.5 Ko, and 3 × 1024³ gives 3.00 Go.
        /// </summary>
        private static string HumanSize(long bytes)
        {
            if (bytes < 1024) return bytes + " o";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " Ko";
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " Mo";
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " Go";
        }

        /// <summary>
        /// Unpacks each archive entry under destFolder and moves aside any file it would overwrite,
        /// as PrepareDestinationPath does.
        /// </summary>
        private static void ExtractZipWithBackup(string zipPath, string destFolder, CancellationToken ct)
        {
            string destFull = Path.GetFullPath(destFolder);
            // The trailing separator makes the prefix test below exact, so a destination such as
            // "C:\Dest" does not also accept paths under "C:\Dest2".
            if (!destFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                destFull = destFull + Path.DirectorySeparatorChar;

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // The entry path is resolved to a full path first, so ".." segments are
                    // collapsed. Any entry that would land outside the destination stops the whole
                    // extraction with an error.
                    string target = Path.GetFullPath(Path.Combine(destFull, entry.FullName));
                    if (!target.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Entrée d'archive en dehors du dossier de destination : " + entry.FullName);

                    // An entry with an empty Name is a directory entry and has no data to copy.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target); // entrée de dossier seul
                        continue;
                    }
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    if (File.Exists(target))
                    {
                        string stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        string backup = target + "." + stamp + ".bak";
                        if (File.Exists(backup))
                        {
                            try { File.Delete(backup); } catch { }
                        }
                        File.Move(target, backup);
                    }
                    using (var src = entry.Open())
                    using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
                    {
                        byte[] buf = new byte[81920];
                        int r;
                        // Cancellation is checked after each 81,920-byte read as well as before
                        // each entry, so a large file can also be interrupted.
                        while ((r = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            dst.Write(buf, 0, r);
                        }
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The container owns the auto-refresh timer, so disposing it also stops the ticks.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region UI construction

        /// <summary>
        /// Builds and lays out the controls and wires their events. It registers the 10-second
        /// auto-refresh timer with components, so Dispose releases the timer, and it turns on owner
        /// drawing for the file list, whose SizeChanged event resizes the name column.
        /// </summary>
        private void InitializeComponent()
        {
            _senderInfoLabel = new Label();
            _refreshButton = new Button();
            _destinationLabel = new LinkLabel();
            _destinationCombo = new ComboBox();
            _browseButton = new Button();
            _serviceCheck = new CheckBox();
            _serviceNameBox = new TextBox();
            _serviceBrowseButton = new Button();
            _serviceDisplayLabel = new Label();
            _filesLabel = new Label();
            _filesList = new ListView();
            _colName = new ColumnHeader();
            _colSize = new ColumnHeader();
            _colCount = new ColumnHeader();
            _colMachine = new ColumnHeader();
            _colDate = new ColumnHeader();
            _progress = new ProgressBar();
            _statusLabel = new Label();
            _receiveSelectedButton = new Button();
            _receiveAllButton = new Button();
            _cancelTransferButton = new Button();
            _purgeButton = new Button();
            _aboutButton = new Button();
            components = new System.ComponentModel.Container();
            _autoRefreshTimer = new System.Windows.Forms.Timer(components);

            this.SuspendLayout();

            _autoRefreshTimer.Interval = 10000;
            _autoRefreshTimer.Tick += OnAutoRefreshTick;

            _destinationLabel.AutoSize = true;
            _destinationLabel.LinkBehavior = LinkBehavior.HoverUnderline;
            _destinationLabel.Location = new System.Drawing.Point(12, 18);
            _destinationLabel.Name = "_destinationLabel";
            _destinationLabel.Size = new System.Drawing.Size(125, 15);
            _destinationLabel.TabIndex = 0;
            _destinationLabel.TabStop = true;
            _destinationLabel.Text = "Dossier de destination :";
            _destinationLabel.LinkClicked += OnDestinationLabelLinkClicked;

            _destinationCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _destinationCombo.FormattingEnabled = true;
            _destinationCombo.Location = new System.Drawing.Point(146, 14);
            _destinationCombo.Name = "_destinationCombo";
            _destinationCombo.Size = new System.Drawing.Size(580, 23);
            _destinationCombo.TabIndex = 1;

            _browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _browseButton.Location = new System.Drawing.Point(732, 13);
            _browseButton.Name = "_browseButton";
            _browseButton.Size = new System.Drawing.Size(76, 25);
            _browseButton.TabIndex = 2;
            _browseButton.Text = "Parcourir...";
            _browseButton.UseVisualStyleBackColor = true;
            _browseButton.Click += OnBrowseButtonClick;

            _serviceCheck.AutoSize = true;
            _serviceCheck.Location = new System.Drawing.Point(12, 50);
            _serviceCheck.Name = "_serviceCheck";
            _serviceCheck.Size = new System.Drawing.Size(355, 19);
            _serviceCheck.TabIndex = 3;
            _serviceCheck.Text = "Arrêter / redémarrer un service Windows pendant la copie :";
            _serviceCheck.UseVisualStyleBackColor = true;
            _serviceCheck.CheckedChanged += OnServiceCheckChanged;

            _serviceNameBox.Enabled = false;
            _serviceNameBox.Location = new System.Drawing.Point(370, 47);
            _serviceNameBox.Name = "_serviceNameBox";
            _serviceNameBox.Size = new System.Drawing.Size(280, 23);
            _serviceNameBox.TabIndex = 4;
            _serviceNameBox.TextChanged += OnServiceNameTextChanged;

            _serviceBrowseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _serviceBrowseButton.Enabled = false;
            _serviceBrowseButton.Location = new System.Drawing.Point(656, 46);
            _serviceBrowseButton.Name = "_serviceBrowseButton";
            _serviceBrowseButton.Size = new System.Drawing.Size(80, 25);
            _serviceBrowseButton.TabIndex = 5;
            _serviceBrowseButton.Text = "Choisir...";
            _serviceBrowseButton.UseVisualStyleBackColor = true;
            _serviceBrowseButton.Click += OnServiceBrowseButtonClick;

            _serviceDisplayLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _serviceDisplayLabel.AutoEllipsis = true;
            _serviceDisplayLabel.ForeColor = Color.DimGray;
            _serviceDisplayLabel.Location = new System.Drawing.Point(370, 72);
            _serviceDisplayLabel.Name = "_serviceDisplayLabel";
            _serviceDisplayLabel.Size = new System.Drawing.Size(440, 18);
            _serviceDisplayLabel.TabIndex = 6;

            _senderInfoLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _senderInfoLabel.AutoEllipsis = true;
            _senderInfoLabel.Font = new System.Drawing.Font("Segoe UI", 9.0F, System.Drawing.FontStyle.Bold);
            _senderInfoLabel.Location = new System.Drawing.Point(12, 110);
            _senderInfoLabel.Name = "_senderInfoLabel";
            _senderInfoLabel.Size = new System.Drawing.Size(796, 20);
            _senderInfoLabel.TabIndex = 7;
            _senderInfoLabel.Text = "Recevoir de : (en attente de saisie du code)";

            _refreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _refreshButton.Location = new System.Drawing.Point(718, 140);
            _refreshButton.Name = "_refreshButton";
            _refreshButton.Size = new System.Drawing.Size(90, 25);
            _refreshButton.TabIndex = 9;
            _refreshButton.Text = "Actualiser";
            _refreshButton.UseVisualStyleBackColor = true;
            _refreshButton.Click += OnRefreshButtonClick;

            _filesLabel.AutoSize = true;
            _filesLabel.Location = new System.Drawing.Point(12, 144);
            _filesLabel.Name = "_filesLabel";
            _filesLabel.Size = new System.Drawing.Size(120, 15);
            _filesLabel.TabIndex = 10;
            _filesLabel.Text = "Fichiers disponibles :";

            _filesList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _filesList.CheckBoxes = true;
            _filesList.Columns.AddRange(new ColumnHeader[] { _colName, _colSize, _colCount, _colMachine, _colDate });
            _filesList.FullRowSelect = true;
            _filesList.GridLines = true;
            _filesList.Location = new System.Drawing.Point(12, 170);
            _filesList.Name = "_filesList";
            _filesList.Size = new System.Drawing.Size(796, 360);
            _filesList.TabIndex = 11;
            _filesList.UseCompatibleStateImageBehavior = false;
            _filesList.View = View.Details;
            _filesList.OwnerDraw = true;
            _filesList.DrawColumnHeader += OnFilesListDrawColumnHeader;
            _filesList.DrawItem += OnFilesListDrawItem;
            _filesList.DrawSubItem += OnFilesListDrawSubItem;
            _filesList.SizeChanged += OnFilesListResized;

            _colName.Text = "Nom";
            _colName.Width = 400;
            _colSize.Text = "Taille";
            _colSize.TextAlign = HorizontalAlignment.Right;
            _colSize.Width = 80;
            _colCount.Text = "Nb fichiers";
            _colCount.TextAlign = HorizontalAlignment.Right;
            _colCount.Width = 90;
            _colMachine.Text = "Machine";
            _colMachine.Width = 110;
            _colDate.Text = "Date (UTC)";
            _colDate.Width = 120;

            _progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _progress.Location = new System.Drawing.Point(12, 540);
            _progress.Name = "_progress";
            _progress.Size = new System.Drawing.Size(796, 20);
            _progress.TabIndex = 12;

            _statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _statusLabel.AutoEllipsis = true;
            _statusLabel.Location = new System.Drawing.Point(12, 566);
            _statusLabel.Name = "_statusLabel";
            _statusLabel.Size = new System.Drawing.Size(796, 20);
            _statusLabel.TabIndex = 13;
            _statusLabel.Text = "Prêt.";

            _cancelTransferButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _cancelTransferButton.Enabled = false;
            _cancelTransferButton.Location = new System.Drawing.Point(440, 597);
            _cancelTransferButton.Name = "_cancelTransferButton";
            _cancelTransferButton.Size = new System.Drawing.Size(110, 30);
            _cancelTransferButton.TabIndex = 18;
            _cancelTransferButton.Text = "Annuler";
            _cancelTransferButton.UseVisualStyleBackColor = true;
            _cancelTransferButton.Click += OnCancelTransferClick;

            _receiveSelectedButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _receiveSelectedButton.Location = new System.Drawing.Point(560, 597);
            _receiveSelectedButton.Name = "_receiveSelectedButton";
            _receiveSelectedButton.Size = new System.Drawing.Size(120, 30);
            _receiveSelectedButton.TabIndex = 14;
            _receiveSelectedButton.Text = "Recevoir &cochés";
            _receiveSelectedButton.UseVisualStyleBackColor = true;
            _receiveSelectedButton.Click += OnReceiveSelectedClick;

            _receiveAllButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _receiveAllButton.Location = new System.Drawing.Point(688, 597);
            _receiveAllButton.Name = "_receiveAllButton";
            _receiveAllButton.Size = new System.Drawing.Size(120, 30);
            _receiveAllButton.TabIndex = 15;
            _receiveAllButton.Text = "Recevoir &tout";
            _receiveAllButton.UseVisualStyleBackColor = true;
            _receiveAllButton.Click += OnReceiveAllClick;

            _purgeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _purgeButton.ForeColor = Color.Firebrick;
            _purgeButton.Location = new System.Drawing.Point(12, 597);
            _purgeButton.Name = "_purgeButton";
            _purgeButton.Size = new System.Drawing.Size(100, 30);
            _purgeButton.TabIndex = 16;
            _purgeButton.Text = "Purger";
            _purgeButton.UseVisualStyleBackColor = true;
            _purgeButton.Click += OnPurgeButtonClick;

            _aboutButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _aboutButton.Location = new System.Drawing.Point(120, 597);
            _aboutButton.Name = "_aboutButton";
            _aboutButton.Size = new System.Drawing.Size(90, 30);
            _aboutButton.TabIndex = 17;
            _aboutButton.Text = "À propos...";
            _aboutButton.UseVisualStyleBackColor = true;
            _aboutButton.Click += OnAboutButtonClick;

            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(820, 640);
            this.Controls.Add(_aboutButton);
            this.Controls.Add(_purgeButton);
            this.Controls.Add(_cancelTransferButton);
            this.Controls.Add(_receiveAllButton);
            this.Controls.Add(_receiveSelectedButton);
            this.Controls.Add(_statusLabel);
            this.Controls.Add(_progress);
            this.Controls.Add(_filesList);
            this.Controls.Add(_filesLabel);
            this.Controls.Add(_serviceDisplayLabel);
            this.Controls.Add(_serviceBrowseButton);
            this.Controls.Add(_serviceNameBox);
            this.Controls.Add(_serviceCheck);
            this.Controls.Add(_browseButton);
            this.Controls.Add(_destinationCombo);
            this.Controls.Add(_destinationLabel);
            this.Controls.Add(_refreshButton);
            this.Controls.Add(_senderInfoLabel);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MinimumSize = new System.Drawing.Size(720, 540);
            this.Name = "ReceiveForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "FileRelay – Réception";

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
