/*
 * Shows a borderless modal card where the user picks a send date from a HijriDatePopover and a
 * time from a HijriTimePicker, both seeded one hour ahead of now. The schedule button combines the
 * popover's date with the picker's hour and minute into Selected and closes with true. Cancel or
 * Escape close with false and leave Selected null. While the dialog is open, a scrim from
 * Modal.AttachScrim covers the owner window.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;

namespace MidaLix.Views;

/// <summary>جدولة الإرسال (هجري): تاريخ بالتقويم الهجري + وقت.</summary>
public class SchedulePickDialog : FormDialog
{
    private readonly HijriDatePopover _date;
    private readonly HijriTimePicker _time;
    /// <summary>
    /// Null until the schedule button is pressed, so callers should read it only after a true
    /// result. Its seconds are always zero.
    /// </summary>
    public DateTime? Selected { get; private set; }

    public SchedulePickDialog()
    {
        Title = "جدولة الإرسال"; Width = 420; SizeToContent = SizeToContent.Height; CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik"); FontSize = 13;
        Background = Brushes.Transparent; TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent }; WindowDecorations = WindowDecorations.None;

        // Both controls are seeded from one DateTime so the date and time agree across midnight:
        // at 23:30 the default becomes 00:30 on the next day, not 00:30 today.
        var defaults = DateTime.Now.AddHours(1);
        _date = new HijriDatePopover(defaults, false) { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Right };
        _time = new HijriTimePicker(defaults.Hour, defaults.Minute);

        var outer = new StackPanel { Margin = new Thickness(24, 22), Spacing = 12 };
        outer.Children.Add(new TextBlock { Text = "جدولة الإرسال لاحقاً", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        outer.Children.Add(new TextBlock { Text = "اختر تاريخ ووقت الإرسال بالتقويم الهجري (سيُرسل تلقائياً عند حلول الموعد).", FontSize = 13.5, Foreground = Tok("TextMuted"), TextWrapping = TextWrapping.Wrap });
        outer.Children.Add(Field("التاريخ (هجري)", _date));
        outer.Children.Add(Field("الوقت", _time));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var schedule = new Button { Height = 44, Padding = new Thickness(18, 0), Content = IconText(Material.Icons.MaterialIconKind.CalendarCheckOutline, "جدولة", Brushes.White) };
        schedule.Classes.Add("primary");
        schedule.Click += (_, _) =>
        {
            // Get24 is parsed as a TimeSpan, so "14:05" gives 14 hours 5 minutes. If it does not
            // parse, 13:00 is used instead of failing.
            var t = TimeSpan.TryParse(_time.Get24(), out var tt) ? tt : new TimeSpan(13, 0, 0);
            // Date strips any time part of the popover value before the hour and minute are added,
            // so the 10th with 14:05 yields the 10th at 14:05:00. Seconds from the parsed time are
            // dropped.
            var dt = _date.ValueOrToday.Date.AddHours(t.Hours).AddMinutes(t.Minutes);
            // Selected is assigned before Close(true), so it is in place by the time the result is
            // reported.
            Selected = dt; Close(true);
        };
        var cancel = new Button { Content = "إلغاء", Height = 44, Padding = new Thickness(16, 0) };
        cancel.Classes.Add("secondary");
        cancel.Click += (_, _) => Close(false);
        actions.Children.Add(schedule);
        actions.Children.Add(cancel);
        outer.Children.Add(actions);

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = outer
        };
        Content = card;

        // The scrim is attached only when Owner is a Window; otherwise _scrim stays null and
        // Closed has nothing to dispose.
        Opened += (_, _) => { if (Owner is Window o) _scrim = Modal.AttachScrim(o); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
    }
    private IDisposable? _scrim;

    /// <summary>
    /// Puts a semibold caption 4 units above the given control, for both the date row and the time
    /// row.
    /// </summary>
    private static Control Field(string label, Control c)
    {
        var p = new StackPanel { Spacing = 4 };
        p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        p.Children.Add(c);
        return p;
    }

    private static Control IconText(Material.Icons.MaterialIconKind kind, string text, IBrush iconBrush)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = 15, Height = 15, Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// Looks up a theme brush by key in the application resources and falls back to gray when the
    /// key is missing or is not a brush. It needs Application.Current to be set.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;
}
