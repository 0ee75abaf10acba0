using System;
using System.Drawing;
using System.IO;
using WinForms = System.Windows.Forms;

namespace MechanismExpert.AddIn.UI
{
    /// <summary>
    /// Eklenti formlarına ürün simgesini uygular. Simge bir kez yüklenmeye çalışılır;
    /// bulunamazsa form olduğu gibi kalır.
    /// </summary>
    internal static class ProductIcon
    {
        /// <summary>
        /// Assembly'nin klasöründeki Resources altında simge dosyasının yolu.
        /// </summary>
        internal static string Yol
        {
            get
            {
                // Location can be empty for assemblies loaded from bytes. In that case the path
                // becomes relative to the current directory.
                var dizin = Path.GetDirectoryName(typeof(ProductIcon).Assembly.Location) ?? "";
                return Path.Combine(dizin, "Resources", "mechanismexpert.ico");
            }
        }

        static Icon? _ikon;
        static bool _denendi;

        internal static Icon? Ikon
        {
            get
            {
                // _denendi is set before loading, so a missing or unreadable icon is never
                // retried. Both outcomes, including null, are cached for the process lifetime.
                if (_denendi) return _ikon;
                _denendi = true;
                try { if (File.Exists(Yol)) _ikon = new Icon(Yol); } catch (Exception) { _ikon = null; }
                return _ikon;
            }
        }

        /// <summary>
        /// Null forms and a missing icon are both ignored, so callers need no checks.
        /// </summary>
        public static void Apply(WinForms.Form? f)
        {
            var ikon = Ikon;
            if (f is null || ikon is null) return;
            f.Icon = ikon;
            f.ShowIcon = true;
        }
    }
}
