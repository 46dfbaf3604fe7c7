/*
 * A modal picker window for choosing recipients of one kind: teachers, groups, or students for any
 * other type string. It offers name search and checkboxes, plus class and section filters for
 * students only. The constructor builds the layout, seeds _selected and _names from the
 * preselected entries, renders once and starts Load without awaiting it. Load fills _all, and for
 * students the class and section lookups and filter combos, then renders again. Each search or
 * filter change rebuilds the whole list, while checkbox toggles write straight into _selected, so
 * choices survive filtering. Confirm turns _selected into Result; cancel or Escape set Result to
 * null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using System.Collections.Generic;
using System.Linq;

namespace MidaLix.Views;

/// <summary>
/// Modal picker for teachers / students / groups. Search + checkboxes, optional
/// class → section filter for students. Returns the chosen set, or null on cancel.
/// </summary>
public class RecipientPickerDialog : Window
{
    /// <summary>
    /// Starts as an empty list. Confirm replaces it with the built list, and cancel or Escape set
    /// it to null.
    /// </summary>
    public List<ScheduleRecipientDto> Result { get; private set; } = new();
    private readonly string _type;
    private readonly StackPanel _list = new();
    private readonly TextBox _search;
    private readonly TextBlock _count;
    /// <summary>
    /// These combos are only created for the student type and stay null otherwise; SelId tolerates
    /// the null.
    /// </summary>
    private readonly ComboBox _classCombo, _sectionCombo;
    /// <summary>
    /// Holds every checked id, including ids hidden by the current search or filter, so narrowing
    /// the list never drops a selection.
    /// </summary>
    private readonly HashSet<int> _selected = new();
    /// <summary>
    /// Maps id to display name, filled first from preselected entries and then from loaded rows, so
    /// Result can carry names for ids that never appear on screen.
    /// </summary>
    private readonly Dictionary<int, string> _names = new();
    private readonly Dictionary<int, string> _classNames = new(), _sectionNames = new();
    private List<Row> _all = new();

    private record Row(int Id, string Name, int? ClassId, int? SectionId);
    /// <summary>
    /// The disposable returned when the scrim is attached to the owner on open; Closed disposes it.
    /// </summary>
    private System.IDisposable? _scrim;

    public RecipientPickerDialog(string type, IEnumerable<ScheduleRecipientDto> preselected)
    {
        _type = type;
        // Any type other than "teacher" or "group" falls through to the student title, and to the
        // student branches in Load.
        var title = type == "teacher" ? "اختيار معلمين" : type == "group" ? "اختيار مجموعات" : "اختيار طلاب";
        Title = title;
        Width = 470; Height = 600; CanResize = true; MinWidth = 380; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // A preselected entry with a null name still gets selected; its Name stays unknown until a
        // loaded row supplies one.
        foreach (var p in preselected) { _selected.Add(p.RefId); if (p.Name != null) _names[p.RefId] = p.Name; }

        var dock = new DockPanel { Margin = new Thickness(22, 20) };

        var head = new TextBlock { Text = title, FontSize = 19, FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary") };
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);

        _search = new TextBox { Watermark = "بحث بالاسم…",
            Margin = new Thickness(0, 12, 0, 8), Height = 44, CornerRadius = new CornerRadius(10),
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
            FontSize = 13.5, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // Every keystroke triggers a full Render of the filtered list.
        _search.TextChanged += (_, _) => Render();
        DockPanel.SetDock(_search, Dock.Top);
        dock.Children.Add(_search);

        // The filter row exists only for students, so Filtered sees null combos and applies no
        // class or section filter for other types.
        if (type == "student")
        {
            _classCombo = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            _sectionCombo = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            _classCombo.SelectionChanged += (_, _) => Render();
            _sectionCombo.SelectionChanged += (_, _) => Render();
            var filterRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"),
                Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetColumn(_classCombo, 0); filterRow.Children.Add(_classCombo);
            Grid.SetColumn(_sectionCombo, 2); filterRow.Children.Add(_sectionCombo);
            DockPanel.SetDock(filterRow, Dock.Top);
            dock.Children.Add(filterRow);
        }

        // count + bulk actions
        var countRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(2, 0, 0, 8) };
        _count = new TextBlock { Text = "", FontSize = 11.5, Foreground = Tok("TextFaint"), VerticalAlignment = VerticalAlignment.Center };
        countRow.Children.Add(_count);
        // Bulk select and deselect act on Displayed, so for students with no filter they change
        // nothing; after picking a class they affect only that class's rows.
        var all = LinkBtn("تحديد الكل", () => { foreach (var r in Displayed()) _selected.Add(r.Id); Render(); });
        var none = LinkBtn("إلغاء الكل", () => { foreach (var r in Displayed()) _selected.Remove(r.Id); Render(); });
        Grid.SetColumn(all, 1); Grid.SetColumn(none, 2);
        countRow.Children.Add(all); countRow.Children.Add(none);
        DockPanel.SetDock(countRow, Dock.Top);
        dock.Children.Add(countRow);

        var footer = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        var ok = new Button { Classes = { "primary" },
            Content = IconText(Material.Icons.MaterialIconKind.Check, "تم", Brushes.White),
            Height = 44, Padding = new Thickness(18, 0) };
        ok.Click += (_, _) =>
        {
            // Ids whose names never became known get a null Name through GetValueOrDefault.
            Result = _selected.Select(id => new ScheduleRecipientDto { Type = _type, RefId = id, Name = _names.GetValueOrDefault(id) }).ToList();
            Close();
        };
        var cancel = new Button { Content = "إلغاء", Classes = { "secondary" }, Height = 44, Padding = new Thickness(16, 0) };
        cancel.Click += (_, _) => { Result = null; Close(); };
        footer.Children.Add(ok); footer.Children.Add(cancel);
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);

        // Added last and undocked, so it fills the space left between the top rows and the bottom
        // footer.
        dock.Children.Add(new ScrollViewer { Content = _list });

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { Result = null; Close(); } };
        Content = new Border { Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"), Child = dock };
        // On open, a scrim is attached to the owner when there is one. MaxHeight is also capped to
        // 92% of the screen's working area.
        Opened += (_, _) => {
            if (Owner is Window o) _scrim = Modal.AttachScrim(o);
            var sc = Screens?.ScreenFromVisual(this) ?? Screens?.Primary;
            // The working area is divided by the scaling to get device-independent units, with
            // scaling ≤ 0 treated as 1. For example, a 1040 px tall area at scaling 1.5 gives 1040
            // / 1.5 × 0.92 ≈ 638.
            if (sc != null) { var s = sc.Scaling <= 0 ? 1.0 : sc.Scaling; MaxHeight = sc.WorkingArea.Height / s * 0.92; }
        };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };

        // The first render happens before any data arrives. It shows the student hint or "no
        // results", and Load renders again when it finishes.
        Render();
        // Not awaited, so the constructor returns while data loads.
        _ = Load();
    }

    private async System.Threading.Tasks.Task Load()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        if (_type == "teacher")
        {
            var list = await ApiClient.Instance.GetTeachersAsync(null, false);
            _all = list.Select(t => new Row(t.Id, t.Name, null, null)).ToList();
        }
        else if (_type == "group")
        {
            var list = await ApiClient.Instance.GetGroupsAsync(false);
            _all = list.Select(g => new Row(g.Id, g.Name, null, null)).ToList();
        }
        else
        {
            // The lookups are filled before the student rows so Render can build the class/section
            // suffix for each name.
            foreach (var c in await ApiClient.Instance.GetClassesAsync()) _classNames[c.Id] = c.Name;
            foreach (var s in await ApiClient.Instance.GetSectionsAsync()) _sectionNames[s.Id] = s.Name;
            var list = await ApiClient.Instance.GetStudentsAsync(null, false);
            _all = list.Select(s => new Row(s.Id, s.Name, s.ClassId, s.SectionId)).ToList();
            // Filling the combos sets their selection to the "all" item, and that selection change
            // triggers Render through the handlers.
            FillFilter(_classCombo, "— الصف —", _classNames);
            FillFilter(_sectionCombo, "— الفصل —", _sectionNames);
        }
        // Loaded names overwrite any names taken from the preselected entries.
        foreach (var r in _all) _names[r.Id] = r.Name;
        Render();
    }

    private static void FillFilter(ComboBox cb, string allLabel, Dictionary<int, string> source)
    {
        // The first item carries a null Tag, which SelId reports as "no filter".
        cb.Items.Add(new ComboBoxItem { Content = allLabel, Tag = (int?)null });
        // The remaining items are sorted by display name, each tagged with its id.
        foreach (var kv in source.OrderBy(x => x.Value))
            cb.Items.Add(new ComboBoxItem { Content = kv.Value, Tag = (int?)kv.Key });
        cb.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns null for a null combo, no selection, or the "all" item; otherwise it returns the
    /// item's id.
    /// </summary>
    private static int? SelId(ComboBox cb) => (cb?.SelectedItem as ComboBoxItem)?.Tag as int?;

    private List<Row> Filtered()
    {
        // The search is a trimmed, case-insensitive substring match on the name, combined with AND
        // with the class and section filters. For example, picking class 2 and section A keeps
        // only rows that have both.
        var q = (_search.Text ?? "").Trim();
        var cid = SelId(_classCombo);
        var sid = SelId(_sectionCombo);
        return _all.Where(r =>
            (string.IsNullOrEmpty(q) || r.Name.Contains(q, System.StringComparison.OrdinalIgnoreCase))
            && (cid == null || r.ClassId == cid)
            && (sid == null || r.SectionId == sid)).ToList();
    }

    /// <summary>True for non-student lists, or when a class/section/name filter narrows the student list.</summary>
    private bool HasFilter() => _type != "student" ||
        SelId(_classCombo) != null || SelId(_sectionCombo) != null || !string.IsNullOrWhiteSpace(_search.Text);

    /// <summary>What's shown + targeted by "تحديد/إلغاء الكل": for students that's
    /// exactly the filtered subgroup (e.g. صف 2 → section A only), never more.</summary>
    private List<Row> Displayed() => HasFilter() ? Filtered() : new List<Row>();

    /// <summary>
    /// Rebuilds the whole list and attaches fresh checkbox handlers each time. Checked state comes
    /// from _selected, not from the old controls.
    /// </summary>
    private void Render()
    {
        _list.Children.Clear();
        // Students with no filter get a hint instead of the full roster, and the shown count reads
        // zero.
        if (_type == "student" && !HasFilter())
        {
            _list.Children.Add(new TextBlock { Text = "اختر الصف أو الفصل، أو ابحث بالاسم، لعرض الطلاب.",
                Foreground = Tok("TextFaint"), FontSize = 12, Margin = new Thickness(6, 8), TextWrapping = TextWrapping.Wrap });
            UpdateCount();
            return;
        }
        var rows = Filtered();
        if (rows.Count == 0)
            _list.Children.Add(new TextBlock { Text = "لا نتائج.", Foreground = Tok("TextFaint"),
                FontSize = 12, Margin = new Thickness(6, 8) });

        foreach (var r in rows)
        {
            var name = r.Name;
            if (_type == "student")
            {
                // Missing or unknown class and section names are dropped. For example, class "2"
                // with no section gives the suffix "2", both give "2/A", and neither leaves the
                // plain name.
                var a = r.ClassId != null && _classNames.TryGetValue(r.ClassId.Value, out var x) ? x : "";
                var b = r.SectionId != null && _sectionNames.TryGetValue(r.SectionId.Value, out var y) ? y : "";
                var t = string.Join("/", new[] { a, b }.Where(s => s != ""));
                if (t != "") name = $"{r.Name}  —  {t}";
            }
            var row = Ui.LabeledCheck(name, _selected.Contains(r.Id), out var chk);
            row.Margin = new Thickness(2, 3);
            int id = r.Id;
            chk.IsCheckedChanged += (_, _) =>
            {
                // A toggle only updates _selected and the counts; the list is not re-rendered.
                if (chk.IsChecked == true) _selected.Add(id); else _selected.Remove(id);
                UpdateCount();
            };
            _list.Children.Add(row);
        }
        UpdateCount();
    }

    /// <summary>
    /// The selected count includes hidden ids. The shown count is Displayed, which is zero for
    /// students with no filter.
    /// </summary>
    private void UpdateCount() => _count.Text = $"المحدّد: {Ar.Num(_selected.Count)}  •  الظاهر: {Ar.Num(Displayed().Count)}";

    /// <summary>
    /// Builds button content from an icon of the given kind and a text label, laid out side by
    /// side.
    /// </summary>
    private static Control IconText(Material.Icons.MaterialIconKind kind, string text, IBrush iconBrush)
    {
        var sp = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = 15, Height = 15, Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
    /// <summary>
    /// Builds a borderless, transparent text button in the brand colour that runs onClick when
    /// clicked.
    /// </summary>
    private static Button LinkBtn(string text, System.Action onClick)
    {
        var b = new Button { Content = text, FontSize = 11.5, Padding = new Thickness(8, 3),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Tok("BrandPrimary"),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        b.Click += (_, _) => onClick();
        return b;
    }
    /// <summary>
    /// Falls back to gray when there is no current application or the resource is missing or isn't
    /// a brush.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;
}
