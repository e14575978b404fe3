using System.Net.Http;
using System.Text.Json;

namespace AlleLor.Installer
{
    /// <summary>
    /// Prueft, ob eine neuere Installer-Version bereitliegt.
    /// </summary>
    public static class Updater
    {
        public static readonly string FeedUrl = (System.Environment.GetEnvironmentVariable("INSTALLER_VENDOR_URL") ?? "https://vendor.example") + "/installer/latest.json";

        /// <summary>
        /// Liefert null, wenn die Pruefung fehlschlaegt — der Installer darf
        /// aus einem fehlenden Feed niemals einen Fehlerzustand machen.
        /// </summary>
        public static async System.Threading.Tasks.Task<UpdateInfo?> CheckAsync(string currentVersion)
        {
            try
            {
                // A new client per check, disposed at the end, with a shorter timeout than the
                // tenant lookup.
                using var http = new HttpClient();
                http.Timeout = System.TimeSpan.FromSeconds(6); // schnell aufgeben

                var json = await http.GetStringAsync(FeedUrl);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A missing key gives "". A non-string value makes GetString throw, and the whole
                // check then returns null.
                var version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
                var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";

                return new UpdateInfo(CompareSemver(version, currentVersion) > 0, version, url, notes);
            }
            catch
            {
                return null; // offline o. Feed nicht erreichbar → still bleiben
            }
        }

        private static int CompareSemver(string a, string b)
        {
            if (System.Version.TryParse(Clean(a), out var va) && System.Version.TryParse(Clean(b), out var vb))
                return va.CompareTo(vb);
            // Ordinal fallback: "10.0" vs "9.0" compares '1' to '9', so it is not reported as
            // newer.
            return string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// "v1.2.3-rc1" becomes "1.2.3", so a prerelease counts as equal to its release and is not
        /// offered.
        /// </summary>
        private static string Clean(string v) => v.TrimStart('v', 'V').Split('-')[0];
    }
}
