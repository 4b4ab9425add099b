/*
 * Wraps the FileRelay HTTP API: it gets a bearer token by posting a key derived through WeeklyKey
 * from the master key, then registers senders, looks up sender info, and uploads, lists, downloads
 * and deletes files. Each public operation after the constructor first calls EnsureConnectedAsync,
 * so the token and expiry fields shared by all calls are refreshed lazily before each request.
 * Uploads are gzip-compressed on the fly by a nested HttpContent. Downloads are decompressed only
 * when a response header says gzip. Both directions stream 80 KB chunks and report uncompressed
 * byte counts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileRelay.Client.Models;
using Newtonsoft.Json;

namespace FileRelay.Client.Services
{
    /// <summary>
    /// Each instance holds one HttpClient and one token; Dispose releases the client, and no
    /// request can be sent after that.
    /// </summary>
    public sealed class ApiClient : IDisposable
    {
        // Nom de l'algorithme de compression négocié avec le serveur (header X-FileRelay-*).
        private const string CompressionAlgo = "gzip";

        private readonly HttpClient _http;
        private readonly string _masterKey;

        /// <summary>
        /// Stays null until the first ConnectAsync succeeds; EnsureConnectedAsync treats an empty
        /// value as not connected.
        /// </summary>
        private string _token;
        /// <summary>
        /// Compared with DateTime.UtcNow with a one-minute margin to decide when to reconnect.
        /// </summary>
        private DateTime _tokenExpiresUtc;

        public string BaseUrl { get; }

        public ApiClient(string baseUrl, string masterKey)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("URL serveur manquante.", nameof(baseUrl));
            }

            BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            _masterKey = masterKey ?? string.Empty;

            // Adds TLS 1.2 and 1.1 to the process-wide protocol flags and keeps any already
            // enabled, so the change affects every connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

            // Automatic decompression is off, so the body arrives as sent and DownloadAsync
            // decides from X-FileRelay-Compression whether to inflate it.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.None
            };

            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(BaseUrl),
                // 60 min : utilisé uniquement comme garde-fou ultime. Les opérations
                // de transfert passent un CancellationToken piloté par l'utilisateur.
                Timeout = TimeSpan.FromMinutes(60)
            };
        }

        /// <summary>
        /// Posts the derived key with the Windows user and machine names, then stores the returned
        /// token and expiry. A 401 becomes an InvalidOperationException; any other failure status
        /// becomes an HttpRequestException from EnsureSuccessStatusCode.
        /// </summary>
        public async Task ConnectAsync(CancellationToken ct = default(CancellationToken))
        {
            var body = JsonConvert.SerializeObject(new
            {
                key = WeeklyKey.DeriveForToday(_masterKey),
                userName = Environment.UserName,
                machineName = Environment.MachineName
            });

            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await _http.PostAsync("api/auth/connect", content, ct))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new InvalidOperationException("Authentification refusée par le serveur (master key invalide ou horloge décalée).");
                }

                response.EnsureSuccessStatusCode();

                string json = await response.Content.ReadAsStringAsync();
                // Only token and expiresUtc are kept from the reply.
                var doc = JsonConvert.DeserializeAnonymousType(json, new { token = "", expiresUtc = DateTime.UtcNow, weekUtc = "" });

                _token = doc.token;
                _tokenExpiresUtc = doc.expiresUtc;
            }
        }

        private async Task EnsureConnectedAsync(CancellationToken ct)
        {
            // Reconnects when there is no token or it expires within a minute. With an expiry of
            // 10:00:30 and a current time of 09:59:45, now plus one minute is 10:00:45, which is
            // past the expiry, so a new token is fetched first.
            if (string.IsNullOrEmpty(_token) || _tokenExpiresUtc <= DateTime.UtcNow.AddMinutes(1))
            {
                await ConnectAsync(ct);
            }
        }

        private void AttachAuth(HttpRequestMessage request)
        {
            // Must follow EnsureConnectedAsync so the header carries the current token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }

        /// <summary>
        /// Registers this user and machine as a sender. It returns the SenderInfo whose Password is
        /// what UploadAsync and ListByPasswordAsync take.
        /// </summary>
        public async Task<SenderInfo> RegisterSenderAsync(CancellationToken ct = default(CancellationToken))
        {
            await EnsureConnectedAsync(ct);

            string body = JsonConvert.SerializeObject(new
            {
                userName = Environment.UserName,
                machineName = Environment.MachineName
            });

            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/register-sender") { Content = content })
            {
                AttachAuth(request);

                using (HttpResponseMessage response = await _http.SendAsync(request, ct))
                {
                    response.EnsureSuccessStatusCode();
                    string json = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<SenderInfo>(json);
                }
            }
        }

        /// <summary>
        /// Looks up a sender by password. The password travels escaped in the query string, so "a
        /// b&amp;c" is sent as "a%20b%26c".
        /// </summary>
        public async Task<SenderInfo> GetSenderInfoAsync(string password, CancellationToken ct = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password requis.", nameof(password));
            }

            await EnsureConnectedAsync(ct);

            using (var request = new HttpRequestMessage(HttpMethod.Get, "api/auth/sender-info?password=" + Uri.EscapeDataString(password)))
            {
                AttachAuth(request);

                using (HttpResponseMessage response = await _http.SendAsync(request, ct))
                {
                    response.EnsureSuccessStatusCode();
                    string json = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<SenderInfo>(json);
                }
            }
        }

        /// <summary>
        /// Streams one local file to the server, gzip-compressed. The file must exist and the
        /// password must be non-blank; both are checked before any network call. remoteFileName
        /// replaces the name sent. isDirectory adds a directory flag header, plus an entry count
        /// only when entryCount is above zero.
        /// </summary>
        public async Task<UploadResult> UploadAsync(
            string filePath,
            string password,
            IProgress<long> progress = null,
            CancellationToken ct = default(CancellationToken),
            string remoteFileName = null,
            bool isDirectory = false,
            int entryCount = 0)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Fichier introuvable.", filePath);
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password requis (obtenu via RegisterSenderAsync).", nameof(password));
            }

            await EnsureConnectedAsync(ct);

            string fileName = string.IsNullOrWhiteSpace(remoteFileName) ? Path.GetFileName(filePath) : remoteFileName;
            // The size before compression is sent in a header, because the compressed body has no
            // known length up front.
            long originalSize = new FileInfo(filePath).Length;

            // This using block owns the file stream; GzipUploadContent reads from it but does not
            // dispose it.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            using (var content = new GzipUploadContent(fs, progress, ct))
            using (var request = new HttpRequestMessage(HttpMethod.Post, "api/files") { Content = content })
            {
                AttachAuth(request);
                // Header values carry ASCII only, so the name goes percent-encoded as UTF-8.
                request.Headers.TryAddWithoutValidation("X-FileRelay-FileName", Uri.EscapeDataString(fileName));
                request.Headers.TryAddWithoutValidation("X-FileRelay-Password", password);
                request.Headers.TryAddWithoutValidation("X-FileRelay-Compression", CompressionAlgo);
                request.Headers.TryAddWithoutValidation("X-FileRelay-OriginalSize", originalSize.ToString());
                if (isDirectory)
                {
                    request.Headers.TryAddWithoutValidation("X-FileRelay-IsDirectory", "1");
                    if (entryCount > 0)
                    {
                        request.Headers.TryAddWithoutValidation("X-FileRelay-EntryCount", entryCount.ToString());
                    }
                }

                // ResponseHeadersRead returns once the headers arrive; the body is read
                // afterwards, either as error text or as the JSON result.
                using (HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // Reading the error body can fail too. SafeReadAsStringAsync then returns
                        // empty text, so the thrown message still carries the status code and
                        // reason.
                        string body = await SafeReadAsStringAsync(response);
                        throw new HttpRequestException($"Upload échoué ({(int)response.StatusCode} {response.ReasonPhrase}): {body}");
                    }

                    string json = await response.Content.ReadAsStringAsync();
                    var doc = JsonConvert.DeserializeAnonymousType(
                        json,
                        new { id = "", fileName = "", size = 0L, storedSize = 0L, compression = "" });

                    return new UploadResult
                    {
                        Id = doc.id,
                        FileName = doc.fileName,
                        Size = doc.size,
                        StoredSize = doc.storedSize,
                        Compression = doc.compression
                    };
                }
            }
        }

        /// <summary>
        /// Lists files for a password. A JSON "null" reply becomes an empty list, so callers get a
        /// list even then.
        /// </summary>
        public async Task<System.Collections.Generic.List<Models.RemoteFileInfo>> ListByPasswordAsync(string password, CancellationToken ct = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password requis.", nameof(password));
            }

            await EnsureConnectedAsync(ct);

            using (var request = new HttpRequestMessage(HttpMethod.Get, "api/files?password=" + Uri.EscapeDataString(password)))
            {
                AttachAuth(request);

                using (HttpResponseMessage response = await _http.SendAsync(request, ct))
                {
                    response.EnsureSuccessStatusCode();
                    string json = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<System.Collections.Generic.List<Models.RemoteFileInfo>>(json)
                           ?? new System.Collections.Generic.List<Models.RemoteFileInfo>();
                }
            }
        }

        /// <summary>
        /// Writes file id to destinationFile. Progress counts bytes written to disk, after any
        /// decompression, so for 1 MB stored as 300 KB of gzip the last report is 1048576.
        /// </summary>
        public async Task DownloadAsync(string id, string destinationFile, IProgress<long> progress = null, CancellationToken ct = default(CancellationToken))
        {
            await EnsureConnectedAsync(ct);

            using (var request = new HttpRequestMessage(HttpMethod.Get, "api/files/" + Uri.EscapeDataString(id)))
            {
                AttachAuth(request);

                // ResponseHeadersRead : on lit les headers tout de suite (notamment
                // X-FileRelay-Compression) puis on streame directement le corps
                // dans le fichier de destination, sans buffer mémoire géant.
                using (HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();

                    // A missing header gives empty text, which never matches "gzip", so the body
                    // is copied byte for byte.
                    string compression = (FirstHeaderValue(response.Headers, "X-FileRelay-Compression") ?? string.Empty).Trim();

                    using (var src = await response.Content.ReadAsStreamAsync())
                    {
                        Stream input = src;
                        GZipStream gz = null;
                        try
                        {
                            if (string.Equals(compression, CompressionAlgo, StringComparison.OrdinalIgnoreCase))
                            {
                                // leaveOpen keeps src usable after gz closes; src is then disposed
                                // by its own using block, after the finally has disposed gz.
                                gz = new GZipStream(src, CompressionMode.Decompress, leaveOpen: true);
                                input = gz;
                            }

                            // FileMode.Create truncates an existing file at this path. If the copy
                            // stops part way, the bytes already written stay in the file.
                            using (var dst = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                            {
                                byte[] buffer = new byte[81920];
                                long written = 0;
                                int read;

                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                                {
                                    await dst.WriteAsync(buffer, 0, read, ct);
                                    written += read;
                                    progress?.Report(written);
                                }
                            }
                        }
                        finally
                        {
                            gz?.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes file id on the server; any status other than success throws
        /// HttpRequestException.
        /// </summary>
        public async Task DeleteAsync(string id, CancellationToken ct = default(CancellationToken))
        {
            await EnsureConnectedAsync(ct);

            using (var request = new HttpRequestMessage(HttpMethod.Delete, "api/files/" + Uri.EscapeDataString(id)))
            {
                AttachAuth(request);

                using (HttpResponseMessage response = await _http.SendAsync(request, ct))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        /// <summary>
        /// Swallows any exception from reading the body, so it can be called inside an error path
        /// without replacing the original failure.
        /// </summary>
        private static async Task<string> SafeReadAsStringAsync(HttpResponseMessage response)
        {
            try
            {
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first value of the named header, or null when the header is absent.
        /// </summary>
        private static string FirstHeaderValue(HttpResponseHeaders headers, string name)
        {
            System.Collections.Generic.IEnumerable<string> values;
            if (headers.TryGetValues(name, out values))
            {
                foreach (string v in values)
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Filled from the upload reply; Size and StoredSize are the values the server reports.
        /// </summary>
        public class UploadResult
        {
            public string Id { get; set; }
            public string FileName { get; set; }
            public long Size { get; set; }
            public long StoredSize { get; set; }
            public string Compression { get; set; }
        }

        /// <summary>
        /// Deserialized by Json.NET from the register-sender and sender-info replies.
        /// </summary>
        public class SenderInfo
        {
            public string Password { get; set; }
            public string UserName { get; set; }
            public string MachineName { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        /// <summary>
        /// Request body that gzip-compresses the source while HttpClient writes it out. The source
        /// stays open, because the caller owns it.
        /// </summary>
        private sealed class GzipUploadContent : HttpContent
        {
            private readonly Stream _source;
            private readonly IProgress<long> _progress;
            /// <summary>
            /// Captured at construction, so cancellation is checked between chunks during
            /// serialization.
            /// </summary>
            private readonly CancellationToken _ct;

            public GzipUploadContent(Stream source, IProgress<long> progress, CancellationToken ct)
            {
                _source = source;
                _progress = progress;
                _ct = ct;
                Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }

            /// <summary>
            /// HttpClient calls this with the request stream. Disposing the GZipStream at the end
            /// writes the gzip trailer, and leaveOpen leaves the request stream for HttpClient to
            /// finish. Progress reports uncompressed bytes read, for example 81920 and then 163840
            /// after two full chunks.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                using (var gz = new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true))
                {
                    byte[] buffer = new byte[81920];
                    long sent = 0;
                    int read;

                    while ((read = await _source.ReadAsync(buffer, 0, buffer.Length, _ct)) > 0)
                    {
                        await gz.WriteAsync(buffer, 0, read, _ct);
                        sent += read;
                        _progress?.Report(sent);
                    }
                }
            }

            /// <summary>
            /// The compressed length is unknown until compression ends. Returning false makes
            /// HttpClient send the body without a Content-Length, using chunked transfer encoding.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = -1;
                return false;
            }
        }
    }
}
