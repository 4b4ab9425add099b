/*
 * Drives the receive window end to end against a TestRelay server. Each test sends files or
 * folders under a code, opens ReceiveForm on the UI thread and types the code into the prompt.
 * Each step acts on the file list once its ready condition holds, and message boxes are answered
 * through the answer callback. The static helpers look up the open ReceiveForm and its controls by
 * name on every access, so each timer tick sees fresh values. Assertions run after the window has
 * closed and check the destination folder, the server listing and the saved settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FileRelay.Client.Forms;
using FileRelay.Client.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static FileRelay.Client.Tests.UiRun;

namespace FileRelay.Client.Tests
{
    public class ReceiveTests
    {
        /// <summary>
        /// Evaluated on each access and null once the window has closed, which is why Listed tests
        /// it first.
        /// </summary>
        private static ReceiveForm Receive => Open<ReceiveForm>();
        private static ListView Files => Ctl<ListView>(Receive, "_filesList");
        private static string Status => Ctl<Label>(Receive, "_statusLabel").Text;

        /// <summary>
        /// The list counts as loaded only when it has the expected number of rows and the refresh
        /// button is enabled again, so a step never acts while a load is still running.
        /// </summary>
        private static bool Listed(int count) =>
            Receive != null && Files.Items.Count == count && Ctl<Button>(Receive, "_refreshButton").Enabled;

        private static void Click(string button) => Ctl<Button>(Receive, button).PerformClick();

        private static void SetDestination(string folder) => Ctl<ComboBox>(Receive, "_destinationCombo").Text = folder;

        /// <summary>
        /// Waits for the code prompt, fills the password box and presses OK; it is internal so the
        /// update tests can reuse it. Each call is one step, so a wrong code followed by a right
        /// one takes two calls.
        /// </summary>
        internal static (Func<bool>, Action) EnterCode(string code) =>
            Step(() => Open<PasswordPromptForm>() != null, () =>
            {
                var prompt = Open<PasswordPromptForm>();
                Ctl<TextBox>(prompt, "_passwordBox").Text = code;
                Ctl<Button>(prompt, "_okButton").PerformClick();
            });

        /// <summary>
        /// Application.Run blocks until the receive window closes, either by itself or because
        /// UiRun closes the remaining forms after the last step.
        /// </summary>
        private static UiRun RunReceive(Func<string, DialogResult> answer, params (Func<bool>, Action)[] steps) =>
            Run(() => Application.Run(new ReceiveForm()), answer, steps);

        /// <summary>Envoie un dossier comme SendForm : ZIP de lui-même, isDirectory et nombre de fichiers.</summary>
        private static void SendFolder(TestRelay relay, string code, string folder)
        {
            // A random name under the relay root keeps the ZIPs from colliding, and
            // includeBaseDirectory puts the folder name at the top of every entry.
            string zip = Path.Combine(relay.Root, Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, includeBaseDirectory: true);
            // The asynchronous upload runs on a pool thread and is waited on, so the send has
            // finished before the test opens the window.
            Task.Run(async () =>
            {
                using (var api = relay.Api())
                    await api.UploadAsync(zip, code, remoteFileName: Path.GetFileName(folder), isDirectory: true,
                        entryCount: Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);
            }).GetAwaiter().GetResult();
        }

        [Fact]
        public void The_code_prompt_refuses_an_empty_or_unknown_code_and_accepts_a_known_one()
        {
            using (var relay = new TestRelay())
            {
                // Send with no paths only registers a code, so the list is expected to be empty.
                string code = relay.Send();
                var seen = new List<string>();
                string label = null;

                // Every box is recorded and answered OK. After each wrong code, an empty step
                // waits until its warning has been seen, so the next EnterCode finds the prompt
                // open again.
                RunReceive(m => { seen.Add(m); return DialogResult.OK; },
                    EnterCode(""),
                    Step(() => seen.Count == 1, () => { }),
                    EnterCode("INCONNU"),
                    Step(() => seen.Count == 2, () => { }),
                    EnterCode(code),
                    Step(() => Open<PasswordPromptForm>() == null && Listed(0), () => label = Ctl<Label>(Receive, "_senderInfoLabel").Text));

                Assert.Contains("Saisis le code", seen[0]);
                Assert.Contains("404", seen[1]);
                // The expected sender is the current user and machine, the session this test's
                // send ran under.
                Assert.Equal("Recevoir de : " + Environment.UserName + " (" + Environment.MachineName + ") — Code : " + code, label);
            }
        }

        [Fact]
        public void Cancelling_the_code_prompt_closes_the_receive_window()
        {
            Run(() => Application.Run(new ReceiveForm()), null,
                Step(() => Open<PasswordPromptForm>() != null, () => Ctl<Button>(Open<PasswordPromptForm>(), "_cancelButton").PerformClick()),
                EndsByItself);
        }

        [Fact]
        public void The_list_shows_folders_and_keeps_unchecked_rows_across_a_refresh()
        {
            using (var relay = new TestRelay())
            {
                string code = relay.Send(relay.NewFile("a.txt", "a"));
                relay.NewFile("dossier/1.txt", "1");
                relay.NewFile("dossier/sous/2.txt", "2");
                // The folder goes under the same code as a.txt, so the first list has two rows:
                // one file and one folder.
                SendFolder(relay, code, Path.Combine(relay.Root, "dossier"));
                List<string[]> rows = null;

                RunReceive(null,
                    EnterCode(code),
                    Step(() => Listed(2), () =>
                    {
                        // Unchecking a.txt before the refresh shows that a refresh keeps the
                        // checked state of rows already listed, while the new b.txt arrives
                        // checked.
                        Files.Items.Cast<ListViewItem>().Single(i => i.Text == "a.txt").Checked = false;
                        relay.Send(relay.NewFile("b.txt", "b"));
                        Click("_refreshButton");
                    }),
                    Step(() => Listed(3), () => rows = Files.Items.Cast<ListViewItem>()
                        .Select(i => new[] { i.Text, i.SubItems[2].Text, i.Checked.ToString() }).ToList()));

                // The columns are name, entry count and checked state. A folder shows a trailing
                // backslash and its file count; a plain file counts as 1.
                Assert.Equal(new[] { "a.txt", "1", "False" }, rows[0]);
                Assert.Equal(new[] { "dossier\\", "2", "True" }, rows[1]);
                Assert.Equal(new[] { "b.txt", "1", "True" }, rows[2]);
            }
        }

        [Fact]
        public void Receiving_checked_rows_unpacks_them_keeps_older_files_and_deletes_them_on_the_server()
        {
            using (var relay = new TestRelay())
            {
                // Two files plus a folder make three rows. a.txt already exists in the destination
                // with other content, so receiving it must keep the old copy.
                string code = relay.Send(relay.NewFile("envoi/a.txt", "nouveau"), relay.NewFile("envoi/garde.txt", "g"));
                relay.NewFile("dossier/1.txt", "1");
                SendFolder(relay, code, Path.Combine(relay.Root, "dossier"));
                string dest = relay.NewFile("recu/a.txt", "ancien");
                dest = Path.GetDirectoryName(dest);
                var seen = new List<string>();

                RunReceive(m => { seen.Add(m); return DialogResult.OK; },
                    EnterCode(code),
                    Step(() => Listed(3), () =>
                    {
                        // Receiving with an empty destination must stop with a single warning
                        // before anything is downloaded; the next step waits for that warning.
                        SetDestination("");
                        Click("_receiveAllButton");
                    }),
                    Step(() => seen.Count == 1, () =>
                    {
                        SetDestination(dest);
                        Files.Items.Cast<ListViewItem>().Single(i => i.Text == "garde.txt").Checked = false;
                        // Only a.txt and the folder stay checked, so after the receive the list
                        // keeps just garde.txt, hence Listed(1).
                        Click("_receiveSelectedButton");
                    }),
                    Step(() => Listed(1), () => { }));

                Assert.Equal(new[] { "Choisir un dossier de destination." }, seen);
                Assert.Equal("nouveau", File.ReadAllText(Path.Combine(dest, "a.txt")));
                // The old content must survive in exactly one file matching a.txt.*.bak, and the
                // next asserts show the folder unpacked with no ZIP left behind.
                Assert.Equal("ancien", File.ReadAllText(Directory.GetFiles(dest, "a.txt.*.bak").Single()));
                Assert.Equal("1", File.ReadAllText(Path.Combine(dest, "dossier", "1.txt")));
                Assert.False(File.Exists(Path.Combine(dest, "garde.txt")));
                Assert.Empty(Directory.GetFiles(dest, "*.zip"));
                // Received records are deleted on the server, while the unchecked record stays.
                Assert.Equal("garde.txt", relay.List(code).Single().FileName);
            }
        }

        [Fact]
        public void A_transfer_over_100_MB_asks_first_and_No_receives_nothing()
        {
            using (var relay = new TestRelay())
            {
                string big = relay.NewFile("gros.bin", "");
                // Setting the length to 101 × 1024 × 1024 = 105906176 bytes puts the transfer
                // above the 100 MB question without writing any content.
                using (var fs = File.OpenWrite(big)) fs.SetLength(101L * 1024 * 1024);
                string code = relay.Send(big);
                string dest = Path.Combine(relay.Root, "recu");
                var seen = new List<string>();
                string status = null;

                // Answering No must leave the status showing a cancellation, the destination empty
                // and the record still on the server.
                RunReceive(m => { seen.Add(m); return DialogResult.No; },
                    EnterCode(code),
                    Step(() => Listed(1), () => { SetDestination(dest); Click("_receiveAllButton"); }),
                    Step(() => seen.Count == 1, () => status = Status));

                Assert.Contains("dépasse 100 Mo", seen[0]);
                Assert.Equal("Réception annulée par l'utilisateur.", status);
                Assert.Empty(Directory.GetFiles(dest));
                Assert.Single(relay.List(code));
            }
        }

        [Fact]
        public void The_destination_is_saved_and_restored_at_the_next_start()
        {
            using (var relay = new TestRelay())
            {
                string code = relay.Send();
                string dest = Path.Combine(relay.Root, "recu");
                string restored = null;

                // Even with no rows, pressing receive must save the chosen destination to the
                // settings file.
                RunReceive(null,
                    EnterCode(code),
                    Step(() => Listed(0), () => { SetDestination(dest); Click("_receiveAllButton"); }));

                // The settings file lives in the roaming application data folder; it must hold the
                // last and the most recent destination, and no master key.
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileRelay", "settings.json");
                var json = JObject.Parse(File.ReadAllText(file));
                Assert.Equal(dest, (string)json["LastDestinationFolder"]);
                Assert.Equal(dest, (string)json["RecentDestinationFolders"][0]);
                Assert.Null(json["MasterKey"]);

                // Un nouveau démarrage relit le fichier.
                TestRelay.ForgetCachedSettings();
                // The form is built and disposed without being shown, so construction alone must
                // fill the combo from the reloaded settings.
                Run(() => { using (var form = new ReceiveForm()) restored = Ctl<ComboBox>(form, "_destinationCombo").Text; }, null);
                Assert.Equal(dest, restored);
            }
        }

        [Fact]
        public void The_destination_link_creates_the_folder()
        {
            using (var relay = new TestRelay())
            {
                string code = relay.Send();
                string dest = Path.Combine(relay.Root, "nouveau", "dossier");

                RunReceive(null,
                    EnterCode(code),
                    Step(() => Listed(0), () =>
                    {
                        SetDestination(dest);
                        // The private link handler is invoked by reflection with a null sender and
                        // null arguments; it must create both missing nested folders.
                        Call(Receive, "OnDestinationLabelLinkClicked", null, null);
                    }));

                Assert.True(Directory.Exists(dest));
            }
        }

        [Fact]
        public void Purge_deletes_every_listed_record_after_confirmation()
        {
            using (var relay = new TestRelay())
            {
                string code = relay.Send(relay.NewFile("a.txt", "a"), relay.NewFile("b.txt", "b"));
                var seen = new List<string>();

                // Yes confirms the purge, and the last step waits for both the confirmation and an
                // empty list.
                RunReceive(m => { seen.Add(m); return DialogResult.Yes; },
                    EnterCode(code),
                    Step(() => Listed(2), () => Click("_purgeButton")),
                    Step(() => seen.Count == 1 && Listed(0), () => { }));

                // The confirmation counts the listed records, here 2.
                Assert.Contains("Supprimer définitivement 2 fichier(s)", seen[0]);
                Assert.Empty(relay.List(code));
            }
        }

        [Fact]
        public void Without_Windows_services_the_picker_and_the_receive_say_so_and_the_files_still_arrive()
        {
            using (var relay = new TestRelay())
            {
                string code = relay.Send(relay.NewFile("a.txt", "a"));
                string dest = Path.Combine(relay.Root, "recu");
                var seen = new List<string>();

                // Only the box asking whether to continue gets Yes; all others get OK, so the
                // receive goes on even though the service is missing.
                RunReceive(m => { seen.Add(m); return m.Contains("Continuer") ? DialogResult.Yes : DialogResult.OK; },
                    EnterCode(code),
                    Step(() => Listed(1), () =>
                    {
                        SetDestination(dest);
                        Ctl<CheckBox>(Receive, "_serviceCheck").Checked = true;
                        // A service name that does not exist makes the service part fail, while
                        // the transfer itself must still succeed.
                        Ctl<TextBox>(Receive, "_serviceNameBox").Text = "FileRelayAbsent";
                        // The browse handler is called directly; the picker must open with an
                        // empty list after a warning that services could not be listed.
                        Call(Receive, "OnServiceBrowseButtonClick", null, null);
                    }),
                    Step(() => seen.Count == 1 && Open<ServicePickerForm>() != null, () =>
                    {
                        Assert.Empty(Ctl<ListView>(Open<ServicePickerForm>(), "_servicesList").Items);
                        // The picker is closed by hand, so the next step can wait until it is gone
                        // before starting the receive.
                        Open<ServicePickerForm>().Close();
                    }),
                    Step(() => Open<ServicePickerForm>() == null, () => Click("_receiveAllButton")),
                    Step(() => seen.Count == 2 && Listed(0), () => { }));

                Assert.Contains("Impossible de lister les services Windows", seen[0]);
                Assert.Contains("Le service 'FileRelayAbsent' est introuvable.", seen[1]);
                Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "a.txt")));
            }
        }
    }
}
