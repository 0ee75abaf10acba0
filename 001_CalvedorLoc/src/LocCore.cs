/*
 * Looks up localized strings in an assembly's embedded resources for one current culture, and
 * returns the key itself when a lookup fails. The caller builds it with a resource base name and
 * the owning assembly. The caller then sets the culture, either directly or through Resolve, which
 * maps a host language name when the setting is empty or "auto". T and F then read the shared
 * Culture property. Unknown or invalid culture codes fall back to English. AvailableCultures scans
 * satellite folders next to the assembly, and NativeNameOf builds display labels from culture
 * codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;

namespace Calvedor.Loc
{
    public sealed class LocCore
    {
        private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");

        /// <summary>
        /// Built once, on first use. If enumeration throws, the set stays empty and ParseOrEnglish
        /// skips the membership check, relying on GetCultureInfo alone.
        /// </summary>
        private static readonly Lazy<HashSet<string>> KnownCultureNames = new Lazy<HashSet<string>>(() =>
        {
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (CultureInfo c in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    if (!string.IsNullOrEmpty(c.Name)) known.Add(c.Name);
                }
            }
            catch { }
            return known;
        });

        private readonly ResourceManager _rm;
        private readonly Assembly _owner;

        public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en");

        public static readonly string[] FamilyLanguages = new[] { "en", "tr", "de", "fr", "it", "es", "pt", "pl" };

        public LocCore(string resourceBaseName, Assembly owner)
        {
            if (string.IsNullOrEmpty(resourceBaseName))
                throw new ArgumentException("resx temel adi bos olamaz.", nameof(resourceBaseName));
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _rm = new ResourceManager(resourceBaseName, _owner);
        }

        public void UseCulture(string code) { Culture = ParseOrEnglish(code); }

        private static CultureInfo ParseOrEnglish(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return English;
            HashSet<string> known = KnownCultureNames.Value;
            // Matching is case-insensitive. For example, "xx" missing from a non-empty set yields
            // English without ever calling GetCultureInfo.
            if (known.Count > 0 && !known.Contains(code)) return English;
            try { return CultureInfo.GetCultureInfo(code); }
            catch (CultureNotFoundException) { return English; }
        }

        public void Resolve(string setting, string swLanguage)
        {
            // For example, setting "auto" with swLanguage "German" goes through MapSwLanguage to
            // "de", and Culture becomes de.
            if (string.IsNullOrEmpty(setting) || string.Equals(setting, "auto", StringComparison.OrdinalIgnoreCase))
                UseCulture(MapSwLanguage(swLanguage));
            else
                UseCulture(setting);
        }

        public string T(string key)
        {
            // A missing resource, or any exception, yields the key itself, so callers get text
            // back rather than an error.
            try { return _rm.GetString(key, Culture) ?? key; }
            catch { return key; }
        }

        public string F(string key, params object[] args)
        {
            // If the translated pattern references more placeholders than args supplies, the
            // FormatException is caught and the unformatted text is returned. For example, "{0} of
            // {1}" with one argument comes back as the raw pattern.
            try { return string.Format(Culture, T(key), args); }
            catch (FormatException) { return T(key); }
        }

        public List<string> AvailableCultures()
        {
            // "en" is listed even without a satellite folder, so a failed scan still returns at
            // least this entry.
            var list = new List<string> { "en" };
            try
            {
                string folder = AssemblyFolder(_owner);
                if (folder == null) return list;
                string sat = _owner.GetName().Name + ".resources.dll";
                foreach (string dir in Directory.GetDirectories(folder))
                {
                    // A subfolder counts only if it holds "<assembly name>.resources.dll" and its
                    // name parses as a culture. Duplicates are skipped.
                    if (File.Exists(Path.Combine(dir, sat)))
                    {
                        string code = Path.GetFileName(dir);
                        try { CultureInfo.GetCultureInfo(code); }
                        catch (CultureNotFoundException) { continue; }
                        if (!list.Contains(code)) list.Add(code);
                    }
                }
            }
            catch { }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        private static string AssemblyFolder(Assembly asm)
        {
            try
            {
                // CodeBase is used only when it is a file URI. Otherwise, or on any error,
                // Location is tried, and null is returned if that also fails.
                string codeBase = asm.CodeBase;
                if (!string.IsNullOrEmpty(codeBase))
                {
                    var uri = new Uri(codeBase);
                    if (uri.IsFile) return Path.GetDirectoryName(uri.LocalPath);
                }
            }
            catch { }
            try { return Path.GetDirectoryName(asm.Location); }
            catch { return null; }
        }

        public static string NativeNameOf(string code)
        {
            try
            {
                string native = CultureInfo.GetCultureInfo(code).NativeName;
                if (string.IsNullOrEmpty(native)) return code;
                // Only the first character is uppercased, using invariant rules. For example,
                // "français" becomes "Français".
                return char.ToUpper(native[0], CultureInfo.InvariantCulture) + native.Substring(1);
            }
            catch { return code; }
        }

        public static string MapSwLanguage(string swLanguage)
        {
            // Null becomes empty, and the input is trimmed and lowercased, so " Turkish " maps to
            // "tr". Any unlisted value, including empty, maps to "en".
            switch ((swLanguage ?? "").Trim().ToLowerInvariant())
            {
                case "turkish": return "tr";
                case "german": return "de";
                case "french": return "fr";
                case "spanish": return "es";
                case "italian": return "it";
                case "polish": return "pl";
                case "portuguese-brazilian": case "portuguese": return "pt";
                default: return "en";
            }
        }
    }
}
