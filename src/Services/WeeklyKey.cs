/*
 * Derives a per-week key string from a master key, so the same master key and ISO week always give
 * the same value. The week label is appended to a fixed context, hashed with HMAC-SHA256 keyed by
 * the master key, truncated and encoded URL-safe.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FileRelay.Client.Services
{
    /// <summary>
    /// Dérivation hebdomadaire de la clé d'encryption.
    /// effectiveKey = Base64Url( 24 premiers octets de HMAC-SHA256(key=masterKey, data="FileRelay/v1/{IsoYear}-W{IsoWeek:D2}") ).
    /// </summary>
    internal static class WeeklyKey
    {
        private const string DerivationContext = "FileRelay/v1/";

        /// <summary>Dérive la clé hebdo applicative-courante (UTC sur la semaine ISO courante).</summary>
        public static string DeriveForToday(string masterKey)
        {
            return DeriveForDate(masterKey, DateTime.UtcNow);
        }

        public static string DeriveForDate(string masterKey, DateTime utcDate)
        {
            if (string.IsNullOrEmpty(masterKey))
                throw new ArgumentException("Master key vide.", nameof(masterKey));

            GetIsoWeek(utcDate, out int isoYear, out int isoWeek);

            // The year is padded to four digits and the week to two, so week 5 is written as W05.
            string data = DerivationContext
                          + isoYear.ToString("D4", System.Globalization.CultureInfo.InvariantCulture)
                          + "-W"
                          + isoWeek.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);

            byte[] keyBytes = Encoding.UTF8.GetBytes(masterKey);
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);

            using (var hmac = new HMACSHA256(keyBytes))
            {
                byte[] hash = hmac.ComputeHash(dataBytes);
                byte[] truncated = new byte[24];
                // Keeps the first 24 of the 32 hash bytes, which encode to exactly 32 Base64
                // characters.
                Buffer.BlockCopy(hash, 0, truncated, 0, 24);

                string b64 = Convert.ToBase64String(truncated);
                // The characters + and / become - and _, so the result can go into URLs and file
                // names unchanged.
                return b64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
            }
        }

        // ISO 8601: semaine contenant le jeudi, lundi = 1, 1re semaine contenant le 4 janvier.
        private static void GetIsoWeek(DateTime utcDate, out int isoYear, out int isoWeek)
        {
            var cal = System.Globalization.CultureInfo.InvariantCulture.Calendar;
            int dayOfWeek = (int)cal.GetDayOfWeek(utcDate); // Dim=0..Sam=6
            if (dayOfWeek == 0) dayOfWeek = 7; // Dim -> 7

            // Moves to the Thursday of the same Monday-based week; that Thursday's year is the ISO
            // year, so a Sunday in early January can belong to the previous year's last week.
            DateTime thursday = utcDate.AddDays(4 - dayOfWeek);
            isoYear = thursday.Year;

            // Evaluated on the Thursday, the first-four-day-week rule gives the ISO week number
            // shared by every day of that week.
            isoWeek = cal.GetWeekOfYear(
                thursday,
                System.Globalization.CalendarWeekRule.FirstFourDayWeek,
                DayOfWeek.Monday);
        }
    }
}
