using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources; // ResourceManager (GetResourceSet)
using Calvedor.Loc; // ailenin ortak çekirdeği (Core/T/F/Use/Culture)

namespace MechanismExpert.Core.Localization
{
    /// <summary>Mekanizma Uzmanı'nın çok dilli metin tablosu.
    /// Ortak gövde Calvedor.Loc.LocCore'da; burada Mekanizma'nın kimliği
    /// (anahtar, diller, SW-dil haritası) ve ince sarma yüzü var.</summary>
    public static class Loc
    {
        public enum Lang
        {
            Auto = 0,
            English,
            Turkish,
            German,
            French,
            Italian,
            Spanish,
            Portuguese,
            Polish,
        }

        static readonly Dictionary<Lang, string> Kodlar = new Dictionary<Lang, string>
        {
            { Lang.English, "en" },
            { Lang.Turkish, "tr" },
            { Lang.German, "de" },
            { Lang.French, "fr" },
            { Lang.Italian, "it" },
            { Lang.Spanish, "es" },
            { Lang.Portuguese, "pt" },
            { Lang.Polish, "pl" },
        };

        const string ResourceBaseName =
            "MechanismExpert.Core.Localization.Strings";

        static readonly LocCore Core =
            new LocCore(ResourceBaseName, typeof(Loc).Assembly);

        static readonly ResourceManager Rm =
            new ResourceManager(ResourceBaseName, typeof(Loc).Assembly);

        /// <summary>Ailenin ortak dil listesi.</summary>
        public static IReadOnlyList<string> Languages => LocCore.FamilyLanguages;

        /// <summary>Seçili Loc.Lang, başka hiçbir dile bakılmadan.</summary>
        public static Lang Selection => _selection;

        /// <summary>Aktif kültürün iki-harfli kodu: SW dilinden, ayardan, elle
        /// atamadan — neyle atandıysa.</summary>
        public static string Code => Core.Culture.TwoLetterISOLanguageName;

        static Lang _selection = Lang.Auto;

        /// <summary>Belirli bir dil seçiliyse o dilin kültürü kurulur.
        /// Auto: önce verilen SW dili, sonra sistemin arayüz kültürü,
        /// hiçbiri tanınmazsa İngilizce.</summary>
        public static void Set(Lang selection, string swLanguage = null)
        {
            _selection = selection;
            string secim;
            // Any explicit language maps to its code; only Auto is missing from Kodlar and falls
            // through to detection.
            if (Kodlar.TryGetValue(selection, out secim))
            {
                Core.UseCulture(secim);
                return;
            }
            // Auto order: host language, then the system UI culture, then "en" when neither is
            // recognized.
            Core.UseCulture(MapName(swLanguage)
                            ?? MapName(CultureInfo.CurrentUICulture.Name)
                            ?? "en");
        }

        /// <summary>Serbest metin dil adını iki-harfli koda çevirir:
        /// "English"/"English-USA" → "en", "Türkçe" → "tr", "de-DE" → "de".
        /// Tanınmıyorsa null — çağıran varsayılan kararını verir.</summary>
        public static string MapName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            name = name.Trim().ToLowerInvariant();
            // Two-letter input or a culture-style name like "de-DE" or "pt_BR" is matched by its
            // first two letters only, and only against the family language list; an unlisted code
            // returns null without trying the word prefixes below.
            if (name.Length == 2 ||
                (name.Length > 2 && (name[2] == '-' || name[2] == '_')))
            {
                var iki = name.Substring(0, 2);
                foreach (var code in Languages)
                {
                    if (code == iki)
                    {
                        return iki;
                    }
                }
                return null;
            }
            // Prefix matches on the lowercased name, so "English-USA" gives "en"; Turkish is
            // checked first and also accepts "türk" and "turk".
            if (Bas(name, "turkish", "türk", "turk")) return "tr";
            if (Bas(name, "english")) return "en";
            if (Bas(name, "german", "deutsch")) return "de";
            if (Bas(name, "french", "français", "francais")) return "fr";
            if (Bas(name, "italian")) return "it";
            if (Bas(name, "spanish", "español", "espanol")) return "es";
            if (Bas(name, "portuguese", "português", "portugues")) return "pt";
            if (Bas(name, "polish", "polski")) return "pl";
            return null;
        }

        /// <summary>
        /// True when the name starts with any of the given prefixes, compared ordinally on the
        /// already lowercased text.
        /// </summary>
        static bool Bas(string name, params string[] onekler)
        {
            foreach (var onek in onekler)
            {
                if (name.StartsWith(onek, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Aktif dilde metin. Eksik anahtar "!!ANAHTAR!!" — çeviri
        /// tutmayan bir tuş sessizce anahtar adında kalmaz, görünür biçimde
        /// işaretlenir.</summary>
        public static string T(string key)
        {
            var text = Core.T(key);
            // Core.T returning the key itself is taken as missing, but a resource whose text
            // equals its key is still real, so the resource manager is checked before marking it.
            if (text == key && !Exists(key))
            {
                return "!!" + key + "!!";
            }
            return text;
        }

        /// <summary>Biçimli çeviri: T(key) taşıdığı {0},{1} yer tutucularına
        /// aktif kültürle doldurulur. Bozuk/eksik biçim T'ye düşer.</summary>
        public static string F(string key, params object[] args)
        {
            try
            {
                // If the translation has placeholders the arguments do not satisfy, the
                // unformatted text is returned instead of throwing.
                return string.Format(Core.Culture, T(key), args);
            }
            catch (FormatException)
            {
                return T(key);
            }
        }

        static bool Exists(string key)
        {
            try
            {
                // Lookup uses the active culture with the resource manager's normal parent
                // fallback; any failure counts as missing.
                return Rm.GetString(key, Core.Culture) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Değişmez (nötr) kültürün tablosundaki anahtarlar.</summary>
        public static IEnumerable<string> Keys => KeysFor(CultureInfo.InvariantCulture);

        /// <summary>Belirli bir kültürün kendi (satellite) ResourceSet'indeki
        /// anahtarlar — fallback BİLEREK kapalı.</summary>
        public static IEnumerable<string> KeysOf(string code)
        {
            return KeysFor(CultureInfo.GetCultureInfo(code));
        }

        public static IEnumerable<string> TurkishKeys => KeysOf("tr");

        /// <summary>ResourceManager.GetResourceSet(..., createIfNotExists:
        /// true, tryParents: false).</summary>
        static IEnumerable<string> KeysFor(CultureInfo culture)
        {
            ResourceSet rs;
            try
            {
                // tryParents is false so only keys present in that culture's own set are listed,
                // making untranslated keys visible per language.
                rs = Rm.GetResourceSet(culture, createIfNotExists: true,
                    tryParents: false);
            }
            catch
            {
                // A culture with no loadable resources yields an empty sequence instead of
                // throwing.
                yield break;
            }
            if (rs == null)
            {
                yield break;
            }
            foreach (System.Collections.DictionaryEntry entry in rs)
            {
                var key = entry.Key as string;
                if (key != null)
                {
                    yield return key;
                }
            }
        }
    }
}
