/*
 * Records one kind of daily student record, chosen by the mode string given to the constructor.
 * "late" records a lateness type with its deduction; "note" and any other value record free text.
 * The constructor builds the controls first and then starts loading: login through ApiClient,
 * filling the student combo (and the lateness combo in late mode), then listing recent records.
 * Combo item positions match list positions, so each save reads the selected student or lateness
 * type by index. After a save the log is reloaded, and a confirmation dialog is shown when the
 * page sits in a Window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// Daily records page — one page per mode (Assignments / Late / Notes). Each mode's controls differ:
///   assignment / note — pick a student, type text
///   late              — pick a student + lateness type (shows its deduction)
/// </summary>
public class DailyRecordView : UserControl
{
    /// <summary>
    /// The mode string picks the title and layout, and it is also passed unchanged to the log query
    /// and to each text record saved.
    /// </summary>
    private readonly string _mode;
    /// <summary>
    /// Item i of the student combo is built from _students[i], so any reload must rebuild the combo
    /// items in the same order.
    /// </summary>
    private List<StudentDto> _students = new();
    private List<ViolationDto> _violations = new(); // late mode only

    /// <summary>
    /// Set with null! because Build assigns them. _cmbViolation and _degreeBox stay null outside
    /// late mode and _text stays null in late mode, so only the mode's own code paths may touch
    /// them.
    /// </summary>
    private ComboBox _cmbStudent = null!, _cmbViolation = null!;
    private TextBox _text = null!;      // assignment / note
    private TextBlock _degreeBox = null!; // late only
    private StackPanel _log = null!;

    public DailyRecordView(string mode)
    {
        _mode = mode;
        // Build must run before LoadAsync, which fills the combos and log panel it creates.
        // LoadAsync is not awaited, so the page shows empty controls until the data arrives.
        Content = Build();
        LoadAsync();
    }

    /// <summary>
    /// Any mode other than "late" or "note" gets the assignments title and the text-entry layout.
    /// </summary>
    private string Title => _mode switch { "late" => "التأخير", "note" => "الملاحظات والإذونات", _ => "الواجبات" };
    private bool IsLate => _mode == "late";

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(20, 16) };

        var header = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock { Text = Title, Classes = { "h1" } });
        header.Children.Add(new TextBlock { Text = "سجّل لطالب ثم احفظ — تُحفظ في القاعدة وتظهر في السجل أدناه", Classes = { "sub" } });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // ── entry card (student + mode-specific fields + save) ──
        var grid = new Grid { Margin = new Thickness(16, 14) };
        // The 10-pixel odd columns are gaps. Late mode puts student, type, deduction and save in
        // columns 0, 2, 4 and 6. Other modes put student in 0, the text box in 2 at twice the
        // student column's width, and save in 4.
        grid.ColumnDefinitions = new ColumnDefinitions(IsLate ? "*,10,*,10,Auto,10,Auto" : "*,10,2*,10,Auto");

        _cmbStudent = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        var studentField = Field("الطالب", _cmbStudent);
        Grid.SetColumn(studentField, 0);
        grid.Children.Add(studentField);

        if (IsLate)
        {
            _cmbViolation = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            // The deduction box follows every selection change, including changes raised while
            // LoadAsync refills the items.
            _cmbViolation.SelectionChanged += (_, _) => UpdateDegree();
            var vField = Field("نوع التأخير", _cmbViolation);
            Grid.SetColumn(vField, 2);
            grid.Children.Add(vField);

            _degreeBox = new TextBlock { Text = "—", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#fa8c16"), VerticalAlignment = VerticalAlignment.Center };
            var degField = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
            degField.Children.Add(Lbl("درجة الحسم"));
            degField.Children.Add(new Border { Background = Brush.Parse("#fff7e6"), CornerRadius = new CornerRadius(0), Padding = new Thickness(16, 7), Child = _degreeBox });
            Grid.SetColumn(degField, 4);
            grid.Children.Add(degField);

            var saveL = new Button { Classes = { "cta" }, Content = IconText(MaterialIconKind.ContentSave, "حفظ", 16, Brushes.White), VerticalAlignment = VerticalAlignment.Bottom };
            saveL.Click += async (_, _) => await SaveLate();
            Grid.SetColumn(saveL, 6);
            grid.Children.Add(saveL);
        }
        else
        {
            _text = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Watermark = _mode == "note" ? "نص الملاحظة/الإذن…" : "نص الواجب…" };
            var textField = Field(_mode == "note" ? "الملاحظة" : "الواجب", _text);
            Grid.SetColumn(textField, 2);
            grid.Children.Add(textField);

            var save = new Button { Classes = { "cta" }, Content = IconText(MaterialIconKind.ContentSave, "حفظ", 16, Brushes.White), VerticalAlignment = VerticalAlignment.Bottom };
            save.Click += async (_, _) => await SaveText();
            Grid.SetColumn(save, 4);
            grid.Children.Add(save);
        }

        var card = new Border { Classes = { "card" }, Margin = new Thickness(0, 0, 0, 14), Child = grid };
        DockPanel.SetDock(card, Dock.Top);
        root.Children.Add(card);

        // ── recent log ──
        var logCard = new DockPanel();
        var logTitle = new TextBlock { Text = "آخر السجلات", FontWeight = FontWeight.Bold, FontSize = 14, Margin = new Thickness(14, 12) };
        DockPanel.SetDock(logTitle, Dock.Top);
        logCard.Children.Add(logTitle);
        var sep = new Border { Height = 1, Background = Res("Line") };
        DockPanel.SetDock(sep, Dock.Top);
        logCard.Children.Add(sep);
        _log = new StackPanel { Margin = new Thickness(8, 6) };
        logCard.Children.Add(new ScrollViewer { Content = _log });
        root.Children.Add(new Border { Classes = { "card" }, Child = logCard });

        return root;
    }

    // ===================================================================== data

    private async Task LoadAsync()
    {
        // Awaited first, so every later ApiClient call in this method runs after it completes.
        await ApiClient.Instance.EnsureLoginAsync();

        _students = await ApiClient.Instance.GetStudentsAsync();
        _cmbStudent.Items.Clear();
        foreach (var s in _students) _cmbStudent.Items.Add(new ComboBoxItem { Content = s.Name });
        // The first student is preselected so a save can proceed without touching the combo. With
        // no students nothing is selected and the save handlers return early.
        if (_students.Count > 0) _cmbStudent.SelectedIndex = 0;

        if (IsLate)
        {
            _violations = await ApiClient.Instance.GetViolationsAsync("late");
            _cmbViolation.Items.Clear();
            foreach (var v in _violations) _cmbViolation.Items.Add(new ComboBoxItem { Content = v.Name });
            if (_violations.Count > 0) _cmbViolation.SelectedIndex = 0;
            // Called explicitly so the deduction box matches the selection even when no selection
            // change was raised, for example with an empty list.
            UpdateDegree();
        }

        await ReloadLog();
    }

    private void UpdateDegree()
    {
        var i = _cmbViolation.SelectedIndex;
        // The bounds check covers -1 (nothing selected) and an index left over while the combo
        // items and a newly loaded _violations are out of step. The deduction is cast to int
        // before being passed to Ar.Num.
        _degreeBox.Text = i >= 0 && i < _violations.Count ? Ar.Num((int)_violations[i].Degree) : "—";
    }

    private async Task ReloadLog()
    {
        // The mode string is passed to the log query, and the row text below is also chosen by
        // mode.
        var rows = await ApiClient.Instance.GetAttendanceLogAsync(_mode);
        // Cleared on every reload, so rows are rebuilt rather than appended.
        _log.Children.Clear();
        // An empty result shows a single centred placeholder line and no separators.
        if (rows.Count == 0)
        {
            _log.Children.Add(new TextBlock { Text = "لا توجد سجلات بعد.", Foreground = Res("Sub"), Margin = new Thickness(0, 24), HorizontalAlignment = HorizontalAlignment.Center });
            return;
        }
        foreach (var r in rows)
        {
            var line = new Grid { Margin = new Thickness(11, 9) };
            line.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");
            line.Children.Add(new TextBlock { Text = r.StudentName, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            // Late rows show the type and its deduction; other rows show the notes, with null
            // shown as empty text.
            var what = new TextBlock { Text = IsLate ? $"{r.Type}  •  حسم {Ar.Num((int)r.Degree)}" : (r.Notes ?? ""), FontSize = 12, Foreground = Res("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
            Grid.SetColumn(what, 1);
            line.Children.Add(what);
            var date = new TextBlock { Text = r.Date.ToString("yyyy/MM/dd"), FontSize = 11, Foreground = Res("Sub"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(date, 2);
            line.Children.Add(date);
            _log.Children.Add(line);
            // A 1-pixel separator follows every row, the last one included.
            _log.Children.Add(new Border { Height = 1, Background = Res("LineSoft") });
        }
    }

    // ===================================================================== save

    private async Task SaveLate()
    {
        // Nothing is saved unless both a student and a lateness type are selected. The indexes
        // then address _students and _violations directly.
        if (_cmbStudent.SelectedIndex < 0 || _cmbViolation.SelectedIndex < 0) return;
        var st = _students[_cmbStudent.SelectedIndex];
        var v = _violations[_cmbViolation.SelectedIndex];
        // A lateness record carries the type name and its deduction, with no notes text.
        await ApiClient.Instance.SaveRecordAsync(st.Id, "late", v.Name, v.Degree, null);
        await Done($"تم تسجيل تأخير {st.Name} ({v.Name}).");
    }

    private async Task SaveText()
    {
        // Whitespace-only text is rejected, and the text that is saved is trimmed.
        if (_cmbStudent.SelectedIndex < 0 || string.IsNullOrWhiteSpace(_text.Text)) return;
        var st = _students[_cmbStudent.SelectedIndex];
        // Text records send no type and a zero deduction.
        await ApiClient.Instance.SaveRecordAsync(st.Id, _mode, null, 0, _text.Text.Trim());
        // The box is cleared after the save call returns and before the log reload; the student
        // selection is kept for the next entry.
        _text.Text = "";
        await Done($"تم الحفظ للطالب {st.Name}.");
    }

    private async Task Done(string msg)
    {
        // The log is reloaded first so the new record is already listed when the dialog appears.
        // When the page is not hosted in a Window, the dialog is skipped.
        await ReloadLog();
        if (TopLevel.GetTopLevel(this) is Window win)
            await new ConfirmDialog("تم ✓", msg, "حسناً", false).ShowDialog<bool>(win);
    }

    // ===================================================================== ui helpers

    private static Control Field(string label, Control control)
    {
        var p = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(Lbl(label));
        p.Children.Add(control);
        return p;
    }

    private static TextBlock Lbl(string t) => new() { Text = t, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#535760") };

    /// <summary>
    /// Looks up a theme brush by key. It falls back to gray when there is no running application,
    /// the key is missing, or the resource is not a brush.
    /// </summary>
    private static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Builds button content with an icon of the given size and colour placed before the text.
    /// </summary>
    private static Control IconText(MaterialIconKind kind, string text, double size, IBrush brush)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }
}
