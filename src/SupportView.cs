/*
 * Builds a support-ticket screen entirely in code: a header with a new-request button, a count
 * chip, and a scrolling list of ticket cards. The constructor builds the layout once and then
 * starts an async load from the shared ApiClient. Each load, and ApplyDemo, replaces _all as a
 * whole and calls RenderList, which rebuilds the count and every card from scratch. Clicking a
 * card or the new-request button opens a modal dialog, and the list reloads only when that dialog
 * reports a change or a new ticket. The internal static helpers build badges, bubbles, icon labels
 * and theme brushes that other classes in the namespace can reuse.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// Support & tickets (تذاكر الدعم).
/// Shows the school's tickets with a status badge, and lets the user
/// open an existing ticket or send a new one.
/// </summary>
public class SupportView : UserControl
{
    /// <summary>
    /// The tickets currently shown, in the order they arrived; LoadAsync and ApplyDemo replace the
    /// list rather than editing it, and RenderList reads it.
    /// </summary>
    private List<SupportTicketDto> _all = new();
    /// <summary>
    /// Assigned in Build, which the constructor runs before LoadAsync, so RenderList can rely on
    /// these; null! only holds until then.
    /// </summary>
    private StackPanel _list = null!;
    private TextBlock _count = null!;
    /// <summary>
    /// Once ApplyDemo sets this, no code clears it, so every later LoadAsync returns without
    /// touching the API or the list.
    /// </summary>
    private bool _demo;

    public SupportView()
    {
        // Build must come first because RenderList, reached through LoadAsync, writes into _list
        // and _count.
        Content = Build();
        // A constructor cannot await, so the task is discarded and the list fills in whenever the
        // load finishes.
        _ = LoadAsync();
    }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(26, 22) };

        // Auto,*,Auto puts the title in column 0 and the button in column 2, with the star column
        // pushing them to opposite edges.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2,
            Children =
            {
                new TextBlock { Text = "الدعم الفني والتذاكر", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary"), HorizontalAlignment = HorizontalAlignment.Right },
                new TextBlock { Text = "تابع المشكلات التي أبلغت عنها واقتراحاتك، واطّلع على ردود فريق الدعم.", FontSize = 13.5, Foreground = Res("TextMuted"), HorizontalAlignment = HorizontalAlignment.Right },
            },
        }.Also(p => Grid.SetColumn(p, 0)));
        var newBtn = new Button
        {
            Classes = { "primary" }, Content = IconLabel(MaterialIconKind.Plus, "طلب دعم جديد", Brushes.White, 16),
            Height = 42, VerticalAlignment = VerticalAlignment.Center,
        };
        // Awaiting NewTicket inside the handler keeps the dialog, and any reload after it, in
        // sequence for this click.
        newBtn.Click += async (_, _) => await NewTicket();
        header.Children.Add(newBtn.Also(b => Grid.SetColumn(b, 2)));
        // Docked rows must be added before the ScrollViewer, because DockPanel gives its last
        // child the remaining space.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Count label
        var countRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(2, 0, 2, 10) };
        countRow.Children.Add(new TextBlock
        {
            Text = "تذاكري", FontSize = 16, FontWeight = FontWeight.Bold,
            Foreground = Res("TextPrimary"), VerticalAlignment = VerticalAlignment.Center,
        });
        // Starts empty; RenderList writes the number and word on every render.
        _count = new TextBlock { Text = "", FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = Res("CountChipText") };
        countRow.Children.Add(new Border
        {
            Background = Res("CountChipBg"), CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 3),
            VerticalAlignment = VerticalAlignment.Center, Child = _count,
        }.Also(b => Grid.SetColumn(b, 2)));
        DockPanel.SetDock(countRow, Dock.Top);
        root.Children.Add(countRow);

        _list = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Added last and undocked, so it fills the space below the header and count row and
        // scrolls when the cards overflow.
        root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        return root;
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Checked before any network call so a demo preview never triggers login.
        if (_demo) return;
        await ApiClient.Instance.EnsureLoginAsync();
        var tickets = await ApiClient.Instance.GetSupportTicketsAsync();
        if (_demo) return; // a demo preview was applied while this was loading
        // The fetched list replaces the old one outright, then the whole list is redrawn.
        _all = tickets;
        RenderList();
    }

    private void RenderList()
    {
        // Removes earlier cards, so calling this again never duplicates rows.
        _list.Children.Clear();
        // For example, with 2 tickets this shows Ar.Num(2), a space, then the word TicketWord
        // picks for 2.
        _count.Text = Ar.Num(_all.Count) + " " + TicketWord(_all.Count);

        // An empty list gets one placeholder card instead of rows; the return skips the card loop.
        if (_all.Count == 0)
        {
            var empty = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Spacing = 12, Margin = new Thickness(0, 48),
                Children =
                {
                    new Border
                    {
                        Width = 64, Height = 64, CornerRadius = new CornerRadius(16), Background = Res("BrandTint"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new MaterialIcon { Kind = MaterialIconKind.Headset, Width = 30, Height = 30, Foreground = Res("BrandPrimary"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                    },
                    new TextBlock { Text = "لا توجد تذاكر بعد", FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Res("TextSecondary"), HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = "اضغط «طلب دعم جديد» لإرسال مشكلة أو اقتراح.", FontSize = 13, Foreground = Res("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center },
                },
            };
            _list.Children.Add(new Border
            {
                Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 30), Child = empty,
            });
            return;
        }

        // One card per ticket in list order; no sorting or filtering happens here.
        foreach (var t in _all)
            _list.Children.Add(ListCard(t));
    }

    // One ticket row.
    private Control ListCard(SupportTicketDto t)
    {
        var card = new Border
        {
            Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 13), Cursor = new Cursor(StandardCursorType.Hand),
        };
        var inner = new StackPanel { Spacing = 8 };

        // The status badge goes in column 0 and the reference number in column 2.
        var topRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        topRow.Children.Add(StatusBadge(t.Status));
        var refText = new TextBlock { Text = "#" + t.Ref, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Res("TextFaint"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(refText, 2);
        topRow.Children.Add(refText);
        inner.Children.Add(topRow);

        // Null, empty or whitespace subjects show a placeholder; MaxLines with ellipsis trimming
        // caps long subjects at two lines.
        inner.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(t.Subject) ? "(بدون عنوان)" : t.Subject,
            FontSize = 14.5, FontWeight = FontWeight.SemiBold, Foreground = Res("TextPrimary"),
            TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(TypeChip(t.Type));
        meta.Children.Add(new TextBlock { Text = "•", FontSize = 11, Foreground = Res("TextFaint"), VerticalAlignment = VerticalAlignment.Center });
        meta.Children.Add(new TextBlock { Text = t.Category, FontSize = 11.5, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
        // The paperclip icon appears only for tickets with an attachment.
        if (t.HasAttachment)
        {
            meta.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Paperclip, Width = 13, Height = 13, Foreground = Res("TextFaint"), VerticalAlignment = VerticalAlignment.Center });
        }
        meta.Children.Add(new TextBlock { Text = "•", FontSize = 11, Foreground = Res("TextFaint"), VerticalAlignment = VerticalAlignment.Center });
        // CreatedAt is converted to local time before Ui.HijriDate formats it.
        meta.Children.Add(new TextBlock { Text = Ui.HijriDate(t.CreatedAt.ToLocalTime()), FontSize = 11.5, Foreground = Res("TextFaint"), VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(meta);

        card.Child = inner;

        // The handler captures this card's t, so each card opens its own ticket id.
        card.PointerPressed += async (_, _) => await OpenTicket(t.Id);

        return card;
    }

    private async System.Threading.Tasks.Task OpenTicket(int id)
    {
        // The dialogs need a Window owner; if the top level is not a Window, the click does
        // nothing.
        if (TopLevel.GetTopLevel(this) is not Window host) return;
        var dlg = new SupportTicketDialog(id, null);
        await dlg.ShowDialog(host);
        // Reloads only when the dialog reports a change; in demo mode LoadAsync returns at once,
        // so the sample list stays.
        if (dlg.Changed) await LoadAsync();
    }

    private async System.Threading.Tasks.Task NewTicket()
    {
        if (TopLevel.GetTopLevel(this) is not Window host) return;
        var dlg = new SupportDialog();
        await dlg.ShowDialog(host);
        // Same pattern as OpenTicket, keyed on whether a ticket was actually created.
        if (dlg.Created) await LoadAsync();
    }

    /// <summary>Design preview: show sample tickets without a session.</summary>
    public void ApplyDemo()
    {
        // Set before the sample list is assigned so a LoadAsync still awaiting the API hits its
        // second check and drops its result.
        _demo = true;
        // Dates are offsets from DateTime.Today, so the sample ages stay 2, 5, 10 and 14 days on
        // any run.
        _all = new List<SupportTicketDto>
        {
            new() { Id = 1947, Ref = "DS-1947", Type = "problem", Category = "التقارير والكشوف", Subject = "لا تظهر تقارير الغياب الأسبوعية", Status = "processing", CreatedAt = DateTime.Today.AddDays(-2), HasAttachment = true, MessageCount = 1 },
            new() { Id = 1938, Ref = "DS-1938", Type = "suggestion", Category = "ميزة جديدة مقترحة", Subject = "إضافة تصدير النتائج إلى ملف Excel", Status = "replied", CreatedAt = DateTime.Today.AddDays(-5), MessageCount = 2 },
            new() { Id = 1925, Ref = "DS-1925", Type = "problem", Category = "الطلاب والمعلمون", Subject = "بطء عند فتح قائمة الطلاب", Status = "closed", CreatedAt = DateTime.Today.AddDays(-10), MessageCount = 3 },
            new() { Id = 1910, Ref = "DS-1910", Type = "problem", Category = "الرسائل (واتساب / SMS)", Subject = "تعذّر إرسال الرسائل القصيرة في وقت الذروة", Status = "open", CreatedAt = DateTime.Today.AddDays(-14), MessageCount = 0 },
        };
        RenderList();
    }

    internal static string SchoolLabel()
    {
        // Uses the session's SchoolName when it has visible text, otherwise a fixed fallback
        // label.
        if (!string.IsNullOrWhiteSpace(ApiClient.Instance.SchoolName)) return ApiClient.Instance.SchoolName;
        return "مدرستي";
    }

    /// <summary>
    /// Picks the Arabic noun form for a count: 1 and 2 have their own forms, 0 and 3 to 10 take the
    /// plural, and above 10 the singular returns; for example 5 gives the plural and 15 the
    /// singular.
    /// </summary>
    private static string TicketWord(int n) => n switch
    {
        1 => "تذكرة",
        2 => "تذكرتان",
        _ when n > 10 => "تذكرة",
        _ => "تذاكر",
    };

    internal static Border StatusBadge(string status)
    {
        // Any status outside the three named ones, including null, falls to the last arm and is
        // shown as open.
        var (bg, fg, label) = status switch
        {
            "processing" => ("#FEF3E2", "#B06A00", "قيد المعالجة"),
            "replied" => ("#E6F0FF", "#2563EB", "تم الرد"),
            "closed" => ("#EEF4F2", "#475569", "مغلقة — تم الحل"),
            _ => ("#E3F4F0", "#0F766E", "مفتوحة"),
        };
        return new Border
        {
            Background = Brush.Parse(bg),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brush.Parse(fg) },
        };
    }

    private static Control TypeChip(string type)
    {
        // Only the exact string "suggestion" counts; any other value, null or different casing
        // included, is shown as a technical problem.
        var isSuggestion = type == "suggestion";
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new MaterialIcon
        {
            Kind = isSuggestion ? MaterialIconKind.LightbulbOutline : MaterialIconKind.AlertCircleOutline,
            Width = 13, Height = 13, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = isSuggestion ? "اقتراح تحسين" : "مشكلة تقنية",
            FontSize = 11.5, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center,
        });
        return stack;
    }

    /// <summary>
    /// An icon-and-text row whose text wraps, so long values stay inside narrow layouts.
    /// </summary>
    internal static Control InlineIcon(MaterialIconKind kind, string text) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new MaterialIcon { Kind = kind, Width = 15, Height = 15, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, FontSize = 12.5, Foreground = Res("TextSecondary"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>
    /// One message bubble; fromSupport picks every colour: neutral input colours for support, and a
    /// brand fill with white text otherwise.
    /// </summary>
    internal static Control Bubble(bool fromSupport, string text, string who, DateTime when)
    {
        var inner = new StackPanel { Spacing = 5 };
        var whoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The icon also follows fromSupport: a headset for support messages, a reply arrow for the
        // user's own.
        whoRow.Children.Add(new MaterialIcon { Kind = fromSupport ? MaterialIconKind.Headset : MaterialIconKind.ReplyOutline, Width = 14, Height = 14, Foreground = fromSupport ? Res("TextMuted") : Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        whoRow.Children.Add(new TextBlock { Text = who, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = fromSupport ? Res("TextSecondary") : Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(whoRow);
        inner.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = fromSupport ? Res("TextPrimary") : Brushes.White, TextWrapping = TextWrapping.Wrap });
        inner.Children.Add(new TextBlock
        {
            Text = Ui.HijriDate(when.ToLocalTime()), FontSize = 10,
            Foreground = fromSupport ? Res("TextFaint") : Brush.Parse("#CDEBE5"),
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        return new Border
        {
            Background = fromSupport ? Res("InputBg") : Res("BrandPrimary"),
            BorderBrush = fromSupport ? Res("InputBorder") : Res("BrandPrimary"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(13, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = inner,
        };
    }

    internal static StackPanel IconLabel(MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        // Keep the icon + text order (icon first) under the dialog RTL theme.
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight });
        // The text keeps the inherited flow direction; only the icon is pinned left-to-right.
        stack.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return stack;
    }

    /// <summary>
    /// Falls back to gray when there is no Application, the key is missing or the resource is not a
    /// brush, so callers never get a null brush.
    /// </summary>
    internal static IBrush Res(string key) =>
        Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;
}
