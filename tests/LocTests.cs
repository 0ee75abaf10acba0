/*
 * Checks the localization layer against the code that uses it. The first test finds every key
 * passed as a literal to Loc.T or Loc.F in the solution's sources and asserts that each language
 * table holds it. The other tests check that choosing a language gives its text with placeholders
 * filled, that an unknown key comes back marked, and that language names map to codes. Loc.Set
 * changes shared state, so these tests rely on the assembly-wide setting in TestSupport that turns
 * off parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Calvedor.Loc;
using MechanismExpert.Core.Localization;
using Xunit;

namespace MechanismExpert.Tests
{
    public class LocTests
    {
        [Fact]
        public void EveryKeyTheCodeUsesIsInEachTable()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "MechanismExpert.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            var used = Directory.GetFiles(root, "*.cs", SearchOption.AllDirectories)
                .Where(p => !p.Contains("/tests/") && !p.Contains("/obj/"))
                .SelectMany(p => Regex.Matches(File.ReadAllText(p), "Loc\\.[TF]\\(\"(\\w+)\"").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            // Guards the scan itself: if it found nothing, used would be empty and the checks
            // below would pass without testing anything.
            Assert.Contains("Cmd_Settings", used);
            Assert.Empty(used.Except(Loc.Keys));
            // Every family language but the first is checked against its own table.
            foreach (string code in LocCore.FamilyLanguages.Skip(1))
                Assert.Equal(code + ":", code + ":" + string.Join(",", used.Except(Loc.KeysOf(code))));
        }

        [Fact]
        public void ChosenLanguageGivesItsOwnTextAndFillsPlaceholders()
        {
            Loc.Set(Loc.Lang.German);
            Assert.Equal(("de", "Einstellungen"), (Loc.Code, Loc.T("Cmd_Settings")));
            Loc.Set(Loc.Lang.Turkish);
            Assert.Equal("Deneme: 2 çıktıdan 1 kaldı.", Loc.F("Gate_TrialLeft", 1, 2));
            // With Auto, the passed name picks the language, so "Spanish" must yield Spanish text.
            Loc.Set(Loc.Lang.Auto, "Spanish");
            Assert.Equal("No se pudo abrir a: b", Loc.F("Msg_LinkFailed", "a", "b"));
            Loc.Set(Loc.Lang.English);
            Assert.Equal("Version 1.2", Loc.F("Abt_Version", "1.2"));
        }

        [Fact]
        public void MissingKeyIsMarked()
        {
            Assert.Equal("!!No_Such_Key!!", Loc.T("No_Such_Key"));
            Assert.Equal("!!No_Such_Key!!", Loc.F("No_Such_Key", 1));
        }

        [Fact]
        public void LanguageNamesMapToCodes()
        {
            var names = new[] { "English-USA", "Türkçe", "de-DE", "pt_BR", "Deutsch", "polski", "Français", "zh-CN", "xx", "Chinese", " " };
            // MapName gives null for anything it does not know, including Chinese forms and a
            // blank.
            Assert.Equal(new[] { "en", "tr", "de", "pt", "de", "pl", "fr", null, null, null, null }, names.Select(Loc.MapName));
            var host = new[] { "turkish", " Portuguese-Brazilian ", "POLISH", "chinese", null };
            // MapSwLanguage trims and ignores case, and falls back to "en" for unknown or null
            // names instead of null.
            Assert.Equal(new[] { "tr", "pt", "pl", "en", "en" }, host.Select(LocCore.MapSwLanguage));
        }
    }
}
