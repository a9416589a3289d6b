/*
 * Replaces the running patcher in three process steps. Start copies the patcher to a GUID-named
 * .updater.exe sibling and launches it with the parent's id and start time, both paths, and the
 * expected size and hash. In that copy, TryRunHelper waits for the parent to exit, verifies the
 * .new download, moves it to the original path and launches it with the cleanup argument. The
 * relaunched patcher's CleanupHelper then waits for the helper to exit and deletes it. The sibling
 * naming rule checked by IsRelatedPath links the three steps.
 */
using DrariVex.Model;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;

namespace DrariVex.Control
{
    /// <summary>
    /// Applies a verified replacement patcher from a copied executable so Windows releases the
    /// original file lock before the final file replacement and relaunch.
    /// </summary>
    internal static class SelfUpdate
    {
        /// <summary>
        /// These markers are checked as the first argument to choose helper mode or cleanup mode.
        /// </summary>
        internal const string ApplyArgument = "--apply-self-update";
        internal const string CleanupArgument = "--cleanup-update-helper";

        /// <summary>
        /// Returns the helper path. The copy never overwrites an existing file, and it is deleted
        /// again if the launch fails, with the original exception rethrown. Passing the parent's
        /// start time in UTC ticks lets the helper tell the parent apart from a later process that
        /// reuses the same id.
        /// </summary>
        internal static string Start(string targetPath, string newPath, long expectedSize, string expectedHash)
        {
            targetPath = Path.GetFullPath(targetPath);
            newPath = Path.GetFullPath(newPath);
            string helperPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".updater.exe";
            File.Copy(targetPath, helperPath, false);
            try
            {
                using (Process current = Process.GetCurrentProcess())
                using (Process helper = Process.Start(new ProcessStartInfo(helperPath)
                {
                    WorkingDirectory = Path.GetDirectoryName(targetPath),
                    Arguments = ApplyArgument + " " + current.Id.ToString(CultureInfo.InvariantCulture) + " " +
                        current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) + " " +
                        Quote(targetPath) + " " + Quote(newPath) + " " +
                        expectedSize.ToString(CultureInfo.InvariantCulture) + " " + expectedHash,
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                })) { if (helper == null) throw new InvalidOperationException("Güncelleme yardımcısı başlatılamadı."); }
                return helperPath;
            }
            catch
            {
                try { File.Delete(helperPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }
        }

        internal static bool TryRunHelper(string[] args, out int exitCode)
        {
            exitCode = 0;
            // Returns false only when the arguments are not an apply request. Otherwise it returns
            // true, with exitCode 0 on success or 1 on failure.
            if (args.Length == 0 || args[0] != ApplyArgument) return false;
            // In this method, helperPath receives args[3], the original patcher path, and
            // targetPath is the running helper copy.
            string helperPath = null, newPath = null, targetPath = Assembly.GetExecutingAssembly().Location;
            bool isHelperPathValid = false, hasBackup = false, movedDownload = false;
            try
            {
                int parentId;
                long parentStartTicks, expectedSize;
                // Expects exactly seven arguments, in the order Start writes them: marker, parent
                // id, start ticks, original path, downloaded path, size and a 32-digit hex hash.
                if (args.Length != 7 || !int.TryParse(args[1], out parentId) || parentId <= 0 ||
                    !long.TryParse(args[2], out parentStartTicks) || parentStartTicks < 0 ||
                    !long.TryParse(args[5], out expectedSize) || expectedSize <= 0 || !IsHash(args[6]))
                    throw new ArgumentException("Güncelleme bilgileri geçersiz.");
                helperPath = Path.GetFullPath(args[3]);
                newPath = Path.GetFullPath(args[4]);
                targetPath = Path.GetFullPath(targetPath);
                // The running copy must be named original.guid.updater.exe and the download
                // original.guid.new, so every path deleted or moved below sits beside the
                // original.
                if (!IsRelatedPath(helperPath, targetPath, ".updater.exe") ||
                    !IsRelatedPath(helperPath, newPath, ".new")) throw new ArgumentException("Güncelleme dosyalarının konumu geçersiz.");
                isHelperPathValid = true;
                Directory.SetCurrentDirectory(Path.GetDirectoryName(helperPath));

                if (!WaitForProcess(parentId, parentStartTicks))
                    throw new IOException("Önceki patcher kapanmadı; mevcut EXE değiştirilmedi.");
                Verify(newPath, expectedSize, args[6]);
                // The running copy was made from the original, so a differing hash means the
                // original changed after the copy was made, and it is left untouched.
                if (File.Exists(helperPath) && !string.Equals(
                    Hash(helperPath), Hash(targetPath), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Patcher dosyası güncelleme sırasında değişti; mevcut dosya korunuyor.");
                // After this delete, the running copy is the only backup of the old patcher, and
                // the catch block copies it back if needed.
                DeleteWithRetry(helperPath);
                hasBackup = true;
                File.Move(newPath, helperPath);
                movedDownload = true;
                // Relaunches the installed patcher with this helper's id, start time and path, so
                // it can delete the helper once the helper has exited.
                using (Process current = Process.GetCurrentProcess())
                using (Process started = Process.Start(new ProcessStartInfo(helperPath)
                {
                    WorkingDirectory = Path.GetDirectoryName(helperPath),
                    Arguments = CleanupArgument + " " + current.Id.ToString(CultureInfo.InvariantCulture) + " " +
                        current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) +
                        " " + Quote(targetPath), UseShellExecute = false
                })) { if (started == null) throw new InvalidOperationException("Yeni patcher başlatılamadı."); }
            }
            catch (Exception ex)
            {
                string message = "";
                // To roll back, the moved download is returned to its .new name and the running
                // helper is copied back to the original path.
                if (hasBackup)
                {
                    try
                    {
                        if (movedDownload && File.Exists(helperPath)) File.Move(helperPath, newPath);
                        File.Copy(targetPath, helperPath, false);
                        message = "\nÖnceki patcher geri yüklendi.";
                    }
                    catch (Exception restoreException) { message = "\nGeri yükleme tamamlanamadı: " + restoreException.Message; }
                }
                string failure = "Patcher güncellemesi uygulanamadı.\n" + ex.Message + message;
                if (isHelperPathValid)
                {
                    try { File.WriteAllText(helperPath + ".update-error.log", failure); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                MessageBox.Show(failure, "Patcher güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                exitCode = 1;
            }
            return true;
        }

        internal static void CleanupHelper(string[] args)
        {
            // Returns silently for anything other than a well-formed four-argument cleanup
            // request; any exception is only traced.
            if (args.Length == 0 || args[0] != CleanupArgument) return;
            try
            {
                int helperPid;
                long helperStartTicks;
                if (args.Length != 4 || !int.TryParse(args[1], out helperPid) || helperPid <= 0 ||
                    !long.TryParse(args[2], out helperStartTicks) || helperStartTicks < 0) return;
                string patcherPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                string helperPath = Path.GetFullPath(args[3]);
                if (!IsRelatedPath(patcherPath, helperPath, ".updater.exe")) return;
                // The helper is deleted only after its process is confirmed gone, with retries for
                // up to 10 seconds while the file stays locked.
                if (WaitForProcess(helperPid, helperStartTicks)) DeleteWithRetry(helperPath);
            }
            catch (Exception ex) { Trace.WriteLine("Update helper cleanup: " + ex); }
        }

        /// <summary>
        /// Returns false when asked to wait on the current process. A missing process, or one whose
        /// start time differs from startTicks because the id was reused, counts as already exited.
        /// Otherwise it waits up to 30 seconds. A startTicks of 0 skips the start-time check.
        /// </summary>
        private static bool WaitForProcess(int processId, long startTicks)
        {
            if (processId == Process.GetCurrentProcess().Id) return false;
            try
            {
                using (Process parent = Process.GetProcessById(processId))
                {
                    if (startTicks != 0 && parent.StartTime.ToUniversalTime().Ticks != startTicks) return true;
                    return parent.WaitForExit(30000);
                }
            }
            catch (ArgumentException) { return true; }
        }

        /// <summary>
        /// True only when candidate is target, a dot, a 32-digit GUID in N format and then suffix,
        /// as in app.exe.GUID.new for the suffix .new. Any other text between prefix and suffix
        /// fails the GUID parse.
        /// </summary>
        internal static bool IsRelatedPath(string target, string candidate, string suffix)
        {
            string prefix = target + ".";
            if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !candidate.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return false;
            Guid ignored;
            return Guid.TryParseExact(candidate.Substring(prefix.Length,
                candidate.Length - prefix.Length - suffix.Length), "N", out ignored);
        }
        private static bool IsHash(string value)
        {
            // An MD5 digest is 32 hex digits, and either letter case passes.
            if (value.Length != 32) return false;
            foreach (char c in value) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
        /// <summary>
        /// Checks size and hash, then checks that the file begins with the DOS executable signature
        /// and that the offset stored at 0x3C points inside the file to the PE signature.
        /// </summary>
        private static void Verify(string path, long expectedSize, string expectedHash)
        {
            if (new FileInfo(path).Length != expectedSize) throw new InvalidDataException("Yeni patcher dosyasının boyutu doğrulanamadı.");
            if (!string.Equals(Hash(path), expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Yeni patcher dosyasının bütünlüğü doğrulanamadı.");
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                // A file under 64 bytes cannot hold the DOS header that carries the offset at
                // 0x3C.
                if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
                    throw new InvalidDataException("İndirilen patcher geçerli bir EXE dosyası değil.");
                reader.BaseStream.Position = 0x3C;
                int peOffset = reader.ReadInt32();
                if (peOffset < 64 || peOffset > reader.BaseStream.Length - 4)
                    throw new InvalidDataException("İndirilen patcher EXE başlığı geçersiz.");
                reader.BaseStream.Position = peOffset;
                if (reader.ReadUInt32() != 0x00004550)
                    throw new InvalidDataException("İndirilen patcher EXE başlığı geçersiz.");
            }
        }

        /// <summary>
        /// Returns uppercase hex without dashes, and callers compare it ignoring case.
        /// </summary>
        internal static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
        }
        /// <summary>
        /// Retries every 100 ms while the file is locked or access is denied, rethrowing the last
        /// error once 10 seconds have passed.
        /// </summary>
        private static void DeleteWithRetry(string path)
        {
            Stopwatch deadline = Stopwatch.StartNew();
            while (true)
            {
                try { File.Delete(path); break; }
                catch (IOException) { if (deadline.ElapsedMilliseconds >= 10000) throw; }
                catch (UnauthorizedAccessException) { if (deadline.ElapsedMilliseconds >= 10000) throw; }
                Thread.Sleep(100);
            }
        }
        private static string Quote(string path) { return "\"" + path + "\""; }
    }
}
