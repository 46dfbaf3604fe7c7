/*
 * Ranks students by absence, lateness or behaviour counts over a chosen period and hands the
 * ticked rows that have a mobile number to the main window's send screen. The constructor builds
 * the filter card, stats bar and table, then starts LoadAsync. On its first run LoadAsync fills
 * the class, section and group lists and reloads the type list, then queries
 * ApiClient.GetMostAsync with the current filters and calls Render. Render rebuilds the rows and
 * the StudentId-to-checkbox map that Checked, UpdateStats and SendSelected read. The _suppress
 * flag is shared by every handler, so selections and checks set from code do not trigger reloads
 * or stat updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using System.Globalization;

namespace MidaLix.Views;

public class MostReportView : UserControl
{
    private RadioButton _rbStudents = null!, _rbTeachers = null!, _rbGroups = null!;
    private ComboBox _cmbMetric = null!, _cmbType = null!, _cmbClass = null!, _cmbSection = null!, _cmbGroup = null!;
    private Control _groupField = null!;
    private TextBox _search = null!;
    private ComboBox _dFromY = null!, _dFromM = null!, _dFromD = null!, _dToY = null!, _dToM = null!, _dToD = null!;
    private HijriDateRangePopover _range = null!;
    private CheckBox _chkAll = null!;
    private StackPanel _rows = null!;
    private TextBlock _stats = null!;
    /// <summary>
    /// Set to true around every selection or check made from code and reset right after, so the
    /// SelectionChanged and IsCheckedChanged handlers return early instead of calling LoadAsync,
    /// ToggleAll or UpdateStats.
    /// </summary>
    private bool _suppress;

    /// <summary>
    /// Holds the tag of the checked radio: "teachers" short-circuits LoadAsync to an empty message,
    /// and "groups" is the only value that sends a group id.
    /// </summary>
    private string _target = "students";          // students|teachers|groups
    /// <summary>
    /// Falls back to "absence" when nothing is selected or the tag is not a string; IsLate,
    /// UpdateStats, ReloadTypes and the GetMostAsync query all read this value.
    /// </summary>
    private string Metric =>
        (_cmbMetric.SelectedItem as ComboBoxItem)?.Tag as string ?? "absence";
    private bool IsLate => Metric == "late";
    private readonly System.Globalization.UmAlQuraCalendar _hijri = new();
    private List<MostRowDto> _view = new();
    /// <summary>
    /// Keyed by StudentId, so if two rows share an id, Checked reads the checkbox registered last
    /// for that id for both of them.
    /// </summary>
    private readonly Dictionary<int, CheckBox> _rowChecks = new();

    public MostReportView()
    {
        // Build must run before LoadAsync because LoadAsync reads the combos, search box and range
        // picker that Build assigns; the discarded task means the constructor does not wait for
        // the first load.
        Content = Build();
        _ = LoadAsync();
    }

    // ── ترتيب الرتب بالاسم العربي ──
    private static readonly (string Token, int Order)[] GradeTokens = new[]
    {
        ("الأول", 1), ("الاول", 1), ("الثاني", 2), ("الثانى", 2), ("الثالث", 3),
        ("الرابع", 4), ("الخامس", 5), ("السادس", 6), ("السابع", 7), ("الثامن", 8),
        ("التاسع", 9), ("العاشر", 10),
    };

    /// <summary>
    /// Returns the order of the first token in GradeTokens that the name contains, so array order
    /// decides ties, for example a name containing "الثالث" gets 3; a name with no token gets 99
    /// and sorts after all matched classes.
    /// </summary>
    private static int ClassRank(string name)
    {
        foreach (var (token, order) in GradeTokens)
            if (name.Contains(token)) return order;
        return 99;
    }

    /// <summary>
    /// Ranks a section by whatever Ar.Digits returns for its name, parsed as an int; text that does
    /// not parse gets 9999, which puts the section last, and the caller's ThenBy on the name breaks
    /// ties.
    /// </summary>
    private static int SectionRank(string name)
    {
        var digits = Ar.Digits(name);
        return int.TryParse(digits, out var n) ? n : 9999;
    }

    // الأعمدة تتغير حسب النوع: التأخير يضيف عدد الدقائق
    private string Cols => IsLate ? "46,210,120,70,150,*,110" : "46,230,130,80,160,*";
    /// <summary>
    /// Entry 0 is empty because column 0 holds the select-all checkbox, and HeaderRow starts at 1;
    /// the length must match the column count in Cols, which is 7 for lateness and 6 otherwise.
    /// </summary>
    private string[] Heads =>
        IsLate
            ? new[] { "", "الاسم", "الصف", "الفصل", "الجوال", "العدد الكلي", "عدد الدقائق" }
            : new[] { "", "الاسم", "الصف", "الفصل", "الجوال", "العدد الكلي" };
    /// <summary>
    /// Worked for lateness: the fixed columns sum to 46+210+120+70+150+110 = 706, so 906 leaves 200
    /// for the star bar column (less the 32 of row margin); otherwise 866 − 646 = 220.
    /// </summary>
    private double TableWidth => IsLate ? 906 : 866;
    private DockPanel _innerHost = null!;
    private Control _headerRow = null!;

    /// <summary>
    /// Header, filter card and stats bar are docked Top in that order, and the table card is added
    /// last so the DockPanel's last-child fill gives it the remaining height.
    /// </summary>
    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(26, 22) };

        // العنوان
        var hdr = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 14) };
        hdr.Children.Add(new TextBlock { Text = "الأكثر (غياب / تأخير / مخالفات)", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        hdr.Children.Add(new TextBlock { Text = "ترتيب الطلاب الأكثر غياباً أو تأخّراً أو مخالفاتٍ خلال فترة محددة — ثم إشعار أولياء أمورهم.", FontSize = 13.5, Foreground = Res("TextMuted") });
        DockPanel.SetDock(hdr, Dock.Top);
        root.Children.Add(hdr);

        // ── بطاقة الفلاتر ──
        var card = new StackPanel { Margin = new Thickness(18, 16), Spacing = 10 };

        // نوع الهدف (طلاب / معلمون / مجموعات)
        var targetRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 18,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // IsChecked is set in the initializer before Radio attaches its handler, so selecting
        // students by default starts no load.
        _rbStudents = Radio("الطلاب", "students", true);
        _rbTeachers = Radio("المعلمون", "teachers", false);
        _rbGroups = Radio("المجموعات", "groups", false);
        foreach (var rb in new[] { _rbStudents, _rbTeachers, _rbGroups })
            targetRow.Children.Add(rb);
        card.Children.Add(targetRow);

        // ثلاثة أعمدة
        var cols = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*") };

        // ع١: الاسم + الصف/الفصل
        var c1 = new StackPanel { Spacing = 8 };
        _search = new TextBox { Watermark = "اكتب أول الاسم…" };
        Filterize(_search);
        // Only Enter runs the search; typing alone does not reload.
        _search.KeyDown += async (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) await LoadAsync(); };
        c1.Children.Add(FieldH("الاسم", _search, 34));
        _cmbClass = NewFilterCombo();
        _cmbClass.SelectionChanged += async (_, _) => { if (!_suppress) await LoadAsync(); };
        _cmbSection = NewFilterCombo();
        _cmbSection.SelectionChanged += async (_, _) => { if (!_suppress) await LoadAsync(); };
        var gradeSec = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        Put(gradeSec, 0, FieldH("الصف", _cmbClass, 34));
        Put(gradeSec, 2, FieldH("الفصل", _cmbSection, 34));
        c1.Children.Add(gradeSec);
        Put(cols, 0, c1);

        // ع٢: النوع + التصنيف + المجموعة
        var c2 = new StackPanel { Spacing = 8 };
        _cmbMetric = NewFilterCombo();
        _cmbMetric.Items.Add(new ComboBoxItem { Content = "غياب", Tag = "absence" });
        _cmbMetric.Items.Add(new ComboBoxItem { Content = "تأخير", Tag = "late" });
        _cmbMetric.Items.Add(new ComboBoxItem { Content = "مخالفات", Tag = "behavior" });
        _cmbMetric.SelectedIndex = 0;
        _cmbMetric.SelectionChanged += async (_, _) =>
        {
            if (_suppress) return;
            // The header is rebuilt first because Cols and Heads depend on IsLate. The types are
            // then reloaded so a type tag from the previous metric is not sent, and only then is
            // the query run.
            RebuildHeader();
            await ReloadTypes();
            await LoadAsync();
        };
        c2.Children.Add(FieldH("النوع", _cmbMetric, 72));

        // التصنيف — يُحمَّل حسب النوع
        _cmbType = NewFilterCombo();
        _cmbType.MaxDropDownHeight = 300;
        _cmbType.SelectionChanged += async (_, _) => { if (!_suppress) await LoadAsync(); };
        c2.Children.Add(FieldH("التصنيف", _cmbType, 72));

        _cmbGroup = NewFilterCombo();
        _cmbGroup.SelectionChanged += async (_, _) => { if (!_suppress) await LoadAsync(); };
        _groupField = FieldH("المجموعة", _cmbGroup, 72);
        // Hidden until the groups radio is checked; Radio toggles it.
        _groupField.IsVisible = false;
        c2.Children.Add(_groupField);
        Put(cols, 2, c2);

        // ع٣: الفترة + بحث
        var c3 = new StackPanel { Spacing = 8 };
        _range = new HijriDateRangePopover(true);
        // Reloads with the popover's current From and To each time the popover reports an applied
        // range.
        _range.Applied += async () => await LoadAsync();
        c3.Children.Add(FieldH("الفترة", _range, 34));
        var btnSearch = new Button
        {
            Content = IconText(Material.Icons.MaterialIconKind.Magnify, "بحث", Brushes.White),
            Width = 222,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        btnSearch.Classes.Add("primary");
        btnSearch.Height = 40;
        btnSearch.HorizontalContentAlignment = HorizontalAlignment.Center;
        btnSearch.Margin = new Thickness(0, 2, 0, 0);
        btnSearch.Click += async (_, _) => await LoadAsync();
        c3.Children.Add(btnSearch);
        Put(cols, 4, c3);
        card.Children.Add(cols);

        var filterFrame = GreenCard(card);
        filterFrame.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(filterFrame, Dock.Top);
        root.Children.Add(filterFrame);

        // ── شريط الإحصائيات + الإجراءات ──
        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 2, 10)
        };
        _stats = new TextBlock { Text = "—", FontSize = 13, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_stats, 0);
        bar.Children.Add(_stats);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
        var btnRefresh = new Button
        {
            Content = IconText(Material.Icons.MaterialIconKind.Refresh, "تحديث", Res("TextSecondary")),
            Height = 38
        };
        btnRefresh.Classes.Add("secondary");
        btnRefresh.Click += async (_, _) => await LoadAsync();
        var btnClearDates = new Button { Content = "كل التواريخ", Height = 38 };
        btnClearDates.Classes.Add("secondary");
        // Clears the popover first so the reload that follows reads the cleared From and To.
        btnClearDates.Click += async (_, _) => { _range.Clear(); await LoadAsync(); };
        var btnSend = new Button
        {
            Content = IconText(Material.Icons.MaterialIconKind.Send, "إشعار أولياء الأمور", Brushes.White),
            Height = 38
        };
        btnSend.Classes.Add("primary");
        // Not awaited, because SendSelected is synchronous and only navigates or shows a message.
        btnSend.Click += (_, _) => SendSelected();
        foreach (var b in new Button[] { btnRefresh, btnClearDates, btnSend }) actions.Children.Add(b);
        Grid.SetColumn(actions, 1);
        bar.Children.Add(actions);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        // MinWidth comes from the metric selected at build time; RebuildHeader updates it when the
        // metric changes.
        _innerHost = new DockPanel { MinWidth = TableWidth };
        _headerRow = HeaderRow();
        DockPanel.SetDock(_headerRow, Dock.Top);
        _innerHost.Children.Add(_headerRow);
        _rows = new StackPanel();
        // The header sits outside the ScrollViewer, so it stays visible while only the rows
        // scroll.
        _innerHost.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });

        root.Children.Add(GreenCard(_innerHost));
        return root;
    }

    private RadioButton Radio(string label, string tag, bool on)
    {
        // The shared GroupName makes the three buttons exclusive, so each switch raises one event
        // that unchecks the old button and one that checks the new one.
        var rb = new RadioButton
        {
            GroupName = "mosttarget",
            IsChecked = on,
            FlowDirection = FlowDirection.LeftToRight,
            Content = new TextBlock { Text = label, FlowDirection = FlowDirection.RightToLeft, VerticalAlignment = VerticalAlignment.Center }
        };
        rb.IsCheckedChanged += async (_, _) =>
        {
            // Only the event for the newly checked button continues, so a switch causes one load,
            // not two.
            if (_suppress || rb.IsChecked != true) return;
            _target = tag;
            _groupField.IsVisible = tag == "groups";         // المجموعات فقط تحتاج اختيار مجموعة
            await LoadAsync();
        };
        return rb;
    }

    // الأعمدة تعتمد على نوع السجل — يُعاد بناء ترويسة الجدول عند تغيير النوع
    private void RebuildHeader()
    {
        // HeaderRow also replaces _chkAll with a new checkbox; the old header is removed and the
        // new one inserted at index 0 so the ScrollViewer stays the last, filling child.
        var fresh = HeaderRow();
        _innerHost.Children.Remove(_headerRow);
        _innerHost.Children.Insert(0, fresh);
        DockPanel.SetDock(fresh, Dock.Top);
        _headerRow = fresh;
        _innerHost.MinWidth = TableWidth;
    }

    /// <summary>
    /// Assigns _chkAll as a side effect; Render, RenderEmpty and ToggleAll always act on the
    /// checkbox of the current header.
    /// </summary>
    private Control HeaderRow()
    {
        var grid = new Grid { Margin = new Thickness(16, 9), ColumnDefinitions = new ColumnDefinitions(Cols) };
        _chkAll = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
        _chkAll.IsCheckedChanged += (_, _) => { if (!_suppress) ToggleAll(); };
        Grid.SetColumn(_chkAll, 0);
        grid.Children.Add(_chkAll);
        var headers = Heads;
        for (var i = 1; i < headers.Length; i++)
        {
            var t = new TextBlock { Text = headers[i], FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(t, i);
            grid.Children.Add(t);
        }
        return new Border { Background = Res("TableHeaderBg"), Child = grid };
    }

    private async Task LoadAsync()
    {
        // Returns without changing the table when login fails, so the previous rows stay shown.
        if (!await ApiClient.Instance.EnsureLoginAsync()) return;
        var stageId = ApiClient.Instance.CurrentStageId;                 // فلترة ضمنية على المرحلة

        // ملء الفلاتر (مرة واحدة) — مع ترتيب الصفوف والفصول.
        if (_cmbClass.Items.Count == 0)
        {
            var classes = await ApiClient.Instance.GetClassesAsync(stageId);
            var sections = await ApiClient.Instance.GetSectionsAsync();       // الفصول عامة لا ترتبط بالصف
            var groups = await ApiClient.Instance.GetGroupsAsync();
            _suppress = true;
            _cmbClass.Items.Add(new ComboBoxItem { Content = "كل الصفوف", Tag = null });
            // Example: classes ranked 3, 1 and 99 by ClassRank come out 1, 3, 99, with equal ranks
            // sorted by name.
            foreach (var c in classes.OrderBy(c => ClassRank(c.Name)).ThenBy(c => c.Name))
                _cmbClass.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
            _cmbClass.SelectedIndex = 0;
            _cmbSection.Items.Add(new ComboBoxItem { Content = "كل الفصول", Tag = null });
            foreach (var s in sections.OrderBy(s => SectionRank(s.Name)).ThenBy(s => s.Name))
                _cmbSection.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });
            _cmbSection.SelectedIndex = 0;
            _cmbGroup.Items.Add(new ComboBoxItem { Content = "كل المجموعات", Tag = null });
            foreach (var gr in groups) _cmbGroup.Items.Add(new ComboBoxItem { Content = gr.Name, Tag = gr.Id });
            _cmbGroup.SelectedIndex = 0;
            _suppress = false;
            // Called after _suppress is reset because ReloadTypes sets and clears the flag itself.
            await ReloadTypes();
        }

        if (_target == "teachers")
        {
            _view = new List<MostRowDto>();                                   // غير متاح للمعلمين بعد
            RenderEmpty("لا تتوفر بيانات غياب/تأخير/مخالفات للمعلمين في النظام الحالي.");
            return;
        }

        // The "all" entries carry a null tag, which gives a null id and so no filter for that
        // field; real ids are boxed ints, which "as int?" unboxes.
        int? gradeId = (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as int?;
        int? sectionId = (_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int?;
        // Outside groups mode the group id is always null, so a group left selected does not
        // filter the students view.
        int? groupId = _target == "groups" ? (_cmbGroup.SelectedItem as ComboBoxItem)?.Tag as int? : null;
        string? type = (_cmbType.SelectedItem as ComboBoxItem)?.Tag as string;
        // Trim turns blank input into an empty string, which is passed on as is; only a null Text
        // gives null.
        string? q = _search.Text?.Trim();
        DateTime? from = _range.From, to = _range.To;

        _view = await ApiClient.Instance.GetMostAsync(Metric, type, stageId, gradeId, sectionId, groupId, q, from, to);
        Render();
    }

    /// <summary>
    /// Fills the type list for the current Metric. The first entry has a null tag meaning all
    /// types, and each other entry uses the returned string as both label and tag. The selection is
    /// reset under _suppress, so the caller must run LoadAsync itself.
    /// </summary>
    private async Task ReloadTypes()
    {
        var types = await ApiClient.Instance.GetMostTypesAsync(Metric);
        _suppress = true;
        _cmbType.Items.Clear();
        _cmbType.Items.Add(new ComboBoxItem { Content = "الكل", Tag = null });
        foreach (var t in types) _cmbType.Items.Add(new ComboBoxItem { Content = t, Tag = t });
        _cmbType.SelectedIndex = 0;
        _suppress = false;
    }

    private void RenderEmpty(string msg)
    {
        // Clearing the map along with the rows makes Checked return nothing, so the stats show
        // zero selected and SendSelected finds no recipients.
        _rowChecks.Clear();
        _rows.Children.Clear();
        _rows.Children.Add(new TextBlock { Text = msg, FontSize = 13, Foreground = Res("TextMuted"), Margin = new Thickness(0, 24), HorizontalAlignment = HorizontalAlignment.Center });
        // Unticks select-all without running ToggleAll.
        _suppress = true;
        if (_chkAll != null) _chkAll.IsChecked = false;
        _suppress = false;
        UpdateStats();
    }

    private void Render()
    {
        _rowChecks.Clear();
        _rows.Children.Clear();
        // The empty check also guards the Max call below, which would throw on an empty list.
        if (_view.Count == 0) { RenderEmpty("لا توجد نتائج مطابقة."); return; }
        // The highest count becomes 100% of the bar track for every row.
        var max = _view.Max(r => r.Count);
        foreach (var r in _view)
        {
            var grid = new Grid { Margin = new Thickness(16, 7), ColumnDefinitions = new ColumnDefinitions(Cols) };
            var chk = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
            chk.IsCheckedChanged += (_, _) => { if (!_suppress) UpdateStats(); };
            // Registered before the row is added so Checked and ToggleAll can reach the checkbox
            // by the row's StudentId.
            _rowChecks[r.StudentId] = chk;
            Grid.SetColumn(chk, 0);
            grid.Children.Add(chk);
            Cell(grid, 1, r.Name, Res("TextPrimary"), FontWeight.SemiBold);
            Cell(grid, 2, r.ClassName ?? "—", Res("TextSecondary"));
            Cell(grid, 3, r.SectionName ?? "—", Res("TextSecondary"));
            Cell(grid, 4, r.Mobile ?? "—", Res("TextMuted"));
            var cell = BarCell(r.Count, max);
            Grid.SetColumn(cell, 5);
            grid.Children.Add(cell);
            // Column 6 exists only in the lateness layout, matching the seventh entry of Cols and
            // Heads.
            if (IsLate) Cell(grid, 6, Ar.Num(r.Minutes), Res("WarnIcon"), FontWeight.SemiBold);

            _rows.Children.Add(grid);
            // Each record adds two children, its grid and a 1-pixel divider.
            _rows.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
        }
        _suppress = true;
        // A fresh result set starts with nothing selected, and the flag keeps ToggleAll from
        // running.
        _chkAll.IsChecked = false;
        _suppress = false;
        UpdateStats();
    }

    // شريط نسبي (العمود الأعلى = 100%) + الرقم يظهر دائماً
    private static Control BarCell(int count, int max)
    {
        // A zero max gives ratio 0, which still draws the minimum width. Example: count 5 with max
        // 20 and a 206-wide track gives 0.25 × (206 − 6) = 50.
        var ratio = max > 0 ? (double)count / max : 0;
        var fill = new Border
        {
            Height = 22,
            CornerRadius = new CornerRadius(6),
            MinWidth = 30,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0),
            Background = Res("BrandPrimary"),
            Child = new TextBlock
            {
                Text = Ar.Num(count),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        var track = new Border { Height = 22, CornerRadius = new CornerRadius(6), Background = Res("GradeChipBg") };
        var host = new Grid();
        host.Children.Add(track);
        host.Children.Add(fill);
        const double PAD = 6, MIN = 30;
        void Apply()
        {
            var trackWidth = host.Bounds.Width;
            if (trackWidth > 4) fill.Width = Math.Max(MIN, ratio * (trackWidth - PAD));
        }

        // The width is applied once when attached, then again after each layout pass so it follows
        // resizes.
        host.AttachedToVisualTree += (_, _) => { Apply(); host.LayoutUpdated += (_, _) => Apply(); };
        return host;
    }

    /// <summary>
    /// A null brush keeps the default foreground; wrapping lets long names grow the row height
    /// instead of overflowing their column.
    /// </summary>
    private void Cell(Grid g, int col, string text, IBrush? brush, FontWeight w = FontWeight.Normal)
    {
        var t = new TextBlock { Text = text, FontSize = 13, FontWeight = w, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        if (brush != null) t.Foreground = brush;
        Grid.SetColumn(t, col);
        g.Children.Add(t);
    }

    /// <summary>
    /// Each row's handler is suppressed so UpdateStats runs once at the end instead of once per
    /// row.
    /// </summary>
    private void ToggleAll()
    {
        var on = _chkAll.IsChecked == true;
        _suppress = true;
        foreach (var chk in _rowChecks.Values) chk.IsChecked = on;
        _suppress = false;
        UpdateStats();
    }

    private IEnumerable<MostRowDto> Checked() =>
        _view.Where(r => _rowChecks.TryGetValue(r.StudentId, out var chk) && chk.IsChecked == true);

    private void UpdateStats()
    {
        // Any metric other than late or behavior is labelled as absence.
        var label = IsLate ? "تأخير" : Metric == "behavior" ? "مخالفات" : "غياب";
        _stats.Text = $"العدد: {Ar.Num(_view.Count)}   •   النوع: {label}   •   المحدد: {Ar.Num(Checked().Count())}";
    }

    private void SendSelected()
    {
        // Ticked rows with no mobile number are left out without notice; the message appears only
        // when none remain.
        var rec = Checked().Where(r => !string.IsNullOrWhiteSpace(r.Mobile))
            .Select(r => new ComposeRecipient { Name = r.Name, Mobile = r.Mobile, Tokens = TokensFor(r) })
            .ToList();
        if (rec.Count == 0) { Info("لا يوجد تحديد", "يرجى تحديد طالب واحد على الأقل (وله رقم جوال)."); return; }
        // Prefers the desktop lifetime's main window, then this control's own top level; if
        // neither is a MainWindow, nothing happens.
        var mw = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow
                 as MainWindow
                 ?? TopLevel.GetTopLevel(this) as MainWindow;
        if (mw == null) return;
        // إن كانت الصفحة في نافذة فرعية تُغلق ويظهر الإرسال في النافذة الرئيسية
        if (TopLevel.GetTopLevel(this) is Window w && w is not MainWindow) w.Close();
        mw.NavigateToSend(rec, "student");
    }

    // عناصر خطاب جاهزة لكل سجل
    private IReadOnlyDictionary<string, string> TokensFor(MostRowDto r)
    {
        // Takes the first space-separated word, so "A B" gives "A"; a blank name has no words and
        // falls back to the whole name.
        var first = (r.Name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? r.Name;
        return new Dictionary<string, string> {
            ["{FullName}"]    = r.Name,
            ["{First}"]       = first,
            ["{Class}"]       = r.ClassName,
            ["{Section}"]     = r.SectionName,
            ["{SchoolName}"]  = ApiClient.Instance.SchoolName,
            ["{date}"]        = Ui.HijriDate(DateTime.Today),
            ["{dayname}"]     = DateTime.Today.ToString("dddd", new CultureInfo("ar-SA")),
        };
    }

    // ── عناصر مساعدة ──

    // اختيار تاريخ هجري بالأيام والأشهر والسنوات
    private Control DatePicker(out ComboBox y, out ComboBox m, out ComboBox d)
    {
        var hijri = _hijri;
        var now = DateTime.Today;
        var year = hijri.GetYear(now);
        d = OptCombo(Enumerable.Range(1, 30).Select(i => i.ToString("00")));
        m = OptCombo(Enumerable.Range(1, 12).Select(i => i.ToString("00")));
        y = OptCombo(Enumerable.Range(year - 7, 9).Select(i => i.ToString()));
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("90,4,62,4,62") };
        Grid.SetColumn(y, 0); Grid.SetColumn(m, 2); Grid.SetColumn(d, 4);
        g.Children.Add(y); g.Children.Add(m); g.Children.Add(d);
        return g;
    }

    private DateTime? PickedDate(ComboBox y, ComboBox m, ComboBox d)
    {
        if (y.SelectedIndex <= 0 || m.SelectedIndex <= 0 || d.SelectedIndex <= 0) return null;
        try
        {
            return _hijri.ToDateTime(
                int.Parse((string)((ComboBoxItem)y.SelectedItem!).Content!),
                int.Parse((string)((ComboBoxItem)m.SelectedItem!).Content!),
                int.Parse((string)((ComboBoxItem)d.SelectedItem!).Content!),
                0, 0, 0, 0);
        }
        catch { return null; }
    }

    private static ComboBox OptCombo(IEnumerable<string> items)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        c.Items.Add(new ComboBoxItem { Content = "—" });
        foreach (var it in items) c.Items.Add(new ComboBoxItem { Content = it });
        c.SelectedIndex = 0;
        return c;
    }

    /// <summary>
    /// Sets the column before adding the control, so it goes straight into its grid column.
    /// </summary>
    private static void Put(Grid g, int col, Control c) { Grid.SetColumn(c, col); g.Children.Add(c); }

    private static Control FieldH(string label, Control control, double labelWidth = 72)
    {
        // The width is formatted with the invariant culture, so a value such as 72.5 keeps a dot
        // and the column string parses the same under any UI culture; the layout is label width,
        // an 8 gap, then the control.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions(labelWidth.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",8,*") };
        var lbl = new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Res("TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(lbl, 0);
        row.Children.Add(lbl);
        Grid.SetColumn(control, 2);
        row.Children.Add(control);
        return row;
    }

    private static ComboBox NewFilterCombo()
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40, CornerRadius = new CornerRadius(10), FontSize = 13, Background = Res("InputBg"), BorderBrush = Res("InputBorder"), VerticalContentAlignment = VerticalAlignment.Center };
        return c;
    }

    /// <summary>
    /// Gives the text box the same height, corners and brushes as NewFilterCombo, so the filter
    /// fields line up.
    /// </summary>
    private static void Filterize(TextBox t)
    {
        t.Height = 40; t.CornerRadius = new CornerRadius(10); t.FontSize = 13;
        t.Background = Res("InputBg"); t.BorderBrush = Res("InputBorder");
        t.VerticalContentAlignment = VerticalAlignment.Center;
        t.Padding = new Thickness(12, 0);
    }

    /// <summary>
    /// ClipToBounds makes child content follow the rounded corners.
    /// </summary>
    private static Border GreenCard(Control child) => new()
    {
        Background = Res("CardBg"),
        BorderBrush = Res("CardBorder"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        ClipToBounds = true,
        Child = child
    };

    private Task Info(string t, string m)
    {
        // Without a hosting Window no dialog is shown, and a completed task is returned.
        if (TopLevel.GetTopLevel(this) is not Window w) return Task.CompletedTask;
        return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }

    private static IBrush Res(string key)
    {
        // Falls back to gray when the resource is missing or is not a brush, so callers always get
        // a brush.
        var app = Application.Current;
        return app?.FindResource(key) as IBrush ?? Brushes.Gray;
    }

    /// <summary>
    /// The icon and text share one brush argument only for the icon; the text keeps the button's
    /// own foreground.
    /// </summary>
    private static Control IconText(Material.Icons.MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
}
