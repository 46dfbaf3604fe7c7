/*
 * Shows one attendance log (absence, lateness, or notes and permissions, chosen once by the
 * constructor's mode) for the current stage as a table that can be filtered and selected. Build
 * creates the filter controls, the action bar and an empty row panel. LoadAsync then fetches
 * classes, sections and every record of the mode, fills the combos and calls Render. Render
 * recomputes _view from _all on each filter change and rebuilds the rows, registering one checkbox
 * per record Id in _rowChecks, which the selection-based actions read back through Checked(). The
 * _suppress flag mutes event handlers while combos and checkboxes are changed in code, and
 * _renderGen lets a newer Render supersede one that is still building rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>سجل الغياب / التأخير / الملاحظات والإذونات — مرحلة الطالب: الكل + فلاتر + بحث بالاسم + تحديد + حذف/إرسال/طباعة.</summary>
    public class AttendanceLogView : UserControl
    {
        /// <summary>
        /// Holds one of "absent", "late" or "note". It picks the table layout, headers, filters and
        /// message tokens, and is also sent as-is to the records and report endpoints.
        /// </summary>
        private readonly string _mode; // absent | late | note
        private bool IsLate => _mode == "late";
        private bool IsNote => _mode == "note";
        private string TypeHead => IsNote ? "النوع" : (IsLate ? "نوع التأخير" : "نوع الغياب");
        /// <summary>
        /// Grid column widths in pixels, one per header in Heads. Notes use seven columns
        /// (checkbox, name, class, section, type, date, text); the other modes use eight, adding a
        /// deduction column. The note widths sum to 1116, matching TableWidth; the other set sums
        /// to 1166 and fits inside 1170.
        /// </summary>
        private string Cols => IsNote ? "46,220,130,80,150,110,380" : "46,220,130,80,200,80,110,300";
        /// <summary>
        /// Fixed width shared by the header and the rows so their columns line up; the surrounding
        /// ScrollViewer scrolls horizontally when the page is narrower.
        /// </summary>
        private double TableWidth => IsNote ? 1116 : 1170;

        private readonly UmAlQuraCalendar _hijri = new();
        /// <summary>
        /// Every record of the mode returned by the last load; the filters read it but never modify
        /// it.
        /// </summary>
        private List<AttendanceRecordDto> _all = new();
        /// <summary>
        /// The filtered subset currently shown, in _all order; the stats and the selection are both
        /// computed from it.
        /// </summary>
        private List<AttendanceRecordDto> _view = new();
        private ComboBox _cmbClass = null!, _cmbSection = null!, _cmbExcuse = null!, _cmbType = null!;
        private HijriDateRangePopover _range = null!;
        private TextBox _search = null!;
        private CheckBox _chkAll = null!;
        private StackPanel _rows = null!;
        private TextBlock _stats = null!;
        /// <summary>
        /// Maps a record Id to the checkbox of its row in the current render. It is cleared at the
        /// start of each Render, so a record whose row has not been built yet has no entry and
        /// counts as unselected.
        /// </summary>
        private readonly Dictionary<int, CheckBox> _rowChecks = new();
        /// <summary>
        /// Incremented by every Render; a render compares the value it captured against this field
        /// to learn that a newer render has started.
        /// </summary>
        private int _renderGen;
        /// <summary>
        /// While true, Render and the checkbox handlers return early, so code that fills combos or
        /// sets checkboxes does not set off a cascade of renders or stat updates.
        /// </summary>
        private bool _suppress;

        /// <summary>
        /// Index 0 is blank because column 0 holds the select-all checkbox instead of a title.
        /// </summary>
        private string[] Heads => IsNote
            ? new[] { "", "الاسم", "الصف", "الفصل", "النوع", "التاريخ", "النص" }
            : new[] { "", "الاسم", "الصف", "الفصل", TypeHead, "الحسم", "التاريخ", "ملاحظات" };

        public AttendanceLogView(string mode)
        {
            // Any value other than "late" or "note", including null, falls back to "absent".
            _mode = mode is "late" or "note" ? mode : "absent";
            // Build must run before LoadAsync, because loading fills the combos and the row panel
            // that Build creates.
            Content = Build();
            LoadAsync();
        }

        private Control Build()
        {
            var page = new DockPanel { Margin = new Avalonia.Thickness(26, 22) };

            var head = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 0, 0, 14) };
            var noun = IsNote ? "الملاحظات والإذونات" : (IsLate ? "التأخير" : "الغياب");
            head.Children.Add(new TextBlock { Text = IsNote ? "سجل الملاحظات والإذونات" : IsLate ? "سجل التأخير" : "سجل الغياب", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
            head.Children.Add(new TextBlock { Text = $"كل سجلات {noun} للمرحلة الحالية — صفِّ بالصف/الفصل/الفترة، ثم احذف أو أرسِل أو اطبع الكشف.", FontSize = 13.5, Foreground = Res("TextMuted") });
            DockPanel.SetDock(head, Dock.Top);
            page.Children.Add(head);

            // الفلاتر
            _search = new TextBox { Watermark = "اكتب أول الاسم…" };
            // Handlers are attached before _rows exists; Render's null check on _rows turns any
            // event raised during construction into a no-op.
            Filterize(_search);
            _search.TextChanged += (_, _) => Render();
            _cmbClass = NewFilterCombo(); _cmbClass.SelectionChanged += (_, _) => Render();
            _cmbSection = NewFilterCombo(); _cmbSection.SelectionChanged += (_, _) => Render();
            // In Render, excuse tags are matched as substrings of a record's notes; the "all" item
            // carries a null tag, which turns the filter off.
            _cmbExcuse = NewFilterCombo();
            _cmbExcuse.Items.Add(new ComboBoxItem { Content = "الكل", Tag = null });
            _cmbExcuse.Items.Add(new ComboBoxItem { Content = "بعذر", Tag = "بعذر" });
            _cmbExcuse.Items.Add(new ComboBoxItem { Content = "بدون عذر", Tag = "بدون عذر" });
            _cmbExcuse.SelectedIndex = 0;
            _cmbExcuse.SelectionChanged += (_, _) => Render();
            _cmbType = NewFilterCombo();
            _cmbType.MaxDropDownHeight = 300;
            _cmbType.SelectionChanged += (_, _) => Render();
            // Starts with today as the range, so the first render shows only today's records until
            // the user widens or clears the range.
            _range = new HijriDateRangePopover(defaultToday: true);
            _range.Applied += () => Render();

            // Label and control pairs are laid out three per row. Note mode leaves out the excuse
            // filter, giving five fields there and six in the other modes.
            var fields = new List<(string, Control)> { ("الاسم", _search), ("الصف", _cmbClass), ("الفصل", _cmbSection) };
            if (!IsNote) fields.Add(("نوع العذر", _cmbExcuse));
            fields.Add((IsNote ? "النوع" : TypeHead, _cmbType));
            fields.Add(("الفترة", _range));

            var filters = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*,14,*") };
            // Ceiling of Count / 3: six fields give (6 + 2) / 3 = 2 rows, and five fields give 7 /
            // 3 = 2 rows.
            var rows = (fields.Count + 2) / 3;
            for (int k = 0; k < rows; k++) filters.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (int i = 0; i < fields.Count; i++)
            {
                var f = Field(fields[i].Item1, fields[i].Item2);
                int r = i / 3;
                // Rows after the first get a top margin to separate them vertically.
                if (r > 0) f.Margin = new Avalonia.Thickness(0, 12, 0, 0);
                // Field i goes to row i / 3 and grid column (i % 3) * 2, which is 0, 2 or 4,
                // leaving columns 1 and 3 as 14-pixel gaps; for example, i = 4 lands in row 1,
                // column 2.
                Grid.SetRow(f, r); Grid.SetColumn(f, (i % 3) * 2);
                filters.Children.Add(f);
            }
            var filterCard = new StackPanel { Spacing = 12, Margin = new Avalonia.Thickness(18, 16) };
            filterCard.Children.Add(new TextBlock { Text = "خيارات البحث", FontSize = 13, FontWeight = FontWeight.ExtraBold, Foreground = Res("BrandPrimary") });
            filterCard.Children.Add(filters);
            var filterWrap = GreenCard(filterCard);
            filterWrap.Margin = new Avalonia.Thickness(0, 0, 0, 12);
            DockPanel.SetDock(filterWrap, Dock.Top);
            page.Children.Add(filterWrap);

            // شريط الإحصائيات والأزرار
            var stat = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(2, 0, 2, 10) };
            _stats = new TextBlock { Text = "—", FontSize = 13, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(_stats, 0);
            stat.Children.Add(_stats);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
            var btnRefresh = new Button { Content = IconText(Material.Icons.MaterialIconKind.Refresh, "تحديث", 15, Res("TextSecondary")), Height = 38 };
            btnRefresh.Classes.Add("secondary");
            btnRefresh.Click += async (_, _) => await LoadAsync();
            var btnEdit = new Button { Content = IconText(Material.Icons.MaterialIconKind.Pencil, "تعديل", 15, Res("TextSecondary")), Height = 38 };
            btnEdit.Classes.Add("secondary");
            btnEdit.Click += async (_, _) => await EditSelected();
            var btnSend = new Button { Height = 38 };
            btnSend.Classes.Add("primary");
            btnSend.Content = IconText(Material.Icons.MaterialIconKind.Bullhorn, "إشعار ولي أمر", 15, Brushes.White);
            btnSend.Click += (_, _) => SendSelected();
            var btnAll = new Button { Content = "كل التواريخ", Height = 38 };
            btnAll.Classes.Add("secondary");
            // Clears the date range and then re-renders explicitly, so all dates are shown without
            // reopening the range popover.
            btnAll.Click += (_, _) => { _range.Clear(); Render(); };
            var btnDelete = new Button { Height = 38 };
            btnDelete.Classes.Add("dangerSolid");
            btnDelete.Content = IconText(Material.Icons.MaterialIconKind.DeleteOutline, "حذف المحدد", 15, Brushes.White);
            btnDelete.Click += async (_, _) => await DeleteSelected();
            var btnPrint = new Button { Height = 38 };
            btnPrint.Classes.Add("primary");
            btnPrint.Content = IconText(Material.Icons.MaterialIconKind.Printer, "طباعة الكشف PDF", 15, Brushes.White);
            btnPrint.Click += async (_, _) => await PrintSheet();
            // The buttons appear in this order in the Auto column of the stats bar, beside the
            // stats text.
            foreach (var b in new[] { btnRefresh, btnEdit, btnSend, btnAll, btnDelete, btnPrint }) actions.Children.Add(b);
            Grid.SetColumn(actions, 1);
            stat.Children.Add(actions);
            DockPanel.SetDock(stat, Dock.Top);
            page.Children.Add(stat);

            // Header and rows share one DockPanel of fixed width, so both use the same Cols grid
            // and stay aligned while scrolling.
            var inner = new DockPanel { Width = TableWidth };
            var header = HeaderRow();
            DockPanel.SetDock(header, Dock.Top);
            inner.Children.Add(header);
            _rows = new StackPanel();
            inner.Children.Add(_rows);
            var scroll = new ScrollViewer { Content = inner, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
            page.Children.Add(GreenCard(scroll));
            return page;
        }

        /// <summary>
        /// Common look for every filter combo, matching what Filterize gives the search box.
        /// </summary>
        private static ComboBox NewFilterCombo() => new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40, CornerRadius = new CornerRadius(10), FontSize = 13,
            Background = Res("InputBg"), BorderBrush = Res("InputBorder"), VerticalContentAlignment = VerticalAlignment.Center
        };

        private static void Filterize(TextBox t)
        {
            t.Height = 40; t.CornerRadius = new CornerRadius(10); t.FontSize = 13;
            t.Background = Res("InputBg"); t.BorderBrush = Res("InputBorder");
            t.VerticalContentAlignment = VerticalAlignment.Center; t.Padding = new Avalonia.Thickness(12, 0);
        }

        /// <summary>
        /// Rounded card border that clips its child to the rounded corners.
        /// </summary>
        private static Border GreenCard(Control child) => new()
        {
            Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(14), ClipToBounds = true, Child = child
        };

        private Control HeaderRow()
        {
            // Column 0 holds the select-all box, and headers 1..n fill the remaining columns with
            // the same widths as each data row.
            var g = new Grid { Margin = new Avalonia.Thickness(16, 9), ColumnDefinitions = new ColumnDefinitions(Cols) };
            _chkAll = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
            // Only a user click toggles all rows; Render resets this box under _suppress so that
            // the reset does not untick anything.
            _chkAll.IsCheckedChanged += (_, _) => { if (!_suppress) ToggleAll(); };
            Grid.SetColumn(_chkAll, 0);
            g.Children.Add(_chkAll);
            for (int i = 1; i < Heads.Length; i++)
            {
                var t = new TextBlock { Text = Heads[i], FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            return new Border { Background = Res("TableHeaderBg"), Child = g };
        }

        private async Task LoadAsync()
        {
            // Login is ensured before the stage id is read, because every later call uses the
            // current stage.
            await ApiClient.Instance.EnsureLoginAsync();
            var stageId = ApiClient.Instance.CurrentStageId;
            var classes = await ApiClient.Instance.GetClassesAsync(stageId);
            var sections = await ApiClient.Instance.GetSectionsAsync();

            // Suppressed so that clearing the items and setting SelectedIndex to 0 do not call
            // Render against half-filled combos. Each load resets class and section to "all",
            // while the search text and the date range keep their values.
            _suppress = true;
            _cmbClass.Items.Clear();
            _cmbClass.Items.Add(new ComboBoxItem { Content = "كل الصفوف", Tag = null });
            // Classes sort by the grade word found in the name and then by name; names without a
            // known grade word rank 99 and come after the rest.
            foreach (var c in classes.OrderBy(c => ClassRank(c.Name)).ThenBy(c => c.Name))
                _cmbClass.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
            _cmbClass.SelectedIndex = 0;

            _cmbSection.Items.Clear();
            _cmbSection.Items.Add(new ComboBoxItem { Content = "كل الفصول", Tag = null });
            // Sections sort by their parsed number and then by name; a name with no number ranks
            // 9999 and comes last.
            foreach (var s in sections.OrderBy(s => SectionRank(s.Name)).ThenBy(s => s.Name))
                _cmbSection.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });
            _cmbSection.SelectedIndex = 0;
            _suppress = false;

            // Fetched for the whole stage with the last two arguments null, so all filtering
            // happens locally in Render.
            var list = await ApiClient.Instance.GetAttendanceRecordsAsync(_mode, stageId, null, null);
            _all = list;

            _suppress = true;
            // Remembers the chosen type tag so that a reload keeps the selection when that type
            // still occurs in the new data.
            var prevType = (_cmbType.SelectedItem as ComboBoxItem)?.Tag as string;
            _cmbType.Items.Clear();
            _cmbType.Items.Add(new ComboBoxItem { Content = "الكل", Tag = null });
            // The type list comes from the loaded records themselves: blank types are skipped,
            // duplicates are merged and the rest are sorted.
            foreach (var t in list.Select(r => r.Type).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().OrderBy(t => t))
                _cmbType.Items.Add(new ComboBoxItem { Content = t, Tag = t });
            // Falls back to the first item, "all", when the previous type is gone or nothing was
            // selected.
            _cmbType.SelectedItem = _cmbType.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == prevType) ?? _cmbType.Items.Cast<ComboBoxItem>().First();
            _suppress = false;

            // A single render after both suppressed sections, using the fully populated combos.
            Render();
        }

        /// <summary>
        /// Matches when the whole name, or any space-separated word in it, starts with the term,
        /// ignoring case. For "أحمد محمد", the term "مح" matches through the second word. Null or
        /// blank names never match.
        /// </summary>
        private static bool NameMatches(string? name, string term)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (name.StartsWith(term, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var p in name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (p.StartsWith(term, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Ordinal grade words paired with their rank; both spellings of first and second are
        /// listed so either form ranks the same.
        /// </summary>
        private static readonly (string, int)[] GradeTokens =
        {
            ("الأول",1),("الاول",1),("الثاني",2),("الثانى",2),("الثالث",3),("الرابع",4),("الخامس",5),
            ("السادس",6),("السابع",7),("الثامن",8),("التاسع",9),("العاشر",10),
        };
        /// <summary>
        /// Returns the rank of the first table word that occurs anywhere in the name; for example,
        /// "الصف الثالث" gives 3. Names that match no word return 99.
        /// </summary>
        private static int ClassRank(string name)
        {
            foreach (var (w, r) in GradeTokens) if (name.Contains(w)) return r;
            return 99;
        }
        /// <summary>
        /// The rank is the integer that int.TryParse reads from Ar.Digits(name); any parse failure
        /// yields 9999, so such sections sort after the numbered ones.
        /// </summary>
        private static int SectionRank(string name) => int.TryParse(Ar.Digits(name), out var n) ? n : 9999;

        private async void Render()
        {
            // Returns early while combos are being filled under _suppress, and before Build has
            // assigned _rows.
            if (_suppress || _rows == null) return;

            // A null tag on the selected item, or no selection at all, means that filter is off.
            var classId = (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as int?;
            var sectionId = (_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int?;
            var term = _search.Text?.Trim();
            var type = (_cmbType.SelectedItem as ComboBoxItem)?.Tag as string;
            var excuse = (_cmbExcuse.SelectedItem as ComboBoxItem)?.Tag as string;
            var from = _range.From;
            var to = _range.To;

            // Every active filter must hold. Dates are compared by calendar day only, so both ends
            // of the range are inclusive whatever the time of day. The excuse filter is a
            // substring test on the notes, with null notes treated as empty.
            _view = _all.Where(r =>
                (classId == null || r.ClassId == classId) &&
                (sectionId == null || r.SectionId == sectionId) &&
                (string.IsNullOrEmpty(term) || NameMatches(r.StudentName, term)) &&
                (type == null || r.Type == type) &&
                (excuse == null || (r.Notes ?? "").Contains(excuse)) &&
                (from == null || r.Date.Date >= from.Value.Date) &&
                (to == null || r.Date.Date <= to.Value.Date)).ToList();

            // The old checkboxes are dropped together with their rows, so any earlier selection is
            // lost on every filter change.
            _rowChecks.Clear();
            _rows.Children.Clear();
            if (_view.Count == 0)
            {
                // Bumping the generation here also tells any chunked render still in progress that
                // it is stale.
                ++_renderGen;
                _rows.Children.Add(new TextBlock { Text = "لا توجد سجلات مطابقة.", FontSize = 13, Foreground = Res("TextMuted"), Margin = new Avalonia.Thickness(0, 24), HorizontalAlignment = HorizontalAlignment.Center });
                // Resets select-all without firing ToggleAll.
                _suppress = true; _chkAll.IsChecked = false; _suppress = false;
                UpdateStats();
                return;
            }

            // The captured gen identifies this render; the predicate passed below turns true once
            // another Render increments _renderGen.
            int gen = ++_renderGen;
            await Ui.ChunkedRenderAsync(_rows, _view.Count, i =>
            {
                // Builds row i of _view: checkbox, name, class and section, then the mode-specific
                // columns, followed by a one-pixel divider.
                var r = _view[i];
                var rg = new Grid { Margin = new Avalonia.Thickness(16, 7), ColumnDefinitions = new ColumnDefinitions(Cols) };
                var chk = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
                // A row toggle only refreshes the selected count. During ToggleAll these handlers
                // are suppressed and the count is updated once at the end.
                chk.IsCheckedChanged += (_, _) => { if (!_suppress) UpdateStats(); };
                // Keyed by record Id; if two records shared an Id, the later row's checkbox would
                // replace the earlier one in the map.
                _rowChecks[r.Id] = chk;
                Grid.SetColumn(chk, 0);
                rg.Children.Add(chk);

                Cell(rg, 1, r.StudentName, Res("TextPrimary"), FontWeight.SemiBold);
                Cell(rg, 2, r.ClassName ?? "—", Res("TextSecondary"));
                Cell(rg, 3, r.SectionName ?? "—", Res("TextSecondary"));
                if (IsNote)
                {
                    // In note mode, a type of "إذن" is drawn in the blue stat colour and any other
                    // type in the success colour.
                    Cell(rg, 4, r.Type ?? "—", r.Type == "إذن" ? Res("StatBlue") : Res("Success"), FontWeight.SemiBold);
                    Cell(rg, 5, Ui.HijriDate(r.Date), Res("TextMuted"));
                    Cell(rg, 6, r.Notes ?? "—", Res("TextSecondary"));
                }
                else
                {
                    Cell(rg, 4, r.Type ?? "—", Res("WarnIcon"), FontWeight.SemiBold);
                    // The deduction goes through an int cast before it is formatted for display.
                    Cell(rg, 5, Ar.Num((int)r.Degree), Res("WarnIcon"), FontWeight.SemiBold);
                    Cell(rg, 6, Ui.HijriDate(r.Date), Res("TextMuted"));
                    Cell(rg, 7, r.Notes ?? "—", Res("TextMuted"));
                }
                _rows.Children.Add(rg);
                _rows.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
            }, TopLevel.GetTopLevel(this) as Window, () => gen != _renderGen, 300, 150);
            // A superseded render stops here, so it does not overwrite the newer render's
            // select-all state or stats.
            if (gen != _renderGen) return;
            _suppress = true; _chkAll.IsChecked = false; _suppress = false;
            UpdateStats();
        }

        /// <summary>
        /// Adds a wrapping text cell in the given grid column; a null brush leaves the default
        /// foreground.
        /// </summary>
        private void Cell(Grid g, int col, string text, IBrush brush, FontWeight w = FontWeight.Normal)
        {
            var t = new TextBlock { Text = text, FontSize = 13, FontWeight = w, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            if (brush != null) t.Foreground = brush;
            Grid.SetColumn(t, col);
            g.Children.Add(t);
        }

        private void ToggleAll()
        {
            // Any state other than checked, including indeterminate, clears all rows.
            var on = _chkAll.IsChecked == true;
            _suppress = true;
            foreach (var c in _rowChecks.Values) c.IsChecked = on;
            _suppress = false;
            UpdateStats();
        }

        /// <summary>
        /// Walks _view in display order and keeps the records whose row checkbox exists and is
        /// ticked.
        /// </summary>
        private IEnumerable<AttendanceRecordDto> Checked()
            => _view.Where(r => _rowChecks.TryGetValue(r.Id, out var c) && c.IsChecked == true);

        private void UpdateStats()
        {
            // Note mode counts records typed "إذن" as permissions and the rest as notes; for
            // example, 10 shown with 3 permissions gives 3 and 7. The other modes show the summed
            // deduction instead.
            if (IsNote)
            {
                var withPerm = _view.Count(r => r.Type == "إذن");
                _stats.Text = $"عدد السجلات: {Ar.Num(_view.Count)}   •   إذونات: {Ar.Num(withPerm)}   •   ملاحظات: {Ar.Num(_view.Count - withPerm)}   •   المحدد: {Ar.Num(Checked().Count())}";
                return;
            }
            // Sums Degree after the int cast on each record, across the whole filtered view rather
            // than only the selected rows.
            var deg = _view.Sum(r => (int)r.Degree);
            _stats.Text = $"عدد السجلات: {Ar.Num(_view.Count)}   •   إجمالي الحسم: {Ar.Num(deg)}   •   المحدد: {Ar.Num(Checked().Count())}";
        }

        /// <summary>حذف السجلات المحددة — حذف فعلي مع تأكيد.</summary>
        private async Task DeleteSelected()
        {
            // The Ids come only from ticked rows of the current view. When none are ticked, a
            // message is shown and no request is sent.
            var ids = Checked().Select(r => r.Id).ToList();
            if (ids.Count == 0) { await Info("لا يوجد تحديد", "يرجى تحديد سجل واحد على الأقل."); return; }
            var owner = TopLevel.GetTopLevel(this) as Window;
            // Without a hosting window no confirmation can be shown, so the delete does not
            // proceed.
            if (owner == null) return;
            var ok = await new ConfirmDialog("حذف السجلات", $"هل تريد حذف {Ar.Num(ids.Count)} سجلاً نهائياً؟ لا يمكن التراجع.", "حذف", true, "إلغاء").ShowDialog<bool>(owner);
            if (!ok) return;
            var resp = await ApiClient.Instance.DeleteAttendanceAsync(ids);
            // A successful delete reloads from the server, which also rebuilds the combos and
            // clears the selection; on failure the table is left as it was.
            if (resp.IsSuccessStatusCode) await LoadAsync();
            else await Info("تعذّر", "تعذّر حذف السجلات.");
        }

        /// <summary>تعديل السجل المحدد (سجل واحد فقط).</summary>
        private async Task EditSelected()
        {
            var recs = Checked().ToList();
            // Editing needs exactly one ticked record; zero or several ticked records show the
            // same message.
            if (recs.Count != 1) { await Info("تعديل", "يرجى تحديد سجل واحد فقط للتعديل."); return; }
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner == null) return;
            var dlg = new EditAttendanceDialog(recs[0], _mode);
            // Reloads only when the dialog returns true.
            if (await dlg.ShowDialog<bool>(owner)) await LoadAsync();
        }

        private void SendSelected()
        {
            // Creates one recipient per ticked record, carrying its student, record Id, date, and
            // the mode as the source kind; a missing mobile number becomes an empty string.
            var recs = Checked().Select(r => new ComposeRecipient
            {
                Name = r.StudentName, Mobile = r.Mobile ?? "", Tokens = TokensFor(r),
                StudentId = r.StudentId,
                SourceRecordId = r.Id, SourceRecordDate = r.Date, SourceKind = _mode
            }).ToList();
            if (recs.Count == 0) { Info("لا يوجد تحديد", "يرجى تحديد سجل واحد على الأقل."); return; }
            // Prefers the main window of the desktop lifetime, and falls back to this view's own
            // top level when that is a MainWindow.
            var main = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow
                       ?? TopLevel.GetTopLevel(this) as MainWindow;
            if (main == null) return;
            // When the view sits in a separate window, that window is closed before the main
            // window navigates to the send page.
            if (TopLevel.GetTopLevel(this) is Window w && w is not MainWindow) w.Close();
            main.NavigateToSend(recs, "student");
        }

        private IReadOnlyDictionary<string, string> TokensFor(AttendanceRecordDto r)
        {
            // The name's words feed the {First} token; when there are no words, the whole name is
            // used instead.
            var parts = (r.StudentName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var d = Ui.HijriDate(r.Date);
            // Day name formatted with the ar-SA culture.
            var dayname = r.Date.ToString("dddd", new CultureInfo("ar-SA"));
            var tokens = new Dictionary<string, string>
            {
                ["{FullName}"] = r.StudentName, ["{First}"] = parts.Length > 0 ? parts[0] : r.StudentName,
                ["{Class}"] = r.ClassName, ["{Section}"] = r.SectionName,
                ["{SchoolName}"] = ApiClient.Instance.SchoolName,
                ["{date}"] = d, ["{dayname}"] = dayname,
                ["{Total_Alhasm}"] = Ar.Num((int)r.Degree),
            };
            // Note mode uses only the common tokens above.
            if (IsNote) { return tokens; }
            if (IsLate)
            {
                tokens["{Absence_Type}"] = r.Type;
                tokens["{LateDate}"] = d;
                // Minutes are read from the notes: after Ar.Digits, every digit character from the
                // first "التأخير" onward is joined together. If m were "التأخير 12 دقيقة", the
                // token would be "12"; if the word is absent, the token is empty.
                var m = Ar.Digits(r.Notes ?? "");
                var idx = m.IndexOf("التأخير", StringComparison.Ordinal);
                tokens["{LateMinutes}"] = idx >= 0 ? new string(m.Substring(idx).Where(char.IsDigit).ToArray()) : "";
            }
            else
            {
                // Absence mode fills the type and date tokens under its own names.
                tokens["{Absence_Type}"] = r.Type;
                tokens["{Absence_Date}"] = d;
            }
            return tokens;
        }

        private async Task PrintSheet()
        {
            await ApiClient.Instance.EnsureLoginAsync();
            var stageId = ApiClient.Instance.CurrentStageId;
            // The report covers every record of the mode for the stage, not the current filters or
            // selection; stageId is left out of the query when it is null.
            var bytes = await ApiClient.Instance.GetReportAsync($"api/reports/records?status={_mode}{(stageId != null ? $"&stageId={stageId}" : "")}");
            // A null result is treated as a failed request.
            if (bytes == null)
            {
                await Info("تعذّر", "تعذّر إنشاء الكشف. تأكد من الاتصال بالخادم.");
                return;
            }
            // The file name is fixed per mode in the temp folder, so each print overwrites the
            // previous sheet for that mode.
            var file = Path.Combine(Path.GetTempPath(), $"{_mode}.pdf");
            // An IOException while writing, for example when the previous file is still open
            // elsewhere, shows a message and stops.
            try { await File.WriteAllBytesAsync(file, bytes); }
            catch (IOException) { await Info("تعذّر", "تعذّر حفظ الكشف. أغلق الملف المفتوح ثم أعد المحاولة."); return; }
            try
            {
                var top = TopLevel.GetTopLevel(this);
                // Opens the PDF through the platform launcher; if launching throws, the saved path
                // is shown instead. When there is no top level, nothing opens and no message
                // appears.
                if (top != null) await top.Launcher.LaunchUriAsync(new Uri(file));
            }
            catch { await Info("تم الحفظ", $"تم حفظ الكشف في:\n{file}"); }
        }

        /// <summary>اختيار تاريخ هجري: سنة (90px) ثم شهر فيوم بعرض متساوٍ بفراغ بينها.</summary>
        private Control DatePicker(out ComboBox y, out ComboBox m, out ComboBox d)
        {
            var today = DateTime.Today;
            var curY = _hijri.GetYear(today);
            d = OptCombo(Enumerable.Range(1, 30).Select(i => i.ToString("00")));
            m = OptCombo(Enumerable.Range(1, 12).Select(i => i.ToString("00")));
            y = OptCombo(Enumerable.Range(curY - 6, 8).Select(i => i.ToString()));
            SelectByContent(d, _hijri.GetDayOfMonth(today).ToString("00"));
            SelectByContent(m, _hijri.GetMonth(today).ToString("00"));
            SelectByContent(y, curY.ToString());
            d.SelectionChanged += (_, _) => { if (!_suppress) Render(); };
            m.SelectionChanged += (_, _) => { if (!_suppress) Render(); };
            y.SelectionChanged += (_, _) => { if (!_suppress) Render(); };

            var dg = new Grid { ColumnDefinitions = new ColumnDefinitions("90,4,62,4,62") };
            Grid.SetColumn(y, 0); Grid.SetColumn(m, 2); Grid.SetColumn(d, 4);
            dg.Children.Add(y); dg.Children.Add(m); dg.Children.Add(d);
            return dg;
        }

        private DateTime? PickedDate(ComboBox y, ComboBox m, ComboBox d)
        {
            if (y.SelectedIndex <= 0 || m.SelectedIndex <= 0 || d.SelectedIndex <= 0) return null;
            try
            {
                return _hijri.ToDateTime(int.Parse((string)((ComboBoxItem)y.SelectedItem!).Content!),
                    int.Parse((string)((ComboBoxItem)m.SelectedItem!).Content!),
                    int.Parse((string)((ComboBoxItem)d.SelectedItem!).Content!), 0, 0, 0, 0);
            }
            catch { return null; }
        }

        private static ComboBox OptCombo(IEnumerable<string> items)
        {
            var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            c.Items.Add(new ComboBoxItem { Content = "—" });
            foreach (var i in items) c.Items.Add(new ComboBoxItem { Content = i });
            c.SelectedIndex = 0;
            return c;
        }

        private static void SelectByContent(ComboBox c, string val)
        {
            foreach (var it in c.Items)
                if (it is ComboBoxItem cbi && (string?)cbi.Content == val) { c.SelectedItem = cbi; return; }
        }

        private static void Put(Grid g, int col, Control c) { Grid.SetColumn(c, col); g.Children.Add(c); }
        /// <summary>
        /// Stacks a small grey label above its control, used for each cell of the filter grid.
        /// </summary>
        private static Control Field(string label, Control control)
        {
            var p = new StackPanel { Spacing = 5 };
            p.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#535760") });
            p.Children.Add(control);
            return p;
        }

        private static Control FieldH(string label, Control control, double labelWidth = 72)
        {
            var g = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions($"{labelWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)},8,*")
            };
            var lbl = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#535760"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = Avalonia.Media.TextAlignment.Right };
            Grid.SetColumn(lbl, 0);
            g.Children.Add(lbl);
            Grid.SetColumn(control, 2);
            g.Children.Add(control);
            return g;
        }

        private Task Info(string t, string m)
        {
            var owner = TopLevel.GetTopLevel(this) as Window;
            // With no hosting window, the message is dropped and a completed task is returned.
            return owner is null ? Task.CompletedTask : new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(owner);
        }
        /// <summary>
        /// A missing key, or a resource that is not a brush, falls back to gray.
        /// </summary>
        private static IBrush Res(string key) => Application.Current.FindResource(key) as IBrush ?? Brushes.Gray;
        /// <summary>
        /// Places an icon and then its text in a horizontal stack, used as button content.
        /// </summary>
        private static Control IconText(Material.Icons.MaterialIconKind kind, string text, double size, IBrush brush)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }
    }
}
