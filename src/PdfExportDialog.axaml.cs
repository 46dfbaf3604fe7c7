/*
 * Builds a borderless dialog that asks for a PDF report's title, page orientation and whether to
 * put the letterhead on top. It closes with true to export and false to cancel. All controls are
 * assembled in code into one rounded card holding a header, the inputs and two buttons. The three
 * public properties read the chosen values straight from the controls, so they reflect the state
 * at close time. Colours come from application brush resources looked up by key through Tok, with
 * gray as the fallback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

public class PdfExportDialog : FormDialog
{
    private readonly TextBox _title;
    private readonly CheckBox _header;
    private readonly ComboBox _orient;

    /// <summary>
    /// A blank or whitespace-only title falls back to the default title. Otherwise surrounding
    /// spaces are trimmed, so "  Grades " becomes "Grades".
    /// </summary>
    public string ReportTitle => string.IsNullOrWhiteSpace(_title.Text) ? "تقرير" : _title.Text.Trim();
    /// <summary>
    /// IsChecked is nullable, so only an explicit true counts. Null and false both mean no
    /// letterhead.
    /// </summary>
    public bool IncludeLetterhead => _header.IsChecked == true;
    /// <summary>
    /// Anything but the portrait tag counts as landscape. That includes no selection at all: a null
    /// SelectedItem compares as null != "portrait", which gives true.
    /// </summary>
    public bool Landscape => (_orient.SelectedItem as ComboBoxItem)?.Tag as string != "portrait";

    /// <summary>
    /// Turns off the base dialog's feedback button for this dialog.
    /// </summary>
    protected override bool ShowFeedbackButton => false;

    public PdfExportDialog(string defaultTitle)
    {
        Title = "خيارات تصدير PDF";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        // With no system frame and a transparent window, the rounded, shadowed outer border is
        // what the user sees as the window.
        WindowDecorations = WindowDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        var root = new StackPanel { Margin = new Thickness(22, 18) };

        // شريط العنوان.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 16) };
        // The header's Auto,*,Auto columns hold the icon badge, the stretching title texts and the
        // close button, in that order.
        var iconBadge = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(11),
            Background = Tok("BrandTint"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new MaterialIcon { Kind = MaterialIconKind.FilePdfBox, Width = 22, Height = 22, Foreground = Tok("BrandPrimary"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        Grid.SetColumn(iconBadge, 0);
        header.Children.Add(iconBadge);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0), Spacing = 2 };
        texts.Children.Add(new TextBlock { Text = "خيارات تصدير PDF", FontSize = 17, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), TextAlignment = TextAlignment.Right });
        texts.Children.Add(new TextBlock { Text = "اختر العنوان واتجاه الصفحة قبل التصدير.", FontSize = 12.5, Foreground = Tok("TextMuted"), TextAlignment = TextAlignment.Right });
        Grid.SetColumn(texts, 1);
        header.Children.Add(texts);

        var close = new Button
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
            Background = Tok("InputBg"), BorderThickness = new Thickness(0), Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 18, Height = 18, Foreground = Tok("TextSecondary") }
        };
        // The close button cancels, the same as the Cancel button and Escape.
        close.Click += (_, _) => Close(false);
        Grid.SetColumn(close, 2);
        header.Children.Add(close);

        root.Children.Add(header);

        var ctrl = new StackPanel { Spacing = 12 };

        ctrl.Children.Add(Lbl("عنوان التقرير"));
        _title = new TextBox
        {
            Text = defaultTitle, Height = 44, CornerRadius = new CornerRadius(10),
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
            Padding = new Thickness(12, 0), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center
        };
        ctrl.Children.Add(_title);

        ctrl.Children.Add(Lbl("اتجاه الصفحة"));
        _orient = new ComboBox
        {
            Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(10),
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
            Padding = new Thickness(12, 0), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center
        };
        // Landscape reads the Tag values, not the display text, so the text can change freely as
        // long as the tags stay the same.
        _orient.Items.Add(new ComboBoxItem { Content = "عرضي (أفقي)", Tag = "landscape" });
        _orient.Items.Add(new ComboBoxItem { Content = "طولي (رأسي)", Tag = "portrait" });
        // Index 0 makes landscape the default choice.
        _orient.SelectedIndex = 0;
        ctrl.Children.Add(_orient);

        // _header is assigned here through the out argument, which is how this readonly field gets
        // its value in the constructor. The checkbox starts checked.
        ctrl.Children.Add(Ui.LabeledCheck("وضع كليشة المدرسة في أعلى التقرير", true, out _header));
        root.Children.Add(ctrl);

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 18, 0, 0)
        };
        var cancel = new Button { Content = "إلغاء", Classes = { "secondary" }, Height = 44, Padding = new Thickness(20, 0) };
        cancel.Click += (_, _) => Close(false);
        var ok = new Button { Classes = { "primary" }, Height = 44, Padding = new Thickness(22, 0), Content = IconLabel(MaterialIconKind.FilePdfBox, "تصدير", Brushes.White) };
        ok.Click += (_, _) => Close(true);
        btns.Children.Add(cancel);
        btns.Children.Add(ok);
        root.Children.Add(btns);

        // Window-level keys mirror the buttons: Enter exports and Escape cancels.
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) Close(false);
            else if (e.Key == Avalonia.Input.Key.Enter) Close(true);
        };

        // The 16-unit margin leaves room around the card for the shadow to draw. ClipToBounds
        // keeps the content inside the rounded corners.
        var outer = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = root
        };
        Content = outer;
    }

    private static TextBlock Lbl(string t) => new()
    {
        Text = t, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary")
    };

    /// <summary>
    /// A missing key, or a resource that is not a brush, yields gray. Application.Current must
    /// already exist.
    /// </summary>
    private static IBrush Tok(string k) =>
        Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// The icon and the text share one colour, so the export button's content reads as a single
    /// label.
    /// </summary>
    private static Control IconLabel(MaterialIconKind kind, string text, IBrush color) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Children =
        {
            new MaterialIcon { Kind = kind, Width = 16, Height = 16, Foreground = color, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, Foreground = color, VerticalAlignment = VerticalAlignment.Center },
        }
    };
}
