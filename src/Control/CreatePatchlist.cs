/*
 * Fetches the server patch list, checks it, and drives the check phase of patching through shared
 * static fields on MainWindow. The patcher's own entry is split off and updated first through
 * DownloadFiles.DownloadSelfUpdate. Only after that are the remaining entries filtered into
 * MainWindow.Patchlist. An empty result marks the client ready and may start it, while a non-empty
 * one shows the download view and hands control to Program.Files_Thread. Any exception clears the
 * ready flags and reports the failure in a message box on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using DrariVex.Model;
using Newtonsoft.Json;

namespace DrariVex.Control
{
    class CreatePatchlist
    {
        /// <summary>
        /// Switches the UI from the checking view to the per-file and total progress view. It goes
        /// through the dispatcher so it can be called from a non-UI thread.
        /// </summary>
        private static void ShowDownloadState()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MainWindow.WPF.checkClientTitle.Visibility = Visibility.Hidden;
                MainWindow.WPF.checkClientInfo.Visibility = Visibility.Hidden;
                MainWindow.WPF.progressBarFileMask.Visibility = Visibility.Visible;
                MainWindow.WPF.progressBarFileBg.Visibility = Visibility.Visible;
                MainWindow.WPF.currentTitle.Visibility = Visibility.Visible;
                MainWindow.WPF.currentInfo.Visibility = Visibility.Visible;
                MainWindow.WPF.fullTitle.Visibility = Visibility.Visible;
                MainWindow.WPF.fullInfo.Visibility = Visibility.Visible;
            }));
        }

        public static void WC_DownloadPatchlist()
        {
            // These are process-wide settings, applied before the download so its connection uses
            // TLS 1.2 and skips the 100-continue handshake.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            // Marks a run in progress and clears the ready and patched flags until the check
            // finishes.
            MainWindow.InProgress = true;
            MainWindow.IsReady = false;
            MainWindow.IsPatched = false;

            try
            {
                string patchlist = PatchHttp.DownloadString(Config.GetPatchlist());

                var items = JsonConvert.DeserializeObject<List<PatchItem>>(patchlist);
                // A null list, such as one parsed from a JSON body of null, is rejected before
                // validation so the later code can rely on having a list.
                if (items == null)
                    throw new InvalidDataException("Sunucunun güncelleme listesi boş veya geçersiz.");
                Functions.ValidatePatchlist(items);

                MainWindow.FilesHave = 0;
                MainWindow.FilesNeed = items.Count;
                // Entries whose resolved path equals the running executable are the patcher's own
                // file. Paths are compared ignoring case, as Windows paths are.
                string patcherPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                List<PatchItem> patcherItems =
                    items.Where(item => string.Equals(Functions.ResolvePatchPath(item.Filename),
                        patcherPath, StringComparison.OrdinalIgnoreCase)).ToList();
                // At most one patcher entry is allowed. It must be a download of positive size and
                // never a delete, because the self-update needs a real file to verify and install.
                if (patcherItems.Count > 1)
                    throw new InvalidDataException("Yama listesinde patcher birden fazla kez bulunuyor.");
                if (patcherItems.Any(item => item.Delete != 0 || item.Filesize <= 0))
                    throw new InvalidDataException("Yama listesindeki patcher kaydı silme işlemi içeremez veya boş olamaz.");

                Application.Current.Dispatcher.Invoke<string>(new Func<string>(() => MainWindow.WPF.checkClientTitle.Text = "Patcher kontrol ediliyor..."));
                // GetPatchlist is awaited synchronously. When its result holds the patcher entry,
                // only that first element goes through the self-update download.
                var toUpdate = Functions.GetPatchlist(patcherItems).GetAwaiter().GetResult();
                if (toUpdate.Count > 0)
                {
                    ShowDownloadState();
                    // False means the download failed and Download has already shown the error, so
                    // checking stops here.
                    if (!DownloadFiles.DownloadSelfUpdate(toUpdate[0])) return;
                }

                MainWindow.FilesHave = patcherItems.Count;
                MainWindow.FilesNeed = items.Count;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow.WPF.checkClientTitle.Text = "Dosyalar kontrol ediliyor...";
                    MainWindow.WPF.checkClientTitle.Visibility = Visibility.Visible;
                    MainWindow.WPF.checkClientInfo.Visibility = Visibility.Visible;
                }));
                // The remaining entries, without the patcher, are checked, and the result becomes
                // the list the download phase works from.
                MainWindow.Patchlist = Functions.GetPatchlist(
                    items.Except(patcherItems).ToList()).GetAwaiter().GetResult();

                // The counters are zeroed because Download recomputes the byte and file totals
                // from MainWindow.Patchlist itself.
                MainWindow.BytesHave = 0;
                MainWindow.BytesNeed = 0;

                MainWindow.FilesHave = 0;
                MainWindow.FilesNeed = 0;

                MainWindow.IsReady = true;

                // With nothing left to download, the UI shows 100% and the client is marked
                // patched. Unless AutoPatch is on, the client is then started through
                // Program.Start_EXE.
                if (MainWindow.Patchlist.Count == 0)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MainWindow.WPF.readyInfo.Visibility = Visibility.Visible;

                        MainWindow.WPF.checkClientInfo.Text = "100%";
                        MainWindow.WPF.progressBarFull.Width = 579;
                        MainWindow.WPF.ReadyForStart();
                    }));

                    MainWindow.IsPatched = true;
                    MainWindow.InProgress = false;

                    if (!MainWindow.AutoPatch)
                        DrariVex.Program.Start_EXE();
                }
                else
                {
                    if (Config.IsNewsOnUpdate())
                        Application.Current.Dispatcher.Invoke(new Action(() => MainWindow.WPF.ShowNews(true)));

                    ShowDownloadState();
                    DrariVex.Program.Files_Thread();
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the client neither ready nor patched. Because Invoke waits
                // for the message box, InProgress stays set until the user dismisses it.
                MainWindow.IsReady = false;
                MainWindow.IsPatched = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow.WPF.readyInfo.Visibility = Visibility.Hidden;
                    MainWindow.WPF.checkClientTitle.Text = "Güncelleme listesi alınamadı.";
                    MainWindow.WPF.checkClientInfo.Text = "";
                    MainWindow.WPF.progressBarFull.Width = 0;
                    MessageBox.Show("Güncelleme listesi alınamadı. İnternet bağlantınızı kontrol edip patcher'ı yeniden açın.\n" + ex.Message,
                        "Patcher güncellemesi", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                MainWindow.InProgress = false;
            }
        }
    }
}
