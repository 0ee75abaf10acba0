/*
 * Counts successful trial outputs across several stores: the registry value, a per-user file and
 * an optional machine-wide file, all holding the same signed payload. Every operation goes through
 * Run. Run takes an instance monitor and then a named mutex, which share a 2-second budget, and it
 * carries on without them on timeout. The body reads all stores and legacy sources into a
 * Snapshot. After it, Run purges the queued legacy sources and sends the buffered log lines. The
 * count is the highest of the store values, the clamped legacy values and an in-memory session
 * floor, and an invalid store counts as the full Limit. The first read repairs lower stores once
 * per instance, and each recorded output writes the next value to every readable store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Calvedor.Licensing
{
    public sealed class TrialCounter
    {
        /// <summary>
        /// The hard upper bound: it sets the range of the payload's count byte, the value given to
        /// invalid stores, and the ceiling for maxOutputs.
        /// </summary>
        public const int Limit = 5;

        internal const string RegistryValuePrefix = "Workspace";
        internal const string StoreFilePrefix = "workspace";
        internal const string StoreFileExtension = ".dat";

        /// <summary>
        /// This is the total wait across both the instance monitor and the named mutex, not the
        /// wait for each.
        /// </summary>
        internal const int LockTimeoutMs = 2000;

        /// <summary>
        /// Unreadable means Read threw. Writes skip such stores, so a value that could not be seen
        /// is never overwritten.
        /// </summary>
        enum StoreState { Missing, Valid, Invalid, Unreadable }

        /// <summary>
        /// Max is the highest store or clamped legacy value before the session floor is applied. An
        /// Invalid store contributes Limit.
        /// </summary>
        sealed class Snapshot
        {
            public int Max;
            public readonly StoreState[] State;
            public readonly int[] Value;
            public readonly List<ILegacyTrialSource> LegacyWithValue = new List<ILegacyTrialSource>();

            public Snapshot(int count)
            {
                State = new StoreState[count];
                Value = new int[count];
            }
        }

        /// <summary>
        /// A buffer for one operation. Its log lines and purges run in Finish, after both locks are
        /// released.
        /// </summary>
        sealed class Call
        {
            public readonly List<string> Lines = new List<string>();
            public readonly List<ILegacyTrialSource> Purge = new List<ILegacyTrialSource>();

            public void Log(string line) => Lines.Add(line);
        }

        readonly string _product;
        readonly int _max;
        readonly List<ICounterStore> _stores;
        readonly string _fingerprint;
        readonly List<ILegacyTrialSource> _legacy;
        readonly Action<string> _log;
        readonly string _lockName;

        /// <summary>
        /// _gate serializes calls on one instance. _stateLock guards the once-per-instance state
        /// below, which is used even when _gate could not be taken.
        /// </summary>
        readonly object _gate = new object();

        readonly object _stateLock = new object();
        readonly HashSet<string> _loggedOnce = new HashSet<string>();
        /// <summary>
        /// Set once a heal has been attempted or an output recorded, so healing runs at most once
        /// per instance.
        /// </summary>
        bool _healed;

        /// <summary>
        /// The highest count recorded in this instance. It keeps Used from falling back when writes
        /// fail or stores are removed.
        /// </summary>
        int _sessionFloor;

        /// <summary>
        /// Uses the current LicenseContext product with the LocalApplicationData and
        /// CommonApplicationData folders as the file store roots.
        /// </summary>
        public TrialCounter(IEnumerable<ILegacyTrialSource> legacySources = null,
            Action<string> diagnostics = null)
            : this(LicenseContext.Product,
                   Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                   Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                   legacySources, diagnostics)
        {
        }

        internal TrialCounter(IProductIdentity product,
            string localRoot, string machineRoot,
            IEnumerable<ILegacyTrialSource> legacySources = null,
            Action<string> diagnostics = null)
            : this(product ?? throw new ArgumentNullException(nameof(product)),
                   MachineFingerprint.Get(), localRoot, machineRoot, legacySources, diagnostics)
        {
        }

        private TrialCounter(IProductIdentity product, string fingerprint,
            string localRoot, string machineRoot,
            IEnumerable<ILegacyTrialSource> legacySources,
            Action<string> diagnostics)
            : this(product.Name,
                   CreateStores(product.Name, fingerprint,
                                product.RegistryPath, product.DataFolderName, localRoot, machineRoot),
                   fingerprint, legacySources, diagnostics, LimitOf(product))
        {
        }

        /// <summary>
        /// Rejects maxOutputs outside 1..Limit, a blank name, an empty store list and a null
        /// fingerprint. The store list is copied, and null legacy entries are dropped.
        /// </summary>
        internal TrialCounter(string productName, IList<ICounterStore> stores,
            string fingerprint, IEnumerable<ILegacyTrialSource> legacySources = null,
            Action<string> diagnostics = null, int maxOutputs = Limit)
        {
            if (maxOutputs < 1 || maxOutputs > Limit)
                throw new ArgumentOutOfRangeException(nameof(maxOutputs), maxOutputs,
                    $"Deneme hakki 1..{Limit} olmali (ITrialPolicy.TrialOutputs, A13).");
            if (string.IsNullOrWhiteSpace(productName))
                throw new ArgumentException("Urun adi bos; imza hangi urune ait oldugunu bilmez.",
                    nameof(productName));
            if (stores == null || stores.Count == 0)
                throw new ArgumentException("En az bir depo gerekir.", nameof(stores));

            _product = productName;
            _max = maxOutputs;
            _stores = stores.ToList();
            _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
            _legacy = legacySources?.Where(x => x != null).ToList() ?? new List<ILegacyTrialSource>();
            _log = diagnostics;
            _lockName = LockNameFor(productName);
        }

        /// <summary>
        /// A product that also implements ITrialPolicy sets the limit, which the constructor then
        /// range-checks.
        /// </summary>
        internal static int LimitOf(IProductIdentity product)
            => product is ITrialPolicy policy ? policy.TrialOutputs : Limit;

        public int MaxOutputs => _max;

        internal string Fingerprint => _fingerprint;

        internal IReadOnlyList<ICounterStore> Stores => _stores;

        internal string LockName => _lockName;

        public int Used
        {
            get
            {
                return Run(call =>
                {
                    var snapshot = ReadAll(call);
                    HealIfNeeded(snapshot, call);
                    // Reading can write, because HealIfNeeded may repair stores on the first call.
                    // The result is capped at _max; if the stores hold 5 and _max is 3, Used is 3.
                    return Math.Min(_max, Effective(snapshot.Max));
                });
            }
        }

        /// <summary>
        /// Each of these calls Used, so each does a full locked read and may trigger a heal.
        /// </summary>
        public int Remaining => Math.Max(0, _max - Used);
        public bool IsExhausted => Used >= _max;

        public TrialRecordResult RecordSuccessfulOutput()
        {
            return Run(call =>
            {
                var snapshot = ReadAll(call);
                int current = Effective(snapshot.Max);
                // The count advances by one up to _max and never drops. With current 2 and _max 5,
                // next is 3. With current 5 from an invalid store and _max 3, next stays 5.
                int next = Math.Max(current, Math.Min(_max, current + 1));
                // The floor is raised before writing, so the output still counts in memory if
                // every write fails.
                RaiseSessionFloor(next);

                string payload = CounterPayload.Encode(_product, next, _fingerprint);
                int written = 0;
                for (int i = 0; i < _stores.Count; i++)
                {
                    if (snapshot.State[i] == StoreState.Unreadable) continue;
                    if (TryWrite(i, payload, call)) written++;
                }

                // With no store written, the result reports failure, although the session floor
                // already holds next.
                if (written == 0)
                {
                    call.Log("KRITIK: cikti sayaci HICBIR depoya yazilamadi; kalici sayac ILERLEMEDI " +
                             $"({snapshot.Max}/{_max}), cikti yalnizca bu oturumun belleginde sayildi " +
                             $"({next}/{_max}). {DescribeStores(snapshot)}");
                    return new TrialRecordResult(false, next, 0, _stores.Count, _max);
                }

                if (written == 1 && _stores.Count > 1)
                    call.Log("UYARI: cikti sayaci yalnizca 1 depoya yazilabildi. " + DescribeStores(snapshot));

                // A successful write counts as this instance's heal. Legacy sources are now
                // covered by the stores, so they are queued for purging.
                MarkHealed();
                call.Purge.AddRange(snapshot.LegacyWithValue);
                // The first argument is true only when the count actually advanced.
                return new TrialRecordResult(next > current, next, written, _stores.Count, _max);
            });
        }

        /// <summary>
        /// Never throws. Building the description also probes every store.
        /// </summary>
        public string Diagnose()
        {
            try
            {
                return Run(call => DescribeStores(ReadAll(call)));
            }
            catch (Exception ex)
            {
                return "tani basarisiz: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// The registry store always comes first, followed by the user file and then the optional
        /// machine file, and both files share one name. The fingerprint-based tag gives, for
        /// example, workspace-&lt;tag&gt;.dat and the registry value Workspace-&lt;tag&gt;. An
        /// empty root omits that file store.
        /// </summary>
        internal static IList<ICounterStore> CreateStores(string productName, string fingerprint,
            string registryPath, string dataFolderName, string localRoot, string machineRoot)
        {
            if (string.IsNullOrWhiteSpace(productName)) throw new ArgumentException("IProductIdentity.Name bos.", nameof(productName));
            if (string.IsNullOrWhiteSpace(registryPath)) throw new ArgumentException("IProductIdentity.RegistryPath bos.", nameof(registryPath));
            if (string.IsNullOrWhiteSpace(dataFolderName)) throw new ArgumentException("IProductIdentity.DataFolderName bos.", nameof(dataFolderName));

            string tag = CounterPayload.StoreTag(productName, fingerprint);

            string user = StoreFilePrefix + "-" + tag + StoreFileExtension;

            var stores = new List<ICounterStore>
            {
                new RegistryCounterStore("HKCU", registryPath, RegistryValuePrefix + "-" + tag),
            };

            if (!string.IsNullOrEmpty(localRoot))
            {
                stores.Add(new FileCounterStore("user", Path.Combine(localRoot, dataFolderName), user, false));
            }

            if (!string.IsNullOrEmpty(machineRoot))
            {
                stores.Add(new FileCounterStore("machine", Path.Combine(machineRoot, dataFolderName), user, true));
            }
            return stores;
        }

        /// <summary>
        /// The Local\ prefix scopes the mutex to the session. The first 8 hash bytes give 16 hex
        /// characters, so all instances for one product name share a single lock.
        /// </summary>
        internal static string LockNameFor(string productName)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(productName));
                var sb = new StringBuilder(@"Local\Calvedor.Ws.", 16 + 16);
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        Snapshot ReadAll(Call call)
        {
            var snapshot = new Snapshot(_stores.Count);

            for (int i = 0; i < _stores.Count; i++)
            {
                string raw;
                try
                {
                    raw = _stores[i].Read();
                }
                catch (Exception ex)
                {
                    snapshot.State[i] = StoreState.Unreadable;
                    // The key combines the store index and the exception type, so a repeating
                    // failure is logged once per instance.
                    LogOnce(call, "read:" + i + ":" + ex.GetType().Name,
                        "UYARI: '" + _stores[i].Label + "' deposu okunamadi: " + Reason(ex));
                    continue;
                }

                switch (CounterPayload.Decode(raw, _product, _fingerprint, out int used))
                {
                    case CounterPayload.Kind.Missing:
                        snapshot.State[i] = StoreState.Missing;
                        break;
                    case CounterPayload.Kind.Valid:
                        snapshot.State[i] = StoreState.Valid;
                        snapshot.Value[i] = used;
                        break;
                    default:
                        snapshot.State[i] = StoreState.Invalid;
                        // An invalid store counts as Limit, not _max, which exhausts the trial
                        // whatever the product's own limit is.
                        snapshot.Value[i] = Limit;
                        LogOnce(call, "invalid:" + i,
                            "UYARI: '" + _stores[i].Label + "' deposu gecersiz (kurcalanmis, bozuk ya da " +
                            "baska makine/urunden bu adla kopyalanmis); hak DOLMUS sayildi.");
                        break;
                }

                // Missing and Unreadable stores keep Value 0, so they never raise Max.
                snapshot.Max = Math.Max(snapshot.Max, snapshot.Value[i]);
            }

            for (int i = 0; i < _legacy.Count; i++)
            {
                var source = _legacy[i];
                int? legacy;
                try
                {
                    legacy = source.ReadUsed();
                }
                catch (Exception ex)
                {
                    LogOnce(call, "legacy:" + i + ":" + ex.GetType().Name,
                        "UYARI: eski sayac okunamadi (" + source.GetType().Name + "): " + Reason(ex));
                    continue;
                }

                // Null means the source holds nothing. Only sources with a value are queued for a
                // later purge.
                if (legacy == null) continue;

                snapshot.LegacyWithValue.Add(source);
                // Legacy values are clamped to 0..Limit; -3 gives 0 and 9 gives 5.
                snapshot.Max = Math.Max(snapshot.Max, Math.Max(0, Math.Min(Limit, legacy.Value)));
            }

            return snapshot;
        }

        void HealIfNeeded(Snapshot snapshot, Call call)
        {
            int max = Effective(snapshot.Max);
            if (max <= 0) return;
            // The claim is taken before writing, so a heal whose writes all fail is not retried by
            // this instance.
            if (!TryClaimHeal()) return;

            string payload = CounterPayload.Encode(_product, max, _fingerprint);

            bool puan = false;
            int written = 0;
            for (int i = 0; i < _stores.Count; i++)
            {
                // A valid store already at or above the target needs no write. puan becomes true
                // as soon as any store holds the target value.
                bool ok = snapshot.State[i] == StoreState.Valid && snapshot.Value[i] >= max;
                if (ok) { puan = true; continue; }

                if (snapshot.State[i] == StoreState.Unreadable) continue;

                if (TryWrite(i, payload, call)) { written++; puan = true; }
            }

            if (written > 0)
                call.Log($"bilgi: {written} depo {max} degeriyle onarildi.");

            // Legacy sources are purged only once some store holds the value, so their count is
            // not lost.
            if (puan)
                call.Purge.AddRange(snapshot.LegacyWithValue);
        }

        /// <summary>
        /// Write errors are absorbed and logged. The failure description is itself guarded, and
        /// optional stores are logged as info rather than warnings.
        /// </summary>
        bool TryWrite(int i, string payload, Call call)
        {
            var store = _stores[i];
            try
            {
                store.Write(payload);
                return true;
            }
            catch (Exception ex)
            {
                string cause = null;
                try { cause = store.DescribeWriteFailure(); } catch { }
                string reason = Reason(ex) + (string.IsNullOrEmpty(cause) ? "" : " [" + cause + "]");
                call.Log(store.Optional
                    ? "bilgi: '" + store.Label + "' deposu yazilamadi (secimli depo): " + reason
                    : "UYARI: '" + store.Label + "' deposu yazilamadi: " + reason);
                return false;
            }
        }

        /// <summary>
        /// Each store is probed live, which may create and remove scratch entries, and is shown
        /// with its snapshot state. The line ends with the counter, the session floor when it is
        /// higher, the legacy count and each probe failure reason.
        /// </summary>
        string DescribeStores(Snapshot snapshot)
        {
            var sb = new StringBuilder("depolar:");
            var issues = new List<string>();

            for (int i = 0; i < _stores.Count; i++)
            {
                var store = _stores[i];
                bool probeOk;
                string probeReason;
                try { probeOk = store.Probe(out probeReason); }
                catch (Exception ex) { probeOk = false; probeReason = Reason(ex); }

                sb.Append(' ').Append(store.Label).Append('=').Append(probeOk ? "OK" : "YOK").Append('(');
                switch (snapshot.State[i])
                {
                    case StoreState.Valid: sb.Append(snapshot.Value[i]); break;
                    case StoreState.Invalid: sb.Append("gecersiz"); break;
                    case StoreState.Unreadable: sb.Append("okunamadi"); break;
                    default: sb.Append("bos"); break;
                }
                sb.Append(')');

                if (!probeOk && !string.IsNullOrEmpty(probeReason))
                    issues.Add(store.Label + ": " + probeReason);
            }

            sb.Append(" | sayac=").Append(snapshot.Max).Append('/').Append(_max);

            int floor = SessionFloor();
            if (floor > snapshot.Max) sb.Append(" | bu oturumda bellekte=").Append(floor);
            if (snapshot.LegacyWithValue.Count > 0) sb.Append(" | eski kaynak=").Append(snapshot.LegacyWithValue.Count);
            foreach (var issue in issues) sb.Append(" | ").Append(issue);
            return sb.ToString();
        }

        T Run<T>(Func<Call, T> body)
        {
            var call = new Call();
            try
            {
                var sure = Stopwatch.StartNew();

                bool instanceLock = false;
                try
                {
                    // If the monitor times out, the call proceeds concurrently with the earlier
                    // call and only logs a warning.
                    Monitor.TryEnter(_gate, LockTimeoutMs, ref instanceLock);
                    if (!instanceLock)
                        call.Log($"UYARI: ayni ornekteki onceki cagri {LockTimeoutMs} ms icinde bitmedi; kilitsiz devam.");

                    // The mutex gets whatever budget is left; if the monitor took 1500 ms, the
                    // mutex waits up to 500 ms.
                    int remainingMs = (int)Math.Max(0, LockTimeoutMs - sure.ElapsedMilliseconds);
                    return UnderNamedLock(call, remainingMs, body);
                }
                finally
                {
                    if (instanceLock) Monitor.Exit(_gate);
                }
            }
            finally
            {
                // Finish runs even when the body throws, so queued purges and log lines are not
                // lost.
                Finish(call);
            }
        }

        T UnderNamedLock<T>(Call call, int waitMs, Func<Call, T> body)
        {
            Mutex mutex = null;
            bool owned = false;
            try
            {
                try
                {
                    mutex = new Mutex(false, _lockName);
                    // An abandoned mutex is still acquired by this wait, so it counts as owned.
                    try { owned = mutex.WaitOne(waitMs); }
                    catch (AbandonedMutexException) { owned = true; call.Log("bilgi: onceki surec sayac kilidini birakmadan kapanmis; devam."); }

                    // Even without the mutex, or if it cannot be created, the body still runs, and
                    // the warning is logged.
                    if (!owned)
                        call.Log($"UYARI: sayac kilidi {waitMs} ms icinde alinamadi; kilitsiz devam.");
                }
                catch (Exception ex)
                {
                    call.Log("UYARI: sayac kilidi kurulamadi (" + Reason(ex) + "); kilitsiz devam.");
                }

                return body(call);
            }
            finally
            {
                // The mutex is released only when this thread owns it, and errors on release are
                // swallowed.
                if (owned) { try { mutex.ReleaseMutex(); } catch { } }
                mutex?.Dispose();
            }
        }

        void Finish(Call call)
        {
            // Each distinct source is purged once. Purge failures are logged before the lines are
            // flushed, so they appear in the same output.
            var purged = new HashSet<ILegacyTrialSource>();
            foreach (var source in call.Purge)
            {
                if (!purged.Add(source)) continue;
                try { source.Purge(); }
                catch (Exception ex) { call.Log("UYARI: eski sayac silinemedi (" + source.GetType().Name + "): " + Reason(ex)); }
            }

            var log = _log;
            if (log == null) return;
            foreach (var line in call.Lines)
            {
                // A throwing diagnostics callback cannot break the operation or stop the remaining
                // lines.
                try { log("sayac: " + line); }
                catch { }
            }
        }

        /// <summary>
        /// The session floor keeps the count from dropping below what this instance has already
        /// recorded.
        /// </summary>
        int Effective(int persistedMax) => Math.Max(persistedMax, SessionFloor());

        int SessionFloor()
        {
            lock (_stateLock)
            {
                return _sessionFloor;
            }
        }

        void RaiseSessionFloor(int value)
        {
            lock (_stateLock)
            {
                if (value > _sessionFloor) _sessionFloor = value;
            }
        }

        bool TryClaimHeal()
        {
            lock (_stateLock)
            {
                if (_healed) return false;
                _healed = true;
                return true;
            }
        }

        void MarkHealed()
        {
            lock (_stateLock)
            {
                _healed = true;
            }
        }

        /// <summary>
        /// Keys persist for the instance's lifetime, so a message appears once even across many
        /// calls.
        /// </summary>
        void LogOnce(Call call, string key, string line)
        {
            bool first;
            lock (_stateLock)
            {
                first = _loggedOnce.Add(key);
            }
            if (first) call.Log(line);
        }

        static string Reason(Exception ex) => ex.GetType().Name + ": " + ex.Message;
    }
}
