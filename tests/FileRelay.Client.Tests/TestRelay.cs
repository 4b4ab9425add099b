extern alias server;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using FileRelay.Client.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileRelay.Client.Tests
{
    /// <summary>
    /// Le stand-in du serveur sur un port libre de localhost, avec ses dossiers temporaires ;
    /// les réglages du client (mis en cache par SettingsManager) pointent sur lui.
    /// </summary>
    internal sealed class TestRelay : IDisposable
    {
        public const string MasterKey = "test-master-key";

        private readonly server::FileRelay.Server.RelayServer _server;

        public string Root { get; }
        public string Url { get; }
        public string Downloads { get; }

        static TestRelay()
        {
            // settings.json et la mise à jour préparée restent dans un dossier de test.
            string home = Path.Combine(Path.GetTempPath(), "FileRelay.Tests." + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        }

        public TestRelay()
        {
            Root = Path.Combine(Path.GetTempPath(), "FileRelay.Tests." + Guid.NewGuid().ToString("N"));
            Downloads = Directory.CreateDirectory(Path.Combine(Root, "downloads")).FullName;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://localhost:" + port + "/FileRelay/";
            _server = new server::FileRelay.Server.RelayServer(Url, MasterKey, Path.Combine(Root, "data"), Downloads);
            _server.Start();

            // Chaque test part de réglages neufs, comme un premier démarrage.
            string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileRelay", "settings.json");
            if (File.Exists(settingsFile)) File.Delete(settingsFile);
            ForgetCachedSettings();
            var s = SettingsManager.Load();
            s.ServerUrl = Url;
            s.MasterKey = MasterKey;
        }

        /// <summary>Comme un nouveau démarrage : le prochain SettingsManager.Load() relit settings.json.</summary>
        public static void ForgetCachedSettings() =>
            typeof(SettingsManager).GetField("_cached", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

        public ApiClient Api() => new ApiClient(Url, MasterKey);

        public string NewFile(string relativePath, string content)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>Envoie les fichiers comme le fait SendForm et rend le code de l'expéditeur.</summary>
        public string Send(params string[] files)
        {
            return Task.Run(async () =>
            {
                using (var api = Api())
                {
                    string code = (await api.RegisterSenderAsync()).Password;
                    foreach (var f in files) await api.UploadAsync(f, code);
                    return code;
                }
            }).GetAwaiter().GetResult();
        }

        public System.Collections.Generic.List<Models.RemoteFileInfo> List(string code)
        {
            return Task.Run(async () =>
            {
                using (var api = Api()) return await api.ListByPasswordAsync(code);
            }).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            _server.Dispose();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
