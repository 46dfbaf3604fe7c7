/*
 * Shows the classes of the current stage, each followed by its sections and their student counts,
 * and lets the user rename, delete, bulk-delete, delete everything or merge sections. The
 * constructor builds the fixed chrome once and starts ReloadAsync, which clears both selection
 * sets, fetches the overview into _ov, then calls Build to redraw every row and UpdateSel to sync
 * the delete-selected button and the two select-all boxes. Each action that reaches the API then
 * calls ReloadAsync, so selections never outlive a change. _suppress stops programmatic checkbox
 * updates from re-entering the toggle handlers, and _veil dims the card while a confirmation
 * dialog is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// Implements IDialogVeil by exposing the dimming border created in the constructor.
/// </summary>
public class ManageClassesWindow : Window, IDialogVeil
{
    /// <summary>
    /// Container for all table rows; Build clears and refills it from _ov on every redraw.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Footer text holding the class, section and student totals that Build computes.
    /// </summary>
    private readonly TextBlock _stats;
    /// <summary>
    /// Stage captured once at construction; later changes to ApiClient's current stage do not reach
    /// this window, and it is passed to the overview fetch, class rename and delete-all.
    /// </summary>
    private readonly int? _stageId;
    /// <summary>
    /// Last fetched overview; null before the first load finishes or when the fetch threw.
    /// </summary>
    private ClassSectionOverviewDto? _ov;

    // اختيارات متعددة + التحديد الكلي.
    private readonly HashSet<int> _selClasses = new();
    /// <summary>
    /// Section selections are keyed by class id and section id together because
    /// RemoveSectionFromClassAsync needs both values.
    /// </summary>
    private readonly HashSet<(int cls, int sec)> _selSections = new();
    /// <summary>
    /// Both select-all checkboxes are handed out by Ui.LabeledCheck through out parameters, so they
    /// are nullable here even though the constructor always assigns them.
    /// </summary>
    private CheckBox? _allClasses, _allSections;
    private Button? _delSel;
    private Border? _veil;
    /// <summary>
    /// True only while UpdateSel writes IsChecked itself; without it, setting the select-all boxes
    /// would fire ToggleAllClasses or ToggleAllSections and rebuild the table in a loop.
    /// </summary>
    private bool _suppress;

    /// <summary>
    /// The null-forgiving operator relies on the constructor assigning _veil before any dialog can
    /// be shown.
    /// </summary>
    Border IDialogVeil.DialogVeil => _veil!;

    public ManageClassesWindow()
    {
        _body = new StackPanel();
        _stats = new TextBlock { FontSize = 12.5, Foreground = Tok("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
        _stageId = ApiClient.Instance.CurrentStageId;
        Title = "إدارة الصفوف والفصول";
        Width = 860; Height = 680; CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        // A transparent, borderless window lets the rounded card's margin and drop shadow show
        // instead of a normal frame.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // نفس أسلوب النوافذ الأخرى: بطاقة مرفوعة بظل فوق شاشة معتمة، لا تمتلئ الشاشة.
        var panel = new DockPanel { Margin = new Thickness(20, 16) };

        // شريط العنوان + الأزرار
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        DockPanel.SetDock(header, Dock.Top);
        var titles = new StackPanel { Spacing = 2 };
        titles.Children.Add(new TextBlock { Text = "إدارة الصفوف والفصول", FontSize = 20, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        titles.Children.Add(new TextBlock { Text = "عرض الصفوف وفصولها وعدد الطلاب — مع تعديل أو حذف أو دمج.", FontSize = 13.5, Foreground = Tok("TextMuted") });
        header.Children.Add(titles);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(btns, 1);
        var merge = new Button { Content = BtnContent(MaterialIconKind.Merge, "دمج الطلاب", Brushes.White), Height = 38, FontSize = 13.5, FontWeight = FontWeight.Bold };
        // Click handlers start the async methods and discard the returned Task rather than
        // awaiting it.
        merge.Classes.Add("primary"); merge.Click += (_, _) => MergeAsync();
        var delAll = new Button { Content = BtnContent(MaterialIconKind.DeleteForeverOutline, "حذف الكل", Tok("Danger")), Height = 38, FontSize = 13.5, FontWeight = FontWeight.Bold };
        delAll.Classes.Add("dangerOutline"); delAll.Click += (_, _) => DeleteAllAsync();
        var close = new Button { Content = BtnContent(MaterialIconKind.CloseCircleOutline, "إغلاق", Tok("TextMuted")), Height = 38, FontSize = 13.5, FontWeight = FontWeight.Bold };
        close.Classes.Add("secondary"); close.Click += (_, _) => Close();
        btns.Children.Add(merge); btns.Children.Add(delAll); btns.Children.Add(close);
        header.Children.Add(btns);

        panel.Children.Add(header);

        // شريط التحديد الكلي + حذف المحدد
        var selBar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(2, 14, 2, 0) };
        var toggles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, VerticalAlignment = VerticalAlignment.Center };
        var allC = Ui.LabeledCheck("كل الصفوف", false, out _allClasses);
        var allS = Ui.LabeledCheck("كل الفصول", false, out _allSections);
        // Changes made by UpdateSel while _suppress is set are ignored, so only user clicks select
        // or clear everything.
        _allClasses!.IsCheckedChanged += (_, _) => { if (!_suppress) ToggleAllClasses(_allClasses.IsChecked == true); };
        _allSections!.IsCheckedChanged += (_, _) => { if (!_suppress) ToggleAllSections(_allSections.IsChecked == true); };
        toggles.Children.Add(allC); toggles.Children.Add(allS);
        selBar.Children.Add(toggles);
        // Starts disabled; UpdateSel enables it and appends the count once anything is selected.
        var delSel = new Button { Content = BtnContent(MaterialIconKind.DeleteForeverOutline, "حذف المحدد", Brushes.White), Height = 38, FontSize = 13.5, FontWeight = FontWeight.Bold, IsEnabled = false };
        delSel.Classes.Add("dangerSolid"); delSel.Click += (_, _) => DeleteSelectedAsync();
        _delSel = delSel;
        Grid.SetColumn(delSel, 2);
        selBar.Children.Add(delSel);
        DockPanel.SetDock(selBar, Dock.Top);
        panel.Children.Add(selBar);

        // رأس الجدول
        var thead = new Grid { ColumnDefinitions = Cols(), Background = Tok("TableHeaderBg"), Margin = new Thickness(0, 10, 0, 0) };
        Th(thead, 1, "الصف"); Th(thead, 2, "الفصل"); Th(thead, 3, "عدد الطلاب"); Th(thead, 4, "إجراءات");
        DockPanel.SetDock(thead, Dock.Top);
        panel.Children.Add(thead);

        // تذييل يثبت الإجماليات في الأسفل
        var foot = new Border { BorderBrush = Brush.Parse("#eef0f3"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(4, 9, 4, 0), Child = _stats };
        DockPanel.SetDock(foot, Dock.Bottom);
        panel.Children.Add(foot);

        // Must stay the last child added to the panel so it takes the space between the header
        // parts and the footer.
        panel.Children.Add(new ScrollViewer { Content = _body });

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        // إطار مرفوع + شاشة معتمة (نفس ShowDialogAsync)
        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(18),
            Child = panel,
        };
        card.BoxShadow = BoxShadows.Parse("0 30 80 -20 #80000000");
        // The veil shares the grid cell with the card and copies its margin and corner radius so
        // it covers exactly the card; it starts hidden and ignores input.
        var veil = new Border
        {
            Margin = new Thickness(18),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Background = Tok("DialogVeil"),
            IsVisible = false,
            IsHitTestVisible = false,
        };
        _veil = veil;
        Content = new Grid { Children = { card, veil } };

        Opened += (_, _) => FeedbackButton.InjectHeaderIcon(this, Title ?? "—");
        // The constructor cannot await, so the first load runs in the background and the table
        // fills when it completes.
        _ = ReloadAsync();
    }

    /// <summary>
    /// Checkbox 34px, class name 1.1*, section name 1.4*, count 120px, actions 96px.
    /// </summary>
    private static ColumnDefinitions Cols() => new("34,1.1*,1.4*,120,96");

    private static void Th(Grid g, int c, string t)
    {
        var x = new TextBlock { Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextMuted"), Margin = new Thickness(14, 9) };
        Grid.SetColumn(x, c); g.Children.Add(x);
    }

    /// <summary>
    /// Selections are cleared first because ids from the previous overview may no longer exist
    /// after a rename, delete or merge.
    /// </summary>
    private async Task ReloadAsync()
    {
        _selClasses.Clear(); _selSections.Clear();
        await ApiClient.Instance.EnsureLoginAsync();
        // Any fetch failure becomes a null overview, which Build renders as the empty-state
        // message instead of throwing.
        try { _ov = await ApiClient.Instance.GetClassOverviewAsync(_stageId); } catch { _ov = null; }
        Build();
        UpdateSel();
    }

    /// <summary>
    /// Each class produces a tinted summary row followed by one row per section; checkbox states
    /// are read from the selection sets, so a rebuild keeps the current selection.
    /// </summary>
    private void Build()
    {
        _body.Children.Clear();
        // An empty or missing overview shows a hint, clears the totals and adds no rows.
        if (_ov is null || _ov.Classes.Count == 0)
        {
            _body.Children.Add(new TextBlock { Text = "لا توجد صفوف بعد. تُنشأ الصفوف والفصول تلقائياً عند استيراد الطلاب.",
                Foreground = Brush.Parse("#8a9099"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40) });
            _stats.Text = "";
            return;
        }
        foreach (var cls in _ov.Classes)
        {
            // صف المرحلة (تجميعة)
            var row = new Grid { ColumnDefinitions = Cols(), Background = Tok("GroupRowBg") };
            row.Children.Add(RowCheck(_selClasses.Contains(cls.Id), on =>
            {
                if (on) _selClasses.Add(cls.Id); else _selClasses.Remove(cls.Id);
            }));
            var l = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(14, 7) };
            l.Children.Add(new MaterialIcon { Kind = MaterialIconKind.CollectionsBookmarkOutline, Width = 17, Height = 17,
                Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
            l.Children.Add(new TextBlock { Text = cls.Name, FontWeight = FontWeight.Bold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(l, 1); row.Children.Add(l);
            // The section column of a class row shows a fixed label, since the row summarises all
            // of its sections.
            Cell(row, 2, "كل الفصول", "#94A3B8");
            // The chip shows the class's own Total field, not a sum of its section counts.
            row.Children.Add(CountChip(cls.Total, 3));
            row.Children.Add(Actions(4, () => RenameClassAsync(cls), () => DeleteClassAsync(cls)));
            _body.Children.Add(row);
            _body.Children.Add(Sep());

            foreach (var s in cls.Sections)
            {
                // A section without an id is drawn in lighter text with no checkbox and no edit or
                // delete buttons, so it can never be selected or acted on.
                int? sid = s.SectionId;
                var sr = new Grid { ColumnDefinitions = Cols() };
                if (sid is int ssid)
                {
                    // The key is built per section so each checkbox's lambda adds or removes only
                    // its own pair.
                    var key = (cls.Id, ssid);
                    sr.Children.Add(RowCheck(_selSections.Contains(key), on =>
                    {
                        if (on) _selSections.Add(key); else _selSections.Remove(key);
                    }));
                }
                var sl = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(14, 5) };
                sl.Children.Add(new TextBlock { Text = "↳", FontSize = 12, Foreground = Brush.Parse("#c2c8d0"), VerticalAlignment = VerticalAlignment.Center });
                sl.Children.Add(new TextBlock { Text = s.SectionName, Foreground = Brush.Parse(sid is null ? "#9aa1ab" : "#404650"), VerticalAlignment = VerticalAlignment.Center });
                Grid.SetColumn(sl, 2); sr.Children.Add(sl);
                var c = new Border
                {
                    Background = Brush.Parse("#eef1f5"),
                    Padding = new Thickness(9, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(14, 0, 14, 0),
                    Child = new TextBlock { Text = Ar.Num(s.Count), FontSize = 11.5, Foreground = Brush.Parse("#4a4f57") },
                };
                Grid.SetColumn(c, 3); sr.Children.Add(c);
                if (sid is int actionSid)
                {
                    int sec = actionSid;
                    // Rename needs only the section id, while delete also needs the owning class
                    // to call RemoveSectionFromClassAsync and to word the confirmation.
                    sr.Children.Add(Actions(4, () => RenameSectionAsync(sec, s.SectionName), () => DeleteSectionAsync(cls, sec, s.SectionName)));
                }
                _body.Children.Add(sr);
                _body.Children.Add(Sep());
            }
        }
        // For classes with totals 30 and 25 whose sections have ids {1, 2, null} and {3}, this
        // gives 2 classes, 3 sections and 55 students; sections without an id are not counted.
        int total = _ov.Classes.Sum(c => c.Total), sections = _ov.Classes.SelectMany(c => c.Sections).Count(s => s.SectionId is not null);
        // The unassigned part is appended only when the overview reports more than zero students
        // without a class.
        _stats.Text = $"{Ar.Num(_ov.Classes.Count)} صف · {Ar.Num(sections)} فصل · {Ar.Num(total)} طالب"
            + (_ov.Unassigned > 0 ? $" · {Ar.Num(_ov.Unassigned)} بلا صف" : "");
    }

    /// <summary>
    /// IsChecked is set in the initializer before the handler is attached, so building a row never
    /// triggers the callback; later user clicks update the set and then refresh the button and
    /// select-all state.
    /// </summary>
    private Control RowCheck(bool isChecked, Action<bool> set)
    {
        var cb = new CheckBox { IsChecked = isChecked, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        cb.IsCheckedChanged += (_, _) => { if (_suppress) return; set(cb.IsChecked == true); UpdateSel(); };
        Grid.SetColumn(cb, 0);
        return cb;
    }

    /// <summary>
    /// Looks up a theme resource on the application; a missing key or a non-brush value falls back
    /// to gray instead of failing.
    /// </summary>
    private static IBrush Tok(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;

    private static Control BtnContent(MaterialIconKind kind, string text, IBrush iconColor)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(new MaterialIcon { Kind = kind, Width = 16, Height = 16, Foreground = iconColor, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }

    private static Control Sep() => new Border { Height = 1, Background = Tok("RowDivider") };

    private static Control CountChip(int n, int col)
    {
        var b = new Border { Background = Tok("CountChipBg"), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 2),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(14, 0),
            Child = new TextBlock { Text = Ar.Num(n), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Tok("CountChipText") } };
        Grid.SetColumn(b, col); return b;
    }

    private static void Cell(Grid g, int col, string text, string color, bool bold = false)
    {
        var t = new TextBlock { Text = text, FontSize = 13, Foreground = Brush.Parse(color), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 5), FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal };
        Grid.SetColumn(t, col); g.Children.Add(t);
    }

    /// <summary>
    /// Callers pass lambdas that call async methods, so the returned Tasks are dropped and each
    /// edit or delete runs without being awaited.
    /// </summary>
    private static Control Actions(int col, Action edit, Action del)
    {
        var ic = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0) };
        var be = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.PencilOutline, Width = 16, Height = 16, Foreground = Tok("BrandPrimary") }, Classes = { "rowic" } };
        be.Click += (_, _) => edit();
        var bd = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.DeleteForeverOutline, Width = 16, Height = 16, Foreground = Tok("Danger") }, Classes = { "rowic" } };
        bd.Click += (_, _) => del();
        ic.Children.Add(be); ic.Children.Add(bd);
        Grid.SetColumn(ic, col); return ic;
    }

    /// <summary>
    /// Turning on adds every class id and turning off clears the whole set; the table is then
    /// rebuilt so each row checkbox reflects the set.
    /// </summary>
    private void ToggleAllClasses(bool on)
    {
        if (_ov is not null)
        {
            if (on) foreach (var c in _ov.Classes) _selClasses.Add(c.Id);
            else _selClasses.Clear();
        }
        Build();
        UpdateSel();
    }

    /// <summary>
    /// Only sections with an id are added, matching the rows that actually show a checkbox.
    /// </summary>
    private void ToggleAllSections(bool on)
    {
        if (_ov is not null)
        {
            if (on)
            {
                foreach (var c in _ov.Classes)
                    foreach (var s in c.Sections)
                        if (s.SectionId is int sid) _selSections.Add((c.Id, sid));
            }
            else _selSections.Clear();
        }
        Build();
        UpdateSel();
    }

    /// <summary>
    /// The select-all boxes are checked only when at least one selectable item exists and the set
    /// size equals it; for example, 3 classes with 3 selected checks "all classes", while 0 classes
    /// leaves it unchecked.
    /// </summary>
    private void UpdateSel()
    {
        // Classes and sections are counted together, so 2 sections and 1 class label the button
        // with 3.
        int n = _selClasses.Count + _selSections.Count;
        if (_delSel is not null)
        {
            _delSel.IsEnabled = n > 0;
            _delSel.Content = n > 0 ? "حذف المحدد (" + Ar.Num(n) + ")" : "حذف المحدد";
        }
        // The section total repeats Build's rule of counting only sections that have an id, so a
        // full section selection can match it.
        int totalClasses = _ov?.Classes.Count ?? 0;
        int totalSections = _ov?.Classes.SelectMany(c => c.Sections).Count(s => s.SectionId is not null) ?? 0;
        _suppress = true;
        if (_allClasses is not null) _allClasses.IsChecked = totalClasses > 0 && _selClasses.Count == totalClasses;
        if (_allSections is not null) _allSections.IsChecked = totalSections > 0 && _selSections.Count == totalSections;
        _suppress = false;
    }

    /// <summary>
    /// A cancelled, blank or unchanged name returns before any API call, so no reload happens.
    /// </summary>
    private async Task RenameClassAsync(ClassOverviewDto c)
    {
        var dlg = new InputDialog("تعديل الصف", "اسم الصف", c.Name);
        var name = await dlg.ShowDialog<string?>(this);
        if (string.IsNullOrWhiteSpace(name) || name == c.Name) return;
        await ApiClient.Instance.UpdateClassAsync(c.Id, name, _stageId);
        await ReloadAsync();
    }

    /// <summary>
    /// Same flow as class rename, but the section is identified by its id alone with no stage.
    /// </summary>
    private async Task RenameSectionAsync(int sectionId, string current)
    {
        var dlg = new InputDialog("تعديل الفصل", "اسم الفصل", current);
        var name = await dlg.ShowDialog<string?>(this);
        if (string.IsNullOrWhiteSpace(name) || name == current) return;
        await ApiClient.Instance.UpdateSectionAsync(sectionId, name);
        await ReloadAsync();
    }

    /// <summary>
    /// The veil is hidden in finally, so it disappears even if showing the dialog throws.
    /// </summary>
    private async Task<bool> ConfirmVeiledAsync(ConfirmDeleteDialog dlg)
    {
        _veil!.IsVisible = true;
        try { return await dlg.ShowDialog<bool>(this); }
        finally { _veil!.IsVisible = false; }
    }

    private async Task DeleteClassAsync(ClassOverviewDto c)
    {
        // The extra warning appears only when students are attached to the class.
        var dlg = new ConfirmDeleteDialog(c.Name,
            "سيُحذف هذا الصف وجميع ارتباطاته نهائياً، ولا يمكن التراجع عن هذا الإجراء.",
            warning: c.Total > 0 ? "يرتبط بهذا الصف " + Ar.Num(c.Total) + " طالباً سيبقَون دون صف (لا تُحذف بياناتهم)." : null);
        if (!await ConfirmVeiledAsync(dlg)) return;
        await ApiClient.Instance.RemoveClassAsync(c.Id);
        await ReloadAsync();
    }

    private async Task DeleteSectionAsync(ClassOverviewDto c, int sectionId, string sectionName)
    {
        // The student count is looked up again from the class's section list, defaulting to 0 when
        // no section matches, which also drops the warning.
        int count = c.Sections.FirstOrDefault(s => s.SectionId == sectionId)?.Count ?? 0;
        var dlg = new ConfirmDeleteDialog("الفصل " + sectionName,
            "سيُحذف هذا الفصل من «" + c.Name + "» نهائياً، ولا يمكن التراجع عن هذا الإجراء.",
            warning: count > 0 ? "يرتبط بهذا الفصل " + Ar.Num(count) + " طالباً سيبقَون في صفهم دون فصل." : null);
        if (!await ConfirmVeiledAsync(dlg)) return;
        await ApiClient.Instance.RemoveSectionFromClassAsync(c.Id, sectionId);
        await ReloadAsync();
    }

    private async Task DeleteSelectedAsync()
    {
        // Captured before the dialog so the confirmation wording matches what will be deleted.
        int nCls = _selClasses.Count, nSec = _selSections.Count;
        if (nCls + nSec == 0) return;
        var items = new System.Collections.Generic.List<string>();
        if (nSec > 0) items.Add(Ar.Num(nSec) + " فصل");
        if (nCls > 0) items.Add(Ar.Num(nCls) + " صف");
        // With 2 sections and 1 class the title joins the parts with the conjunction, sections
        // first, then classes.
        var dlg = new ConfirmDeleteDialog(string.Join(" و ", items),
            "يبقى الطلاب دون صف/فصل (لا تُحذف بياناتهم)، ولا يمكن التراجع عن هذا الإجراء.");
        if (!await ConfirmVeiledAsync(dlg)) return;
        var loading = new LoadingDialog("جارٍ الحذف", "جارٍ حذف العناصر المحدّدة…");
        loading.Show(this);
        try
        {
            // الفصول أولاً ثم الصفوف.
            foreach (var (c, s) in _selSections.ToList())
            {
                await ApiClient.Instance.RemoveSectionFromClassAsync(c, s);
            }
            foreach (var id in _selClasses.ToList())
            {
                await ApiClient.Instance.RemoveClassAsync(id);
            }
        }
        finally { loading.Close(); }
        await ReloadAsync();
    }

    private async Task MergeAsync()
    {
        // Without any class there is nothing to merge, so the dialog is not opened.
        if (_ov is null || _ov.Classes.Count == 0) return;
        var dlg = new MergeSectionsDialog(_ov.Classes);
        if (!await dlg.ShowDialog<bool>(this)) return;
        // The merge call is made only when the dialog supplied a class, a target section and at
        // least one source section; otherwise nothing changes and no reload happens.
        if (dlg.ResultClassId is int cid && dlg.ResultToSectionId is int toSid && dlg.ResultFromSectionIds.Count > 0)
        {
            await ApiClient.Instance.MergeSectionsAsync(cid, dlg.ResultFromSectionIds, toSid);
            await ReloadAsync();
        }
    }

    // حذف كل الصفوف والفصول دفعة واحدة — يتطلب موافقة صريحة.
    private async Task DeleteAllAsync()
    {
        const string title1 = "كل الصفوف والفصول";
        var dlg = new ConfirmDeleteDialog(title1,
            "سيُحذف كل الصفوف والفصول في هذه المرحلة نهائياً، ولا يمكن التراجع عن هذا الإجراء.",
            warning: "يبقى جميع الطلاب دون صف أو فصل (لا تُحذف بياناتهم).",
            confirmText: "نعم، احذف الكل");
        if (!await ConfirmVeiledAsync(dlg)) return;
        // Deletes everything for the stage captured at construction, not per class, and then
        // reloads to show the empty state.
        await ApiClient.Instance.DeleteAllClassesAsync(_stageId);
        await ReloadAsync();
    }
}
