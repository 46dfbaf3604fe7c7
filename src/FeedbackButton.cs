using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// The "develop the app with us" entry: a floating, draggable button over a window (its position
/// kept in UiPrefs) and a small glyph in a dialog's own header; both open FeedbackDialog about the
/// current screen.
/// </summary>
public static class FeedbackButton
{
    private const double DefaultLeft = 18, DefaultBottom = 18, DragThreshold = 4;

    /// <summary>Floats the button over the host's overlay layer once the host is open.</summary>
    public static void Attach(Window host, Func<string> screenName)
    {
        Button? btn = null;
        Action<bool> onDialogs = open => { if (btn != null) btn.IsVisible = !open; };
        host.Opened += (_, _) =>
        {
            if (btn != null || OverlayLayer.GetOverlayLayer(host) is not { } layer) return;
            btn = Build(host, layer, screenName);
            layer.Children.Add(btn);
            // Hidden while a field dialog is open over any window.
            FormDialog.AnyOpenChanged += onDialogs;
        };
        host.Closed += (_, _) => FormDialog.AnyOpenChanged -= onDialogs;
    }

    private static Button Build(Window host, OverlayLayer layer, Func<string> screenName)
    {
        var btn = new Button
        {
            Width = 46, Height = 46, Padding = new Thickness(0), CornerRadius = new CornerRadius(23),
            Background = Tok("BrandPrimary"), BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new MaterialIcon { Kind = MaterialIconKind.CommentQuestionOutline, Width = 22, Height = 22, Foreground = Brushes.White },
        };
        ToolTip.SetTip(btn, "طوّر إتقان معنا — شاركنا رأيك في هذه الشاشة");

        double left = UiPrefs.FeedbackLeft ?? DefaultLeft, bottom = UiPrefs.FeedbackBottom ?? DefaultBottom;
        void Place()
        {
            // Kept inside the layer when the window shrinks.
            var w = layer.Bounds.Width; var h = layer.Bounds.Height;
            if (w > 0) left = Math.Clamp(left, 0, Math.Max(0, w - btn.Width));
            if (h > 0) bottom = Math.Clamp(bottom, 0, Math.Max(0, h - btn.Height));
            Canvas.SetLeft(btn, left);
            Canvas.SetBottom(btn, bottom);
        }
        Place();
        layer.LayoutUpdated += (_, _) => Place();

        // Press + move past the threshold drags; press + release without moving opens the dialog.
        Point? start = null;
        double startLeft = 0, startBottom = 0;
        bool dragged = false;
        btn.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            start = e.GetPosition(layer); startLeft = left; startBottom = bottom; dragged = false;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        btn.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (start is not Point s) return;
            var p = e.GetPosition(layer);
            if (!dragged && Math.Abs(p.X - s.X) + Math.Abs(p.Y - s.Y) < DragThreshold) return;
            dragged = true;
            left = startLeft + (p.X - s.X);
            bottom = startBottom - (p.Y - s.Y);
            Place();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        btn.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (start == null) return;
            start = null;
            // The click that follows a drag is ignored (see Click below).
            if (dragged) UiPrefs.SetFeedbackPosition(left, bottom);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        btn.Click += async (_, _) =>
        {
            if (dragged) return;
            await new FeedbackDialog(screenName()).ShowDialog(host);
        };
        return btn;
    }

    /// <summary>
    /// Puts a small feedback glyph beside the dialog's header text (the TextBlock whose text is
    /// the given title). True when placed.
    /// </summary>
    public static bool InjectHeaderIcon(Window dialog, string screenName)
    {
        var title = dialog.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == screenName);
        if (title?.Parent is not Control parent) return false;

        var glyph = new Button
        {
            Width = 26, Height = 26, Padding = new Thickness(0), CornerRadius = new CornerRadius(7),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new MaterialIcon { Kind = MaterialIconKind.CommentQuestionOutline, Width = 16, Height = 16, Foreground = Tok("TextMuted") },
        };
        ToolTip.SetTip(glyph, "الإبلاغ عن مشكلة أو اقتراح");
        glyph.Click += async (_, _) => await new FeedbackDialog(screenName).ShowDialog(dialog);

        // The title is wrapped with the glyph in a row that takes the title's place and layout.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, Margin = title.Margin,
            HorizontalAlignment = title.HorizontalAlignment, VerticalAlignment = title.VerticalAlignment,
        };
        Grid.SetRow(row, Grid.GetRow(title)); Grid.SetColumn(row, Grid.GetColumn(title));
        Grid.SetRowSpan(row, Grid.GetRowSpan(title)); Grid.SetColumnSpan(row, Grid.GetColumnSpan(title));
        DockPanel.SetDock(row, DockPanel.GetDock(title));

        switch (parent)
        {
            case Panel p:
                int i = p.Children.IndexOf(title);
                p.Children.RemoveAt(i);
                p.Children.Insert(i, row);
                break;
            case Decorator d:
                d.Child = null;
                d.Child = row;
                break;
            case ContentControl c:
                c.Content = null;
                c.Content = row;
                break;
            default:
                return false;
        }
        title.Margin = default;
        row.Children.Add(title);
        row.Children.Add(glyph);
        return true;
    }

    private static IBrush Tok(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;
}
