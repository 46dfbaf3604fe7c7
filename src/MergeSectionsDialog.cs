/*
 * Shows a borderless modal form in which the user picks a class, ticks the sections to merge and
 * chooses a target section. When the form closes with true, those choices are returned through the
 * Result properties. Choosing a class rebuilds the checkbox rows, which rebuilds the target list,
 * which refreshes the hint. Ticking a box or changing the target only refreshes the hint.
 * UpdateHint sets both the hint text and the merge button's enabled state from the current ticks
 * and target, and Commit checks a matching condition again before closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MidaLix.Services;
using Material.Icons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidaLix.Views;

/// <summary>يدمج فصولًا مختارة داخل فصل واحد.</summary>
public class MergeSectionsDialog : FormDialog
{
    private IDisposable? _scrim;

    /// <summary>
    /// Looks up a brush by key in the application's resources. Gray is used when there is no
    /// current application, the key is missing or the resource is not a brush.
    /// </summary>
    private static IBrush Tok(string k)
        => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// The three result properties are assigned only in Commit, just before Close(true). After a
    /// cancel they keep null and an empty list.
    /// </summary>
    public int? ResultClassId { get; private set; }
    public List<int> ResultFromSectionIds { get; private set; } = new();
    public int? ResultToSectionId { get; private set; }

    private readonly List<ClassOverviewDto> _classes;
    private readonly ComboBox _cmbClass;
    private readonly StackPanel _sectionsBox;
    private readonly ComboBox _cmbTarget;
    private readonly TextBlock _hint;
    private readonly Button _merge;
    /// <summary>
    /// Holds one entry for each listed section: its checkbox, its id and its student count.
    /// UpdateHint uses these entries to sum counts without going back to the class data.
    /// </summary>
    private readonly List<(CheckBox Check, int SectionId, int Count)> _checks = new();

    public MergeSectionsDialog(List<ClassOverviewDto> classes)
    {
        _classes = classes;
        Title = "دمج الفصول";
        Width = 460; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        ComboBox Combo() => new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10),
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center,
        };
        _cmbClass = Combo();
        foreach (var c in classes) _cmbClass.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c });
        _cmbTarget = Combo();
        _sectionsBox = new StackPanel();
        _hint = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        _merge = new Button { Classes = { "primary" }, Content = "دمج", Height = 44, Padding = new Thickness(18, 0) };
        var cancel = new Button { Classes = { "secondary" }, Content = "إلغاء", Height = 44, Padding = new Thickness(18, 0) };

        var stack = new StackPanel { Margin = new Thickness(22, 20), Spacing = 14 };
        stack.Children.Add(new TextBlock { Text = "دمج الفصول", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        stack.Children.Add(new TextBlock { Text = "انقل طلاب الفصول المحدّدة إلى فصل واحد داخل الصف نفسه.", FontSize = 13.5, Foreground = Tok("TextMuted"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(Field("الصف", _cmbClass));
        stack.Children.Add(Field("الفصول المراد دمجها", new Border
        {
            BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Child = new ScrollViewer { MaxHeight = 240, Content = _sectionsBox },
        }));
        stack.Children.Add(Field("الفصل الهدف", _cmbTarget));
        stack.Children.Add(_hint);
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left };
        btns.Children.Add(_merge); btns.Children.Add(cancel);
        stack.Children.Add(btns);

        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"), Child = stack
        };

        _merge.Click += OnConfirm;
        cancel.Click += OnCancel;
        KeyDown += OnKey;
        // FormDialog already dims the owner, so OnOpened/OnClosed stay unwired.
        _cmbClass.SelectedIndex = classes.Count > 0 ? 0 : -1;
        BuildSections();
        _cmbClass.SelectionChanged += OnClassChanged;
        _cmbTarget.SelectionChanged += OnTargetChanged;
    }

    private static Control Field(string label, Control input)
    {
        var p = new StackPanel { Spacing = 5 };
        p.Children.Add(new TextBlock
        {
            Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = Tok("TextSecondary"),
        });
        p.Children.Add(input);
        return p;
    }

    /// <summary>
    /// Null when no class is selected, for example when the class list passed in is empty.
    /// </summary>
    private ClassOverviewDto? Current =>
        (_cmbClass.SelectedItem as ComboBoxItem)?.Tag as ClassOverviewDto;

    private void BuildSections()
    {
        // Clears both the tuple list and the visual rows so that ticks from the previously shown
        // class cannot reach the hint or the result.
        _checks.Clear();
        _sectionsBox.Children.Clear();

        var cls = Current;
        // Sections without an id are left out because every merge entry needs one. This filter is
        // what makes the later SectionId! unwrap hold.
        var sections = cls?.Sections.Where(s => s.SectionId != null).ToList() ?? new();

        // With nothing to merge, only the message is shown. BuildTarget still runs and leaves the
        // target empty, which keeps the merge button disabled.
        if (sections.Count == 0)
            _sectionsBox.Children.Add(new TextBlock
            {
                Text = "لا توجد فصول قابلة للدمج في هذا الصف.",
                FontSize = 12, Foreground = Tok("TextFaint"),
                Margin = new Avalonia.Thickness(12, 12),
            });

        foreach (var sc in sections)
        {
            // Every section starts ticked, so a newly loaded class proposes merging all of its
            // sections into the chosen target.
            var check = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center };

            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Avalonia.Thickness(12, 7),
            };
            row.Children.Add(check);
            var nameTb = new TextBlock
            {
                Text = sc.SectionName,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(nameTb, 1);
            row.Children.Add(nameTb);
            var countTb = new TextBlock
            {
                Text = $"{Ar.Num(sc.Count)} طالب",
                FontSize = 12, Foreground = Tok("TextFaint"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(countTb, 2);
            row.Children.Add(countTb);

            // Any change to a tick re-evaluates the hint and the merge button.
            check.IsCheckedChanged += (_, _) => UpdateHint();
            _checks.Add((check, sc.SectionId!.Value, sc.Count));
            _sectionsBox.Children.Add(row);
            // A one-pixel divider follows each row, including the last one.
            _sectionsBox.Children.Add(new Border { Height = 1, Background = Tok("RowDivider") });
        }

        // The target list depends on the class just loaded, so it is rebuilt after the sections.
        BuildTarget();
    }

    private void BuildTarget()
    {
        // الفصل الهدف: كل فصول الصف (شاملاً المحدَّدة كمصدر أيضًا — الفصل
        // المحدَّد للمصدر قد يُختار هدفًا، فيُتجاهل داخليًا عند التنفيذ).
        var prevSection = (_cmbTarget.SelectedItem as ComboBoxItem)?.Tag as int?;
        // The previous target id is read before the list is cleared. If the new list still
        // contains that id, it stays selected; otherwise the first entry is picked. For example, a
        // previous target id of 12 that is absent from the new class falls back to index 0.
        _cmbTarget.Items.Clear();
        var cls = Current;
        if (cls != null)
            foreach (var sc in cls.Sections.Where(s => s.SectionId != null))
                _cmbTarget.Items.Add(new ComboBoxItem { Content = sc.SectionName, Tag = sc.SectionId!.Value });

        int sel = 0;
        for (int i = 0; i < _cmbTarget.Items.Count; i++)
            if ((_cmbTarget.Items[i] as ComboBoxItem)?.Tag as int? == prevSection) { sel = i; break; }
        // An index of -1 leaves no target when the class has no sections with ids.
        _cmbTarget.SelectedIndex = _cmbTarget.Items.Count > 0 ? sel : -1;

        UpdateHint();
    }

    private void UpdateHint()
    {
        var toId = (_cmbTarget.SelectedItem as ComboBoxItem)?.Tag as int?;
        var cls = Current;

        // The target is excluded from the sources even when it is ticked. Example: sections of 10,
        // 5 and 7 students are all ticked and the 5-student one is the target. That gives two
        // sources totalling 17, so the hint names 17 students and two sections to delete.
        var from = _checks.Where(x => x.Check.IsChecked == true && x.SectionId != toId).ToList();
        // Merging needs a target and at least one other ticked section. Ticking only the target
        // itself leaves the button disabled.
        bool ok = toId != null && from.Count >= 1;
        _merge.IsEnabled = ok;

        if (!ok)
        {
            _hint.Text = "حدّد فصلاً واحداً على الأقل، واختر فصلاً هدفاً مختلفاً عنه.";
            _hint.Foreground = Tok("WarnIcon");
            return;
        }
        // An empty name is shown if the target id cannot be found among the class's sections.
        var toName = cls?.Sections.FirstOrDefault(s => s.SectionId == toId)?.SectionName ?? "";
        int total = from.Sum(x => x.Count);
        _hint.Text = $"سيُدمج {Ar.Num(total)} طالباً في «{toName}»، وتُحذف {Ar.Num(from.Count)} فصلاً.";
        _hint.Foreground = Tok("BrandPrimary");
    }

    private void Commit()
    {
        // Unlike in UpdateHint, a ticked target is not filtered out here, so ResultFromSectionIds
        // can include the target id.
        var from = _checks.Where(x => x.Check.IsChecked == true).Select(x => x.SectionId).ToList();
        var toId = (_cmbTarget.SelectedItem as ComboBoxItem)?.Tag as int?;
        // Requires a target, a selected class and at least one ticked id that differs from the
        // target. If any of these fail, the dialog stays open and no result is set.
        if (toId == null || Current == null || !from.Any(id => id != toId)) return;

        ResultClassId = Current.Id;
        ResultToSectionId = toId;
        ResultFromSectionIds = from;
        Close(true);
    }

    private void OnConfirm(object? sender, RoutedEventArgs e) => Commit();
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
    private void OnClassChanged(object? sender, SelectionChangedEventArgs e) => BuildSections();
    private void OnTargetChanged(object? sender, SelectionChangedEventArgs e) => UpdateHint();

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Escape closes the dialog with false, the same result as the cancel button.
        if (e.Key == Key.Escape) { Close(false); return; }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (Owner is Window w) _scrim = Modal.AttachScrim(w);
    }
    private void OnClosed(object? sender, EventArgs e)
    {
        _scrim?.Dispose();
        _scrim = null;
    }
}
