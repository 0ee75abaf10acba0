/*
 * Packs a trial-use count into a signed Base64 payload of 18 bytes: one format byte, one byte for
 * the count, and the first 16 bytes of a SHA-256 taken over the format tag, product, count,
 * upper-cased fingerprint and a fixed family string. Decode rebuilds that signature from the
 * stored count and compares it, then reports Missing, Valid or Invalid. StoreTag hashes the same
 * inputs, minus the count, into a short hex name, so each product and machine gets its own store
 * names.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Calvedor.Licensing
{
    internal static class CounterPayload
    {
        internal const byte FormatVersion = 1;

        internal enum Kind { Missing, Valid, Invalid }

        const string FormatTag = "v1";
        const string StoreTagPrefix = "ws";
        const string Family = "COUNTER-SALT-PLACEHOLDER";
        const int SignatureLength = 16;
        const int ByteLength = 18;

        static readonly char[] Filler = { '\0', ' ', '\t', '\r', '\n' };

        internal static string Encode(string product, int used, string fingerprint)
        {
            // The count is clamped to 0..Limit so it fits the single count byte; with Limit 5, a
            // used of 7 stores 5 and a used of -1 stores 0.
            int clamped = Math.Max(0, Math.Min(TrialCounter.Limit, used));

            byte[] blob = new byte[ByteLength];
            blob[0] = FormatVersion;
            blob[1] = (byte)clamped;
            // The signature is computed over the clamped value, which is the value Decode reads
            // back from byte 1 and re-signs.
            Buffer.BlockCopy(Signature(product, clamped, fingerprint), 0, blob, 2, SignatureLength);

            return Convert.ToBase64String(blob);
        }

        internal static Kind Decode(string payload, string product, string fingerprint, out int used)
        {
            used = 0;

            // NUL and whitespace padding is trimmed before Base64 decoding. Null or all-padding
            // input is Missing, not Invalid.
            string text = payload?.Trim(Filler);
            if (string.IsNullOrEmpty(text)) return Kind.Missing;

            byte[] blob;
            try { blob = Convert.FromBase64String(text); }
            catch (FormatException) { return Kind.Invalid; }

            if (blob.Length != ByteLength) return Kind.Invalid;
            if (blob[0] != FormatVersion) return Kind.Invalid;

            int value = blob[1];
            byte[] expected = Signature(product, value, fingerprint);

            int diff = 0;
            // All 16 bytes are OR-ed together with no early exit, so a mismatch in any single byte
            // leaves diff nonzero.
            for (int i = 0; i < SignatureLength; i++) diff |= blob[2 + i] ^ expected[i];
            if (diff != 0) return Kind.Invalid;

            // A validly signed value above Limit is still reported as Limit.
            used = Math.Min(value, TrialCounter.Limit);
            return Kind.Valid;
        }

        internal static string StoreTag(string product, string fingerprint)
        {
            byte[] hash = Sha256("ws|" + product + "|" + NormalizeFingerprint(fingerprint) + "|" + Family);
            var sb = new StringBuilder(8);
            // Only the first 4 hash bytes are used, giving an 8-character lowercase hex tag.
            for (int i = 0; i < 4; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        static byte[] Signature(string product, int used, string fingerprint)
        {
            string material = FormatTag + "|" + product + "|"
                            + used.ToString(CultureInfo.InvariantCulture) + "|"
                            + NormalizeFingerprint(fingerprint) + "|" + Family;

            byte[] signature = new byte[SignatureLength];
            Buffer.BlockCopy(Sha256(material), 0, signature, 0, SignatureLength);
            return signature;
        }

        static string NormalizeFingerprint(string fingerprint)
            => (fingerprint ?? "").ToUpperInvariant();

        static byte[] Sha256(string text)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        }
    }
}
