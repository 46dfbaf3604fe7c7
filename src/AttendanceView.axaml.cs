/*
 * A screen that records daily attendance events (absence, lateness, behaviour or a note) for a set
 * of students picked across class and section filters. The class and section lists come from the
 * server and fill two combo boxes; changing either box reloads students, and the search box
 * narrows them further. A shared `_picked` dictionary keyed by student id holds the selection
 * across reloads. The visible rows, the header check box and the selected-students panel are all
 * rebuilt from `_picked`. The shared `_suppress` flag stops code-driven changes to check boxes and
 * combo boxes from re-running their own handlers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

public partial class AttendanceView : UserControl
{
    private ComboBox _cmbClass = null!, _cmbSection = null!;
    private TextBox _search = null!;
    private StackPanel _list = null!, _selectedList = null!;
    private CheckBox _chkAll = null!;
    private TextBlock _selCount = null!;
    private Button _btnClear = null!, _btnAbsence = null!;
    /// <summary>
    /// While true, the check-box and combo-box handlers return at once, so code can set `IsChecked`
    /// or `SelectedIndex` without triggering reloads or changing `_picked`.
    /// </summary>
    private bool _suppress;

    /// <summary>
    /// `_loaded` holds the class/section result; `_students` is the search-filtered view of it that
    /// is actually shown.
    /// </summary>
    private List<StudentDto> _loaded = new();
    private List<StudentDto> _students = new();
    private readonly Dictionary<int, StudentDto> _picked = new();            // تم اختيارهم للإضافة
    /// <summary>
    /// Maps student id to the row check box, only for rows currently on screen; it is cleared each
    /// time the list is rebuilt.
    /// </summary>
    private readonly Dictionary<int, CheckBox> _rowChecks = new();
    private Dictionary<int, string> _classNames = new();
    private Dictionary<int, string> _sectionNames = new();

    // الوضع: absent (غياب) · late (تأخير) · behavior (سلوك/مخالفة) · note (ملاحظة/إذن)
    private readonly string _mode;

    public AttendanceView()                : this("absent") { }
    public AttendanceView(string mode)
    {
        // Any mode other than the three named ones, including null, falls back to "absent".
        _mode = (mode == "late" || mode == "behavior" || mode == "note") ? mode : "absent";
        // The XAML must be loaded before any `FindControl` call, or every lookup below would come
        // back null.
        AvaloniaXamlLoader.Load(this);
        _cmbClass = this.FindControl<ComboBox>("CmbClass")!;
        _cmbSection = this.FindControl<ComboBox>("CmbSection")!;
        _search = this.FindControl<TextBox>("SearchBox")!;
        _list = this.FindControl<StackPanel>("StudentList")!;
        _selectedList = this.FindControl<StackPanel>("SelectedList")!;
        _chkAll = this.FindControl<CheckBox>("ChkAll")!;
        _selCount = this.FindControl<TextBlock>("SelCount")!;
        _btnClear = this.FindControl<Button>("BtnClear")!;
        _btnClear.Content = IconText(MaterialIconKind.Broom, "تفريغ", 14, Tok("TextMuted"));
        _btnAbsence = this.FindControl<Button>("BtnAbsence")!;

        // Both combo boxes trigger the same full reload, because the class filter goes to the
        // server and the section filter is applied afterwards.
        _cmbClass.SelectionChanged += async (_, _) => await LoadStudents();
        _cmbSection.SelectionChanged += async (_, _) => await LoadStudents();
        _search.TextChanged += (_, _) => ApplyView();
        _chkAll.IsCheckedChanged += (_, _) => OnToggleAll();
        _btnClear.Click += (_, _) => ClearPicked();
        _btnAbsence.Click += async (_, _) => await OpenAbsence();

        // نصوص شاشة رصد الحضور حسب الوضع
        this.FindControl<TextBlock>("Title")!.Text =
            _mode switch { "late" => "رصد التأخير اليومي", "behavior" => "رصد السلوك والمخالفات",
                           "note" => "الملاحظات والإذونات", _ => "رصد الغياب اليومي" };
        this.FindControl<TextBlock>("Subtitle")!.Text =
            _mode switch { "late" => "اختر الصف والفصل، حدّد الطلاب المتأخرين، ثم أضِفهم للقائمة.",
                           "behavior" => "اختر الصف والفصل، حدّد الطلاب المخالفين، ثم سجّل المخالفة من اللائحة.",
                           "note" => "اختر الصف والفصل، حدّد الطلاب، ثم أضِف ملاحظة أو إذناً (مع إمكانية الطباعة).",
                           _ => "اختر الصف والفصل، حدّد الطلاب الغائبين، ثم أضِفهم للقائمة." };
        _btnAbsence.Content = IconText(MaterialIconKind.CheckboxMarkedCircle,
            _mode switch { "late" => "اضافة التأخير", "behavior" => "اضافة مخالفة",
                           "note" => "اضافة ملاحظة أو إذن", _ => "اضافة الغياب" }, 16, Brushes.White);

        // القوائم الحقيقية من الخادم (لا قيم ثابتة)
        _ = LoadRefData();
    }

    // تحميل الصفوف والفصول والطلاب من الخادم
    private async Task LoadRefData()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        var stageId = ApiClient.Instance.CurrentStageId;
        var classes  = await ApiClient.Instance.GetClassesAsync(stageId);
        var sections = await ApiClient.Instance.GetSectionsAsync();
        // `ToDictionary` throws if the server returns two classes or sections with the same id.
        _classNames   = classes.ToDictionary(c => c.Id, c => c.Name);
        _sectionNames = sections.ToDictionary(s => s.Id, s => s.Name);

        // Suppression keeps `Items.Clear` and the `SelectedIndex` assignments from firing
        // `LoadStudents` several times; the one explicit call at the end loads once with the final
        // selection.
        _suppress = true;
        _cmbClass.Items.Clear();
        // A null `Tag` is read by `LoadStudents` as "no filter".
        _cmbClass.Items.Add(new ComboBoxItem { Content = "كل الصفوف", Tag = null });
        foreach (var c in classes.OrderBy(c => ClassRank(c.Name)).ThenBy(c => c.Name))
            _cmbClass.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
        // Index 1 is the first class after sorting; with no classes, index 0 ("all") is kept.
        _cmbClass.SelectedIndex = classes.Count > 0 ? 1 : 0;          // الصف الأول كبداية

        _cmbSection.Items.Clear();
        _cmbSection.Items.Add(new ComboBoxItem { Content = "كل الفصول", Tag = null });
        foreach (var s in sections.OrderBy(s => SectionRank(s.Name)).ThenBy(s => s.Name))
            _cmbSection.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });
        _cmbSection.SelectedIndex = 0;
        _suppress = false;

        await LoadStudents();
    }

    // ترتيب الصفوف تصاعدياً (الصف الأول → الثانوي)
    private static readonly (string token, int rank)[] GradeTokens =
    {
        ("الأول", 1), ("الاول", 1), ("الثاني", 2), ("الثانى", 2), ("الثالث", 3),
        ("الرابع", 4), ("الخامس", 5), ("السادس", 6), ("السابع", 7),
        ("الثامن", 8), ("التاسع", 9), ("العاشر", 10)
    };
    /// <summary>
    /// Scans the tokens in array order and returns the rank of the first one found in the name. For
    /// example, a name containing the rank-3 token sorts before one with the rank-10 token, and a
    /// name with no token gets 99 and sorts after all ranked ones. Ties are broken by name.
    /// </summary>
    private static int ClassRank(string name)
    {
        foreach (var (token, rank) in GradeTokens)
            if (name.Contains(token)) return rank;
        return 99;
    }
    // ترتيب الفصول: ١ ← ٥ عدداً (لا أبجدياً)
    private static int SectionRank(string name)
        => int.TryParse(Ar.Digits(name), out var n) ? n : 9999;

    private async Task LoadStudents()
    {
        if (_suppress) return;
        // `as int?` turns a null or non-int Tag into null, which means no filter.
        int? classId   = (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as int?;
        int? sectionId = (_cmbSection.SelectedItem as ComboBoxItem)?.Tag as int?;
        _loaded = await ApiClient.Instance.GetStudentsAsync(null, false, classId,
                                                            ApiClient.Instance.CurrentStageId);
        // The section filter runs locally on the server result, so with "all classes" chosen it
        // still narrows every class.
        if (sectionId.HasValue) _loaded = _loaded.Where(s => s.SectionId == sectionId).ToList();
        ApplyView();
    }

    // تصفية بالبحث وبناء القائمة
    private void ApplyView()
    {
        // An empty or whitespace-only term shows everything. In that case `_students` is the same
        // list instance as `_loaded`, not a copy.
        var term = _search.Text?.Trim();
        _students = string.IsNullOrEmpty(term)
                  ? _loaded
                  : _loaded.Where(s => s.Name.Contains(term!)).ToList();
        BuildRows();
    }

    // قائمة الطلاب: مربع اختيار + اسم + صف + فصل بمحاذاة الرؤوس
    private void BuildRows()
    {
        _rowChecks.Clear();
        _list.Children.Clear();
        // With nothing to show, the placeholder is added and the header box is still refreshed,
        // which unchecks it.
        if (_students.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = "لا يوجد طلاب.",
                FontSize = 13,
                Foreground = Tok("TextMuted"),
                Margin = new Avalonia.Thickness(0, 24),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });
            UpdateAllCheck();
            return;
        }

        foreach (var st in _students)
        {
            var grid = new Grid
            {
                Margin = new Avalonia.Thickness(16, 6),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,150,90")
            };
            var cap = st;
            var chk = new CheckBox
            {
                IsChecked = _picked.ContainsKey(st.Id),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            chk.IsCheckedChanged += (_, _) =>
            {
                if (_suppress) return;
                // Ticking adds the student to `_picked` and unticking removes them. The side panel
                // and header box then follow the change.
                if (chk.IsChecked == true) _picked[cap.Id] = cap;
                else _picked.Remove(cap.Id);
                RebuildSelected();
                UpdateAllCheck();
            };
            _rowChecks[st.Id] = chk;
            grid.Children.Add(chk);

            var name = new TextBlock
            {
                Text = st.Name, FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = Tok("TextPrimary"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);

            var grade = new TextBlock
            {
                Text = ClassName(st), FontSize = 13,
                Foreground = Tok("TextSecondary"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(grade, 2);
            grid.Children.Add(grade);

            var sect = new TextBlock
            {
                Text = SectionName(st), FontSize = 13,
                Foreground = Tok("TextSecondary"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(sect, 3);
            grid.Children.Add(sect);

            _list.Children.Add(grid);
            _list.Children.Add(new Border { Height = 1, Background = Tok("RowDivider") });
        }
        UpdateAllCheck();
    }

    private string ClassName(StudentDto s)
        => s.ClassId is int cid && _classNames.TryGetValue(cid, out var n) ? n : "—";
    private string SectionName(StudentDto s)
        => s.SectionId is int sid && _sectionNames.TryGetValue(sid, out var n) ? n : "—";

    // ── التحديد: شريط "القائمة الواضحة" (مربع الرؤوس يحدد/يرفع الكل)
    private void OnToggleAll()
    {
        if (_suppress) return;
        bool on = _chkAll.IsChecked == true;
        _suppress = true;
        // Affects only the students currently shown; picks made under other filters stay in
        // `_picked`.
        foreach (var s in _students)
        {
            if (on) _picked[s.Id] = s; else _picked.Remove(s.Id);
        }
        // Setting row boxes under suppression keeps each row handler from rebuilding the panel
        // once per student; a single rebuild follows.
        foreach (var kv in _rowChecks) kv.Value.IsChecked = on;
        _suppress = false;
        RebuildSelected();
    }

    private void ClearPicked()
    {
        _suppress = true;
        // Unticks only visible rows, then empties `_picked` entirely, including students not on
        // screen.
        foreach (var kv in _rowChecks) kv.Value.IsChecked = false;
        _picked.Clear();
        _suppress = false;
        RebuildSelected();
        UpdateAllCheck();
    }

    // حالة مربع الرؤوس بناءً على "كل الطلاب المعروضين مختارون"
    private void UpdateAllCheck()
    {
        _suppress = true;
        // Checked only when at least one student is shown and all shown are picked. For example, 3
        // shown with 2 picked gives unchecked, and 0 shown gives unchecked.
        _chkAll.IsChecked = _students.Count > 0 && _students.All(s => _picked.ContainsKey(s.Id));
        _suppress = false;
    }

    private void RebuildSelected()
    {
        _selectedList.Children.Clear();
        foreach (var s in _picked.Values)
        {
            // Copied into a local so each remove button keeps its own student id.
            var id = s.Id;
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            var info = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            info.Children.Add(new TextBlock
            {
                Text = s.Name, FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = Tok("TextPrimary"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxLines = 1
            });
            info.Children.Add(new TextBlock
            {
                Text = $"{ClassName(s)} · {SectionName(s)}", FontSize = 11.5,
                Foreground = Tok("TextFaint")
            });
            row.Children.Add(info);

            var remove = new Button { Content = new MaterialIcon
                { Kind = MaterialIconKind.TrashCanOutline, Width = 15, Height = 15,
                  Foreground = Tok("Danger") }};
            remove.Classes.Add("rowic");
            remove.Click += (_, _) => RemovePicked(id);
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);

            _selectedList.Children.Add(new Border
            {
                Background = Tok("InputBg"),
                CornerRadius = new Avalonia.CornerRadius(9),
                Padding = new Avalonia.Thickness(10, 9),
                Margin = new Avalonia.Thickness(0, 0, 0, 6),
                Child = row
            });
        }
        // The count reflects the whole of `_picked`, not just the visible students.
        _selCount.Text = "العدد: " + Ar.Num(_picked.Count);
    }

    private void RemovePicked(int id)
    {
        _picked.Remove(id);
        // The removed student may be filtered out of view and have no row, so the check box is
        // only touched if it exists.
        if (_rowChecks.TryGetValue(id, out var chk))
        {
            _suppress = true;
            chk.IsChecked = false;
            _suppress = false;
        }
        RebuildSelected();
        UpdateAllCheck();
    }

    // ── إضافة الغياب ──
    private async Task OpenAbsence()
    {
        // Dialogs need an owning `Window`; when hosted elsewhere the button does nothing.
        var parent = TopLevel.GetTopLevel(this) as Window;
        if (parent == null) return;
        if (_picked.Count == 0)
        {
            await new ConfirmDialog("لا يوجد تحديد", "يرجى إضافة الطلاب إلى القائمة أولاً.",
                                    "حسناً", false, "إلغاء").ShowDialog<bool>(parent);
            return;
        }
        // Passes id, name and mobile for each picked student, with a missing mobile sent as an
        // empty string.
        var ids = _picked.Values.Select(s => (s.Id, s.Name, s.Mobile ?? "")).ToList();
        var ok = _mode switch
        {
            "late"     => await new AddLateDialog(ids).ShowDialog<bool>(parent),
            "behavior" => await new AddBehaviorDialog(ids).ShowDialog<bool>(parent),
            "note"     => await new AddNoteDialog(ids).ShowDialog<bool>(parent),
            _          => await new AddAbsenceDialog(ids).ShowDialog<bool>(parent)
        };
        // Only a dialog result of true clears the selection; cancelling keeps the picks for
        // another try.
        if (ok) ClearPicked();
    }

    // أيقونة + نص (تكوين برمجي )
    private static Control IconText(MaterialIconKind kind, string text, double size,
                                    Avalonia.Media.IBrush brush)
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                                   Spacing = 6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        row.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size,
                                            Foreground = brush,
                                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        return row;
    }

    // نفس طريقة الكشف على صفحة الحضور
    private static Avalonia.Media.IBrush Tok(string key)
        => Application.Current?.FindResource(key) as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.Gray;
}
