// Stand-in du serveur FileRelay : le vrai serveur ne fait pas partie de ce dépôt.
// Usage : FileRelay.Server.exe [--url URL] [--master-key CLE] [--data DOSSIER] [--downloads DOSSIER]
using System;

namespace FileRelay.Server
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Les valeurs par défaut correspondent à src/App.config.
            string url = "http://localhost:8787/FileRelay/";
            string masterKey = "filerelay-dev-master-key";
            string data = "data";
            string downloads = "downloads";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--url": url = args[i + 1]; break;
                    case "--master-key": masterKey = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                    case "--downloads": downloads = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("Option inconnue : " + args[i]);
                        return 1;
                }
            }

            using (var server = new RelayServer(url, masterKey, data, downloads))
            {
                server.Start();
                Console.WriteLine("Stand-in FileRelay à l'écoute sur " + url + " (Ctrl+C pour arrêter)");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
