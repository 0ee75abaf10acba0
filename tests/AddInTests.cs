using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HostStandIn;
using MechanismExpert.AddIn;
using MechanismExpert.AddIn.Update;
using MechanismExpert.Core.Localization;
using MechanismExpert.Core.Settings;
using Microsoft.Win32;
using Xunit;

namespace MechanismExpert.Tests
{
    public class HostTests
    {
        /// <summary>
        /// The registry keys use the GUID in braces.
        /// </summary>
        static readonly string Guid = "{" + SwAddin.AddinGuid + "}";

        [Fact]
        public void RegistrationIsWhatTheHostLoadsFrom()
        {
            var asm = typeof(SwAddin).Assembly;
            // This writes under HKEY_LOCAL_MACHINE, so the test needs write access there.
            Program.CallRegistration(asm, typeof(ComRegisterFunctionAttribute));
            using (var key = Registry.LocalMachine.OpenSubKey(Program.AddinsKey + "\\" + Guid))
                Assert.Equal((0, SwAddin.AddinTitle), ((int)key.GetValue(null), key.GetValue("Title")));
            using (var key = Registry.CurrentUser.OpenSubKey(Program.StartupKey + "\\" + Guid))
                Assert.Equal(1, key.GetValue(null));
            var loaded = Program.Load(asm, new HostApp("english"));
            Assert.IsType<SwAddin>(Assert.Single(loaded));
            loaded[0].DisconnectFromSW();

            Program.CallRegistration(asm, typeof(ComUnregisterFunctionAttribute));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Program.AddinsKey + "\\" + Guid));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Program.StartupKey + "\\" + Guid));
            // Once unregistered, Load finds no add-in: loading depends on the registry entries,
            // not only on the assembly.
            Assert.Empty(Program.Load(asm, new HostApp("english")));
        }

        [Fact]
        public void LoadBuildsCommandsAndTabsAndUnloadRemovesThem()
        {
            // Clears stored item ids so this load starts with no stored layout. The false argument
            // means no throw when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(CommandManagerStandIn.GroupKey, false);
            var app = new HostApp("german");
            Assert.True(new SwAddin().ConnectToSW(app, 1));
            CommandManagerStandIn m = app.Managers[1];
            CommandGroupStandIn group = Assert.Single(m.Groups.Values);
            Assert.Equal(new[] { Loc.T("Cmd_Settings"), Loc.T("Cmd_License"), Loc.T("Cmd_About") }, group.InOrder.Select(i => i.Name));
            Assert.Equal(new[] { 1, 2 }, m.Tabs.Select(t => t.DocType));
            Assert.All(m.Tabs, t => Assert.Equal(group.Items.Select(i => i.CommandId), Assert.Single(t.Boxes).CommandIds));
            Assert.All(group.Items, i => Assert.True(m.IsEnabled(i)));

            // A second connect on the same cookie must reuse the existing tabs instead of adding
            // duplicates.
            var tabs = m.Tabs.ToList();
            var again = new SwAddin();
            Assert.True(again.ConnectToSW(app, 1));
            Assert.Equal(tabs, m.Tabs);

            // Both loads share one command manager, so disconnecting the second removes everything
            // the first built.
            Assert.True(again.DisconnectFromSW());
            Assert.Empty(m.Tabs);
            Assert.Empty(m.Groups);
            // The stored group survives a normal unload, so the next load keeps the user's layout.
            Assert.True(m.GetGroupDataFromRegistry(group.UserId, out _));
        }
    }

    public class UpdateCheckTests
    {
        [Fact]
        public void FeedIsComparedWithThisVersion()
        {
            var server = new FakeServer();
            VersionChecker.TestUrl = server.Url + "version.json";
            // TestUrl is static, so the finally block restores it for other tests.
            try
            {
                server.Answer = _ => (200, "{\"latest\":\"99.0.0\",\"downloadUrl\":\"https://dl.invalid/x\"}");
                UpdateInfo info = VersionChecker.CheckAsync().Result;
                Assert.Equal(("99.0.0", "https://dl.invalid/x", true), (info.Latest, info.DownloadUrl, info.IsNewerThanCurrent));
                // The current version and a lower prerelease must both count as not newer.
                foreach (string same in new[] { Product.Version, "0.0.1-beta.2" })
                {
                    server.Answer = _ => (200, "{\"latest\":\"" + same + "\"}");
                    Assert.False(VersionChecker.CheckAsync().Result.IsNewerThanCurrent);
                }
                // A feed without "latest" gives null. After Dispose the unreachable server also
                // gives null rather than throwing.
                server.Answer = _ => (200, "{\"notes\":\"no version\"}");
                Assert.Null(VersionChecker.CheckAsync().Result);
                server.Dispose();
                Assert.Null(VersionChecker.CheckAsync().Result);
            }
            finally { VersionChecker.TestUrl = null; }
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// A fresh temp folder per test instance, so runs never share a settings file.
        /// </summary>
        readonly string _path = Path.Combine(Path.GetTempPath(), "me-settings-" + Guid.NewGuid().ToString("N"), "settings.json");

        [Fact]
        public void SettingsFileRules()
        {
            new MechanismSettings { Language = Loc.Lang.Polish, CheckUpdates = false }.Save(_path);
            MechanismSettings back = MechanismSettings.Load(_path);
            Assert.Equal((Loc.Lang.Polish, false, null), (back.Language, back.CheckUpdates, back.LoadNote));
            // Loading also applies the stored language to Loc.
            Assert.Equal("pl", Loc.Code);

            File.WriteAllText(_path, "{ not json");
            // The second argument is the host language, used when the setting is Auto. A broken
            // file gives defaults and a LoadNote naming the file.
            back = MechanismSettings.Load(_path, "english");
            Assert.Equal((Loc.Lang.Auto, true), (back.Language, back.CheckUpdates));
            Assert.Contains("settings.json", back.LoadNote);

            // A language of the wrong type falls back to Auto while the valid check_updates still
            // loads. Auto with "italian" then gives "it".
            File.WriteAllText(_path, "{\"language\": 42, \"check_updates\": false}");
            back = MechanismSettings.Load(_path, "italian");
            Assert.Equal((Loc.Lang.Auto, false, "it"), (back.Language, back.CheckUpdates, Loc.Code));
            Directory.Delete(Path.GetDirectoryName(_path), true);
            // Loc is static, so it is reset for the other tests.
            Loc.Set(Loc.Lang.English);
        }
    }
}
