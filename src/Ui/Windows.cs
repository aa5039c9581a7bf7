/*
 * WebWindow hosts a WebView2 page that is served from the local wwwroot folder under a virtual
 * host name. All windows share one browser environment, and each window initializes its view once.
 * Page messages arrive through WebMessage, and Tell posts JSON back to the page. MainWindow uses
 * custom chrome and hides instead of closing unless Quitting is set. PopupWindow is topmost, hides
 * when it loses focus, takes its height from the page and places itself in device pixels by the
 * monitor's scale.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SoundManager.Core;

namespace SoundManager.Ui;

internal class WebWindow : Window
{
	/// <summary>
	/// The view's default background matches the window Background, so the area shows the same
	/// color before the page paints.
	/// </summary>
	protected readonly WebView2 View = new() { DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 15, 17, 19) };
	protected readonly Grid Root = new();

	private readonly string page;
	private readonly int port;
	private readonly string token;
	/// <summary>
	/// This is static, so every WebWindow awaits the same environment task with its user data
	/// folder under Store.Dir.
	/// </summary>
	private static Task<CoreWebView2Environment>? environment;
	private Task? init;

	public event Action<string>? WebMessage;

	public WebWindow(string page, int port, string token)
	{
		this.page = page; this.port = port; this.token = token;
		WindowStyle = WindowStyle.None;
		Background = new SolidColorBrush(Color.FromRgb(15, 17, 19));
		Root.Children.Add(View);
		Content = Root;
		try { Icon = App.WindowIcon(); } catch { }
	}

	/// <summary>
	/// The task is cached, so concurrent and later callers share a single Init. A faulted Init also
	/// stays cached.
	/// </summary>
	public Task EnsureReady() => init ??= Init();

	private async Task Init()
	{
		environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Store.Dir, "WebView2"));
		var env = await environment;

		await View.EnsureCoreWebView2Async(env);
		var core = View.CoreWebView2;
		core.SetVirtualHostNameToFolderMapping("app.soundmanager", Path.Combine(AppContext.BaseDirectory, "wwwroot"),
			CoreWebView2HostResourceAccessKind.Allow);
		var s = core.Settings;
		s.AreDefaultContextMenusEnabled = false;
		s.AreDevToolsEnabled = false;
		s.IsStatusBarEnabled = false;
		s.IsZoomControlEnabled = false;
		s.IsPinchZoomEnabled = false;
		s.IsSwipeNavigationEnabled = false;
		s.AreBrowserAcceleratorKeysEnabled = false;
		s.IsGeneralAutofillEnabled = false;
		s.IsPasswordAutosaveEnabled = false;
		s.IsNonClientRegionSupportEnabled = true;

		// This script runs at the start of every document, before the page's own scripts, and
		// exposes port and token as window.SM_API.
		await core.AddScriptToExecuteOnDocumentCreatedAsync($"window.SM_API={{port:{port},token:'{token}'}};");
		core.WebMessageReceived += (_, e) =>
		{
			try { WebMessage?.Invoke(e.TryGetWebMessageAsString()); } catch { }
		};
		// Marking the request handled suppresses every new browser window.
		core.NewWindowRequested += (_, e) => e.Handled = true;
		core.NavigationStarting += (_, e) =>
		{
			// Any navigation outside the virtual host is cancelled.
			if (!e.Uri.StartsWith("https://app.soundmanager/")) e.Cancel = true;
		};
		var initialPage = Environment.GetEnvironmentVariable("SOUNDMANAGER_PAGE");
		// The query is added only for index.html. Each '+' in the variable becomes '&', so
		// "devices+tab=2" gives ?page=devices&tab=2.
		core.Navigate($"https://app.soundmanager/{page}" +
			(page == "index.html" && !string.IsNullOrEmpty(initialPage) ? $"?page={initialPage.Replace("+", "&")}" : ""));
	}

	/// <summary>Loads the frontend in an off-screen window, so the first real open is instant.</summary>
	public async Task Prewarm()
	{
		var left = Left; var top = Top; var activate = ShowActivated;
		// The window is shown without activation at -30000, far off-screen, while the view
		// initializes. Its position and activation setting are restored after Hide.
		ShowActivated = false; Left = Top = -30000; Show();
		try { await EnsureReady(); } catch { }
		Hide(); Left = left; Top = top; ShowActivated = activate;
	}

	public void Tell(string json)
	{
		// Before initialization CoreWebView2 is null, and nothing is sent.
		try { View.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
	}
}

internal sealed class MainWindow : WebWindow
{
	public bool Quitting;

	public MainWindow(int port, string token) : base("index.html", port, token)
	{
		Title = "SoundManager";
		Width = 1360; Height = 900; MinWidth = 1000; MinHeight = 640;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// Caption height 0 and no glass frame leave the title bar to the page. Only the 6-pixel
		// resize border stays native.
		WindowChrome.SetWindowChrome(this, new()
		{
			CaptionHeight = 0, ResizeBorderThickness = new(6),
			GlassFrameThickness = new(0), CornerRadius = new(0), UseAeroCaptionButtons = false
		});
		View.Margin = new(4);
		StateChanged += (_, _) =>
		{
			View.Margin = WindowState == WindowState.Maximized ? new(7) : new(4);
			Tell($"{{\"type\":\"window\",\"maximized\":{(WindowState == WindowState.Maximized ? "true" : "false")}}}");
		};
		SourceInitialized += (_, _) => Native.StyleDark(this, round: true);
		Loaded += async (_, _) =>
		{
			try { await EnsureReady(); }
			catch (Exception e) { MessageBox.Show(Lang.T("Die Oberfläche konnte nicht geladen werden:\n", "The interface could not be loaded:\n") + e.Message, "SoundManager"); }
		};
		// Closing only hides the window unless Quitting has been set.
		Closing += (_, e) => { if (!Quitting) { e.Cancel = true; Hide(); } };
		WebMessage += Message;
	}

	public void Reveal()
	{
		Show();
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
		Activate();
		Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);
	}

	private void Message(string m)
	{
		// These page messages drive minimize, maximize-toggle and hide.
		if (m == "win:min") WindowState = WindowState.Minimized;
		else if (m == "win:max") WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
		else if (m == "win:close") Hide();
	}
}

internal sealed class PopupWindow : WebWindow
{
	private readonly bool atTray;
	private DateTime hiddenAt;

	public PopupWindow(string page, int port, string token, double width, double height, bool atTray) : base(page, port, token)
	{
		this.atTray = atTray;
		Title = atTray ? "SoundManager Tray" : "SoundManager Overlay";
		Width = width; Height = height; // device-independent; converted with the target monitor's scale
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		Topmost = true;
		Background = new SolidColorBrush(Color.FromRgb(17, 20, 23));
		View.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 17, 20, 23);
		SourceInitialized += (_, _) => { Native.StyleDark(this, round: true); Native.HideFromAltTab(this); };
		// Hide exactly when focus leaves.
		Deactivated += (_, _) => { if (IsVisible) { hiddenAt = DateTime.UtcNow; Hide(); } };
		WebMessage += m =>
		{
			if (m == "popup:hide") { hiddenAt = DateTime.UtcNow; Hide(); return; }
			// "popup:height:" is 13 characters, so AsSpan(13) is the number. Heights are clamped
			// to 120..900, so "popup:height:1000" gives 900.
			if (m != null && m.StartsWith("popup:height:") && double.TryParse(m.AsSpan(13), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h))
			{
				Height = Math.Max(120, Math.Min(900, h));
				if (IsVisible) Place();
				SyncView();
			}
		};
	}

	public void Toggle()
	{
		if (IsVisible) { Hide(); return; }
		// A click that just hid the popup by taking its focus must not re-open it.
		if ((DateTime.UtcNow - hiddenAt).TotalMilliseconds < 250) return;
		Place();
		Show();
		Activate();
		Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);
		// Initialization is not awaited here, so the popup can show before its page is ready.
		EnsureReady();
		SyncView();
		Tell("{\"type\":\"shown\"}");
	}

	private void SyncView()
	{
		// The work is deferred at Render priority so layout reflects the new size before WebView2
		// repositions its native window.
		Dispatcher.BeginInvoke(new Action(() =>
		{
			try { UpdateLayout(); View.UpdateWindowPos(); } catch { }
		}), System.Windows.Threading.DispatcherPriority.Render);
	}

	private void Place()
	{
		var cursor = System.Windows.Forms.Cursor.Position;
		// The tray popup always uses the primary screen's work area. The overlay uses the screen
		// under the cursor.
		var area = (atTray ? System.Windows.Forms.Screen.PrimaryScreen! : System.Windows.Forms.Screen.FromPoint(cursor)).WorkingArea;
		// Positions are device pixels; the window's DIP size scales per monitor.
		var scale = Native.ScaleAt(new(area.Left + area.Width / 2, area.Top + area.Height / 2));
		var px = (int)(Width * scale);
		var py = (int)(Height * scale);
		const int marginDip = 12;
		var margin = (int)(marginDip * scale);
		// The default position is the bottom-right corner minus the margin. For example, at scale
		// 1.5 a width of 360 gives px = 540 and margin = 18. With Right = 2560, x is 2002.
		int x = area.Right - px - margin, y = area.Bottom - py - margin;
		if (!atTray)
		{
			// The overlay centers horizontally on the cursor and sits with the cursor a third of
			// the way down. Math.Max keeps the upper bound at or above the lower one, because
			// Math.Clamp throws when the window is larger than the work area.
			x = Math.Clamp(cursor.X - px / 2, area.Left + margin, Math.Max(area.Left + margin, area.Right - px - margin));
			y = Math.Clamp(cursor.Y - py / 3, area.Top + margin, Math.Max(area.Top + margin, area.Bottom - py - margin));
		}
		Native.MoveToPixels(this, x, y);
	}
}
