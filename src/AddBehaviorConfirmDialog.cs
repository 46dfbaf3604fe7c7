/*
 * Builds a borderless, transparent, right-to-left confirmation window entirely in code. The
 * constructor assembles a rounded card with three parts: a header with a success badge and title,
 * a message that shows the count, and a two-button row. Each button closes the window with a bool
 * result, and Escape closes it with false. Theme brushes come from application resources through
 * Tok. The scrim is attached when the window opens, only if it has a Window owner, and is released
 * on Closed.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// Confirmation dialog shown after recording a behaviour.
/// Tells the user: "Added for N students" → asks whether to print the
/// monitoring form. Two buttons: "طباعة النموذج" (primary, closes with true)
/// and "حسناً" (secondary, closes with false).
/// While open it dims the owner window via <see cref="Modal.AttachScrim"/>.
/// </summary>
public class AddBehaviorConfirmDialog : Window
{
    /// <summary>
    /// Holds the handle returned by AttachScrim between Opened and Closed. It stays null when there
    /// is no owner Window, and it is reset after disposal so it is never disposed twice.
    /// </summary>
    private IDisposable? _scrim;

    /// <summary>
    /// Looks up a brush by resource key and falls back to gray when the key is missing or the
    /// resource is not an IBrush, so a missing theme entry never breaks rendering. It assumes
    /// Application.Current is set.
    /// </summary>
    private static IBrush Tok(string k) =>
        (Application.Current!.FindResource(k) as IBrush) ?? Brushes.Gray;

    /// <summary>
    /// count is only displayed, through Ar.Num. It is not validated, so zero or negative values
    /// appear as given.
    /// </summary>
    public AddBehaviorConfirmDialog(int count)
    {
        Title = "تمت الإضافة";
        Width = 430;
        // Width is fixed while height follows the content, so how the message wraps decides the
        // final window height.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        // A transparent background, a transparency hint and no decorations leave the rounded card
        // as the only visible surface. The card's Margin of 16 keeps its shadow inside the window
        // bounds.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var stack = new StackPanel { Margin = new Thickness(24, 22), Spacing = 14 };

        // The star column holds the title and the Auto column at index 1 holds the close glyph.
        // Under RightToLeft, column 0 is drawn on the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11, VerticalAlignment = VerticalAlignment.Center };
        var titleBadge = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
            Background = Brush.Parse("#DCFCE7"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new MaterialIcon { Kind = MaterialIconKind.Check, Width = 20, Height = 20, Foreground = Tok("Success"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        title.Children.Add(titleBadge);
        title.Children.Add(new TextBlock { Text = "تمت الإضافة", FontSize = 18, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(title);

        var closeBtn = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = Tok("GradeChipBg"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 15, Height = 15, Foreground = Tok("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        Grid.SetColumn(closeBtn, 1);
        header.Children.Add(closeBtn);
        stack.Children.Add(header);

        var msg = new TextBlock { FontSize = 13.5, Foreground = Tok("TextSecondary"), TextWrapping = TextWrapping.Wrap, LineHeight = 24 };
        // The message is split into three runs so that only the count is bold and uses the primary
        // colour. The newline in the last run puts the question on its own line.
        msg.Inlines!.Add(new Run("تم تسجيل السلوك لـ "));
        msg.Inlines.Add(new Run(Ar.Num(count)) { FontWeight = FontWeight.Bold, Foreground = Tok("TextPrimary") });
        msg.Inlines.Add(new Run(" طالباً.\nهل تريد طباعة نموذج الرصد؟"));
        stack.Children.Add(msg);

        // Buttons
        var btnRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), Margin = new Thickness(0, 2, 0, 0) };
        // The "*,10,*" grid gives two equal-width buttons with a fixed 10-pixel gap column between
        // them, which is why okBtn goes in column 2.
        var printBtn = new Button { Classes = { "primary" }, Height = 42, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = IconText(MaterialIconKind.Printer, "طباعة النموذج", Brushes.White) }; printBtn.Click += (_, _) => Close(true);
        var okBtn = new Button {
            Content = "حسناً", Classes = { "secondary" }, Height = 42, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center, FontWeight = FontWeight.Bold }; okBtn.Click += (_, _) => Close(false);
        Grid.SetColumn(printBtn, 0); Grid.SetColumn(okBtn, 2);
        btnRow.Children.Add(printBtn); btnRow.Children.Add(okBtn);
        stack.Children.Add(btnRow);

        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = stack
        };

        // The scrim is attached on Opened because Owner is not yet available in the constructor.
        Opened += (_, _) =>
        {
            if (Owner is Window owner) _scrim = Modal.AttachScrim(owner);
        };
        // Disposing on Closed removes the scrim however the window was closed: by a button, by
        // Escape or otherwise.
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
        // Escape returns the same false result as the secondary button.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };
    }

    // ── helpers ─────────────────────────────────────────────────────────
    private static Control IconText(MaterialIconKind kind, string text, IBrush fg)
    {
        // fg colours only the icon. The label's TextBlock inherits the button's foreground.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new MaterialIcon { Kind = kind, Width = 15, Height = 15, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
}
