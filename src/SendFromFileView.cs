/*
 * Builds a screen in code that loads an Excel, CSV or text sheet and previews its rows with a
 * checkbox on each. The user picks the mobile column and writes a message whose {header} tokens
 * are filled from each row; the selected rows are then queued for SMS or WhatsApp. The constructor
 * builds the control tree and starts LoadAsync, which fills the channel, sender and template boxes
 * from ApiClient. BrowseAsync parses a file into _table, then rebuilds the preview, the _rows list
 * and the variable menu from its headers. UpdateCount refreshes an estimate on edits, and
 * SendAsync validates, resolves, confirms, checks WhatsApp link or SMS balance, then enqueues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>إرسال من ملف.</summary>
public class SendFromFileView : UserControl
{
    /// <summary>
    /// All control fields are assigned inside Build, which the constructor runs first, so they are
    /// non-null by the time any handler or LoadAsync reads them.
    /// </summary>
    private TextBox _path = null!, _body = null!, _signature = null!;
    private ComboBox _mobileCol = null!, _channel = null!, _sender = null!, _template = null!;
    private CheckBox _selectAll = null!, _intl = null!, _replyLink = null!;
    private StackPanel _grid = null!;
    private Grid _gridHeader = null!;
    private TextBlock _count = null!, _info = null!;
    private Button _varBtn = null!;

    /// <summary>
    /// Starts as an empty table so SendAsync rejects sending before a file is loaded; it is
    /// replaced only after a parse that yields both headers and rows.
    /// </summary>
    private SheetTable _table = new();
    /// <summary>
    /// Holds one entry per row of _table.Rows, in the same order; selection is never stored
    /// separately but read from each entry's checkbox.
    /// </summary>
    private readonly List<FileRow> _rows = new();
    /// <summary>
    /// Entry i here matches item i + 1 of the template box, because item 0 there is the no-template
    /// placeholder.
    /// </summary>
    private List<TemplateDto> _templates = new();

    /// <summary>
    /// Pairs a row's raw cells with the checkbox shown for it in the preview.
    /// </summary>
    private sealed class FileRow { public required string[] Cells; public CheckBox Check = null!; }

    public SendFromFileView()
    {
        // Build must run before LoadAsync, since LoadAsync fills _channel, _sender and _template.
        Content = Build();
        // Not awaited: the constructor returns at LoadAsync's first await and the rest fills the
        // boxes later.
        _ = LoadAsync();
    }

    /// <summary>
    /// Looks up a theme resource by key and falls back to gray when it is missing or is not a
    /// brush.
    /// </summary>
    private static IBrush Res(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    private static Control IconText(MaterialIconKind kind, string text, IBrush fg, double size = 16) => new StackPanel
    { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Children =
        { new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center },
          new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } } };

    private Control Build()
    {
        var c = new StackPanel { Margin = new Thickness(26, 22), Spacing = 14 };
        c.Children.Add(new TextBlock { Text = "إرسال من ملف", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        c.Children.Add(new TextBlock { Text = "حمّل ملف Excel/CSV، اختر عمود الجوال، أدرج أعمدة الملف كمتغيّرات في الرسالة، حدّد الصفوف ثم أرسل.",
            FontSize = 13.5, Foreground = Res("TextMuted"), Margin = new Thickness(0, 0, 0, 4) });

        _path = new TextBox { IsReadOnly = true, Watermark = "لم يُحمّل ملف بعد…" };
        Green(_path);
        var browse = new Button { Content = IconText(MaterialIconKind.FolderOpen, "استعراض", Res("TextSecondary")), Height = 42 };
        browse.Classes.Add("secondary");
        browse.Click += async (_, _) => await BrowseAsync();
        // The browse button sits in the Auto column and the path box stretches across the star
        // column.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(_path, 1);
        row.Children.Add(browse); row.Children.Add(_path);
        c.Children.Add(Card("تحميل الملف", row));

        _selectAll = new CheckBox { FlowDirection = FlowDirection.LeftToRight };
        // Pushes the select-all state to every row checkbox, each of which also fires UpdateCount,
        // then refreshes the count once more.
        _selectAll.IsCheckedChanged += (_, _) => { foreach (var r in _rows) r.Check.IsChecked = _selectAll.IsChecked; UpdateCount(); };
        var selHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var selLabel = new TextBlock { Text = "تحديد الكل", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), FontSize = 12.5 };
        Grid.SetColumn(selLabel, 1);
        selHeader.Children.Add(_selectAll); selHeader.Children.Add(selLabel);
        // Its column definitions are left unset here; BuildTableUi sets them to match the loaded
        // file.
        _gridHeader = new Grid { Margin = new Thickness(8, 6) };
        _grid = new StackPanel();
        // Height is capped at 300 so long sheets scroll inside the card; horizontal scrolling is
        // needed because each data column is a fixed 160 wide.
        var host = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, MaxHeight = 300, Content = _grid };
        var preview = new StackPanel { Spacing = 0 };
        preview.Children.Add(selHeader);
        preview.Children.Add(new Border { Background = Res("TableHeaderBg"), CornerRadius = new CornerRadius(8), Child = _gridHeader, Margin = new Thickness(0, 6, 0, 0) });
        preview.Children.Add(host);
        c.Children.Add(Card("معاينة الصفوف", preview));

        _mobileCol = Green(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch });
        _intl = new CheckBox { IsChecked = true, Content = "تحويل رقم الجوال للصيغة الدولية", FlowDirection = FlowDirection.LeftToRight };
        var cols = new StackPanel { Spacing = 10 };
        cols.Children.Add(LabeledCol("عمود الجوال", _mobileCol));
        cols.Children.Add(_intl);
        cols.Children.Add(new TextBlock { Text = "أعمدة الملف متاحة كمتغيّرات — أدرجها من زرّ «إدراج متغيّر» في نص الرسالة.", FontSize = 12, Foreground = Res("TextFaint"), TextWrapping = TextWrapping.Wrap });
        c.Children.Add(Card("تحديد الأعمدة", cols));

        _channel = Green(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch });
        // The Tag strings are what Channel returns, and the item order matters because LoadAsync
        // selects index 0 for WhatsApp and 1 for SMS.
        _channel.Items.Add(new ComboBoxItem { Content = IconText(MaterialIconKind.Whatsapp, "واتساب", Res("Success")), Tag = "whatsapp" });
        _channel.Items.Add(new ComboBoxItem { Content = IconText(MaterialIconKind.Sms, "رسالة SMS", Res("TextMuted")), Tag = "sms" });
        _channel.SelectionChanged += (_, _) => UpdateCount();
        _sender = Green(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch });
        _template = Green(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch });
        _template.Items.Add(new ComboBoxItem { Content = "— بدون قالب —" });
        // Selected before OnTemplate is attached, so no template handler runs here; even if it
        // did, index 0 maps to -1 and is ignored.
        _template.SelectedIndex = 0;
        _template.SelectionChanged += OnTemplate;
        var tr = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*,10,*") };
        var wch = LabeledCol("قناة الإرسال", _channel);
        var wse = LabeledCol("اسم المرسِل", _sender);
        var wte = LabeledCol("قالب جاهز", _template);
        Grid.SetColumn(wse, 2); Grid.SetColumn(wte, 4);
        tr.Children.Add(wch); tr.Children.Add(wse); tr.Children.Add(wte);

        // Gets its flyout only when a file is loaded, in BuildVarMenu.
        _varBtn = new Button { Content = IconText(MaterialIconKind.ContentSave, "إدراج متغيّر", Res("BrandPrimary"), 14),
            FontSize = 12, FontWeight = FontWeight.Bold, Height = 28, Padding = new Thickness(10, 0),
            Background = Res("BrandTint"), Foreground = Res("BrandPrimary"),
            BorderBrush = Res("BrandTintBorderStrong"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        var bodyHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        bodyHeader.Children.Add(new TextBlock { Text = "نص الرسالة", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_varBtn, 2);
        bodyHeader.Children.Add(_varBtn);

        // NewLine is "\n" so Enter inserts the same line ending that OnTemplate, Resolve and
        // UpdateCount normalise to.
        _body = new TextBox { MinHeight = 110, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, NewLine = "\n",
            VerticalContentAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(10), FontSize = 13,
            Background = Res("InputBg"), BorderBrush = Res("InputBorder"), Padding = new Thickness(13, 11),
            Watermark = "اكتب نص الرسالة… أدرج متغيّرات مثل {اسم العميل} لتُستبدل من كل صف." };
        _body.TextChanged += (_, _) => UpdateCount();
        _signature = Green(new TextBox { Watermark = "التوقيع (اختياري) — يُضاف أسفل كل رسالة" });
        _replyLink = new CheckBox { Content = "إرفاق رابط للرد", FlowDirection = FlowDirection.LeftToRight };
        _count = new TextBlock { Text = "", FontSize = 13, Foreground = Res("TextMuted") };
        _info = new TextBlock { Text = "", FontSize = 12, Foreground = Res("TextFaint"), TextWrapping = TextWrapping.Wrap };
        var send = new Button { Classes = { "primary" }, Height = 44, Content = IconText(MaterialIconKind.SendOutline, "إرسال للمحدّدين", Brushes.White), Padding = new Thickness(22, 0) };
        send.Click += async (_, _) => await SendAsync();
        var msg = new StackPanel { Spacing = 10 };
        msg.Children.Add(tr);
        msg.Children.Add(bodyHeader);
        msg.Children.Add(_body);
        msg.Children.Add(LabeledCol("التوقيع", _signature));
        msg.Children.Add(_replyLink);
        msg.Children.Add(_count);
        msg.Children.Add(_info);
        var sendRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        sendRow.Children.Add(send);
        msg.Children.Add(sendRow);
        c.Children.Add(Card("إرسال", msg));

        return new ScrollViewer { Content = c };
    }

    private static Border Card(string title, Control body)
    {
        var v = new StackPanel { Spacing = 12, Margin = new Thickness(20, 18) };
        v.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.ExtraBold, FontSize = 15, Foreground = Res("BrandPrimary") });
        v.Children.Add(body);
        return new Border { Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Child = v };
    }

    private static Control LabeledCol(string label, Control field)
    {
        var s = new StackPanel { Spacing = 6 };
        s.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary") });
        s.Children.Add(field);
        return s;
    }

    /// <summary>
    /// Applies the shared input look to a TextBox or ComboBox and returns the same control, so it
    /// can wrap a constructor call; any other control passes through unchanged.
    /// </summary>
    private static T Green<T>(T c) where T : Control
    {
        if (c is TextBox t)
        {
            t.Height = 42; t.CornerRadius = new CornerRadius(10); t.FontSize = 13.5;
            t.Background = Res("InputBg"); t.BorderBrush = Res("InputBorder");
            t.VerticalContentAlignment = VerticalAlignment.Center; t.Padding = new Thickness(13, 0);
        }
        else if (c is ComboBox b)
        {
            b.Height = 42; b.CornerRadius = new CornerRadius(10); b.FontSize = 13.5;
            b.Background = Res("InputBg"); b.BorderBrush = Res("InputBorder");
            b.VerticalContentAlignment = VerticalAlignment.Center;
        }
        return c;
    }

    /// <summary>
    /// Logs in first, then sets the default channel, fills sender names and appends templates after
    /// the placeholder item.
    /// </summary>
    private async Task LoadAsync()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        // A null context or any PayType other than "whatsapp" selects SMS.
        bool wa = (await ApiClient.Instance.GetSmsContextAsync())?.PayType == "whatsapp";
        _channel.SelectedIndex = wa ? 0 : 1;
        foreach (var name in await ApiClient.Instance.GetSmsSendersAsync())
            _sender.Items.Add(new ComboBoxItem { Content = name });
        // This placeholder text is compared literally in SendAsync to send no sender name, so both
        // strings must stay identical.
        if (_sender.Items.Count == 0)
            _sender.Items.Add(new ComboBoxItem { Content = "— لا يوجد اسم مرسِل معتمد —" });
        _sender.SelectedIndex = 0;
        _templates = await ApiClient.Instance.GetTemplatesAsync();
        foreach (var t in _templates) _template.Items.Add(new ComboBoxItem { Content = t.Name });
    }

    private void OnTemplate(object? sender, SelectionChangedEventArgs e)
    {
        // Subtracts one for the placeholder item; choosing the placeholder leaves the body text
        // unchanged.
        int i = _template.SelectedIndex - 1;
        if (i >= 0 && i < _templates.Count)
            _body.Text = (_templates[i].Body ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
    }

    private async Task BrowseAsync()
    {
        // Without a top level there is no storage provider, so browsing does nothing.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return;
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "اختر ملف الرسائل (Excel أو CSV)", AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("ملفات Excel / CSV") { Patterns = new[] { "*.xls", "*.xlsx", "*.csv", "*.txt" } } }
        });
        // Returns when the picker is cancelled or the chosen item has no local path.
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        // The path is shown before parsing, so after a failed parse the new path is displayed
        // while the previous table stays loaded.
        _path.Text = path;
        SheetTable table;
        // Parsing runs on the thread pool to keep the UI responsive; any exception shows a message
        // and leaves _table untouched.
        try { table = await Task.Run(() => SheetTable.Parse(path)); }
        catch { await Info("تعذّر القراءة", "تعذّر قراءة الملف. تأكّد أنه Excel/CSV صالح."); return; }
        if (table.Headers.Count == 0 || table.Rows.Count == 0)
        { await Info("لا توجد بيانات", "لم يُعثر على صفّ عناوين وبيانات في الملف."); return; }
        _table = table;
        // BuildTableUi must run before UpdateCount, since it rebuilds the _rows list that
        // UpdateCount counts.
        BuildTableUi(); BuildVarMenu(); UpdateCount();
    }

    private void BuildTableUi()
    {
        // One Auto column for the checkbox plus 160 per header; for three headers this gives
        // "Auto,160,160,160", and the same string is used for the header and each row so columns
        // line up.
        string cols = "Auto" + string.Concat(Enumerable.Repeat(",160", _table.Headers.Count));
        _gridHeader.ColumnDefinitions = new ColumnDefinitions(cols);
        _gridHeader.Children.Clear();
        _gridHeader.Children.Add(new MaterialIcon { Kind = MaterialIconKind.CheckCircleOutline, Width = 14, Height = 14, Foreground = Res("TextMuted") });
        for (int c = 0; c < _table.Headers.Count; c++)
        {
            var tb = new TextBlock { Text = _table.Headers[c], FontWeight = FontWeight.SemiBold, FontSize = 12.5, Foreground = Res("TextMuted"), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(tb, c + 1);
            _gridHeader.Children.Add(tb);
        }
        _grid.Children.Clear();
        _rows.Clear();
        foreach (var cells in _table.Rows)
        {
            var chk = new CheckBox { IsChecked = true, FlowDirection = FlowDirection.LeftToRight, Width = 26 };
            chk.IsCheckedChanged += (_, _) => UpdateCount();
            var fileRow = new FileRow { Cells = cells, Check = chk };
            _rows.Add(fileRow);
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions(cols), Margin = new Thickness(8, 3) };
            g.Children.Add(chk);
            for (int c = 0; c < _table.Headers.Count; c++)
            {
                // A row shorter than the header list shows empty cells; cells beyond the header
                // count are never shown.
                var cell = new TextBlock { Text = c < cells.Length ? cells[c] : "", FontSize = 12.5, Foreground = Res("TextSecondary"),
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(cell, c + 1);
                g.Children.Add(cell);
            }
            _grid.Children.Add(g);
            _grid.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
        }
        // Re-asserts select-all after the rebuild; every new row checkbox already starts checked.
        _selectAll.IsChecked = true;
        // Items are the bare header strings, so the selected index is also the cell index used by
        // SendAsync.
        _mobileCol.Items.Clear();
        foreach (var h in _table.Headers) _mobileCol.Items.Add(h);
        // Picks the first header containing one of several Arabic words for mobile, phone or
        // number, falling back to the first column.
        int i = _table.Headers.FindIndex(h => h.Contains("جوال") || h.Contains("موبايل") || h.Contains("هاتف") || h.Contains("رقم"));
        _mobileCol.SelectedIndex = i >= 0 ? i : 0;
    }

    /// <summary>
    /// Builds a fresh menu on each load, replacing the previous one, so it always reflects the
    /// current headers.
    /// </summary>
    private void BuildVarMenu()
    {
        var flyout = new MenuFlyout();
        foreach (var h in _table.Headers)
            flyout.Items.Add(new MenuItem { Header = h, Tag = "{" + h + "}" });
        // Has no Tag, so OnVar ignores a click on it.
        flyout.Items.Add(new MenuItem { Header = "-" });
        // These two tokens are not file columns; Resolve fills them from today's date when
        // sending.
        flyout.Items.Add(new MenuItem { Header = "التاريخ (هجري)", Tag = "{date}" });
        flyout.Items.Add(new MenuItem { Header = "اليوم", Tag = "{dayname}" });
        // Takes a list copy of the items before attaching the click handler to each.
        foreach (var mi in flyout.Items.OfType<MenuItem>().ToList())
            mi.Click += OnVar;
        _varBtn.Flyout = flyout;
    }

    /// <summary>Inserts a variable at the caret with surrounding spaces, raised as a text input event.</summary>
    private void OnVar(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string token }) return;
        // Posted at Input priority so it runs after the menu click finishes and focus can go back
        // to the message box.
        Dispatcher.UIThread.Post(() =>
        {
            try { _body.Focus(); } catch { }
            string t = _body.Text ?? "";
            // Clamped so the character checks below never index outside the text.
            int caret = Math.Clamp(_body.CaretIndex, 0, t.Length);
            // For text "Hi" with the caret at 2, the previous char is 'i', so a space goes before;
            // at the end of text a space always goes after, giving " {x} ".
            bool padBefore = caret > 0 && !char.IsWhiteSpace(t[caret - 1]);
            bool padAfter = caret >= t.Length || !char.IsWhiteSpace(t[caret]);
            // Raising a text input event makes the TextBox insert at its caret as if typed,
            // replacing any selection and firing TextChanged.
            _body.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent,
                Text = (padBefore ? " " : "") + token + (padAfter ? " " : ""), Source = _body });
            // Moves the visible caret to the new caret index and shows it; failures here are
            // swallowed.
            var p = _body.GetVisualDescendants().OfType<Avalonia.Controls.Presenters.TextPresenter>().FirstOrDefault();
            if (p is not null)
            {
                try { p.MoveCaretToTextPosition(_body.CaretIndex); p.ShowCaret(); } catch { }
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Falls back to "sms" when nothing is selected or the item has no string Tag.
    /// </summary>
    private string Channel => (_channel.SelectedItem as ComboBoxItem)?.Tag as string ?? "sms";

    /// <summary>
    /// One segment per 70 characters, rounded up: 70 gives 1, 71 gives 2 and 0 gives 0.
    /// </summary>
    private static int Segments(int len) => len > 0 ? (int)Math.Ceiling(len / 70.0) : 0;

    /// <summary>
    /// Produces one row's final message: header tokens, then date tokens, then the signature, then
    /// line-ending cleanup.
    /// </summary>
    private string Resolve(string[] cells)
    {
        string t = _body.Text ?? "";
        // Replaces every occurrence of each {header}; a cell missing from a short row becomes
        // empty text. Headers run first, so a header literally named date would take that token
        // before {date} is handled.
        for (int c = 0; c < _table.Headers.Count; c++)
            t = t.Replace("{" + _table.Headers[c] + "}", c < cells.Length ? cells[c] : "");
        t = t.Replace("{date}", Ui.HijriDate(DateTime.Today)).Replace("{dayname}", Ui.DayName(DateTime.Today));
        string sig = _signature.Text?.Trim() ?? "";
        // The signature goes on its own line after the body's trailing whitespace is trimmed.
        if (!string.IsNullOrWhiteSpace(sig)) t = t.TrimEnd() + "\n" + sig;
        return t.Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd();
    }

    /// <summary>
    /// Shows the number of checked rows and, for SMS, an estimate based on the raw body without
    /// variables or signature filled in, so it can differ from the total that SendAsync computes.
    /// </summary>
    private void UpdateCount()
    {
        int sel = _rows.Count(r => r.Check.IsChecked == true);
        string stripped = (_body.Text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd();
        // At least one segment even for an empty body; a 150-character body gives 3 segments, and
        // 4 selected rows show 12 in total.
        int segs = Math.Max(1, Segments(stripped.Length));
        _count.Text = Channel == "sms"
            ? $"المحدّدون: {Ar.Num(sel)}  •  ~{Ar.Num(segs)} رسالة لكل مستلم  •  الإجمالي ~{Ar.Num(sel * segs)} رسالة"
            : $"المحدّدون: {Ar.Num(sel)}  •  تُرسل عبر واتساب";
    }

    /// <summary>
    /// Is -1 when no mobile column is selected.
    /// </summary>
    private int MobileColIndex => _mobileCol.SelectedIndex;

    private async Task SendAsync()
    {
        if (_table.Headers.Count == 0 || _rows.Count == 0) { await Info("تنبيه", "حمّل ملفاً أولاً."); return; }
        if (MobileColIndex < 0) { await Info("تنبيه", "اختر عمود الجوال."); return; }
        if (string.IsNullOrWhiteSpace(_body.Text)) { await Info("تنبيه", "اكتب نص الرسالة."); return; }

        var selected = _rows.Where(r => r.Check.IsChecked == true).ToList();
        if (selected.Count == 0) { await Info("تنبيه", "حدّد صفّاً واحداً على الأقل."); return; }

        // The dialogs need an owning Window; without one SendAsync returns without a message.
        var win = TopLevel.GetTopLevel(this) as Window;
        if (win is null) return;
        // Channel is read once so every later branch uses the same value.
        string channel = Channel;

        // For each selected row, takes the trimmed mobile cell and the cell under the first header
        // containing the Arabic word for name (or null). It also resolves the body, then drops
        // rows whose mobile is blank.
        var pairs = selected.Select(r => (mobile: (MobileColIndex < r.Cells.Length ? r.Cells[MobileColIndex] : "").Trim(),
            name: _table.Headers.FindIndex(h => h.Contains("اسم")) is int ni && ni >= 0 && ni < r.Cells.Length ? r.Cells[ni] : null,
            body: Resolve(r.Cells))).Where(x => !string.IsNullOrWhiteSpace(x.mobile)).ToList();
        if (pairs.Count == 0) { await Info("لا توجد أرقام", "الصفوف المحدّدة بلا أرقام في عمود الجوال المختار."); return; }

        if (channel != "sms")
        {
            var wa = await ApiClient.Instance.GetWhatsAppStatusAsync();
            if (wa is null || !wa.Linked)
            { await Info("الواتساب غير مرتبط", "قناة الواتساب غير متصلة. اربط الجهاز أولاً. لم يُرسَل شيء."); return; }
        }

        int possible = pairs.Count;
        // Duplicates count exact trimmed strings: 5 rows with 4 distinct mobiles give dup 1.
        int unique = pairs.Select(x => x.mobile).Distinct().Count();
        int dup = possible - unique;
        string chan = channel == "sms" ? "رسالة SMS" : "واتساب";
        // Uses the resolved per-row bodies, with at least one segment each.
        int total = pairs.Sum(x => Math.Max(1, Segments((x.body ?? "").Length)));
        string extra = channel == "sms" ? $"إجمالي الرسائل المطلوبة: {Ar.Num(total)} رسالة" : "تُرسل عبر واتساب";
        // The dialog previews the first row, showing its name or else its mobile; a null or empty
        // answer cancels.
        string? choice = await new SendConfirmDialog(possible, unique, dup, chan, pairs[0].name ?? pairs[0].mobile, pairs[0].body, extra).ShowDialog<string>(win);
        if (string.IsNullOrEmpty(choice)) return;

        // "unique" keeps the first row for each mobile; any other answer sends every row,
        // duplicates included.
        var list = choice == "unique"
            ? pairs.GroupBy(x => x.mobile).Select(g => g.First()).ToList()
            : pairs;

        if (channel == "sms")
        {
            // Recounted over the final list, since removing duplicates can lower it.
            int wanted = list.Sum(x => Math.Max(1, Segments((x.body ?? "").Length)));
            var active = await ApiClient.Instance.GetSmsActiveAsync();
            // A missing or disconnected SMS account counts as zero balance, which blocks any send;
            // the balance is truncated to an int.
            int avail = active?.Connected == true ? (int)active.Balance : 0;
            if (wanted > avail)
            { await Info("الرصيد لا يكفي", $"العملية تحتاج {Ar.Num(wanted)} رسالة، والمتاح {Ar.Num(avail)} فقط."); return; }
        }

        // A sender name is sent only for SMS, and the placeholder entry maps to null.
        string? sender = channel == "sms" ? (_sender.SelectedItem as ComboBoxItem)?.Content?.ToString() : null;
        if (sender == "— لا يوجد اسم مرسِل معتمد —") sender = null;
        bool replyLink = _replyLink.IsChecked == true;

        // Each queued item carries mobile, name and body with a null integer; the returned count
        // decides the message, and 0 is shown as a failure.
        int n = await ApiClient.Instance.EnqueueOutboundAsync(channel, "file",
            list.Select(x => (x.mobile, x.name, x.body, (int?)null)).ToList(), null, replyLink, sender, "student");
        if (n > 0)
            await Info("تم الإرسال ✓", $"جارٍ إرسال {Ar.Num(n)} رسالة عبر {chan}. تابع الحالة من «حالة الرسائل المرسلة».");
        else
            await Info("تعذّر الإرسال", "تعذّر إرسال الرسائل. تأكد من الاتصال بالخادم.");
    }

    /// <summary>
    /// Shows a single-button message dialog and waits for it to close; when not hosted in a Window
    /// it returns without showing anything.
    /// </summary>
    private async Task Info(string title, string msg)
    {
        if (TopLevel.GetTopLevel(this) is Window w)
            await new ConfirmDialog(title, msg, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }
}
