/*
 * Main launcher window whose constructor clears the old version, builds the UI, sets AutoPatch,
 * stores itself in the static WPF field and disables the start button until ReadyForStart enables
 * it. Unless it runs in verify-only mode, it also starts the patchlist download thread. Patch
 * progress and status live in public static fields. News is shown in a NewsView that ShowNews
 * creates only when the frame is first shown, and LoadNewsPage discards that view so a fresh one
 * is built.
 */
using DrariVex.Control;
using DrariVex.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DrariVex;

public partial class MainWindow : Window
{
	/********* Standard **********/
	public static bool SelfUpgrade;

	public static bool InProgress;

	public static bool AutoPatch;

	public static bool IsPatched;

	public static bool IsReady;

	public static List<PatchItem> Patchlist;

	public static string PatcherHash;

	public static long BytesHave;

	public static long BytesNeed;

	public static int FilesHave;

	public static int FilesNeed;

	public static double BytesHaveOld;

	public static double BytesHaveAtm;

	public static string news1;

	public static string news2;

	public static string news3;

	public static MainWindow WPF;
	private NewsView? newsView;
	private string? newsCacheRoot;


	public MainWindow() : this(false, null)
	{
	}

	/// <summary>
	/// verifyOnly skips the patchlist thread and keeps the news frame visible even when news is set
	/// to appear on update, and cacheRoot is handed on to the news view.
	/// </summary>
	internal MainWindow(bool verifyOnly, string? cacheRoot)
	{
		Functions.ClearOldVersion();
		InitializeComponent();
		AutoPatch = true;
		WPF = this;
		btn_start.IsEnabled = false;
		patcherVersion.Text = "v" + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
		if (Config.IsNewsOnUpdate() && !verifyOnly)
			newsFrame.Visibility = Visibility.Collapsed;
		LoadNewsPage(cacheRoot);
		if (!verifyOnly) Program.Patchlist_Thread();
		DataContext = this;
		new PicWarpper();
	}

	private void BtnClose(object sender, MouseButtonEventArgs e)
	{
		Environment.Exit(0);
	}

	private void BtnConfig(object sender, MouseButtonEventArgs e)
	{
		Program.Config_EXE();
	}

	private void BtnDiscord(object sender, MouseButtonEventArgs e)
	{
		Program.URL(Config.getDiscord(), "Discord");
	}

	private void BtnHome(object sender, MouseButtonEventArgs e)
	{
		Program.URL(Config.getHomepage(), "Homepage");
	}

	private void BtnNewsToggle(object sender, MouseButtonEventArgs e) => ShowNews(newsFrame.Visibility != Visibility.Visible);

	private void BtnMinimize(object sender, MouseButtonEventArgs e)
	{
		WindowState = WindowState.Minimized;
	}

	/// <summary>
	/// With no work in progress, a click reruns the patchlist download when AutoPatch is false, or
	/// launches the game otherwise. The constructor sets AutoPatch to true, so a click launches the
	/// game unless other code clears it.
	/// </summary>
	private void BtnStartMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (!InProgress)
		{
			if (!AutoPatch)
			{
				Program.Patchlist_Thread();
			}
			else
			{
				Program.Start_EXE();
			}
		}
	}

	private void BtnVoteForCoins(object sender, MouseButtonEventArgs e)
	{
		Program.URL(Config.getVoteForCoins(), "Vote4Coins");
	}

	private void ImgBgMouseLeftDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState == MouseButtonState.Pressed)
		{
			DragMove();
		}
	}

	private void LinkOnRequestNavigate(object sender, RequestNavigateEventArgs e)
	{
		Process.Start(e.Uri.ToString());
	}

	public void ReadyForStart()
	{
		// Goes through the static WPF field, so it enables the button on the window built most
		// recently.
		WPF.btn_start.IsEnabled = true;
	}

	/// <summary>
	/// False while no news view exists, for example when news is disabled or the frame has never
	/// been shown.
	/// </summary>
	internal bool IsNewsReady => newsView?.IsShowingPage == true;
	internal string NewsStatus => newsView?.StatusText ?? "not created";
	internal string NewsAddress => newsView.CoreWebView2.Source;
	/// <summary>
	/// When news is disabled, both the frame and its toggle are hidden. Otherwise any existing view
	/// is disposed, and ShowNews is called with the current visibility: a visible frame gets a new
	/// view at once, and a hidden one stays empty until toggled.
	/// </summary>
	public void LoadNewsPage(string? cacheRoot = null)
	{
		if (!Config.IsNewsEnabled())
		{
			newsFrame.Visibility = Visibility.Collapsed;
			newsToggle.Visibility = Visibility.Collapsed;
			return;
		}
		// A null cacheRoot keeps the root stored by an earlier call.
		if (cacheRoot is not null) newsCacheRoot = cacheRoot;
		newsView?.Dispose();
		newsView = null;
		newsContentHost.Content = null;
		ShowNews(newsFrame.Visibility == Visibility.Visible);
	}

	internal void ShowNews(bool show)
	{
		if (!Config.IsNewsEnabled()) return;
		newsFrame.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		newsToggleText.Text = show ? "Haberleri gizle" : "Haberleri göster";
		// Hiding the frame keeps the view alive, so showing it again reuses the same page.
		if (show && newsView is null)
		{
			newsView = new NewsView(Config.GetNews(), newsCacheRoot);
			newsContentHost.Content = newsView;
		}
	}
}
