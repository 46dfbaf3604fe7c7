/*
 * Builds, entirely in code, a borderless right-to-left modal that collects a sheet title, any
 * number of captioned extra text boxes, an optional behavior-type choice and a row-shading flag.
 * It closes with true for Continue or Enter and false for Cancel or Escape. The constructor places
 * every control in a white rounded card, and the read-only properties and Extra read those same
 * controls back, so values come from them once the dialog has closed. While the dialog is open, a
 * scrim is attached to the owner window and released on close.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// Sheet options dialog: title + optional extra fields + optional behavior type + "shade rows" checkbox + Cancel/Continue.
/// Enter = OK; Escape = Cancel.
/// </summary>
public class SheetOptionsDialog : FormDialog
{
    // scrim behind for the target-page dimming look
    System.IDisposable? _scrim;

    readonly TextBox _title;
    readonly CheckBox _shade;
    /// <summary>
    /// Stays null unless withBehaviorType is true, and in that case BehaviorType also returns null.
    /// </summary>
    readonly ComboBox? _behaviorType;
    /// <summary>
    /// Holds one box per extraFields caption in the same order, so Extra(i) reads the i-th
    /// caption's box; an index outside the list gives an empty string.
    /// </summary>
    readonly List<TextBox> _extras = new();

    /// <summary>
    /// Resolves a themed brush by resource key from the running application; with no application,
    /// or a key that does not resolve to a brush, gray is used so the dialog still renders.
    /// </summary>
    static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    public SheetOptionsDialog(string defaultTitle, bool withBehaviorType = false, string[]? extraFields = null)
    {
        Title = "عنوان الكشف";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;           // custom radius — no native corner square
        // Together with the transparent background, this lets the card's rounded corners and
        // shadow show instead of a square window.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None; // our own title bar

        var root = new StackPanel { Margin = new Thickness(22, 18), Spacing = 12 };

        // header
        root.Children.Add(new TextBlock { Text = "عنوان الكشف", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        root.Children.Add(new TextBlock
        {
            Text = "عنوان يظهر أعلى الكشف (يمكن تركه فارغاً لاستخدام العنوان الافتراضي).",
            FontSize = 13.5, Foreground = Tok("TextMuted"), TextWrapping = TextWrapping.Wrap
        });

        // The box starts with defaultTitle; TitleText turns a null text into an empty string, so a
        // cleared box yields an empty title.
        _title = new TextBox
        {
            Text = defaultTitle,
            Watermark = "يمكن تركه فارغاً",
            Height = 44,
            CornerRadius = new CornerRadius(10),
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        root.Children.Add(_title);

        // A null or empty array adds nothing; each caption adds a label and a box, e.g. two
        // captions add four children after the title box.
        if (extraFields != null)
            foreach (var caption in extraFields)
            {
                root.Children.Add(new TextBlock { Text = caption, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
                var tb = new TextBox { Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
                _extras.Add(tb);
                root.Children.Add(tb);
            }

        if (withBehaviorType)
        {
            root.Children.Add(new TextBlock { Text = "نوع السلوك", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
            _behaviorType = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 44, CornerRadius = new CornerRadius(10),
                Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center
            };
            foreach (var it in new[] { "كلاهما", "إيجابية", "سلبية" }) _behaviorType.Items.Add(new ComboBoxItem { Content = it });
            // Index 0 is the "both" entry, so BehaviorType stays null unless the user picks one of
            // the other two, which map to the strings the caller receives.
            _behaviorType.SelectedIndex = 0;
            root.Children.Add(_behaviorType);
        }

        // The checkbox keeps left-to-right flow inside the right-to-left window and starts
        // unchecked, so Shade is false unless ticked.
        _shade = new CheckBox { FlowDirection = FlowDirection.LeftToRight };
        var shadeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        shadeRow.Children.Add(_shade);
        shadeRow.Children.Add(new TextBlock { Text = "تظليل الصفوف", VerticalAlignment = VerticalAlignment.Center, Foreground = Tok("TextSecondary") });
        root.Children.Add(shadeRow);

        // actions
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var cancel = new Button { Content = "إلغاء", Classes = { "secondary" }, Height = 44, Padding = new Thickness(20, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        // The bool passed to Close becomes the dialog result the caller awaits.
        cancel.Click += (_, _) => Close(false);

        // "متابعة" with a forward arrow on its (visual-left) edge.
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The icon is added before the text in a row that inherits left-to-right flow, placing it
        // on the label's visual left edge.
        label.Children.Add(new MaterialIcon { Kind = MaterialIconKind.ArrowLeft, Width = 16, Height = 16, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        label.Children.Add(new TextBlock { Text = "متابعة", VerticalAlignment = VerticalAlignment.Center });
        var ok = new Button { Classes = { "primary" }, Content = label, Height = 44, Padding = new Thickness(22, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => Close(true);
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        root.Children.Add(actions);

        // The card carries the visible background, border, radius and shadow; its 16-pixel margin
        // leaves room for the shadow inside the transparent window.
        var card = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = root
        };
        Content = card;

        // A scrim is attached only when the owner is a Window; the returned handle is kept so
        // Closed can release it.
        Opened += (_, _) => { if (Owner is Window w) _scrim = Modal.AttachScrim(w); };
        // The null-conditional call covers dialogs opened without an owner, and clearing the field
        // prevents a second dispose.
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };

        // Escape and Enter reaching the window close it with the same results as Cancel and
        // Continue; any other key is ignored.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close(false);
            else if (e.Key == Key.Enter) Close(true);
        };
    }

    /// <summary>Title entered by the user (may be blank → caller falls back to the default title).</summary>
    public string TitleText => _title.Text ?? "";
    /// <summary>Whether the rows of the sheet should be shaded.</summary>
    public bool Shade => _shade.IsChecked == true;

    /// <summary>Value of an extra single-line text box passed via <c>extraFields</c>.</summary>
    public string Extra(int i) => (i >= 0 && i < _extras.Count) ? (_extras[i].Text ?? "") : "";

    /// <summary>Behavior type chosen by the user: <c>ايجابية</c> / <c>مخالفة</c>, or null if not enabled or both were chosen.</summary>
    public string? BehaviorType => _behaviorType?.SelectedItem is ComboBoxItem it
        ? it.Content?.ToString() switch
        {
            "إيجابية" => "ايجابية",
            "سلبية" => "مخالفة",
            _ => null
        } : null;
}
