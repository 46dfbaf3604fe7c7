/*
 * Shows the current stage's behaviour records in a fixed-width table that the user filters,
 * selects and acts on. LoadAsync refills the class and section filters, keeping earlier choices
 * where they still exist, then fetches every record into _all and calls Render. Render applies all
 * filters on the client into _view and rebuilds the rows in chunks. Selection lives in _rowChecks,
 * keyed by record id, and is cleared on every render; Checked() joins it with _view for the edit,
 * delete and notify actions. The print action sends the server only the stage and its own dialog
 * options, not the on-screen filters.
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
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>سجل السلوك والمخالفات — سجلات المرحلة الحالية: فلاتر + بحث بالاسم + تحديد + تعديل/حذف/إشعار/طباعة.</summary>
    public class BehaviorLogView : UserControl
    {
        /// <summary>
        /// Column widths shared by the header grid and every row grid, so the cells line up. The
        /// eleven widths match the eleven entries of Heads.
        /// </summary>
        private const string Cols = "46,180,110,60,70,240,50,50,180,90,170";
        /// <summary>
        /// The table is a fixed width, so narrower windows scroll it horizontally.
        /// </summary>
        private const double TableWidth = 1280;
        /// <summary>
        /// The first heading is empty because column 0 holds the select-all checkbox.
        /// </summary>
        private static readonly string[] Heads = { "", "الاسم", "الصف", "الفصل", "النوع", "الوصف", "الدرجة", "الحسم", "الإجراء المتخذ", "التاريخ", "ملاحظات" };

        /// <summary>
        /// Every record loaded for the stage. _view holds the filtered subset in display order.
        /// </summary>
        private List<BehaviorRecordDto> _all = new();
        private List<BehaviorRecordDto> _view = new();
        private ComboBox _cmbClass = null!, _cmbSection = null!, _cmbType = null!;
        private HijriDateRangePopover _range = null!;
        private TextBox _search = null!;
        private CheckBox _chkAll = null!;
        private StackPanel _rows = null!;
        private TextBlock _stats = null!;
        /// <summary>
        /// One checkbox per displayed record, keyed by record id. It is cleared and refilled on
        /// every Render.
        /// </summary>
        private readonly Dictionary<int, CheckBox> _rowChecks = new();
        /// <summary>
        /// Each Render that rebuilds rows takes a new number. A chunked render still running
        /// compares its own number against this and stops once a newer render has started.
        /// </summary>
        private int _renderGen;
        /// <summary>
        /// Set while filter combos or checkboxes are changed in code, so their handlers neither
        /// re-render nor recount part-way through.
        /// </summary>
        private bool _suppress;

        public BehaviorLogView()
        {
            // The controls are built first, so LoadAsync and Render can read the filter combos and
            // the row panel.
            Content = Build();
            _ = LoadAsync();
        }

        private Control Build()
        {
            var page = new DockPanel { Margin = new Thickness(26, 22) };

            var head = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 14) };
            head.Children.Add(new TextBlock { Text = "سجل السلوك والمخالفات", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
            head.Children.Add(new TextBlock { Text = "كل سجلات السلوك للمرحلة الحالية — صفِّ بالصف/الفصل/النوع/الفترة، ثم عدّل أو احذف أو أرسِل أو اطبع الكشف.", FontSize = 13.5, Foreground = Res("TextMuted") });
            DockPanel.SetDock(head, Dock.Top);
            page.Children.Add(head);

            _search = new TextBox { Watermark = "اكتب أول الاسم…", Height = 40, CornerRadius = new CornerRadius(10), FontSize = 13, Background = Res("InputBg"), BorderBrush = Res("InputBorder"), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(12, 0) };
            // Each text change re-filters and redraws the whole table.
            _search.TextChanged += (_, _) => Render();
            _cmbClass = FilterCombo(); _cmbClass.SelectionChanged += (_, _) => Render();
            _cmbSection = FilterCombo(); _cmbSection.SelectionChanged += (_, _) => Render();
            _cmbType = FilterCombo();
            // A null Tag means any type. The other tags must equal the record's BehaviorType
            // exactly.
            foreach (var (text, tag) in new[] { ("الكل", (string?)null), ("مخالفة", "مخالفة"), ("ايجابية", "ايجابية") })
                _cmbType.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
            _cmbType.SelectedIndex = 0;
            _cmbType.SelectionChanged += (_, _) => Render();
            _range = new HijriDateRangePopover();
            // The date range re-filters only when the popover raises Applied, not on each change.
            _range.Applied += () => Render();

            var fields = new (string, Control)[] { ("الاسم", _search), ("الصف", _cmbClass), ("الفصل", _cmbSection), ("نوع السلوك", _cmbType), ("الفترة", _range) };
            var filters = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*,14,*"), RowDefinitions = new RowDefinitions("Auto,Auto") };
            // Lays the five fields into a grid of three cells per row. i / 3 gives the row and (i
            // % 3) * 2 the column, skipping the spacer columns; for example i = 4 lands in row 1,
            // column 2. Fields on the second row get a top margin.
            for (int i = 0; i < fields.Length; i++)
            {
                var f = Field(fields[i].Item1, fields[i].Item2);
                if (i >= 3) f.Margin = new Thickness(0, 12, 0, 0);
                Grid.SetRow(f, i / 3); Grid.SetColumn(f, (i % 3) * 2);
                filters.Children.Add(f);
            }
            var filterCard = new StackPanel { Spacing = 12, Margin = new Thickness(18, 16) };
            filterCard.Children.Add(new TextBlock { Text = "خيارات البحث", FontSize = 13, FontWeight = FontWeight.ExtraBold, Foreground = Res("BrandPrimary") });
            filterCard.Children.Add(filters);
            var filterWrap = Card(filterCard);
            filterWrap.Margin = new Thickness(0, 0, 0, 12);
            DockPanel.SetDock(filterWrap, Dock.Top);
            page.Children.Add(filterWrap);

            var stat = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 0, 2, 10) };
            _stats = new TextBlock { Text = "—", FontSize = 13, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            stat.Children.Add(_stats);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
            actions.Children.Add(Btn(Material.Icons.MaterialIconKind.Refresh, "تحديث", "secondary", async () => await LoadAsync()));
            actions.Children.Add(Btn(Material.Icons.MaterialIconKind.Pencil, "تعديل", "secondary", async () => await EditSelected()));
            actions.Children.Add(Btn(Material.Icons.MaterialIconKind.Bullhorn, "إشعار ولي أمر", "primary", async () => await SendSelected()));
            // Clears only the date range and redraws. The other filters keep their values.
            actions.Children.Add(Btn(null, "كل التواريخ", "secondary", () => { _range.Clear(); Render(); return Task.CompletedTask; }));
            actions.Children.Add(Btn(Material.Icons.MaterialIconKind.DeleteOutline, "حذف المحدد", "dangerSolid", async () => await DeleteSelected()));
            actions.Children.Add(Btn(Material.Icons.MaterialIconKind.Printer, "طباعة الكشف PDF", "primary", async () => await PrintSheet()));
            Grid.SetColumn(actions, 1);
            stat.Children.Add(actions);
            DockPanel.SetDock(stat, Dock.Top);
            page.Children.Add(stat);

            var inner = new DockPanel { Width = TableWidth };
            var header = HeaderRow();
            DockPanel.SetDock(header, Dock.Top);
            inner.Children.Add(header);
            _rows = new StackPanel();
            inner.Children.Add(_rows);
            page.Children.Add(Card(new ScrollViewer { Content = inner, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }));
            return page;
        }

        private Control HeaderRow()
        {
            var g = new Grid { Margin = new Thickness(16, 9), ColumnDefinitions = new ColumnDefinitions(Cols) };
            _chkAll = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
            // Ignored while _suppress is set, so resetting the box in Render does not untick every
            // row.
            _chkAll.IsCheckedChanged += (_, _) => { if (!_suppress) ToggleAll(); };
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
            await ApiClient.Instance.EnsureLoginAsync();
            var stageId = ApiClient.Instance.CurrentStageId;
            var classes = await ApiClient.Instance.GetClassesAsync(stageId);
            var sections = await ApiClient.Instance.GetSectionsAsync();

            // Suppressed so that clearing and refilling the combos does not trigger Render against
            // half-built lists.
            _suppress = true;
            // The earlier choices are read before the items are cleared, so they can be restored
            // below.
            var prevClass = (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as int?;
            var prevSection = (_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int?;
            _cmbClass.Items.Clear();
            _cmbClass.Items.Add(new ComboBoxItem { Content = "كل الصفوف", Tag = null });
            foreach (var c in classes) _cmbClass.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
            // Restores the earlier class by its id Tag, or falls back to "all classes" when that
            // class is no longer in the list.
            _cmbClass.SelectedItem = _cmbClass.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag as int? == prevClass) ?? _cmbClass.Items[0];
            _cmbSection.Items.Clear();
            _cmbSection.Items.Add(new ComboBoxItem { Content = "كل الفصول", Tag = null });
            // Sorts sections by the number in their names, so "2" comes before "10". Names without
            // a number sort last via 9999, and ties fall back to the name itself.
            foreach (var s in sections.OrderBy(s => int.TryParse(Ar.Digits(s.Name), out var n) ? n : 9999).ThenBy(s => s.Name))
                _cmbSection.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });
            _cmbSection.SelectedItem = _cmbSection.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag as int? == prevSection) ?? _cmbSection.Items[0];
            _suppress = false;

            // Loaded after _suppress is cleared, so the Render call below runs once with the
            // restored filters.
            _all = await ApiClient.Instance.GetBehaviorRecordsAsync(stageId);
            Render();
        }

        /// <summary>
        /// Matches when the trimmed search term begins the whole name or any space-separated word
        /// of it, ignoring case. A blank or null name never matches.
        /// </summary>
        private static bool NameMatches(string? name, string term) =>
            !string.IsNullOrWhiteSpace(name) && (name.StartsWith(term, StringComparison.OrdinalIgnoreCase)
                || name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(p => p.StartsWith(term, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// async void because it is called straight from event handlers. No caller waits for it.
        /// </summary>
        private async void Render()
        {
            // Does nothing while filters are being set in code or before the row panel exists.
            if (_suppress || _rows == null) return;
            var classId = (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as int?;
            var sectionId = (_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int?;
            var type = (_cmbType.SelectedItem as ComboBoxItem)?.Tag as string;
            var term = _search.Text?.Trim();
            DateTime? from = _range.From, to = _range.To;
            // Filters are combined with AND, and a null filter value lets every record through.
            // Dates are compared by calendar day, and both ends of the range are inclusive.
            _view = _all.Where(r =>
                (classId == null || r.ClassId == classId) &&
                (sectionId == null || r.SectionId == sectionId) &&
                (type == null || r.BehaviorType == type) &&
                (string.IsNullOrEmpty(term) || NameMatches(r.StudentName, term)) &&
                (from == null || r.Date.Date >= from.Value.Date) &&
                (to == null || r.Date.Date <= to.Value.Date)).ToList();

            // Each redraw drops the previous selection. The select-all box is reset without
            // triggering ToggleAll.
            _rowChecks.Clear();
            _rows.Children.Clear();
            _suppress = true; _chkAll.IsChecked = false; _suppress = false;
            if (_view.Count == 0)
            {
                // Taking a new number here also stops any earlier chunked render that is still
                // adding rows.
                ++_renderGen;
                _rows.Children.Add(new TextBlock { Text = "لا توجد سجلات مطابقة.", FontSize = 13, Foreground = Res("TextMuted"), Margin = new Thickness(0, 24), HorizontalAlignment = HorizontalAlignment.Center });
                UpdateStats();
                return;
            }
            int gen = ++_renderGen;
            // Rows are added in chunks through Ui.ChunkedRenderAsync. The predicate reports true
            // once another Render has begun, which halts this one.
            await Ui.ChunkedRenderAsync(_rows, _view.Count, i =>
            {
                var r = _view[i];
                var rg = new Grid { Margin = new Thickness(16, 7), ColumnDefinitions = new ColumnDefinitions(Cols) };
                var chk = new CheckBox { VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
                chk.IsCheckedChanged += (_, _) => { if (!_suppress) UpdateStats(); };
                // Registers the row's checkbox under the record id, which is how Checked() finds
                // the selection later.
                _rowChecks[r.Id] = chk;
                rg.Children.Add(chk);
                // Positive records show their type in the success colour; all other types use the
                // danger colour.
                var positive = r.BehaviorType == "ايجابية";
                Cell(rg, 1, r.StudentName, Res("TextPrimary"), FontWeight.SemiBold);
                Cell(rg, 2, r.ClassName ?? "—", Res("TextSecondary"));
                Cell(rg, 3, r.SectionName ?? "—", Res("TextSecondary"));
                Cell(rg, 4, r.BehaviorType, positive ? Res("Success") : Res("Danger"), FontWeight.SemiBold);
                Cell(rg, 5, r.Details ?? "—", Res("TextSecondary"));
                Cell(rg, 6, Ar.Num(r.Degree), Res("WarnIcon"), FontWeight.SemiBold);
                // The deduction is cast down to an int for display.
                Cell(rg, 7, Ar.Num((int)r.Deduction), Res("WarnIcon"), FontWeight.SemiBold);
                Cell(rg, 8, r.SchoolRole ?? "—", Res("TextMuted"));
                Cell(rg, 9, Ui.HijriDate(r.Date), Res("TextMuted"));
                Cell(rg, 10, r.Notes ?? "—", Res("TextMuted"));
                _rows.Children.Add(rg);
                _rows.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
            }, TopLevel.GetTopLevel(this) as Window, () => gen != _renderGen, 300, 150);
            // A superseded render leaves the stats to the newer one.
            if (gen != _renderGen) return;
            UpdateStats();
        }

        private static void Cell(Grid g, int col, string text, IBrush brush, FontWeight w = FontWeight.Normal)
        {
            var t = new TextBlock { Text = text, FontSize = 13, FontWeight = w, Foreground = brush, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(t, col);
            g.Children.Add(t);
        }

        /// <summary>
        /// Sets every row checkbox under _suppress, so UpdateStats runs once at the end instead of
        /// once per row.
        /// </summary>
        private void ToggleAll()
        {
            var on = _chkAll.IsChecked == true;
            _suppress = true;
            foreach (var c in _rowChecks.Values) c.IsChecked = on;
            _suppress = false;
            UpdateStats();
        }

        /// <summary>
        /// Only records in the current view with a ticked box count, so records hidden by filters
        /// are never acted on.
        /// </summary>
        private IEnumerable<BehaviorRecordDto> Checked() => _view.Where(r => _rowChecks.TryGetValue(r.Id, out var c) && c.IsChecked == true);

        private void UpdateStats()
        {
            // Counts and totals cover _view, not _all. The deduction total adds the int-truncated
            // deduction of each non-positive record; for example, deductions of 1.5 and 2 add up
            // to 3.
            var positives = _view.Count(r => r.BehaviorType == "ايجابية");
            var deduction = _view.Where(r => r.BehaviorType != "ايجابية").Sum(r => (int)r.Deduction);
            _stats.Text = $"عدد السجلات: {Ar.Num(_view.Count)}   •   مخالفات: {Ar.Num(_view.Count - positives)}   •   إيجابية: {Ar.Num(positives)}   •   إجمالي الحسم: {Ar.Num(deduction)}   •   المحدد: {Ar.Num(Checked().Count())}";
        }

        private async Task EditSelected()
        {
            var recs = Checked().ToList();
            // Editing needs exactly one checked record.
            if (recs.Count != 1) { await Info("تعديل", "يرجى تحديد سجل واحد فقط للتعديل."); return; }
            if (TopLevel.GetTopLevel(this) is not Window owner) return;
            // Reloads from the server only when the edit dialog reports a save.
            if (await new EditBehaviorDialog(recs[0]).ShowDialog<bool>(owner)) await LoadAsync();
        }

        private async Task DeleteSelected()
        {
            // Deletion works on record ids. It runs only after the user confirms and reloads only
            // on a successful response.
            var ids = Checked().Select(r => r.Id).ToList();
            if (ids.Count == 0) { await Info("لا يوجد تحديد", "يرجى تحديد سجل واحد على الأقل."); return; }
            if (TopLevel.GetTopLevel(this) is not Window owner) return;
            if (!await new ConfirmDialog("حذف السجلات", $"هل تريد حذف {Ar.Num(ids.Count)} سجلاً نهائياً؟ لا يمكن التراجع.", "حذف", true, "إلغاء").ShowDialog<bool>(owner)) return;
            var resp = await ApiClient.Instance.DeleteBehaviorAsync(ids);
            if (resp.IsSuccessStatusCode) await LoadAsync();
            else await Info("تعذّر", "تعذّر حذف السجلات.");
        }

        private async Task SendSelected()
        {
            // Each recipient carries its source record id, date and kind "behavior" along with the
            // message tokens.
            var recs = Checked().Select(r => new ComposeRecipient
            {
                Name = r.StudentName, Mobile = r.Mobile ?? "", Tokens = TokensFor(r), StudentId = r.StudentId,
                SourceRecordId = r.Id, SourceRecordDate = r.Date, SourceKind = "behavior"
            }).ToList();
            if (recs.Count == 0) { await Info("لا يوجد تحديد", "يرجى تحديد سجل واحد على الأقل."); return; }
            // Prefers the desktop main window and falls back to this view's own window.
            var main = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow
                       ?? TopLevel.GetTopLevel(this) as MainWindow;
            if (main == null) return;
            // When the view sits in a window other than the main one, that window is closed before
            // navigating.
            if (TopLevel.GetTopLevel(this) is Window w && w is not MainWindow) w.Close();
            main.NavigateToSend(recs, "student");
        }

        private static IReadOnlyDictionary<string, string> TokensFor(BehaviorRecordDto r)
        {
            // The first name is the first space-separated word, or the full name when there are no
            // words.
            var parts = (r.StudentName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new Dictionary<string, string>
            {
                ["{FullName}"] = r.StudentName, ["{First}"] = parts.Length > 0 ? parts[0] : r.StudentName,
                ["{Class}"] = r.ClassName ?? "", ["{Section}"] = r.SectionName ?? "",
                ["{SchoolName}"] = ApiClient.Instance.SchoolName,
                ["{date}"] = Ui.HijriDate(r.Date), ["{dayname}"] = r.Date.ToString("dddd", new CultureInfo("ar-SA")),
                ["{Behavior}"] = r.Details ?? "", ["{Total_Alhasm}"] = Ar.Num((int)r.Deduction),
            };
        }

        /// <summary>Options (title, type, shaded rows) → the stage's behaviour sheet PDF from the server.</summary>
        private async Task PrintSheet()
        {
            // A window is needed to own the options dialog and to open the file, so without one
            // the method returns.
            if (TopLevel.GetTopLevel(this) is not Window owner) return;
            var dlg = new SheetOptionsDialog("كشف السلوك", withBehaviorType: true);
            if (!await dlg.ShowDialog<bool>(owner)) return;
            var stageId = ApiClient.Instance.CurrentStageId;
            var q = new List<string>();
            // stageId is left out of the query when no stage is selected.
            if (stageId != null) q.Add($"stageId={stageId}");
            // Text values are URL-escaped. The title is trimmed and sent only when it is not
            // blank.
            if (dlg.BehaviorType != null) q.Add("behaviorType=" + Uri.EscapeDataString(dlg.BehaviorType));
            if (!string.IsNullOrWhiteSpace(dlg.TitleText)) q.Add("title=" + Uri.EscapeDataString(dlg.TitleText.Trim()));
            if (dlg.Shade) q.Add("shade=true");
            // The '?' is added only when at least one parameter exists.
            var bytes = await ApiClient.Instance.GetReportAsync("api/reports/behavior" + (q.Count > 0 ? "?" + string.Join("&", q) : ""));
            if (bytes == null) { await Info("تعذّر", "تعذّر إنشاء الكشف. تأكد من الاتصال بالخادم."); return; }
            // Uses a fixed temp file name, so each print overwrites the last. A file held open
            // makes the write throw IOException.
            var file = Path.Combine(Path.GetTempPath(), "behavior.pdf");
            try { await File.WriteAllBytesAsync(file, bytes); }
            catch (IOException) { await Info("تعذّر", "تعذّر حفظ الكشف. أغلق الملف المفتوح ثم أعد المحاولة."); return; }
            // If the viewer cannot be launched, the message shows the saved path instead.
            try { await owner.Launcher.LaunchUriAsync(new Uri(file)); }
            catch { await Info("تم الحفظ", $"تم حفظ الكشف في:\n{file}"); }
        }

        private static ComboBox FilterCombo() => new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, Height = 40, CornerRadius = new CornerRadius(10), FontSize = 13,
            Background = Res("InputBg"), BorderBrush = Res("InputBorder"), VerticalContentAlignment = VerticalAlignment.Center
        };

        private static Border Card(Control child) => new()
        {
            Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), ClipToBounds = true, Child = child
        };

        private static Control Field(string label, Control control)
        {
            var p = new StackPanel { Spacing = 5 };
            p.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#535760") });
            p.Children.Add(control);
            return p;
        }

        /// <summary>
        /// Secondary buttons get the muted text colour and all other classes get white. With no
        /// icon kind, the button shows plain text.
        /// </summary>
        private static Button Btn(Material.Icons.MaterialIconKind? kind, string text, string cls, Func<Task> click)
        {
            var fg = cls == "secondary" ? Res("TextSecondary") : Brushes.White;
            var b = new Button { Height = 38, Classes = { cls } };
            if (kind is { } k)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = k, Width = 15, Height = 15, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
                sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                b.Content = sp;
            }
            else b.Content = text;
            // Each click awaits the supplied action.
            b.Click += async (_, _) => await click();
            return b;
        }

        /// <summary>
        /// Without a window to own the dialog, the message is skipped and a completed task is
        /// returned.
        /// </summary>
        private Task Info(string t, string m) =>
            TopLevel.GetTopLevel(this) is Window owner ? new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(owner) : Task.CompletedTask;

        /// <summary>
        /// Looks up a theme brush by key and falls back to gray when it is missing.
        /// </summary>
        private static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;
    }
}
