/*
 * Keeps the counter payload in a single file inside a folder. Write builds a temporary file beside
 * the target, flushes it to disk, then swaps it in with File.Replace or File.Move, so the target
 * is never rewritten in place. Probe checks whether the store could be written without leaving
 * anything behind: it checks the target, opens an existing file with read, write and delete
 * rights, then writes and deletes a scratch file, and finally removes any folders it had to
 * create. DescribeWriteFailure gives a text cause after a failed write. In this class, Optional
 * only changes the wording of that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Text;

namespace Calvedor.Licensing
{
    internal sealed class FileCounterStore : ICounterStore
    {
        public FileCounterStore(string label, string folder, string fileName, bool optional)
        {
            Label = label;
            Folder = folder;
            FilePath = Path.Combine(folder, fileName);
            Optional = optional;
        }

        public string Label { get; }
        public bool Optional { get; }
        public string Folder { get; }
        public string FilePath { get; }

        public string Read()
        {
            // A missing file yields null, which CounterPayload.Decode reports as Missing.
            if (!File.Exists(FilePath)) return null;
            return File.ReadAllText(FilePath);
        }

        public void Write(string payload)
        {
            Directory.CreateDirectory(Folder);

            // The temp file sits next to the target so the final replace or move stays in one
            // folder. The random suffix keeps concurrent writers from picking the same temp name.
            string temp = FilePath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                // The payload is Base64 text, so ASCII encodes it one byte per character.
                byte[] bytes = Encoding.ASCII.GetBytes(payload);

                // CreateNew fails instead of overwriting if the temp name already exists.
                // Flush(true) forces the bytes to disk before the swap.
                using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }

                if (File.Exists(FilePath))
                {
                    File.Replace(temp, FilePath, null, true);
                    return;
                }

                try
                {
                    // Move is used only when the target was absent at the check above.
                    File.Move(temp, FilePath);
                }
                catch (IOException)
                when (File.Exists(FilePath))
                {
                    // If another writer created the target between that check and the move, Move
                    // throws IOException and the write falls back to Replace. Any other
                    // IOException propagates.
                    File.Replace(temp, FilePath, null, true);
                    return;
                }
            }
            finally
            {
                // The temp file is still present only when a step failed. Errors while deleting it
                // are swallowed, so they do not hide the original exception.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        public bool Probe(out string reason)
        {
            reason = null;

            // A directory at the file's path blocks every write, so it is reported first.
            if (Directory.Exists(FilePath))
            {
                reason = "dosyanin yerinde bir KLASOR var";
                return false;
            }

            if (File.Exists(FilePath))
            {
                try
                {
                    if ((File.GetAttributes(FilePath) & FileAttributes.ReadOnly) != 0)
                    {
                        reason = "dosya salt okunur";
                        return false;
                    }

                    // Opening with these rights tests the file's access control without changing
                    // its content. The share flags let other open handles stay open.
                    using (new FileStream(FilePath, FileMode.Open,
                        FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.Delete | FileSystemRights.Synchronize,
                        FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.None))
                    {
                    }
                }
                catch (Exception ex)
                {
                    reason = "mevcut dosya acilamadi: " + ex.GetType().Name + ": " + ex.Message;
                    return false;
                }
            }

            // Missing folders are recorded before anything is created, so the cleanup below
            // deletes only the folders this probe made.
            List<string> createdDirs = MissingFolderChain(Folder);

            string probe = Path.Combine(Folder, "~" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(probe)) File.Delete(probe); } catch { }

                // The list runs deepest-first, so the non-recursive deletes remove children before
                // parents. A folder that has gained content stays.
                foreach (string dir in createdDirs)
                {
                    try { Directory.Delete(dir, false); } catch { }
                }
            }
        }

        public string DescribeWriteFailure()
        {
            // Causes are checked from the most specific to the most general. Any exception gives
            // null, which TrialCounter's TryWrite treats as no extra cause.
            try
            {
                if (Directory.Exists(FilePath))
                    return "dosyanin yerinde bir KLASOR var";

                if (!Directory.Exists(Folder))
                    return Optional ? "klasor yok ve yaratilamadi; kurulum klasoru yaratmadiysa NORMAL"
                                    : "klasor yok ve yaratilamadi";

                if (File.Exists(FilePath))
                    return (File.GetAttributes(FilePath) & FileAttributes.ReadOnly) != 0
                        ? "dosya salt okunur"
                        : "dosya var ama yazilamiyor (erisim engeli; ornegin baska bir Windows kullanicisinin dosyasi)";

                return "klasor var ama dosya yaratilamadi (erisim engeli)";
            }
            catch { return null; }
        }

        /// <summary>
        /// Walks upward until it reaches an existing directory, the root, or a file in the way. For
        /// C:\A\B\C where only C:\A exists, it returns C:\A\B\C and then C:\A\B. An error ends the
        /// walk and keeps what was found.
        /// </summary>
        static List<string> MissingFolderChain(string folder)
        {
            var missing = new List<string>();
            try
            {
                string dir = folder;
                while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    if (File.Exists(dir)) break;
                    missing.Add(dir);
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch { }
            return missing;
        }
    }
}
