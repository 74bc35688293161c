using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ralnovia.App.Settings;

/// <summary>The shared building blocks of the settings panes, the popup and their dialogs: icon font,
/// theme brushes, cards with titled rows, headings, buttons and a modal question.</summary>
internal static class SettingsUi
{
    /// <summary>Segoe Fluent Icons on Windows 11, Segoe MDL2 Assets (same code points) before it.</summary>
    public static FontFamily Icons { get; } = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static Brush Caption => Theme.Caption;
    public static Brush Warning => Theme.Warning;
    public static Brush Hairline => Theme.Hairline;
    public static Brush CardBorder => Theme.CardBorder;

    /// <summary>Asks a question in a modal dialog; the index of the button pressed, or -1 when closed.</summary>
    public static int Ask(Window? owner, string title, string body, params string[] buttons)
    {
        // This stays -1 when the dialog is closed without pressing a button.
        var chosen = -1;
        // Only a window already on screen can own the dialog; one without an owner keeps a
        // taskbar button, so a modal dialog is never left where nothing can reach it.
        var shown = owner is { IsLoaded: true } ? owner : null;
        var dialog = new Window
        {
            Title = title,
            Owner = shown,
            WindowStartupLocation = shown != null
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = shown == null,
            MaxWidth = 480,
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        for (var i = 0; i < buttons.Length; i++)
        {
            // A for-loop variable is shared by all iterations. Without this copy, every click
            // handler would see the final value of i.
            var index = i;
            var button = Button(buttons[i], () => { chosen = index; dialog.Close(); });
            button.Margin = new Thickness(8, 0, 0, 0);
            // Enter presses the first button.
            button.IsDefault = i == 0;
            // Esc presses the last button, so it returns that index rather than -1. With a single
            // button, Esc does not press it.
            button.IsCancel = i == buttons.Length - 1 && buttons.Length > 1;
            row.Children.Add(button);
        }
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        });
        // An empty body adds no text line, so the buttons sit right under the title.
        if (body.Length > 0)
            panel.Children.Add(new TextBlock
            {
                Text = body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            });
        panel.Children.Add(row);
        dialog.Content = panel;
        dialog.ShowDialog();
        return chosen;
    }

    /// <summary>
    /// Left alignment keeps the button from stretching to fill a stretching parent. MinWidth 80
    /// keeps short labels the same width.
    /// </summary>
    public static Button Button(string text, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(12, 4, 12, 4),
            MinWidth = 80,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// The cast selects the IEnumerable overload. Without it, the array would bind to this params
    /// overload again and recurse without end.
    /// </summary>
    public static UIElement Card(params UIElement[] children) => Card((IEnumerable<UIElement>)children);

    /// <summary>A bordered card; its rows are separated by hairlines.</summary>
    public static UIElement Card(IEnumerable<UIElement> children)
    {
        var stack = new StackPanel();
        foreach (var child in children)
        {
            // Hairlines go only between children: 3 children get 2 hairlines, and a single child
            // gets none.
            if (stack.Children.Count > 0)
                stack.Children.Add(new Border { Height = 1, Background = Hairline, Margin = new Thickness(0, 4, 0, 4) });
            stack.Children.Add(child);
        }
        return new Border
        {
            Background = Theme.Card,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 0, 0, 12),
            Child = stack,
        };
    }

    /// <summary>A titled row: an optional icon glyph, the title over its detail, the control on the right.</summary>
    public static UIElement Row(string? glyph, string title, string detail, UIElement control)
    {
        // The first column is Auto, so without a glyph it takes no width.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (glyph != null)
        {
            var icon = new TextBlock
            {
                Text = glyph, FontFamily = Icons, FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
            };
            grid.Children.Add(icon);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (detail.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 12, Foreground = Caption, TextWrapping = TextWrapping.Wrap,
            });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // Only a FrameworkElement can be centred here. Any other control keeps its own alignment.
        if (control is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 2);
        grid.Children.Add(control);
        return grid;
    }

    public static UIElement Heading(string text, string? note)
    {
        var panel = new StackPanel { Margin = new Thickness(2, 8, 0, 6) };
        panel.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold });
        if (note != null)
            panel.Children.Add(new TextBlock
            {
                Text = note, FontSize = 12, Foreground = Caption, TextWrapping = TextWrapping.Wrap,
            });
        return panel;
    }

    /// <summary>Controls side by side, vertically centred.</summary>
    public static UIElement Inline(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
        {
            if (child is FrameworkElement element)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                // Only the second and later children get the 8-pixel left gap.
                if (panel.Children.Count > 0) element.Margin = new Thickness(8, 0, 0, 0);
            }
            panel.Children.Add(child);
        }
        return panel;
    }
}
