/*
 * Holds user preferences serialized with Json.NET, keeps the server address and master key out of
 * the file, and bounds the most-recently-used lists through one helper.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FileRelay.Client.Models
{
    /// <summary>
    /// Préférences persistées en JSON.
    /// MasterKey & ServerUrl sont exclus de la sérialisation.
    /// </summary>
    public class Settings
    {
        public const int MruMaxItems = 10;

        // JsonIgnore : ni l'URL serveur ni la clé maître ne doivent atterrir dans le JSON.
        [JsonIgnore]
        public string ServerUrl { get; set; }

        // See ServerUrl.
        [JsonIgnore]
        public string MasterKey { get; set; }

        // History MRU of output folders used for Receive (most recently used first).
        public List<string> RecentDestinationFolders { get; set; } = new List<string>();

        // Results table filter memory
        public string LastDestinationFolder { get; set; }
        public string LastSenderFilter { get; set; }

        // Service Stop & Receive remembered choice
        public string LastServiceName { get; set; }
        public bool ServiceStopOnReceive { get; set; }
        public List<string> RecentServices { get; set; } = new List<string>();

        /// <summary>
        /// Trims the value, removes entries equal to it ignoring case, inserts it first and drops
        /// the oldest entries past MruMaxItems; a null list or blank value changes nothing.
        /// Example: [A, B] pushed with " b " becomes [b, A].
        /// </summary>
        public static void PushMru(List<string> list, string value)
        {
            if (list == null || string.IsNullOrWhiteSpace(value)) return;
            value = value.Trim();
            list.RemoveAll(s => string.Equals(s, value, System.StringComparison.OrdinalIgnoreCase));
            list.Insert(0, value);
            while (list.Count > MruMaxItems)
                list.RemoveAt(list.Count - 1);
        }
    }
}
