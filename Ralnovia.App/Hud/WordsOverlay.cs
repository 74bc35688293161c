using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Ralnovia.Core.Hud;
using Ralnovia.Platform.Input;
using Forms = System.Windows.Forms;

namespace Ralnovia.App.Hud;

/// <summary>
/// 話している言葉を出す字幕窓: 上に状態（点と一言）、下に言葉。枠なし・最前面で、押しても
/// 書き込み先の窓からフォーカスを奪わない。ドラッグで動かし、右下のつまみで大きさを変えられ、
/// 離したときに <see cref="Dropped"/> が枠（と大きさを変えたかどうか）を伴って上がる。
/// 見た目と置き場所は <see cref="HudLook"/> と <see cref="HudPlacement"/> に従う。UI スレッドで使うこと。
/// </summary>
public sealed class WordsOverlay
{
    public enum Status { Listening, Preparing, Processing }

    private readonly Window _window;
    private readonly Border _panel;
    private readonly Ellipse _dot;
    private readonly TextBlock _status;
    private readonly TextBlock _words;
    private readonly Thumb _grip;
    private HudLook _look;

    /// <summary>ドラッグで動かした/つまみで大きさを変えたあと。枠と、大きさを変えたかどうか。</summary>
    public event Action<Rect, bool>? Dropped;

    public WordsOverlay(HudLook look)
    {
        _look = look;
        _panel = new Border { Margin = new Thickness(10) };
        _window = NewWindow(_panel);
        _dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 };
        var statusRow = new StackPanel { Orientation = Orientation.Horizontal };
        statusRow.Children.Add(_dot);
        statusRow.Children.Add(_status);

        // 言葉は折り返して下に寄せる。あふれたら古い行から見えなくなる。
        _words = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom };
        var wordsArea = new Grid { ClipToBounds = true };
        wordsArea.Children.Add(_words);

        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetValue(TextBlock.TextProperty, "\u25E2");
        glyph.SetValue(TextBlock.FontSizeProperty, 9.0);
        // A transparent background, rather than none, keeps the whole glyph box hit-testable for
        // the grip.
        glyph.SetValue(TextBlock.BackgroundProperty, Brushes.Transparent);
        // The glyph follows the grip's Foreground, which Dress sets to the ink color.
        glyph.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        _grip = new Thumb
        {
            Template = new ControlTemplate(typeof(Thumb)) { VisualTree = glyph },
            Cursor = Cursors.SizeNWSE, Opacity = 0.5,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        };
        _grip.DragDelta += (_, e) =>
        {
            // The minimum width scales with the look (360 at scale 1.5), while the minimum height
            // is a fixed 56.
            _window.Width = Math.Max(240 * _look.Scale, _window.Width + e.HorizontalChange);
            _window.Height = Math.Max(56, _window.Height + e.VerticalChange);
        };
        _grip.DragCompleted += (_, e) =>
        {
            // DragCompleted also fires on a plain click, so only a real change reports a drop.
            if (e.HorizontalChange != 0 || e.VerticalChange != 0) Dropped?.Invoke(Frame(_window), true);
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(wordsArea, 1);
        // The grip spans both rows and sits at the bottom right, over the corner of the words
        // area.
        Grid.SetRowSpan(_grip, 2);
        grid.Children.Add(statusRow);
        grid.Children.Add(wordsArea);
        grid.Children.Add(_grip);

        _panel.Child = grid;
        // The Thumb marks its own mouse-down as handled, so pressing the grip resizes the window
        // instead of moving it.
        DragToMove(_window, _panel, () => Dropped?.Invoke(Frame(_window), false));
        Dress();
    }

    /// <summary>見た目。変えると塗り直し、出ていれば置き直す。</summary>
    public HudLook Look
    {
        get => _look;
        set
        {
            _look = value;
            Dress();
            // A hidden window is placed on its next Show instead.
            if (_window.IsVisible) Place();
        }
    }

    public void Show(Status status, string statusText, string text)
    {
        _status.Text = statusText;
        _words.Text = text;
        _dot.Fill = Brush(status switch
        {
            Status.Listening => HudColor.RecordingDot(_look.LightPanel),
            Status.Preparing => HudColor.Warning(_look.LightPanel),
            _ => Ink(_look),
        });
        Pulse(_dot, status != Status.Listening);
        // Once the window is shown, only its contents change, so a window the user has dragged or
        // resized stays put.
        if (_window.IsVisible) return;
        Place();
        _window.Show();
    }

    public void Hide() => _window.Hide();

    private void Dress()
    {
        var scale = _look.Scale;
        Dress(_panel, _look);
        _panel.Padding = new Thickness(14 * scale, 8 * scale, 14 * scale, 10 * scale);
        _dot.Width = _dot.Height = 8 * scale;
        _dot.Margin = new Thickness(0, 0, 6 * scale, 0);
        _status.FontSize = 12 * scale;
        _words.FontSize = 17 * scale;
        _status.Foreground = _words.Foreground = _grip.Foreground = Brush(Ink(_look));
    }

    private void Place()
    {
        var (area, pointer) = Where(_look, _window);
        var (width, height) = HudPlacement.Size(_look, area.Width, area.Height);
        var (x, y) = HudPlacement.Origin(_look, area.Left, area.Top, area.Width, area.Height,
            width, height, pointer.X, pointer.Y);
        _window.Width = width;
        _window.Height = height;
        _window.Left = x;
        _window.Top = y;
    }

    // ---- 録音中表示の窓（HudWindow の小窓も使う） -----------------------------------------

    /// <summary>枠なし・透明・最前面で、出しても押してもアクティブにならない窓。</summary>
    internal static Window NewWindow(UIElement content)
    {
        // WPF requires WindowStyle.None when AllowsTransparency is set.
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            ResizeMode = ResizeMode.NoResize,
            Content = content,
        };
        // The window handle exists only from SourceInitialized on, so NeverActivate is applied
        // there.
        window.SourceInitialized += (_, _) => WindowHelpers.NeverActivate(new WindowInteropHelper(window).Handle);
        return window;
    }

    /// <summary>つかんで動かせるようにする。動いたら <paramref name="moved"/> を呼ぶ。</summary>
    internal static void DragToMove(Window window, UIElement handle, Action moved)
    {
        handle.MouseLeftButtonDown += (_, e) =>
        {
            var before = new Point(window.Left, window.Top);
            // DragMove returns only after the button is released, so the comparison below sees the
            // final position.
            window.DragMove();
            e.Handled = true;
            // A click without movement reports nothing.
            if (before != new Point(window.Left, window.Top)) moved();
        };
    }

    /// <summary>
    /// This uses the laid-out size, because the pill window never sets Width or Height.
    /// </summary>
    internal static Rect Frame(Window window) =>
        new(window.Left, window.Top, window.ActualWidth, window.ActualHeight);

    /// <summary>パネルの塗り・角丸・枠線・影。</summary>
    internal static void Dress(Border panel, HudLook look)
    {
        HudColor.TryParse(look.SolidBackground ? look.BackgroundColor : HudColor.Glass, out var r, out var g, out var b);
        // OpacityPercent maps onto alpha: 100 gives 255 and 40 gives 102.
        var fill = new SolidColorBrush(Color.FromArgb((byte)Math.Round(look.OpacityPercent * 2.55), r, g, b));
        fill.Freeze();
        panel.Background = fill;
        panel.CornerRadius = new CornerRadius(look.CornerRadius);
        panel.BorderBrush = look.Border ? Brush(look.BorderColor) : null;
        panel.BorderThickness = new Thickness(look.Border ? 1 : 0);
        panel.Effect = look.Shadow
            ? new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.35, Color = Colors.Black }
            : null;
    }

    /// <summary>実際に塗る文字色（背景で読める色）。</summary>
    internal static string Ink(HudLook look) => HudColor.TextFor(look.MeasuredBackground, look.TextColor);

    internal static SolidColorBrush Brush(string color)
    {
        HudColor.TryParse(color, out var r, out var g, out var b);
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>待っている間（準備中・認識中）の点をゆっくり明滅させる。</summary>
    internal static void Pulse(UIElement mark, bool on) =>
        mark.BeginAnimation(UIElement.OpacityProperty, on
            ? new DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(700))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
            : null);

    /// <summary>
    /// 置き場所を計る作業領域と、マウスの位置（どちらも WPF の論理座標）。マウスのそばに出すなら
    /// マウスのある画面、自分で置いた位置ならその点のある画面、ほかは主画面の作業領域。
    /// </summary>
    internal static (Rect Area, Point Pointer) Where(HudLook look, Visual visual)
    {
        var dpi = VisualTreeHelper.GetDpi(visual);
        // Cursor.Position is in device pixels. Dividing by this window's DPI gives WPF units, so x
        // 1920 at 150% becomes 1280.
        var cursor = Forms.Cursor.Position;
        var pointer = new Point(cursor.X / dpi.DpiScaleX, cursor.Y / dpi.DpiScaleY);
        Forms.Screen? screen = look.Position switch
        {
            HudLook.PositionPointer => Forms.Screen.FromPoint(cursor),
            HudLook.PositionCustom when look.HasCustomPoint => Forms.Screen.FromPoint(new System.Drawing.Point(
                (int)(look.CustomX * dpi.DpiScaleX), (int)(look.CustomY * dpi.DpiScaleY))),
            _ => null,
        };
        // SystemParameters.WorkArea is the primary screen's work area and is already in WPF units.
        if (screen is null) return (SystemParameters.WorkArea, pointer);
        var work = screen.WorkingArea;
        // The screen's working area is in pixels, so it is scaled with the same DPI as the
        // pointer.
        return (new Rect(work.X / dpi.DpiScaleX, work.Y / dpi.DpiScaleY,
            work.Width / dpi.DpiScaleX, work.Height / dpi.DpiScaleY), pointer);
    }
}
