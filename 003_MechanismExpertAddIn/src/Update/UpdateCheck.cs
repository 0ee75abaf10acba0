using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MechanismExpert.AddIn.Update
{
    // -- Tiny persistent state, so the once-a-day gate survives restarts --
    internal static class UpdateState
    {
        private const string Deger = "LastUpdateCheck";

        public static DateTime LastCheckUtc
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser
                        .OpenSubKey(Product.RegistryPath))
                    {
                        // Anything that is not a string, or that fails to parse, counts as never
                        // checked.
                        var raw = key?.GetValue(Deger) as string;
                        if (raw != null &&
                            DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal |
                                DateTimeStyles.AssumeUniversal, out var parsed))
                            return parsed;
                    }
                }
                catch { /* never blocks startup */ }
                return DateTime.MinValue; // fresh/unreadable: check now
            }
            set
            {
                try
                {
                    using (var key = Registry.CurrentUser
                        .CreateSubKey(Product.RegistryPath))
                        key?.SetValue(Deger, value.ToString("o"));
                }
                catch { }
            }
        }
    }

    /// <summary>Result of a successful version check.</summary>
    public sealed class UpdateInfo
    {
        /// <summary>Server's current release version (e.g. "0.3.1").</summary>
        public string Latest { get; set; }

        /// <summary>Direct download URL of the installer for <see cref="Latest"/>.</summary>
        public string DownloadUrl { get; set; }

        /// <summary>Optional short release note.</summary>
        public string Notes { get; set; }

        /// <summary>True only when <see cref="Latest"/> is strictly newer than the running version.</summary>
        public bool IsNewerThanCurrent { get; set; }
    }

    /// <summary>
    /// Fetches the published version feed and compares it with the running version.
    /// Designed to fail SILENTLY: any network/parse error just returns null.
    /// </summary>
    public static class VersionChecker
    {
        /// <summary>Tests only: override <see cref="Product.VersionCheckUrl"/>.</summary>
        internal static string TestUrl;

        /// <summary>
        /// Asks the version feed whether a newer build exists.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync()
        {
            try
            {
                // OR-ing adds TLS 1.2 to the protocols for the whole process and keeps the ones
                // already enabled.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
                // Keeps a slow feed from leaving the background task hanging for the default 100
                // seconds.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd(
                        "Mechanism Expert/" + Product.Version);
                    var feedUrl = string.IsNullOrEmpty(TestUrl)
                        ? Product.VersionCheckUrl
                        : TestUrl;
                    var json = await http.GetStringAsync(feedUrl).ConfigureAwait(false);
                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        var info = new UpdateInfo
                        {
                            Latest = Str(root, "latest"),
                            DownloadUrl = Str(root, "downloadUrl"),
                            Notes = Str(root, "notes")
                        };
                        // A feed without a string "latest" gives null, the same as a failed
                        // request.
                        if (string.IsNullOrEmpty(info.Latest)) return null;
                        // If either version fails to parse, no update is reported.
                        info.IsNewerThanCurrent =
                            Coz(info.Latest, out var latest) &&
                            Coz(Product.Version, out var current) &&
                            latest > current;
                        return info;
                    }
                }
            }
            catch { return null; /* offline/feed down: silent no-op */ }
        }

        /// <summary>
        /// A property that is missing or not a string gives null, never an exception.
        /// </summary>
        private static string Str(JsonElement root, string ad) =>
            root.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;

        /// <summary>
        /// Strips a pre-release suffix before parsing, so "0.3.0-alpha.12" and
        /// "0.3.0-alpha.13" both compare on "0.3.0".
        /// </summary>
        private static bool Coz(string s, out Version v)
        {
            var dash = s?.IndexOf('-') ?? -1;
            // Only a dash after the first character is cut; a string that begins with '-' is left
            // whole and then fails to parse.
            if (dash > 0) s = s.Substring(0, dash);
            // Version.TryParse needs two to four numeric parts, so "0.3" works and "3" does not.
            return Version.TryParse(s, out v);
        }
    }
}
