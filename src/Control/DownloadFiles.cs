/*
 * Downloads the entries in MainWindow.Patchlist one by one and verifies each against its listed
 * size and MD5 before it replaces the live file, reporting per-file and total progress to the UI.
 * The patcher's own entry is sorted first. If it is not older than the running copy, it is handed
 * to Program.SelfUpgrade with its expected size and hash, and the run ends. WC_DownloadFiles runs
 * a full client update that ends by readying or starting the client. DownloadSelfUpdate replaces
 * the list with one entry and returns the outcome to its caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using DrariVex.Model;

namespace DrariVex.Control
{
    class DownloadFiles
    {
        public static void WC_DownloadFiles()
        {
            Download(true);
        }

        /// <summary>
        /// Overwrites MainWindow.Patchlist with the single patcher entry. True means the new
        /// patcher was handed off or an older offer was skipped; false means a failure that has
        /// already been reported.
        /// </summary>
        internal static bool DownloadSelfUpdate(PatchItem item)
        {
            MainWindow.Patchlist = new List<PatchItem> { item };
            return Download(false);
        }

        private static bool Download(bool finishClient)
        {
            string patcherPath =
                Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            bool completedAllFiles = false;
            PatchItem selfUpdateItem = null;
            string validatingFile = null, pendingDownloadPath = null;
            // The totals are computed up front from the whole list so the progress callback can
            // divide by them.
            MainWindow.BytesNeed = Functions.GetBytesNeed(MainWindow.Patchlist);
            MainWindow.FilesNeed = Functions.GetFilesNeed(MainWindow.Patchlist);
            MainWindow.BytesHave = 0;
            MainWindow.FilesHave = 0;
            MainWindow.SelfUpgrade = false;
            MainWindow.IsPatched = false;
            MainWindow.IsReady = false;
            string prelink = Config.GetClientdata();

            try
            {
                // OrderByDescending on the bool puts the patcher entry first and keeps the other
                // entries in list order. This way a self-update is handled before any asset is
                // replaced.
                List<PatchItem> orderedItems = MainWindow.Patchlist
                    .OrderByDescending(item => string.Equals(Functions.ResolvePatchPath(item.Filename),
                        patcherPath, StringComparison.OrdinalIgnoreCase)).ToList();
                if (orderedItems.Count(item => string.Equals(Functions.ResolvePatchPath(item.Filename),
                        patcherPath, StringComparison.OrdinalIgnoreCase)) > 1)
                    throw new InvalidDataException("Yama listesinde patcher birden fazla kez bulunuyor.");
                foreach (PatchItem patchItem in orderedItems)
                {
                    string downloadPath = Functions.ResolvePatchPath(patchItem.Filename);
                    bool isSelfUpdate = string.Equals(downloadPath, patcherPath, StringComparison.OrdinalIgnoreCase);
                    // Each download goes to a fresh, uniquely named sibling file, so a partial or
                    // failed download never touches the live file. The patcher's copy uses the
                    // .new suffix, which is the form SelfUpdate.IsRelatedPath accepts for the
                    // downloaded patcher.
                    string temporaryPath = downloadPath + "." + Guid.NewGuid().ToString("N") + ".download";
                    if (isSelfUpdate)
                    {
                        if (selfUpdateItem != null) throw new InvalidDataException("Yama listesinde patcher birden fazla kez bulunuyor.");
                        selfUpdateItem = patchItem;
                        temporaryPath = patcherPath + "." + Guid.NewGuid().ToString("N") + ".new";
                    }
                    // Creates the target folder for nested paths, and does nothing when the folder
                    // already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(downloadPath));

                    // Recorded so the finally block can delete the temporary file if anything
                    // below throws. It is cleared once the file has been moved or deleted.
                    pendingDownloadPath = temporaryPath;
                    validatingFile = patchItem.Filename;

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow.WPF.currentTitle.Text = "İndiriliyor - " + patchItem.Filename;
                        MainWindow.WPF.currentInfo.Text = "0%";
                        MainWindow.WPF.progressBarFile.Width = 0.0;
                    }));

                    // The bytes finished before this file are captured once, so the progress
                    // callback only adds the bytes received so far for this file.
                    long completedBytes = MainWindow.BytesHave;
                    PatchHttp.DownloadFile(prelink + patchItem.Uid, temporaryPath,
                        received => WC_NewDownload_DownloadProgressChanged(received, patchItem, completedBytes));
                    if (isSelfUpdate)
                    {
                        // An older patcher fails this check, and its download is deleted. The loop
                        // then continues with the remaining entries.
                        if (IsSelfUpdateAllowed(temporaryPath, patcherPath, selfUpdateItem))
                        {
                            MainWindow.SelfUpgrade = true;
                            MainWindow.InProgress = false;
                            MainWindow.IsReady = true;
                            // After the hand-off, this call returns true straight away, so no
                            // other entry is downloaded in this run.
                            DrariVex.Program.SelfUpgrade(patcherPath, temporaryPath,
                                selfUpdateItem.Filesize, selfUpdateItem.Md5Hash);
                            return true;
                        }
                        File.Delete(temporaryPath);
                    }
                    else
                    {
                        // Throws on a size or hash mismatch before the live file is touched.
                        ValidateDownload(temporaryPath, patchItem);
                        if (File.Exists(downloadPath))
                        {
                            // Do not delete the current asset before the verified replacement exists.
                            File.Replace(temporaryPath, downloadPath, null);
                        }
                        else File.Move(temporaryPath, downloadPath);
                    }
                    pendingDownloadPath = null;

                    MainWindow.BytesHave += Functions.GetSize(patchItem);
                    MainWindow.FilesHave += 1;
                }
                completedAllFiles = true;

                // The self-update-only path stops here without changing the UI or InProgress,
                // leaving the caller to continue the check phase.
                if (!finishClient) return true;

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow.WPF.progressBarFileMask.Visibility = Visibility.Hidden;
                    MainWindow.WPF.progressBarFileBg.Visibility = Visibility.Hidden;
                    MainWindow.WPF.progressBarFile.Visibility = Visibility.Hidden;

                    MainWindow.WPF.currentTitle.Visibility = Visibility.Hidden;
                    MainWindow.WPF.currentInfo.Visibility = Visibility.Hidden;

                    MainWindow.WPF.readyInfo.Visibility = Visibility.Visible;

                    MainWindow.WPF.progressBarFull.Width = 579;

                    MainWindow.WPF.ReadyForStart();
                }));

                MainWindow.IsPatched = true;
                MainWindow.IsReady = true;

                if (!MainWindow.AutoPatch)
                    DrariVex.Program.Start_EXE();
                return true;

            }
            catch (Exception ex)
            {
                // Any failure, including a validation throw, is shown together with the file that
                // was being processed, and the method returns false.
                MainWindow.IsPatched = false;
                MainWindow.IsReady = false;
                MessageBox.Show("Güncelleme tamamlanamadı. Patcher'ı yeniden açarak tekrar deneyin.\n" +
                    (validatingFile == null ? "" : "Dosya: " + validatingFile + "\n") + ex.Message,
                    "Patcher güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Removes a leftover temporary file. Errors from the delete are ignored so they
                // cannot replace the original outcome.
                if (pendingDownloadPath != null && File.Exists(pendingDownloadPath))
                {
                    try { File.Delete(pendingDownloadPath); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                // InProgress is cleared after a full run or any early exit. A completed
                // self-update-only run leaves it set for the calling check phase.
                if (finishClient || !completedAllFiles) MainWindow.InProgress = false;
            }
        }

        private static void ValidateDownload(string downloadPath, PatchItem patchItem)
        {
            // The on-disk length is compared with the listed size before the more costly hash is
            // computed.
            if (new FileInfo(downloadPath).Length != patchItem.Filesize || patchItem.Filesize < 0)
                throw new InvalidDataException("Dosya boyutu uyuşmuyor. Beklenen: " +
                    patchItem.Filesize + " bayt, indirilen: " +
                    new FileInfo(downloadPath).Length + " bayt.");
            using (FileStream stream = File.OpenRead(downloadPath))
            using (MD5 md5 = MD5.Create())
            {
                // The hex digest is uppercase without dashes, and the comparison ignores case, so
                // lowercase hashes in the list also match.
                string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                if (!string.Equals(hash, patchItem.Md5Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Sunucudaki dosya güncelleme listesiyle uyuşmuyor. Lütfen daha sonra tekrar deneyin.");
            }
        }

        private static bool IsSelfUpdateAllowed(string downloadPath, string patcherPath, PatchItem patchItem)
        {
            ValidateDownload(downloadPath, patchItem);
            FileVersionInfo current = FileVersionInfo.GetVersionInfo(patcherPath);
            FileVersionInfo received = FileVersionInfo.GetVersionInfo(downloadPath);
            Version currentVersion = new Version(current.FileMajorPart, current.FileMinorPart,
                current.FileBuildPart, current.FilePrivatePart);
            Version receivedVersion = new Version(received.FileMajorPart, received.FileMinorPart,
                received.FileBuildPart, received.FilePrivatePart);
            if (receivedVersion < currentVersion)
            {
                Trace.WriteLine("Ignoring older patcher offered by server: " + receivedVersion + " < " + currentVersion);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs for each progress report on the current file. With Filesize 200 and 100 bytes
        /// received, the file fraction is 0.5. With BytesNeed 1000, 400 bytes finished earlier and
        /// those 100 bytes, the total is 0.5, giving 50% and a bar width of 289.5. When BytesNeed
        /// is 0, file counts are used instead: FilesHave 2, fileFraction 0.5 and FilesNeed 4 give
        /// 0.625. A zero-size file shows as complete.
        /// </summary>
        private static void WC_NewDownload_DownloadProgressChanged(long bytesReceived, PatchItem patchItem, long completedBytes)
        {
            double fileFraction = patchItem.Filesize > 0 ? Math.Min(1, Math.Max(0,
                (double)bytesReceived / patchItem.Filesize)) : 1;
            double totalFraction = MainWindow.BytesNeed > 0 ? Math.Min(1, Math.Max(0,
                ((double)completedBytes + bytesReceived) / MainWindow.BytesNeed)) :
                (MainWindow.FilesHave + fileFraction) / Math.Max(1, MainWindow.FilesNeed);

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MainWindow.WPF.currentTitle.Text = "indiriliyor - " + patchItem.Filename;
                MainWindow.WPF.currentInfo.Text = Math.Round(fileFraction * 100) + "%";
                MainWindow.WPF.progressBarFile.Width = fileFraction * 579;

                MainWindow.WPF.fullInfo.Text = Math.Round(totalFraction * 100) + "%";
                MainWindow.WPF.progressBarFull.Width = totalFraction * 579;
            }));

        }
    }
}
