/*
 * Builds a scrollable page with three card sections: recurring schedules, custom schedules with
 * chosen recipients, and one-time messages that are waiting for their time. Each section is a
 * StackPanel field that a Load method clears and refills from ApiClient.Instance. The recurring
 * and custom sections both come from GetSchedulesAsync, split on Kind equal to "custom", and the
 * one-time section comes from GetScheduledAsync. Row buttons call the API and then reload only
 * their own section. Add and edit open modal dialogs over the owning Window and send the dialog's
 * BuildBody result.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>جدولة الرسائل — جدولة متكرّرة (يومي/أسبوعي) + رسائل مخصّصة مجدولة + رسائل مجدولة لمرة واحدة.</summary>
public class ScheduledMessagesView : UserControl
{
    /// <summary>
    /// These panels are created once and never replaced; each Load method only clears and refills
    /// the children of its own panel, so the cards built in the constructor keep pointing at them.
    /// </summary>
    private readonly StackPanel _recurring = new() { Spacing = 6 };
    private readonly StackPanel _custom = new() { Spacing = 6 };
    private readonly StackPanel _deferred = new() { Spacing = 6 };

    /// <summary>
    /// Builds three header rows, each with a title and one button, and places each panel inside a
    /// card. It then starts the first load.
    /// </summary>
    public ScheduledMessagesView()
    {
        var root = new StackPanel { Margin = new Thickness(26, 22), Spacing = 14 };

        root.Children.Add(new TextBlock { Text = "جدولة الرسائل", FontSize = 23, FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary"), Margin = new Thickness(0, 0, 0, 4) });

        // بطاقة الجدولة المتكرّرة
        var recHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        recHeader.Children.Add(new TextBlock { Text = "الجدولة المتكرّرة (يومي/أسبوعي)", FontSize = 15,
            FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        // Opens the recurring-schedule dialog through AddSchedule; the custom header below follows
        // the same pattern with AddCustom.
        var addBtn = new Button { Content = IconText(Material.Icons.MaterialIconKind.Plus, "إضافة جدولة", Brushes.White), Height = 38 };
        addBtn.Classes.Add("primary");
        addBtn.Click += async (_, _) => await AddSchedule();
        // Column 1 is Auto-sized, so the button sits at the row's end and the title takes the star
        // column.
        Grid.SetColumn(addBtn, 1);
        recHeader.Children.Add(addBtn);
        root.Children.Add(recHeader);
        root.Children.Add(GreenCard(_recurring));

        // بطاقة الرسائل المخصّصة المجدولة
        var customHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        customHeader.Children.Add(new TextBlock { Text = "رسائل مخصّصة مجدولة (لمستلِمين تختارهم)", FontSize = 15,
            FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        var addCust = new Button { Content = IconText(Material.Icons.MaterialIconKind.Plus, "إضافة جدولة مخصّصة", Brushes.White), Height = 38 };
        addCust.Classes.Add("primary");
        addCust.Click += async (_, _) => await AddCustom();
        Grid.SetColumn(addCust, 1);
        customHeader.Children.Add(addCust);
        root.Children.Add(customHeader);
        root.Children.Add(GreenCard(_custom));

        // بطاقة الرسائل المجدولة (مرة واحدة — لم يحِن وقتها)
        var deferredHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        deferredHeader.Children.Add(new TextBlock { Text = "رسائل مجدولة لمرة واحدة (بانتظار وقتها)", FontSize = 15,
            FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        // Refresh runs the full Load, so it repeats EnsureLoginAsync and reloads all three
        // sections, not just the one-time list under this header.
        var refreshBtn = new Button { Content = IconText(Material.Icons.MaterialIconKind.Refresh, "تحديث", Tok("TextSecondary")), Height = 38 };
        refreshBtn.Classes.Add("secondary");
        refreshBtn.Click += async (_, _) => await Load();
        Grid.SetColumn(refreshBtn, 1);
        deferredHeader.Children.Add(refreshBtn);
        root.Children.Add(deferredHeader);
        root.Children.Add(GreenCard(_deferred));

        Content = new ScrollViewer { Content = root };
        // The task is discarded so the constructor returns at once; the panels stay empty until
        // the awaited calls finish.
        _ = Load();
    }

    private async System.Threading.Tasks.Task Load()
    {
        // Login is ensured before any list request, and the sections then load one after another
        // in the order they appear on the page.
        await ApiClient.Instance.EnsureLoginAsync();
        await LoadRecurring();
        await LoadCustom();
        await LoadDeferred();
    }

    // ===== الجدولة المتكرّرة =====
    private async System.Threading.Tasks.Task LoadRecurring()
    {
        _recurring.Children.Clear();
        // Anything whose Kind is not exactly "custom" counts as recurring here, so a schedule with
        // any other kind lands in this section.
        var list = (await ApiClient.Instance.GetSchedulesAsync()).Where(s => s.Kind != "custom").ToList();
        // With no rows, the panel holds only a hint and no divider, and the method returns before
        // the loop.
        if (list.Count == 0) { _recurring.Children.Add(Hint("لا توجد جدولة متكرّرة. اضغط «إضافة جدولة».")); return; }

        foreach (var s in list)
        {
            // "late" and "behavior" get their own labels; every other kind, null included, is
            // shown with the absence label.
            var typeName = s.Kind == "late" ? "تأخّر" : s.Kind == "behavior" ? "سلوك" : "غياب";
            // Only "weekly" shows as weekly; any other frequency value is labelled daily in this
            // list.
            var freq = s.Frequency == "weekly" ? "أسبوعي" : "يومي";

            var cell = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 4) };
            var info = new StackPanel { Spacing = 2 };
            info.Children.Add(NameWithStatus(s.Active, s.Name));
            info.Children.Add(new TextBlock { Text = $"{typeName} • {freq} • {Ui.Time12(s.TimeOfDay)}",
                FontSize = 11.5, Foreground = Tok("TextFaint") });
            cell.Children.Add(info);

            var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Each foreach iteration has its own s, so every button closure acts on the schedule
            // of its own row.
            btns.Children.Add(MiniBtn("تشغيل الآن", "BrandPrimary", async () =>
            {
                var r = await ApiClient.Instance.RunScheduleAsync(s.Id);
                // A negative result means the run failed; otherwise it is the number of messages
                // queued, for example 5 gives a message with 5 formatted by Ar.Num.
                await Info("تشغيل", r >= 0 ? $"تمت إضافة {Ar.Num(r)} رسالة للطابور." : "تعذّر التشغيل.");
            }));
            // The label reflects s.Active as loaded; the reload after the update rebuilds the row
            // with fresh data, so the label flips.
            btns.Children.Add(MiniBtn(s.Active ? "إيقاف" : "تفعيل", "TextSecondary", async () =>
            {
                // ToggleBody resends the schedule's fields with only the active flag inverted.
                await ApiClient.Instance.UpdateScheduleAsync(s.Id, ToggleBody(s));
                await LoadRecurring();
            }));
            btns.Children.Add(MiniBtn("تعديل", "TextSecondary", async () => await EditSchedule(s)));
            btns.Children.Add(MiniBtn("حذف", "Danger", async () =>
            {
                // Deletion happens only when Confirm returns true, and Confirm returns false when
                // there is no owning Window.
                if (await Confirm("حذف الجدولة؟")) { await ApiClient.Instance.DeleteScheduleAsync(s.Id); await LoadRecurring(); }
            }));
            Grid.SetColumn(btns, 1);
            cell.Children.Add(btns);

            _recurring.Children.Add(cell);
            // A one-pixel divider follows every row, the last one included.
            _recurring.Children.Add(new Border { Height = 1, Background = Tok("RowDivider") });
        }
    }

    // ===== الرسائل المخصّصة المجدولة =====
    private async System.Threading.Tasks.Task LoadCustom()
    {
        _custom.Children.Clear();
        // This issues its own GetSchedulesAsync request and keeps only Kind "custom", the
        // complement of the recurring filter.
        var list = (await ApiClient.Instance.GetSchedulesAsync()).Where(s => s.Kind == "custom").ToList();
        if (list.Count == 0) { _custom.Children.Add(Hint("لا توجد رسائل مخصّصة مجدولة. اضغط «إضافة جدولة مخصّصة».")); return; }
        foreach (var s in list)
        {
            var cell = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 4) };
            var info = new StackPanel { Spacing = 2 };
            info.Children.Add(NameWithStatus(s.Active, s.Name));
            // The line joins the recurrence summary with the number of recipient entries on the
            // schedule.
            info.Children.Add(new TextBlock { Text = RecurrenceSummary(s) + " • " + Ar.Num(s.Recipients.Count) + " مستلِم/مجموعة",
                FontSize = 11.5, Foreground = Tok("TextFaint") });
            cell.Children.Add(info);
            var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            btns.Children.Add(MiniBtn("إرسال الآن", "BrandPrimary", async () =>
            {
                var r = await ApiClient.Instance.RunScheduleAsync(s.Id);
                await Info("إرسال", r >= 0 ? $"تمت إضافة {Ar.Num(r)} رسالة للطابور." : "تعذّر الإرسال.");
            }));
            btns.Children.Add(MiniBtn(s.Active ? "إيقاف" : "تفعيل", "TextSecondary", async () =>
            {
                await ApiClient.Instance.UpdateScheduleAsync(s.Id, ToggleBodyCustom(s));
                await LoadCustom();
            }));
            btns.Children.Add(MiniBtn("تعديل", "TextSecondary", async () => await EditCustom(s)));
            btns.Children.Add(MiniBtn("حذف", "Danger", async () =>
            {
                if (await Confirm("حذف الجدولة المخصّصة؟")) { await ApiClient.Instance.DeleteScheduleAsync(s.Id); await LoadCustom(); }
            }));
            Grid.SetColumn(btns, 1);
            cell.Children.Add(btns);
            _custom.Children.Add(cell);
            _custom.Children.Add(new Border { Height = 1, Background = Tok("RowDivider") });
        }
    }

    /// <summary>
    /// Picks the summary by Frequency: "weekly" lists day names, "dates" counts dates, and anything
    /// else reads as daily, always ending with the 12-hour time.
    /// </summary>
    private static string RecurrenceSummary(ScheduleDto s)
    {
        string t = Ui.Time12(s.TimeOfDay);
        if (s.Frequency == "weekly")
        {
            var names = new[] { "الأحد", "الإثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };
            // Weekdays is a comma list of indexes where 0 is Sunday; for "0,3,9,x", 0 gives Sunday
            // and 3 gives Wednesday, while 9 is out of range and x does not parse, so both are
            // dropped.
            var days = (s.Weekdays ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => int.TryParse(d, out var i) && i >= 0 && i < 7 ? names[i] : "").Where(x => x != "");
            return "أسبوعي (" + string.Join("، ", days) + ") • " + t;
        }
        if (s.Frequency == "dates")
        {
            // Only the count is shown. "a,,b" counts 2 because empty entries are removed, and the
            // entries themselves are not checked.
            var n = (s.Dates ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
            return "تواريخ محددة (" + Ar.Num(n) + ") • " + t;
        }
        return "يومي • " + t;
    }

    private async System.Threading.Tasks.Task AddCustom()
    {
        // Without a Window owner the method returns silently, since the dialog needs one.
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        var dlg = new CustomScheduleDialog(null);
        // A cancelled dialog, or any false result, makes no API call.
        if (!await dlg.ShowDialog<bool>(w)) return;
        var res = await ApiClient.Instance.CreateScheduleAsync(dlg.BuildBody());
        // A failed create shows a message, but the section is still reloaded either way.
        if (!res.IsSuccessStatusCode) await Info("تعذّر", "تعذّر إنشاء الجدولة.");
        await LoadCustom();
    }

    private async System.Threading.Tasks.Task EditCustom(ScheduleDto s)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        var dlg = new CustomScheduleDialog(s);
        if (!await dlg.ShowDialog<bool>(w)) return;
        // Unlike create, the update's result is not inspected before reloading.
        await ApiClient.Instance.UpdateScheduleAsync(s.Id, dlg.BuildBody());
        await LoadCustom();
    }

    /// <summary>
    /// The body keeps kind fixed to "custom" and carries dates and recipients, each recipient
    /// reduced to type, refId and name, with only active inverted.
    /// </summary>
    private static object ToggleBodyCustom(ScheduleDto s) => new
    {
        name = s.Name, kind = "custom", channel = s.Channel, body = s.Body,
        frequency = s.Frequency, timeOfDay = s.TimeOfDay, weekdays = s.Weekdays, dates = s.Dates,
        active = !s.Active,
        recipients = s.Recipients.Select(r => new { type = r.Type, refId = r.RefId, name = r.Name }).ToList(),
    };

    // ===== الرسائل المجدولة =====
    private async System.Threading.Tasks.Task LoadDeferred()
    {
        _deferred.Children.Clear();
        // These are single pending messages, not schedules, so each row is acted on by message Id.
        var list = await ApiClient.Instance.GetScheduledAsync();
        if (list.Count == 0) { _deferred.Children.Add(Hint("لا توجد رسائل مجدولة.")); return; }
        foreach (var m in list)
        {
            var cell = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 4) };
            var info = new StackPanel { Spacing = 2 };
            // When RecipientName is null the recipient value fills both sides, so the row reads
            // recipient — recipient.
            info.Children.Add(new TextBlock { Text = (m.RecipientName ?? m.Recipient) + " — " + m.Recipient,
                FontWeight = FontWeight.SemiBold, FontSize = 13 });
            // الوقت + النص في سطر واحد بأيقونة ساعة رمادية.
            var when = m.ScheduledAt.HasValue ? Ui.HijriDateTime(m.ScheduledAt.Value.ToLocalTime()) : "";
            // The clock icon and text sit on one horizontal row. ScheduledAt is converted to local
            // time before Hijri formatting and becomes an empty string when missing.
            var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            meta.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            meta.Children.Add(new Material.Icons.Avalonia.MaterialIcon
            {
                Kind = Material.Icons.MaterialIconKind.ClockOutline, Width = 14, Height = 14,
                Foreground = Tok("TextFaint"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            });
            // With no time the text starts with the separator; the body goes through Trim, and any
            // remaining overflow is cut with an ellipsis.
            meta.Children.Add(new TextBlock
            {
                Text = when + "  •  " + Trim(m.Body), FontSize = 11.5, Foreground = Tok("TextFaint"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            });
            info.Children.Add(meta);
            cell.Children.Add(info);
            var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            btns.Children.Add(MiniBtn("إرسال الآن", "BrandPrimary", async () =>
            {
                // A single-id array is sent, and the reload drops the message from the list once
                // the server no longer returns it.
                await ApiClient.Instance.SendScheduledNowAsync(new[] { m.Id });
                await LoadDeferred();
            }));
            btns.Children.Add(MiniBtn("إلغاء", "Danger", async () =>
            {
                // Cancelling requires confirmation first, then reloads only this section.
                if (await Confirm("إلغاء هذه الرسالة المجدولة؟")) { await ApiClient.Instance.CancelScheduledAsync(new[] { m.Id }); await LoadDeferred(); }
            }));
            Grid.SetColumn(btns, 1);
            cell.Children.Add(btns);
            _deferred.Children.Add(cell);
            _deferred.Children.Add(new Border { Height = 1, Background = Tok("RowDivider") });
        }
    }

    // ===== حوار إضافة/تعديل جدولة متكرّرة =====
    private async System.Threading.Tasks.Task AddSchedule()
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        var dlg = new ScheduleEditDialog(null);
        if (!await dlg.ShowDialog<bool>(w)) return;
        var res = await ApiClient.Instance.CreateScheduleAsync(dlg.BuildBody());
        if (!res.IsSuccessStatusCode) await Info("تعذّر", "تعذّر إنشاء الجدولة.");
        await LoadRecurring();
    }

    private async System.Threading.Tasks.Task EditSchedule(ScheduleDto s)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        var dlg = new ScheduleEditDialog(s);
        if (!await dlg.ShowDialog<bool>(w)) return;
        await ApiClient.Instance.UpdateScheduleAsync(s.Id, dlg.BuildBody());
        await LoadRecurring();
    }

    /// <summary>
    /// Unlike ToggleBodyCustom, this body has no dates or recipients and keeps the schedule's own
    /// kind.
    /// </summary>
    private static object ToggleBody(ScheduleDto s) => new
    {
        name = s.Name, kind = s.Kind, channel = s.Channel, body = s.Body,
        frequency = s.Frequency, timeOfDay = s.TimeOfDay, weekdays = s.Weekdays, active = !s.Active,
    };

    /// <summary>
    /// Newlines become spaces and text longer than 60 characters is cut; a 75-character body
    /// becomes its first 60 characters plus "…", 61 in all. A null body becomes empty.
    /// </summary>
    private static string Trim(string? b)
    {
        b = (b ?? "").Replace("\n", " ");
        return b.Length <= 60 ? b : b[..60] + "…";
    }

    // ---------- عناصر مساعدة ----------
    private static TextBlock Hint(string t) => new() { Text = t, Foreground = Tok("TextFaint"), FontSize = 13.5, Margin = new Thickness(6, 18), HorizontalAlignment = HorizontalAlignment.Center };

    /// <summary>
    /// Looks up a themed resource on the application by key, and falls back to gray when it is
    /// missing or is not a brush. Application.Current must exist.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Button content made of a 15-pixel icon followed by the label, both centred vertically.
    /// </summary>
    private static Control IconText(Material.Icons.MaterialIconKind kind, string text, IBrush iconBrush)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon
        {
            Kind = kind, Width = 15, Height = 15, Foreground = iconBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>نقطة خضراء للمفعّل / رمادية للموقوف + الاسم.</summary>
    private static Control NameWithStatus(bool active, string name)
    {
        // Active schedules get a filled circle in the Success brush; inactive ones get an outline
        // circle in TextMuted.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon
        {
            Kind = active ? Material.Icons.MaterialIconKind.Circle : Material.Icons.MaterialIconKind.CircleOutline,
            Width = 13, Height = 13, Foreground = active ? Tok("Success") : Tok("TextMuted"),
            VerticalAlignment = VerticalAlignment.Center
        });
        sp.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// Row action button: colorKey sets only the text colour, the background stays white, and the
    /// click awaits the given action.
    /// </summary>
    private static Button MiniBtn(string text, string colorKey, System.Func<System.Threading.Tasks.Task> onClick)
    {
        var b = new Button { Content = text, FontSize = 12, Height = 32, Padding = new Thickness(10, 0) };
        b.Background = Brushes.White;
        b.Foreground = Tok(colorKey);
        b.BorderBrush = Tok("InputBorder");
        b.BorderThickness = new Thickness(1);
        b.CornerRadius = new CornerRadius(8);
        b.Click += async (_, _) => await onClick();
        return b;
    }

    /// <summary>
    /// Card frame whose colours and border come from the CardBg and CardBorder resources, wrapping
    /// one section panel.
    /// </summary>
    private static Border GreenCard(Control child) => new()
    {
        Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 8), Child = child
    };

    /// <summary>
    /// Shows a one-button dialog; without a Window it returns a completed task, so callers carry on
    /// without showing anything.
    /// </summary>
    private System.Threading.Tasks.Task Info(string t, string m) =>
        TopLevel.GetTopLevel(this) is Window w ? new ConfirmDialog(t, m, "حسناً", false).ShowDialog<bool>(w) : System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// The &amp;&amp; short-circuits: with no Window the result is false, and otherwise it is true
    /// only when the dialog returns true.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Confirm(string m) =>
        TopLevel.GetTopLevel(this) is Window w && await new ConfirmDialog("تأكيد", m, "نعم", true).ShowDialog<bool>(w);
}
