/*
 * Builds a screen for recording a violation against a student and for managing the violation
 * catalog, with data coming from the shared ApiClient. The constructor builds the control tree and
 * then starts loading students and violations. Both combo boxes are filled in the same order as
 * _students and _violations, so a combo's SelectedIndex is used directly as an index into its
 * list. Any change to the catalog through the editor or delete dialogs re-fetches the violation
 * list and then rebuilds both the violation combo and the catalog rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// UserControl whose content is built entirely in code rather than from markup.
/// </summary>
public class ViolationsView : UserControl
{
    private ComboBox? _cmbStudent;
    private ComboBox? _cmbViolation;
    private ComboBox? _fltKind;
    private TextBlock? _degreeBox;
    private TextBox? _notes;
    private StackPanel? _catalog;

    /// <summary>
    /// Each list is kept in step with its combo box: position i in the list is item i in the combo,
    /// so a list must never be replaced without refilling its combo.
    /// </summary>
    private List<StudentDto> _students = new();
    private List<ViolationDto> _violations = new();

    public ViolationsView()
    {
        Content = Build();
        // The returned task is not awaited, so the constructor returns before any data arrives and
        // the combos and catalog start out empty.
        LoadAsync();
    }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(20, 16) };

        var header = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock { Text = "السلوك والمخالفات", Classes = { "h1" } });
        header.Children.Add(new TextBlock { Text = "سجّل مخالفة لطالب (تُملأ درجة الحسم تلقائياً)، وأدر كتالوج المخالفات", Classes = { "sub" } });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Record form
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,10,*,10,Auto,10,Auto"),
            Margin = new Thickness(16, 14),
        };
        // The form grid uses columns 0, 2, 4 and 6 for content, with 10-pixel columns 1, 3 and 5
        // acting as gaps between them.
        var cmbStudent = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _cmbStudent = cmbStudent;
        var c1 = Field("الطالب", cmbStudent);
        Grid.SetColumn(c1, 0); grid.Children.Add(c1);

        var cmbV = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Any change of selected violation, including the reset to -1 while items are cleared,
        // updates the deduction display.
        cmbV.SelectionChanged += (_, _) => UpdateDegree();
        _cmbViolation = cmbV;
        var vBox = Field("المخالفة", _cmbViolation);
        Grid.SetColumn(vBox, 2); grid.Children.Add(vBox);

        _degreeBox = new TextBlock { Text = "—", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#f5222d"), VerticalAlignment = VerticalAlignment.Center };
        var degBox = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        degBox.Children.Add(Label("درجة الحسم"));
        degBox.Children.Add(new Border { Background = Brush.Parse("#fff1f0"), CornerRadius = new CornerRadius(0), Padding = new Thickness(16, 7), Child = _degreeBox });
        Grid.SetColumn(degBox, 4); grid.Children.Add(degBox);

        var saveBtn = new Button
        {
            Classes = { "cta" },
            Content = IconText(MaterialIconKind.CheckCircle, "حفظ المخالفة", 16, Brushes.White),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // Saving uses whatever is selected in the two combos at the time of the click.
        saveBtn.Click += async (_, _) => await SaveRecord();
        Grid.SetColumn(saveBtn, 6); grid.Children.Add(saveBtn);

        var form = new Border { Classes = { "card" }, Child = grid };
        form.Margin = new Thickness(0, 0, 0, 14);
        DockPanel.SetDock(form, Dock.Top);
        root.Children.Add(form);

        // Catalog
        _notes = new TextBox();
        var catPanel = new DockPanel();
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(16, 12),
        };
        toolbar.Children.Add(new TextBlock { Text = "كتالوج المخالفات والدرجات", FontWeight = FontWeight.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        var flt = new ComboBox { Width = 130, VerticalAlignment = VerticalAlignment.Center };
        // The order of these entries must match the index-to-kind switch in BuildCatalog, where
        // index 0 means no filter.
        foreach (var k in new[] { "الكل", "سلوك", "غياب", "تأخير", "إيجابية" }) flt.Items.Add(new ComboBoxItem { Content = k });
        flt.SelectedIndex = 0;
        flt.SelectionChanged += (_, _) => BuildCatalog();
        _fltKind = flt;
        Grid.SetColumn(flt, 2);
        toolbar.Children.Add(flt);
        var addBtn = new Button { Classes = { "cta" }, Content = IconText(MaterialIconKind.Plus, "إضافة مخالفة", 16, Brushes.White), Margin = new Thickness(10, 0, 0, 0) };
        // Passing null opens the editor in create mode.
        addBtn.Click += async (_, _) => await OpenEditor(null);
        Grid.SetColumn(addBtn, 3);
        toolbar.Children.Add(addBtn);
        DockPanel.SetDock(toolbar, Dock.Top);
        catPanel.Children.Add(toolbar);
        var sep = new Border { Height = 1, Background = Res("Line") };
        DockPanel.SetDock(sep, Dock.Top);
        catPanel.Children.Add(sep);

        _catalog = new StackPanel { Margin = new Thickness(8, 6) };
        // As the last child of catPanel, the ScrollViewer fills the space left below the toolbar
        // and separator.
        catPanel.Children.Add(new ScrollViewer { Content = _catalog });

        var wrap = new Border { Classes = { "card" }, Child = catPanel };
        // Added last and not docked, this card fills whatever room the header and form leave.
        root.Children.Add(wrap);

        return root;
    }

    private async Task LoadAsync()
    {
        // Login is ensured before any data request; the students and violations are then fetched
        // one after the other.
        await ApiClient.Instance.EnsureLoginAsync();
        _students = await ApiClient.Instance.GetStudentsAsync();
        _violations = await ApiClient.Instance.GetViolationsAsync();
        _cmbStudent!.Items.Clear();
        foreach (var s in _students) _cmbStudent.Items.Add(new ComboBoxItem { Content = s.Name });
        // The first student is pre-selected so the form is usable without an extra click; with no
        // students the selection stays at -1.
        if (_students.Count > 0) _cmbStudent.SelectedIndex = 0;
        RefreshViolationCombo();
        BuildCatalog();
    }

    /// <summary>
    /// Rebuilding the items always resets the selection to the first violation, or leaves it at -1
    /// when the list is empty, so any earlier choice is lost.
    /// </summary>
    private void RefreshViolationCombo()
    {
        _cmbViolation!.Items.Clear();
        foreach (var v in _violations) _cmbViolation.Items.Add(new ComboBoxItem { Content = v.Name ?? "" });
        if (_violations.Count > 0) _cmbViolation.SelectedIndex = 0;
        UpdateDegree();
    }

    private void UpdateDegree()
    {
        var i = _cmbViolation!.SelectedIndex;
        // The bounds check covers both -1 and a stale index; for example, index 2 with only two
        // violations shows the dash instead of throwing.
        _degreeBox!.Text = i >= 0 && i < _violations.Count ? Ar.Num((int)_violations[i].Degree) : "—";
    }

    private async Task SaveRecord()
    {
        var sIdx = _cmbStudent!.SelectedIndex;
        var vIdx = _cmbViolation!.SelectedIndex;
        // Either selection being -1 (an empty list or nothing chosen) stops the save with a
        // notice.
        if (sIdx < 0 || vIdx < 0) { await Info("تنبيه", "يرجى اختيار الطالب والمخالفة."); return; }
        var student = _students[sIdx];
        var v = _violations[vIdx];
        // The record is sent with the student's Id and the violation's name and degree, not the
        // violation's Id.
        var res = await ApiClient.Instance.SaveBehaviorAsync(student.Id, v.Name, v.Degree);
        // The dialog title and message are both chosen from the HTTP status.
        await Info(res.IsSuccessStatusCode ? "تم الحفظ ✓" : "تعذّر الحفظ",
            res.IsSuccessStatusCode ? $"تم تسجيل \"{v.Name}\" على الطالب {student.Name} بدرجة حسم {Ar.Num((int)v.Degree)}."
                                    : "حدث خطأ أثناء الحفظ.");
    }

    private void BuildCatalog()
    {
        _catalog!.Children.Clear();
        // Filter index 3, for example, selects kind "late"; index 0 or a missing filter gives
        // null, meaning every violation is shown.
        string? kind = _fltKind?.SelectedIndex switch { 1 => "behavior", 2 => "absence", 3 => "late", 4 => "positive", _ => null };
        // With no filter the master list itself is used rather than a copy.
        var rows = kind == null ? _violations : _violations.Where(v => v.Kind == kind).ToList();
        // An empty result shows a placeholder line instead of an empty panel.
        if (rows.Count == 0)
        {
            _catalog.Children.Add(new TextBlock { Text = "لا توجد مخالفات.", Foreground = Res("Sub"), Margin = new Thickness(0, 24), HorizontalAlignment = HorizontalAlignment.Center });
            return;
        }
        foreach (var v in rows)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110,90,Auto"), Margin = new Thickness(11, 9) };
            row.Children.Add(new TextBlock { Text = v.Name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            // The badge text and colors come from the violation's kind, not from the selected
            // filter.
            var (label, bg, fg) = KindStyle(v.Kind);
            var badge = new Border
            {
                Background = Brush.Parse(bg), CornerRadius = new CornerRadius(0),
                Padding = new Thickness(9, 2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse(fg) },
            };
            Grid.SetColumn(badge, 1); row.Children.Add(badge);
            var degText = new TextBlock { Text = "حسم: " + Ar.Num((int)v.Degree), FontSize = 12.5, Foreground = Res("Muted"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(degText, 2); row.Children.Add(degText);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            var editBtn = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Pencil, Width = 16, Height = 16, Foreground = Tok("BrandPrimary") }, Classes = { "rowic" } };
            // Each iteration's v is a fresh variable, so every row's edit and delete buttons act
            // on that row's violation.
            editBtn.Click += async (_, _) => await OpenEditor(v);
            var delBtn = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.TrashCan, Width = 16, Height = 16, Foreground = Tok("Danger") }, Classes = { "rowic" } };
            delBtn.Click += async (_, _) => await DeleteV(v);
            actions.Children.Add(editBtn); actions.Children.Add(delBtn);
            Grid.SetColumn(actions, 3); row.Children.Add(actions);
            _catalog.Children.Add(row);
            // A thin separator follows every row, including the last.
            _catalog.Children.Add(new Border { Height = 1, Background = Res("LineSoft") });
        }
    }

    private async Task OpenEditor(ViolationDto? v)
    {
        // Dialogs need an owning Window; when the view is not hosted in one, nothing happens.
        if ((Avalonia.Controls.TopLevel.GetTopLevel(this) as Window) is not { } owner) return;
        var dlg = v == null
            ? new AddEditViolationDialog(null, "behavior", 0)
            : new AddEditViolationDialog(v.Name, v.Kind, v.Degree);
        // A false or cancelled dialog result leaves the catalog untouched.
        if (!await dlg.ShowDialog<bool>(owner)) return;
        if (v == null) await ApiClient.Instance.CreateViolationAsync(dlg.VName, dlg.VKind, dlg.VDegree);
        else await ApiClient.Instance.UpdateViolationAsync(v.Id, dlg.VName, dlg.VKind, dlg.VDegree);
        // The whole list is re-fetched instead of patched locally, so the combo and catalog show
        // what the server now holds.
        _violations = await ApiClient.Instance.GetViolationsAsync();
        RefreshViolationCombo();
        BuildCatalog();
    }

    private async Task DeleteV(ViolationDto v)
    {
        if ((Avalonia.Controls.TopLevel.GetTopLevel(this) as Window) is not { } owner) return;
        // Deletion goes ahead only after the confirmation dialog returns true.
        var ok = await new ConfirmDialog("حذف مخالفة", "هل تريد حذف \"" + v.Name + "\"؟", "حذف", true).ShowDialog<bool>(owner);
        if (!ok) return;
        await ApiClient.Instance.DeleteViolationAsync(v.Id);
        _violations = await ApiClient.Instance.GetViolationsAsync();
        RefreshViolationCombo();
        BuildCatalog();
    }

    private Task Info(string title, string msg)
    {
        // Without an owning Window the message is skipped and a completed task is returned, so
        // callers can still await it.
        if ((Avalonia.Controls.TopLevel.GetTopLevel(this) as Window) is not { } owner) return Task.CompletedTask;
        return new ConfirmDialog(title, msg, "حسناً", false).ShowDialog<bool>(owner);
    }

    // ---------- helpers ----------
    private static (string Label, string Bg, string Fg) KindStyle(string? kind) => kind switch
    {
        "absence" => ("غياب", "#fff7e6", "#fa8c16"),
        "late" => ("تأخير", "#fff7e6", "#fa8c16"),
        "positive" => ("إيجابية", "#e7f8ef", "#1fb86a"),
        _ => ("سلوك", "#fff1f0", "#f5222d"),
    };

    /// <summary>
    /// Places a small caption label above the given control in a vertical stack.
    /// </summary>
    private static Control Field(string label, Control control)
    {
        var p = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(Label(label));
        p.Children.Add(control);
        return p;
    }

    private static TextBlock Label(string t) => new()
    {
        Text = t,
        FontSize = 12,
        FontWeight = FontWeight.SemiBold,
        Foreground = Brush.Parse("#535760"),
    };

    /// <summary>
    /// Looks up a brush in the application resources, falling back to gray when the key is missing
    /// or is not a brush.
    /// </summary>
    private static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;
    /// <summary>
    /// Uses the same lookup and gray fallback as Res; it is used for the icon colors.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Builds button content from an icon and a text label placed side by side, with the icon sized
    /// size by size and drawn with brush.
    /// </summary>
    private static Control IconText(MaterialIconKind kind, string text, double size, IBrush brush)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }
}
