using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvedor.Licensing;
using MechanismExpert.AddIn.Licensing;
using Xunit;

namespace MechanismExpert.Tests
{
    public class ActivationTests
    {
        const string Key = "ABCD-EFGH-1234";

        [Fact]
        public void ServerStatusesMapToOutcomesAndNoServerIsNoNetwork()
        {
            var server = new FakeServer();
            using (var product = new TestProduct(server.Url))
            {
                var cases = new Dictionary<int, ActivationOutcome>
                {
                    { 404, ActivationOutcome.KeyNotFound }, { 409, ActivationOutcome.NoSeat }, { 403, ActivationOutcome.Suspended },
                    { 429, ActivationOutcome.TooMany }, { 426, ActivationOutcome.UpdateRequired }, { 422, ActivationOutcome.WrongProduct },
                    { 503, ActivationOutcome.ServerDown }, { 418, ActivationOutcome.ServerMessage },
                };
                foreach (var c in cases)
                {
                    // Each status gets its own message so ServerText can be matched per code. 418
                    // has no entry of its own and is expected as ServerMessage.
                    server.Answer = _ => (c.Key, "{\"message\":\"m" + c.Key + "\"}");
                    ActivationResult r = ActivationClient.Activate(Key);
                    Assert.Equal((c.Value, c.Key, "m" + c.Key, false), (r.Outcome, r.HttpStatus, r.ServerText, r.Ok));
                }
                // Only the first request is checked. FakeServer records each request as the path,
                // a space, then the body.
                Assert.Contains("\"key\":\"" + Key + "\"", server.Requests[0]);
                Assert.Contains("\"fingerprint\":\"" + MachineFingerprint.Get() + "\"", server.Requests[0]);
                Assert.StartsWith("activate ", server.Requests[0]);

                // Disposing stops the listener while the product still points at its port, so the
                // next request cannot connect and must come back as NoNetwork.
                server.Dispose();
                Assert.Equal(ActivationOutcome.NoNetwork, ActivationClient.Activate(Key).Outcome);
            }
        }

        [Fact]
        public void ShortKeyIsRefusedWithoutRequest()
        {
            using (var server = new FakeServer())
            using (new TestProduct(server.Url))
            {
                // Surrounding spaces do not count toward the length: the trimmed key has seven
                // characters and is refused. Deactivate applies the same check.
                Assert.Equal(ActivationOutcome.KeyTooShort, ActivationClient.Activate("  ABC1234  ").Outcome);
                Assert.Equal(ActivationOutcome.KeyTooShort, ActivationClient.Deactivate("ABC").Outcome);
                // Both refusals must happen before any request is sent.
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void LicenceThatDoesNotVerifyIsBadResponse()
        {
            using (var server = new FakeServer())
            using (var product = new TestProduct(server.Url))
            {
                // Constructing another TestProduct registers it as the context, so this licence is
                // signed with a key the registered product does not trust. The next line registers
                // product again.
                string foreign = new TestProduct().Licence();
                LicenseContext.Set(product);
                foreach (string licence in new[] { foreign, "not a licence" })
                {
                    server.Answer = _ => (200, "{\"license\":\"" + licence + "\"}");
                    ActivationResult r = ActivationClient.Activate(Key);
                    Assert.Equal(ActivationOutcome.BadResponse, r.Outcome);
                    Assert.Null(r.Blob);
                }
            }
        }

        [Fact]
        public void VerifiedLicenceIsStoredAndReleased()
        {
            using (var server = new FakeServer())
            using (var product = new TestProduct(server.Url))
            {
                // Only activate answers with a licence. Deactivate gets an empty object and is
                // still expected to succeed.
                server.Answer = path => (200, path == "activate" ? "{\"license\":\"" + product.Licence() + "\"}" : "{}");
                ActivationResult r = ActivationClient.Activate(Key);
                Assert.True(r.Ok);
                Assert.True(LicenseStore.Kaydet(r.Blob, out _));
                LicenseStatus st = LicenseStore.Current();
                Assert.True(st.Licensed);
                // The stored key is the masked form carried in the licence payload, not the key
                // that was sent.
                Assert.Equal((3, "ABCD-****-WXYZ", false), (st.Blob.Seats, st.Blob.KeyMasked, st.Stale));

                Assert.True(ActivationClient.Deactivate(Key).Ok);
                LicenseStore.Sil();
                Assert.False(LicenseStore.Current().Licensed);
            }
        }

        [Fact]
        public void LicenceIsRefusedWhenTamperedForeignOrOutOfUpdates()
        {
            using (var product = new TestProduct())
            {
                string good = product.Licence();
                int dot = good.IndexOf('.');
                string payload = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(good.Substring(0, dot)));
                // Only the payload changes and the old signature after the dot is kept, so the
                // check must fail on the signature.
                string tampered = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payload.Replace("\"seats\":3", "\"seats\":9")))
                                  + good.Substring(dot);
                // Each refused licence maps to a word its error text must contain.
                var refused = new Dictionary<string, string>
                {
                    { tampered, "imza" },
                    { product.Licence(product: "Other Product"), "urun" },
                    { product.Licence(fingerprint: "0000000000000000"), "makine" },
                    { product.Licence(updatesUntil: "2026-05-31"), "guncelleme" },
                };
                foreach (var c in refused)
                {
                    Assert.False(LicenseStore.Kaydet(LicenseBlob.Parse(c.Key), out string err));
                    Assert.Contains(c.Value, err);
                }
                // A refused licence leaves nothing stored.
                Assert.False(LicenseStore.Current().Licensed);
                // The two updatesUntil values are one day apart. The earlier one is refused and
                // this one is accepted, which pins the cutoff.
                Assert.True(LicenseStore.Kaydet(LicenseBlob.Parse(product.Licence(updatesUntil: "2026-06-01")), out _));
            }
        }

        [Fact]
        public void StatusRulesFollowValidationAndUpdateDates()
        {
            using (var product = new TestProduct())
            {
                LicenseStatus Stored(string licence)
                {
                    Assert.True(LicenseStore.Kaydet(LicenseBlob.Parse(licence), out _));
                    return LicenseStore.Current();
                }
                LicenseStatus st = Stored(product.Licence(daysAgo: 10));
                // Ten days is already stale but does not yet warrant a warning. Thirty-one days
                // warns.
                Assert.Equal((10, true, false, false, false), (st.DaysSinceValidation, st.Stale, st.ShouldWarn, st.NeedsRenewal, st.ClockAnomaly));
                st = Stored(product.Licence(daysAgo: 31));
                Assert.Equal((true, true), (st.Stale, st.ShouldWarn));
                // Seven days is not stale. Updates ending in twenty days ask for renewal, and
                // forty days do not.
                st = Stored(product.Licence(daysAgo: 7, updatesUntil: DateTime.UtcNow.AddDays(20).ToString("yyyy-MM-dd")));
                Assert.Equal((false, true), (st.Stale, st.NeedsRenewal));
                st = Stored(product.Licence(updatesUntil: DateTime.UtcNow.AddDays(40).ToString("yyyy-MM-dd")));
                Assert.False(st.NeedsRenewal);
                // A validation time in the future counts as zero days and flags a clock anomaly
                // without losing the licence.
                st = Stored(product.Licence(daysAgo: -2));
                Assert.Equal((true, 0, true), (st.Licensed, st.DaysSinceValidation, st.ClockAnomaly));
            }
        }

        [Fact]
        public void StaleLicenceIsRevalidated()
        {
            using (var server = new FakeServer())
            using (var product = new TestProduct(server.Url))
            {
                server.Answer = _ => (200, "{\"license\":\"" + product.Licence() + "\"}");
                // Eight days old is stale, so the call revalidates, and success resets the age to
                // zero.
                Assert.True(LicenseStore.Kaydet(LicenseBlob.Parse(product.Licence(daysAgo: 8)), out _));
                ActivationClient.DogrulamaGerekiyorsaAsync().Wait();
                Assert.Equal(0, LicenseStore.Current().DaysSinceValidation);
                Assert.StartsWith("validate ", server.Requests[0]);

                // A server error keeps the stored licence.
                server.Answer = _ => (500, "{}");
                Assert.True(LicenseStore.Kaydet(LicenseBlob.Parse(product.Licence(daysAgo: 8)), out _));
                ActivationClient.DogrulamaGerekiyorsaAsync().Wait();
                Assert.True(LicenseStore.Current().Licensed);

                // The licence stored before the 500 is still eight days old, so this call
                // revalidates again. A 404 removes the stored file.
                server.Answer = _ => (404, "{\"message\":\"activation not found\"}");
                ActivationClient.DogrulamaGerekiyorsaAsync().Wait();
                Assert.False(File.Exists(LicenseStore.FilePath));
            }
        }

        [Fact]
        public void OfflineRequestAndLicenceFile()
        {
            using (var product = new TestProduct())
            {
                // Padding is dropped, so the file carries the bare key followed by a line break.
                string request = OfflineRequest.DosyaMetni(" " + Key + " ");
                Assert.Contains("Product: Test Product", request);
                Assert.Contains("Key: " + Key + Environment.NewLine, request);
                Assert.Contains("Fingerprint: " + MachineFingerprint.Get(), request);

                string licence = product.Licence();
                // The licence is split over two lines inside the markers, with text around them.
                // Extraction must rejoin it.
                string mailed = "Hello,\r\n-----BEGIN LICENSE-----\r\n" + licence.Substring(0, 20) + "\r\n" + licence.Substring(20)
                                + "\r\n-----END LICENSE-----\r\nRegards";
                Assert.Equal(licence, OfflineRequest.GovdeyiAyikla(mailed).Text);
                // A bare licence without markers is also accepted, and the trailing newline is
                // ignored.
                Assert.Equal(licence, OfflineRequest.GovdeyiAyikla(licence + "\n").Text);
                // Markers around text that is not a licence throw rather than return.
                Assert.Throws<FormatException>(() => OfflineRequest.GovdeyiAyikla("-----BEGIN LICENSE-----\nnope\n-----END LICENSE-----"));
            }
        }
    }

    public class TrialTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "me-trial-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void CountsToTheLimitAndStaysThere()
        {
            using (var product = new TestProduct())
            {
                TrialCounter counter = product.Counter(_root);
                for (int i = 1; i <= TrialCounter.Limit; i++)
                    Assert.Equal((true, i), (counter.RecordSuccessfulOutput().Success, counter.Used));
                // Past the limit the record is refused and the count stays at Limit.
                TrialRecordResult over = counter.RecordSuccessfulOutput();
                Assert.Equal((false, TrialCounter.Limit), (over.Success, over.Used));
                // A new counter on the same folder reads the exhausted state back from disk.
                Assert.True(product.Counter(_root).IsExhausted);
                Trial.TestSayaci(counter);
                // The expected text assumes Limit is 5.
                Assert.Contains("sayac=5/5", Trial.Tanila());
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void TamperedStoreCountsAsUsedUp()
        {
            using (var product = new TestProduct())
            {
                product.Counter(_root).RecordSuccessfulOutput();
                foreach (string file in Directory.GetFiles(Path.Combine(_root, "local"), "*.dat", SearchOption.AllDirectories))
                    File.WriteAllText(file, "AQEAAAAAAAAAAAAAAAAAAAAA");
                Assert.Equal(0, product.Counter(_root).Remaining);
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void HealsAMissingStoreAndKeepsCountsThatCouldNotBeWritten()
        {
            using (var product = new TestProduct())
            {
                product.Counter(_root).RecordSuccessfulOutput();
                product.Counter(_root).RecordSuccessfulOutput();
                // Two records leave exactly one .dat file under local.
                string file = Directory.GetFiles(Path.Combine(_root, "local"), "*.dat", SearchOption.AllDirectories).Single();
                File.Delete(file);
                // The count survives in the other store, and the deleted local file is written
                // again.
                Assert.Equal(2, product.Counter(_root).Used);
                Assert.True(File.Exists(file));
                Directory.Delete(_root, true);
            }
            var log = new List<string>();
            var counter = new TrialCounter("Test Product", new ICounterStore[] { new BrokenStore() }, "FP", null, log.Add);
            TrialRecordResult r = counter.RecordSuccessfulOutput();
            // A failed write still counts in memory: Used is 1 even though no store was written
            // and the result reports failure.
            Assert.Equal((false, 1, 0, 1), (r.Success, r.Used, r.StoresWritten, counter.Used));
            Assert.Contains(log, l => l.Contains("KRITIK"));
        }

        /// <summary>
        /// A store that holds nothing and throws on every write.
        /// </summary>
        sealed class BrokenStore : ICounterStore
        {
            public string Label => "broken";
            public bool Optional => false;
            public string Read() => null;
            public void Write(string payload) => throw new IOException("read-only");
            public bool Probe(out string reason) { reason = "read-only"; return false; }
            public string DescribeWriteFailure() => "read-only";
        }

        [Fact]
        public void GateCountsOnlyUnlicensedOutputsAndRefusesWhenOver()
        {
            using (var product = new TestProduct())
            {
                TrialCounter counter = product.Counter(_root);
                Trial.TestSayaci(counter);
                Assert.True(LicenseStore.Kaydet(LicenseBlob.Parse(product.Licence()), out _));
                Gate.CiktiYazildi();
                // A licensed output is not counted.
                Assert.Equal(0, counter.Used);

                LicenseStore.Sil();
                for (int i = 0; i < TrialCounter.Limit; i++)
                {
                    // Once unlicensed, exactly Limit outputs are allowed. After that the gate
                    // refuses with the reason "count".
                    Assert.True(Gate.CiktiAlabilir(out _));
                    Gate.CiktiYazildi();
                }
                Assert.False(Gate.CiktiAlabilir(out string why));
                Assert.Equal(("count", 0), (why, Trial.Durum().OutputsLeft));
                Directory.Delete(_root, true);
            }
        }
    }
}
