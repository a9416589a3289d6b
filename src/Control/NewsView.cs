/*
 * Shows a remote news page in a WebView2 browser inside a WPF Grid, with a status panel covering
 * the browser until a navigation succeeds. On Loaded, ReloadAsync first has ConfigureLoader
 * extract an embedded loader DLL, then builds the WebView2 environment and navigates.
 * NavigationStarting starts a 25-second timeout, and NavigationCompleted either hides the panel or
 * calls ScheduleRetry. Timeouts, failed navigations, setup errors and process failures all go
 * through ScheduleRetry, which backs off and can mark the browser to be rebuilt on the next
 * reload. The initializing flag stops reloads from overlapping, and disposed ends all work once
 * the control is unloaded.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Drawing.Color;

namespace DrariVex.Control
{
    /// <summary>
    /// News page rendered inside the patcher window.
    /// </summary>
    internal sealed class NewsView : Grid, IDisposable
    {
        /// <summary>
        /// Static and shared by every instance, and set only after the loader folder path is
        /// applied, so a failed ConfigureLoader runs again on the next reload.
        /// </summary>
        private static bool loaderConfigured;
        /// <summary>
        /// Back-off table indexed by failureCount - 1; once failureCount reaches the table length,
        /// every further retry reuses the last entry.
        /// </summary>
        private static readonly int[] retrySeconds = { 5, 15, 30, 60 };
        private readonly string pageUrl;
        private readonly string storageRoot;
        private WebView2CompositionControl browser;
        /// <summary>
        /// Kept across reloads so a retry only navigates again; it is cleared when the browser is
        /// recreated or the view is disposed.
        /// </summary>
        private CoreWebView2Environment environment;
        private readonly Border statusPanel;
        private readonly TextBlock statusText;
        private readonly DispatcherTimer loadTimeout;
        private readonly DispatcherTimer retryTimer;
        /// <summary>
        /// Consecutive failures, from 0 up to retrySeconds.Length; a successful load or a click on
        /// the panel resets it.
        /// </summary>
        private int failureCount;
        /// <summary>
        /// Set by ScheduleRetry or by a failed Stop, and consumed at the start of the next
        /// ReloadAsync.
        /// </summary>
        private bool recreateBrowser;
        private bool initializing;
        private bool disposed;

        internal bool IsShowingPage { get; private set; }
        internal string StatusText => statusText.Text;
        /// <summary>
        /// Null until EnsureCoreWebView2Async finishes and again after CloseBrowser.
        /// </summary>
        internal CoreWebView2 CoreWebView2 => browser?.CoreWebView2;

        internal NewsView(string url, string cacheRoot = null)
        {
            pageUrl = url;
            storageRoot = cacheRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ralnobex", "Patcher");
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 16, 18));
            ClipToBounds = true;
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // The browser is created before the status panel is added, so it sits at child index 0
            // and the panel draws over it in the same grid cell.
            CreateBrowser();
            statusText = new TextBlock
            {
                Text = "Haberler yükleniyor...",
                Foreground = System.Windows.Media.Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20),
                FontSize = 14
            };
            // The panel uses the grid's dark background so it fully hides the browser's white
            // default background.
            statusPanel = new Border { Background = Background, Child = statusText };
            Children.Add(statusPanel);
            retryTimer = new DispatcherTimer();
            // If a reload is still awaiting setup when the retry fires, the retry is re-armed to
            // poll every second instead of being dropped.
            retryTimer.Tick += async (sender, e) =>
            {
                retryTimer.Stop();
                if (initializing)
                {
                    retryTimer.Interval = TimeSpan.FromSeconds(1);
                    retryTimer.Start();
                }
                else await ReloadAsync();
            };
            // A click retries at once and resets the back-off, so the next failure waits 5 seconds
            // again.
            statusPanel.MouseLeftButtonUp += async (sender, e) =>
            {
                if (initializing) return;
                failureCount = 0;
                await ReloadAsync();
            };
            loadTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
            // The retry is scheduled before Stop is called, so a cancelled completion caused by
            // Stop finds retryTimer running and NavigationCompleted ignores it.
            loadTimeout.Tick += (sender, e) =>
            {
                loadTimeout.Stop();
                ScheduleRetry("Haberler zamanında yüklenemedi.", false);
                try { CoreWebView2?.Stop(); }
                catch (Exception stopFailure)
                {
                    LogDiagnostic("Stopping timed-out news navigation", stopFailure);
                    // A browser that cannot stop its navigation is replaced on the next reload.
                    recreateBrowser = true;
                }
            };
            Loaded += async (sender, e) => await ReloadAsync();
            // Disposal is permanent: ReloadAsync returns early once disposed, so a later Loaded
            // event shows nothing.
            Unloaded += (sender, e) => Dispose();
        }

        internal static bool IsWebAddress(string address)
        {
            return Uri.TryCreate(address, UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        private void CreateBrowser()
        {
            browser = new WebView2CompositionControl
            {
                AllowExternalDrop = false,
                DefaultBackgroundColor = Color.White
            };
            browser.NavigationStarting += NavigationStarting;
            browser.NavigationCompleted += NavigationCompleted;
            // Index 0 keeps a recreated browser under the status panel.
            Children.Insert(0, browser);
        }

        /// <summary>
        /// Handlers are detached before disposal so the old control can no longer call into this
        /// view. Any exception while detaching or disposing is only logged, and closing still
        /// finishes.
        /// </summary>
        private void CloseBrowser()
        {
            if (browser == null) return;
            browser.NavigationStarting -= NavigationStarting;
            browser.NavigationCompleted -= NavigationCompleted;
            try { if (browser.CoreWebView2 != null) browser.CoreWebView2.ProcessFailed -= ProcessFailed; }
            catch (Exception failure) { LogDiagnostic("Detaching failed news browser", failure); }
            Children.Remove(browser);
            try { browser.Dispose(); }
            catch (Exception disposeFailure) { LogDiagnostic("Closing news browser", disposeFailure); }
            browser = null;
        }

        internal async Task ReloadAsync()
        {
            // A second call during an awaited setup is ignored, not queued.
            if (disposed || initializing) return;
            retryTimer.Stop();
            loadTimeout.Stop();
            // An invalid address shows a fixed message and schedules no retry.
            if (!IsWebAddress(pageUrl))
            {
                ShowStatus("Haber sayfasının adresi geçersiz.");
                return;
            }
            initializing = true;
            ShowStatus("Haberler yükleniyor...");
            try
            {
                if (recreateBrowser)
                {
                    CloseBrowser();
                    environment = null;
                    CreateBrowser();
                    recreateBrowser = false;
                }
                // Setup runs once per browser instance; later reloads on the same browser only
                // navigate.
                if (browser.CoreWebView2 == null)
                {
                    // The loader folder must be set before the environment is created, so
                    // ConfigureLoader runs first.
                    ConfigureLoader(storageRoot);
                    LogDiagnostic("Creating news browser environment; OS=" +
                        Environment.OSVersion + "; x64=" + Environment.Is64BitProcess, null);
                    if (environment == null)
                        environment = await CoreWebView2Environment.CreateAsync(
                            null, Path.Combine(storageRoot, "BrowserData"));
                    // Dispose can run during either await and set browser to null, so each resume
                    // checks disposed before touching the browser.
                    if (disposed) return;
                    await browser.EnsureCoreWebView2Async(environment);
                    if (disposed) return;
                    LogDiagnostic("News browser initialized; runtime=" + environment.BrowserVersionString, null);
                    browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    // Pop-ups never open inside the view. Web addresses go to the default browser
                    // through OpenWebsite, and other addresses are silently dropped.
                    browser.CoreWebView2.NewWindowRequested += (sender, e) =>
                    {
                        e.Handled = true;
                        OpenWebsite(e.Uri);
                    };
                    browser.CoreWebView2.ProcessFailed += ProcessFailed;
                }
                // Navigate raises NavigationStarting, which starts the load timeout.
                browser.CoreWebView2.Navigate(pageUrl);
            }
            catch (Exception failure)
            {
                LogDiagnostic("Opening news browser", failure);
                loadTimeout.Stop();
                // Every setup failure requests a new browser for the next attempt; only the
                // message depends on whether the runtime is missing.
                string message = failure is WebView2RuntimeNotFoundException
                    ? "Haber ekranı için Microsoft Edge WebView2 Runtime kurulmalı."
                    : "Haber alanı açılamadı.";
                ScheduleRetry(message, true);
            }
            finally { initializing = false; }
        }

        /// <summary>
        /// A browser process exit needs a new browser. The render failures listed below reuse the
        /// current browser, and any other kind is only logged.
        /// </summary>
        private void ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            LogDiagnostic("News process failure: kind=" + e.ProcessFailedKind +
                "; reason=" + e.Reason + "; exit=" + e.ExitCode, null);
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    loadTimeout.Stop();
                    ScheduleRetry("Haber alanı kapandı.", true);
                    break;
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                    loadTimeout.Stop();
                    ScheduleRetry("Haberler yeniden yükleniyor.", false);
                    break;
            }
        }

        /// <summary>
        /// While a retry is pending, a later call can still set recreateBrowser, but it does not
        /// change the delay, the count or the message.
        /// </summary>
        private void ScheduleRetry(string message, bool replaceBrowser)
        {
            if (disposed) return;
            recreateBrowser |= replaceBrowser;
            if (retryTimer.IsEnabled) return;
            // For example, counts 0, 1, 2 and 3 become 1, 2, 3 and 4, giving 5, 15, 30 and 60
            // seconds; from 4 the count stays at 4 and the delay stays at 60.
            failureCount = Math.Min(failureCount + 1, retrySeconds.Length);
            int seconds = retrySeconds[failureCount - 1];
            retryTimer.Interval = TimeSpan.FromSeconds(seconds);
            ShowStatus(message + " " + seconds + " saniye sonra yeniden denenecek. " +
                "Şimdi denemek için buraya tıklayın.");
            LogDiagnostic("News retry scheduled: seconds=" + seconds +
                "; recreate=" + recreateBrowser, null);
            retryTimer.Start();
        }

        /// <summary>
        /// Each line goes to Trace and to news.log. Once the log passes 256 KiB it is copied over
        /// news.previous.log and emptied, and any file error is only traced.
        /// </summary>
        private void LogDiagnostic(string message, Exception exception = null)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
            if (exception != null) line += " HRESULT=0x" + exception.HResult.ToString("X8") +
                Environment.NewLine + exception;
            Trace.WriteLine(line);
            try
            {
                Directory.CreateDirectory(storageRoot);
                string path = Path.Combine(storageRoot, "news.log");
                if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                {
                    File.Copy(path, Path.Combine(storageRoot, "news.previous.log"), true);
                    File.WriteAllText(path, string.Empty);
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception logFailure)
            { Trace.WriteLine("News diagnostic log unavailable: " + logFailure.Message); }
        }

        private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Any navigation that is not HTTP or HTTPS is cancelled, including links clicked
            // inside the page.
            if (!IsWebAddress(e.Uri))
            {
                e.Cancel = true;
                return;
            }
            ShowStatus("Haberler yükleniyor...");
            // Stopping and then starting restarts the full 25 seconds for each new navigation.
            loadTimeout.Stop();
            loadTimeout.Start();
        }

        private void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (disposed) return;
            loadTimeout.Stop();
            // An HTTP error status counts as a failure even when the navigation itself succeeded.
            if (!e.IsSuccess || e.HttpStatusCode >= 400)
            {
                // This is the cancellation caused by the timeout's Stop; a retry is already
                // scheduled for it.
                if (retryTimer.IsEnabled &&
                    e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                LogDiagnostic("News navigation failed: http=" + e.HttpStatusCode +
                    "; status=" + e.WebErrorStatus, null);
                ScheduleRetry("Haberler yüklenemedi. İnternet bağlantınızı kontrol edin.", false);
                return;
            }
            // Success clears any pending retry and the back-off count before revealing the page.
            retryTimer.Stop();
            failureCount = 0;
            IsShowingPage = true;
            statusPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowStatus(string text)
        {
            if (disposed) return;
            // Any status message means the page is treated as not shown.
            IsShowingPage = false;
            statusText.Text = text;
            statusPanel.Visibility = Visibility.Visible;
        }

        private void OpenWebsite(string address)
        {
            if (!IsWebAddress(address)) return;
            // Shell execution opens the address in the system's default handler; if that fails, a
            // status message replaces the page.
            try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
            catch (Exception) { ShowStatus("Web sitesi açılamadı. İnternet bağlantınızı kontrol edin."); }
        }

        /// <summary>
        /// Writes the embedded WebView2Loader into the loader cache once per process.
        /// </summary>
        private static void ConfigureLoader(string cacheRoot)
        {
            // If loaderConfigured is already set, the DLL is not extracted again and the folder
            // path is not set again.
            if (loaderConfigured) return;
            if (IntPtr.Size != 8) throw new PlatformNotSupportedException("The patcher requires x64.");
            const string resourceName = "DrariVex.WebView2Loader.x64.dll";
            using (Stream resource = typeof(NewsView).Assembly.GetManifestResourceStream(resourceName))
            {
                if (resource == null) throw new FileNotFoundException("Embedded browser loader is missing.");
                byte[] bytes;
                using (MemoryStream buffer = new MemoryStream())
                {
                    resource.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
                string hash;
                using (SHA256 algorithm = SHA256.Create())
                    hash = BitConverter.ToString(algorithm.ComputeHash(bytes)).Replace("-", "");
                // The folder is named after the SHA-256 of the loader bytes, so different embedded
                // bytes get their own folder and an existing matching file is reused.
                string folder = Path.Combine(cacheRoot, "BrowserLoader", hash);
                Directory.CreateDirectory(folder);
                string dll = Path.Combine(folder, "WebView2Loader.dll");
                if (!File.Exists(dll))
                {
                    // CreateNew with FileShare.None throws if another writer creates the file
                    // first; that exception reaches ReloadAsync's catch and leads to a retry.
                    using (FileStream output = new FileStream(dll, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None)) output.Write(bytes, 0, bytes.Length);
                }
                CoreWebView2Environment.SetLoaderDllFolderPath(folder);
                loaderConfigured = true;
            }
        }

        /// <summary>
        /// Dispose can be called more than once; only the first call stops the timers, closes the
        /// browser and drops the environment.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            loadTimeout.Stop();
            retryTimer.Stop();
            CloseBrowser();
            environment = null;
        }
    }
}
