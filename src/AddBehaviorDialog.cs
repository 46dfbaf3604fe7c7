/*
 * Collects one behaviour entry for a list of students and saves it to the server as a single
 * batch. The constructor builds the form and starts LoadCatalog without waiting for it. Once the
 * catalogue and stage are known, PopulateDetails fills the description list, either from the
 * stage's regulation articles or from EditBehaviorDialog.Positives. OnDetails then copies the
 * chosen item's degree and deduction into the number boxes. Add saves the batch and, if the user
 * confirms, fetches a form PDF, writes it to the temp folder and opens it. SendToParents saves
 * nothing and passes message recipients to MainWindow.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// Records one behaviour (a violation from the stage's regulation catalogue, or a positive
/// behaviour) on the picked students, then offers to print the monitoring form.
/// </summary>
public class AddBehaviorDialog : FormDialog
{
    /// <summary>
    /// Picked students as (id, name, mobile). Saving and messaging both fan out over this list.
    /// When it is empty, Add closes with false and SendToParents returns without doing anything.
    /// </summary>
    private readonly List<(int id, string name, string mobile)> _students;
    private readonly ComboBox _btype, _details, _role;
    private readonly HijriDatePopover _date;
    private readonly NumericUpDown _degree, _deduction;
    private readonly TextBox _notes;
    /// <summary>
    /// Stays empty until LoadCatalog completes, so the description list starts empty and both
    /// number boxes show zero.
    /// </summary>
    private List<BehaviorArticleDto> _catalog = new();
    /// <summary>
    /// Backs _details index for index: _details.SelectedIndex points into this list, so
    /// PopulateDetails must rebuild both together.
    /// </summary>
    private List<(string Text, int Degree, int Deduction)> _items = new();
    /// <summary>
    /// Compared with each article's Stage. It stays "primary" until LoadCatalog reads the current
    /// stage name.
    /// </summary>
    private string _catalogStage = "primary";
    /// <summary>
    /// Set while _details is being refilled, so the SelectionChanged events raised by clearing and
    /// reselecting do not run OnDetails or PopulateDetails part-way through.
    /// </summary>
    private bool _suppress;

    public AddBehaviorDialog(List<(int id, string name, string mobile)> students)
    {
        _students = students;
        Title = "اضافة مخالفة/سلوك";
        Width = 480; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent; TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var panel = new StackPanel { Margin = new Thickness(24, 20), Spacing = 9 };
        panel.Children.Add(new TextBlock { Text = "اضافة مخالفة/سلوك", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        panel.Children.Add(new TextBlock { Text = $"للطلاب المحددين: {Ar.Num(_students.Count)}", FontSize = 13.5, Foreground = Tok("TextMuted") });

        _date = new HijriDatePopover(DateTime.Today) { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Right };
        panel.Children.Add(Field("التاريخ", _date));

        _btype = Combo(260);
        _btype.Items.Add(new ComboBoxItem { Content = "مخالفة" });
        _btype.Items.Add(new ComboBoxItem { Content = "ايجابية" });
        _btype.SelectedIndex = 0;
        // Switching between the two types rebuilds the description list, which resets degree and
        // deduction from its first entry.
        _btype.SelectionChanged += (_, _) => { if (!_suppress) PopulateDetails(); };
        panel.Children.Add(Field("نوع السلوك", _btype));

        _details = Combo(320);
        _details.SelectionChanged += (_, _) => { if (!_suppress) OnDetails(); };
        panel.Children.Add(Field("الوصف (اختر من اللائحة)", _details));

        // Degree runs 0–5 and deduction 0–100, both shown as whole numbers. OnDetails fills them
        // from the chosen item, and the user may still adjust them.
        _degree = Number(5);
        _deduction = Number(100);
        // Two equal columns with a 12-pixel spacer. Only the deduction field is moved, to column
        // 2; the degree field stays in column 0.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var f1 = Field("الدرجة", _degree); var f2 = Field("الحسم", _deduction);
        Grid.SetColumn(f2, 2);
        row.Children.Add(f1); row.Children.Add(f2);
        panel.Children.Add(row);

        _role = Combo(260);
        // The role list is shared with EditBehaviorDialog. Preselecting the first role means Add
        // gets a role unless that list is empty.
        foreach (var r in EditBehaviorDialog.SchoolRoles) _role.Items.Add(new ComboBoxItem { Content = r });
        _role.SelectedIndex = 0;
        panel.Children.Add(Field("الاجراء المتخذ (اختر)", _role));

        _notes = new TextBox { MinHeight = 48, CornerRadius = new CornerRadius(10), FontSize = 13.5, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                               VerticalContentAlignment = VerticalAlignment.Top, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        panel.Children.Add(Field("ملاحظات", _notes));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var add = new Button { Classes = { "primary" }, Height = 44, Content = IconText(MaterialIconKind.AccountCheck, "اضافة", Brushes.White), Padding = new Thickness(16, 0) };
        add.Click += async (_, _) => await Add();
        var send = new Button { Classes = { "secondary" }, Height = 44, Content = IconText(MaterialIconKind.MessageTextOutline, "ارسال", Tok("TextSecondary")), Padding = new Thickness(14, 0) };
        send.Click += (_, _) => SendToParents();
        var exit = new Button { Content = "خروج", Classes = { "secondary" }, Height = 44, Padding = new Thickness(14, 0) };
        exit.Click += (_, _) => Close(false);
        actions.Children.Add(add); actions.Children.Add(send); actions.Children.Add(exit);
        panel.Children.Add(actions);
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };

        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"), Child = new ScrollViewer { Content = panel }
        };
        // Not awaited because a constructor cannot await. The dialog is usable at once, with an
        // empty description list until the load finishes.
        _ = LoadCatalog();
    }

    /// <summary>The catalogue's problems for the current stage (same rule as EditBehaviorDialog).</summary>
    private async Task LoadCatalog()
    {
        // Logs in first, because the catalogue and stage requests that follow depend on it.
        await ApiClient.Instance.EnsureLoginAsync();
        _catalog = await ApiClient.Instance.GetBehaviorCatalogAsync();
        var stages = await ApiClient.Instance.GetStagesAsync();
        var cur = stages.FirstOrDefault(s => s.Id == ApiClient.Instance.CurrentStageId)?.Name ?? "";
        // A stage name containing either of the two stage words selects the
        // "intermediate_secondary" articles. Any other name, including "" when no stage matches
        // CurrentStageId, selects "primary".
        _catalogStage = cur.Contains("متوسط") || cur.Contains("ثانوي") ? "intermediate_secondary" : "primary";
        // Runs after the load so the list reflects the real catalogue and stage while keeping
        // whichever type is currently selected.
        PopulateDetails();
    }

    /// <summary>
    /// True when the second _btype item, added in the constructor, is selected.
    /// </summary>
    private bool Positive => _btype.SelectedIndex == 1;

    private void PopulateDetails()
    {
        // A fresh list is assigned before _details is refilled, so the index pairing between the
        // two holds again when the refill ends.
        _items = new();
        if (!Positive)
        {
            var seen = new HashSet<string>();
            // Keeps articles aimed at students for this stage or for "all", ordered by degree and
            // then article number. A problem text listed in several articles is added only once,
            // at its first occurrence. For example, a problem in a degree-2 article and a degree-3
            // article gets degree 2 and that article's deduction.
            foreach (var a in _catalog.Where(a => a.Target == "students" && (a.Stage == _catalogStage || a.Stage == "all"))
                                      .OrderBy(a => a.Degree).ThenBy(a => a.ArticleNo))
                foreach (var p in a.Problems)
                    if (seen.Add(p)) _items.Add((p, a.Degree, a.Deduction));
        }
        else _items = EditBehaviorDialog.Positives.Select(p => (p, 0, 0)).ToList();
        _suppress = true;
        _details.Items.Clear();
        foreach (var it in _items) _details.Items.Add(new ComboBoxItem { Content = it.Text });
        // Selects the first entry, or -1 when the list is empty.
        _details.SelectedIndex = _items.Count > 0 ? 0 : -1;
        _suppress = false;
        // Called by hand because the SelectionChanged event was suppressed. With an empty list it
        // zeroes both number boxes.
        OnDetails();
    }

    private void OnDetails()
    {
        // Any selection outside _items, including -1, resets degree and deduction to zero.
        if (_details.SelectedIndex < 0 || _details.SelectedIndex >= _items.Count) { _degree.Value = 0; _deduction.Value = 0; return; }
        var it = _items[_details.SelectedIndex];
        _degree.Value = it.Degree;
        _deduction.Value = it.Deduction;
    }

    /// <summary>
    /// Returns "" when nothing valid is selected. Add refuses to save in that case.
    /// </summary>
    private string Detail => _details.SelectedIndex >= 0 && _details.SelectedIndex < _items.Count ? _items[_details.SelectedIndex].Text : "";

    private async Task Add()
    {
        // Nothing to save, so the dialog closes reporting false.
        if (_students.Count == 0) { Close(false); return; }
        if (string.IsNullOrWhiteSpace(Detail)) { await Info("الوصف", "يرجى اختيار الوصف."); return; }
        var type = Positive ? "ايجابية" : "مخالفة";
        // The degree is cast down to an int, while the deduction keeps its decimal value for the
        // batch and the form.
        var degree = (int)(_degree.Value ?? 0);
        var deduction = _deduction.Value ?? 0;
        // Null when no role is selected.
        var role = (_role.SelectedItem as ComboBoxItem)?.Content as string;
        var notes = _notes.Text?.Trim();
        var date = _date.ValueOrToday;
        // One request for all students. Every tuple carries the same type, description, numbers,
        // role and notes.
        var res = await ApiClient.Instance.SaveBehaviorBatchAsync(date, _students.Select(s => (s.id, type, Detail, degree, deduction, role, notes)));
        // On a failed status the dialog stays open so the user can try again.
        if (!res.IsSuccessStatusCode) { await Info("تعذّر", "تعذّر تسجيل السلوك."); return; }

        // Saved: offer the monitoring form of what was just recorded.
        if (await new AddBehaviorConfirmDialog(_students.Count).ShowDialog<bool>(this))
        {
            // The form request repeats the values just saved, together with the ids of every
            // picked student.
            var pdf = await ApiClient.Instance.PostReportAsync("api/reports/behavior-form", new BehaviorFormDto
            {
                Date = date, BehaviorType = type, Details = Detail, Degree = degree, Deduction = deduction,
                SchoolRole = role, Notes = notes, StudentIds = _students.Select(s => s.id).ToList()
            });
            if (pdf is null) await Info("تعذّر", "تعذّر إنشاء نموذج الرصد.");
            else
            {
                // Uses a fixed temp file name, so each run overwrites the last one. If the file is
                // held open, the write throws IOException. The dialog still closes with true
                // because the records are already saved.
                var file = Path.Combine(Path.GetTempPath(), "behavior-form.pdf");
                try { await File.WriteAllBytesAsync(file, pdf); }
                catch (IOException) { await Info("تعذّر", "تعذّر حفظ النموذج. أغلق الملف المفتوح ثم أعد المحاولة."); Close(true); return; }
                // If the viewer cannot be launched, the message shows the saved path instead.
                try { await Launcher.LaunchUriAsync(new Uri(file)); }
                catch { await Info("تم الحفظ", "تم حفظ النموذج في:\n" + file); }
            }
        }
        // True means records were saved, whether or not the form was printed.
        Close(true);
    }

    /// <summary>Opens the compose screen for the picked students' parents; nothing is saved.</summary>
    private void SendToParents()
    {
        if (_students.Count == 0) return;
        // Prefers the owning window and falls back to the desktop main window. Without a
        // MainWindow, nothing happens.
        var main = Owner as MainWindow
                   ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
        if (main == null) return;
        var d = _date.ValueOrToday;
        // Each recipient gets the tokens filled for that student. {Behavior} takes the current
        // Detail, which is "" when no description is selected.
        var recipients = _students.Select(s => new ComposeRecipient
        {
            Name = s.name, Mobile = s.mobile ?? "", StudentId = s.id,
            Tokens = new Dictionary<string, string>
            {
                ["{FullName}"] = s.name, ["{First}"] = Ui.FirstName(s.name),
                ["{SchoolName}"] = ApiClient.Instance.SchoolName,
                ["{date}"] = Ui.HijriDate(d), ["{dayname}"] = Ui.DayName(d),
                ["{Behavior}"] = Detail,
            }
        }).ToList();
        main.NavigateToSend(recipients, "student");
        // Closes with false because this path saves no behaviour records.
        Close(false);
    }

    /// <summary>
    /// A single-button message. The button result is awaited but not used.
    /// </summary>
    private Task Info(string t, string m) => new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(this);

    /// <summary>
    /// Looks up a theme brush by key and falls back to gray when the key is missing.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Builds the shared dropdown style. maxDrop caps the height of the open list.
    /// </summary>
    private static ComboBox Combo(double maxDrop) => new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = maxDrop, Height = 44, CornerRadius = new CornerRadius(10),
        FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder")
    };

    /// <summary>
    /// Builds a whole-number box from 0 to max, starting at 0.
    /// </summary>
    private static NumericUpDown Number(int max) => new()
    {
        Minimum = 0, Maximum = max, Increment = 1, Value = 0, Height = 44, CornerRadius = new CornerRadius(10),
        Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FormatString = "0"
    };

    /// <summary>
    /// Puts a caption above a control.
    /// </summary>
    private static Control Field(string label, Control c)
    {
        var p = new StackPanel { Spacing = 3 };
        p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        p.Children.Add(c);
        return p;
    }

    /// <summary>
    /// Builds button content: a 16-pixel icon beside a text label, both tinted with the given
    /// brush.
    /// </summary>
    private static Control IconText(MaterialIconKind kind, string text, IBrush brush)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new MaterialIcon { Kind = kind, Width = 16, Height = 16, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
}
