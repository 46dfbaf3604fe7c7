using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace MidaLix.Views;

/// <summary>
/// Hijri date picker made of three dropdowns: year (the current Hijri year and
/// the next), month and day. Each item's <b>Tag</b> holds the real number and its
/// <b>Content</b> the Arabic-Indic digits; <see cref="GetDate"/> converts the
/// chosen combination back to a Gregorian date.
/// </summary>
public class HijriDatePicker : StackPanel
{
    private readonly ComboBox _y, _m, _d;

    /// <param name="init">initial date (Gregorian), shown in its Hijri form.</param>
    public HijriDatePicker(DateTime? init = null)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        VerticalAlignment = VerticalAlignment.Center;

        var (y, m, d) = Ui.HijriParts(init ?? DateTime.Today);

        _y = new ComboBox { Width = 92, VerticalAlignment = VerticalAlignment.Center };
        for (int i = y; i <= y + 1; i++)                          // two hijri years from now
            _y.Items.Add(new ComboBoxItem { Content = Ar.Num(i), Tag = i });

        _m = new ComboBox { Width = 72, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 1; i <= 12; i++)
            _m.Items.Add(new ComboBoxItem { Content = Ar.Num(i), Tag = i });

        _d = new ComboBox { Width = 72, VerticalAlignment = VerticalAlignment.Center };

        // Index 0 is the Hijri year of the initial date.
        _y.SelectedIndex = 0;                                     // current year
        _m.SelectedIndex = m - 1;
        // Year and month must already be selected, because RebuildDays reads their tags.
        RebuildDays(d);

        // These handlers are attached only after the initial selections, so setting them up does
        // not trigger extra rebuilds that ignore the given day.
        _y.SelectionChanged += (_, _) => RebuildDays();
        _m.SelectionChanged += (_, _) => RebuildDays();

        // Order day / month / year, separated by slashes.
        Children.Add(_d);
        Children.Add(Slash());
        Children.Add(_m);
        Children.Add(Slash());
        Children.Add(_y);
    }

    /// <summary>
    /// Re-fills the day list after a year/month change, keeping the chosen day
    /// and clamping it to the length of the selected Hijri month.
    /// </summary>
    private void RebuildDays(int? want = null)
    {
        int y = Tag(_y, 1447), m = Tag(_m, 1);
        int n = Ui.HijriDaysInMonth(y, m);
        // With no explicit day, the current selection is read before the list is cleared. An empty
        // list gives index -1, so sel becomes 0 and is then raised to 1.
        int sel = want ?? _d.SelectedIndex + 1;
        if (sel < 1)
            sel = 1;
        // Clamps to the month's length. For example, day 30 becomes day 29 when the new month has
        // 29 days.
        if (sel > n)
            sel = n;

        // Clearing drops the selection, which is why sel is captured above.
        _d.Items.Clear();
        for (int i = 1; i <= n; i++)
            _d.Items.Add(new ComboBoxItem { Content = Ar.Num(i), Tag = i });
        _d.SelectedIndex = sel - 1;
    }

    /// <summary>The picked date at <paramref name="h"/>:<paramref name="min"/>.</summary>
    public DateTime GetDate(int h, int min) =>
        Ui.FromHijri(Tag(_y, 1447), Tag(_m, 1), Tag(_d, 1), h, min);

    /// <summary>
    /// Returns the fallback when nothing is selected or the Tag is not an int.
    /// </summary>
    private static int Tag(ComboBox cb, int fallback) =>
        (cb.SelectedItem as ComboBoxItem)?.Tag is int n ? n : fallback;

    private static TextBlock Slash() => new TextBlock
    {
        Text = "/",
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = Avalonia.Media.Brush.Parse("#8a9099"),
    };
}
