// Stand-in du serveur FileRelay : le vrai serveur ne fait pas partie de ce dépôt. Il ne sert que
// les appels de src/Services/ApiClient.cs et UpdateService.cs, avec des enregistrements en mémoire
// et les corps des fichiers dans un dossier de données.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FileRelay.Client.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace FileRelay.Server
{
    public sealed class RelayServer : IDisposable
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
        private static readonly TimeSpan SenderLifetime = TimeSpan.FromDays(1);
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;
        private readonly string _masterKey;
        private readonly string _dataDir;
        private readonly string _downloadsDir;
        private readonly object _sync = new object();
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();
        private readonly List<SenderRecord> _senders = new List<SenderRecord>();
        private readonly Dictionary<string, FileRecord> _files = new Dictionary<string, FileRecord>();

        public RelayServer(string url, string masterKey, string dataDir, string downloadsDir)
        {
            if (!url.EndsWith("/")) url += "/";
            _basePath = new Uri(url).AbsolutePath;
            _masterKey = masterKey;
            _dataDir = Directory.CreateDirectory(dataDir).FullName;
            _downloadsDir = Path.GetFullPath(downloadsDir);
            _listener.Prefixes.Add(url);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string path = req.Url.AbsolutePath.Substring(Math.Min(_basePath.Length, req.Url.AbsolutePath.Length));
                Console.WriteLine(req.HttpMethod + " " + path);
                if (path.StartsWith("downloads/") && req.HttpMethod == "GET")
                {
                    string name = Uri.UnescapeDataString(path.Substring("downloads/".Length));
                    string file = Path.Combine(_downloadsDir, name);
                    if (name.Length == 0 || Path.GetFileName(name) != name || !File.Exists(file)) { Status(res, 404); return; }
                    using (var src = File.OpenRead(file)) src.CopyTo(res.OutputStream);
                    res.Close();
                    return;
                }
                if (path == "api/auth/connect" && req.HttpMethod == "POST")
                {
                    Connect(req, res);
                    return;
                }
                if (!path.StartsWith("api/")) { Status(res, 404); return; }
                if (!Authorized(req)) { Status(res, 401); return; }

                if (path == "api/auth/register-sender" && req.HttpMethod == "POST") RegisterSender(req, res);
                else if (path == "api/auth/sender-info" && req.HttpMethod == "GET") SenderInfo(req, res);
                else if (path == "api/files" && req.HttpMethod == "POST") Upload(req, res);
                else if (path == "api/files" && req.HttpMethod == "GET") List(req, res);
                else if (path.StartsWith("api/files/") && req.HttpMethod == "GET") Download(Uri.UnescapeDataString(path.Substring(10)), res);
                else if (path.StartsWith("api/files/") && req.HttpMethod == "DELETE") Delete(Uri.UnescapeDataString(path.Substring(10)), res);
                else Status(res, 404);
            }
            catch (Exception ex)
            {
                Console.WriteLine("  erreur : " + ex.Message);
                try { Status(res, 500, ex.Message); } catch { }
            }
        }

        private void Connect(HttpListenerRequest req, HttpListenerResponse res)
        {
            var body = ReadJson(req);
            DateTime now = DateTime.UtcNow;
            if ((string)body["key"] != WeeklyKey.DeriveForDate(_masterKey, now)) { Status(res, 401); return; }

            string token = RandomString("0123456789abcdef", 48);
            DateTime expires = now.Add(TokenLifetime);
            lock (_sync) _tokens[token] = expires;
            int toMonday = ((int)now.DayOfWeek + 6) % 7;
            WriteJson(res, new { token, expiresUtc = expires, weekUtc = now.Date.AddDays(-toMonday).ToString("yyyy-MM-dd") });
        }

        private bool Authorized(HttpListenerRequest req)
        {
            string header = req.Headers["Authorization"] ?? string.Empty;
            if (!header.StartsWith("Bearer ")) return false;
            lock (_sync)
            {
                return _tokens.TryGetValue(header.Substring(7).Trim(), out DateTime expires) && expires > DateTime.UtcNow;
            }
        }

        private void RegisterSender(HttpListenerRequest req, HttpListenerResponse res)
        {
            var body = ReadJson(req);
            string user = (string)body["userName"] ?? string.Empty;
            string machine = (string)body["machineName"] ?? string.Empty;
            SenderRecord sender;
            lock (_sync)
            {
                sender = _senders.FirstOrDefault(s => s.ExpiresUtc > DateTime.UtcNow
                    && string.Equals(s.UserName, user, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s.MachineName, machine, StringComparison.OrdinalIgnoreCase));
                if (sender == null)
                {
                    sender = new SenderRecord
                    {
                        Password = RandomString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
                        UserName = user,
                        MachineName = machine,
                        ExpiresUtc = DateTime.UtcNow.Add(SenderLifetime)
                    };
                    _senders.Add(sender);
                }
            }
            WriteJson(res, sender);
        }

        private SenderRecord FindSender(string password)
        {
            lock (_sync)
            {
                return _senders.FirstOrDefault(s => s.Password == password && s.ExpiresUtc > DateTime.UtcNow);
            }
        }

        private void SenderInfo(HttpListenerRequest req, HttpListenerResponse res)
        {
            var sender = FindSender(req.QueryString["password"]);
            if (sender == null) { Status(res, 404, "Code inconnu ou expiré."); return; }
            WriteJson(res, sender);
        }

        private void Upload(HttpListenerRequest req, HttpListenerResponse res)
        {
            var sender = FindSender(req.Headers["X-FileRelay-Password"]);
            if (sender == null) { Status(res, 403, "Code inconnu ou expiré."); return; }
            string fileName = Uri.UnescapeDataString(req.Headers["X-FileRelay-FileName"] ?? string.Empty);
            if (string.IsNullOrWhiteSpace(fileName)) { Status(res, 400, "X-FileRelay-FileName manquant."); return; }

            var record = new FileRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                FileName = fileName,
                Compression = req.Headers["X-FileRelay-Compression"] ?? string.Empty,
                SenderUserName = sender.UserName,
                SenderMachineName = sender.MachineName,
                UploadedUtc = DateTime.UtcNow,
                IsDirectory = req.Headers["X-FileRelay-IsDirectory"] == "1",
                Password = sender.Password
            };
            long.TryParse(req.Headers["X-FileRelay-OriginalSize"], out long size);
            int.TryParse(req.Headers["X-FileRelay-EntryCount"], out int entryCount);
            record.Size = size;
            record.EntryCount = entryCount;

            string bodyPath = Path.Combine(_dataDir, record.Id);
            using (var dst = File.Create(bodyPath)) req.InputStream.CopyTo(dst);
            record.StoredSize = new FileInfo(bodyPath).Length;
            lock (_sync) _files[record.Id] = record;

            WriteJson(res, new { id = record.Id, fileName = record.FileName, size = record.Size, storedSize = record.StoredSize, compression = record.Compression });
        }

        private void List(HttpListenerRequest req, HttpListenerResponse res)
        {
            string password = req.QueryString["password"];
            List<FileRecord> list;
            lock (_sync) list = _files.Values.Where(f => f.Password == password).OrderBy(f => f.UploadedUtc).ToList();
            WriteJson(res, list);
        }

        private void Download(string id, HttpListenerResponse res)
        {
            FileRecord record;
            lock (_sync) _files.TryGetValue(id, out record);
            if (record == null) { Status(res, 404); return; }
            res.AddHeader("X-FileRelay-Compression", record.Compression);
            res.ContentType = "application/octet-stream";
            using (var src = File.OpenRead(Path.Combine(_dataDir, id)))
            {
                res.ContentLength64 = src.Length;
                src.CopyTo(res.OutputStream);
            }
            res.Close();
        }

        private void Delete(string id, HttpListenerResponse res)
        {
            bool removed;
            lock (_sync) removed = _files.Remove(id);
            if (!removed) { Status(res, 404); return; }
            File.Delete(Path.Combine(_dataDir, id));
            Status(res, 204);
        }

        private static JObject ReadJson(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                return JObject.Parse(reader.ReadToEnd());
        }

        private static void WriteJson(HttpListenerResponse res, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Json));
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        private static void Status(HttpListenerResponse res, int code, string message = null)
        {
            res.StatusCode = code;
            byte[] bytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        private static string RandomString(string alphabet, int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
        }

        private sealed class SenderRecord
        {
            public string Password { get; set; }
            public string UserName { get; set; }
            public string MachineName { get; set; }
            public DateTime ExpiresUtc { get; set; }
        }

        private sealed class FileRecord : FileRelay.Client.Models.RemoteFileInfo
        {
            [JsonIgnore]
            public string Password { get; set; }
        }
    }
}
