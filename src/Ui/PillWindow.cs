using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SoundManager.Core;

namespace SoundManager.Ui;

/// <summary>
/// The small display above the taskbar: a profile switch, the microphone state or a volume
/// step. It never takes focus and lets every click through.
/// </summary>
internal sealed class PillWindow : Window
{
	private static readonly Color Lime = Color.FromRgb(0xC9, 0xF9, 0x03);
	private static readonly Color Panel = Color.FromRgb(0x11, 0x14, 0x17);
	private static readonly Color Raised = Color.FromRgb(0x2A, 0x2F, 0x35);
	private static readonly Color Text = Color.FromRgb(0xF3, 0xF0, 0xE9);
	private static readonly Color Mute = Color.FromRgb(0xA3, 0xA8, 0xAE);
	private static readonly FontFamily Face = new("Segoe UI Variable Display, Segoe UI");
	private const double TrackWidth = 160;
	/// <summary>A volume step stays this long; it has no setting of its own.</summary>
	private const double VolumeSeconds = 1.5;

	private readonly TextBlock caption = new() { FontSize = 12.5, Margin = new(0, 0, 0, 2) };
	private readonly TextBlock line = new() { FontSize = 17, FontWeight = FontWeights.Bold };
	private readonly StackPanel volume = new() { Orientation = Orientation.Horizontal };
	private readonly Border fill = new() { Height = 6, CornerRadius = new(3), HorizontalAlignment = HorizontalAlignment.Left };
	private readonly RollingNumber percent;
	private readonly DispatcherTimer hide = new();

	public PillWindow()
	{
		WindowStyle = WindowStyle.None;
		// Transparency lets the rounded card float without a frame.
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		ShowActivated = false;
		Focusable = false;
		Topmost = true;
		SizeToContent = SizeToContent.WidthAndHeight;
		FontFamily = Face;
		caption.Foreground = new SolidColorBrush(Mute);
		line.Foreground = new SolidColorBrush(Text);

		var track = new Border
		{
			Width = TrackWidth, Height = 6, CornerRadius = new(3), VerticalAlignment = VerticalAlignment.Center,
			Background = new SolidColorBrush(Raised), Child = fill, Margin = new(0, 0, 14, 0),
		};
		percent = new RollingNumber(Face, new SolidColorBrush(Text), "%");
		volume.Children.Add(track);
		volume.Children.Add(percent);

		var body = new StackPanel();
		body.Children.Add(caption);
		body.Children.Add(line);
		body.Children.Add(volume);
		Content = new Border
		{
			CornerRadius = new(22), Padding = new(24, 12, 24, 14), MinWidth = 220,
			Background = new SolidColorBrush(Color.FromArgb(0xF2, Panel.R, Panel.G, Panel.B)),
			BorderBrush = new SolidColorBrush(Raised), BorderThickness = new(1), Child = body,
		};
		SourceInitialized += (_, _) => Native.MakeGhost(this);
		hide.Tick += (_, _) => FadeOut();
	}

	/// <summary>A line of text, with a smaller title above it when one is given.</summary>
	public void Announce(string text, double seconds, string? title = null)
	{
		caption.Text = title ?? "";
		caption.Visibility = title == null ? Visibility.Collapsed : Visibility.Visible;
		line.Text = text;
		line.Visibility = Visibility.Visible;
		volume.Visibility = Visibility.Collapsed;
		Present(seconds);
	}

	/// <summary>The device's name over a bar and its percentage; the digits roll while the pill stays up.</summary>
	public void ShowVolume(string device, float level, bool muted)
	{
		bool rolling = IsVisible && volume.Visibility == Visibility.Visible;
		caption.Text = muted ? device + " · " + Lang.T("stumm", "muted") : device;
		caption.Visibility = Visibility.Visible;
		line.Visibility = Visibility.Collapsed;
		volume.Visibility = Visibility.Visible;
		level = Math.Clamp(level, 0, 1);
		fill.Width = TrackWidth * level;
		fill.Background = new SolidColorBrush(muted ? Mute : Lime);
		percent.Set((int)Math.Round(level * 100), rolling);
		Present(VolumeSeconds);
	}

	private void Present(double seconds)
	{
		hide.Stop();
		if (!IsVisible) { Opacity = 0; Show(); }
		UpdateLayout();
		// Centred above the taskbar of the primary screen.
		var area = SystemParameters.WorkArea;
		Left = area.Left + (area.Width - ActualWidth) / 2;
		Top = area.Bottom - ActualHeight - 40;
		BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
		hide.Interval = TimeSpan.FromSeconds(Math.Max(0.5, seconds));
		hide.Start();
	}

	private void FadeOut()
	{
		hide.Stop();
		var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
		// A new message during the fade restarts the timer, and the pill then stays.
		fade.Completed += (_, _) => { if (!hide.IsEnabled) Hide(); };
		BeginAnimation(OpacityProperty, fade);
	}
}
