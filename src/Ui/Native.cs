/*
 * Wraps user32, dwmapi and shcore calls for the windows in this UI. The wrappers apply dark
 * styling, set extended-style bits, look up a monitor's DPI scale and position a window in device
 * pixels. Each window method calls EnsureHandle first, so it also works before the window is
 * shown.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SoundManager.Ui;

internal static class Native
{
	[DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
	[DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
	[DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);
	[DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
	[DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
	[DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);

	/// <summary>Dark caption, rounded or square corners and a subtle border color.</summary>
	public static void StyleDark(Window w, bool round)
	{
		// EnsureHandle creates the native window if needed, so the DWM attributes can be set
		// before the window first appears.
		var h = new WindowInteropHelper(w).EnsureHandle();
		var on = 1;
		DwmSetWindowAttribute(h, 20, ref on, 4);        // immersive dark mode
		var corners = round ? 2 : 1;
		DwmSetWindowAttribute(h, 33, ref corners, 4);   // DWMWCP_ROUND / DONOTROUND
		var border = 0x35_2F_2A;                        // subtle, BGR
		DwmSetWindowAttribute(h, 34, ref border, 4);    // DWMWA_BORDER_COLOR
	}

	private const int GwlExStyle = -20;
	private const int WsExNoActivate = 0x8000000;
	private const int WsExToolWindow = 0x80;
	private const int WsExTransparent = 0x20;
	private const uint MonitorDefaultToNearest = 2;

	[DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
	[DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
	[DllImport("user32.dll")] private static extern nint MonitorFromPoint(System.Drawing.Point pt, uint flags);

	/// <summary>The window is an overlay: it never takes focus, stays out of the alt-tab list and lets clicks through.</summary>
	public static void MakeGhost(Window w)
	{
		var h = new WindowInteropHelper(w).EnsureHandle();
		// This is a read-modify-write: the existing extended style is kept and the three bits are
		// ORed in.
		SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExNoActivate | WsExToolWindow | WsExTransparent);
	}

	public static void HideFromAltTab(Window w)
	{
		var h = new WindowInteropHelper(w).EnsureHandle();
		// Only the tool-window bit is set, so unlike MakeGhost the window still activates and
		// receives clicks.
		SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExToolWindow);
	}

	/// <summary>Scale factor of the monitor under a physical-pixel point.</summary>
	public static double ScaleAt(System.Drawing.Point px)
	{
		try
		{
			var monitor = MonitorFromPoint(px, MonitorDefaultToNearest);
			// A zero result is success. The horizontal DPI divided by 96 is the scale, so 144 DPI
			// gives 1.5. On failure or an exception the scale falls back to 1.
			if (GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0) return dpiX / 96.0;
		}
		catch { }
		return 1;
	}

	public static void MoveToPixels(Window w, int x, int y)
	{
		var h = new WindowInteropHelper(w).EnsureHandle();
		// The size arguments are ignored because of NOSIZE, and the insert-after handle is ignored
		// because of NOZORDER. x and y are physical pixels.
		SetWindowPos(h, 0, x, y, 0, 0, 0x0001 /*NOSIZE*/ | 0x0004 /*NOZORDER*/ | 0x0010 /*NOACTIVATE*/);
	}
}
