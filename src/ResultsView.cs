/*
 * A school-results screen built in code: it lets a user pick a student and a subject, type a grade
 * and maximum, and save them through the shared ApiClient singleton, then lists all stored results
 * with per-row delete. The constructor builds the control tree before starting an unawaited load
 * that logs in, fetches students and subjects into the two combo boxes, and then fetches results.
 * Combo box positions line up with the cached _students and _subjects lists, and saving depends on
 * that. Adding a subject, saving and deleting each re-fetch from the API and rebuild the affected
 * part of the screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

public class ResultsView : UserControl
{
    /// <summary>
    /// Item i of each combo box is always the entry at index i of the matching list, because
    /// FillCombos adds items in list order.
    /// </summary>
    private ComboBox _cmbStudent = null!, _cmbSubject = null!;
    private TextBox _grade = null!, _max = null!;
    private StackPanel _list = null!;
    private List<Services.StudentDto> _students = new();
    private List<Services.NamedDto> _subjects = new();
    /// <summary>
    /// Holds the last fetched results; SendResults counts students from this cache, not from a
    /// fresh request.
    /// </summary>
    private List<Services.ResultDto> _results = new();

    public ResultsView()
    {
        // Build must run first because it assigns the control fields that LoadAsync and FillCombos
        // use.
        Content = Build();
        _ = LoadAsync();
    }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(20, 16) };

        var header = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock { Text = "النتائج والمواد", Classes = { "h1" } });
        header.Children.Add(new TextBlock { Text = "أضف المواد وأدخل الدرجات، ثم أرسلها لأولياء الأمور", Classes = { "sub" } });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var entry = new Grid { Margin = new Thickness(16, 14) };
        // The 10-wide columns are spacers, so controls sit only at even indices 0, 2, 4, 6, 8 and
        // 10.
        entry.ColumnDefinitions = new ColumnDefinitions("*,10,*,10,Auto,10,Auto,10,Auto,10,Auto");
        entry.Children.Add(Field("الطالب", _cmbStudent = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }));
        // Children[^1] is the StackPanel that Field just returned, so the column is set on the
        // labelled wrapper, not on the bare input.
        Grid.SetColumn(entry.Children[^1], 0);
        entry.Children.Add(Field("المادة", _cmbSubject = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }));
        Grid.SetColumn(entry.Children[^1], 2);
        entry.Children.Add(Field("الدرجة", _grade = new TextBox { Width = 80, Height = 32, VerticalContentAlignment = VerticalAlignment.Center }));
        Grid.SetColumn(entry.Children[^1], 4);
        entry.Children.Add(Field("من", _max = new TextBox { Width = 70, Height = 32, Text = "100", VerticalContentAlignment = VerticalAlignment.Center }));
        Grid.SetColumn(entry.Children[^1], 6);
        var btnMat = new Button
        {
            Classes = { "tool" },
            Content = IconText(MaterialIconKind.BookPlus, "مادة", Res("TextMuted"), 15),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        btnMat.Click += async (_, _) => await AddSubject();
        Grid.SetColumn(btnMat, 8);
        entry.Children.Add(btnMat);
        var btnSave = new Button
        {
            Classes = { "cta" },
            Content = IconText(MaterialIconKind.ContentSave, "حفظ", Brushes.White, 15),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        btnSave.Click += async (_, _) => await SaveResult();
        Grid.SetColumn(btnSave, 10);
        entry.Children.Add(btnSave);
        var entryCard = new Border { Classes = { "card" }, Margin = new Thickness(0, 0, 0, 14), Child = entry };
        DockPanel.SetDock(entryCard, Dock.Top);
        root.Children.Add(entryCard);

        var listRoot = new DockPanel();
        var listHead = new Grid { Margin = new Thickness(14, 12) };
        listHead.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        listHead.Children.Add(new TextBlock { Text = "النتائج المسجّلة", FontWeight = FontWeight.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        var btnSend = new Button { Classes = { "tool" }, Content = IconText(MaterialIconKind.Send, "إرسال النتائج", Res("TextMuted"), 16) };
        btnSend.Click += async (_, _) => await SendResults();
        Grid.SetColumn(btnSend, 1);
        listHead.Children.Add(btnSend);
        DockPanel.SetDock(listHead, Dock.Top);
        listRoot.Children.Add(listHead);
        var line = new Border { Height = 1, Background = Res("Line") };
        DockPanel.SetDock(line, Dock.Top);
        listRoot.Children.Add(line);
        _list = new StackPanel { Margin = new Thickness(8, 6) };
        listRoot.Children.Add(new ScrollViewer { Content = _list });
        root.Children.Add(new Border { Classes = { "card" }, Child = listRoot });

        return root;
    }

    private async Task LoadAsync()
    {
        // Login comes before the data requests, and the combos are filled before the results list
        // loads.
        await Services.ApiClient.Instance.EnsureLoginAsync();
        _students = await Services.ApiClient.Instance.GetStudentsAsync();
        _subjects = await Services.ApiClient.Instance.GetSubjectsAsync();
        FillCombos();
        await ReloadList();
    }

    /// <summary>
    /// Rebuilds both combos from scratch and selects the first entry when one exists. After a new
    /// subject is added, the chosen student and subject reset to the first entries.
    /// </summary>
    private void FillCombos()
    {
        _cmbStudent.Items.Clear();
        foreach (var s in _students) _cmbStudent.Items.Add(new ComboBoxItem { Content = s.Name });
        if (_students.Count > 0) _cmbStudent.SelectedIndex = 0;
        _cmbSubject.Items.Clear();
        foreach (var s in _subjects) _cmbSubject.Items.Add(new ComboBoxItem { Content = s.Name });
        if (_subjects.Count > 0) _cmbSubject.SelectedIndex = 0;
    }

    private async Task ReloadList()
    {
        // The whole list is refetched and redrawn on every call. No incremental update is made.
        _results = await Services.ApiClient.Instance.GetResultsAsync();
        _list.Children.Clear();
        if (_results.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = "لا توجد نتائج بعد.", Foreground = Res("Sub"), Margin = new Thickness(0, 24), HorizontalAlignment = HorizontalAlignment.Center });
            return;
        }
        foreach (var r in _results)
        {
            var row = new Grid { Margin = new Thickness(11, 9) };
            row.ColumnDefinitions = new ColumnDefinitions("*,160,120,Auto");
            row.Children.Add(new TextBlock { Text = r.StudentName, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            var c1 = new TextBlock { Text = r.SubjectName, FontSize = 12.5, Foreground = Res("Muted"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(c1, 1); row.Children.Add(c1);
            // Grades are cast to int before display, so 87.5 out of 100 shows as 87 / 100.
            var c2 = new TextBlock { Text = Ar.Num((int)r.Grade) + " / " + Ar.Num((int)r.MaxGrade), FontSize = 13, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(c2, 2); row.Children.Add(c2);
            var del = new Button { Classes = { "rowic" }, Content = new MaterialIcon { Kind = MaterialIconKind.TrashCan, Width = 16, Height = 16, Foreground = Res("Danger") } };
            // The lambda captures this row's result, deletes it by Id, then redraws the full list.
            del.Click += async (_, _) => { await Services.ApiClient.Instance.DeleteResultAsync(r.Id); await ReloadList(); };
            Grid.SetColumn(del, 3);
            row.Children.Add(del);
            _list.Children.Add(row);
            // A thin separator follows every row, including the last.
            _list.Children.Add(new Border { Height = 1, Background = Res("LineSoft") });
        }
    }

    private async Task AddSubject()
    {
        // Without a hosting Window no dialog can be shown, so the method returns silently.
        var parent = TopLevel.GetTopLevel(this) as Window;
        if (parent == null) return;
        var name = await new InputDialog("إضافة مادة", "اسم المادة", "", "مثال: الرياضيات").ShowDialog<string?>(parent);
        // A cancelled dialog (null) or a blank name creates nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        await Services.ApiClient.Instance.CreateSubjectAsync(name);
        // The subject list is fetched again rather than appended to, so the combo matches the
        // server order.
        _subjects = await Services.ApiClient.Instance.GetSubjectsAsync();
        FillCombos();
    }

    private async Task SaveResult()
    {
        if (_cmbStudent.SelectedIndex < 0 || _cmbSubject.SelectedIndex < 0) { await Info("تنبيه", "اختر الطالب والمادة."); return; }
        // A grade that does not parse under invariant culture stops the save. It is not clamped
        // against the maximum.
        if (!decimal.TryParse(_grade.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var g)) { await Info("تنبيه", "أدخل درجة صحيحة."); return; }
        // The parse result is ignored. On failure max is 0, and the next call replaces any value
        // at or below 0 with 100.
        decimal.TryParse(_max.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var max);
        var s = _students[_cmbStudent.SelectedIndex];
        var sub = _subjects[_cmbSubject.SelectedIndex];
        // The last two arguments are fixed strings, so every saved result gets the same term
        // labels.
        await Services.ApiClient.Instance.CreateResultAsync(s.Id, sub.Id, g, max <= 0 ? 100 : max, "١٤٤٧هـ", "الفصل الأول");
        // Only the grade box is cleared, so the maximum and both selections carry over to the next
        // entry.
        _grade.Text = "";
        await ReloadList();
    }

    private async Task SendResults()
    {
        // Counts distinct students in the cached results. For example, three results for two
        // students gives n = 2, which is then passed to SendMessageAsync and shown in the
        // confirmation.
        var n = _results.Select(r => r.StudentId).Distinct().Count();
        if (n == 0) { await Info("تنبيه", "لا توجد نتائج لإرسالها."); return; }
        await Services.ApiClient.Instance.SendMessageAsync($"نتيجة الطالب {{اسم الطالب}}: {{S&D}}", "whatsapp", n);
        await Info("تم الإرسال ✓", $"تم إرسال النتائج إلى {Ar.Num(n)} ولي أمر (قالب {{S&D}}).");
    }

    private async Task Info(string t, string m)
    {
        var parent = TopLevel.GetTopLevel(this) as Window;
        // The dialog's bool result is awaited and discarded. With no Window, the message is simply
        // not shown.
        if (parent != null) await new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(parent);
    }

    /// <summary>
    /// Stacks a label above the given control for the entry row.
    /// </summary>
    private static Control Field(string label, Control control)
    {
        var p = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(Lbl(label));
        p.Children.Add(control);
        return p;
    }

    private static TextBlock Lbl(string t)
        => new() { Text = t, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#535760") };

    /// <summary>
    /// A missing key or a resource that is not a brush falls back to gray. This assumes an
    /// Application is running.
    /// </summary>
    private static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// The size argument sets only the icon's width and height; the text keeps its default font
    /// size.
    /// </summary>
    private static Control IconText(MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }
}
