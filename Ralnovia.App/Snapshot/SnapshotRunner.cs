using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralnovia.App.Hud;
using Ralnovia.App.Settings;
using Ralnovia.Core;
using Ralnovia.Core.Hud;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Settings;

namespace Ralnovia.App.Snapshot;

/// <summary>
/// Draws the settings window and the HUD into folder\{prefix}-settings-{pane}.png and
/// folder\{prefix}-hud-{surface}.png, and reports every text that does not fit, so a layout can be
/// checked without clicking through the app.
/// </summary>
internal static class SnapshotRunner
{
    /// <summary>Images are drawn at 1.5 times 96 dpi.</summary>
    private const double Scale = 1.5;

    /// <summary>
    /// Returns 0 when every text fits, 1 when some do not or drawing failed, and 2 without a folder.
    /// </summary>
    public static int Run(string[] args)
    {
        // Without a folder nothing is drawn and no report is written.
        if (args.Length == 0)
            return 2;

        // Resolved once here, so a relative folder is taken against the working directory at
        // start.
        var folder = Path.GetFullPath(args[0]);
        var rest = args.Skip(1).ToArray();
        var dark = rest.Contains("dark");

        // Every language to draw. Anything that is not "dark" names a language.
        var languages = rest.Where(a => a != "dark").DefaultIfEmpty("ja").ToArray();

        // A throwaway home for the settings each language is drawn with.
        var home = Path.Combine(Path.GetTempPath(), "ralnovia-snapshot-" + Guid.NewGuid().ToString("N"));

        // Created before anything is drawn, so the report at the end has a place to go even when
        // drawing fails.
        Directory.CreateDirectory(folder);

        var report = new StringBuilder();
        var problems = 0;

        // Closing the settings window would otherwise end the application before the HUD is drawn.
        // With this mode, the Shutdown call below is the only thing that lets Run return.
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The drawing runs from Startup so the dispatcher is already pumping when the awaits below
        // yield to it. Every exception is caught inside, because nothing outside this handler
        // could see it.
        application.Startup += async (_, _) =>
        {
            try
            {
                // Languages are drawn one after another. A throw stops the remaining ones and
                // counts as a single problem.
                foreach (var language in languages)
                    problems += await CaptureAsync(application, folder, home, language, dark, report);
            }
            catch (Exception ex)
            {
                report.AppendLine("FAILED: " + ex);
                problems++;
            }
            finally
            {
                // In finally, so application.Run below always returns, even after a failure.
                application.Shutdown();
            }
        };
        application.Run();

        report.AppendLine(problems == 0 ? "clean" : $"{problems} problem(s)");
        // UTF-8 without a byte order mark.
        File.WriteAllText(Path.Combine(folder, "snapshot.txt"), report.ToString(), new UTF8Encoding(false));

        // The throwaway home is removed on a best-effort basis. A file still held open leaves it
        // behind but does not fail the run.
        try { Directory.Delete(home, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return problems == 0 ? 0 : 1;
    }

    private static async Task<int> CaptureAsync(Application application, string folder, string home, string language, bool dark, StringBuilder report)
    {
        var problems = 0;
        var paths = new AppPaths(Path.Combine(home, language), home);
        var store = new SettingsStore(paths.Settings);
        store.Load();
        var settings = new AppSettings(store);

        var localizer = new Localizer(
            Path.Combine(AppContext.BaseDirectory, "Resources"),
            Localizer.Resolve(language, language));

        // Applied before any window is built, so the windows start with this palette.
        Theme.Apply(dark ? "dark" : "light");
        // For example "ja", or "ja-dark" for the dark run.
        var prefix = language + (dark ? "-dark" : "");

        var host = new SettingsHost
        {
            ModelsDirectory = paths.Models,
            DictionaryFile = paths.DictionaryFile,
            Version = Program.Version,
        };

        var window = new SettingsWindow(localizer, settings, host);
        var panes = SettingsWindow.PaneNames;
        for (var i = 0; i < panes.Length; i++)
        {
            var name = panes[i];
            var shown = window.ShowPane(name);
            await IdleAsync();
            problems += Save(shown, Path.Combine(folder, prefix + "-settings-" + name + ".png"), report);

            // A pane that scrolls is also drawn at its full height, since a shot of the window
            // alone loses whatever scrolls out of it.
            if (Scrolled(shown) is { } content)
                problems += Save(content, shown.Background ?? Brushes.White,
                    Path.Combine(folder, prefix + "-settings-" + name + "-full.png"), report);

            // The narrowest the window may be made, with nothing else changed, to see who runs out
            // of room first. Saved under its own name so the default-size shots stay comparable
            // from one run to the next.
            var width = shown.Width;
            // Kept so the pane can go back to its default size. Otherwise the next pane would open
            // at the minimum size and its default shot would differ.
            var height = shown.Height;
            shown.Width = shown.MinWidth;
            shown.Height = shown.MinHeight;
            await IdleAsync();
            problems += Save(shown, Path.Combine(folder, prefix + "-settings-" + name + "-min.png"), report);
            if (Scrolled(shown) is { } narrow)
                problems += Save(narrow, shown.Background ?? Brushes.White,
                    Path.Combine(folder, prefix + "-settings-" + name + "-min-full.png"), report);
            shown.Width = width;
            shown.Height = height;
        }

        // Closed before the HUD opens, so the settings window is not drawn with it.
        window.Close();
        // Lets the close finish before the HUD is shown. Otherwise the capture below, which takes
        // every visible window, could still pick up the settings window.
        await IdleAsync();

        var hud = new HudWindow(localizer, () => HudLook.Read(settings.Store), (frame, resized) => { });

        var surfaces = new (string Name, Action Show)[]
        {
            ("listening", () => hud.Listening(false)),
            ("preparing", () => hud.Preparing(false)),
            ("recognizing", () => hud.Processing()),
            ("flash-no-speech", () => hud.Flash("dictation.flash.noSpeech")),
            ("flash-model-missing", () => hud.Flash("windows.flash.localModelMissing")),
            ("words-listening", () => { hud.Listening(true); hud.PreviewText(localizer.L("dictation.hud.sampleText")); }),
            ("words-preparing", () => hud.Preparing(true)),
        };

        foreach (var surface in surfaces)
        {
            surface.Show();
            await IdleAsync();

            // Every visible window is saved under the surface's file name. When more than one is
            // visible, the later file replaces the earlier one, but each is still reported.
            foreach (var shown in application.Windows.OfType<Window>().Where(w => w.IsVisible).ToList())
                problems += Save(shown, Path.Combine(folder, prefix + "-hud-" + surface.Name + ".png"), report);
        }

        hud.Hide();
        await IdleAsync();

        // Nothing from this language stays open into the next one.
        application.Windows.OfType<Window>().ToList().ForEach(w => w.Close());

        return problems;
    }

    /// <summary>
    /// Lets the layout and anything already queued run before anything is drawn.
    /// </summary>
    private static async Task IdleAsync()
    {
        // Three idle passes with 80 ms pauses, at least 240 ms in all. Work queued by one layout
        // pass, such as a second measure, gets its own turn before the shot.
        for (var pass = 0; pass < 3; pass++)
        {
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            await Task.Delay(80);
        }
    }

    /// <summary>
    /// Saves the content of a window already on screen, onto the colour it has there.
    /// </summary>
    private static int Save(Window window, string path, StringBuilder report)
    {
        // A window whose content is not a FrameworkElement counts as one problem.
        if (window.Content is not FrameworkElement content)
        {
            report.AppendLine(Path.GetFileName(path) + ": nothing to draw");
            return 1;
        }

        // A see-through window has no solid colour of its own, so it is drawn over a neutral one.
        var behind = window.AllowsTransparency
            ? new SolidColorBrush(Color.FromRgb(107, 142, 168))
            : window.Background ?? Brushes.White;

        return Save(content, behind, path, report);
    }

    /// <summary>Saves a surface that has no window around it.</summary>
    private static int Save(FrameworkElement root, Brush behind, string path, StringBuilder report)
    {
        // A surface that has not been laid out has no size. It counts as a problem instead of
        // producing an empty image.
        if (root.ActualWidth < 1 || root.ActualHeight < 1)
        {
            report.AppendLine(Path.GetFileName(path) + ": nothing to draw");
            return 1;
        }

        root.UpdateLayout();

        var size = new Size(root.ActualWidth, root.ActualHeight);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(behind, null, new Rect(size));

            // The viewbox is the element's own rectangle, taken at its offset in its parent. With
            // Stretch None it is drawn at 1:1 before the bitmap's scale.
            context.DrawRectangle(new VisualBrush(root)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect((Point)VisualTreeHelper.GetOffset(root), size),
            }, null, new Rect(size));
        }

        // At Scale 1.5, a 400x300 surface becomes a 600x450 bitmap at 144 dpi. Ceiling keeps a
        // fractional edge inside the image.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(size.Width * Scale),
            (int)Math.Ceiling(size.Height * Scale),
            96 * Scale,
            96 * Scale,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path))
            encoder.Save(stream);

        // The image is kept even when text does not fit. The returned count is the number of texts
        // reported.
        var clipped = ClippedText(root);
        report.AppendLine($"{Path.GetFileName(path)}: {size.Width:F0}x{size.Height:F0}"
            + (clipped.Count == 0 ? "" : $", {clipped.Count} text(s) do not fit"));
        foreach (var line in clipped)
            report.AppendLine("  " + line);

        return clipped.Count;
    }

    /// <summary>
    /// The widest content of a ScrollViewer in the window that can scroll, so it can be drawn at its
    /// full height. Null when the window has none.
    /// </summary>
    private static FrameworkElement Scrolled(Window window)
    {
        // Breadth-first over the visual tree. Only viewers with something to scroll count, and on
        // equal width the first one found wins.
        FrameworkElement widest = null;
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(window);

        while (queue.Count > 0)
        {
            var element = queue.Dequeue();
            if (element is ScrollViewer { ScrollableHeight: > 0 } viewer
                    && viewer.Content is FrameworkElement content
                && (widest == null || content.ActualWidth > widest.ActualWidth))
                widest = content;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                queue.Enqueue(VisualTreeHelper.GetChild(element, i));
        }

        return widest;
    }

    /// <summary>
    /// Where a control runs past the left or right edge of anything that holds it, up to root: which
    /// control and where it reaches. Null when it fits.
    /// </summary>
    private static string CutSideways(FrameworkElement control, FrameworkElement root)
    {
        // Every ancestor up to root is checked, not just the parent. The first one the control
        // runs past is the one reported.
        for (var container = VisualTreeHelper.GetParent(control);
             container != null;
             container = VisualTreeHelper.GetParent(container))
        {
            // Ancestors with no width yet are skipped rather than reported.
            if (container is FrameworkElement inside && inside.ActualWidth >= 1)
            {
                var box = control.TransformToAncestor(inside)
                    .TransformBounds(new Rect(0, 0, control.ActualWidth, control.ActualHeight));

                // A sub-pixel reach is layout rounding, not a label pushed out of its box.
                if (box.Right > inside.ActualWidth + Scale || box.Left < -1.5)
                {
                    var named = control is TextBlock text
                        ? "\"" + (text.Text.Length > 40 ? text.Text[..40] + "..." : text.Text) + "\""
                        : control.GetType().Name + " \"" + AutomationProperties.GetName(control) + "\"";

                    return $"{named} runs from {box.Left:F0} to {box.Right:F0} in a {inside.GetType().Name} {inside.ActualWidth:F0} wide";
                }
            }

            // If root is never met, the walk goes on to the top of the tree.
            if (container == root)
                break;
        }

        return null;
    }

    /// <summary>
    /// Controls that run past what holds them, found by CutSideways, and text that needs more room
    /// than it was given: taller than its box when it wraps, wider when it does not.
    /// </summary>
    private static List<string> ClippedText(FrameworkElement root)
    {
        var clipped = new List<string>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            // Children are pushed before the checks below, so a control skipped by continue still
            // has its children visited.
            var element = stack.Pop();
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                stack.Push(VisualTreeHelper.GetChild(element, i));

            if (element is FrameworkElement control && control.IsVisible && control.ActualWidth >= 1
                && element is TextBlock or TextBox or ComboBox or Button or CheckBox)
            {
                var runsOff = CutSideways(control, root);
                if (runsOff != null)
                {
                    clipped.Add(runsOff);
                    // A control already reported for running off is not measured again, so one
                    // text gives at most one line.
                    continue;
                }
            }

            if (element is not TextBlock { IsVisible: true, Text: { Length: > 0 } } block || block.ActualWidth < 1)
                continue;

            var width = block.ActualWidth;
            var height = block.ActualHeight;
            var sideways = block.Margin.Left + block.Margin.Right;
            var upright = block.Margin.Top + block.Margin.Bottom;

            // Text that does not wrap is measured without limit to get its one-line width. Wrapped
            // text is measured at its own width, with the margin added back because DesiredSize
            // includes the margin.
            block.Measure(block.TextWrapping != TextWrapping.Wrap
                ? new Size(double.PositiveInfinity, double.PositiveInfinity)
                : new Size(width + sideways, double.PositiveInfinity));
            var needed = new Size(
                Math.Max(0, block.DesiredSize.Width - sideways),
                Math.Max(0, block.DesiredSize.Height - upright));
            // The infinite measure above would otherwise stand until something else invalidated
            // it. This makes the next layout pass measure again at the real constraint.
            block.InvalidateMeasure();

            // The same 1.5 allowance as for running off the side, for layout rounding.
            var ran = block.TextWrapping != TextWrapping.Wrap && needed.Width > width + Scale;
            var taller = block.TextWrapping == TextWrapping.Wrap && needed.Height > height + Scale;

            if (ran || taller)
            {
                var text = block.Text.Length > 40 ? block.Text[..40] + "..." : block.Text;
                clipped.Add($"\"{text}\" has {width:F0}x{height:F0}, needs {needed.Width:F0}x{needed.Height:F0}");
            }
        }

        return clipped;
    }
}
