/*
 * Implements the SOLIDWORKS add-in entry point. Registration writes the keys that let SOLIDWORKS
 * find and load this COM class. ConnectToSW then loads settings and language, registers this
 * object for callbacks, builds a command group with three commands plus tabs for part and assembly
 * documents, and starts background update, entitlement and trial work. Command clicks reach the
 * public On* methods by name through SafeInvoke, which turns any failure into a log line and a
 * message box. A per-user registry signature, compared with the group data SOLIDWORKS stored,
 * decides whether the command UI is registered anew, and DisconnectFromSW removes that UI and
 * releases the COM references.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;
using MechanismExpert.AddIn.UI;
using MechanismExpert.Core.Localization;
using MechanismExpert.Core.Settings;
using System.Globalization;
using System.Threading.Tasks;
using MechanismExpert.AddIn.Licensing;
using MechanismExpert.AddIn.Update;
using Calvedor.Licensing;
namespace MechanismExpert.AddIn
{
    /// <summary>
    /// SOLIDWORKS creates this class through COM using the GUID below, the same one
    /// RegisterFunction reads back from the type to name its registry keys.
    /// </summary>
    [ComVisible(true)]
    [Guid(AddinGuid)]
    [ProgId("MechanismExpert.AddIn")]
    public class SwAddin : ISwAddin
    {
        public const string AddinGuid = "1E087A61-53C4-46C7-8575-86ECBD401803";
        public const string AddinTitle = "Mechanism Expert";
        public const string AddinDescription = "Parametric mechanisms for SOLIDWORKS(R)";

        /// <summary>
        /// _swApp and _cookie are set in ConnectToSW and both are needed by SetAddinCallbackInfo2
        /// and GetCommandManager; _swApp is released and nulled on disconnect.
        /// </summary>
        private ISldWorks _swApp;
        private int _cookie;

        private ICommandManager _cmdMgr;
        private ICommandGroup _cmdGroup;
        /// <summary>
        /// Group id under which SOLIDWORKS stores the group layout; the same value is used when
        /// reading stored group data, creating the group and removing it, so all three calls must
        /// agree.
        /// </summary>
        private const int MainCmdGroupId = 6197;
        /// <summary>
        /// These ids are the user ids given to AddCommandItem2, the list compared with stored group
        /// data, and part of the layout signature, so changing one forces a clean registration on
        /// the next load.
        /// </summary>
        private const int CmdIdSettings = 1;
        private const int CmdIdAbout = 2;
        private const int CmdIdLicense = 3;
        private const string TabName = "Mechanism Expert";

        // Menu and toolbar both enabled.
        private const int MenuAndToolbar = 1 + 2;
        /// <summary>
        /// Each item type feeds both AddCommandItem2 and LayoutSignature, so switching an item to
        /// menu-only or toolbar-only changes the signature and resets the stored layout once.
        /// </summary>
        private const int TypeSettings = MenuAndToolbar;
        private const int TypeAbout = MenuAndToolbar;
        private const int TypeLicense = MenuAndToolbar;

        /// <summary>
        /// Registry value (under <see cref="Product.RegistryPath"/>) holding the signature of
        /// the command UI we registered. When the signature changes, the command group is
        /// registered anew so the stored layout is reset once and new or changed commands appear.
        /// </summary>
        private const string LayoutValueName = "UiLayout";

        /// <summary>
        /// For language code "en" this yields "v1;en;1:3;3:3;2:3"; because the language code is
        /// part of it, starting in another language also forces re-registration so the labels are
        /// rebuilt.
        /// </summary>
        private static string LayoutSignature() =>
            string.Format(CultureInfo.InvariantCulture, "v1;{0};{1}:{2};{3}:{4};{5}:{6}",
                Loc.Code,
                CmdIdSettings, TypeSettings,   // Cmd_Settings
                CmdIdLicense, TypeLicense,     // Cmd_License
                CmdIdAbout, TypeAbout);        // Cmd_About

        /// <summary>
        /// Returns null when the key or value is missing or the read fails, which never equals the
        /// signature and so counts as a changed layout.
        /// </summary>
        private static string ReadStoredLayout()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Product.RegistryPath))
                    return key?.GetValue(LayoutValueName) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// CreateSubKey opens or creates the key; a failed write is ignored, so the next load sees
        /// a mismatch and registers anew again.
        /// </summary>
        private static void WriteStoredLayout(string layout)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Product.RegistryPath))
                    key?.SetValue(LayoutValueName, layout);
            }
            catch { }
        }

        // Item indices into the group returned by CreateCommandGroup2
        private int _settingsItemIndex = -1;
        /// <summary>
        /// -1 means the item was not created; AddCommandTab checks only the settings index before
        /// using all three.
        /// </summary>
        private int _aboutItemIndex = -1;
        private int _licenseItemIndex = -1;

        /// The language SOLIDWORKS is running in, or null when it cannot be read.
        private string SwDili()
        {
            try { return _swApp?.GetCurrentLanguage(); }
            catch { return null; }
        }

        #region Startup / shutdown

        /// <summary>
        /// Runs once before any instance: it sets up product identity, then hooks AssemblyResolve
        /// so dependency DLLs beside the add-in assembly can be found when normal binding fails; an
        /// identity failure is logged and does not stop the resolver from being installed.
        /// </summary>
        static SwAddin()
        {
            ConnectLog("static-ctor", "assembly yuklendi; cozucu kuruluyor");
            // Product identity first.
            try { MechanismIdentity.Kur(); }
            catch (Exception idEx) { ConnectLog("static-ctor", "kimlik: " + idEx.Message); }

            // Resolve dependent assemblies (and culture satellites) from the add-in's own folder.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                try
                {
                    // The resolver returns null whenever it cannot supply the file, letting the
                    // runtime report its usual load failure; exceptions are swallowed to the same
                    // effect.
                    var name = new AssemblyName(args.Name);
                    var simple = name.Name;
                    // Interop assemblies are left to normal binding.
                    if (simple.StartsWith("SolidWorks.Interop", StringComparison.OrdinalIgnoreCase))
                        return null;
                    var dir = Path.GetDirectoryName(typeof(SwAddin).Assembly.Location);
                    if (dir == null) return null;
                    // Localized resource satellites live in a <culture> subfolder.
                    // Only culture-specific resource requests look in <dir>\<culture>\; a neutral
                    // .resources name goes to the plain folder lookup below.
                    if (simple.EndsWith(".resources", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(name.CultureName))
                    {
                        // Example: a request for "Foo.resources" with culture "de" looks for
                        // <dir>\de\Foo.resources.dll.
                        var satellite = Path.Combine(dir, name.CultureName, simple + ".dll");
                        return File.Exists(satellite) ? Assembly.LoadFrom(satellite) : null;
                    }
                    // Example: "Foo, Version=..., Culture=neutral" loads <dir>\Foo.dll if it
                    // exists.
                    var dll = Path.Combine(dir, simple + ".dll");
                    return File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
                }
                catch { return null; }
            };
        }

        public SwAddin()
        {
            ConnectLog("instance-ctor", "olusturuldu");
        }

        /// <summary>
        /// Called by SOLIDWORKS on add-in load
        /// </summary>
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            ConnectLog("ConnectToSW", "GIRIS cookie=" + Cookie);
            try
            {
                // The cast, callback registration and command-manager lookup are outside inner try
                // blocks, so a failure in any of them reaches the outer catch and returns false;
                // the other stages are logged and skipped.
                _swApp = (ISldWorks)ThisSW;
                _cookie = Cookie;
                ConnectLog("ConnectToSW", "cast tamam");

                try { ConnectLog("SwVersion", _swApp.RevisionNumber()); }
                catch (Exception verEx) { ConnectLog("SwVersion", verEx.Message); }

                bool updatesEnabled = true;
                try
                {
                    // Settings and language are set before BuildCommandUi because item labels come
                    // from Loc.T and the layout signature includes Loc.Code; if loading throws,
                    // update checks stay enabled.
                    var st = MechanismSettings.Load(null, null);
                    updatesEnabled = st.CheckUpdates;
                    // Stored language, falling back to the running SOLIDWORKS language.
                    Loc.Set(st.Language, SwDili());
                    ConnectLog("Loc", "dil=" + Loc.Code);
                }
                catch (Exception locEx)
                {
                    ConnectLog("Loc", locEx.Message);
                }

                // Registers this object so SOLIDWORKS can call the callback names passed to
                // AddCommandItem2, such as "OnSettings" and "OnEnableAlways"; it precedes the
                // command UI build.
                _swApp.SetAddinCallbackInfo2(0, this, _cookie);
                _cmdMgr = _swApp.GetCommandManager(_cookie);
                ConnectLog("ConnectToSW", "cmdmgr tamam");

                // A UI build failure is only logged, so the add-in still loads without its
                // commands.
                try { BuildCommandUi(); ConnectLog("BuildCommandUi", "tamam"); }
                catch (Exception uiEx) { ConnectLog("BuildCommandUi", uiEx.ToString()); }

                // When updates are disabled in settings, the daily check is not scheduled at all.
                if (!updatesEnabled)
                    ConnectLog("SurumDenetimi", "kapali (Ayarlar)");
                else
                try { GunlukSurumDenetimi(); }
                catch (Exception uex) { ConnectLog("SurumDenetimi", uex.ToString()); }

                // Entitlement housekeeping runs in the background.
                try
                {
                    // Started without awaiting, so the connection returns without waiting for the
                    // server.
                    Task.Run(() => ActivationClient.DogrulamaGerekiyorsaAsync());
                }
                catch (Exception dgEx)
                {
                    ConnectLog("DogrulamaGerekiyorsa", dgEx.ToString());
                }

                // Trial start, also in the background.
                Task.Run(() =>
                {
                    // Trial start runs on a pool thread; its exceptions are caught inside the task
                    // and logged.
                    try { Trial.Baslat(); }
                    catch (Exception tEx) { ConnectLog("Trial.Baslat", tEx.ToString()); }
                });

                ConnectLog("ConnectToSW", "DONUS true");
                return true;
            }
            catch (Exception ex)
            {
                ConnectLog("ConnectToSW", "OLUMCUL " + ex);
                return false;
            }
        }

        /// <summary>Once per 24h, in the background (never blocks the UI or SW).</summary>
        private static void GunlukSurumDenetimi()
        {
            // Gate example: last check at 10:00 UTC yesterday, now 09:00 UTC, gives 23 hours, so
            // it returns. A missing or unreadable stamp reads as DateTime.MinValue, so the first
            // run always checks.
            if ((DateTime.UtcNow - UpdateState.LastCheckUtc).TotalHours < 24) return;
            Task.Run(async () =>
            {
                try
                {
                    // The stamp is written before the request, so a failed or offline check still
                    // counts and is not retried until 24 hours later.
                    UpdateState.LastCheckUtc = DateTime.UtcNow;
                    var u = await VersionChecker.CheckAsync().ConfigureAwait(false);
                    // Only the outcome is logged; nothing here shows the result to the user.
                    ConnectLog("SurumDenetimi", u == null ? "sonuc yok"
                        : $"sunucu={u.Latest} yeni_mi={u.IsNewerThanCurrent}");
                }
                catch (Exception ex) { ConnectLog("SurumDenetimi", ex.Message); }
            });
        }
        /// <summary>
        /// Appends a timestamped line to the connect log in %TEMP%. Never throws.
        /// </summary>
        private static void ConnectLog(string nerede, string ayrinti)
        {
            try
            {
                // Local time with its UTC offset, formatted with the invariant culture so lines
                // read the same under any system locale; each call opens, appends to and closes
                // the file.
                var satir = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) + "] " + nerede + ": " + ayrinti + Environment.NewLine;
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "MechanismExpert-connect.log"), satir);
            }
            catch { /* log asla ana akışı yıkmasın */ }
        }

        /// <summary>
        /// Called by SOLIDWORKS on add-in unload
        /// </summary>
        public bool DisconnectFromSW()
        {
            // RemoveCommandUi failures are logged, but the finally block still releases the COM
            // references, and the method reports success either way.
            try { RemoveCommandUi(); }
            catch (Exception ex) { ConnectLog("DisconnectFromSW", "RemoveCommandUi hata: " + ex.Message); }
            finally
            {
                try { if (_cmdMgr != null) Marshal.ReleaseComObject(_cmdMgr); } catch { }
                _cmdMgr = null;
                try { if (_swApp != null) Marshal.ReleaseComObject(_swApp); } catch { }
                _swApp = null;
                // Collecting and waiting for finalizers lets the released runtime wrappers be
                // cleaned up before SOLIDWORKS unloads the add-in.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return true;
        }

        #endregion

        #region UI Methods

        private void BuildCommandUi()
        {
            // Error code returned by CreateCommandGroup2.
            var createError = 0;
            // The command ids this add-in registers.
            var catalog = new[] { CmdIdSettings, CmdIdLicense, CmdIdAbout };
            // Starts true so that a first load, with no stored group data, gets a clean
            // registration.
            bool layoutChanged = true;
            try
            {
                // The stored id list is compared with the catalog only when SOLIDWORKS has data
                // stored for this group id.
                if (_cmdMgr.GetGroupDataFromRegistry(MainCmdGroupId, out var stored))
                    layoutChanged = !CatalogMatches(stored as int[], catalog);
            }
            catch { layoutChanged = true; /* unknown state: force a clean registration */ }

            // A changed layout signature also forces a clean registration.
            if (!layoutChanged &&
                !string.Equals(ReadStoredLayout(), LayoutSignature(), StringComparison.Ordinal))
                layoutChanged = true;

            // The layout token is written before the create call.
            if (layoutChanged) WriteStoredLayout(LayoutSignature());
            // layoutChanged is passed as the flag that tells SOLIDWORKS to ignore previously
            // stored group data, so a true value discards any customized layout for this group.
            _cmdGroup = _cmdMgr.CreateCommandGroup2(
                MainCmdGroupId,
                "Mechanism Expert",
                Loc.T("Group_Tooltip"),
                Loc.T("Group_Hint"),
                -1,
                layoutChanged,
                ref createError);

            // Without a group, the item indices stay -1 and AddCommandTab later skips tab
            // creation.
            if (_cmdGroup == null)
            {
                ConnectLog("BuildCommandUi",
                    "CreateCommandGroup2 basarisiz (hata=" + createError + ")");
                return;
            }

            var resDir = Path.Combine(
                Path.GetDirectoryName(typeof(SwAddin).Assembly.Location) ?? "", "Resources");
            var icons = new[]
            {
                Path.Combine(resDir, "icons20.png"),
                Path.Combine(resDir, "icons32.png"),
                Path.Combine(resDir, "icons40.png"),
                Path.Combine(resDir, "icons64.png"),
                Path.Combine(resDir, "icons96.png"),
                Path.Combine(resDir, "icons128.png")
            };
            // Icons are set only when the smallest strip exists; the other sizes are not checked.
            if (File.Exists(icons[0]))
            {
                _cmdGroup.IconList = icons;
                _cmdGroup.MainIconList = icons;
            }

            // Each AddCommandItem2 returns the item's index in the group, later turned into a
            // command id for the tab buttons; the callback names must match public methods on this
            // class.
            _settingsItemIndex = _cmdGroup.AddCommandItem2(
                Loc.T("Cmd_Settings"), -1,
                Loc.T("Cmd_Settings_Hint"), Loc.T("Cmd_Settings"),
                CmdIdSettings, "OnSettings", "OnEnableAlways",
                CmdIdSettings, TypeSettings);

            _licenseItemIndex = _cmdGroup.AddCommandItem2(
                Loc.T("Cmd_License"), -1,
                Loc.T("Cmd_License_Hint"), Loc.T("Cmd_License"),
                2, "OnLicense", "OnEnableAlways",
                CmdIdLicense, TypeLicense);

            _aboutItemIndex = _cmdGroup.AddCommandItem2(
                Loc.T("Cmd_About"), -1,
                Loc.T("Cmd_About_Hint"), Loc.T("Cmd_About"),
                3, "OnAbout", "OnEnableAlways",
                CmdIdAbout, TypeAbout);

            // Activate comes after all items are added; the tabs below read command ids from the
            // activated group.
            _cmdGroup.HasToolbar = true;
            _cmdGroup.HasMenu = true;
            _cmdGroup.Activate();

            // Part
            AddCommandTab(1, layoutChanged);
            // Assembly
            AddCommandTab(2, layoutChanged);
        }

        /// <summary>
        /// Example: stored {3,1,2} against {1,3,2} matches; stored {1,1,2} has the right length but
        /// lacks 3, so it does not. A null or non-int[] value also fails.
        /// </summary>
        private static bool CatalogMatches(int[] stored, int[] expected)
        {
            if (stored == null || stored.Length != expected.Length) return false;
            // Unordered exact identity: every expected id must be present.
            foreach (var id in expected)
                if (Array.IndexOf(stored, id) < 0) return false;
            return true;
        }

        /// <summary>
        /// Adds the command tab for a document type, recreating it when the layout changed.
        /// </summary>
        private void AddCommandTab(int docType, bool layoutChanged)
        {
            // Returns when the group was not built, so no tab refers to commands that do not
            // exist.
            if (_settingsItemIndex < 0) return;

            // On a routine load with an unchanged layout, an existing tab is kept as the user left
            // it; otherwise the old tab is removed before a fresh one is added.
            var tab = _cmdMgr.GetCommandTab(docType, TabName);
            // Keep an existing tab on routine loads; recreate it when the layout changed.
            if (tab != null && !layoutChanged) return;

            if (tab != null) _cmdMgr.RemoveCommandTab(tab);
            var newTab = _cmdMgr.AddCommandTab(docType, TabName);
            if (newTab == null) return;

            // One box with the three commands.
            var box = newTab.AddCommandTabBox();
            // The ids are in the order Settings, License, About, which is the button order in the
            // box; textParams needs one entry per id.
            int[] cmdIDs = new int[]
            {
                _cmdGroup.get_CommandID(_settingsItemIndex),
                _cmdGroup.get_CommandID(_licenseItemIndex),
                _cmdGroup.get_CommandID(_aboutItemIndex)
            };
            int[] textParams = new int[]
            {
                2,
                2,
                2
            };
            box.AddCommands(cmdIDs, textParams);
        }

        private void RemoveCommandUi()
        {
            // Nothing to remove when ConnectToSW never obtained a command manager.
            if (_cmdMgr == null) return;

            // Part, Assembly
            int[] docTypes = new int[] { 1, 2 };

            // Tabs are looked up by name and removed for both document types, including tabs this
            // session kept from an earlier load.
            foreach (int docType in docTypes)
            {
                var tab = _cmdMgr.GetCommandTab(docType, TabName);
                if (tab != null) _cmdMgr.RemoveCommandTab(tab);
            }

            if (_cmdGroup != null)
            {
                // Called only when a group was created during this session. Runtime only, so the
                // group's stored data stays for the next load.
                _cmdMgr.RemoveCommandGroup2(MainCmdGroupId, true);
                _cmdGroup = null;
            }
        }

        /// <summary>
        /// Wraps every command callback so an exception never propagates back into SOLIDWORKS: the
        /// full exception goes to the log, a localized message box shows its message, and a failure
        /// to show that box is also swallowed.
        /// </summary>
        private void SafeInvoke(string ne, Action islem)
        {
            try { islem(); }
            catch (Exception ex)
            {
                ConnectLog(ne, ex.ToString());
                try
                {
                    System.Windows.Forms.MessageBox.Show(Loc.F("Msg_CommandFailed", ex.Message),
                        Product.Caption, System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
                catch { }
            }
        }

        public void OnSettings()
        {
            SafeInvoke("OnSettings", () =>
            {
                // Each dialog is modal and disposed once closed; SafeInvoke handles any exception
                // from constructing or showing it.
                using (var dlg = new SettingsForm())
                    dlg.ShowDialog();
            });
        }
        public void OnLicense()
        {
            SafeInvoke("OnLicense", () =>
            {
                using (var dlg = new LicenseForm())
                    dlg.ShowDialog();
            });
        }

        public void OnAbout()
        {
            SafeInvoke("OnAbout", () =>
            {
                using (var dlg = new AboutForm())
                    dlg.ShowDialog();
            });
        }

        /// <summary>
        /// Returns the same value on every call, so the enabled state of the three commands never
        /// depends on the active document or selection.
        /// </summary>
        public int OnEnableAlways() => 1;
        #endregion
        #region Registration

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // Produces a braced upper-case key name such as
            // "{1E087A61-53C4-46C7-8575-86ECBD401803}" from the type's Guid attribute.
            string guid = "{" + t.GUID.ToString().ToUpperInvariant() + "}";

            // The machine-wide key under SolidWorks\Addins lists the add-in with its title and
            // description; writing under HKEY_LOCAL_MACHINE normally requires elevated rights.
            using (var key = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\SolidWorks\Addins\" + guid))
            {
                key.SetValue(null, 0, RegistryValueKind.DWord);
                key.SetValue("Title", AddinTitle);
                key.SetValue("Description", AddinDescription);
            }

            using (var key2 = Registry.CurrentUser.CreateSubKey(
                @"Software\SolidWorks\AddInsStartup\" + guid))
            {
                // The per-user value 1 under AddInsStartup asks SOLIDWORKS to load the add-in at
                // startup for this user.
                key2.SetValue(null, 1, RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            string guid = "{" + t.GUID.ToString().ToUpperInvariant() + "}";
            // Each delete passes false for throwOnMissingSubKey and has its own catch, so a
            // missing or undeletable key does not stop removal of the other.
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(
                    @"SOFTWARE\SolidWorks\Addins\" + guid, false);
            }
            catch { }

            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\SolidWorks\AddInsStartup\" + guid, false);
            }
            catch { }
        }

        #endregion
    }
}
