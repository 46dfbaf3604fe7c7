/*
 * A horizontal 12-hour time picker made of hour, minute and period combo boxes that converts to
 * and from 24-hour time. Set maps a 24-hour value onto the three selected indices, Get24 maps them
 * back to "HH:mm", and the string constructor parses its input with TimeSpan, defaulting to 13:00.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MidaLix.Views;

/// <summary>اختيار وقت بصيغة 12 ساعة — ساعة + دقائق + صباحاً/مساءً.</summary>
public class HijriTimePicker : StackPanel
{
    private readonly ComboBox _h, _m, _p;

    /// <summary>الوقت 24 ساعة الابتدائي.</summary>
    public HijriTimePicker(int h24 = 13, int min = 0)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 5;
        VerticalAlignment = VerticalAlignment.Center;
        _h = NumCombo(1, 12, 56);
        _m = NumCombo(0, 59, 56);
        _p = new ComboBox { Width = 88, VerticalAlignment = VerticalAlignment.Center };
        _p.Items.Add(new ComboBoxItem { Content = "صباحاً", Tag = "am" });
        _p.Items.Add(new ComboBoxItem { Content = "مساءً", Tag = "pm" });
        Set(h24, min);
        Children.Add(_h);
        Children.Add(Colon());
        Children.Add(_m);
        Children.Add(_p);
    }

    /// <summary>
    /// Parse runs twice, once for each tuple element; both calls give the same result.
    /// </summary>
    public HijriTimePicker(string hhmm) : this(Parse(hhmm).h, Parse(hhmm).m) { }

    private void Set(int h24, int min)
    {
        bool pm = h24 >= 12;
        // Hour 0 becomes 12 AM (index 11) and 13 becomes 1 PM (index 0).
        int h12 = h24 % 12;
        if (h12 == 0) h12 = 12;
        _h.SelectedIndex = h12 - 1;
        // The minute list starts at 0, so the index equals the minute.
        _m.SelectedIndex = Math.Clamp(min, 0, 59);
        _p.SelectedIndex = pm ? 1 : 0;
    }

    /// <summary>القيمة بصيغة 24 ساعة (HH:mm).</summary>
    public string Get24()
    {
        int h12 = _h.SelectedIndex + 1;
        // Max turns an empty minute selection (-1) into 0.
        int min = Math.Max(0, _m.SelectedIndex);
        bool pm = _p.SelectedIndex == 1;
        // 12 PM gives 0 + 12 = 12 and 12 AM gives 0, i.e. "00:mm".
        int h = h12 % 12;
        if (pm) h += 12;
        return $"{h:D2}:{min:D2}";
    }

    private static (int h, int m) Parse(string hhmm)
    {
        // Only Hours and Minutes are kept, so any day part accepted by TryParse is dropped.
        if (!TimeSpan.TryParse(hhmm, out var ts)) return (13, 0);
        return (ts.Hours, ts.Minutes);
    }

    private static TextBlock Colon() => new() { Text = ":", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.Bold };

    private static ComboBox NumCombo(int from, int to, double w)
    {
        var c = new ComboBox { Width = w, VerticalAlignment = VerticalAlignment.Center };
        for (int i = from; i <= to; i++) c.Items.Add(new ComboBoxItem { Content = Ar.Num(i) });
        return c;
    }
}
