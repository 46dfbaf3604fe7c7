/*
 * Builds a borderless modal form for editing one existing behavior record, prefilled from the
 * record given to the constructor. The constructor builds the controls and starts LoadCatalog,
 * which fetches the rule catalog and the current stage before PopulateDetails fills the
 * description list for the chosen behavior type. Picking a description copies its degree and
 * deduction into the numeric fields. The _suppress flag stops those handlers from running while
 * lists are refilled in code. Save sends the edited values through ApiClient and closes with true
 * on success, while Exit or Escape closes with false.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

public class EditBehaviorDialog : FormDialog
{
    /// <summary>
    /// The record being edited. Its Details, Degree and Deduction seed the description list and
    /// numeric fields, and its Id identifies the record when saving.
    /// </summary>
    private readonly BehaviorRecordDto _rec;
    private readonly UmAlQuraCalendar _hijri = new();
    private ComboBox _btype = null!;
    private ComboBox _details = null!;
    private ComboBox _role = null!;
    private HijriDatePopover _date = null!;
    private NumericUpDown _degree = null!, _deduction = null!;
    private TextBox _notes = null!;

    /// <summary>
    /// Descriptions offered when the positive type is selected; each becomes a list entry with
    /// degree and deduction 0.
    /// </summary>
    internal static readonly string[] Positives =
    {
        "مشاركة الطالب في ثلاثة أنشطة مدرسية بصورة إيجابية",
        "تحسّن سلوك الطالب خلال أسبوع بعد إحضار تقرير من وحدة الخدمات الإرشادية",
        "إحضار الطالب مشهداً معتمداً يفيد بحصوله على دورة تدريبية في المهارات الحياتية",
        "إحضار الطالب مشهدين من معلمين بعد اعتمادهما من مدير المدرسة يفيدان بتحسّن سلوكه",
        "انضباط سلوك الطالب مدة أسبوع كامل دون ارتكاب أي مخالفة سلوكية",
        "انتظام الطالب في التبكير لأداء الصلاة في الصف الأول لمدة أسبوع",
    };

    /// <summary>
    /// Rule articles from the server. The list stays empty until LoadCatalog finishes, so until
    /// then the violation list holds at most the record's own description.
    /// </summary>
    private List<BehaviorArticleDto> _catalog = new();
    private List<ProbItem> _items = new();
    /// <summary>
    /// Stage key used to filter catalog articles. It keeps its default of primary if the stage
    /// lookup throws.
    /// </summary>
    private string _catalogStage = "primary";
    /// <summary>
    /// True while PopulateDetails refills the description list. Without it, the programmatic
    /// selection would call OnDetails and replace the record's stored degree and deduction with
    /// catalog values.
    /// </summary>
    private bool _suppress;

    public EditBehaviorDialog(BehaviorRecordDto rec)
    {
        _rec = rec;
        Title = "تعديل السلوك";
        Width = 480; Height = 620; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent; TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;
        var panel = new StackPanel { Margin = new Thickness(24, 20), Spacing = 9 };
        panel.Children.Add(new TextBlock { Text = "تعديل السلوك", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        panel.Children.Add(new TextBlock { Text = rec.StudentName, FontSize = 13.5, Foreground = Tok("TextMuted") });

        _btype = TextCombo("مخالفة", "ايجابية");
        // Index 1 is the positive option; any other stored type, including null, shows as a
        // violation.
        _btype.SelectedIndex = rec.BehaviorType == "ايجابية" ? 1 : 0;
        // The handler is attached after the initial selection, so setting up the type does not
        // trigger a list rebuild with an empty catalog.
        _btype.SelectionChanged += (_, _) => { if (!_suppress) PopulateDetails(); };
        panel.Children.Add(Field("نوع السلوك", _btype));

        _details = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = 320,
                                  Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                                  VerticalContentAlignment = VerticalAlignment.Center,
                                  Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        _details.SelectionChanged += (_, _) => { if (!_suppress) OnDetails(); };
        panel.Children.Add(Field("الوصف (اختر من اللائحة)", _details));

        _degree = new NumericUpDown { Minimum = 0, Maximum = 5, Increment = 1, Value = rec.Degree,
                                      Height = 44, CornerRadius = new CornerRadius(10),
                                      Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FormatString = "0" };
        _deduction = new NumericUpDown { Minimum = 0, Maximum = 100, Increment = 1, Value = rec.Deduction,
                                         Height = 44, CornerRadius = new CornerRadius(10),
                                         Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FormatString = "0" };
        panel.Children.Add(Row2(Field("الدرجة", _degree), Field("الحسم", _deduction)));

        _date = new HijriDatePopover(rec.Date) { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Right };
        panel.Children.Add(Field("التاريخ", _date));

        _role = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = 260,
                               Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                               VerticalContentAlignment = VerticalAlignment.Center,
                               Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        // Work on a copy so the shared SchoolRoles array is not changed. A stored role missing
        // from it is inserted first so it stays selectable and preselected.
        var roles = SchoolRoles.ToList();
        if (!string.IsNullOrWhiteSpace(rec.SchoolRole) && !roles.Contains(rec.SchoolRole)) roles.Insert(0, rec.SchoolRole!);
        foreach (var r in roles) _role.Items.Add(new ComboBoxItem { Content = r });
        _role.SelectedIndex = roles.FindIndex(r => r == rec.SchoolRole);
        // No match, for example an empty stored role, gives FindIndex -1, so the first role is
        // selected instead.
        if (_role.SelectedIndex < 0 && roles.Count > 0) _role.SelectedIndex = 0;
        panel.Children.Add(Field("الاجراء المتخذ (اختر)", _role));

        _notes = new TextBox { Text = rec.Notes ?? "", MinHeight = 48, CornerRadius = new CornerRadius(10),
                               FontSize = 13.5, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                               VerticalContentAlignment = VerticalAlignment.Top,
                               Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        panel.Children.Add(Field("ملاحظات", _notes));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var save = new Button { Classes = { "primary" }, Height = 44, Content = IconText(MaterialIconKind.ContentSaveOutline, "حفظ التعديل", 16, Brushes.White), Padding = new Thickness(16, 0) };
        save.Click += async (_, _) => await Save();
        var cancel = new Button { Content = "خروج", Classes = { "secondary" }, Height = 44, Padding = new Thickness(14, 0) };
        cancel.Click += (_, _) => Close(false);
        actions.Children.Add(save); actions.Children.Add(cancel);
        panel.Children.Add(actions);
        // Escape gives the same false result as the Exit button.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };

        var card = new Border { Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
                                BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000") };
        // The ScrollViewer lets the form scroll inside the fixed 620-pixel window height.
        card.Child = new ScrollViewer { Content = panel };
        Content = card;

        // The task is not awaited, so the constructor returns at once and the description list
        // fills in when the calls complete.
        LoadCatalog();
    }

    /// <summary>
    /// Logs in, loads the catalog, then maps the current stage's name to a catalog stage key before
    /// building the list.
    /// </summary>
    private async Task LoadCatalog()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        _catalog = await ApiClient.Instance.GetBehaviorCatalogAsync();
        try
        {
            var stages = await ApiClient.Instance.GetStagesAsync();
            var cur = stages.FirstOrDefault(s => s.Id == ApiClient.Instance.CurrentStageId)?.Name ?? "";
            // A stage name containing either of the two checked words maps to
            // intermediate_secondary; any other name, or an empty one when no stage matches the
            // current id, maps to primary.
            _catalogStage = cur.Contains("متوسط") || cur.Contains("ثانوي") ? "intermediate_secondary" : "primary";
        }
        catch { }
        PopulateDetails();
    }

    private void PopulateDetails()
    {
        // Any index other than 1, including -1, is treated as a violation.
        var negative = _btype.SelectedIndex != 1;
        _items = new();
        if (negative)
        {
            // The same problem text can occur in several articles, and only its first occurrence
            // is kept. Because of the ordering, that is the lowest degree and then the lowest
            // article number. Example: text found under degree 2 and degree 4 is listed once with
            // degree 2's values.
            var seen = new HashSet<string>();
            foreach (var a in _catalog.Where(a => a.Target == "students" && (a.Stage == _catalogStage || a.Stage == "all"))
                                      .OrderBy(a => a.Degree).ThenBy(a => a.ArticleNo))
                foreach (var p in a.Problems)
                    if (seen.Add(p)) _items.Add(new ProbItem { Text = p, Degree = a.Degree, Deduction = a.Deduction });
        }
        else
        {
            _items = Positives.Select(p => new ProbItem { Text = p, Degree = 0, Deduction = 0 }).ToList();
        }
        // A stored description absent from the list is put first with the record's own values, so
        // editing keeps it even when the catalog lacks it or the type was switched.
        if (!string.IsNullOrWhiteSpace(_rec.Details) && !_items.Any(i => i.Text == _rec.Details))
            _items.Insert(0, new ProbItem { Text = _rec.Details!, Degree = _rec.Degree, Deduction = (int)_rec.Deduction });

        _suppress = true;
        _details.Items.Clear();
        foreach (var it in _items) _details.Items.Add(new ComboBoxItem { Content = it.Text });
        // Preselect the record's description; otherwise select the first entry, or -1 when the
        // list is empty.
        var idx = _items.FindIndex(i => i.Text == _rec.Details);
        _details.SelectedIndex = idx >= 0 ? idx : (_items.Count > 0 ? 0 : -1);
        _suppress = false;
    }

    private void OnDetails()
    {
        // Guards against -1 after Items.Clear and against an index outside _items.
        if (_details.SelectedIndex < 0 || _details.SelectedIndex >= _items.Count) return;
        var it = _items[_details.SelectedIndex];
        _degree.Value = it.Degree;
        _deduction.Value = it.Deduction;
    }

    private DateTime SelectedDate() => _date.ValueOrToday;

    private async Task Save()
    {
        // Mirrors the constructor's index-to-type mapping.
        var type = _btype.SelectedIndex == 1 ? "ايجابية" : "مخالفة";
        var detail = _details.SelectedIndex >= 0 && _details.SelectedIndex < _items.Count ? _items[_details.SelectedIndex].Text : "";
        // An empty list or missing selection blocks saving with a prompt instead of sending an
        // empty description.
        if (string.IsNullOrWhiteSpace(detail)) { await Info("الوصف", "يرجى اختيار الوصف."); return; }
        // Null when no role is selected.
        var role = (_role.SelectedItem as ComboBoxItem)?.Content as string;
        // The degree value is truncated to int, the deduction is sent as its decimal value, and
        // the notes are trimmed.
        var resp = await ApiClient.Instance.UpdateBehaviorAsync(_rec.Id, type, detail, (int)(_degree.Value ?? 0),
                                                                (_deduction.Value ?? 0), role, _notes.Text?.Trim(), SelectedDate());
        // On failure the dialog stays open with the user's edits so the save can be retried.
        if (resp.IsSuccessStatusCode) Close(true);
        else await Info("تعذّر", "تعذّر حفظ التعديل.");
    }

    private Task Info(string t, string m)
    {
        // Shows a one-button message over this dialog's window. If no window is found, it
        // completes without showing anything.
        var w = TopLevel.GetTopLevel(this) as Window;
        return w is null ? Task.CompletedTask : new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }

    // ---- بناة واجهة ----

    private static int TagOf(ComboBox c)
    {
        // Returns the selected item's int Tag, or 7 when nothing is selected or the Tag is not an
        // int.
        return c.SelectedItem is not (ComboBoxItem ci and { Tag: int tag }) ? 7 : tag;
    }

    private static void SelectTag(ComboBox c, int tag)
    {
        // Selects the first item whose Tag equals the given number, or falls back to the first
        // item. The cast expects every item to carry an int Tag, as NumCombo sets.
        c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag! == tag)
                         ?? c.Items.Cast<ComboBoxItem>().FirstOrDefault();
    }

    /// <summary>
    /// Looks up a named brush in the application resources and falls back to gray when the key is
    /// missing or is not a brush.
    /// </summary>
    private static IBrush Tok(string k) =>
        Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Fills items for from through to inclusive, each labelled by Ar.Num and tagged with its
    /// number. Example: 1 to 3 gives three items tagged 1, 2 and 3, with the first selected.
    /// </summary>
    private static ComboBox NumCombo(int from, int to)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5,
                               VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        for (int i = from; i <= to; i++) c.Items.Add(new ComboBoxItem { Content = Ar.Num(i), Tag = i });
        c.SelectedIndex = 0;
        return c;
    }

    /// <summary>
    /// One item per string, in order, with the first preselected.
    /// </summary>
    private static ComboBox TextCombo(params string[] items)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10),
                               FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
                               Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        foreach (var i in items) c.Items.Add(new ComboBoxItem { Content = i });
        c.SelectedIndex = 0;
        return c;
    }

    /// <summary>لائحة تنظيم الحياة المدرسية — أدوار المخالفة (حسب القاعدة).</summary>
    internal static readonly string[] SchoolRoles =
    {
        "التنبيه الشفهي الانفرادي من المعلم والإدارة مباشرة وبأسلوب تربوي",
        "التنبيه الشفهي الانفرادي للمرة الثانية من المعلم وإدارة المدرسة بأسلوب تربوي",
        "تدوين المخالفة السلوكية من المعلم الذي باشر الموقف وتوقيع الطالب عليها",
        "إشعار ولي الأمر من إدارة المدرسة برسالة نصية",
        "إشعار ولي الأمر من إدارة المدرسة كتابياً وهاتفياً",
        "استدعاء ولي الأمر وأخذ تعهّد على الطالب بعدم تكرار المخالفة",
        "في حال تكرار المخالفة تُحال الحالة إلى لجنة التوجيه والإرشاد ووضع تقرير عن ذلك",
    };

    /// <summary>
    /// Stacks a caption above the given control.
    /// </summary>
    private static Control Field(string label, Control c)
    {
        var p = new StackPanel { Spacing = 3 };
        p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        p.Children.Add(c);
        return p;
    }

    private static Control Row2(Control a, Control b)
    {
        // Two equal star columns with a 12-pixel gap column between them. The first control goes
        // into column 0 and the second into column 2.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        Grid.SetColumn(a, 0); Grid.SetColumn(b, 2);
        g.Children.Add(a); g.Children.Add(b);
        return g;
    }

    private static Control IconText(MaterialIconKind kind, string text, double size, IBrush brush)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// One description entry. Entries line up by index with the items in _details, which OnDetails
    /// and Save rely on.
    /// </summary>
    private sealed class ProbItem
    {
        public string Text = "";
        public int Degree;
        public int Deduction;
    }
}
