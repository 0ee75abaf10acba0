using System;

namespace MechanismExpert.AddIn
{
    /// <summary>
    /// Product identity shown in the UI (window/dialog titles) and the registry
    /// path. Kept free of any UI framework so the non-UI add-in code (SwAddin)
    /// can use it too.
    /// </summary>
    public static class Product
    {
        /// <summary>Display name only.</summary>
        public const string Name = "Mechanism Expert";
        /// <summary>Tagline shown in the UI.</summary>
        public const string Tagline = "Parametric mechanisms for SOLIDWORKS(R)";
        /// <summary>Public site.</summary>
        public const string WebsiteUrl = "https://product.example";
        /// <summary>Support contact.</summary>
        public const string SupportEmail = "support@product.example";
        /// <summary>The version feed polled by VersionChecker.</summary>
        public const string VersionCheckUrl = "https://product.example/version.json";
        /// <summary>Per-user registry key the add-in persists settings under.</summary>
        public const string RegistryPath = @"Software\MechanismExpert";

        /// <summary>
        /// The default license-server endpoint, used when no per-user override is set.
        /// </summary>
        public const string DefaultApiBaseUrl = "https://license.example/api/v1";

        /// <summary>
        /// Test seam: when set, <see cref="ApiBaseUrl"/> returns this
        /// value instead of <see cref="DefaultApiBaseUrl"/>.
        /// </summary>
        internal static string TestApiBaseUrl;

        /// <summary>
        /// Active license-server base URL: the test seam if set, otherwise the per-user
        /// registry override, otherwise <see cref="DefaultApiBaseUrl"/>.
        /// </summary>
        public static string ApiBaseUrl
        {
            get
            {
                // A non-empty test seam wins outright, so the registry and the default are never
                // read while it is set.
                if (!string.IsNullOrEmpty(TestApiBaseUrl)) return TestApiBaseUrl;
                // Per-user override under the add-in's registry key.
                try
                {
                    // OpenSubKey returns null when the key is absent, so key?. covers a fresh
                    // install without throwing.
                    using (var key = Microsoft.Win32.Registry.CurrentUser
                        .OpenSubKey(RegistryPath))
                    {
                        var o = key?.GetValue("ApiBaseUrl") as string;
                        // A value of only whitespace counts as unset and falls through to the
                        // default; otherwise surrounding spaces are trimmed off.
                        if (o != null && !string.IsNullOrWhiteSpace(o)) return o.Trim();
                    }
                }
                catch { /* unreadable → fixed default */ }
                // Registry access errors land here too, so the getter never throws.
                return DefaultApiBaseUrl;
            }
        }

        /// <summary>The pinned server public key (hex).</summary>
        public const string ServerPublicKeyHex =
            "4c813f3967b0cd8625d33f529f4932efe27e5024a6aeb16e2c3cb7a54972e0f5";

        /// <summary>Second pinned server public key (hex).</summary>
        public const string ServerPublicKeyHexNext =
            "e62b59caba222a30ae26f04d2dd825e72e4b8e81ba77170d088b7e3e1f536432";

        /// <summary>
        /// Runtime version: the file version of this assembly. Falls back to the
        /// assembly version for assemblies without one.
        /// </summary>
        public static string Version
        {
            get
            {
                try
                {
                    // Location can be empty for an assembly loaded from bytes; any failure here
                    // drops to the assembly version below.
                    var fv = System.Diagnostics.FileVersionInfo
                        .GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location)
                        .FileVersion;
                    if (!string.IsNullOrEmpty(fv)) return fv;
                }
                catch { }
                var av = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return av != null ? string.Format("{0}.{1}.{2}", av.Major, av.Minor, av.Build) : "0.0.0";
            }
        }

        /// <summary>
        /// Display title shared by every add-in window, with an optional section suffix.
        /// </summary>
        public static string WindowTitle(string section) =>
            Calvedor.Sw.Ui.UiText.WindowTitle(Name, Version, section);

        /// <summary>Title used by every dialog.</summary>
        public static string Caption => WindowTitle(null);

        /// <summary>
        /// Exact build identifier from the informational version attribute
        /// (e.g. "0.3.0-alpha.12"); falls back to <see cref="Version"/>.
        /// </summary>
        public static string BuildId
        {
            get
            {
                try
                {
                    var attr = System.Reflection.CustomAttributeExtensions
                        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(
                            System.Reflection.Assembly.GetExecutingAssembly());
                    // An attribute that is present but empty is treated like a missing one.
                    if (attr != null && !string.IsNullOrEmpty(attr.InformationalVersion))
                        return attr.InformationalVersion;
                }
                catch { }
                return Version;
            }
        }
    }
}
