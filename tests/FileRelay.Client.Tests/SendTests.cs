/*
 * Tests the sending side against a TestRelay server. A SendForm or SendInstance is started on the
 * UI thread with paths, and the test waits until every row of its list reads as sent. It then
 * takes the code from the form and inspects the server listing, or downloads through relay.Api().
 * Other tests hand extra paths to a running instance by reflection, or use a wrong master key and
 * expect nothing uploaded.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FileRelay.Client.Forms;
using FileRelay.Client.Services;
using Xunit;
using static FileRelay.Client.Tests.UiRun;

namespace FileRelay.Client.Tests
{
    public class SendTests
    {
        /// <summary>
        /// True only when the list has exactly count rows and each status column reads as sent, so
        /// the code is read after every upload has finished.
        /// </summary>
        private static bool AllSent(Form form, int count)
        {
            var items = Ctl<ListView>(form, "_filesList").Items.Cast<ListViewItem>().ToList();
            return items.Count == count && items.All(i => i.SubItems[1].Text == "envoyé");
        }

        [Fact]
        public async Task SendForm_registers_then_uploads_a_file_and_a_folder_that_come_back_intact()
        {
            using (var relay = new TestRelay())
            {
                string file = relay.NewFile("a.txt", "contenu de a");
                string accented = relay.NewFile("été Ж.txt", "é");
                relay.NewFile("photos/x.txt", "x");
                relay.NewFile("photos/sous/y.txt", "y");
                string code = null;

                // Three paths are sent: a file, a folder, and a file whose name has accented and
                // Cyrillic characters, which must keep its name on the server.
                Run(() => Application.Run(new SendForm(new[] { file, Path.Combine(relay.Root, "photos"), accented })), null,
                    Step(() => AllSent(Open<SendForm>(), 3), () => code = Ctl<TextBox>(Open<SendForm>(), "_codeBox").Text));

                var listed = relay.List(code);
                var sentFile = listed.Single(f => f.FileName == "a.txt");
                var folder = listed.Single(f => f.FileName == "photos");
                Assert.False(sentFile.IsDirectory);
                // "contenu de a" is 12 bytes; the listing reports that size while also marking the
                // record as gzip-compressed.
                Assert.Equal(12, sentFile.Size);
                Assert.Equal("gzip", sentFile.Compression);
                Assert.True(folder.IsDirectory);
                // The folder is listed as a directory with 2 entries, x.txt and sous/y.txt.
                Assert.Equal(2, folder.EntryCount);
                Assert.Contains(listed, f => f.FileName == "été Ж.txt");

                await Task.Run(async () =>
                {
                    using (var api = relay.Api())
                    {
                        string copy = Path.Combine(relay.Root, "copie.txt");
                        await api.DownloadAsync(sentFile.Id, copy);
                        Assert.Equal("contenu de a", File.ReadAllText(copy));

                        string zip = Path.Combine(relay.Root, "photos.zip");
                        await api.DownloadAsync(folder.Id, zip);
                        using (var archive = ZipFile.OpenRead(zip))
                            Assert.All(archive.Entries, e => Assert.StartsWith("photos/", e.FullName.Replace('\\', '/')));

                        await api.DeleteAsync(sentFile.Id);
                    }
                });
                Assert.DoesNotContain(relay.List(code), f => f.Id == sentFile.Id);
            }
        }

        [Fact]
        public async Task A_second_instance_hands_its_paths_through_the_pipe_and_they_go_under_the_same_code()
        {
            using (var relay = new TestRelay())
            {
                string first = relay.NewFile("premier.txt", "1");
                string second = relay.NewFile("second.txt", "22");
                Task<object> handoff = null;
                string code = null;

                Run(() => SendInstance.Run(new[] { first }), null,
                    Step(() => Open<SendForm>() != null && AllSent(Open<SendForm>(), 1),
                        () => handoff = Task.Run(() => Call(typeof(SendInstance), "TrySendToExisting", new object[] { new[] { second } }))),
                    Step(() => AllSent(Open<SendForm>(), 2), () => code = Ctl<TextBox>(Open<SendForm>(), "_codeBox").Text));

                // The handoff must report true, and both files must end up listed under the one
                // code shown in the form.
                Assert.True((bool)await handoff);
                Assert.Equal(new[] { "premier.txt", "second.txt" }, relay.List(code).Select(f => f.FileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void A_refused_connection_is_shown_and_nothing_is_uploaded()
        {
            using (var relay = new TestRelay())
            {
                string file = relay.NewFile("a.txt", "a");
                // A wrong key in the loaded settings makes the server refuse the connection, and
                // the step waits until the status shows an error.
                SettingsManager.Load().MasterKey = "mauvaise-cle";

                var run = Run(() => Application.Run(new SendForm(new[] { file })), null,
                    Step(() => Ctl<Label>(Open<SendForm>(), "_statusLabel").Text.StartsWith("Erreur"), () => { }));

                Assert.Contains(run.Messages, m => m.Contains("Authentification refusée"));
                Assert.Empty(relay.List(relay.Send()));
            }
        }
    }
}
