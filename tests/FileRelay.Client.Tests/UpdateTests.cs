/*
 * Tests the update flow against a TestRelay that also serves a downloads folder. Publish writes a
 * version 99 package and its version.json there and resets the checker's run-once flag. Opening
 * ReceiveForm and entering a code then brings up the update question. Accepting stages the new
 * executable in the local update folder with a READY marker; declining an update that requires
 * version 99 must close the window by itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using FileRelay.Client.Forms;
using FileRelay.Client.Services;
using Xunit;
using static FileRelay.Client.Tests.UiRun;

namespace FileRelay.Client.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Staging folder for a downloaded update, holding the READY marker and the next subfolder.
        /// </summary>
        private static string UpdateDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FileRelay", "update");

        /// <summary>Publie une version 99 (exe dans un unique dossier racine du ZIP) et réarme la vérification unique.</summary>
        private static void Publish(TestRelay relay, string minClientVersion)
        {
            // The exe sits inside one root folder, FileRelay-99, which CreateFromDirectory keeps
            // because includeBaseDirectory is true.
            string package = relay.NewFile("paquet/FileRelay-99/FileRelay.Client.exe", "nouvel exe");
            ZipFile.CreateFromDirectory(Path.GetDirectoryName(package), Path.Combine(relay.Downloads, "FileRelay-99.zip"),
                CompressionLevel.Optimal, includeBaseDirectory: true);
            File.WriteAllText(Path.Combine(relay.Downloads, "version.json"),
                "{ \"version\": \"99.0.0.0\", \"downloadUrl\": \"downloads/FileRelay-99.zip\", \"minClientVersion\": \"" + minClientVersion + "\", \"releaseNotes\": \"notes\" }");
            // Setting the static _alreadyRan field back to 0 lets the check run again in this
            // process after an earlier test has already triggered it.
            typeof(UpdateChecker).GetField("_alreadyRan", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
        }

        [Fact]
        public void A_newer_version_is_downloaded_and_staged_for_the_next_start()
        {
            using (var relay = new TestRelay())
            {
                Publish(relay, "1.0.0.0");
                string code = relay.Send();
                var seen = new List<string>();
                string status = null;

                // Yes goes to the new-version question and OK to the rest; the step waits for the
                // second message, the one shown after the download.
                Run(() => Application.Run(new ReceiveForm()), m => { seen.Add(m); return m.StartsWith("Une nouvelle version") ? DialogResult.Yes : DialogResult.OK; },
                    ReceiveTests.EnterCode(code),
                    Step(() => seen.Count == 2, () => status = Ctl<Label>(Open<ReceiveForm>(), "_statusLabel").Text));

                Assert.Contains("99.0.0.0", seen[0]);
                Assert.StartsWith("Mise a jour telechargee", seen[1]);
                Assert.StartsWith("Mise a jour prete", status);
                // READY holds the staged version, and next holds the exe unpacked out of its root
                // folder.
                Assert.Equal("99.0.0.0", File.ReadAllText(Path.Combine(UpdateDir, "READY")));
                Assert.Equal("nouvel exe", File.ReadAllText(Path.Combine(UpdateDir, "next", "FileRelay.Client.exe")));
            }
        }

        [Fact]
        public void Declining_a_mandatory_update_closes_the_application()
        {
            using (var relay = new TestRelay())
            {
                Publish(relay, "99.0.0.0");
                string code = relay.Send();
                // EndsByItself : la fenêtre de réception se ferme sans que le test la ferme.
                var run = Run(() => Application.Run(new ReceiveForm()),
                    m => m.StartsWith("Une nouvelle version") ? DialogResult.No : DialogResult.OK, ReceiveTests.EnterCode(code), EndsByItself);

                // Declining makes the client warn that the update is mandatory before the window
                // closes.
                Assert.Contains(run.Messages, m => m.StartsWith("Cette mise a jour est obligatoire"));
            }
        }
    }
}
