using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Calvedor.Licensing
{
    /// <summary>
    /// Offline activation: a request file the user e-mails, and the licence file that comes back.
    /// </summary>
    public static class OfflineRequest
    {
        const string Begin = "-----BEGIN LICENSE-----";
        const string End = "-----END LICENSE-----";

        public static string DosyaMetni(string key)
        {
            IProductIdentity p = LicenseContext.Product;
            var sb = new StringBuilder();
            sb.AppendLine("Product: " + p.Name);
            sb.AppendLine("Version: " + p.Version);
            sb.AppendLine("Key: " + (key ?? "").Trim());
            sb.AppendLine("Fingerprint: " + MachineFingerprint.Get());
            sb.AppendLine("Time: " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// The licence text between the markers, or the whole text when there are none; throws
        /// FormatException when it is not a licence.
        /// </summary>
        public static LicenseBlob GovdeyiAyikla(string text)
        {
            string t = text ?? "";
            int b = t.IndexOf(Begin, StringComparison.Ordinal);
            int e = b < 0 ? -1 : t.IndexOf(End, b + Begin.Length, StringComparison.Ordinal);
            if (e > b) t = t.Substring(b + Begin.Length, e - b - Begin.Length);
            // Line breaks that a mail program adds inside the body are dropped.
            return LicenseBlob.Parse(Regex.Replace(t, @"\s+", ""));
        }
    }
}
