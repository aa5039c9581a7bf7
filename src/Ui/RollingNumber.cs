using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SoundManager.Ui;

/// <summary>
/// A rolling number readout: each changed digit rolls out of a narrow lane while the
/// outgoing digit slides away — vertical motion only.
/// </summary>
internal sealed class RollingNumber : StackPanel
{
	private const double Line = 26; // line box snapped to whole pixels; both digits always sit on it
	private readonly Brush ink;
	private readonly FontFamily face;
	private readonly List<Cell> cells = [];
	private readonly TextBlock suffix = new(); // the unit — part of the reading, not a rolling digit
	/// <summary>
	/// Sentinel for nothing shown yet; a first Set of int.MinValue itself is ignored.
	/// </summary>
	private int value = int.MinValue;

	public RollingNumber(FontFamily font, Brush foreground, string unit)
	{
		Orientation = Orientation.Horizontal;
		VerticalAlignment = VerticalAlignment.Center; // never stretch to the value's flow height
		face = font; ink = foreground;
		Style(suffix);
		suffix.Text = unit;
		suffix.Margin = new(5, 0, 0, 0);
		Children.Add(suffix);
	}

	private void Style(TextBlock t)
	{
		t.FontFamily = face;
		t.FontWeight = FontWeights.Bold;
		t.FontSize = 18;
		t.Foreground = ink;
		t.VerticalAlignment = VerticalAlignment.Center;
		t.HorizontalAlignment = HorizontalAlignment.Center;
		Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
	}

	private Cell Add(int at)
	{
		var cell = new Cell();
		Style(cell.A); Style(cell.B);
		cell.A.RenderTransform = cell.Ta;
		cell.B.RenderTransform = cell.Tb;
		cell.B.Opacity = 0;
		cell.Box.MinWidth = 11.5; // every digit has the same column in any string — no reflow while lanes move
		cell.Box.Children.Add(cell.A);
		cell.Box.Children.Add(cell.B);
		cells.Insert(at, cell);
		Children.Insert(at, cell.Box);
		return cell;
	}

	public void Set(int next, bool animate)
	{
		if (next == value) return;
		// Rising values roll upward: the new face enters from below and the old one leaves at the
		// top.
		var up = next > value;
		var first = value == int.MinValue;
		value = next;
		var text = next.ToString(CultureInfo.InvariantCulture);
		while (cells.Count < text.Length) Add(0).Digit = ' '; // a digit arrives → a lane opens at the left
		// Cells are removed from the left, so 100 → 99 drops the leading one. A minus sign takes a
		// cell as well.
		while (cells.Count > text.Length) { Children.RemoveAt(0); cells.RemoveAt(0); } // a digit leaves → it closes
		var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
		for (var i = 0; i < text.Length; i++)
		{
			var cell = cells[i];
			// An unchanged digit keeps its face and does not move.
			if (cell.Digit == text[i]) continue;
			cell.Digit = text[i];
			// The two faces take turns; BShown marks which one is visible now.
			var front = cell.BShown ? cell.A : cell.B;     // what appears
			var back = cell.BShown ? cell.B : cell.A;      // what is showing now
			var frontT = cell.BShown ? cell.Ta : cell.Tb;
			var backT = cell.BShown ? cell.Tb : cell.Ta;
			cell.BShown = !cell.BShown;
			front.Text = text[i].ToString();
			if (!animate || first)
			{
				// The first fill snaps.
				frontT.BeginAnimation(TranslateTransform.YProperty, null);
				backT.BeginAnimation(TranslateTransform.YProperty, null);
				front.BeginAnimation(UIElement.OpacityProperty, null);
				back.BeginAnimation(UIElement.OpacityProperty, null);
				frontT.Y = 0; front.Opacity = 1; back.Opacity = 0;
				continue;
			}
			var travel = up ? Line : -Line;
			var time = TimeSpan.FromMilliseconds(300);
			// The rightmost digit starts first; each position to the left waits 28 ms more, so
			// three digits start at 56, 28 and 0 ms.
			var stagger = TimeSpan.FromMilliseconds((text.Length - 1 - i) * 28);
			frontT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(travel, 0, time) { EasingFunction = ease, BeginTime = stagger });
			backT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -travel, time) { EasingFunction = ease, BeginTime = stagger });
			front.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { BeginTime = stagger });
			// Starts from the current opacity, so an interrupted fade does not jump.
			back.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(back.Opacity, 0, TimeSpan.FromMilliseconds(160)) { BeginTime = stagger });
		}
	}

	private sealed class Cell
	{
		public readonly Grid Box;
		public readonly TextBlock A, B;
		public readonly TranslateTransform Ta = new(), Tb = new();
		public bool BShown;
		public char Digit;

		public Cell()
		{
			// The lane is exactly one line high; faces moved by ±Line are clipped out of view.
			Box = new Grid { Height = Line, ClipToBounds = true }; // both faces inside this line; the lane clips the flight
			A = new(); B = new();
		}
	}
}
