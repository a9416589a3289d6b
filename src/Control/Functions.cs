/*
 * Decides which patch-list entries must be downloaded and keeps the patcher folder tidy.
 * ValidatePatchlist should run first. It rejects entries that are null, have no name, or resolve
 * outside the patcher folder. Unless an entry is marked for deletion, it also rejects a negative
 * size or a malformed MD5. GetPatchlist then splits the list into eight parts and checks them in
 * parallel with CheckFiles. CheckFiles deletes files marked for deletion, collects entries whose
 * local file is missing or differs, and advances the shared MainWindow progress counter.
 * ClearOldVersion removes leftover updater copies of the patcher's executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DrariVex.Model;

namespace DrariVex.Control
{
    class Functions
    {
        public static string GetCurrentFolder()
        {
            // The trailing separator lets ValidatePatchlist use the folder as a prefix, so a
            // sibling folder such as Patcher2 cannot pass as being inside Patcher.
            return Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)) + Path.DirectorySeparatorChar;
        }

        public static string ResolvePatchPath(string name)
        {
            // GetFullPath collapses segments like "..", so "../x" resolves to the parent folder
            // and fails the prefix check; a rooted name replaces the folder entirely in
            // Path.Combine.
            return Path.GetFullPath(Path.Combine(GetCurrentFolder(), name));
        }

        public static void ValidatePatchlist(List<PatchItem> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                PatchItem item = list[i];
                if (item == null)
                    throw new InvalidDataException("Yama listesinin " + (i + 1) + ". kaydı boş.");
                if (string.IsNullOrEmpty(item.Filename))
                    throw new InvalidDataException("Yama listesinin " + (i + 1) + ". kaydının dosya adı yok.");
                if (!ResolvePatchPath(item.Filename).StartsWith(GetCurrentFolder(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Yama listesindeki dosya patcher klasörünün dışında: " + item.Filename);
                // Entries marked for deletion only need a path inside the folder; their size and
                // MD5 are not checked.
                if (item.Delete != 0) continue;
                if (item.Filesize < 0)
                    throw new InvalidDataException("Yama listesindeki dosyanın boyutu geçersiz: " + item.Filename);
                // Uri.IsHexDigit accepts both cases, so any mix of 32 upper and lower case hex
                // digits passes.
                if (item.Md5Hash == null || item.Md5Hash.Length != 32 || !item.Md5Hash.All(Uri.IsHexDigit))
                    throw new InvalidDataException("Yama listesindeki dosyanın MD5 değeri geçersiz: " + item.Filename);
            }
        }

        public static async Task<List<PatchItem>> GetPatchlist(List<PatchItem> list)
        {
            SplitList split = new SplitList(list);
            List<PatchItem>[] parts = { split.List1, split.List2, split.List3, split.List4, split.List5, split.List6, split.List7, split.List8 };
            List<PatchItem>[] found = await Task.WhenAll(parts.Select(part => Task.Run(() => CheckFiles(part))));
            HashSet<PatchItem> needed = new HashSet<PatchItem>(found.SelectMany(part => part));
            // Filtering the original list through the set keeps the patch list's order rather than
            // the order in which the parallel parts finished.
            return list.Where(needed.Contains).ToList();
        }

        private static List<PatchItem> CheckFiles(List<PatchItem> part)
        {
            List<PatchItem> needed = new List<PatchItem>();
            foreach (PatchItem item in part)
            {
                string path = ResolvePatchPath(item.Filename);
                // Deleted entries are never reported as needed. Other entries are needed when the
                // file is missing, its length differs, or its hash differs from Md5Hash ignoring
                // case. The length test comes first, so a size mismatch skips hashing.
                if (item.Delete != 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                else if (!File.Exists(path) || new FileInfo(path).Length != item.Filesize ||
                    !string.Equals(SelfUpdate.Hash(path), item.Md5Hash, StringComparison.OrdinalIgnoreCase))
                    needed.Add(item);

                // Eight tasks share FilesHave, so it is incremented atomically. With FilesNeed at
                // 200, the 100th check gives 0.5, shown as 50% and a bar 289.5 wide out of 579.
                double fraction = (double)Interlocked.Increment(ref MainWindow.FilesHave) / MainWindow.FilesNeed;
                // UI controls may only be touched on their dispatcher thread; Invoke blocks this
                // worker until the update has run.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow.WPF.checkClientInfo.Text = Math.Round(fraction * 100) + "%";
                    MainWindow.WPF.progressBarFull.Width = fraction * 579;
                }));
            }
            return needed;
        }

        public static long GetBytesNeed(List<PatchItem> list)
        {
            return list.Sum(GetSize);
        }

        public static int GetFilesNeed(List<PatchItem> list)
        {
            return list.Count;
        }

        public static long GetSize(PatchItem item)
        {
            return item.Filesize;
        }

        public static string CreateMD5Hash(string text)
        {
            // BitConverter yields pairs like "9E-10-7D", so removing the dashes leaves 32
            // uppercase hex digits of the MD5 of the text's UTF-8 bytes.
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty);
        }

        public static void ClearOldVersion()
        {
            string patcherPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // The pattern "<exe name>.*.updater.exe" can also match unrelated names, so
            // SelfUpdate.IsRelatedPath narrows the matches further.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(patcherPath), Path.GetFileName(patcherPath) + ".*.updater.exe"))
            {
                if (!SelfUpdate.IsRelatedPath(patcherPath, file, ".updater.exe")) continue;
                // A copy that is locked or may not be deleted is left in place rather than failing
                // the whole cleanup.
                try { File.Delete(file); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
