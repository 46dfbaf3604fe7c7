/*
 * Builds a button whose face shows a Hijri date range and whose flyout holds two rows of day,
 * month and year combo boxes. The combos are the only state: each item carries an int Tag, with 0
 * meaning blank, and From and To are recomputed from those tags on every read through
 * DateCombos.Read. Apply refreshes the face, hides the flyout and raises Applied, while clearing
 * resets both rows and refreshes the face without raising it. DatePopoverChrome draws the face and
 * DateCombos builds, selects, resets and reads the combos.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// A single date-range filter: a button showing the active range that opens an anchored
/// two-combo (يوم/شهر/سنة — Hijri) popover. Because it opens as a Flyout it can never
/// collide with other open menus or sit off-screen.
/// </summary>
public partial class HijriDateRangePopover : Button
{
    /// <summary>
    /// Start (first three) and end (last three) day, month and year combos; their selected Tags
    /// hold the whole range.
    /// </summary>
    private readonly ComboBox _fd, _fm, _fy, _td, _tm, _ty;

    public event Action? Applied;

    /// <summary>
    /// Falls back to gray when there is no current application, the key is missing or the resource
    /// is not a brush.
    /// </summary>
    private static IBrush Tok(string k) =>
        Avalonia.Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    public HijriDateRangePopover(bool defaultToday = true)
    {
        Height = 40; Padding = new Thickness(12, 0); VerticalContentAlignment = VerticalAlignment.Center;
        CornerRadius = new CornerRadius(10);
        Background = Tok("InputBg"); Foreground = Tok("TextSecondary");
        BorderBrush = Tok("InputBorder"); BorderThickness = new Thickness(1);

        var (hy, hm, hd) = Ui.HijriParts(DateTime.Today);
        // Days run 1 to 30 whatever the month, and years span four values: for a current year of
        // 1446 the list is 1444 to 1447, after the blank entry.
        _fd = DateCombos.Num(1, 30); _fm = DateCombos.Num(1, 12); _fy = DateCombos.Num(hy - 2, hy + 1);
        _td = DateCombos.Num(1, 30); _tm = DateCombos.Num(1, 12); _ty = DateCombos.Num(hy - 2, hy + 1);
        // With defaultToday false every combo stays blank, so the face shows the prompt. Sel
        // leaves a combo blank if today's part is not among its items.
        if (defaultToday)                                                // اليوم فقط — clean default
        {
            DateCombos.Sel(_fd, hd); DateCombos.Sel(_fm, hm); DateCombos.Sel(_fy, hy);
            DateCombos.Sel(_td, hd); DateCombos.Sel(_tm, hm); DateCombos.Sel(_ty, hy);
        }

        var rows = new StackPanel { Spacing = 9, Width = 280 };
        rows.Children.Add(new TextBlock { Text = "تحديد الفترة", FontSize = 13, FontWeight = FontWeight.SemiBold });
        rows.Children.Add(DateCombos.Header());
        rows.Children.Add(DateCombos.Row("من", _fd, _fm, _fy));
        rows.Children.Add(DateCombos.Row("إلى", _td, _tm, _ty));

        var apply = new Button { Content = "تطبيق", HorizontalAlignment = HorizontalAlignment.Stretch, Width = 150 };
        apply.Classes.Add("primary");
        var clear = new Button { Content = "مسح" };
        clear.Classes.Add("secondary");
        // The face is rebuilt before Applied fires, so listeners see the new label; Applied is
        // raised only here, not by clear or Clear().
        apply.Click += (_, _) => { Content = Label(); (Flyout as Flyout)?.Hide(); Applied?.Invoke(); };
        // Resets both rows but leaves the flyout open and raises no Applied event.
        clear.Click += (_, _) => { DateCombos.Reset(_fd, _fm, _fy); DateCombos.Reset(_td, _tm, _ty); Content = Label(); };
        rows.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0),
            Children = { apply, clear }
        });

        Flyout = new Flyout
        {
            Content = rows, Placement = PlacementMode.BottomEdgeAlignedRight,
            FlyoutPresenterClasses = { "datepop" }
        };
        Content = Label();
    }

    /// <summary>
    /// Read on each access, so these reflect selections not yet applied; null when any part is
    /// blank or the conversion throws. Nothing keeps From on or before To.
    /// </summary>
    public DateTime? From => DateCombos.Read(_fd, _fm, _fy);
    public DateTime? To => DateCombos.Read(_td, _tm, _ty);

    public void Clear() { DateCombos.Reset(_fd, _fm, _fy); DateCombos.Reset(_td, _tm, _ty); Content = Label(); }

    /// <summary>The button's face: the chosen range, or a prompt while either end is unset.</summary>
    private Control Label() => From == null || To == null
        ? DatePopoverChrome.Label("اختر الفترة", Tok("TextMuted"), Tok("TextMuted"))
        : DatePopoverChrome.Label(From == To ? HijriText(_fd, _fm, _fy) : HijriText(_fd, _fm, _fy) + " — " + HijriText(_td, _tm, _ty), Tok("TextPrimary"), Tok("TextMuted"));

    /// <summary>Hijri date text from the day/month/year combo boxes (— if unset).</summary>
    internal static string HijriText(ComboBox d, ComboBox m, ComboBox y)
    {
        var v = DateCombos.Read(d, m, y);
        return v == null ? "—" : Ui.HijriDate(v.Value);
    }
}

/// <summary>Shared visual chrome so every date-range trigger looks identical
/// (icon · label · arrow).</summary>
internal static class DatePopoverChrome
{
    public static Control Label(string text, IBrush textBrush, IBrush iconBrush) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new MaterialIcon { Kind = MaterialIconKind.CalendarRangeOutline, Width = 16, Height = 16,
                Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, FontSize = 13.5, FontWeight = FontWeight.Normal,
                Foreground = textBrush, VerticalAlignment = VerticalAlignment.Center },
            new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Width = 14, Height = 14,
                Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center }
        }
    };
}

/// <summary>Shared Hijri day/month/year combo builders + reader.</summary>
internal static class DateCombos
{
    public static ComboBox Num(int min, int max)
    {
        var cb = new ComboBox { Width = 66, Height = 34, VerticalContentAlignment = VerticalAlignment.Center };
        // Tag 0 marks the blank entry, and Read treats any 0 part as unset, so real values must
        // start at 1.
        cb.Items.Add(new ComboBoxItem { Content = "—", Tag = 0 });
        for (int v = min; v <= max; v++) cb.Items.Add(new ComboBoxItem { Content = Ar.Num(v), Tag = v });
        cb.SelectedIndex = 0;                                            // blank by default
        return cb;
    }

    public static void Sel(ComboBox cb, int value)
    {
        // Matches by Tag rather than display text; if no item carries the value, the current
        // selection is kept.
        if (System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OfType<ComboBoxItem>(cb.Items), i => i.Tag is int t && t == value) is { } it)
            cb.SelectedItem = it;
    }

    public static void Reset(ComboBox d, ComboBox m, ComboBox y)
    { d.SelectedIndex = 0; m.SelectedIndex = 0; y.SelectedIndex = 0; }

    /// <summary>
    /// Yields 0, the blank sentinel, when nothing is selected or the tag is not an int.
    /// </summary>
    public static int Tag(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag is int t ? t : 0;

    /// <summary>سنة شهر يوم combos → Gregorian DateTime, or null if any part is blank.</summary>
    public static DateTime? Read(ComboBox d, ComboBox m, ComboBox y)
    {
        var day = Tag(d); var month = Tag(m); var year = Tag(y);
        if (day == 0 || month == 0 || year == 0) return null;
        // Any exception from the conversion is swallowed, so a combination it rejects reads as
        // unset, the same as a blank part.
        try { return Ui.FromHijri(year, month, day); } catch { return null; }
    }

    // Header row (يوم · شهر · سنة captions over the combos) with a small leading spacer
    // matching the "من / إلى" label column of Row().
    public static StackPanel Header()
    {
        var r = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // This width of 30 and the spacing of 6 match Row's label column, and caption width 66
        // matches Num's combo width, so captions sit over their combos.
        r.Children.Add(new TextBlock { Width = 30 });
        foreach (var cap in new[] { "يوم", "شهر", "سنة" })
            r.Children.Add(new TextBlock { Text = cap, Width = 66,
                FontSize = 11, Foreground = Brush.Parse("#8a9099"), TextAlignment = TextAlignment.Center });
        return r;
    }

    public static StackPanel Row(string label, ComboBox d, ComboBox m, ComboBox y)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // A null label becomes an empty string; the fixed width keeps both rows' combos aligned
        // under the header.
        row.Children.Add(new TextBlock { Text = label ?? "", Width = 30, FontSize = 12,
            Foreground = Brush.Parse("#535760"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(d); row.Children.Add(m); row.Children.Add(y);
        return row;
    }
}
