/*
 * Reads the stored licence file into a LicenseStatus whose day counts run from the licence's
 * Validated time, and writes or deletes that file. Current returns an empty status, with Licensed
 * false, when the file is missing, unreadable, malformed or fails Verify. Kaydet writes only a
 * licence that verifies, as UTF-8 without a byte-order mark. FilePath needs LicenseContext.Product
 * to be set.
 */
using System;
using System.IO;
using System.Text;

namespace Calvedor.Licensing
{
    public sealed class LicenseStatus
    {
        public bool Licensed { get; internal set; }
        public LicenseBlob Blob { get; internal set; }
        public int DaysSinceValidation { get; internal set; }
        /// <summary>Over StaleDays since validation: the server is asked again.</summary>
        public bool Stale { get; internal set; }
        public bool ShouldWarn { get; internal set; }
        /// <summary>The updates window ends within the next RenewalDays.</summary>
        public bool NeedsRenewal { get; internal set; }
        /// <summary>The machine clock is before the last validation.</summary>
        public bool ClockAnomaly { get; internal set; }
    }

    /// <summary>
    /// The licence text in %LOCALAPPDATA%\&lt;DataFolderName&gt;\license.lic; only a licence that
    /// verifies is stored or counted.
    /// </summary>
    public static class LicenseStore
    {
        /// <summary>
        /// Compared with a strict greater-than on whole days: 8 days is stale, and 31 days warns.
        /// </summary>
        public const int StaleDays = 7;
        public const int WarnDays = 30;
        public const int RenewalDays = 30;

        public static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LicenseContext.Product.DataFolderName, "license.lic");

        public static LicenseStatus Current()
        {
            var st = new LicenseStatus();
            LicenseBlob blob;
            try
            {
                string path = FilePath;
                if (!File.Exists(path)) return st;
                blob = LicenseBlob.Parse(File.ReadAllText(path));
            }
            catch { return st; }
            if (!blob.Verify(out _)) return st;

            DateTime now = DateTime.UtcNow;
            // Negative when the machine clock is earlier than the server's Validated time.
            double days = (now - blob.Validated).TotalDays;
            st.Licensed = true;
            st.Blob = blob;
            st.ClockAnomaly = days < 0;
            // Floored and clamped, so 7.9 days gives 7 and is not stale, while -2 gives 0 and sets
            // ClockAnomaly instead.
            st.DaysSinceValidation = Math.Max(0, (int)Math.Floor(days));
            st.Stale = st.DaysSinceValidation > StaleDays;
            st.ShouldWarn = st.DaysSinceValidation > WarnDays;
            // Compares dates only, with both ends inclusive: an end today or in 30 days counts,
            // while one in 31 days or yesterday does not.
            st.NeedsRenewal = blob.UpdatesUntil.HasValue && blob.UpdatesUntil.Value.Date >= now.Date
                              && blob.UpdatesUntil.Value.Date <= now.Date.AddDays(RenewalDays);
            return st;
        }

        /// <summary>Stores the licence when it verifies; otherwise false with the reason.</summary>
        public static bool Kaydet(LicenseBlob blob, out string err)
        {
            if (blob == null) { err = "lisans yok"; return false; }
            if (!blob.Verify(out err)) return false;
            try
            {
                string path = FilePath;
                // The data folder may not exist yet on first activation.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, blob.Text, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        public static void Sil()
        {
            // Errors are ignored; File.Delete does nothing when the file is missing.
            try { File.Delete(FilePath); }
            catch { }
        }
    }
}
