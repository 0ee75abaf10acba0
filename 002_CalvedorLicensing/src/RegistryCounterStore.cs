/*
 * Keeps the counter payload as one string value under a subkey of HKEY_CURRENT_USER. Read returns
 * null when the key or the value is absent, and Write creates the key path as needed. Probe writes
 * and deletes a randomly named scratch value, then removes any subkeys on the path that it created
 * and that are still empty, so a probe leaves no new keys behind. Unlike the file stores, this
 * store is never optional, so TrialCounter logs its write failures as warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace Calvedor.Licensing
{
    internal sealed class RegistryCounterStore : ICounterStore
    {
        public RegistryCounterStore(string label, string subKeyPath, string valueName)
        {
            Label = label;
            SubKeyPath = subKeyPath;
            ValueName = valueName;
        }

        public string Label { get; }
        public bool Optional => false;
        public string SubKeyPath { get; }
        public string ValueName { get; }

        public string Read()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SubKeyPath))
            {
                object value = key?.GetValue(ValueName);
                if (value == null) return null;
                // A value of another registry type is converted to invariant text, which Decode
                // then checks like any other payload.
                return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public void Write(string payload)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SubKeyPath))
            {
                // A null key is turned into an IOException, so TrialCounter's TryWrite logs it
                // like any other write failure.
                if (key == null) throw new IOException("HKCU\\" + SubKeyPath + " acilamadi");
                key.SetValue(ValueName, payload, RegistryValueKind.String);
            }
        }

        public bool Probe(out string reason)
        {
            reason = null;

            // Keys on the path that are missing now are recorded before CreateSubKey makes them,
            // so cleanup touches only those keys.
            List<string> created = MissingKeyChain(SubKeyPath);

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(SubKeyPath))
                {
                    if (key == null)
                    {
                        reason = "anahtar acilamadi";
                        return false;
                    }

                    // The "~" prefix plus 8 random hex characters avoids colliding with the real
                    // value name.
                    string probe = "~" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    key.SetValue(probe, "", RegistryValueKind.String);
                    key.DeleteValue(probe, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                // Created keys are visited deepest-first. Each is deleted only if it has no
                // subkeys and no values, so a key that gained data meanwhile is kept.
                foreach (string path in created)
                {
                    try
                    {
                        bool empty;
                        using (var key = Registry.CurrentUser.OpenSubKey(path))
                            empty = key != null && key.SubKeyCount == 0 && key.ValueCount == 0;

                        if (empty) Registry.CurrentUser.DeleteSubKey(path, false);
                    }
                    catch { }
                }
            }
        }

        public string DescribeWriteFailure()
            => "HKCU anahtarina yazma engeli";

        /// <summary>
        /// Builds each prefix of the path from the root down. For Software\X\Y where only Software
        /// exists, it collects Software\X and Software\X\Y, then reverses them to deepest-first.
        /// </summary>
        static List<string> MissingKeyChain(string path)
        {
            var missing = new List<string>();
            string[] parts = (path ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            string accumulated = null;
            foreach (string part in parts)
            {
                accumulated = accumulated == null ? part : accumulated + "\\" + part;

                bool exists;
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(accumulated))
                        exists = key != null;
                }
                catch
                {
                    // A key that cannot be opened counts as existing, so cleanup never deletes a
                    // key it could not inspect.
                    exists = true;
                }

                if (!exists) missing.Add(accumulated);
            }

            missing.Reverse();
            return missing;
        }
    }
}
