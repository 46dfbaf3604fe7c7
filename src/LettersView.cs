/*
 * Builds a student picker screen in code: a header, a toolbar with name search, class and section
 * filters, refresh and compose buttons, a count line and a checkbox table, all under a loading
 * overlay. LoadAsync fetches classes, sections and students from the shared ApiClient and fills
 * both combo boxes. Render filters the cached students into _view and rebuilds every row, storing
 * each row's checkbox in _checks by student id. The _suppress flag keeps programmatic checkbox and
 * selection changes from re-entering Render, ToggleAll or UpdateStats. Compose sends the checked
 * students in the current view to LetterComposeDialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MidaLix.Views;

/// <summary>Letters: pick students → create a free-format letter that is rendered per student (with variables).</summary>
public class LettersView : UserControl
{
    private ComboBox _cmbClass = null!;
    private ComboBox _cmbSection = null!;
    private TextBox _search = null!;
    private CheckBox _chkAll = null!;
    private StackPanel _rows = null!;
    private TextBlock _stats = null!;
    /// <summary>
    /// While true, Render returns at once and the checkbox handlers do nothing; each place that
    /// sets it resets it to false after its batch of programmatic changes.
    /// </summary>
    private bool _suppress;

    /// <summary>
    /// _all is the full list from the last load; _view is the subset that passed the filters in the
    /// last Render, and it is the list Compose picks from.
    /// </summary>
    private List<Services.StudentDto> _all = new();
    private List<Services.StudentDto> _view = new();
    private Dictionary<int, string> _classNames = new();
    private Dictionary<int, string> _sectionNames = new();
    /// <summary>
    /// Maps student id to the checkbox in that student's current row; it is cleared and refilled on
    /// every Render, so ticks are lost whenever the search text or a filter changes.
    /// </summary>
    private readonly Dictionary<int, CheckBox> _checks = new();
    private readonly LoadingOverlay _overlay = new();

    public LettersView()
    {
        // Build must run first, because LoadAsync and Render write to the controls it creates.
        Content = Build();
        // Started without awaiting, since a constructor cannot await; the overlay covers the
        // screen until the load finishes.
        _ = LoadAsync();
    }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(26, 22) };

        // Header
        var header = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock { Text = "خطابات مرنة", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        header.Children.Add(new TextBlock { Text = "حدّد الطلاب ثم أنشئ خطاباً حرّاً يُولَّد لكل طالب على حدة (مع متغيّرات تُستبدل تلقائياً).", FontSize = 13.5, Foreground = Res("TextMuted") });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Toolbar
        _search = Green(new TextBox { Watermark = "بحث عن طالب…", Padding = new Thickness(36, 0, 12, 0) });
        // Search and both filters all rebuild the table through Render on every change.
        _search.TextChanged += (_, _) => Render();

        var search = new Grid();
        search.Children.Add(_search);
        search.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Search, Width = 16, Height = 16, Foreground = Res("TextFaint"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), IsHitTestVisible = false });

        _cmbClass = Green(new ComboBox { Width = 150 });
        _cmbClass.SelectionChanged += (_, _) => Render();
        _cmbSection = Green(new ComboBox { Width = 120 });
        _cmbSection.SelectionChanged += (_, _) => Render();

        var refresh = new Button { Classes = { "secondary" }, Height = 40, Content = IconLabel(MaterialIconKind.Refresh, "تحديث", Res("TextSecondary"), 15) };
        // Reruns the full load, which also resets both filters to their first item.
        refresh.Click += async (_, _) => await LoadAsync();

        var create = new Button { Classes = { "primary" }, Height = 40, Content = IconLabel(MaterialIconKind.EmailSend, "إنشاء خطاب مرن للمحددين", Brushes.White, 15), Padding = new Thickness(16, 0) };
        create.Click += async (_, _) => await Compose();

        // The even columns after the first are fixed 10-pixel gaps; the search box takes the star
        // column and the other four controls size to their content.
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,10,Auto,10,Auto,10,Auto,10,Auto"),
            Margin = new Thickness(0, 0, 0, 12),
        };
        Grid.SetColumn(search, 0); toolbar.Children.Add(search);
        Grid.SetColumn(_cmbClass, 2); toolbar.Children.Add(_cmbClass);
        Grid.SetColumn(_cmbSection, 4); toolbar.Children.Add(_cmbSection);
        Grid.SetColumn(refresh, 6); toolbar.Children.Add(refresh);
        Grid.SetColumn(create, 8); toolbar.Children.Add(create);
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        _stats = new TextBlock { Text = "—", FontSize = 13, Foreground = Res("TextMuted"), Margin = new Thickness(2, 0, 2, 10) };
        DockPanel.SetDock(_stats, Dock.Top);
        root.Children.Add(_stats);

        // Table
        var grid = new DockPanel();

        // Uses the same column widths as each body row in Render so titles and cells line up.
        var headerRow = new Grid { Margin = new Thickness(16, 9), ColumnDefinitions = new ColumnDefinitions("46,*,150,90,160") };
        _chkAll = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
        // Ignored while _suppress is set, which Render uses when it clears this box after
        // rebuilding rows.
        _chkAll.IsCheckedChanged += (_, _) => { if (!_suppress) ToggleAll(); };
        Grid.SetColumn(_chkAll, 0);
        headerRow.Children.Add(_chkAll);
        string[] hdr = ["", "الاسم", "الصف", "الفصل", "الجوال"];
        // Starts at 1 because column 0 holds the select-all checkbox instead of a title.
        for (int i = 1; i < hdr.Length; i++)
        {
            var h = new TextBlock { Text = hdr[i], FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextMuted") };
            Grid.SetColumn(h, i);
            headerRow.Children.Add(h);
        }
        var headerBar = new Border { Background = Res("TableHeaderBg"), Child = headerRow };
        DockPanel.SetDock(headerBar, Dock.Top);
        grid.Children.Add(headerBar);

        // The header bar is docked at the top and the ScrollViewer fills the rest, so only the
        // rows scroll.
        var body = new DockPanel();
        DockPanel.SetDock(grid, Dock.Top);
        body.Children.Add(grid);

        _rows = new StackPanel();
        body.Children.Add(new ScrollViewer { Content = _rows });

        root.Children.Add(new Border
        {
            Background = Res("CardBg"),
            BorderBrush = Res("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true,
            Child = body,
        });

        // The overlay shares the Panel cell with root and is drawn above it.
        var stack = new Panel();
        stack.Children.Add(root);
        stack.Children.Add(_overlay);
        return stack;
    }

    private async Task LoadAsync()
    {
        _overlay.Show("جارٍ تحميل الطلاب…");
        try
        {
            await Services.ApiClient.Instance.EnsureLoginAsync();
            var stageId = Services.ApiClient.Instance.CurrentStageId;

            var classes = await Services.ApiClient.Instance.GetClassesAsync(stageId);
            // Passes null here, while classes are fetched with the stage id.
            var sections = await Services.ApiClient.Instance.GetSectionsAsync(null);
            // A duplicate id in either list would make ToDictionary throw and end the load before
            // the combos are filled; the finally still hides the overlay.
            _classNames = classes.ToDictionary(c => c.Id, c => c.Name);
            _sectionNames = sections.ToDictionary(s => s.Id, s => s.Name);

            // Refilling the combos fires SelectionChanged; suppressing it stops Render from
            // running against the old student list.
            _suppress = true;
            _cmbClass.Items.Clear();
            // A null Tag marks the "all" entry; Render reads Tag as int?, so null disables that
            // filter.
            _cmbClass.Items.Add(new ComboBoxItem { Content = "كل الصفوف", Tag = null });
            foreach (var c in classes) _cmbClass.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
            _cmbClass.SelectedIndex = 0;

            _cmbSection.Items.Clear();
            _cmbSection.Items.Add(new ComboBoxItem { Content = "كل الفصول", Tag = null });
            foreach (var s in sections) _cmbSection.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });
            _cmbSection.SelectedIndex = 0;
            _suppress = false;

            // Students load after the combos are reset, so the single Render below sees both
            // filters at index 0.
            _all = await Services.ApiClient.Instance.GetStudentsAsync(null, false, null, stageId);
            Render();
        }
        finally { _overlay.Hide(); }
    }

    private void Render()
    {
        // The _rows null check covers any call that comes before Build has created the rows panel.
        if (_suppress || _rows == null) return;
        int? classId = (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as int?;
        int? sectionId = (_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int?;
        string q = (_search.Text ?? "").Trim();

        // Example: class 3 selected, section "all", search "al" keeps students with ClassId 3
        // whose name, or any space-separated word of it, starts with "al" ignoring case.
        _view = _all.Where(s =>
            (!classId.HasValue || s.ClassId == classId) &&
            (!sectionId.HasValue || s.SectionId == sectionId) &&
            (q.Length == 0 || NameMatches(s.Name, q))).ToList();

        // Old checkboxes are discarded along with their rows, so no selection survives a
        // re-render.
        _checks.Clear();
        _rows.Children.Clear();

        if (_view.Count == 0)
            _rows.Children.Add(new TextBlock { Text = "لا يوجد طلاب مطابقون.", FontSize = 13, Foreground = Res("TextMuted"), Margin = new Thickness(0, 28), HorizontalAlignment = HorizontalAlignment.Center });

        foreach (var s in _view)
        {
            var row = new Grid { Margin = new Thickness(16, 7), ColumnDefinitions = new ColumnDefinitions("46,*,150,90,160") };
            var chk = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
            // Updates the count unless ToggleAll is setting boxes in bulk.
            chk.IsCheckedChanged += (_, _) => { if (!_suppress) UpdateStats(); };
            _checks[s.Id] = chk;
            Grid.SetColumn(chk, 0);
            row.Children.Add(chk);
            Cell(row, 1, s.Name, Res("TextPrimary"), FontWeight.SemiBold);
            Cell(row, 2, ClassName(s) ?? "—", Res("TextSecondary"));
            Cell(row, 3, SectionName(s) ?? "—", Res("TextSecondary"));
            Cell(row, 4, s.Mobile ?? "—", Res("TextMuted"));

            _rows.Children.Add(row);
            _rows.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
        }

        // Clears select-all without firing ToggleAll; the new boxes are already unchecked.
        _suppress = true;
        _chkAll.IsChecked = false;
        _suppress = false;
        UpdateStats();
    }

    private async Task Compose()
    {
        // Only students in the current view count, and after Render _checks holds exactly those.
        var picked = _view.Where(s => _checks.TryGetValue(s.Id, out var c) && c.IsChecked == true).ToList();
        if (picked.Count == 0) { await Info("لا يوجد تحديد", "يرجى تحديد طالب واحد على الأقل."); return; }
        // The dialog needs an owner window; if this control is not hosted in a Window, the click
        // does nothing.
        if (TopLevel.GetTopLevel(this) is not Window win) return;

        // Class and section names come from the cached maps and may be null when an id is missing.
        var recipients = picked.Select(s => new LetterComposeDialog.Recipient(s.Id, s.Name, ClassName(s), SectionName(s), s.NationalId, s.Nationality)).ToList();
        await new LetterComposeDialog(recipients).ShowDialog(win);
    }

    /// <summary>
    /// Returns null when the student has no id or the id is not in the loaded map; Render then
    /// shows a dash.
    /// </summary>
    private string? ClassName(Services.StudentDto s) => s.ClassId is int c && _classNames.TryGetValue(c, out var n) ? n : null;
    private string? SectionName(Services.StudentDto s) => s.SectionId is int e && _sectionNames.TryGetValue(e, out var n) ? n : null;

    private void ToggleAll()
    {
        // An indeterminate (null) state counts as off.
        bool on = _chkAll.IsChecked == true;
        _suppress = true;
        // Suppressed so each box does not recount on its own; a single UpdateStats follows.
        foreach (var c in _checks.Values) c.IsChecked = on;
        _suppress = false;
        UpdateStats();
    }

    private void UpdateStats()
    {
        // Counts only the current rows' boxes, so the figure matches what Compose would send.
        int selected = _checks.Values.Count(c => c.IsChecked == true);
        _stats.Text = $"الطلاب: {Ar.Num(_view.Count)}   •   المحدد: {Ar.Num(selected)}";
    }

    private void Cell(Grid g, int col, string text, IBrush? brush, FontWeight w = FontWeight.Normal)
    {
        var tb = new TextBlock { Text = text, FontSize = 13, FontWeight = w, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // With a null brush the text keeps its inherited foreground.
        if (brush != null) tb.Foreground = brush;
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
    }

    private static T Green<T>(T c) where T : Control
    {
        // Only a TextBox or ComboBox is styled, and other controls pass through unchanged; the
        // combo takes CardBg where the text box takes InputBg.
        if (c is TextBox tb) { tb.Height = 40; tb.CornerRadius = new CornerRadius(10); tb.FontSize = 13; tb.Background = Res("InputBg"); tb.BorderBrush = Res("InputBorder"); tb.VerticalContentAlignment = VerticalAlignment.Center; }
        else if (c is ComboBox cb) { cb.Height = 40; cb.CornerRadius = new CornerRadius(10); cb.FontSize = 13; cb.Background = Res("CardBg"); cb.BorderBrush = Res("InputBorder"); cb.VerticalContentAlignment = VerticalAlignment.Center; }
        return c;
    }

    private static bool NameMatches(string? name, string term)
    {
        // Example: name "Sara Ali" with term "al" does not match as a whole, but the word "Ali"
        // does, so the result is true. Render never passes an empty term.
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.StartsWith(term, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var p in name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (p.StartsWith(term, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static TextBlock FLbl(string t, int col)
    {
        var tb = new TextBlock
        {
            Text = t,
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#535760"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(tb, col);
        return tb;
    }

    private Task Info(string t, string m)
    {
        // Without a Window owner, it returns a completed task and shows no message.
        if (TopLevel.GetTopLevel(this) is not Window w) return Task.CompletedTask;
        return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }

    /// <summary>
    /// Falls back to gray when the key is missing or is not a brush; the ! only silences the null
    /// warning, so a null Application.Current would still throw.
    /// </summary>
    private static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;

    private static StackPanel IconLabel(MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The icon is a square of the given size, and the text keeps the button's font size.
        sp.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
}
