/*
 * Compares a server-published version manifest with the running assembly's version and, on
 * request, stages a release archive for a later restart. CheckAsync only reads and compares.
 * DownloadAndStageAsync clears earlier staging under the local application data folder, streams
 * the archive to a temporary zip, extracts it, flattens a single wrapping folder, renames the
 * staging folder into place and writes a marker file last. Because the marker is written only
 * after the rename, its presence implies a fully extracted folder. The two methods share only the
 * normalized base address; each call creates its own HttpClient.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FileRelay.Client.Services
{
    /// <summary>
    /// Vérifie, télécharge et prépare la mise à jour du client (auto-update du
    /// programme). 1) GET ServerUrl/downloads/version.json, 2) télécharge le ZIP
    /// -> staging/next + écrit READY.
    /// </summary>
    public sealed class UpdateService
    {
        /// <summary>Miroir de version.json.</summary>
        public sealed class RemoteVersionInfo
        {
            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("downloadUrl")]
            public string DownloadUrl { get; set; }

            [JsonProperty("minClientVersion")]
            public string MinClientVersion { get; set; }

            [JsonProperty("releaseNotes")]
            public string ReleaseNotes { get; set; }

            [JsonProperty("publishedUtc")]
            public DateTime? PublishedUtc { get; set; }
        }

        /// <summary>Résultat de comparaison des versions.</summary>
        public sealed class UpdateCheckResult
        {
            public Version Local;
            public Version Remote;
            public bool Available;        // remote > local
            public bool Mandatory;        // local < minClientVersion
            public RemoteVersionInfo Info;
        }

        private const string UserRootName = "FileRelay";
        private const string UpdateDirName = "update";
        private const string UpdateNextName = "next";
        private const string UpdateNextTmp = "next.tmp";
        private const string UpdateReady = "READY";

        private readonly string _serverBaseUrl;

        public UpdateService(string serverBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(serverBaseUrl))
                throw new ArgumentException("URL serveur manquante.", nameof(serverBaseUrl));
            // The trailing slash makes relative paths such as "downloads/version.json" resolve
            // under the base path instead of replacing its last segment.
            _serverBaseUrl = serverBaseUrl.EndsWith("/") ? serverBaseUrl : serverBaseUrl + "/";
        }

        /// <summary>
        /// GET version.json. Ne tente pas de télécharger. Retourne toujours un résultat
        /// (Available/Mandatory peuvent être false).
        /// </summary>
        public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
        {
            using (var http = new HttpClient { BaseAddress = new Uri(_serverBaseUrl) })
            {
                http.Timeout = TimeSpan.FromSeconds(15);
                using (var response = await http.GetAsync("downloads/version.json", ct).ConfigureAwait(false))
                {
                    // A non-success status throws HttpRequestException, so a result is returned
                    // only when the manifest was actually fetched.
                    response.EnsureSuccessStatusCode();
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var info = JsonConvert.DeserializeObject<RemoteVersionInfo>(json);

                    Version local = Assembly.GetExecutingAssembly().GetName().Version;
                    Version remote = TryParse(info?.Version);
                    Version minClient = TryParse(info?.MinClientVersion);

                    bool available = remote != null && local != null && remote > local;
                    bool mandatory = minClient != null && local != null && local < minClient;

                    return new UpdateCheckResult
                    {
                        Local = local,
                        Remote = remote,
                        Available = available,
                        Mandatory = mandatory,
                        Info = info
                    };
                }
            }
        }

        /// <summary>
        /// Télécharge le ZIP de release et le met en attente pour le prochain restart.
        /// Stratégie: ZIP temp -> extraction dans next.tmp -> rename vers next -> écrit
        /// READY en dernier (point d'atomicité). Retourne le chemin du dossier "next".
        /// </summary>
        public async Task<string> DownloadAndStageAsync(RemoteVersionInfo info,
            IProgress<long> progress = null, CancellationToken ct = default)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            if (string.IsNullOrWhiteSpace(info.DownloadUrl))
                throw new InvalidOperationException("version.json sans downloadUrl.");

            string root = GetUserRoot();
            string updateDir = Path.Combine(root, UpdateDirName);
            string nextDir = Path.Combine(updateDir, UpdateNextName);
            string nextTmp = Path.Combine(updateDir, UpdateNextTmp);
            string ready = Path.Combine(updateDir, UpdateReady);

            // Earlier output and the marker are removed first, so extraction and the final rename
            // start from absent targets; these deletions are best effort and never throw.
            Directory.CreateDirectory(updateDir);
            SafeDeleteDirectory(nextDir);
            SafeDeleteDirectory(nextTmp);
            SafeDelete(ready);

            // A fresh name on every call keeps a leftover or locked archive from an earlier
            // attempt from being reused.
            string zipPath = Path.Combine(updateDir, "update_" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                using (var http = new HttpClient { BaseAddress = new Uri(_serverBaseUrl) })
                {
                    http.Timeout = TimeSpan.FromMinutes(15);
                    // Leading slashes are trimmed so the URL resolves relative to the base path
                    // rather than the host root; ResponseHeadersRead lets the body be streamed
                    // instead of buffered in memory.
                    using (var response = await http.GetAsync(
                        info.DownloadUrl.TrimStart('/'), HttpCompletionOption.ResponseHeadersRead, ct)
                        .ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var dst = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            var buf = new byte[81920];
                            long total = 0;
                            int read;
                            while ((read = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                            {
                                await dst.WriteAsync(buf, 0, read, ct).ConfigureAwait(false);
                                total += read;
                                // Each report is the running byte total so far, not a percentage.
                                progress?.Report(total);
                            }
                        }
                    }
                }

                Directory.CreateDirectory(nextTmp);
                ZipFile.ExtractToDirectory(zipPath, nextTmp);

                // Flatten : si l'archive contient un seul dossier racine, on descend dedans.
                if (!File.Exists(Path.Combine(nextTmp, "FileRelay.Client.exe")))
                {
                    // When the executable is not at the top level, the archive is accepted only if
                    // a single folder wraps everything and holds the executable; any other layout
                    // aborts the update.
                    var candidate = TryFindSingleRootContainingClient(nextTmp);
                    if (candidate == null)
                        throw new InvalidOperationException(
                            "L'archive de mise a jour ne contient pas FileRelay.Client.exe a la racine.");
                    FlattenRoot(candidate, nextTmp);
                }

                // Bascule atomique : next.tmp -> next, puis READY en dernier.
                Directory.Move(nextTmp, nextDir);
                // The marker holds the remote version string, or is empty when the manifest gave
                // none.
                File.WriteAllText(ready, info.Version ?? string.Empty);

                return nextDir;
            }
            finally
            {
                // Runs on success, failure and cancellation; a partly filled next.tmp stays behind
                // and is removed by the next call's cleanup.
                SafeDelete(zipPath); // toujours nettoyer le ZIP temp
            }
        }

        private static string GetUserRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UserRootName);
        }

        /// <summary>
        /// Returns null for blank or unparsable strings, which CheckAsync treats as an unknown
        /// version.
        /// </summary>
        private static Version TryParse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            return Version.TryParse(s, out var v) ? v : null;
        }

        private static void SafeDeleteDirectory(string path)
        {
            // Any exception is swallowed, so a locked file or folder silently stays in place.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { /* best effort */ }
        }

        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
        }

        /// <summary>Si dir contient un seul sous-dossier et pas de fichiers, retourne ce sous-dossier ; sinon null.</summary>
        private static string TryFindSingleRootContainingClient(string dir)
        {
            var dirs = Directory.GetDirectories(dir);
            var files = Directory.GetFiles(dir);
            // Requires exactly one subfolder and no loose files, and that subfolder must directly
            // contain the client executable.
            if (dirs.Length == 1 && files.Length == 0)
            {
                var sub = dirs[0];
                if (File.Exists(Path.Combine(sub, "FileRelay.Client.exe")))
                    return sub;
            }
            return null;
        }

        private static void FlattenRoot(string from, string to)
        {
            // Déplace le contenu (fichiers + dossiers) de 'from' vers 'to', puis supprime 'from'.
            foreach (var file in Directory.GetFiles(from))
                File.Move(file, Path.Combine(to, Path.GetFileName(file)));
            // Subfolders move after the files; once both loops finish the source is empty, which
            // the non-recursive delete requires.
            foreach (var sub in Directory.GetDirectories(from))
                Directory.Move(sub, Path.Combine(to, Path.GetFileName(sub)));
            Directory.Delete(from);
        }
    }
}
