using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// A branded yes/no confirmation dialog, code-built. [danger] flips the confirm button + icon
/// to the danger tokens for destructive actions.
/// </summary>
public class ConfirmDialog : Window
{
    /// <summary>
    /// Looks up a theme brush by key; a missing key or a resource that is not a brush falls back to
    /// gray instead of throwing.
    /// </summary>
    private static IBrush Tok(string k) =>
        (Application.Current?.FindResource(k) as IBrush) ?? Brushes.Gray;

    /// <summary>
    /// Disposable returned by Modal.AttachScrim while the dialog is open; null before Opened, when
    /// there is no Window owner, and again after Closed.
    /// </summary>
    private IDisposable? _scrim;

    /// <summary>
    /// cancelText: the secondary button's text. The default "إلغاء" fits negative confirmations
    /// (delete, reject); pass e.g. "لا" for prompts that expect a decision on both sides,
    /// so the dialog doesn't speak two languages in one sentence.
    /// </summary>
    public ConfirmDialog(string title, string message, string confirmText = "تأكيد",
        bool danger = true, string cancelText = "إلغاء")
    {
        Title = title;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;

        // Card pattern: transparent window + margin + offset shadow, real depth.
        Background = Brushes.Transparent;
        // With a transparent window and no system decorations, the 16 dip margin on the card
        // border is the space where the drop shadow is drawn.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // Each StackPanel row is laid out right to left because the window sets
        // FlowDirection.RightToLeft.
        var root = new StackPanel { Margin = new Thickness(24, 22), Spacing = 16 };

        // Icon + text
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 13 };
        head.Children.Add(new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(12),
            Background = danger ? Tok("DangerCircle") : Tok("BrandTint"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new MaterialIcon
            {
                Kind = danger ? MaterialIconKind.DeleteForever : MaterialIconKind.Help,
                Width = 24, Height = 24,
                Foreground = danger ? Tok("Danger") : Tok("BrandPrimary"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        var texts = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock
        {
            Text = title, FontSize = 16, FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary")
        });
        texts.Children.Add(new TextBlock
        {
            Text = message, FontSize = 13, Foreground = Tok("TextSecondary"),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 290
        });
        head.Children.Add(texts);
        root.Children.Add(head);

        // Buttons — laid out in an LTR scope; Esc still cancels regardless of position.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Passing null for cancelText leaves only the confirm button, so the mouse path can only
        // return true; Escape still closes with false.
        if (cancelText != null)
        {
            var cancelBtn = new Button
            {
                Content = cancelText,
                Classes = { "secondary" },
                Height = 42,
                Padding = new Thickness(20, 0),
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // The result of ShowDialog is false for cancel, true for confirm, and null if the
            // window is closed some other way.
            cancelBtn.Click += (_, _) => Close(false);
            buttons.Children.Add(cancelBtn);
        }
        var confirmBtn = new Button
        {
            Content = confirmText,
            Classes = { danger ? "dangerSolid" : "primary" },
            Height = 42,
            Padding = new Thickness(22, 0),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        confirmBtn.Click += (_, _) => Close(true);
        buttons.Children.Add(confirmBtn);
        root.Children.Add(buttons);

        // ClipToBounds keeps child content inside the 16 dip rounded corners.
        Content = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = root
        };

        // Scrim on whichever window owns us, only once the dialog is actually shown.
        Opened += (_, _) =>
        {
            // Runs on Opened and not in the constructor because Owner is only set once the dialog
            // is shown with an owner.
            if (Owner is Window ownerWin) _scrim = Modal.AttachScrim(ownerWin);
        };
        // Disposed on Closed so the owner's scrim is removed however the dialog closes: button,
        // Escape, Enter or otherwise.
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
        KeyDown += (_, e) =>
        {
            // Enter confirms even when danger is true, so a destructive action can be accepted
            // from the keyboard alone.
            if (e.Key == Avalonia.Input.Key.Escape) Close(false);
            else if (e.Key == Avalonia.Input.Key.Enter) Close(true);
        };
    }
}
