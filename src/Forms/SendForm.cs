/*
 * Runs a send session. When the window is first shown, it connects, registers the sender and
 * displays the returned code, then uploads the queued paths one at a time. Paths given to the
 * constructor, or later through AppendFiles, go both into _pending and into the list.
 * SendPendingAsync drains that queue through SendOneAsync, which first zips a folder into a
 * temporary archive. _sending keeps a single drain running, and _cts belongs only to the current
 * upload, so the cancel button and closing the window stop only that transfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FileRelay.Client.Services;

namespace FileRelay.Client.Forms
{
    /// <summary>
    /// Mode envoi : enregistre l'expéditeur, affiche le code à transmettre au destinataire puis
    /// envoie les chemins un par un (un dossier part sous forme de ZIP de lui-même).
    /// </summary>
    public class SendForm : Form
    {
        /// <summary>
        /// Rows still to send, in order of arrival. Each row's Tag holds the path, and its second
        /// sub-item shows the state.
        /// </summary>
        private readonly Queue<ListViewItem> _pending = new Queue<ListViewItem>();
        private ApiClient _api;
        /// <summary>
        /// Null until registration succeeds; AppendFiles uses this to decide whether to start
        /// sending at once or leave the queue for OnShown.
        /// </summary>
        private string _password;
        /// <summary>
        /// True while a drain loop runs. A second call returns at once, and the running loop still
        /// reaches rows enqueued meanwhile because it rechecks Count on every pass.
        /// </summary>
        private bool _sending;
        private CancellationTokenSource _cts;

        private Label _codeLabel;
        private TextBox _codeBox;
        private ListView _filesList;
        private ColumnHeader _colName;
        private ColumnHeader _colState;
        private ProgressBar _progress;
        private Label _statusLabel;
        private Button _cancelTransferButton;

        public SendForm(string[] initialFiles)
        {
            InitializeComponent();
            Icon = AppIcon.Load();
            AppendFiles(initialFiles);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                _statusLabel.Text = "Connexion au serveur...";
                var s = SettingsManager.Load();
                _api = new ApiClient(s.ServerUrl, s.MasterKey);
                await _api.ConnectAsync();
                // If connection or registration fails, the method returns before sending. Queued
                // rows then stay "en attente", and _password stays null, so AppendFiles will not
                // start sends either.
                _password = (await _api.RegisterSenderAsync()).Password;
                _codeBox.Text = _password;
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Erreur : " + ex.Message;
                MessageBox.Show(this, "Connexion au serveur impossible : " + ex.Message, "FileRelay",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            await SendPendingAsync();
        }

        /// <summary>
        /// Ajoute des chemins à la liste ; ils partent sous le même code après ceux en attente.
        /// </summary>
        public void AppendFiles(string[] paths)
        {
            if (paths == null) return;
            foreach (var path in paths)
            {
                var item = new ListViewItem(new[] { path, "en attente" }) { Tag = path };
                _filesList.Items.Add(item);
                _pending.Enqueue(item);
            }
            // Before registration this only queues. Afterwards it starts a drain, or, if one is
            // already running, that loop picks up the new rows.
            if (_password != null) _ = SendPendingAsync();
        }

        private async Task SendPendingAsync()
        {
            if (_sending) return;
            _sending = true;
            try
            {
                while (_pending.Count > 0)
                {
                    await SendOneAsync(_pending.Dequeue());
                }
                // Written after every drain, even when uploads failed or were cancelled; each
                // row's state holds the outcome for its own path.
                _statusLabel.Text = "Envois terminés. Code à communiquer : " + _password;
            }
            finally
            {
                _sending = false;
            }
        }

        private async Task SendOneAsync(ListViewItem item)
        {
            string path = (string)item.Tag;
            string tempZip = null;
            // A fresh source for each upload, so a cancel touches only the transfer in progress
            // and later rows still start.
            _cts = new CancellationTokenSource();
            _cancelTransferButton.Enabled = true;
            _progress.Value = 0;
            item.SubItems[1].Text = "en cours";
            try
            {
                string uploadPath = path;
                string remoteName = null;
                int entryCount = 0;
                // A path that is not an existing folder is sent as a file; if it does not exist at
                // all, FileInfo.Length throws and the row shows the failure.
                bool isDirectory = Directory.Exists(path);
                if (isDirectory)
                {
                    // Le dossier lui-même est la racine de l'archive : l'extraction côté réception
                    // le recrée sous son nom dans le dossier de destination.
                    string folder = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // Trimming the separators first matters. For C:\Data\Docs\, GetFileName would
                    // return an empty string, while after trimming it returns Docs, which is used
                    // as the remote name and in the status text.
                    remoteName = Path.GetFileName(folder);
                    _statusLabel.Text = "Compression de " + remoteName + "...";
                    // The GUID in the name keeps two archives in the temp folder from colliding;
                    // the finally block deletes the archive whatever the outcome.
                    tempZip = Path.Combine(Path.GetTempPath(), "FileRelay_" + Guid.NewGuid().ToString("N") + ".zip");
                    // Compression runs on a pool thread so the window stays responsive;
                    // includeBaseDirectory puts every entry under Docs/ in the example above.
                    await Task.Run(() => ZipFile.CreateFromDirectory(folder, tempZip, CompressionLevel.Optimal, includeBaseDirectory: true));
                    // Counts files only, across all subfolders; empty folders add nothing to the
                    // count sent with the upload.
                    entryCount = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length;
                    uploadPath = tempZip;
                }

                // Size of what is actually sent, which is the archive for a folder, so progress is
                // measured against the uploaded bytes.
                long total = new FileInfo(uploadPath).Length;
                // Progress<T> posts its reports to the UI thread it was created on. For example,
                // 30000 of 120000 bytes gives 30000 * 100 / 120000 = 25. Math.Min caps the value
                // at 100, an empty file shows 0 instead of dividing by zero, and IsDisposed skips
                // reports that arrive after the window has closed.
                var progress = new Progress<long>(b =>
                {
                    if (!_progress.IsDisposed)
                        _progress.Value = total > 0 ? (int)Math.Min(100L, b * 100L / total) : 0;
                });

                _statusLabel.Text = "Envoi de " + (remoteName ?? Path.GetFileName(path)) + "...";
                // remoteName is null for a plain file and holds the folder name otherwise;
                // isDirectory and entryCount are passed along with it.
                await _api.UploadAsync(uploadPath, _password, progress, _cts.Token, remoteName, isDirectory, entryCount);
                item.SubItems[1].Text = "envoyé";
            }
            catch (OperationCanceledException)
            {
                // Cancellation marks only this row; the loop in SendPendingAsync goes on with the
                // next path.
                item.SubItems[1].Text = "annulé";
            }
            catch (Exception ex)
            {
                item.SubItems[1].Text = "échec : " + ex.Message;
            }
            finally
            {
                if (tempZip != null)
                {
                    // Deletion errors are swallowed so that a locked temp file cannot replace the
                    // upload's own result in the row.
                    try { File.Delete(tempZip); } catch { }
                }
                _cancelTransferButton.Enabled = false;
                _cts.Dispose();
                // Nulling _cts lets OnCancelTransferClick and OnFormClosed tell that no transfer
                // is running.
                _cts = null;
            }
        }

        private void OnCancelTransferClick(object sender, EventArgs e)
        {
            if (_cts != null)
            {
                try { _cts.Cancel(); } catch { }
                _cancelTransferButton.Enabled = false;
                _statusLabel.Text = "Annulation en cours...";
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closing cancels the current upload and empties the queue, so the running drain loop
            // stops after that row.
            try { _cts?.Cancel(); } catch { }
            _pending.Clear();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // _api is still null if OnShown never got as far as creating it.
            if (disposing) _api?.Dispose();
            base.Dispose(disposing);
        }

        #region UI construction

        private void InitializeComponent()
        {
            _codeLabel = new Label();
            _codeBox = new TextBox();
            _filesList = new ListView();
            _colName = new ColumnHeader();
            _colState = new ColumnHeader();
            _progress = new ProgressBar();
            _statusLabel = new Label();
            _cancelTransferButton = new Button();

            this.SuspendLayout();

            _codeLabel.AutoSize = true;
            _codeLabel.Location = new System.Drawing.Point(12, 18);
            _codeLabel.Name = "_codeLabel";
            _codeLabel.Size = new System.Drawing.Size(200, 15);
            _codeLabel.TabIndex = 0;
            _codeLabel.Text = "Code à communiquer au destinataire :";

            _codeBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _codeBox.Font = new System.Drawing.Font("Consolas", 14F, System.Drawing.FontStyle.Bold);
            _codeBox.Location = new System.Drawing.Point(240, 10);
            _codeBox.Name = "_codeBox";
            _codeBox.ReadOnly = true;
            _codeBox.Size = new System.Drawing.Size(368, 30);
            _codeBox.TabIndex = 1;

            _filesList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _filesList.Columns.AddRange(new ColumnHeader[] { _colName, _colState });
            _filesList.FullRowSelect = true;
            _filesList.Location = new System.Drawing.Point(12, 50);
            _filesList.Name = "_filesList";
            _filesList.Size = new System.Drawing.Size(596, 250);
            _filesList.TabIndex = 2;
            _filesList.UseCompatibleStateImageBehavior = false;
            _filesList.View = View.Details;

            _colName.Text = "Fichier / dossier";
            _colName.Width = 400;
            _colState.Text = "État";
            _colState.Width = 180;

            _progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _progress.Location = new System.Drawing.Point(12, 310);
            _progress.Name = "_progress";
            _progress.Size = new System.Drawing.Size(596, 20);
            _progress.TabIndex = 3;

            _statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _statusLabel.AutoEllipsis = true;
            _statusLabel.Location = new System.Drawing.Point(12, 336);
            _statusLabel.Name = "_statusLabel";
            _statusLabel.Size = new System.Drawing.Size(596, 20);
            _statusLabel.TabIndex = 4;
            _statusLabel.Text = "Prêt.";

            _cancelTransferButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _cancelTransferButton.Enabled = false;
            _cancelTransferButton.Location = new System.Drawing.Point(498, 362);
            _cancelTransferButton.Name = "_cancelTransferButton";
            _cancelTransferButton.Size = new System.Drawing.Size(110, 30);
            _cancelTransferButton.TabIndex = 5;
            _cancelTransferButton.Text = "Annuler";
            _cancelTransferButton.UseVisualStyleBackColor = true;
            _cancelTransferButton.Click += OnCancelTransferClick;

            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(620, 404);
            this.Controls.Add(_cancelTransferButton);
            this.Controls.Add(_statusLabel);
            this.Controls.Add(_progress);
            this.Controls.Add(_filesList);
            this.Controls.Add(_codeBox);
            this.Controls.Add(_codeLabel);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MinimumSize = new System.Drawing.Size(480, 320);
            this.Name = "SendForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "FileRelay – Envoi";

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
