/*
 * Shows the responses and statistics for one form in a two-tab view, with data fetched through the
 * shared ApiClient instance. The constructor builds every control first, which assigns the filter,
 * row, stats and count fields, and then starts LoadAll. LoadAll logs in, fills the class list, and
 * then loads responses and stats in that order. The filter controls feed LoadResponses, which
 * replaces _data and redraws the rows. Export reads the same filters again and writes a PDF or
 * Excel file through TableExport, while static helpers build labelled fields, grid cells, icon
 * labels and bar cards from theme resources.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading.Tasks; using Avalonia; using Avalonia.Controls; using Avalonia.Media; using MidaLix.Services; using Material.Icons; using Material.Icons.Avalonia; using Avalonia.Platform.Storage;
namespace MidaLix.Views;
public class FormResultsView : UserControl
{
    readonly int _formId;
    readonly string _title;
    /// <summary>
    /// Holds the last loaded response page. It starts as an empty object so the Total check in
    /// Export and the render helpers have something to read before the first load finishes.
    /// </summary>
    FormResponsesDto _data = new();
    List<ClassDto> _classes = new();
    /// <summary>
    /// These null! fields are assigned by BuildResponses and BuildStats, which run inside the
    /// constructor's Build call, so they are set before LoadAll or any click handler reads them.
    /// </summary>
    TextBox _name = null!;
    ComboBox _class = null!;
    ComboBox _status = null!;
    TextBox _section = null!;
    StackPanel _rows = null!;
    Panel _stats = null!;
    TextBlock _count = null!;
    /// <summary>
    /// Build must come before LoadAll because LoadAll reads _class, _name, _section, _status, _rows
    /// and _stats. The returned task is discarded, so the constructor returns while loading goes
    /// on.
    /// </summary>
    public FormResultsView(int formId, string title) { _formId = formId; _title = title; Content = Build(); _ = LoadAll(); }
    /// <summary>
    /// Hosts this view as the content of a new right-to-left window centered on owner. The returned
    /// task completes when that modal window closes.
    /// </summary>
    public Task ShowAsWindow(Window owner)
    {
        var w = new Window { Title = "نتائج النموذج", Width = 1040, Height = 720, Content = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = Avalonia.Media.FlowDirection.RightToLeft, FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik"), Background = Brushes.White };
        return w.ShowDialog(owner);
    }

    /// <summary>
    /// Responses is the first tab and statistics the second. Each builder also assigns the fields
    /// that its own tab uses.
    /// </summary>
    Control Build()
    {
        var tabs = new TabControl { Margin = new Avalonia.Thickness(10, 6) };
        tabs.Items.Add(new TabItem { Header = "الردود", Content = BuildResponses() });
        tabs.Items.Add(new TabItem { Header = "الإحصائيات", Content = BuildStats() });
        return tabs;
    }

    Control BuildResponses()
    {
        var dock = new DockPanel { Margin = new Avalonia.Thickness(14, 12) };
        var top = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 0, 0, 10) }; top.Children.Add(new TextBlock { Text = _title, Classes = { "h1" } }); DockPanel.SetDock(top, Dock.Top); dock.Children.Add(top);

        var filters = new WrapPanel { Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        _name = new TextBox { Width = 160, Height = 34, Watermark = "اسم الطالب", VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _class = new ComboBox { Width = 140, Height = 34, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // The "all classes" item has a null Tag, which LoadResponses turns into no class filter.
        // LoadAll appends one item per class, with the class Id as its Tag.
        _class.Items.Add(new ComboBoxItem { Content = "كل الصفوف", Tag = null }); _class.SelectedIndex = 0;
        _section = new TextBox { Width = 90, Height = 34, Watermark = "الفصل", VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _status = new ComboBox { Width = 120, Height = 34, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // The status Tags are null, "responded" and "pending", and the selected Tag is passed on
        // unchanged as the status filter.
        _status.Items.Add(new ComboBoxItem { Content = "الكل", Tag = null }); _status.Items.Add(new ComboBoxItem { Content = "ردّ", Tag = "responded" }); _status.Items.Add(new ComboBoxItem { Content = "لم يردّ", Tag = "pending" }); _status.SelectedIndex = 0;
        // Filters take effect only when this button is clicked; editing a box or changing a combo
        // does not reload anything.
        var btn = new Button { Classes = { "cta" }, Content = "عرض", Height = 34, Margin = new Avalonia.Thickness(2, 0) }; btn.Click += async (_, _) => await LoadResponses();
        // The button is wrapped by Field with a blank label so it lines up vertically with the
        // labelled inputs.
        foreach (var c in new Control[] { Field("الاسم", _name), Field("الصف", _class), Field("الفصل", _section), Field("الحالة", _status), Field(" ", btn) }) filters.Children.Add(c);
        DockPanel.SetDock(filters, Dock.Top); dock.Children.Add(filters);

        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 0, 0, 8) };
        var xls = new Button { Classes = { "cta" }, Content = IconLabel(MaterialIconKind.MicrosoftExcel, "تصدير Excel", Brushes.White) };
        xls.Click += async (_, _) => await Export("xlsx");
        var pdf = new Button { Content = IconLabel(MaterialIconKind.Printer, "طباعة PDF", Res("TextMuted")), Background = Brushes.White, BorderBrush = Avalonia.Media.Brush.Parse("#e9ebef"), BorderThickness = new Avalonia.Thickness(1) };
        pdf.Click += async (_, _) => await Export("pdf");
        // RenderResponses fills this with the server-reported Total, which can differ from the
        // number of rows drawn.
        _count = new TextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Avalonia.Media.Brush.Parse("#2f6fed"), Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        actions.Children.Add(xls); actions.Children.Add(pdf); actions.Children.Add(_count);
        DockPanel.SetDock(actions, Dock.Top); dock.Children.Add(actions);

        var card = new Border { Classes = { "card" } };
        _rows = new StackPanel();
        // Each form field adds a 140-wide column, so wide forms rely on this horizontal scrolling.
        card.Child = new ScrollViewer { Content = _rows, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        dock.Children.Add(card);
        return dock;
    }

    Control BuildStats()
    {
        // Stat cards are laid out two per row, and LoadStats clears and refills this grid.
        _stats = new Avalonia.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Avalonia.Thickness(14, 12) };
        return new ScrollViewer { Content = _stats };
    }

    /// <summary>
    /// The login must finish before any data call. Classes load before responses so the class combo
    /// has its items, and stats load last.
    /// </summary>
    async Task LoadAll()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        _classes = await ApiClient.Instance.GetClassesAsync();
        foreach (var c in _classes) _class.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
        await LoadResponses();
        await LoadStats();
    }

    async Task LoadResponses()
    {
        // The as int? cast gives null for the "all" item's null Tag, which means no class filter.
        var classId = (_class.SelectedItem as ComboBoxItem)?.Tag as int?;
        var status = (_status.SelectedItem as ComboBoxItem)?.Tag as string;
        // Blank section text becomes null and any other text is trimmed, while the name text is
        // passed exactly as typed.
        _data = await ApiClient.Instance.GetFormResponsesAsync(_formId, _name.Text, classId,
            string.IsNullOrWhiteSpace(_section.Text) ? null : _section.Text.Trim(), status, 3000);
        RenderResponses();
    }

    /// <summary>
    /// There are five fixed headers, followed by one per form field in _data.Fields order. ColsSpec
    /// must yield the same number of widths.
    /// </summary>
    string[] Headers() => new[] { "التاريخ", "الطالب", "الصف", "الفصل", "الحالة" }.Concat(_data.Fields.Select(f => f.Label)).ToArray();
    /// <summary>
    /// Each field adds one 140 column after the five fixed widths. For example, with 2 fields the
    /// spec is "110,150,80,70,70,140,140", giving seven columns for seven headers.
    /// </summary>
    string ColsSpec() { var n = _data.Fields.Count; return "110,150,80,70,70" + string.Concat(Enumerable.Repeat(",140", n)); }

    void RenderResponses()
    {
        // Clearing first makes each render replace the previous header and rows instead of
        // appending to them.
        _rows.Children.Clear();
        _count.Text = "عدد النتائج: " + Ar.Num(_data.Total);
        var cols = ColsSpec();
        var head = new Grid { Margin = new Avalonia.Thickness(14, 7), ColumnDefinitions = new ColumnDefinitions(cols) };
        var hdr = Headers();
        for (int i = 0; i < hdr.Length; i++) { var t = new TextBlock { Text = hdr[i], Classes = { "th" } }; Grid.SetColumn(t, i); head.Children.Add(t); }
        _rows.Children.Add(new Border { Background = Res("AppBg"), BorderBrush = Res("Line"), BorderThickness = new Avalonia.Thickness(0, 0, 0, 1), Child = head });

        // When there are no items, only the header row and this centered message are shown.
        if (_data.Items.Count == 0)
        { _rows.Children.Add(new TextBlock { Text = "لا توجد ردود مطابقة.", Foreground = Res("Sub"), Margin = new Avalonia.Thickness(0, 40), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center }); return; }

        foreach (var r in _data.Items)
        {
            var row = new Grid { Margin = new Avalonia.Thickness(14, 6), ColumnDefinitions = new ColumnDefinitions(cols) };
            // A null SubmittedAt shows a dash. Otherwise the value is converted to local time
            // before Ui.HijriDate formats it.
            Cell(row, r.SubmittedAt?.ToLocalTime() is { } d ? Ui.HijriDate(d) : "—", 0, Res("Muted"));
            Cell(row, r.StudentName ?? "—", 1);
            Cell(row, r.ClassName ?? "", 2, Res("Muted"));
            Cell(row, r.Section ?? "", 3, Res("Muted"));
            // The badge background, text and text colour all switch on Responded.
            var badge = new Border { Background = Avalonia.Media.Brush.Parse(r.Responded ? "#e7f8ef" : "#fff4e5"), CornerRadius = new CornerRadius(4), Padding = new Avalonia.Thickness(8, 2), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = new TextBlock { Text = r.Responded ? "ردّ" : "لم يردّ", FontSize = 11, Foreground = Avalonia.Media.Brush.Parse(r.Responded ? "#1fb86a" : "#b06a00") } };
            Grid.SetColumn(badge, 4); row.Children.Add(badge);
            // Answers are looked up by field Id, and a missing key leaves ans null, which shows as
            // an empty cell. Column 5 + i places the answers after the five fixed columns.
            for (int i = 0; i < _data.Fields.Count; i++)
            { r.Answers.TryGetValue(_data.Fields[i].Id, out var ans); Cell(row, ans ?? "", 5 + i); }
            _rows.Children.Add(row);
            _rows.Children.Add(new Border { Height = 1, Background = Res("LineSoft") });
        }
    }

    async Task LoadStats()
    {
        var s = await ApiClient.Instance.GetFormStatsAsync(_formId);
        _stats.Children.Clear();
        // The rate is guarded against zero Sent. For example, Responded 30 of Sent 40 gives 0.75,
        // which shows as 75 percent in the header, while Sent 0 gives 0.
        double rate = s.Sent > 0 ? (double)s.Responded / s.Sent : 0;
        // The rate card gets a single row whose count is Responded and whose total is Sent, so its
        // bar and header percentage agree.
        _stats.Children.Add(BarBlock("نسبة الاستجابة", [("ردّ " + Ar.Num(s.Responded) + " من " + Ar.Num(s.Sent), s.Responded, s.Sent)], rate));
        foreach (var f in s.Fields)
        {
            // Each option's share is taken from the field's summed counts. For example, option
            // counts 3 and 1 give a total of 4 and bars of 75% and 25%.
            int total = f.Options.Sum(o => o.Count);
            var rows = f.Options.Select(o => (o.Label, o.Count, total)).ToList();
            _stats.Children.Add(BarBlock(f.Label, rows));
        }
        // When there are no choice fields, this message appears after the response-rate card.
        if (s.Fields.Count == 0) _stats.Children.Add(new TextBlock { Text = "لا توجد حقول اختيار لعرض إحصائياتها.", Foreground = Res("Sub"), Margin = new Avalonia.Thickness(0, 10) });
    }

    /// <summary>
    /// headerPct is a fraction, usually between 0 and 1, shown rounded as a percentage at the right
    /// of the header. Field cards omit it.
    /// </summary>
    static Control BarBlock(string title, List<(string Label, int Count, int Total)> rows, double? headerPct = null)
    {
        var sp = new StackPanel { Spacing = 8 };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 13 });
        if (headerPct is { } hp) { var others = new TextBlock { Text = Ar.Num((int)Math.Round(hp * 100)) + "٪", Foreground = Avalonia.Media.Brush.Parse("#5b6472") }; Grid.SetColumn(others, 1); head.Children.Add(others); }
        sp.Children.Add(head);
        foreach (var (label, count, total) in rows)
        {
            // A zero total gives 0 instead of dividing by zero.
            double pct = total > 0 ? (double)count / total : 0;
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*,70") };
            var l = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var track = new Border { Height = 12, CornerRadius = new CornerRadius(6), Background = Avalonia.Media.Brush.Parse("#eef1f6"), ClipToBounds = true, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var grid = new Grid();
            // The fill width comes from two star columns weighted pct and 1 - pct. For pct 0.25
            // the weights are 0.25 and 0.75, so the fill covers a quarter of the track. The 0.0001
            // floor keeps both weights positive, so 0 and 1 give a nearly empty and a nearly full
            // bar.
            grid.ColumnDefinitions.Add(new ColumnDefinition(Math.Max(0.0001, pct), GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(Math.Max(0.0001, 1 - pct), GridUnitType.Star));
            var fill = new Border { CornerRadius = new CornerRadius(6), Background = Avalonia.Media.Brush.Parse("#2f6fed") };
            Grid.SetColumn(fill, 0); grid.Children.Add(fill); track.Child = grid;
            Grid.SetColumn(track, 1);
            var cnt = new TextBlock { Text = Ar.Num(count) + " · " + Ar.Num((int)Math.Round(pct * 100)) + "٪", FontSize = 11, Foreground = Avalonia.Media.Brush.Parse("#5b6472"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            Grid.SetColumn(cnt, 2);
            line.Children.Add(l); line.Children.Add(track); line.Children.Add(cnt);
            sp.Children.Add(line);
        }
        return new Border { Classes = { "card" }, Padding = new Avalonia.Thickness(14, 12), Margin = new Avalonia.Thickness(8), Child = sp };
    }

    async Task Export(string ext)
    {
        // The owning window is needed for the save picker and dialogs, so the export stops
        // silently without one.
        var top = TopLevel.GetTopLevel(this) as Window; if (top == null) return;
        // This checks the Total from the last loaded _data, not from the filter values as they
        // stand now.
        if (_data.Total == 0) { await Info("لا بيانات", "لا توجد ردود لتصديرها."); return; }
        // The query runs again with the current filter controls and 500000 as the last argument,
        // where LoadResponses passes 3000. Headers and rows come from this result, not from _data.
        var full = await ApiClient.Instance.GetFormResponsesAsync(_formId, _name.Text, (_class.SelectedItem as ComboBoxItem)?.Tag as int?, string.IsNullOrWhiteSpace(_section.Text) ? null : _section.Text.Trim(), (_status.SelectedItem as ComboBoxItem)?.Tag as string, 500000);
        string[] headers = new[] { "التاريخ", "الطالب", "الصف", "الفصل", "الحالة" }.Concat(full.Fields.Select(f => f.Label)).ToArray();
        var rows = full.Items.Select(r =>
        {
            // Missing values become empty strings here, whereas the screen shows a dash for a
            // missing date or student name.
            var a = new[] { r.SubmittedAt?.ToLocalTime() is { } d ? Ui.HijriDate(d) : "", r.StudentName ?? "", r.ClassName ?? "", r.Section ?? "", r.Responded ? "ردّ" : "لم يردّ" };
            // Answers follow the field order, with an empty string wherever a field has no answer.
            return a.Concat(full.Fields.Select(f => r.Answers.TryGetValue(f.Id, out var x) ? x : ""))
                    .ToArray();
        }).ToList();
        var title = "نتائج: " + _title;
        // Exceptions from writing or opening the file are shown in an Info dialog with their
        // message. The data fetch above sits outside this try block.
        try
        {
            if (ext == "pdf")
            {
                // The PDF goes to a uniquely named temp file and is written in landscape on a
                // worker thread. It is then opened with the shell's default application, without
                // any save dialog.
                var tmp = Path.Combine(Path.GetTempPath(), $"form-results_{Guid.NewGuid():N}.pdf");
                await Task.Run(() => TableExport.Pdf(tmp, title, headers, rows, landscape: true));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp) { UseShellExecute = true });
                return;
            }
            var file = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "حفظ", SuggestedFileName = "نتائج-النموذج.xlsx", DefaultExtension = "xlsx",
                FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
            });
            // A cancelled picker, or a storage item with no local path, gives null and ends the
            // export quietly.
            var path = file?.TryGetLocalPath();
            if (path == null) return;
            // The workbook is written off the UI thread and then opened with the shell's default
            // application.
            await Task.Run(() => TableExport.Xlsx(path, title, headers, rows)); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { await Info("تعذّر التصدير", ex.Message); }
    }

    /// <summary>
    /// Stacks a small grey label above the input, with a right margin that spaces the filters
    /// apart.
    /// </summary>
    static Control Field(string label, Control input) { var p = new StackPanel { Spacing = 3, Margin = new Avalonia.Thickness(0, 0, 8, 0) }; p.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Avalonia.Media.Brush.Parse("#8a9099") }); p.Children.Add(input); return p; }

    static void Cell(Grid g, string text, int col, IBrush? fg = null)
    {
        // Cells wrap onto at most two lines instead of trimming with an ellipsis.
        var t = new TextBlock { Text = text, FontSize = 12.5, Foreground = fg ?? Res("Ink"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxLines = 2, TextTrimming = Avalonia.Media.TextTrimming.None };
        Grid.SetColumn(t, col); g.Children.Add(t);
    }

    /// <summary>
    /// Looks up a theme brush by key from the application resources. It falls back to gray when the
    /// key is missing or the value is not a brush.
    /// </summary>
    static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// The icon and the text share the same vertical centering, and the icon is tinted fg at the
    /// given square size.
    /// </summary>
    static StackPanel IconLabel(MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        var p = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        p.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        return p;
    }

    Task Info(string t, string m)
    {
        // Shows a ConfirmDialog with the given title and message modally on the owning window.
        // When this view is not inside a Window, it returns an already completed task instead.
        if (TopLevel.GetTopLevel(this) is not Window w) return Task.CompletedTask;
        return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }
}
