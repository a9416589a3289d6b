using DrariVex.Control;
using DrariVex.Model;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace DrariVex;

public class App : Application
{
	protected override void OnStartup(StartupEventArgs e)
	{
		if (SelfUpdate.TryRunHelper(e.Args, out var helperExitCode))
		{
			Shutdown(helperExitCode);
			return;
		}
		SelfUpdate.CleanupHelper(e.Args);
		try
		{
			if (!Program.WaitForPreviousInstance(e.Args))
			{
				MessageBox.Show("Önceki patcher kapatılamadı. Patcher'ı yeniden açın.", "Patcher güncellemesi", MessageBoxButton.OK, MessageBoxImage.Hand);
				Environment.Exit(1);
				return;
			}
			Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!);
		}
		catch (Exception ex)
		{
			MessageBox.Show("Patcher başlatılamadı.\n" + ex.Message, "Patcher güncellemesi", MessageBoxButton.OK, MessageBoxImage.Hand);
			Environment.Exit(1);
			return;
		}
		if (e.Args.Length == 2 && e.Args[0] == "--verify-interface")
			VerifyInterfaceAsync(Path.GetFullPath(e.Args[1]));
		else if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()!.Location)).Count() > 1)
			Environment.Exit(0);
		else
		{
			base.OnStartup(e);
			new MainWindow().Show();
		}
	}

	private async void VerifyInterfaceAsync(string outputRoot)
	{
		Directory.CreateDirectory(outputRoot);
		MainWindow? verificationWindow = null;
		try
		{
			verificationWindow = new MainWindow(verifyOnly: true, Path.Combine(outputRoot, "cache"));
			verificationWindow.ShowInTaskbar = false;
			verificationWindow.ShowActivated = false;
			verificationWindow.Opacity = 0.0;
			verificationWindow.Show();
			if (!Config.IsNewsEnabled())
			{
				bool disabledOverlayPassed = verificationWindow.newsFrame.Visibility == Visibility.Collapsed && !verificationWindow.IsNewsReady;
				File.WriteAllText(Path.Combine(outputRoot, "verification.txt"), (disabledOverlayPassed ? "PASS" : "FAIL") + "\r\n" + verificationWindow.patcherVersion.Text + "\r\nNews disabled; frame hidden: " + disabledOverlayPassed);
				verificationWindow.Close();
				Shutdown(disabledOverlayPassed ? 0 : 1);
				return;
			}
			Stopwatch loadTimer = Stopwatch.StartNew();
			while (!verificationWindow.IsNewsReady)
			{
				if (loadTimer.ElapsedMilliseconds > 30000) throw new InvalidOperationException("News load failed: " + verificationWindow.NewsStatus);
				await Task.Delay(100);
			}
			await Task.Delay(1500);
			var center = verificationWindow.newsContentHost.TransformToAncestor(verificationWindow.Grid).Transform(new Point(verificationWindow.newsContentHost.ActualWidth / 2.0, verificationWindow.newsContentHost.ActualHeight / 2.0));
			var hit = VisualTreeHelper.HitTest(verificationWindow.Grid, center).VisualHit;
			bool topMost = false;
			for (; hit != null; hit = VisualTreeHelper.GetParent(hit)) if (hit == verificationWindow.newsContentHost) topMost = true;
			if (!topMost) throw new InvalidOperationException("News is covered by another visual.");
			var render = new System.Windows.Media.Imaging.RenderTargetBitmap(1067, 655, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
			render.Render(verificationWindow.Grid);
			var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
			encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(render));
			using (var file = File.Create(Path.Combine(outputRoot, "patcher-window.png"))) encoder.Save(file);
			var frame = (FrameworkElement)verificationWindow.newsContentHost.Parent;
			var frameBounds = verificationWindow.newsContentHost.TransformToVisual(frame).TransformBounds(new Rect(new Size(verificationWindow.newsContentHost.ActualWidth, verificationWindow.newsContentHost.ActualHeight)));
			bool insideFrame = new Rect(new Size(frame.ActualWidth, frame.ActualHeight)).Contains(frameBounds);
			File.WriteAllText(Path.Combine(outputRoot, "verification.txt"), "PASS\r\n" + verificationWindow.patcherVersion.Text + "\r\nNews on top: true\r\n" + verificationWindow.NewsAddress + "\r\nNews area: " + verificationWindow.newsContentHost.ActualWidth + "x" + verificationWindow.newsContentHost.ActualHeight + "\r\nNews frame: " + frame.ActualWidth + "x" + frame.ActualHeight + "\r\nNews inside frame: " + insideFrame);
			verificationWindow.Close();
			Shutdown(0);
		}
		catch (Exception ex)
		{
			File.WriteAllText(Path.Combine(outputRoot, "verification.txt"), "FAIL\r\n" + ex);
			verificationWindow?.Close();
			Shutdown(1);
		}
	}

	[STAThread]
	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public static void Main()
	{
		new App().Run();
	}
}
