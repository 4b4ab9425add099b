using System;
using System.Threading;
using System.Windows.Forms;

namespace FileRelay.Client.Services
{
    /// <summary>
    /// Vérifie silencieusement, au démarrage du client, si une mise à jour est disponible
    /// sur le serveur FileRelay. Si oui, propose de la télécharger (elle sera appliquée
    /// au prochain démarrage du client, pattern sûr Windows pour les fichiers verrouillés).
    /// </summary>
    public static class UpdateChecker
    {
        private static int _alreadyRan;

        /// <summary>
        /// Lance une vérification (async, non bloquante). Peut être appelée sans timeout dédié.
        /// </summary>
        /// <param name="owner">Fenêtre propriétaire pour les boîtes de dialogue.</param>
        /// <param name="statusReporter">Callback optionnel pour une barre d'état (peut être null).</param>
        public static async System.Threading.Tasks.Task RunAsync(IWin32Window owner, Action<string> statusReporter = null)
        {
            // Une seule vérification par lancement du processus.
            if (Interlocked.Exchange(ref _alreadyRan, 1) != 0)
            {
                return;
            }

            // Without a server URL no check is done.
            Models.Settings s = SettingsManager.Load();
            if (string.IsNullOrWhiteSpace(s.ServerUrl))
            {
                return;
            }

            try
            {
                var svc = new UpdateService(s.ServerUrl);
                // ConfigureAwait(true) resumes on the UI thread, which the message boxes below
                // need.
                UpdateService.UpdateCheckResult res = await svc.CheckAsync().ConfigureAwait(true);

                if (!res.Available)
                {
                    statusReporter?.Invoke("Client a jour.");
                    return;
                }

                string notes = string.IsNullOrEmpty(res.Info?.ReleaseNotes)
                    ? string.Empty
                    : (Environment.NewLine + Environment.NewLine + "Notes : " + res.Info.ReleaseNotes);

                string message =
                    "Une nouvelle version de FileRelay est disponible : " + res.Remote +
                    Environment.NewLine + "Version actuelle : " + res.Local +
                    notes +
                    Environment.NewLine + Environment.NewLine +
                    "Telecharger maintenant ? Elle sera appliquee au prochain demarrage du client.";

                string caption = res.Mandatory
                    ? "FileRelay - Mise a jour obligatoire"
                    : "FileRelay - Mise a jour disponible";

                MessageBoxIcon icon = res.Mandatory ? MessageBoxIcon.Warning : MessageBoxIcon.Information;

                DialogResult answer = MessageBox.Show(owner, message, caption,
                    MessageBoxButtons.YesNo, icon, MessageBoxDefaultButton.Button1);

                if (answer != DialogResult.Yes)
                {
                    if (res.Mandatory)
                    {
                        MessageBox.Show(owner,
                            "Cette mise a jour est obligatoire pour rester compatible avec le serveur." +
                            Environment.NewLine + "Le client va se fermer.",
                            "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Declining a mandatory update closes the whole application.
                        Application.Exit();
                    }
                    return;
                }

                statusReporter?.Invoke("Telechargement de la mise a jour...");
                var prog = new Progress<long>(bytes =>
                {
                    statusReporter?.Invoke("Telechargement : " + HumanSize(bytes));
                });

                // The update is only downloaded and staged here; it is applied at the next start.
                await svc.DownloadAndStageAsync(res.Info, prog).ConfigureAwait(true);

                MessageBox.Show(owner,
                    "Mise a jour telechargee avec succes." + Environment.NewLine + Environment.NewLine +
                    "Elle sera appliquee automatiquement au prochain demarrage du client." + Environment.NewLine +
                    "Tu peux continuer ta session actuelle normalement.",
                    "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Information);

                statusReporter?.Invoke("Mise a jour prete (sera appliquee au prochain demarrage).");
            }
            catch (Exception e)
            {
                // Silencieux côté utilisateur : une panne serveur ou réseau ne doit jamais
                // empêcher le client de démarrer.
                statusReporter?.Invoke("MAJ : " + e.Message);
            }
        }

        /// <summary>
        /// Uses binary units; for example, 1536 bytes gives "1.5 Ko" and 3145728 gives "3.0 Mo".
        /// </summary>
        private static string HumanSize(long bytes)
        {
            if (bytes < 1024) return bytes + " o";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " Ko";
            if (bytes < 1024 * 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("0.0") + " Mo";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " Go";
        }
    }
}
