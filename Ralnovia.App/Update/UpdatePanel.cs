/*
 * Shows update status in a small topmost tool window pinned to the lower right of the primary work
 * area, one state at a time. Each Show method funnels into Present, which records the state and
 * version, rewrites the title, body, progress bar and buttons, and shows the window if it is
 * hidden. Acknowledge is the shortcut for states that carry no version and only offer Close.
 * Closing through the secondary button, Escape or × goes through Dismiss, which hides the window,
 * resets the state to Hidden and raises Closed with the previous state and version. After Release,
 * the window really closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ralnovia.Core.Localization;
using Brush = System.Windows.Media.Brush;

namespace Ralnovia.App.Update;

/// <summary>
/// 更新報告の小窓。更新の状態を、通知から分離して一つの場所に出す。
/// </summary>
/// <remarks>
/// <para>
/// 窓は表示する間だけ出し、畳むときは隠すだけにする。× や閉じるボタンで畳むと
/// <see cref="Closed"/> が畳む前の状態と版を伴って上がる。
/// </para>
/// </remarks>
public sealed class UpdatePanel
{
    private readonly Localizer _localizer;
    private readonly Window _window;
    private readonly TextBlock _title;
    private readonly TextBlock _body;
    private readonly ProgressBar _progress;
    private readonly Button _primary;
    private readonly Button _secondary;
    /// <summary>
    /// _state and _version describe what is on screen, and Hidden with a null version means nothing
    /// is shown; ShowDownloading, Bring and Dismiss read them.
    /// </summary>
    private UpdatePanelState _state = UpdatePanelState.Hidden;
    private string? _version;
    /// <summary>
    /// Run by the primary button; it is null in every state except Available, where it raises
    /// UpdateRequested.
    /// </summary>
    private Action? _primaryAction;

    /// <summary>窓を生成する（まだ閉じている）。UI スレッドで呼ぶこと。</summary>
    public UpdatePanel(Localizer localizer)
    {
        _localizer = localizer;
        // Captured from the current thread, so the constructor must run on the thread that will
        // own the window.
        Dispatcher = Dispatcher.CurrentDispatcher;
        _title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        _body = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // The 0 to 100 range matches the percent given to ShowDownloading, and WPF coerces values
        // outside it to the nearer bound.
        _progress = new ProgressBar
        {
            Height = 6,
            Minimum = 0,
            Maximum = 100,
            Margin = new Thickness(0, 10, 0, 0),
        };
        _primary = new Button
        {
            MinWidth = 96,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0),
        };
        _secondary = new Button
        {
            MinWidth = 96,
            Padding = new Thickness(12, 4, 12, 4),
        };
        // The primary click runs whatever Present stored last, so the same button serves any state
        // without rewiring.
        _primary.Click += (_, _) => _primaryAction?.Invoke();
        // The secondary button always dismisses, whether its label reads later or close.
        _secondary.Click += (_, _) => Dismiss();

        // ボタンは右寄せ・主（今すぐ更新）を右へ。閉じるは左へ。
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // Added before the primary button so it sits on the primary's left in the right-aligned
        // row.
        buttons.Children.Add(_secondary);
        buttons.Children.Add(_primary);

        var content = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        content.Children.Add(_title);
        content.Children.Add(_body);
        content.Children.Add(_progress);
        content.Children.Add(buttons);

        // SizeToContent.Height lets the height follow the text, and each resulting SizeChanged
        // re-places the window in the corner.
        _window = new Window
        {
            Title = "Ralnovia",
            Width = 400,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            Topmost = true,
            Background = SystemColors.WindowBrush,
            Content = content,
        };
        // Closing is intercepted so × hides the window instead of destroying it, keeping it
        // reusable for the next Show call.
        _window.Closing += OnClosing;
        _window.SizeChanged += (_, _) => PlaceInCorner();
    }

    /// <summary>窓を作ったスレッドの Dispatcher。</summary>
    public Dispatcher Dispatcher { get; }

    /// <summary>今すぐ更新が選ばれた。</summary>
    public event Action? UpdateRequested;

    /// <summary>畳む前の状態と版を伴って閉じられた（×・閉じる・今は閉じる）。</summary>
    public event Action<UpdatePanelState, string?>? Closed;

    /// <summary>更新ができることを出す。</summary>
    public void ShowAvailable(string version, bool activate)
    {
        // This is the only state that lets the caller choose activation and that offers a primary
        // button.
        Present(
            state: UpdatePanelState.Available,
            version: version,
            activate: activate,
            body: _localizer.L("windows.update.available", version),
            primary: _localizer.L("dictation.update.button.updateNow"),
            primaryAction: () => UpdateRequested?.Invoke(),
            secondary: _localizer.L("dictation.update.button.later"));
    }

    /// <summary>取得中。進捗を出す。</summary>
    /// <remarks>
    /// 同じ版の取得中に percent だけが進むときは、窓を出し直さず本文と進捗だけを書き換える。
    /// </remarks>
    public void ShowDownloading(string version, int percent)
    {
        var body = _localizer.L("dictation.update.downloading", version)
            + " "
            + percent.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "%";
        // Example: calls for the same version at 10 and then 40 percent take this branch on the
        // second call and only rewrite the body and bar. A different version, or any other current
        // state, goes through Present again.
        if (_state == UpdatePanelState.Downloading && _version == version)
        {
            _body.Text = body;
            _progress.Value = percent;
            return;
        }
        // Present runs with activate false, so progress does not take focus; the bar value is set
        // afterwards because Present does not touch it.
        Present(
            state: UpdatePanelState.Downloading,
            version: version,
            activate: false,
            body: body,
            primary: null,
            primaryAction: null,
            secondary: _localizer.L("dictation.update.button.later"));
        _progress.Value = percent;
    }

    /// <summary>再起動後に反映されることを出す。</summary>
    public void ShowWaiting(string version)
    {
        Present(
            state: UpdatePanelState.Waiting,
            version: version,
            activate: false,
            body: _localizer.L("windows.update.waiting", version),
            primary: null,
            primaryAction: null,
            secondary: _localizer.L("common.close"));
    }

    /// <summary>最新版であることを出す。</summary>
    public void ShowUpToDate(string version)
    {
        // Acknowledge states pass no version, so Closed reports null for them.
        Acknowledge(UpdatePanelState.UpToDate, _localizer.L("dictation.update.upToDate", version));
    }

    /// <summary>更新の検査に失敗したことを出す。</summary>
    public void ShowCheckFailed()
    {
        Acknowledge(UpdatePanelState.CheckFailed, _localizer.L("dictation.update.checkFailed"));
    }

    /// <summary>更新の反映に失敗したことを出す。</summary>
    public void ShowUpdateFailed()
    {
        Acknowledge(UpdatePanelState.UpdateFailed, _localizer.L("windows.update.failed"));
    }

    /// <summary>インストールされた配布として動いていないことを出す。</summary>
    public void ShowNotInstalled()
    {
        Acknowledge(UpdatePanelState.NotInstalled, _localizer.L("windows.update.notInstalled"));
    }

    /// <summary>新しい版で起動し終えたことを出す。</summary>
    public void ShowCompleted(string version)
    {
        // This is the only state that supplies its own title; the others take the default title in
        // Present.
        Present(
            state: UpdatePanelState.Completed,
            version: version,
            activate: false,
            body: _localizer.L("update.body.completed", version),
            primary: null,
            primaryAction: null,
            secondary: _localizer.L("common.close"),
            title: _localizer.L("update.title.completed"));
    }

    /// <summary>窓を畳む（今は閉じる）。</summary>
    private void Dismiss()
    {
        // State and version are copied before being reset, so Closed receives what was on screen,
        // not Hidden.
        var state = _state;
        var version = _version;
        _state = UpdatePanelState.Hidden;
        _version = null;
        // Hide keeps the window object alive; only Release closes it for good.
        _window.Hide();
        Closed?.Invoke(state, version);
    }

    /// <summary>窓を確実に閉じる（終了処理。Closing の取り消し経路が先に動かないように）。</summary>
    public void Release()
    {
        // The flag must be set before Close, because Close raises Closing, and OnClosing would
        // otherwise cancel the close and merely hide the window.
        _released = true;
        _window.Close();
    }

    /// <summary>今出ている窓を前面へ持って来る。</summary>
    public void Bring()
    {
        // Does nothing while hidden, so it never reopens a dismissed panel.
        if (_state != UpdatePanelState.Hidden)
        {
            _window.Activate();
        }
    }

    private void Acknowledge(UpdatePanelState state, string body)
    {
        Present(
            state: state,
            version: null,
            activate: true,
            body: body,
            primary: null,
            primaryAction: null,
            secondary: _localizer.L("common.close"));
    }

    private void Present(
        UpdatePanelState state,
        string? version,
        bool activate,
        string body,
        string? primary,
        Action? primaryAction,
        string secondary,
        string? title = null)
    {
        _state = state;
        _version = version;
        // A null title falls back to the default title built with the product name.
        _title.Text = title ?? _localizer.L("update.title", "Ralnovia");
        _body.Text = body;
        _progress.Visibility = state == UpdatePanelState.Downloading
            ? Visibility.Visible
            : Visibility.Collapsed;
        _primaryAction = primaryAction;
        _primary.Visibility = primary is null ? Visibility.Collapsed : Visibility.Visible;
        _primary.Content = primary;
        _secondary.Content = secondary;
        // Enter triggers the primary button when it exists, otherwise the secondary; Escape always
        // triggers the secondary through IsCancel, which dismisses.
        _primary.IsDefault = primary is not null;
        _secondary.IsDefault = primary is null;
        _secondary.IsCancel = true;
        // ShowActivated affects only the Show call below; an already visible window is brought
        // forward by the explicit Activate instead.
        _window.ShowActivated = activate;
        // Show is called only when hidden, so a state change on a visible panel updates it in
        // place.
        if (!_window.IsVisible)
        {
            _window.Show();
        }
        // Placed after Show because ActualWidth and ActualHeight may be zero before layout;
        // SizeChanged re-places the window once its size settles.
        PlaceInCorner();
        if (activate)
        {
            _window.Activate();
        }
    }

    private void PlaceInCorner()
    {
        // 主画面の作業領域の右下に寄せる。
        var area = SystemParameters.WorkArea;
        // Example: a work area whose right edge is at 1920 and a 400-wide window give Left 1504,
        // leaving a 16-unit margin.
        _window.Left = area.Right - _window.ActualWidth - 16;
        _window.Top = area.Bottom - _window.ActualHeight - 16;
    }

    private bool _released;

    // × は畳むだけで窓を壊さない（Release の後を除く）。
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // After Release the close goes through without calling Dismiss, so Closed is not raised
        // during shutdown.
        if (_released)
        {
            return;
        }
        e.Cancel = true;
        Dismiss();
    }
}
