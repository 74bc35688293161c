/*
 * Shows a small always-updated recording indicator and switches it between a compact pill window
 * and the words overlay. Every public call is queued onto the pill's Dispatcher, so the shared
 * fields (_visible, _live, _status, _statusKey, _said) are only touched on the UI thread. Show
 * picks pill or overlay from the liveText flag. Appear reloads the look and placement only when
 * coming back from hidden, so the position stays fixed for a whole session. Flash reuses the pill
 * with no status and arms a timer whose tick runs HideNow, and any later Show stops that timer
 * again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Ralnovia.Core.Hud;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Seams;

namespace Ralnovia.App.Hud;

/// <summary>
/// 録音中の表示。ふだんは小さな札（点・音量の棒・一言）を出し、言葉を見せるとき
/// （liveText）は <see cref="WordsOverlay"/> に切り替える。準備中・認識中の状態と、終わったときの
/// 一言（<see cref="Flash"/>、数秒で消える）もここに出す。見た目と位置は出すたびに
/// <see cref="HudLook"/> を読み直して <see cref="HudPlacement"/> で決める。ドラッグや大きさの変更は
/// コンストラクタで受け取った dropped へ渡す。
/// </summary>
/// <remarks>
/// 呼び出しは録音やワーカーのスレッドから来るので、どれもこの窓の Dispatcher へ回してから触る。
/// UI スレッドで生成すること。
/// </remarks>
public sealed class HudWindow : IDictationFeedback
{
    /// <summary>
    /// Flash stops and restarts the timer, so a message stays for 2.5 s after the most recent Flash
    /// call, not the first.
    /// </summary>
    private static readonly TimeSpan FlashTime = TimeSpan.FromSeconds(2.5);

    private readonly Localizer _l;
    private readonly Func<HudLook> _look;
    private readonly Action<Rect, bool> _dropped;
    private readonly Window _pill;
    private readonly Border _panel;
    private readonly Ellipse _dot;
    private readonly StackPanel _bars;
    private readonly TextBlock _text;
    private readonly WordsOverlay _words;
    private readonly DispatcherTimer _flashTimer;

    private HudLook _current;
    /// <summary>
    /// Captured on Appear and after a drop, then reused by every ShowPill, so a change of text
    /// width re-centres on the same area and pointer instead of reading the mouse again.
    /// </summary>
    private (Rect Area, Point Pointer) _where;
    private bool _visible;
    private bool _live;
    private WordsOverlay.Status _status;
    private string _statusKey = "dictation.hud.status.listening";
    /// <summary>
    /// The latest preview text, kept even while the overlay is hidden so that switching to live
    /// mode can show it. It is emptied on Appear, Flash and HideNow so that a new session starts
    /// blank.
    /// </summary>
    private string _said = "";

    public HudWindow(Localizer localizer, Func<HudLook> look, Action<Rect, bool> dropped)
    {
        _l = localizer;
        _look = look;
        _dropped = dropped;
        // Read once here only to build the overlay; Appear reads it again each time the indicator
        // comes back.
        _current = look();

        _dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
        _bars = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Five bars; Level weights them around index 2, so the middle one rises highest.
        for (var i = 0; i < 5; i++)
            _bars.Children.Add(new Rectangle { VerticalAlignment = VerticalAlignment.Center });
        _text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_dot);
        row.Children.Add(_bars);
        row.Children.Add(_text);

        _panel = new Border { Child = row, Margin = new Thickness(10) };
        _pill = WordsOverlay.NewWindow(_panel);
        // The pill takes its size from its content; ShowPill measures the panel itself because it
        // needs that size before the window is shown.
        _pill.SizeToContent = SizeToContent.WidthAndHeight;
        // A drag of the pill is reported as a move (resized = false); the overlay raises its own
        // Dropped with its own resized flag.
        WordsOverlay.DragToMove(_pill, _panel, () => Dropped(WordsOverlay.Frame(_pill), false));

        _words = new WordsOverlay(_current);
        _words.Dropped += Dropped;

        _flashTimer = new DispatcherTimer { Interval = FlashTime };
        // HideNow stops the timer, so each flash hides the indicator at most once.
        _flashTimer.Tick += (_, _) => HideNow();
    }

    public void Preparing(bool liveText) =>
        OnUi(() => Show(liveText, WordsOverlay.Status.Preparing, "dictation.hud.status.preparing"));

    public void Listening(bool liveText) =>
        OnUi(() => Show(liveText, WordsOverlay.Status.Listening, "dictation.hud.status.listening"));

    public void PreviewText(string text) => OnUi(() =>
    {
        _said = text;
        // The text is stored in every case but shown only while visible in live mode; in pill mode
        // it waits for a later Show with liveText.
        if (_visible && _live) _words.Show(_status, _l.L(_statusKey), text);
    });

    public void Level(double level) => OnUi(() =>
    {
        // The bars are visible only in the Listening pill, so levels that arrive in other states
        // or while hidden are dropped.
        if (!_visible || _bars.Visibility != Visibility.Visible) return;
        // RMS（全振幅=1）を -50〜-10 dB で 0〜1 に。真ん中の棒ほど高い。
        var loud = Math.Clamp((20 * Math.Log10(Math.Max(level, 1e-6)) + 50) / 40, 0, 1);
        var scale = _current.Scale;
        for (var i = 0; i < _bars.Children.Count; i++)
        {
            // Weight is 1 for the middle bar, 0.75 for its neighbours and 0.5 for the outer two.
            // At loud 0.25 the middle bar is (3 + 13 × 0.25) × scale = 6.25 × scale, and the
            // heights range from 3 to 16 times the scale.
            var weight = 1 - Math.Abs(i - 2) * 0.25;
            ((Rectangle)_bars.Children[i]).Height = (3 + 13 * loud * weight) * scale;
        }
    });

    /// <summary>
    /// Keeps whichever mode the session is already in, so live text stays up while processing.
    /// </summary>
    public void Processing() =>
        OnUi(() => Show(_live, WordsOverlay.Status.Processing, "dictation.hud.status.processing"));

    public void Hide() => OnUi(HideNow);

    public void Flash(string key) => OnUi(() =>
    {
        // Appear comes first so that a flash shown from hidden picks up the current look and
        // position before the pill is placed.
        Appear();
        _live = false;
        _said = "";
        _words.Hide();
        // A null status hides both the dot and the bars, leaving only the message.
        ShowPill(_l.L(key), null);
        // Stop then Start restarts the countdown when a flash is already showing.
        _flashTimer.Stop();
        _flashTimer.Start();
    });

    /// <summary>
    /// BeginInvoke queues the call without waiting, so calls from the recording and worker threads
    /// run later on the UI thread, in the order they were posted.
    /// </summary>
    private void OnUi(Action action) => _pill.Dispatcher.BeginInvoke(action);

    private void Show(bool liveText, WordsOverlay.Status status, string statusKey)
    {
        // Stopping the timer first keeps an earlier flash from hiding the state shown now.
        _flashTimer.Stop();
        Appear();
        _live = liveText;
        _status = status;
        _statusKey = statusKey;
        if (liveText)
        {
            // In live mode the overlay replaces the pill and gets the status label plus whatever
            // text was already said.
            _pill.Hide();
            _words.Show(status, _l.L(statusKey), _said);
        }
        else
        {
            _words.Hide();
            ShowPill(_l.L(statusKey), status);
        }
    }

    /// <summary>隠れているところから出すときだけ、見た目と置き場所（マウスの位置も）を読み直す。</summary>
    private void Appear()
    {
        // Once visible, repeated Show calls keep the look and position chosen at the start of the
        // session.
        if (_visible) return;
        _visible = true;
        _said = "";
        _current = _look();
        _words.Look = _current;
        // Where is given the pill window as well as the look, and its result is kept in _where for
        // every later placement.
        _where = WordsOverlay.Where(_current, _pill);
        Dress();
    }

    private void ShowPill(string text, WordsOverlay.Status? status)
    {
        _text.Text = text;
        // The dot appears for every status, but the level bars appear only for Listening.
        _dot.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;
        _bars.Visibility = status == WordsOverlay.Status.Listening ? Visibility.Visible : Visibility.Collapsed;
        if (status is { } shown)
        {
            // Listening gets the recording colour, Preparing the warning colour, and any other
            // status (Processing) the ordinary ink.
            _dot.Fill = WordsOverlay.Brush(shown switch
            {
                WordsOverlay.Status.Listening => HudColor.RecordingDot(_current.LightPanel),
                WordsOverlay.Status.Preparing => HudColor.Warning(_current.LightPanel),
                _ => WordsOverlay.Ink(_current),
            });
            // The dot pulses for every status except Listening.
            WordsOverlay.Pulse(_dot, shown != WordsOverlay.Status.Listening);
        }

        // 中身の大きさで置く。状態が変わって幅が変わっても、同じ基準（中央・上下・指定点）に保つ。
        _panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _panel.DesiredSize;
        var (area, pointer) = _where;
        // HudPlacement.Origin turns the look, the work area, the pill's measured size and the
        // pointer into the window's top-left corner.
        var (x, y) = HudPlacement.Origin(_current, area.Left, area.Top, area.Width, area.Height,
            size.Width, size.Height, pointer.X, pointer.Y);
        _pill.Left = x;
        _pill.Top = y;
        _pill.Show();
    }

    private void Dress()
    {
        var scale = _current.Scale;
        WordsOverlay.Dress(_panel, _current);
        // Every size is scaled by the look; for example, scale 1.5 gives a 12-unit dot and
        // 19.5-point text.
        _panel.Padding = new Thickness(12 * scale, 7 * scale, 14 * scale, 7 * scale);
        _dot.Width = _dot.Height = 8 * scale;
        _dot.Margin = new Thickness(0, 0, 8 * scale, 0);
        _bars.Margin = new Thickness(0, 0, 8 * scale, 0);
        var ink = WordsOverlay.Brush(WordsOverlay.Ink(_current));
        foreach (Rectangle bar in _bars.Children)
        {
            bar.Width = 3 * scale;
            bar.Height = 3 * scale;
            bar.Margin = new Thickness(1.5 * scale, 0, 1.5 * scale, 0);
            bar.RadiusX = bar.RadiusY = 1.5 * scale;
            bar.Fill = ink;
            // 明るい面では棒に暗い縁を付けて見えるようにする。
            bar.Stroke = _current.LightPanel ? WordsOverlay.Brush(HudColor.Ink) : null;
            bar.StrokeThickness = _current.LightPanel ? 1 : 0;
        }
        _text.FontSize = 13 * scale;
        _text.Foreground = ink;
    }

    /// <summary>ドラッグ・大きさの変更を渡し、保存された位置をこのあとの置き直しに使う。</summary>
    private void Dropped(Rect frame, bool resized)
    {
        // The handler runs first, so the look read next already holds the position it saved.
        _dropped(frame, resized);
        _current = _look();
        _where = WordsOverlay.Where(_current, _pill);
    }

    private void HideNow()
    {
        // Resets every session field, so the next Show goes through Appear and reloads look and
        // placement.
        _flashTimer.Stop();
        _pill.Hide();
        _words.Hide();
        _visible = false;
        _live = false;
        _said = "";
    }
}
