using System;
using System.Globalization;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities.Encoders;

namespace Calvedor.Licensing
{
    /// <summary>
    /// Licence text: base64(payload) + "." + base64(signature). The payload is UTF-8 JSON signed
    /// by the licence server's Ed25519 key.
    /// </summary>
    public sealed class LicenseBlob
    {
        readonly byte[] _payload;
        readonly byte[] _signature;

        LicenseBlob(string text, byte[] payload, byte[] signature)
        {
            Text = text;
            _payload = payload;
            _signature = signature;
        }

        /// <summary>The licence text as received and stored.</summary>
        public string Text { get; }
        public string Product { get; private set; }
        public string KeyMasked { get; private set; }
        public string ActivationId { get; private set; }
        public int Seats { get; private set; }
        public string Fingerprint { get; private set; }
        public DateTime Validated { get; private set; }
        public DateTime? UpdatesUntil { get; private set; }

        public string ActivationIdDisplay => ActivationId ?? "";

        /// <summary>
        /// Reads the structure only; the signature and the owner are checked by Verify. Throws
        /// FormatException when the text is not a licence.
        /// </summary>
        public static LicenseBlob Parse(string text)
        {
            string t = (text ?? "").Trim();
            int dot = t.IndexOf('.');
            if (dot <= 0 || dot != t.LastIndexOf('.'))
                throw new FormatException("lisans metni bicimsiz");
            try
            {
                var blob = new LicenseBlob(t, Convert.FromBase64String(t.Substring(0, dot)),
                    Convert.FromBase64String(t.Substring(dot + 1)));
                using (var doc = JsonDocument.Parse(blob._payload))
                {
                    JsonElement r = doc.RootElement;
                    blob.Product = Str(r, "product");
                    blob.KeyMasked = Str(r, "key");
                    blob.ActivationId = Str(r, "activationId");
                    blob.Fingerprint = Str(r, "fingerprint");
                    blob.Seats = r.TryGetProperty("seats", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;
                    blob.Validated = DateTime.Parse(Str(r, "validated") ?? throw new FormatException("validated yok"),
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    string until = Str(r, "updatesUntil");
                    if (!string.IsNullOrEmpty(until))
                        blob.UpdatesUntil = DateTime.ParseExact(until, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                }
                return blob;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is InvalidOperationException)
            {
                throw new FormatException("lisans okunamadi: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// True when the signature verifies with a pinned key and the licence belongs to the
        /// registered product, this machine and this build; otherwise false with the reason.
        /// </summary>
        public bool Verify(out string reason)
        {
            IProductIdentity p = LicenseContext.Product;
            reason = null;
            if (p == null) reason = "urun kimligi kurulmamis";
            else if (!SignedBy(p.ServerPublicKeyHex) && !(p is IKeyRotationAware next && SignedBy(next.ServerPublicKeyHexNext)))
                reason = "imza dogrulanamadi";
            else if (Product != p.Name) reason = "lisans baska bir urune ait";
            else if (Fingerprint != MachineFingerprint.Get()) reason = "lisans baska bir makineye ait";
            else if (!Updates.Covers(this, Updates.CurrentReleaseDate)) reason = "guncelleme suresi bu surumden once bitmis";
            return reason == null;
        }

        bool SignedBy(string publicKeyHex)
        {
            if (string.IsNullOrEmpty(publicKeyHex)) return false;
            try
            {
                var signer = new Ed25519Signer();
                signer.Init(false, new Ed25519PublicKeyParameters(Hex.Decode(publicKeyHex), 0));
                signer.BlockUpdate(_payload, 0, _payload.Length);
                return signer.VerifySignature(_signature);
            }
            catch { return false; }
        }

        /// <summary>A string property, or null when it is missing or not a string.</summary>
        internal static string Str(JsonElement root, string name) =>
            root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }
}
