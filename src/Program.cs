/*
 * Static actions behind the window buttons and startup. They launch the config and game
 * executables from the current folder, open links, start the download threads, hand off to
 * self-update and wait for a previous instance to exit. Missing files and launch errors are
 * reported in message boxes.
 */
using DrariVex.Control;
using DrariVex.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace DrariVex;

internal class Program
{
	public static void Config_EXE()
	{
		if (!File.Exists(Functions.GetCurrentFolder() + Config.GetConfigFile()))
		{
			MessageBox.Show(Config.GetConfigFile() + " yapılandırma ayarı bulunamadı", "Hata", MessageBoxButton.OK, MessageBoxImage.Hand);
			return;
		}
		try
		{
			new Process
			{
				StartInfo = 
				{
					FileName = Functions.GetCurrentFolder() + Config.GetConfigFile()
				}
			}.Start();
		}
		catch (Exception ex)
		{
			MessageBox.Show(Config.GetConfigFile() + " başlatılamadı.\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Hand);
		}
	}

	public static void Files_Thread()
	{
		new Thread(DownloadFiles.WC_DownloadFiles).Start();
	}

	public static void newsThread()
	{
		new Thread(NewsSystem.loadNews).Start();
	}

	public static void Patchlist_Thread()
	{
		new Thread(CreatePatchlist.WC_DownloadPatchlist).Start();
	}

	public static void SelfUpgrade(string patcherPath, string newPath, long expectedSize, string expectedHash)
	{
		SelfUpdate.Start(patcherPath, newPath, expectedSize, expectedHash);
		// The process exits as soon as SelfUpdate.Start returns.
		Environment.Exit(0);
	}

	public static void Self()
	{
		// Start a new process from the same path that this program is called from
		Process.Start(Assembly.GetExecutingAssembly().Location);
	}

	/// <summary>
	/// Returns true when there is no "--wait-for-process" flag, or when the given process no longer
	/// exists. It returns false for a missing or non-numeric id, an id of zero or less, or this
	/// process's own id. Otherwise it waits up to 30 seconds and reports whether that process
	/// exited.
	/// </summary>
	internal static bool WaitForPreviousInstance(string[] args)
	{
		if (args.Length == 0 || args[0] != "--wait-for-process")
			return true;
		if (args.Length != 2 || !int.TryParse(args[1], out int processId) || processId <= 0 || processId == Process.GetCurrentProcess().Id)
			return false;
		Process previous;
		try { previous = Process.GetProcessById(processId); }
		catch (ArgumentException) { return true; }
		using (previous)
			return previous.WaitForExit(30000);
	}

	public static void Start_EXE()
	{
		if (!File.Exists(Functions.GetCurrentFolder() + Config.GetStartFile()))
		{
			MessageBox.Show(Config.GetStartFile() + " yapılandırma ayarı bulunamadı", "Hata", MessageBoxButton.OK, MessageBoxImage.Hand);
			return;
		}
		try
		{
			DateTime now = DateTime.Now;
			// The token is the lowercase MD5 of the private key followed by year, day of month and
			// hour, as in "Y-D-H" with no padding. It changes every hour and ignores the month.
			string token = Functions.CreateMD5Hash(Config.getPrivateKey() + now.Year.ToString() + "-" + now.Day + "-" + now.Hour).ToLower();
			new Process
			{
				StartInfo = 
				{
					FileName = Functions.GetCurrentFolder() + Config.GetStartFile(),
					Arguments = token
				}
			}.Start();
			if (Config.isCLoseOnStart())
			{
				Environment.Exit(0);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(Config.GetStartFile() + " başlatılamadı.\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Hand);
		}
	}

	public static void URL(string? Link, string? type = null)
	{
		// A null or empty link opens nothing, and a message appears only when a type name was
		// passed.
		if (Link != null && Link != "")
		{
			Process.Start(Link);
		}
		else
		{
			if (type != null)
				MessageBox.Show("\"" + type + "\" yapılandırma ayarı bulunamadı", "Hata", MessageBoxButton.OK, MessageBoxImage.Hand);
		}
	}
}
