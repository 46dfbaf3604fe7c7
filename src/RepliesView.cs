/*
 * Shows a filterable list of incoming replies as clickable rows in a user control. The constructor
 * builds the controls first and then starts an async load that logs in, fills the class and
 * section combos, and fetches every reply into _all. Each change to a combo or the search box
 * calls Render, which filters _all in memory, updates the counts line and rebuilds the rows.
 * Clicking a row marks the reply read on the server if needed, opens a modal detail dialog, and
 * then re-fetches the whole list.
 */
namespace MidaLix.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

public class RepliesView : UserControl
{
    /// <summary>
    /// The rows container, which Render clears and refills on every filter change.
    /// </summary>
    private StackPanel _list = null!;
    private ComboBox _classCombo = null!, _sectionCombo = null!;
    private TextBox _search = null!;
    private TextBlock _sub = null!;
    /// <summary>
    /// Holds the last full server result; filtering never changes it, and only ReloadList replaces
    /// it.
    /// </summary>
    private List<Services.ReplyDto> _all = [];

    public RepliesView()
    {
        // Build must run before LoadAsync, because LoadAsync fills the combos that Build creates.
        Content = Build();
        LoadAsync();
    }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(26, 22) };

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 16) };
        var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "الردود الواردة", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        titles.Children.Add(new TextBlock { Text = "ردود أولياء الأمور + الردود التلقائية", FontSize = 13.5, Foreground = Tok("TextMuted") });
        head.Children.Add(titles);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        _sub = new TextBlock();
        // The counts line sits under the two titles and is written by Render.
        titles.Children.Add(_sub);

        var card = new DockPanel();
        _classCombo = Green(new ComboBox { Width = 150 });
        // Any selection change re-renders, including the one caused when FillCombo selects index
        // 0, which can run before _all is loaded and so show the empty message briefly.
        _classCombo.SelectionChanged += (_, _) => Render();
        _sectionCombo = Green(new ComboBox { Width = 120 });
        _sectionCombo.SelectionChanged += (_, _) => Render();
        _search = Green(new TextBox { Watermark = "ابحث عن طالب أو رقم…", Padding = new Thickness(36, 0, 12, 0) });
        _search.TextChanged += (_, _) => Render();

        var searchBox = new Grid();
        searchBox.Children.Add(_search);
        // The magnifier is layered over the text box in the same grid cell and ignores hit
        // testing, so clicks on it still reach the text box.
        searchBox.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.Magnify, Width = 16, Height = 16, Foreground = Tok("TextFaint"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), IsHitTestVisible = false });

        // The 10-pixel columns act as gaps, and the star column lets the search box take the
        // remaining width.
        var filters = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,Auto,10,*"), Margin = new Thickness(16, 12) };
        Grid.SetColumn(_classCombo, 0); filters.Children.Add(_classCombo);
        Grid.SetColumn(_sectionCombo, 2); filters.Children.Add(_sectionCombo);
        Grid.SetColumn(searchBox, 4); filters.Children.Add(searchBox);

        var filterStrip = new Border { BorderBrush = Tok("RowDivider"), BorderThickness = new Thickness(0, 0, 0, 1), Child = filters };
        DockPanel.SetDock(filterStrip, Dock.Top);
        card.Children.Add(filterStrip);

        _list = new StackPanel { Margin = new Thickness(8) };
        var scroll = new ScrollViewer { Content = _list };
        // Added last and undocked, so the scroller fills the card below the docked filter strip.
        card.Children.Add(scroll);

        root.Children.Add(new Border { Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), ClipToBounds = true, Child = card });
        return root;
    }

    /// <summary>
    /// The server calls run one after another, and the replies are fetched only after both combos
    /// are filled.
    /// </summary>
    private async Task LoadAsync()
    {
        await Services.ApiClient.Instance.EnsureLoginAsync();
        var classes = await Services.ApiClient.Instance.GetClassesAsync();
        var sections = await Services.ApiClient.Instance.GetSectionsAsync();
        FillCombo(_classCombo, "كل الصفوف", classes.Select(c => (c.Id, c.Name)));
        FillCombo(_sectionCombo, "كل الفصول", sections.Select(c => (c.Id, c.Name)));
        await ReloadList();
    }

    private async Task ReloadList()
    {
        _all = await Services.ApiClient.Instance.GetRepliesAsync();
        Render();
    }

    private void Render()
    {
        // The first "all" item has a null Tag, so it gives null and turns that filter off; other
        // items carry a boxed int id.
        int? classId = (_classCombo.SelectedItem as ComboBoxItem)?.Tag as int?;
        int? sectionId = (_sectionCombo.SelectedItem as ComboBoxItem)?.Tag as int?;
        string q = (_search.Text ?? "").Trim();

        // A reply must pass all three filters together. Names match case-insensitively, but the
        // mobile number uses a plain case-sensitive Contains. For example, the query "05" keeps
        // any reply whose mobile contains "05".
        var rows = _all.Where(r =>
            (!classId.HasValue || r.ClassId == classId) &&
            (!sectionId.HasValue || r.SectionId == sectionId) &&
            (q.Length == 0
                || (r.StudentName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || (r.SenderName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.SenderMobile.Contains(q)))
            .ToList();

        // The unread count covers only the rows that pass the current filters, not all of _all.
        int unread = rows.Count(r => !r.IsRead);
        _sub.Text = $"الظاهرة: {Ar.Num(rows.Count)}   •   غير مقروءة: {Ar.Num(unread)}";

        _list.Children.Clear();
        if (rows.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = "لا توجد ردود مطابقة.", FontSize = 13, Foreground = Tok("TextMuted"), Margin = new Thickness(0, 28), HorizontalAlignment = HorizontalAlignment.Center });
            return;
        }

        foreach (var r in rows)
            _list.Children.Add(RowTitle(r));
    }

    private Control RowTitle(Services.ReplyDto r)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(12) };

        // Chooses the row's subject: the student name if it has any visible text, otherwise the
        // sender name if it is not null (even an empty one), otherwise the mobile number.
        string subject = !string.IsNullOrWhiteSpace(r.StudentName) ? r.StudentName! : (r.SenderName ?? r.SenderMobile);

        grid.Children.Add(new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(9),
            Background = Tok("BrandTint"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 11, 0),
            Child = new TextBlock { Text = Initials(subject), FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Tok("BrandPrimary"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });

        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        var subLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        subLine.Children.Add(new TextBlock { Text = subject, FontSize = 13.5, FontWeight = r.IsRead ? FontWeight.SemiBold : FontWeight.Bold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        var who = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.ClassName)) who.Add(r.ClassName!);
        if (!string.IsNullOrWhiteSpace(r.SectionName)) who.Add(r.SectionName!);
        // The class/section tag appears only when at least one of the two names is present; if
        // both are, they are joined with " / ".
        if (who.Count > 0)
            subLine.Children.Add(new TextBlock { Text = string.Join(" / ", who), FontSize = 12, Foreground = Tok("TextFaint"), VerticalAlignment = VerticalAlignment.Center });
        middle.Children.Add(subLine);
        middle.Children.Add(new TextBlock { Text = Snippet(r.Text), FontSize = 13, Foreground = Tok("TextSecondary"), TextWrapping = TextWrapping.Wrap, MaxLines = 1 });
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        // Column 2 gets the paperclip and count only when attachments exist; otherwise it stays
        // empty and its Auto width collapses to zero.
        if (r.Attachments.Count > 0)
        {
            var att = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
            att.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.Paperclip, Width = 14, Height = 14, Foreground = Tok("TextMuted"), VerticalAlignment = VerticalAlignment.Center });
            att.Children.Add(new TextBlock { Text = Ar.Num(r.Attachments.Count), FontSize = 12, Foreground = Tok("TextMuted"), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(att, 2);
            grid.Children.Add(att);
        }

        // The received time is converted to local time before it goes to the Hijri formatter.
        var when = new TextBlock { Text = Ui.HijriDate(r.ReceivedAt.ToLocalTime()), FontSize = 11.5, Foreground = Tok("TextFaint"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 2, 0, 0) };
        Grid.SetColumn(when, 3);
        grid.Children.Add(when);

        // Unread rows get the SubBg background and read rows the card background, and the subject
        // is bolder while the reply is unread.
        var btn = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = r.IsRead ? Tok("CardBg") : Tok("SubBg"), BorderBrush = Tok("RowDivider"), BorderThickness = new Thickness(0, 0, 0, 1), CornerRadius = new CornerRadius(10), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand), Content = grid };
        btn.Click += async (_, _) => await OpenReply(r);
        return btn;
    }

    /// <summary>
    /// Takes the first character of the first one or two space-separated words, so "Ali Hassan"
    /// gives "AH" and "Ali" gives "A". Blank input gives the placeholder mark. The slices are
    /// single UTF-16 units.
    /// </summary>
    private static string Initials(string name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "؟";
        if (parts.Length == 1) return parts[0][..1];
        return parts[0][..1] + parts[1][..1];
    }

    /// <summary>
    /// Builds a horizontal pair of an icon at the given size and a text block; fg colours only the
    /// icon.
    /// </summary>
    private static Control IconText(Material.Icons.MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// Applies the shared input styling to a TextBox or ComboBox and returns the same instance, so
    /// the result can be assigned inline. Any other control comes back unchanged.
    /// </summary>
    private static T Green<T>(T c) where T : Control
    {
        if (c is TextBox tb)
        {
            tb.Height = 38;
            tb.CornerRadius = new CornerRadius(10);
            tb.FontSize = 13;
            tb.Background = Tok("InputBg");
            tb.BorderBrush = Tok("InputBorder");
            tb.VerticalContentAlignment = VerticalAlignment.Center;
        }
        else if (c is ComboBox cb)
        {
            cb.Height = 38;
            cb.CornerRadius = new CornerRadius(10);
            cb.FontSize = 13;
            cb.Background = Tok("CardBg");
            cb.BorderBrush = Tok("InputBorder");
            cb.VerticalContentAlignment = VerticalAlignment.Center;
        }
        return c;
    }

    private async Task OpenReply(Services.ReplyDto r)
    {
        // Opening needs a Window as the top level; hosted anywhere else, a click does nothing.
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return;
        if (!r.IsRead)
        {
            // The local flag is set only after the server call returns, so a throwing call leaves
            // the reply marked unread.
            await Services.ApiClient.Instance.MarkReplyReadAsync(r.Id);
            r.IsRead = true;
        }
        var dlg = new ReplyDetailDialog(r);
        await dlg.ShowDialog<bool>(owner);
        // Re-fetching after the dialog closes picks up any server-side changes and replaces every
        // ReplyDto in _all.
        await ReloadList();
    }

    private static string Snippet(string s)
    {
        // Line breaks become spaces so the one-line preview doesn't break early; an empty result
        // means the reply has only attachments.
        s = (s ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
        if (s.Length == 0) return "(مرفقات فقط)";
        // Longer text is cut to 90 characters plus an ellipsis, so 120 characters show as 90 and
        // "…".
        return s.Length <= 90 ? s : s.Substring(0, 90) + "…";
    }

    private static void FillCombo(ComboBox cb, string allLabel, IEnumerable<(int Id, string Name)> items)
    {
        cb.Items.Clear();
        // The null Tag on this first entry is what Render reads as "no filter".
        cb.Items.Add(new ComboBoxItem { Content = allLabel, Tag = null });
        foreach (var (id, name) in items)
            cb.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        // Selecting index 0 resets the filter to "all" and fires SelectionChanged, which calls
        // Render.
        cb.SelectedIndex = 0;
    }

    /// <summary>
    /// Makes a fixed-colour semibold label already placed in the given grid column.
    /// </summary>
    private static TextBlock FLbl(string t, int col)
    {
        var tb = new TextBlock { Text = t, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#535760"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tb, col);
        return tb;
    }

    private static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;
    /// <summary>
    /// Looks up a theme brush by key, falling back to gray when there is no application, the key is
    /// missing, or the resource isn't a brush; Res does the same.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;
}
