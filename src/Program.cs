/*
 * Entry point that picks send mode when at least one argument names an existing file or folder,
 * and receive mode when no argument is given. The exit code is 0 on a normal end, 1 when arguments
 * were given but none is an existing path, and 2 when an exception escapes either mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FileRelay.Client.Forms;
using FileRelay.Client.Services;

namespace FileRelay.Client
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms windows and message boxes need the UI thread to run in a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Both calls must run before the first window or message box is created, or they have
            // no effect on it.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // Sélection des paramètres valides seulement (anti double-clic Explorer
                // qui pourrait ajouter un espace résiduel ou un arg parasite).
                if (args != null && args.Length > 0)
                {
                    // Only arguments that name an existing file or folder are kept: for "C:\a.txt"
                    // and " ", only "C:\a.txt" survives, and only if it exists.
                    string[] validPaths = args.Where(p => File.Exists(p) || Directory.Exists(p)).ToArray();

                    if (validPaths.Length > 0)
                    {
                        return SendInstance.Run(validPaths);
                    }

                    // Args fournis mais aucun n'est un chemin valide → ne pas tomber
                    // silencieusement en mode réception (ça masquerait une anomalie).
                    MessageBox.Show(
                        "Argument inconnu : " + args[0] + "\r\n\r\n" +
                        "Usages :\r\n" +
                        "  FileRelay.Client.exe                 → mode réception\r\n" +
                        "  FileRelay.Client.exe <fichier>...    → mode envoi\r\n\r\n" +
                        "Pour (dés)installer le menu contextuel, utiliser :\r\n" +
                        "  FileRelay.Launcher.exe /register\r\n" +
                        "  FileRelay.Launcher.exe /unregister",
                        "FileRelay",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return 1;
                }

                Application.Run(new ReceiveForm());
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception from either mode ends here, and the user sees both the message and
                // the stack trace.
                MessageBox.Show("Erreur fatale : " + ex.Message + "\r\n\r\n" + ex.StackTrace,
                                "FileRelay", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
        }
    }
}
