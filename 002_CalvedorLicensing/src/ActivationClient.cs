/*
 * Turns activate and deactivate into blocking calls and rechecks a stale stored licence. Each
 * request goes through PostAsync, which posts a flat JSON object of product, version, fingerprint,
 * and either the key or the activation id. It then maps the HTTP status to an ActivationOutcome.
 * On a 200 answer, a wanted licence must parse and pass Verify before it is put on the result.
 * LicenseContext.Product must be set first, because the URL and the body both read it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Calvedor.Licensing
{
    /// <summary>
    /// Talks to the licence server at IProductIdentity.ApiBaseUrl: activate, deactivate and
    /// validate, JSON over POST.
    /// </summary>
    public static class ActivationClient
    {
        public const int MinKeyLength = 8;

        /// <summary>
        /// Timeout for each request; when it runs out, HttpClient throws TaskCanceledException,
        /// which PostAsync reports as Timeout.
        /// </summary>
        static readonly TimeSpan Sure = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Activate asks for the licence back; Deactivate below passes false, so the body of a 200
        /// answer is not read.
        /// </summary>
        public static ActivationResult Activate(string key) => Run(() => WithKeyAsync("activate", key, true));

        public static ActivationResult Deactivate(string key) => Run(() => WithKeyAsync("deactivate", key, false));

        /// <summary>
        /// Asks the server again when the stored licence is stale: a new licence replaces it, an
        /// unknown or suspended one is deleted, anything else keeps it. Never throws.
        /// </summary>
        public static async Task DogrulamaGerekiyorsaAsync()
        {
            try
            {
                var d = LicenseStore.Current();
                // Only a licence that verifies and is more than StaleDays old reaches the server,
                // such as one validated 8 days ago.
                if (!d.Licensed || !d.Stale) return;
                var r = await PostAsync("validate", Govde("activationId", d.Blob.ActivationId), true).ConfigureAwait(false);
                // Kaydet verifies the new licence again, and its failure is ignored. A 403 or 404
                // deletes the stored licence, while a timeout, no network or a 5xx keeps it.
                if (r.Ok) LicenseStore.Kaydet(r.Blob, out _);
                else if (r.HttpStatus == 403 || r.HttpStatus == 404) LicenseStore.Sil();
            }
            catch { }
        }

        /// <summary>
        /// The dialogs call synchronously on the UI thread; running the request on the pool keeps
        /// its continuations off that thread, so waiting cannot deadlock.
        /// </summary>
        static ActivationResult Run(Func<Task<ActivationResult>> call) => Task.Run(call).GetAwaiter().GetResult();

        static Task<ActivationResult> WithKeyAsync(string action, string key, bool wantsLicense)
        {
            // Null becomes empty. A key shorter than MinKeyLength after trimming, such as "
            // ABC1234 " with 7 characters, fails as KeyTooShort without any request.
            key = (key ?? "").Trim();
            if (key.Length < MinKeyLength)
                return Task.FromResult(new ActivationResult { Outcome = ActivationOutcome.KeyTooShort });
            return PostAsync(action, Govde("key", key), wantsLicense);
        }

        static Dictionary<string, string> Govde(string name, string value)
        {
            IProductIdentity p = LicenseContext.Product;
            return new Dictionary<string, string>
            {
                { "product", p.Name }, { "version", p.Version }, { name, value }, { "fingerprint", MachineFingerprint.Get() },
            };
        }

        static async Task<ActivationResult> PostAsync(string action, Dictionary<string, string> body, bool wantsLicense)
        {
            var r = new ActivationResult();
            try
            {
                string url = LicenseContext.Product.ApiBaseUrl.TrimEnd('/') + "/" + action;
                using (var http = new HttpClient { Timeout = Sure })
                using (var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"))
                using (var resp = await http.PostAsync(url, content).ConfigureAwait(false))
                {
                    r.HttpStatus = (int)resp.StatusCode;
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Any status other than 200, including other 2xx codes, is an error. The
                    // body's "message" is kept, or null when the body is not JSON.
                    if (r.HttpStatus != 200)
                    {
                        r.ServerText = Field(text, "message");
                        r.Outcome = OutcomeFor(r.HttpStatus);
                    }
                    else if (wantsLicense)
                    {
                        try
                        {
                            // A missing "license" field gives null, which Parse rejects with
                            // FormatException. It therefore becomes BadResponse, like a licence
                            // that fails Verify, and Blob stays null in both cases.
                            var blob = LicenseBlob.Parse(Field(text, "license"));
                            if (blob.Verify(out _)) r.Blob = blob;
                            else r.Outcome = ActivationOutcome.BadResponse;
                        }
                        catch (FormatException) { r.Outcome = ActivationOutcome.BadResponse; }
                    }
                }
            }
            catch (TaskCanceledException) { r.Outcome = ActivationOutcome.Timeout; }
            catch (Exception) { r.Outcome = ActivationOutcome.NoNetwork; }
            // For a 200 answer, Outcome is left at its default. HttpStatus stays 0 when the
            // request failed before a response arrived.
            return r;
        }

        internal static ActivationOutcome OutcomeFor(int status)
        {
            switch (status)
            {
                case 404: return ActivationOutcome.KeyNotFound;
                case 409: return ActivationOutcome.NoSeat;
                case 403: return ActivationOutcome.Suspended;
                case 429: return ActivationOutcome.TooMany;
                case 426: return ActivationOutcome.UpdateRequired;
                case 422: return ActivationOutcome.WrongProduct;
                // Unlisted statuses split by range: 500 to 599 give ServerDown, and anything else,
                // such as 400 or 401, gives ServerMessage.
                default: return status >= 500 && status <= 599 ? ActivationOutcome.ServerDown : ActivationOutcome.ServerMessage;
            }
        }

        /// <summary>
        /// Null when the text is not JSON or the field is missing or not a string, so callers never
        /// see a parse exception.
        /// </summary>
        static string Field(string json, string name)
        {
            try
            {
                using (var doc = JsonDocument.Parse(json))
                    return LicenseBlob.Str(doc.RootElement, name);
            }
            catch { return null; }
        }
    }
}
