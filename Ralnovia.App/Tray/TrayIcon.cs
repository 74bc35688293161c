/*
 * Builds the notification-area icon and its context menu, and turns each menu click, or a left
 * click on the icon, into a parameterless event for the caller to subscribe to. The constructor
 * fixes the item order once. After that, only Refresh changes which situational items are visible
 * and whether pause is checked. BeforeOpening is raised from the menu's Opening, which gives a
 * caller the chance to call Refresh just before the menu appears. ShowNotice and SetTooltip write
 * to the same NotifyIcon, and Dispose hides it and releases the icon image and the menu.
 */
using System.IO;
using System.Windows.Forms;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Seams;
using Ralnovia.Platform.Input;

namespace Ralnovia.App.Tray;

/// <summary>トレイの状態入力。</summary>
public readonly record struct TrayState(
    bool HistoryPaused,
    bool Listening,
    bool KeysUnavailable,
    bool ModelMissing);

/// <summary>通知領域の常駐アイコンとそのメニュー。</summary>
[UnverifiedOnWindows("T1")]
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    /// <summary>
    /// These items are kept as fields so Refresh can change their check state or visibility after
    /// construction; items added without a field are never touched again.
    /// </summary>
    private readonly ToolStripMenuItem _pause;
    private readonly ToolStripMenuItem _skipNext;
    private readonly ToolStripMenuItem _cancel;
    private readonly ToolStripMenuItem _keysNotice;
    private readonly ToolStripMenuItem _download;
    private readonly ToolStripSeparator _situationalSeparator;

    /// <summary>メニューを組む。操作の配線は呼び出し側が events へ差す。</summary>
    public TrayIcon(string iconPath, Localizer localizer)
    {
        _menu = new ContextMenuStrip();
        // Items are added in display order. Each lambda reads its event at click time, so handlers
        // subscribed after construction still fire, and a click with no subscriber does nothing.
        _menu.Items.Add(Item(localizer.L("menu.openHome"), () => OpenHome?.Invoke()));
        _menu.Items.Add(Item(localizer.L("status.showHistory"), () => ShowHistory?.Invoke()));
        _menu.Items.Add(Item(localizer.L("dictation.settings.hotkeys.pasteLast.title"), () => PasteLast?.Invoke()));
        _menu.Items.Add(new ToolStripSeparator());
        _pause = Item(localizer.L("status.pauseRecording"), () => TogglePause?.Invoke());
        _skipNext = Item(localizer.L("status.skipNextCopy"), () => SkipNext?.Invoke());
        _menu.Items.Add(_pause);
        _menu.Items.Add(_skipNext);
        // 状況項目（録音中・キー系の無効・モデル未取得）。状況項目があるときだけ区切りを出す
        // （Refresh で切り替える）。
        _situationalSeparator = new ToolStripSeparator();
        _cancel = Item(
            localizer.L("dictation.menu.cancelDictation"),
            () => CancelDictation?.Invoke());
        // The keys notice raises OpenSettings, so this situational item and the settings entry
        // further down reach the same handler.
        _keysNotice = Item(
            localizer.L("status.openShortcutUnavailable"),
            () => OpenSettings?.Invoke());
        _download = Item(
            localizer.L("windows.menu.downloadModel"),
            () => DownloadModel?.Invoke());
        _menu.Items.Add(_situationalSeparator);
        _menu.Items.Add(_cancel);
        _menu.Items.Add(_keysNotice);
        _menu.Items.Add(_download);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Item(localizer.L("common.settings"), () => OpenSettings?.Invoke()));
        _menu.Items.Add(Item(
            localizer.L("dictation.update.checkNow"),
            () => CheckForUpdates?.Invoke()));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(Item(localizer.L("status.quitCompletely"), () => Quit?.Invoke()));
        _menu.Opening += (_, _) => BeforeOpening?.Invoke();
        // Visible is set here, so the icon appears as soon as the constructor finishes.
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(iconPath),
            Text = "Ralnovia",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        // Only the left button is handled here; the right button is left to the NotifyIcon, which
        // shows ContextMenuStrip.
        _icon.MouseClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left)
            {
                OpenHome?.Invoke();
            }
        };
    }

    /// <summary>ホームを開く（左クリック・メニュー項目）。</summary>
    public event Action? OpenHome;

    /// <summary>履歴を出す（メニュー項目）。</summary>
    public event Action? ShowHistory;

    /// <summary>最後の認識結果を貼る（メニュー項目）。</summary>
    public event Action? PasteLast;

    /// <summary>履歴の記録を切り替える（メニュー項目）。</summary>
    public event Action? TogglePause;

    /// <summary>結果の自動コピーを次の一回だけ切る（メニュー項目）。</summary>
    public event Action? SkipNext;

    /// <summary>録音を取り消す（状況項目）。</summary>
    public event Action? CancelDictation;

    /// <summary>設定を開く（設定のメニュー項目・キー無効の状況項目）。</summary>
    public event Action? OpenSettings;

    /// <summary>モデルを取りに行く（状況項目）。</summary>
    public event Action? DownloadModel;

    /// <summary>更新検査を依頼する（メニュー項目）。</summary>
    public event Action? CheckForUpdates;

    /// <summary>完全終了（メニュー項目）。</summary>
    public event Action? Quit;

    /// <summary>メニューを開く直前（状況項目の可視性を最新化する機会）。</summary>
    public event Action? BeforeOpening;

    /// <summary>
    /// Wraps a title and an action into a menu item whose Click runs the action; the null check on
    /// the event lives in the caller's lambda, not here.
    /// </summary>
    private static ToolStripMenuItem Item(string title, Action action)
    {
        var item = new ToolStripMenuItem(title);
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Returns the stock application icon when the file is absent; otherwise it returns a new icon
    /// that Dispose later releases through _icon.Icon.
    /// </summary>
    private static System.Drawing.Icon LoadIcon(string path)
    {
        if (!File.Exists(path))
        {
            return System.Drawing.SystemIcons.Application;
        }
        // 画像を 32px に縮めてアイコンハンドルを取る。FromHandle はハンドルを持たないので、
        // 自前のハンドルを持つ写しを返し、元のハンドルは壊す。
        using var source = new System.Drawing.Bitmap(path);
        // The Bitmap(Image, Size) constructor resamples to 32×32 whatever the source's size or
        // aspect ratio.
        using var scaled = new System.Drawing.Bitmap(source, new System.Drawing.Size(32, 32));
        var handle = scaled.GetHicon();
        using var borrowed = System.Drawing.Icon.FromHandle(handle);
        var icon = (System.Drawing.Icon)borrowed.Clone();
        WindowHelpers.DestroyIcon(handle);
        return icon;
    }

    /// <summary>状態を反映する。</summary>
    public void Refresh(TrayState state)
    {
        // Every call resets every switchable item from the given state, so repeated calls leave
        // nothing stale. The Alt test below reads the keyboard at call time rather than from
        // state, so it reflects the key only as of when Refresh runs.
        _pause.Checked = state.HistoryPaused;
        // 次の一回だけ切る項目は Alt を押している間だけ出す。
        _skipNext.Visible = (Control.ModifierKeys & Keys.Alt) != 0;
        _cancel.Visible = state.Listening;
        _keysNotice.Visible = state.KeysUnavailable;
        _download.Visible = state.ModelMissing;
        // Example: Listening false, KeysUnavailable true, ModelMissing false shows only the keys
        // notice plus this separator. If all three are false, the separator is hidden as well, so
        // no empty group sits between the fixed separators.
        _situationalSeparator.Visible = state.Listening
            || state.KeysUnavailable
            || state.ModelMissing;
    }

    /// <summary>バルーン通知を出す。</summary>
    public void ShowNotice(string title, string text)
    {
        // 5000 is the balloon timeout in milliseconds, and ToolTipIcon.None shows no icon inside
        // the balloon.
        _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None);
    }

    /// <summary>通知領域のツールチップを置く（63 文字で切り詰める）。</summary>
    public void SetTooltip(string text)
    {
        // Example: a 70-character string keeps its first 63 characters, and text of 63 or fewer
        // passes unchanged; text must not be null because Length is read.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    /// <summary>破棄する。</summary>
    public void Dispose()
    {
        // Visible is cleared first so the icon leaves the notification area before disposal; the
        // image is disposed on its own because the NotifyIcon received it from LoadIcon.
        _icon.Visible = false;
        _icon.Icon?.Dispose();
        _icon.Dispose();
        _menu.Dispose();
    }
}
