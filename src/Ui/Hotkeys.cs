/*
 * Hotkeys registers key combinations against a hidden message-only window and runs the matching
 * action when that window gets a hotkey message for the stored id. VolumeKeys installs a Windows
 * hook at construction. While Enabled is set, it swallows three specific key codes and reports
 * them through Pressed as +1, -1 or 0. Both classes release their native registrations in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace SoundManager.Ui;

/// <summary>Global hotkeys registered through RegisterHotKey; delivers WM_HOTKEY through a hidden zero-size window.</summary>
internal sealed class Hotkeys : IDisposable
{
	private readonly HwndSource source;
	private readonly Dictionary<int, Action> actions = [];
	private const int ModNoRepeat = 0x4000;
	private int nextId = 1;

	public Hotkeys()
	{
		// The zero-size window with style 0 exists only to own the hotkey registrations and
		// receive their messages.
		source = new(new HwndSourceParameters("SoundManagerHotkeys") { Width = 0, Height = 0, WindowStyle = 0 });
		source.AddHook(Hook);
	}

	private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		// wParam carries the id that Add registered, so it selects the stored action.
		if (msg == 0x0312 /*WM_HOTKEY*/ && actions.TryGetValue(wParam.ToInt32(), out var action))
		{
			handled = true;
			action();
		}
		return 0;
	}

	public void Clear()
	{
		foreach (var id in actions.Keys) Native.UnregisterHotKey(source.Handle, id);
		actions.Clear();
	}

	public bool Add(string? combo, Action action)
	{
		if (!Parse(combo, out var mods, out var vk)) return false;
		// An id is consumed even when registration fails. Clear does not reset nextId, so ids are
		// never reused.
		var id = nextId++;
		// Every combination gets the no-repeat flag added. If registration fails, for example
		// because another program holds the combination, no action is stored and false is
		// returned.
		if (!Native.RegisterHotKey(source.Handle, id, mods | ModNoRepeat, vk)) return false;
		actions[id] = action;
		return true;
	}

	private static bool Parse(string? combo, out uint mods, out uint vk)
	{
		mods = 0; vk = 0;
		if (string.IsNullOrWhiteSpace(combo)) return false;
		// Modifier names, including the German spellings, OR their bits together. The last
		// non-modifier part sets vk. For example, "Ctrl+Shift+1" gives mods 0x6, and "1" becomes
		// "D1", the digit-row key.
		foreach (var raw in combo.Split('+'))
		{
			var part = raw.Trim();
			switch (part.ToLowerInvariant())
			{
				case "ctrl" or "strg" or "control": mods |= 0x2; continue;
				case "alt": mods |= 0x1; continue;
				case "shift" or "umschalt": mods |= 0x4; continue;
				case "win": mods |= 0x8; continue;
			}
			if (part.Length == 1 && char.IsDigit(part[0])) part = "D" + part; // Ctrl+1 = digit row
			if (!Enum.TryParse<Key>(part, true, out var key)) return false;
			vk = (uint)KeyInterop.VirtualKeyFromKey(key);
		}
		// A combination needs both a key and at least one modifier, so "A" or "Ctrl" alone fails.
		return vk != 0 && mods != 0;
	}

	/// <summary>
	/// The registrations are removed first, because UnregisterHotKey needs the window handle that
	/// source.Dispose destroys.
	/// </summary>
	public void Dispose() { Clear(); source.Dispose(); }
}

/// <summary>
/// Hardware media keys (volume up/down, mute) while enabled: the native flyout is
/// swallowed and the step is applied instead.
/// </summary>
internal sealed class VolumeKeys : IDisposable
{
	[DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
	[DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
	[DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
	private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

	/// <summary>
	/// The delegate is kept in a field so it stays reachable while native code holds a pointer to
	/// it.
	/// </summary>
	private readonly HookProc proc;
	private IntPtr hook;
	public bool Enabled;
	/// <summary>Fired once per press: direction +1 / -1, 0 for mute; already swallowed.</summary>
	public Action<int>? Pressed;

	public VolumeKeys()
	{
		proc = Callback;
		// Thread id 0 makes the hook apply to all threads on the desktop, not only this process.
		hook = SetWindowsHookEx(13, proc, GetModuleHandle(null), 0);
	}

	private IntPtr Callback(int code, IntPtr wParam, IntPtr lParam)
	{
		// A negative code must be passed on untouched, as is the rule for Windows hooks.
		if (code >= 0 && Enabled)
		{
			// This reads the first 32-bit field of the structure that lParam points to, which
			// holds the virtual-key code.
			var vk = Marshal.ReadInt32(lParam);
			if (vk is 0xAF or 0xAE or 0xAD)
			{
				var message = wParam.ToInt32();
				if (message is 0x0100 or 0x0104)
				{
					// Subscriber exceptions are swallowed so they never unwind into the native
					// callback.
					try { Pressed?.Invoke(vk == 0xAF ? 1 : vk == 0xAE ? -1 : 0); } catch { }
				}
				// Returning nonzero blocks the key for both press and release. Only the two listed
				// message values fire Pressed, so it fires once per press.
				return new(1);
			}
		}
		return CallNextHookEx(hook, code, wParam, lParam);
	}

	public void Dispose()
	{
		if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
	}
}
