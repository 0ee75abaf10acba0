/*
 * Counts the trial by completed outputs and decides whether an output may be produced. Trial
 * lazily keeps one shared TrialCounter behind a lock and turns its MaxOutputs and Used into a
 * TrialState snapshot. Gate lets a licensed user through at once; otherwise it allows output while
 * that snapshot is not expired. It records a finished output against the trial only when there is
 * no license, so callers check CiktiAlabilir before producing and call CiktiYazildi after success.
 */
using System;
using System.Diagnostics;

using System.Linq;
using Calvedor.Licensing;

namespace MechanismExpert.AddIn.Licensing
{
    /// <summary>
    /// Deneme durumu — Calvedor.Licensing.TrialCounter üzerinden;
    /// deneme, tamamlanan çıktı başına sayılır.
    /// </summary>
    public sealed class TrialState
    {
        public int    OutputsUsed;
        public int    OutputsLeft;
        public bool   Expired;
        /// <summary>
        /// Stays empty while the trial is running. Durum sets it to "count" once the used total
        /// reaches the maximum.
        /// </summary>
        public string Reason = "";   // "count"
    }

    public static class Trial
    {
        private static readonly object Kilit = new object();
        /// <summary>
        /// Created on first use by Baslat or the Sayac getter. TestSayaci can swap it, and every
        /// access goes through Kilit.
        /// </summary>
        private static TrialCounter _sayac;

        public static int MaxOutputs { get { return Sayac.MaxOutputs; } }

        /// <summary>
        /// Calling this again does nothing, and it is optional, because the Sayac getter creates
        /// the same counter on demand.
        /// </summary>
        public static void Baslat()
        {
            lock (Kilit)
            {
                if (_sayac != null) return;
                _sayac = new TrialCounter(null, Tani);
            }
        }

        private static TrialCounter Sayac
        {
            get
            {
                lock (Kilit)
                {
                    // Creation happens inside the lock, so concurrent first callers share one
                    // counter instead of each building their own.
                    if (_sayac == null) _sayac = new TrialCounter(null, Tani);
                    return _sayac;
                }
            }
        }

        /// <summary>Yalnız test: kullanılacak sayacı değiştirir.</summary>
        internal static void TestSayaci(TrialCounter sayac)
        {
            lock (Kilit) { _sayac = sayac; }
        }

        /// <summary>Sayacın tanı satırlarını izleme çıktısına yazar.</summary>
        private static void Tani(string satir)
        {
            Trace.WriteLine("[MechanismExpert deneme] " + satir);
        }

        /// <summary>
        /// With a maximum of 2 and 1 used, OutputsLeft is 1 and Expired is false. With 3 used,
        /// Math.Max clamps OutputsLeft to 0 and Expired is true.
        /// </summary>
        public static TrialState Durum()
        {
            var s = Sayac;
            int max  = s.MaxOutputs;
            int used = s.Used;
            var st = new TrialState {
                OutputsUsed = used,
                OutputsLeft = Math.Max(0, max - used),
            };
            if (used >= max) { st.Expired = true; st.Reason = "count"; }
            return st;
        }

        /// <summary>Başarıyla tamamlanan bir çıktıyı sayar.</summary>
        public static void CiktiSayildi()
        {
            Sayac.RecordSuccessfulOutput();
        }

        /// <summary>Yazma/okuma tanılaması (Diagnose).</summary>
        public static string Tanila()
        {
            return Sayac.Diagnose();
        }
    }

    /// <summary>
    /// Çıktı izni: geçerli lisans ya da kalan deneme — <see cref="LicenseStore.Current"/> tek kapı.
    /// </summary>
    public static class Gate
    {
        public static bool CiktiAlabilir(out string neden)
        {
            // neden is null whenever output is allowed, and carries the TrialState reason only on
            // refusal.
            neden = null;
            if (LicenseStore.Current().Licensed) return true;
            var t = Trial.Durum();
            if (!t.Expired) return true;
            neden = t.Reason;
            return false;
        }

        public static void CiktiYazildi()
        {
            // Licensed users never consume trial outputs, so the counter advances only for
            // unlicensed runs.
            if (LicenseStore.Current().Licensed) return;
            Trial.CiktiSayildi();
        }
    }
}
