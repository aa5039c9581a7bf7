/*
 * Runs a borderless, transparent WPF window that installs or removes SoundManager through Setup.
 * Each screen is rebuilt inside one StackPanel, body: Header clears it and adds the close control,
 * logo, title and subtitle, then the screen appends its own rows. Checkboxes and the device picker
 * write into one shared Setup.Options. Run executes the install or removal on a worker thread and
 * passes Report to Setup as a progress callback, which animates the bar on the dispatcher. After a
 * short pause, Run shows either the done screen or an error screen. The working flag blocks a
 * second Run, and it blocks the header's close, while work is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using SoundManager.Core;
using Path = System.Windows.Shapes.Path;

namespace SoundManager;

internal sealed class SetupWindow : Window
{
    /// <summary>
    /// Lime is the accent for primary buttons, checked boxes, selected picker dots and the progress
    /// bar. OnLime is the dark colour for text and ticks drawn on top of lime.
    /// </summary>
    static readonly Color Lime = Color.FromRgb(0xC9, 0xF9, 0x03);
    static readonly Color OnLime = Color.FromRgb(0x13, 0x16, 0x08);
    static readonly Color Panel = Color.FromRgb(0x11, 0x14, 0x17);
    static readonly Color Raised = Color.FromRgb(0x1D, 0x21, 0x25);
    static readonly Color Line = Color.FromRgb(0x2A, 0x2F, 0x35);
    static readonly Color Text = Color.FromRgb(0xF3, 0xF0, 0xE9);
    static readonly Color Mute = Color.FromRgb(0xA3, 0xA8, 0xAE);
    /// <summary>
    /// WPF reads the comma-separated list as a fallback chain, so Segoe UI is used where the
    /// Variable Display face is not installed.
    /// </summary>
    static readonly FontFamily Display = new("Segoe UI Variable Display, Segoe UI");

    void TitleDrag(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } }

    /// <summary>
    /// Fixed at construction; it picks the first screen and the wording of the progress header in
    /// Run.
    /// </summary>
    readonly bool uninstall;
    readonly StackPanel body = new();
    /// <summary>
    /// Shared by the checkbox callbacks and SinkPicker, and read by Setup.Install when the install
    /// button runs.
    /// </summary>
    readonly Setup.Options options = new();
    /// <summary>
    /// Defaults to keeping settings; the removal checkbox updates it, and Setup.Uninstall receives
    /// it.
    /// </summary>
    bool keepSettings = true;
    /// <summary>
    /// True from the start of Run until its completion callback on the dispatcher, after the delay.
    /// </summary>
    bool working;
    /// <summary>
    /// Stays null until Run builds the progress screen, so Report does nothing before then.
    /// </summary>
    Border? bar;
    TextBlock? stepText;
    /// <summary>
    /// The last fraction reported, which the next bar animation starts from.
    /// </summary>
    double shown;

    public SetupWindow(bool uninstall)
    {
        this.uninstall = uninstall;
        // The language comes from saved settings only if config.json exists; otherwise Lang.Use
        // gets null. Any exception while loading is swallowed, so a broken config cannot stop
        // setup from opening.
        try { Lang.Use(File.Exists(System.IO.Path.Combine(Store.Dir, "config.json")) ? Store.Load().Settings.Language : null); } catch { }
        Title = uninstall ? Lang.T("SoundManager entfernen", "Remove SoundManager") : "SoundManager Setup";
        WindowStyle = WindowStyle.None;
        // WPF allows a transparent window only with WindowStyle.None, so only the rounded card and
        // its shadow are drawn.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Width = 520;
        // The width is fixed and the height follows the content, so each new screen resizes the
        // window vertically.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Display;
        Foreground = new SolidColorBrush(Text);
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        try { Icon = App.WindowIcon(); } catch { }

        // The 28-unit margin is transparent window area around the card, where the drop shadow is
        // drawn (blur 40, offset 12 straight down, since direction 270 points down).
        var card = new Border
        {
            Margin = new Thickness(28),
            CornerRadius = new CornerRadius(30),
            Background = new SolidColorBrush(Panel),
            BorderBrush = new SolidColorBrush(Line),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(32, 22, 32, 30),
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 12, Direction = 270, Opacity = 0.55, Color = Colors.Black },
        };
        // Pressing anywhere on the card drags the window. DragMove throws unless the left button
        // is down, hence the check and the empty catch. Controls mark their presses handled, so
        // clicking them does not start a drag.
        card.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } };
        card.Child = body;
        Content = card;

        // Entrance: easeOutBack.
        card.RenderTransformOrigin = new Point(0.5, 0.5);
        // The card stays at 94% size until Loaded starts the animations; the origin of 0.5, 0.5
        // makes it grow from the centre.
        var scale = new ScaleTransform(0.94, 0.94);
        card.RenderTransform = scale;
        Loaded += (_, _) =>
        {
            // Amplitude 0.4 makes the scale overshoot slightly past 1 before settling. The fade
            // takes 220 ms, about half of the 420 ms scale.
            var back = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = back });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = back });
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        };

        if (uninstall) ShowUninstall(); else ShowWelcome();
    }

    /// <summary>
    /// Builds a wrapping text block with its own brush. Line height is 1.4 times the size, so 14.5
    /// gives 20.3. Callers that need a single line change TextWrapping afterwards.
    /// </summary>
    TextBlock T(string text, double size, Color color, FontWeight? weight = null, Thickness? margin = null) => new()
    {
        Text = text, FontSize = size, Foreground = new SolidColorBrush(color),
        FontWeight = weight ?? FontWeights.Normal, Margin = margin ?? new Thickness(0), TextWrapping = TextWrapping.Wrap,
        LineHeight = size * 1.4,
    };

    /// <summary>
    /// Returns a Border that acts as a button: lime with dark text when primary, the raised grey
    /// with light text otherwise.
    /// </summary>
    Border Button(string text, bool primary, Action click)
    {
        // Each button gets its own brush, so Tint can animate this button's colour without
        // touching any other.
        var bg = new SolidColorBrush(primary ? Lime : Raised);
        var b = new Border
        {
            Height = 52, CornerRadius = new CornerRadius(18), Background = bg,
            Cursor = Cursors.Hand, Padding = new Thickness(22, 0, 22, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        var st = new ScaleTransform(1, 1);
        b.RenderTransform = st;
        b.Child = new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(primary ? OnLime : Text), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Animates from the brush's current colour to the target over 140 ms, so a quick leave
        // after enter reverses smoothly.
        void Tint(Color c) => bg.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(c, TimeSpan.FromMilliseconds(140)));
        void Squash(double v)
        {
            // One animation is shared by both axes so they stay equal. The BackEase gives a small
            // bounce: 0.96 on press, back to 1 on release or leave.
            var a = new DoubleAnimation(v, TimeSpan.FromMilliseconds(120)) { EasingFunction = new BackEase { Amplitude = 0.6, EasingMode = EasingMode.EaseOut } };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }
        // Per-button state captured by the handlers below.
        bool pressed = false;
        b.MouseEnter += (_, _) => Tint(primary ? Color.FromRgb(0xD8, 0xFF, 0x3A) : Color.FromRgb(0x30, 0x36, 0x3C));
        // Leaving clears pressed, so a press that drags off the button and comes back does not
        // click on release.
        b.MouseLeave += (_, _) => { Tint(primary ? Lime : Raised); Squash(1); pressed = false; };
        // Handled keeps the press from reaching the card's drag handler.
        b.MouseLeftButtonDown += (_, e) => { Squash(0.96); pressed = true; e.Handled = true; };
        // The click fires on release over the button, and only after a press on it: a release
        // left over from a press elsewhere (a list that closed under the pointer) does nothing.
        b.MouseLeftButtonUp += (_, e) => { Squash(1); if (pressed) { pressed = false; click(); } };
        return b;
    }

    /// <summary>
    /// value is this row's own copy. It flips on each press and reaches the caller only through
    /// changed, so the caller's field is never read again after construction.
    /// </summary>
    Border Check(string title, string? sub, bool value, Action<bool> changed)
    {
        // A checkbox, not a sentence with a switch stuck to the end of it.
        // The box is the control, so it sits at the trailing edge where a
        // control goes, and the whole row is clickable. Filled lime with a
        // dark tick when on, an outlined empty box when off. No animation.
        var box = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2), VerticalAlignment = VerticalAlignment.Center,
        };
        // The tick is drawn in a 24 by 24 box. The -2 margin offsets the 2-unit border, so the
        // path covers the box's full outer area.
        var tick = new Path
        {
            Data = Geometry.Parse("M5,12 L10,17 L19,7"),
            Stroke = new SolidColorBrush(OnLime),
            StrokeThickness = 2.6, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Width = 24, Height = 24, Margin = new Thickness(-2),
        };
        box.Child = tick;

        // Replaces both brushes on every call. The tick is hidden rather than collapsed.
        void Paint()
        {
            box.Background = new SolidColorBrush(value ? Lime : Colors.Transparent);
            box.BorderBrush = new SolidColorBrush(value ? Lime : Color.FromRgb(0x5A, 0x61, 0x6A));
            tick.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
        Paint();

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(T(title, 14.5, Text, FontWeights.SemiBold));
        if (sub != null) labels.Children.Add(T(sub, 12.5, Mute));
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(labels);
        Grid.SetColumn(box, 1);
        row.Children.Add(box);

        var bg = new Border
        {
            Background = new SolidColorBrush(Raised), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 10, 16, 10), MinHeight = 56,
            Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand, Child = row,
        };
        // Toggles on the press itself, unlike Button, which waits for the release. Handled stops
        // the window drag.
        bg.MouseLeftButtonDown += (_, e) => { value = !value; Paint(); changed(value); e.Handled = true; };
        return bg;
    }

    /// <summary>
    /// The pass-through device picker: a selected device with a chevron that
    /// rolls down the list of active playback devices.
    /// </summary>
    Border SinkPicker()
    {
        // Index 0 is the "none" entry with an empty Id, so the list is never empty even if
        // enumeration fails.
        var items = new List<(string Id, string Label)> { ("", Lang.T("Keines, später wählen", "None, choose later")) };
        string? current = null;

        try
        {
            if (File.Exists(System.IO.Path.Combine(Store.Dir, "config.json")))
                current = Store.Load().Settings.SinkDeviceId;
            // The enumerator is disposed when the try block ends. A failure anywhere in the block
            // keeps the entries already added.
            using var enumerator = new MMDeviceEnumerator();
            string? windowsDefault = null;
            // If the default endpoint cannot be read, windowsDefault stays null and no device is
            // excluded.
            try { windowsDefault = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID; } catch { }
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // The current Windows default is left out unless it is already the chosen one.
                if (d.ID != windowsDefault || d.ID == current) items.Add((d.ID, d.FriendlyName));
            }
        }
        catch { }

        // FindIndex returns -1 for a saved Id that is no longer active, and Math.Max turns that
        // into 0 ("none"). With no saved Id it searches for the empty Id, which also gives 0.
        int cur = Math.Max(0, items.FindIndex(i => i.Id == (current ?? "")));
        // Set now, so Install gets the preselected device even if the list is never opened.
        options.SinkDeviceId = items[cur].Id;

        var value = T(items[cur].Label, 13, Text, FontWeights.SemiBold, null);
        value.TextTrimming = TextTrimming.CharacterEllipsis;
        value.TextWrapping = TextWrapping.NoWrap;
        // The 190-unit cap with an ellipsis keeps a long device name on one line beside the
        // labels.
        value.MaxWidth = 190;
        value.VerticalAlignment = VerticalAlignment.Center;
        var chevron = new Path
        {
            Data = Geometry.Parse("M1,1 L5,5 L9,1"), Stroke = new SolidColorBrush(Mute),
            StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Width = 10, Height = 6, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        // Toggle rotates the chevron 180 degrees, so it points up while the list is open.
        var turn = new RotateTransform(0);
        chevron.RenderTransform = turn;

        var sel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        sel.Children.Add(value);
        sel.Children.Add(chevron);
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(T(Lang.T("Zwischengerät", "Pass-through device"), 14.5, Text, FontWeights.SemiBold));
        labels.Children.Add(T(Lang.T("Für Equalizer und mehrere Ausgänge", "For equalizer and multiple outputs"), 12.5, Mute));
        var bar = new Grid { MinHeight = 36 };
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(labels);
        Grid.SetColumn(sel, 1);
        bar.Children.Add(sel);

        // Starts collapsed. The negative side margins let the item hover backgrounds reach 8 units
        // into the card row's padding.
        var list = new StackPanel { Margin = new Thickness(-8, 10, -8, 0), Visibility = Visibility.Collapsed };
        var lift = new TranslateTransform(0, -6);
        list.RenderTransform = lift;

        var dots = new List<Border>();
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        bool open = false;

        // Opening makes the list visible, fades it in and slides it from 6 units above. Closing
        // collapses it at once, with only the chevron animating back.
        void Toggle()
        {
            open = !open;
            turn.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(open ? 180 : 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            if (!open) { list.Visibility = Visibility.Collapsed; return; }
            list.Visibility = Visibility.Visible;
            list.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-6, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        }

        for (int i = 0; i < items.Count; i++)
        {
            // C# shares one for-loop variable across iterations, so each closure needs its own
            // copy; otherwise every item would read items.Count.
            int index = i;
            var dot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(i == cur ? Lime : Color.FromRgb(0x3A, 0x40, 0x47)), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            dots.Add(dot);
            var text = T(items[i].Label, 13.5, Text);
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.TextWrapping = TextWrapping.NoWrap;
            text.VerticalAlignment = VerticalAlignment.Center;
            var dockPanel = new DockPanel();
            // The text is added last and fills the DockPanel's remaining width, so trimming
            // happens against the row width.
            DockPanel.SetDock(dot, Dock.Left);
            dockPanel.Children.Add(dot);
            dockPanel.Children.Add(text);
            var item = new Border
            {
                Height = 40, CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 0, 12, 0),
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
                Child = dockPanel,
            };
            item.MouseEnter += (_, _) => item.Background = new SolidColorBrush(Color.FromRgb(0x26, 0x2B, 0x30));
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            // Handled matters here: otherwise the press would also reach the outer row's handler,
            // Toggle would run twice and the list would reopen. This handler stores the Id,
            // updates the shown label and dots, then closes the list.
            item.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                options.SinkDeviceId = items[index].Id;
                value.Text = items[index].Label;
                for (int j = 0; j < dots.Count; j++) dots[j].Background = new SolidColorBrush(j == index ? Lime : Color.FromRgb(0x3A, 0x40, 0x47));
                Toggle();
            };
            list.Children.Add(item);
        }

        // The hint is the list's last child, so it is visible only while the list is open.
        var hint = T(Lang.T("Nimm ein Gerät, an dem nichts hängt, zum Beispiel eine ungenutzte digitale Ausgabe. Solange SoundManager läuft, ist es das Windows-Standardgerät.", "Pick a device with nothing attached, for example an unused digital output. While SoundManager runs, it is the Windows default device."), 12, Mute, null, new Thickness(12, 8, 12, 2));
        list.Children.Add(hint);

        var stack = new StackPanel();
        stack.Children.Add(bar);
        stack.Children.Add(list);
        var bg = new Border
        {
            Background = new SolidColorBrush(Raised), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 10, 16, 10), MinHeight = 56,
            Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand, Child = stack,
        };
        // A press anywhere in the row outside an item, including on the hint, opens or closes the
        // list.
        bg.MouseLeftButtonDown += (_, e) => { e.Handled = true; Toggle(); };
        return bg;
    }

    /// <summary>
    /// Every screen starts here, so earlier controls, including a previous progress bar, are
    /// dropped from body.
    /// </summary>
    void Header(string title, string sub)
    {
        body.Children.Clear();
        var closeGlyph = new TextBlock
        {
            Text = "\uE8BB",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 11,
            Foreground = new SolidColorBrush(Mute),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The negative right margin pushes the close button into the card's right padding, nearer
        // the corner.
        var close = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(12),
            Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, -14, 0), Cursor = Cursors.Hand,
            Child = closeGlyph,
        };
        close.MouseEnter += (_, _) => close.Background = new SolidColorBrush(Raised);
        close.MouseLeave += (_, _) => close.Background = Brushes.Transparent;
        // Ignored while Run's work is in progress, so the window cannot close mid-install or
        // mid-removal.
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; if (!working) Close(); };
        body.Children.Add(close);

        var mark = new Image
        {
            Width = 84, Height = 84, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-6, 0, 0, 10),
        };
        // If the logo resource cannot be loaded, the image is left empty rather than failing the
        // screen.
        try { mark.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")); } catch { }
        RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
        body.Children.Add(mark);
        body.Children.Add(new TextBlock { Text = title, FontSize = 34, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Text) });
        body.Children.Add(T(sub, 14.5, Mute, null, new Thickness(0, 6, 0, 22)));
    }

    void ShowWelcome()
    {
        Header("SoundManager", Lang.T("Jede App auf das richtige Gerät. Installiert sich nur für dich, ohne Administratorrechte.", "Every app on the right device. Installs for you only, no administrator rights needed."));
        // Without a payload, the screen offers only a note and a close button.
        if (!Setup.HasPayload)
        {
            body.Children.Add(T(Lang.T("Dieser Build enthält kein Installationspaket.", "This build contains no installation package."), 14, Mute));
            body.Children.Add(Button(Lang.T("Schließen", "Close"), false, Close));
            return;
        }
        body.Children.Add(Check(Lang.T("Mit Windows starten", "Start with Windows"), Lang.T("Läuft leise im Tray mit", "Runs quietly in the tray"), options.Autostart, v => options.Autostart = v));
        body.Children.Add(Check(Lang.T("Verknüpfung auf dem Desktop", "Shortcut on the desktop"), null, options.Desktop, v => options.Desktop = v));
        body.Children.Add(SinkPicker());
        // The Stream Deck option is offered only when Setup reports Stream Deck support.
        if (Setup.HasStreamDeck)
            body.Children.Add(Check(Lang.T("Stream-Deck-Plugin installieren", "Install the Stream Deck plugin"), Lang.T("Die Stream-Deck-App startet dabei kurz neu", "The Stream Deck app restarts briefly"), options.StreamDeck, v => options.StreamDeck = v));
        // Shows options.Dir as it is when the screen is built.
        body.Children.Add(T(Lang.T("Ziel: ", "Target: ") + options.Dir, 12, Mute, null, new Thickness(2, 6, 0, 18)));
        // The label reads Update or Install depending on whether the installed exe exists when the
        // screen is built.
        body.Children.Add(Button(File.Exists(Setup.InstalledExe) ? Lang.T("Aktualisieren", "Update") : Lang.T("Installieren", "Install"), true, () =>
        {
            Run(() => Setup.Install(options, Report), ShowDone);
        }));
    }

    void ShowUninstall()
    {
        Header(Lang.T("Entfernen?", "Remove?"), Lang.T("SoundManager, seine Verknüpfungen und das Stream-Deck-Plugin werden gelöscht.", "SoundManager, its shortcuts and the Stream Deck plugin will be deleted."));
        body.Children.Add(Check(Lang.T("Profile und Einstellungen behalten", "Keep profiles and settings"), Lang.T("Für eine spätere Neuinstallation", "For installing again later"), keepSettings, v => keepSettings = v));
        var row = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // Three columns: cancel, a 10-unit gap, then remove, each button stretching to half the
        // remaining width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var cancel = Button(Lang.T("Abbrechen", "Cancel"), false, Close);
        // keepSettings is read when the worker runs. By then Run's Header has already removed the
        // checkbox, so the value can no longer change.
        var ok = Button(Lang.T("Entfernen", "Remove"), true, () => Run(() => Setup.Uninstall(keepSettings, Report), () =>
        {
            Header(Lang.T("Entfernt", "Removed"), Lang.T("SoundManager ist nicht mehr auf diesem PC.", "SoundManager is no longer on this PC."));
            // The install directory is handed to Setup for later removal only when the window
            // closes after a successful removal, by this button or the header's close.
            Closed += (_, _) => Setup.RemoveInstallDirLater();
            body.Children.Add(Button(Lang.T("Schließen", "Close"), true, Close));
        }));
        Grid.SetColumn(ok, 2);
        row.Children.Add(cancel);
        row.Children.Add(ok);
        body.Children.Add(row);
    }

    void Run(Action work, Action done)
    {
        // Stops a second click from starting a second run while one is in progress.
        if (working) return;
        working = true;
        Header(uninstall ? Lang.T("Wird entfernt", "Removing") : Lang.T("Wird installiert", "Installing"), Lang.T("Das dauert nur einen Moment.", "This only takes a moment."));

        // ClipToBounds keeps the lime fill inside the rounded track. The fill starts at zero
        // width.
        var track = new Border { Height = 12, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Raised), ClipToBounds = true };
        bar = new Border { Height = 12, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Lime), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        track.Child = bar;
        stepText = T("", 13, Mute, null, new Thickness(2, 12, 0, 8));
        body.Children.Add(track);
        body.Children.Add(stepText);
        shown = 0;

        // The work runs on the thread pool. Any exception is captured instead of escaping the
        // task, then handed to the dispatcher to show.
        Task.Run(() =>
        {
            Exception? error = null;
            try { work(); } catch (Exception e) { error = e; }
            Dispatcher.BeginInvoke(async () =>
            {
                // The 450 ms wait outlasts Report's 380 ms bar animation, so the last step
                // finishes drawing before Header replaces the screen.
                await Task.Delay(450);
                // Cleared before either result screen, so the header's close works again.
                working = false;
                if (error != null)
                {
                    // The exception's message becomes the subtitle, under a generic title.
                    Header(Lang.T("Das hat nicht geklappt", "That did not work"), error.Message);
                    body.Children.Add(Button(Lang.T("Schließen", "Close"), false, Close));
                }
                else done();
            });
        });
    }

    /// <summary>
    /// Called by Setup on the worker thread. The bar animates from the last fraction to the new
    /// one, as a share of the track width. For example, with a 400-unit track, going from 0.25 to
    /// 0.5 animates the width from 100 to 200.
    /// </summary>
    void Report(double fraction, string step)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (bar == null) return;
            // The bar's parent is the track, so the full width is measured each time Report runs.
            double full = ((FrameworkElement)bar.Parent).ActualWidth;
            bar.BeginAnimation(WidthProperty, new DoubleAnimation(shown * full, fraction * full, TimeSpan.FromMilliseconds(380)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            shown = fraction;
            stepText!.Text = step;
        });
        // Sleeps the calling thread, the worker in Run, for 220 ms after queuing the update, so
        // consecutive steps stay visible long enough to read.
        System.Threading.Thread.Sleep(220);
    }

    void ShowDone()
    {
        Header(Lang.T("Fertig", "Done"), Lang.T("SoundManager ist installiert. Beim ersten Start zeigt dir eine kurze Tour alles Wichtige.", "SoundManager is installed. On the first start a short tour shows you everything that matters."));
        body.Children.Add(Button(Lang.T("SoundManager starten", "Start SoundManager"), true, () =>
        {
            // Starts the installed exe through the shell. A failed start is ignored, and the
            // window closes either way.
            try { Process.Start(new ProcessStartInfo(System.IO.Path.Combine(options.Dir, "SoundManager.exe")) { UseShellExecute = true }); } catch { }
            Close();
        }));
    }
}
