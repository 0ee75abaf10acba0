/*
 * Test helpers for licensing and UI tests. TestProduct makes a fresh Ed25519 key pair, registers
 * itself as the licensing context and signs licence tokens that the licensing code will accept.
 * FakeServer answers HTTP on a free loopback port with whatever the test chooses and records each
 * request. Ui walks WinForms control trees and closes the next modal window while an action runs.
 * Parallel test runs are turned off for the assembly because shared static state such as the
 * licensing context is set by these tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Calvedor.Licensing;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MechanismExpert.Tests
{
    /// <summary>
    /// A product of the tests' own, with a key pair made here, so that the accepting path can be
    /// tried without the pinned keys. It is registered as the licensing context.
    /// </summary>
    sealed class TestProduct : IProductIdentity, IDisposable
    {
        /// <summary>
        /// Signs licences; its public half is ServerPublicKeyHex, so tokens from Licence verify
        /// against this product.
        /// </summary>
        readonly Ed25519PrivateKeyParameters _key;
        /// <summary>
        /// Eight hex characters from a fresh GUID keep each instance's registry path and data
        /// folder apart, so tests do not see each other's state.
        /// </summary>
        readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public TestProduct(string apiBaseUrl = "http://127.0.0.1:9/api")
        {
            var gen = new Ed25519KeyPairGenerator();
            gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var pair = gen.GenerateKeyPair();
            _key = (Ed25519PrivateKeyParameters)pair.Private;
            ServerPublicKeyHex = Hex.ToHexString(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
            ApiBaseUrl = apiBaseUrl;
            // Constructing registers the product, so the most recently built TestProduct is the
            // active context.
            LicenseContext.Set(this);
        }

        public string Name => "Test Product";
        public string ServerPublicKeyHex { get; }
        public string ApiBaseUrl { get; set; }
        public string RegistryPath => @"Software\MechanismExpertTests\" + _id;
        public string DataFolderName => "MechanismExpertTests-" + _id;
        public string FingerprintSalt => "test-salt";
        public string Version => "1.0.0";
        public string SupportEmail => "support@test.invalid";

        /// <summary>
        /// The token is base64 of the UTF-8 JSON payload, a dot, then base64 of the signature over
        /// those exact bytes; daysAgo backdates "validated", e.g. 40 gives UtcNow minus 40 days,
        /// and "updatesUntil" is present only when given.
        /// </summary>
        public string Licence(string product = "Test Product", string fingerprint = null, double daysAgo = 0,
            string updatesUntil = null)
        {
            var payload = new Dictionary<string, object>
            {
                { "product", product }, { "key", "ABCD-****-WXYZ" }, { "activationId", "act-" + _id }, { "seats", 3 },
                { "fingerprint", fingerprint ?? MachineFingerprint.Get() },
                { "validated", DateTime.UtcNow.AddDays(-daysAgo).ToString("yyyy-MM-ddTHH:mm:ssZ") },
            };
            if (updatesUntil != null) payload["updatesUntil"] = updatesUntil;
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
            var signer = new Ed25519Signer();
            signer.Init(true, _key);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(signer.GenerateSignature());
        }

        public string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolderName);

        /// <summary>A trial counter on this product's own stores, in a temporary folder.</summary>
        internal TrialCounter Counter(string root) => new TrialCounter(this, Path.Combine(root, "local"), Path.Combine(root, "machine"));

        public void Dispose()
        {
            // Removes this instance's data folder and registry key; the false argument stops
            // DeleteSubKeyTree throwing when the key was never made.
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        }
    }

    /// <summary>A loopback HTTP server whose answer the test chooses; it records the requests.</summary>
    sealed class FakeServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public Func<string, (int Status, string Body)> Answer = _ => (404, "{}");

        public FakeServer()
        {
            // Binding port 0 lets the system pick a free port, which is read and released for the
            // HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/api/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Only one request is awaited at a time; Serve starts waiting for the next one before
            // handling the current one.
            _listener.BeginGetContext(Serve, null);
        }

        public string Url { get; }

        void Serve(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, EndGetContext throws and the catch ends the
            // serving loop.
            try { ctx = _listener.EndGetContext(ar); _listener.BeginGetContext(Serve, null); }
            catch { return; }
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            // Paths are relative to the prefix, e.g. "/api/activate" becomes "activate", which
            // Answer receives and Requests records as "activate" plus the body.
            string path = ctx.Request.Url.AbsolutePath.Substring("/api/".Length);
            // Callbacks run on pool threads, so the list is locked while written.
            lock (Requests) Requests.Add(path + " " + body);
            var (status, answer) = Answer(path);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }

    static class Ui
    {
        /// <summary>
        /// Depth-first: each control comes before its children.
        /// </summary>
        public static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// Matches Text exactly and throws if no such control exists.
        /// </summary>
        public static T Find<T>(Control parent, string text) where T : Control =>
            All(parent).OfType<T>().First(c => c.Text == text);

        /// <summary>
        /// Runs action while a timer closes the next modal window that opens (a message box or a
        /// dialog) after calling onOpen with it.
        /// </summary>
        public static void WhenModal(Action action, Action<Form> onOpen = null)
        {
            // Forms already open are remembered so that only a newly shown one counts as the
            // modal.
            var before = Application.OpenForms.Cast<Form>().ToList();
            // A WinForms timer ticks on the UI thread, so the modal's own message loop runs it
            // while action is blocked in ShowDialog.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    Form modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
                    if (modal == null) return;
                    timer.Stop();
                    onOpen?.Invoke(modal);
                    // Closing the modal lets its ShowDialog or message box return, so action can
                    // finish.
                    modal.Close();
                };
                timer.Start();
                action();
            }
        }
    }
}
