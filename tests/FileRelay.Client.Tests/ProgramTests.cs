/*
 * Runs the client's entry point and its About box on the shared UI thread from UiRun. The Main
 * test passes one path that does not exist and checks the exit code and the only message box
 * shown. The About test reads five labels from a new form.
 */
using System.Linq;
using System.Windows.Forms;
using FileRelay.Client.Forms;
using FileRelay.Client.Services;
using Xunit;
using static FileRelay.Client.Tests.UiRun;

namespace FileRelay.Client.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void An_argument_that_names_no_file_or_folder_warns_and_exits_with_1()
        {
            object exitCode = null;
            // The program type is found by name through the SendInstance assembly, and Main is
            // invoked by reflection, so its exit code comes back boxed in an object.
            var program = typeof(SendInstance).Assembly.GetType("FileRelay.Client.Program");

            // A null answer lets UiRun click OK on the warning; with no steps, Main must return by
            // itself.
            var run = Run(() => exitCode = Call(program, "Main", new object[] { new[] { "nosuchfile" } }), null);

            Assert.Equal(1, exitCode);
            Assert.StartsWith("Argument inconnu : nosuchfile", Assert.Single(run.Messages));
        }

        [Fact]
        public void About_shows_the_assembly_title_version_description_company_and_copyright()
        {
            string[] texts = null;
            Run(() =>
            {
                using (var about = new AboutForm())
                    texts = new[] { "_appNameLabel", "_versionLabel", "_descriptionLabel", "_companyLabel", "_copyrightLabel" }
                        .Select(n => Ctl<Label>(about, n).Text).ToArray();
            }, null);

            Assert.Equal(new[]
            {
                "FileRelay",
                "Version 1.0.0.0",
                "Transfert de fichiers entre deux utilisateurs Windows via un serveur FileRelay.",
                "FileRelay",
                "Copyright © FileRelay"
            }, texts);
        }
    }
}
