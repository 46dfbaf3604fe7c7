/*
 * Lets the user pick a results PDF, has the server parse it into one row per matched student, tick
 * which parents to notify, write a message that must contain {url}, and queue the sends. The
 * constructor builds the control tree and then starts LoadAsync, which fills the channel, sender
 * and template lists from ApiClient. BrowseAsync parses the chosen file, keeps the returned upload
 * token and rebuilds the rows. SendAsync needs that token and the ticked rows. The _rows list
 * links each row's checkbox to its student, and UpdateCount recomputes the tally whenever a
 * checkbox, the channel or the body changes.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
using Avalonia; using Avalonia.Controls; using Avalonia.Controls.Presenters; using Avalonia.Controls.Primitives; using Avalonia.Input; using Avalonia.Interactivity; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Platform.Storage; using Avalonia.Threading; using Avalonia.VisualTree; using Avalonia.Collections; using MidaLix.Services;
namespace MidaLix.Views;
public class SendResultsView : UserControl
{
    /// <summary>
    /// Set from the parse result in BrowseAsync. SendAsync refuses to send while it is null or
    /// empty, and passes it to SendResultsAsync so the server can refer back to the uploaded file.
    /// </summary>
    private string? _uploadToken;
    private TextBox _path = null!, _body = null!, _signature = null!;
    private ComboBox _channel = null!, _sender = null!, _template = null!;
    private CheckBox _selectAll = null!;
    private StackPanel _grid = null!;
    private TextBlock _count = null!;
    private Button _varBtn = null!;
    /// <summary>
    /// One entry per student from the last parse, in the same order as the visual rows in _grid.
    /// BuildRows clears and refills it together with _grid.
    /// </summary>
    private readonly List<ResRow> _rows = new();
    /// <summary>
    /// Entry i here matches template combo index i + 1, because index 0 of that combo is the "no
    /// template" item.
    /// </summary>
    private List<TemplateDto> _templates = new();

    /// <summary>
    /// LoadAsync is started without awaiting, so the view shows at once and the lists fill in as
    /// each request returns. Build must run first because LoadAsync writes to the combos it
    /// creates.
    /// </summary>
    public SendResultsView() { Content = Build(); _ = LoadAsync(); }

    /// <summary>
    /// Looks up a brush in the application resources by key. It falls back to gray when there is no
    /// application, the key is missing, or the resource is not a brush.
    /// </summary>
    static IBrush Res(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;
    static Control IconText(Material.Icons.MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// Stacks three cards inside one scroll viewer: file pick, matched students and send. It
    /// assigns every control field the other methods use.
    /// </summary>
    private Control Build()
    {
        var c = new StackPanel { Margin = new Thickness(26, 22), Spacing = 14 };
        c.Children.Add(new TextBlock { Text = "إرسال النتائج من ملف نور", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        c.Children.Add(new TextBlock { Text = "حمّل ملف نتائج PDF المُصدَّر من نور (صفحة لكل طالب). يُطابَق الطالب برقم الهوية، ويُرسَل لكل وليّ أمر رابط نتيجة ابنه.", FontSize = 13.5, Foreground = Res("TextMuted"), Margin = new Thickness(0, 0, 0, 4) });

        _path = new TextBox { IsReadOnly = true, Watermark = "لم يُحمّل ملف بعد…" };
        _path = Green(_path);
        var browse = new Button { Content = IconText(Material.Icons.MaterialIconKind.FolderOpenOutline, "استعراض", Res("TextSecondary"), 16), Height = 42, Classes = { "secondary" } };
        browse.Click += async (_, _) => await BrowseAsync();
        var fileRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(_path, 1);
        fileRow.Children.Add(browse); fileRow.Children.Add(_path);
        c.Children.Add(Card("تحميل الملف", fileRow, "ملفات PDF لنتائج الطلاب المصدّرة من نور. يُطابَق الطالب برقم الهوية (أرقام فقط). تُحفظ ملفات النتائج ١٥ يوماً ثم تُحذف."));

        _selectAll = new CheckBox { FlowDirection = FlowDirection.LeftToRight };
        // Pushes the select-all state onto every row checkbox. Each row's own handler also calls
        // UpdateCount, so the tally refreshes per row and once more here. Ticking a single row
        // does not change this box.
        _selectAll.IsCheckedChanged += (_, _) => { foreach (var r in _rows) r.Check.IsChecked = _selectAll.IsChecked; UpdateCount(); };
        var selectAllLabel = new TextBlock { Text = "تحديد الكل", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), FontSize = 12.5 };
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(selectAllLabel, 1);
        g.Children.Add(_selectAll);
        g.Children.Add(selectAllLabel);

        // The header uses the same GridCols layout as each row in BuildRows, so the headings line
        // up with the cells. Column 0 holds a check icon above the row checkboxes.
        var header = new Grid { ColumnDefinitions = GridCols(), Margin = new Thickness(8, 6) };
        header.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.Check, Width = 14, Height = 14, Foreground = Res("TextMuted") });
        AddTh(header, "اسم الطالب", 1); AddTh(header, "الهوية", 2); AddTh(header, "الصفحة", 3); AddTh(header, "الصف", 4); AddTh(header, "الجوال", 5);
        _grid = new StackPanel();
        var gridHost = new StackPanel { Spacing = 0 };
        gridHost.Children.Add(g);
        gridHost.Children.Add(new Border { Background = Res("TableHeaderBg"), CornerRadius = new CornerRadius(8), Child = header, Margin = new Thickness(0, 6, 0, 0) });
        gridHost.Children.Add(new ScrollViewer { MaxHeight = 280, Content = _grid });
        c.Children.Add(Card("الطلاب المطابَقون", gridHost, null));

        _channel = Green(new ComboBox { HorizontalAlignment = HorizontalAlignment.Left });
        // The Tag values "whatsapp" and "sms" are what Channel returns and what goes to the API.
        // LoadAsync relies on this order: index 0 for WhatsApp, 1 for SMS.
        _channel.Items.Add(new ComboBoxItem { Content = IconText(Material.Icons.MaterialIconKind.Whatsapp, "واتساب", Res("Success"), 16), Tag = "whatsapp" });
        _channel.Items.Add(new ComboBoxItem { Content = IconText(Material.Icons.MaterialIconKind.Message, "رسالة SMS", Res("TextMuted"), 16), Tag = "sms" });
        _channel.SelectionChanged += (_, _) => UpdateCount();
        _sender = Green(new ComboBox { HorizontalAlignment = HorizontalAlignment.Left });
        _template = Green(new ComboBox { HorizontalAlignment = HorizontalAlignment.Left });
        // This placeholder at index 0 is why OnTemplate subtracts one from the selected index.
        _template.Items.Add(new ComboBoxItem { Content = "— بدون قالب —" });
        _template.SelectedIndex = 0;
        _template.SelectionChanged += OnTemplate;

        // Three fields sit in columns 0, 2 and 4, with fixed 10px gaps in columns 1 and 3.
        var meta = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*,10,*") };
        var chCol = LabeledCol("قناة الإرسال", _channel);
        var snCol = LabeledCol("اسم المرسِل", _sender);
        var tpCol = LabeledCol("قالب جاهز", _template);
        Grid.SetColumn(snCol, 2); Grid.SetColumn(tpCol, 4);
        meta.Children.Add(chCol); meta.Children.Add(snCol); meta.Children.Add(tpCol);

        _varBtn = new Button
        {
            Content = IconText(Material.Icons.MaterialIconKind.RocketLaunchOutline, "إدراج متغيّر", Res("BrandPrimary"), 14),
            FontSize = 12, FontWeight = FontWeight.Bold, Height = 28, Padding = new Thickness(10, 0),
            Background = Res("BrandTint"), Foreground = Res("BrandPrimary"), BorderBrush = Res("BrandTintBorderStrong"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8)
        };
        // Must come after _varBtn is created, since the menu is attached as that button's flyout.
        BuildVarMenu();
        var bodyTop = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        bodyTop.Children.Add(new TextBlock { Text = "نص الرسالة (يجب أن يحتوي على {url})", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_varBtn, 2);
        bodyTop.Children.Add(_varBtn);
        // NewLine is "\n" so that typed line breaks match the LF-only text OnTemplate puts in. The
        // default text already contains {First} and {url}.
        _body = new TextBox { MinHeight = 100, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, NewLine = "\n", VerticalContentAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(10), FontSize = 13, Background = Res("InputBg"), BorderBrush = Res("InputBorder"), Padding = new Thickness(13, 11), Text = "المكرم ولي أمر الطالب {First}\nللاطلاع على نتيجة ابنك من الرابط:\n{url}" };
        _body.TextChanged += (_, _) => UpdateCount();
        _signature = Green(new TextBox { Watermark = "التوقيع (اختياري)" });

        _count = new TextBlock { Text = "", FontSize = 13, Foreground = Res("TextMuted") };
        var send = new Button { Classes = { "primary" }, Height = 44, Content = IconText(Material.Icons.MaterialIconKind.Send, "إرسال النتائج", Brushes.White, 16), Padding = new Thickness(22, 0) };
        send.Click += async (_, _) => await SendAsync();
        var chk = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        _count.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_count, 0); chk.Children.Add(_count);
        Grid.SetColumn(send, 1); chk.Children.Add(send);

        var msg = new StackPanel { Spacing = 10 };
        msg.Children.Add(meta);
        msg.Children.Add(bodyTop);
        msg.Children.Add(_body);
        msg.Children.Add(LabeledCol("التوقيع", _signature));
        msg.Children.Add(chk);
        c.Children.Add(Card("إرسال", msg, null));

        return new ScrollViewer { Content = c };
    }

    private static Border Card(string title, Control body, string? hint)
    {
        var s = new StackPanel { Spacing = 10, Margin = new Thickness(20, 18) };
        s.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.ExtraBold, FontSize = 15, Foreground = Res("BrandPrimary") });
        if (hint != null) s.Children.Add(new TextBlock { Text = hint, FontSize = 12.5, Foreground = Res("TextFaint"), TextWrapping = TextWrapping.Wrap });
        s.Children.Add(body);
        return new Border { Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Child = s };
    }
    private static Control LabeledCol(string label, Control field)
    {
        var s = new StackPanel { Spacing = 6 };
        s.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary") });
        s.Children.Add(field);
        return s;
    }
    /// <summary>
    /// Gives a TextBox or ComboBox the shared 42px height, rounded corners and input brushes, and
    /// returns the same instance. Any other control comes back unchanged. The generic type lets
    /// callers keep the concrete type.
    /// </summary>
    private static T Green<T>(T c) where T : Control
    {
        if (c is TextBox tb) { tb.Height = 42; tb.CornerRadius = new CornerRadius(10); tb.FontSize = 13.5; tb.Background = Res("InputBg"); tb.BorderBrush = Res("InputBorder"); tb.VerticalContentAlignment = VerticalAlignment.Center; tb.Padding = new Thickness(13, 0); }
        else if (c is ComboBox cb) { cb.Height = 42; cb.CornerRadius = new CornerRadius(10); cb.FontSize = 13.5; cb.Background = Res("InputBg"); cb.BorderBrush = Res("InputBorder"); cb.VerticalContentAlignment = VerticalAlignment.Center; }
        return c;
    }
    /// <summary>
    /// The columns are a 28px checkbox, a star-sized name with a 160px minimum, then fixed widths
    /// of 150, 90, 120 and 130 for ID, page, class and mobile. A fresh collection is built on each
    /// call, so the header and every row get their own.
    /// </summary>
    private static ColumnDefinitions GridCols() { var cols = new ColumnDefinitions("28,*,150,90,120,130"); cols[1].MinWidth = 160; return cols; }
    private static void AddTh(Grid g, string t, int col)
    {
        var tb = new TextBlock { Text = t, FontWeight = FontWeight.SemiBold, FontSize = 12.5, Foreground = Res("TextMuted"), TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
    }

    /// <summary>
    /// Login is ensured before the other calls. A PayType of "whatsapp" selects WhatsApp. Anything
    /// else, including a null context, selects SMS. When no senders come back, a placeholder is
    /// added so index 0 is always valid. SendAsync later maps that placeholder back to null.
    /// </summary>
    private async Task LoadAsync()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        var sms = await ApiClient.Instance.GetSmsContextAsync();
        _channel.SelectedIndex = sms?.PayType == "whatsapp" ? 0 : 1;
        foreach (var s in await ApiClient.Instance.GetSmsSendersAsync()) _sender.Items.Add(new ComboBoxItem { Content = s });
        if (_sender.Items.Count == 0) _sender.Items.Add(new ComboBoxItem { Content = "— لا يوجد اسم مرسِل معتمد —" });
        _sender.SelectedIndex = 0;
        _templates = await ApiClient.Instance.GetTemplatesAsync();
        foreach (var t in _templates) _template.Items.Add(new ComboBoxItem { Content = t.Name });
    }

    private void OnTemplate(object? sender, SelectionChangedEventArgs e)
    {
        // Subtracts one for the placeholder. For example, SelectedIndex 3 reads _templates[2].
        // Index 0 gives -1 and no selection gives -2, and both leave the body unchanged.
        int i = _template.SelectedIndex - 1;
        if (i >= 0 && i < _templates.Count)
            _body.Text = (_templates[i].Body ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
    }
    /// <summary>
    /// Each menu item carries its placeholder token in Tag, and OnVar reads it back from there.
    /// </summary>
    private void BuildVarMenu()
    {
        var menu = new MenuFlyout();
        foreach (var (label, tok) in new (string, string)[]
            { ("رابط النتيجة", "{url}"), ("الاسم الأول", "{First}"), ("اسم الطالب الكامل", "{FullName}"),
              ("الصف", "{Class}"), ("الفصل", "{Section}"), ("التاريخ", "{date}"), ("اليوم", "{dayname}") })
        {
            var item = new MenuItem { Header = label, Tag = tok };
            item.Click += OnVar;
            menu.Items.Add(item);
        }
        _varBtn.Flyout = menu;
    }
    private void OnVar(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string token }) return;
        // Deferred through the dispatcher at Input priority, so the insertion runs after the menu
        // click has finished being handled.
        Dispatcher.UIThread.Post(() =>
        {
            try { _body.Focus(); } catch { }
            var text = _body.Text ?? "";
            // Clamped so the neighbour lookups below stay inside the text.
            int caret = Math.Clamp(_body.CaretIndex, 0, text.Length);
            // Adds spaces only where the token would touch other text. For example, with "ab|cd"
            // and caret 2, the inserted text is " {url} ". At caret 0 there is no space before,
            // and at the end of the text there is always a space after.
            bool needSpaceBefore = caret > 0 && !char.IsWhiteSpace(text[caret - 1]);
            bool needSpaceAfter = caret >= text.Length || !char.IsWhiteSpace(text[caret]);
            // Raising TextInputEvent sends the token through the TextBox's own typing path, so it
            // lands at the caret and the caret moves past it.
            _body.RaiseEvent(new TextInputEventArgs { RoutedEvent = TextInputEvent, Text = (needSpaceBefore ? " " : "") + token + (needSpaceAfter ? " " : ""), Source = _body });
            // Syncs the presenter's visible caret with the new CaretIndex. Any failure here is
            // swallowed.
            var presenter = _body.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
            if (presenter != null) { try { presenter.MoveCaretToTextPosition(_body.CaretIndex, false); presenter.ShowCaret(); } catch { } }
        }, DispatcherPriority.Input);
    }
    /// <summary>
    /// Falls back to "sms" when nothing is selected or the tag is not a string.
    /// </summary>
    private string Channel => (_channel.SelectedItem as ComboBoxItem)?.Tag as string ?? "sms";

    /// <summary>
    /// Does nothing unless the view is hosted in a Window. A file without a local path aborts
    /// before anything changes.
    /// </summary>
    private async Task BrowseAsync()
    {
        var top = TopLevel.GetTopLevel(this); if (top is not Window w) return;
        var files = await w.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "اختر ملف النتائج (PDF من نور)", AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("ملفات PDF") { Patterns = new[] { "*.pdf" } } }
        });
        var p = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(p)) return;
        _path.Text = p;

        var loading = new LoadingDialog("قراءة الملف", "جارٍ قراءة ملف النتائج ومطابقة الطلاب…", false);
        loading.Show(w);
        // A null result means the parse failed. In that case the earlier token and rows stay in
        // place, though the path box already shows the new file.
        var res = await ApiClient.Instance.ParseResultsFileAsync(p);
        loading.Close();

        if (res == null) { await Info("تعذّر", "تعذّرت قراءة الملف. تأكّد أنه ملف نتائج PDF صالح من نور."); return; }
        _uploadToken = res.UploadToken;
        BuildRows(res);
        // With no matches the rows are still rebuilt (possibly empty), and the message reports how
        // many pages were read.
        if (res.Matched == 0) await Info("لا مطابقات", $"قرأ النظام {Ar.Num(res.Pages)} صفحة لكنه لم يطابق أي طالب برقم الهوية. تأكّد أن أرقام هويات الطلاب في النظام تطابق الشهادات.");
    }

    /// <summary>
    /// Clears _grid and _rows together so they stay in step. Every new row starts ticked, and each
    /// student adds two children to _grid: the row and a 1px divider.
    /// </summary>
    private void BuildRows(ResultParseDto res)
    {
        _grid.Children.Clear(); _rows.Clear();
        foreach (var s in res.Students)
        {
            var ck = new CheckBox { IsChecked = true, FlowDirection = FlowDirection.LeftToRight, Width = 28 };
            ck.IsCheckedChanged += (_, _) => UpdateCount();
            _rows.Add(new ResRow { S = s, Check = ck });

            var row = new Grid { ColumnDefinitions = GridCols(), Margin = new Thickness(8, 4) };
            void Cell(string t, int col)
            {
                var tb = new TextBlock { Text = t, FontSize = 12.5, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.None };
                if (!string.IsNullOrWhiteSpace(t)) ToolTip.SetTip(tb, t);
                Grid.SetColumn(tb, col); row.Children.Add(tb);
            }
            row.Children.Add(ck);
            Cell(s.Name, 1);
            Cell(s.NationalId ?? "—", 2);
            Cell(Ar.Num(s.PageNo), 3);
            // Shows "ClassName/Section" when a section exists. For example, "3" and "B" give
            // "3/B". Otherwise it shows the class name, or a dash.
            Cell(string.IsNullOrWhiteSpace(s.Section) ? (s.ClassName ?? "—") : $"{s.ClassName}/{s.Section}", 4);
            Cell(string.IsNullOrWhiteSpace(s.Mobile) ? "—" : s.Mobile, 5);
            _grid.Children.Add(row);
            _grid.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
        }
        // Setting this only fires the select-all handler if the value actually changes. The
        // explicit UpdateCount covers the case where it was already true.
        _selectAll.IsChecked = true;
        UpdateCount();
    }

    private void UpdateCount()
    {
        // Only IsChecked == true counts, so an indeterminate (null) box is left out.
        int chosen = _rows.Count(r => r.Check.IsChecked == true);
        _count.Text = $"عدد الطلاب المطابَقين: {Ar.Num(_rows.Count)}  •  المحدّدون: {Ar.Num(chosen)}";
    }

    /// <summary>
    /// Checks run in order and each stops with a message: a file is loaded, the body is not blank,
    /// the body literally contains "{url}", at least one ticked row has a mobile number. Ticked
    /// rows without a mobile are dropped, so 10 ticked with 2 lacking numbers sends 8.
    /// </summary>
    private async Task SendAsync()
    {
        if (_rows.Count == 0 || string.IsNullOrEmpty(_uploadToken)) { await Info("تنبيه", "حمّل ملف النتائج أولاً."); return; }
        if (string.IsNullOrWhiteSpace(_body.Text)) { await Info("تنبيه", "اكتب نص الرسالة."); return; }
        if (!_body.Text.Contains("{url}")) { await Info("متغيّر الرابط", "يجب أن تحتوي الرسالة على متغيّر الرابط {url}."); return; }
        var chosen = _rows.Where(r => r.Check.IsChecked == true && !string.IsNullOrWhiteSpace(r.S.Mobile)).ToList();
        if (chosen.Count == 0) { await Info("تنبيه", "حدّد طالباً واحداً على الأقل لديه رقم جوال."); return; }

        var top = TopLevel.GetTopLevel(this); if (top is not Window w) return;
        string ch = Channel;
        // The WhatsApp link status is checked only for a non-SMS channel, before the confirmation
        // prompt.
        if (ch != "sms")
        {
            var st = await ApiClient.Instance.GetWhatsAppStatusAsync();
            if (st == null || !st.Linked) { await Info("الواتساب غير مرتبط", "قناة الواتساب غير متصلة. اربط الجهاز أولاً."); return; }
        }

        bool ok = await new ConfirmDialog("تأكيد الإرسال", $"سيتم إرسال رابط النتيجة إلى {Ar.Num(chosen.Count)} وليّ أمر عبر {(ch == "sms" ? "SMS" : "واتساب")}. متابعة؟", "إرسال", false, "إلغاء").ShowDialog<bool>(w);
        if (!ok) return;

        // A sender name is passed only for SMS. The "no approved sender" placeholder becomes null,
        // so that text is never sent as a name.
        string? senderName = ch == "sms" ? ((_sender.SelectedItem as ComboBoxItem)?.Content?.ToString()) : null;
        if (senderName == "— لا يوجد اسم مرسِل معتمد —") senderName = null;

        var loading = new LoadingDialog("إرسال النتائج", "جارٍ تقسيم الصفحات وتجهيز الروابط والإرسال…", false);
        loading.Show(w);
        // Sends one (StudentId, PageNo, Mobile) tuple per chosen student. The result is the number
        // queued, and zero or less is reported as a failure.
        int queued = await ApiClient.Instance.SendResultsAsync(_uploadToken!, ch, senderName, _body.Text, _signature.Text,
            chosen.Select(r => (r.S.StudentId, r.S.PageNo, r.S.Mobile)));
        loading.Close();

        if (queued > 0)
            await Info("تم الإرسال ✓", $"جارٍ إرسال {Ar.Num(queued)} رسالة نتيجة. تابع الحالة من «حالة الرسائل المرسلة».");
        else
            await Info("تعذّر الإرسال", "تعذّر إرسال النتائج. تأكّد من الاتصال ومن صلاحية الملف المرفوع.");
    }

    /// <summary>
    /// Pairs a parsed student with the checkbox of its row. The required modifier forces S to be
    /// set at construction.
    /// </summary>
    private sealed class ResRow { public required ResultStudentDto S; public CheckBox Check = null!; }
    /// <summary>
    /// Reuses ConfirmDialog as an OK-only notice and ignores its result. Nothing is shown when the
    /// view is not inside a Window.
    /// </summary>
    private async Task Info(string title, string msg)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        await new ConfirmDialog(title, msg, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }
}
