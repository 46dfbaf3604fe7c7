/*
 * A dialog that works out how many minutes a student arrived late, from an official entry time and
 * an actual entry time, both picked in 12-hour form. The constructor builds the whole layout, and
 * TimeRow hands the hour, minute and marker controls of each row back into the readonly fields.
 * Calc turns each row into minutes since midnight through Minutes, subtracts, and writes the
 * result to the read-only box, clamping anything that is not positive to 0. The OK button closes
 * the dialog with that number parsed as an int, while Exit and Escape close it with null.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// حاسبة زمنية: الفرق بين وقت الدخول الرسمي ووقت الدخول الفعلي ⇒ عدد دقائق التأخير.
/// </summary>
public class LateCalcDialog : FormDialog
{
    /// <summary>
    /// These fields are assigned only through TimeRow's out parameters inside the constructor,
    /// which readonly fields allow.
    /// </summary>
    private readonly NumericUpDown _offH, _offM, _actH, _actM;
    private readonly ComboBox _offAp, _actAp;
    private readonly TextBox _result;

    public LateCalcDialog()
    {
        Title = "احتساب عدد دقائق التأخير";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = global::Avalonia.Media.FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // Both rows start at the same current time, so pressing the calculate button right away
        // yields 0.
        var now = DateTime.Now;
        var panel = new StackPanel { Margin = new Thickness(24, 22), Spacing = 10 };

        panel.Children.Add(new TextBlock
        {
            Text = "احتساب عدد دقائق التأخير",
            FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary")
        });
        panel.Children.Add(new TextBlock
        {
            Text = "عدّل وقت الدخول الرسمي ووقت دخول الطالب، ثم اضغط «احسب».",
            FontSize = 13.5, Foreground = Tok("TextMuted"),
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
        });

        panel.Children.Add(Field("وقت الدخول الرسمي", TimeRow(now, out _offH, out _offM, out _offAp)));
        panel.Children.Add(Field("وقت دخول الطالب", TimeRow(now, out _actH, out _actM, out _actAp)));

        // Starts at "0", and only Calc changes it afterwards, always to a non-negative integer
        // string.
        _result = new TextBox
        {
            Text = "0",
            IsReadOnly = true,
            Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Tok("InputBg"),
            BorderBrush = Tok("InputBorder")
        };
        var calcBtn = new Button
        {
            Classes = { "primary" },
            Height = 44,
            Content = IconText(MaterialIconKind.Calculator, "احسب", 16, Brushes.White),
            Margin = new Thickness(8, 0, 0, 0)
        };
        calcBtn.Click += (_, _) => Calc();

        var resultRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(_result, 0); Grid.SetColumn(calcBtn, 1);
        resultRow.Children.Add(_result); resultRow.Children.Add(calcBtn);
        panel.Children.Add(Field("مدة التأخير (بالدقائق)", resultRow));

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 10, Margin = new Thickness(0, 6, 0, 0)
        };
        var ok = new Button
        {
            Classes = { "primary" }, Height = 44,
            Content = IconText(MaterialIconKind.Check, "موافق", 16, Brushes.White),
            Padding = new Thickness(16, 0)
        };
        // The box only ever holds an integer, so v is normally that number; null is returned only
        // if parsing fails.
        ok.Click += (_, _) =>
        {
            var v = int.TryParse(_result.Text, out var n) ? n : (int?)null;
            Close(v);
        };
        var cancel = new Button { Content = "خروج", Classes = { "secondary" }, Height = 44, Padding = new Thickness(14, 0) };
        cancel.Click += (_, _) => Close(null);
        btns.Children.Add(ok); btns.Children.Add(cancel);
        panel.Children.Add(btns);

        // Escape behaves exactly like the Exit button and returns null.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(null); };

        // The window itself is transparent and has no decorations, so this white bordered card is
        // the visible dialog. Its 16-pixel margin leaves room inside the window for the drop
        // shadow.
        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = panel
        };
    }

    /// <summary>
    /// Example: official 8:00 ص gives 480 and actual 8:25 ص gives 505, so the box shows 25. An
    /// actual time equal to or before the official one shows 0 in the Danger brush. There is no
    /// wrap past midnight, so 11:50 م (1430) against 12:10 ص (10) also gives 0.
    /// </summary>
    private void Calc()
    {
        var off = Minutes(_offH, _offM, _offAp);
        var act = Minutes(_actH, _actM, _actAp);
        var diff = act - off;
        _result.Foreground = diff > 0 ? Tok("TextPrimary") : Tok("Danger");
        _result.Text = (diff > 0 ? diff : 0).ToString();
    }

    /// <summary>
    /// Returns minutes since midnight. A null hour counts as 12, and a null minute counts as 0. The
    /// evening marker is detected by comparing the selected item's text, so an empty selection
    /// counts as morning.
    /// </summary>
    private static int Minutes(NumericUpDown h, NumericUpDown m, ComboBox ap)
    {
        int hour = (int)(h.Value ?? 12);
        int min = (int)(m.Value ?? 0);
        bool pm = (ap.SelectedItem as ComboBoxItem)?.Content?.ToString() == "م";
        // Taking hour % 12 maps 12 to 0 before the offset is added. So 12 ص becomes 0 and 12 م
        // becomes 720, and 3:15 م gives 15*60+15 = 915.
        int hour24 = hour % 12 + (pm ? 12 : 0);
        return hour24 * 60 + min;
    }

    /// <summary>صف اختيار الوقت بصيغة 12 ساعة (س:د + ص/م).</summary>
    private static Control TimeRow(DateTime now, out NumericUpDown hour, out NumericUpDown minute, out ComboBox ampm)
    {
        // Converts the 24-hour clock to 1–12. For example, 15 becomes 3, and both 0 and 12 become
        // 12.
        int h12 = now.Hour % 12;
        if (h12 == 0) h12 = 12;
        hour = new NumericUpDown
        {
            Minimum = 1, Maximum = 12, Value = h12, FormatString = "0",
            Width = 90, Height = 44, CornerRadius = new CornerRadius(10),
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
        };
        minute = new NumericUpDown
        {
            Minimum = 0, Maximum = 59, Value = now.Minute, FormatString = "00",
            Width = 90, Height = 44, CornerRadius = new CornerRadius(10),
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
        };
        ampm = new ComboBox
        {
            Width = 70, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
        };
        ampm.Items.Add(new ComboBoxItem { Content = "ص" });
        ampm.Items.Add(new ComboBoxItem { Content = "م" });
        // Index 1 is the second marker item, the one Minutes treats as the afternoon half.
        ampm.SelectedIndex = now.Hour >= 12 ? 1 : 0;

        // Column 0 holds the hour and column 1 its label. Column 2 is a fixed 6-pixel gap, column
        // 3 holds the minute and column 4 its label. Column 5 is an 8-pixel gap before the marker
        // combo in column 6.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,6,Auto,Auto,8,Auto") };
        Dam(grid, 0, hour);
        Dam(grid, 1, new TextBlock { Text = "س", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0), Foreground = Tok("TextFaint") });
        Dam(grid, 3, minute);
        Dam(grid, 4, new TextBlock { Text = "د", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0), Foreground = Tok("TextFaint") });
        Dam(grid, 6, ampm);
        return grid;

        static void Dam(Grid g, int c, Control ctl)
        {
            Grid.SetColumn(ctl, c);
            g.Children.Add(ctl);
        }
    }

    /// <summary>
    /// Looks up a brush resource by key in the application. It falls back to gray when there is no
    /// application, the key is missing, or the resource is not a brush.
    /// </summary>
    private static IBrush Tok(string k) =>
        Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Stacks a caption above the given control, with 3 pixels between them.
    /// </summary>
    private static Control Field(string label, Control c)
    {
        var p = new StackPanel { Spacing = 3 };
        p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        p.Children.Add(c);
        return p;
    }

    /// <summary>
    /// Builds button content as a Material icon of the given size and brush, followed by the text,
    /// laid out horizontally.
    /// </summary>
    private static Control IconText(MaterialIconKind kind, string text, double size, IBrush brush)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
}
