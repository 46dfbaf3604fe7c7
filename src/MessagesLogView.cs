/*
 * Builds a filterable table of outbound messages entirely in code. The constructor assembles the
 * layout and then loads the full list once from ApiClient into _outbound. Any change to the
 * channel or status combo, the search box or the date range calls Render, which rebuilds every row
 * control from scratch through Filtered. Export reuses the same Filtered sequence, so a saved
 * Excel file or PDF holds exactly the rows on screen, without styling and with a separate date
 * column. The _busy flag covers the background write so that overlapping export requests are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// سجل حالة الرسائل المرسلة بأعمدة تشمل "بواسطة" و"التاريخ".
/// </summary>
public class MessagesLogView : UserControl
{
    private readonly string _mode;
    /// <summary>
    /// These controls are assigned inside Build, which the constructor runs before LoadAsync, so
    /// Render and Filtered never see the null-forgiving placeholders.
    /// </summary>
    private StackPanel _rows = null!;
    private TextBlock _sub = null!;
    private ComboBox _channelF = null!;
    private ComboBox _statusF = null!;
    private TextBox _search = null!;
    private HijriDateRangePopover _range = null!;
    /// <summary>
    /// True only while Export's background write runs; a second export that reaches the check while
    /// it is set returns without doing anything.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Column widths shared by the header and every row so the cells line up: a star column for the
    /// message text, then fixed pixel widths for the remaining six columns.
    /// </summary>
    private const string Cols = "*,150,110,80,110,65,150";

    /// <summary>يحافظ بالعمود الأول على عرض أدنى؛ وإلا تنسحق "الرسالة" وتُدوَّر حرفًا فحرفًا.</summary>
    private static ColumnDefinitions MakeCols() =>
        new(Cols) { [0] = new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = 200 } };

    /// <summary>
    /// Holds the full unfiltered list from the load; it starts empty, so Render shows the no-match
    /// placeholder until the API call completes.
    /// </summary>
    private List<OutboundDto> _outbound = new();

    public MessagesLogView(string mode)
    {
        _mode = mode;
        Content = Build();
        // Started without awaiting, so the control is shown at once with an empty table and fills
        // in when the fetch returns.
        LoadAsync();
    }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(26, 22) };

        root.Children.Add(new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 14),
            Children =
            {
                new TextBlock { Text = "حالة الرسائل المرسلة", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") },
                (_sub = new TextBlock { Text = "", FontSize = 13.5, Foreground = Res("TextMuted") })
            }
        });
        // Docked to the top after it is added; the card added last has no dock and fills the
        // remaining space, because DockPanel's LastChildFill defaults to true.
        DockPanel.SetDock(((StackPanel)root.Children[0]), Dock.Top);

        // Columns: channel filter, status filter, date range, a star column that lets the search
        // box stretch, then the Excel and PDF buttons.
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto"), Margin = new Thickness(0, 0, 0, 12) };
        // Each item carries its API value in Tag; the empty tag on the first entry tells Filtered
        // to apply no filter for that field.
        _channelF = Filter(new[] { ("كل القنوات", ""), ("واتساب", "whatsapp"), ("رسالة قصيرة", "sms") }, 140);
        _statusF = Filter(new[] { ("كل الحالات", ""), ("أُرسلت", "sent"), ("فشلت", "failed"), ("بالانتظار", "wait"), ("جارٍ الإرسال", "sending") }, 140);
        _range = new HijriDateRangePopover() { Height = 38, Margin = new Thickness(0, 0, 10, 0) };
        _range.Applied += () => Render();
        _search = new TextBox
        {
            Watermark = "ابحث في النص أو المستلم…",
            Height = 38,
            CornerRadius = new CornerRadius(10),
            Background = Res("InputBg"),
            BorderBrush = Res("InputBorder"),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Attached after Filter has already set SelectedIndex to 0, so building the bar does not
        // call Render before _rows exists.
        _channelF.SelectionChanged += (_, _) => Render();
        _statusF.SelectionChanged += (_, _) => Render();
        _search.TextChanged += (_, _) => Render();
        _channelF.Margin = new Thickness(0, 0, 10, 0);
        _statusF.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(_channelF, 0); Grid.SetColumn(_statusF, 1); Grid.SetColumn(_range, 2); Grid.SetColumn(_search, 3);
        bar.Children.Add(_channelF); bar.Children.Add(_statusF); bar.Children.Add(_range); bar.Children.Add(_search);

        var excel = new Button { Height = 38, Margin = new Thickness(10, 0, 10, 0), Content = IconText(MaterialIconKind.FileExcel, "تصدير Excel", Brushes.White) };
        excel.Classes.Add("primary");
        excel.Click += async (_, _) => await Export("xlsx");
        var pdf = new Button { Height = 38, Content = IconText(MaterialIconKind.FilePdfBox, "طباعة PDF", Brushes.White) };
        pdf.Classes.Add("primary");
        pdf.Click += async (_, _) => await Export("pdf");
        Grid.SetColumn(excel, 4); Grid.SetColumn(pdf, 5);
        bar.Children.Add(excel); bar.Children.Add(pdf);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var card = new Border { Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), ClipToBounds = true };
        var listPanel = new DockPanel();
        var head = new Grid
        {
            Margin = new Thickness(16, 9),
            ColumnDefinitions = MakeCols()
        };
        // Header column indices must match the Grid.SetColumn indices that AddRow uses for each
        // cell.
        head.Children.Add(Th("نص الرسالة", 0));
        head.Children.Add(Th("المستلم", 1));
        head.Children.Add(Th("الصف", 2));
        head.Children.Add(Th("الفصل", 3));
        head.Children.Add(Th("بواسطة", 4));
        head.Children.Add(Th("القناة", 5));
        head.Children.Add(Th("الحالة", 6));
        var husk = new Border { Background = Res("TableHeaderBg"), Child = head };
        DockPanel.SetDock(husk, Dock.Top);
        listPanel.Children.Add(husk);
        _rows = new StackPanel();
        // Rows are plain controls in a StackPanel, so each Render creates controls for every
        // filtered message.
        listPanel.Children.Add(new ScrollViewer { Content = _rows });
        card.Child = listPanel;
        root.Children.Add(card);
        return root;
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Any exception from login or fetch ends this task before Render runs, which leaves the
        // table empty.
        await ApiClient.Instance.EnsureLoginAsync();
        _outbound = await ApiClient.Instance.GetOutboundAsync(null);
        Render();
    }

    /// <summary>
    /// التصفية المشتركة بين القائمة والتصدير.
    /// «التاريخ» هو _SentAt_ (الإرسال الفعلي) أو _CreatedAt_ إن لم يُرسَل بعد.
    /// </summary>
    private IEnumerable<OutboundDto> Filtered()
    {
        // A missing selection or a non-string Tag falls back to the empty string, which turns that
        // filter off.
        string ch = (_channelF.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        string st = (_statusF.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        string term = _search.Text?.Trim() ?? "";
        // Only the date part of each bound is kept and both ends are inclusive. With From and To
        // on the same day, a message stamped 23:59 local time that day still matches.
        DateTime? from = _range.From?.Date, to = _range.To?.Date;
        // The returned query is deferred, but the filter values are captured now. The effective
        // time is SentAt, or CreatedAt if SentAt is null, converted to local time before taking
        // the date. The search term is matched case-sensitively against body, student name,
        // recipient name or raw recipient, and null fields count as empty.
        return _outbound.Where(m =>
            (ch == "" || m.Channel == ch) &&
            (st == "" || m.Status == st) &&
            (from == null || (m.SentAt ?? m.CreatedAt).ToLocalTime().Date >= from.Value) &&
            (to == null || (m.SentAt ?? m.CreatedAt).ToLocalTime().Date <= to.Value) &&
            (term == "" || (m.Body ?? "").Contains(term) || (m.StudentName ?? "").Contains(term) || (m.RecipientName ?? "").Contains(term) || (m.Recipient ?? "").Contains(term)));
    }

    private void Render()
    {
        var list = Filtered().ToList();
        // The count reflects the filtered list, not everything loaded.
        _sub.Text = "العدد: " + Ar.Num(list.Count);
        _rows.Children.Clear();
        if (list.Count == 0) { Empty(); return; }
        foreach (var m in list)
        {
            // Any status other than wait, sending or failed, including null, gets the sent label
            // and colours.
            var (bg, fg, lbl) = m.Status switch
            {
                "wait" => ("#FFF7ED", "#C2620E", "بالانتظار"),
                "sending" => ("#DBEAFE", "#2563EB", "جارٍ الإرسال"),
                "failed" => ("#FEE2E2", "#DC2626", "فشلت"),
                _ => ("#DCFCE7", "#15803D", "أُرسلت")
            };
            // A message with ScheduledAt set or added by automatic scheduling gets a prefix; for
            // example, a scheduled failed message shows مجدولة/فشلت.
            if (m.ScheduledAt != null || m.AddedBy == "جدولة تلقائية") lbl = "مجدولة/" + lbl;
            // The name prefers StudentName, then RecipientName, then the raw Recipient;
            // whitespace-only values are skipped the same way as null.
            string who = !string.IsNullOrWhiteSpace(m.StudentName) ? m.StudentName : (string.IsNullOrWhiteSpace(m.RecipientName) ? m.Recipient : m.RecipientName);
            string when = Ui.HijriDate(m.SentAt ?? m.CreatedAt);
            // The error text is passed only for failed messages; AddRow appends it after the body.
            AddRow(OneLine(m.Body), who, m.ClassName ?? "", m.Section ?? "", m.AddedBy ?? "", m.Channel, bg, fg, lbl, when, m.Status == "failed" ? m.Error : null);
        }
    }

    private async System.Threading.Tasks.Task Export(string ext)
    {
        // The dialogs need a Window owner; if the control is not hosted in one, export does
        // nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var list = Filtered().ToList();
        if (list.Count == 0) { await Info("لا بيانات", "لا توجد رسائل لتصديرها."); return; }
        if (_busy) return;
        string savePath;
        string[] headers = { "نص الرسالة", "المستلم", "الصف", "الفصل", "بواسطة", "القناة", "الحالة", "التاريخ" };
        // Cell strings are computed up front on the UI thread, so the background write only sees
        // plain string arrays and never touches controls or _outbound.
        var rows = list.Select(m =>
        {
            var body = OneLine(m.Body);
            var name = !string.IsNullOrWhiteSpace(m.StudentName) ? m.StudentName : (string.IsNullOrWhiteSpace(m.RecipientName) ? m.Recipient : m.RecipientName);
            var cls = m.ClassName ?? "";
            var sec = m.Section ?? "";
            var by = m.AddedBy ?? "";
            // Any channel other than sms is written as WhatsApp, which matches the label AddRow
            // shows.
            var ch = m.Channel == "sms" ? "SMS" : "واتساب";
            string st = m.Status switch { "wait" => "بالانتظار", "sending" => "جارٍ الإرسال", "failed" => "فشلت", _ => "أُرسلت" };
            // Eight cells in header order; the date that the list shows beside the status badge
            // becomes its own column here.
            return new[] { body, name, cls, sec, by, ch, st, Ui.HijriDate(m.SentAt ?? m.CreatedAt) };
        }).ToList();

        bool landscape = true;
        string reportTitle = "حالة الرسائل المرسلة";
        if (ext == "pdf")
        {
            var dlg = new PdfExportDialog("حالة الرسائل المرسلة");
            if (!await dlg.ShowDialog<bool>(owner)) return;
            reportTitle = dlg.ReportTitle;
            landscape = dlg.Landscape;
            // The PDF is written to the temp folder under a name built from the current UTC tick
            // count, so the user is never asked for a location.
            savePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"messages-{DateTime.UtcNow.Ticks}.pdf");
        }
        else
        {
            var sp = owner.StorageProvider;
            var f = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "حفظ السجل",
                SuggestedFileName = "حالة-الرسائل-المرسلة.xlsx",
                DefaultExtension = "xlsx",
                FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
            });
            // Cancelling the picker, or a picked item with no local file path, ends the export
            // before anything is written.
            if (f is null || f.TryGetLocalPath() is not { } p) return;
            savePath = p;
        }

        // التصدير يعمل في خيط خلفي كي لا تتجمد الواجهة أثناء عرض نافذة التقدم.
        _busy = true;
        var load = new LoadingDialog(ext == "pdf" ? "طباعة" : "تصدير", "جارٍ التحضير…", false);
        // Shown non-modally, so the awaited Task.Run below leaves the UI thread free to draw the
        // progress window.
        load.Show(owner);
        try
        {
            if (ext == "pdf")
            {
                await System.Threading.Tasks.Task.Run(() => TableExport.Pdf(savePath, reportTitle, headers, rows, null, null, landscape));
                // الطباعة لا تنتهي بكتابة الملف وحده، فنفتحه بالمشاهد الافتراضي
                // ليتمكن المستخدم من الطباعة من نظامه.
                try { await owner.Launcher.LaunchUriAsync(new Uri(savePath)); }
                catch { /* تعذّر فتح المشاهد؛ الملف مكتوب والمستخدم يفتحه يدويًا */ }
            }
            else
            {
                await System.Threading.Tasks.Task.Run(() => TableExport.Xlsx(savePath, "حالة الرسائل المرسلة", headers, rows));
            }
        }
        catch (Exception ex) { await Info("تعذّر التصدير", ex.Message); return; }
        finally
        {
            // The finally block runs after the catch block, so on failure the progress window
            // stays open until the error dialog is dismissed; _busy is cleared on every path.
            load.Close();
            _busy = false;
        }
        // Only the Excel path reports success; a PDF counts as done once the viewer launch has
        // been attempted.
        if (ext != "pdf") await Info("تم", "تم حفظ الملف بنجاح.");
    }

    private async System.Threading.Tasks.Task Info(string title, string msg)
    {
        // Skipped silently when not hosted in a Window, and the dialog's result is ignored.
        if (TopLevel.GetTopLevel(this) is Window owner)
            await new ConfirmDialog(title, msg, "حسناً", false, "إلغاء").ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Carriage returns and newlines become spaces, runs of spaces collapse to one, and the result
    /// is trimmed. For example, "a\r\n\r\nb" becomes "a" plus four spaces plus "b", then "a b".
    /// Tabs are left as they are.
    /// </summary>
    private static string OneLine(string? s)
    {
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        s = s.Trim();
        // Truncation counts UTF-16 chars and adds no ellipsis; the result is shared by the list
        // and the export.
        return s.Length > 200 ? s[..200] : s;
    }

    private void Empty()
    {
        _rows.Children.Add(new TextBlock { Text = "لا توجد رسائل مطابقة.", FontSize = 13, Foreground = Res("TextMuted"), Margin = new Thickness(0, 40), HorizontalAlignment = HorizontalAlignment.Center });
    }

    private void AddRow(string body, string who, string className, string section, string by, string channel, string bg, string fg, string lbl, string when, string? error = null)
    {
        var row = new Grid
        {
            Margin = new Thickness(16, 7),
            ColumnDefinitions = MakeCols()
        };
        // The warning sign and error are part of the cell text, so they also appear in the
        // tooltip.
        var fullText = string.IsNullOrEmpty(error) ? body : body + "  ⚠ " + error;
        // Wrapping with MaxLines 1 and no trimming keeps the text to one line with no ellipsis;
        // the tooltip set below carries the full text.
        var msg = new TextBlock
        {
            Text = fullText,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Res("TextPrimary"),
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 1,
            TextTrimming = Avalonia.Media.TextTrimming.None
        };
        // تلميح يعرض نصّ الرسالة الكامل عند مرور الفأرة — بدلاً من الحذف.
        if (!string.IsNullOrWhiteSpace(fullText)) ToolTip.SetTip(msg, fullText);
        row.Children.Add(msg);
        var whoTb = new TextBlock { Text = who, FontSize = 13, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        if (!string.IsNullOrWhiteSpace(who)) ToolTip.SetTip(whoTb, who);
        Grid.SetColumn(whoTb, 1);
        row.Children.Add(whoTb);
        // An empty class, section or sender shows a dash; the recipient cell gets no such
        // placeholder.
        var classTb = new TextBlock { Text = string.IsNullOrWhiteSpace(className) ? "—" : className, FontSize = 13, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        Grid.SetColumn(classTb, 2);
        row.Children.Add(classTb);
        var secTb = new TextBlock { Text = string.IsNullOrWhiteSpace(section) ? "—" : section, FontSize = 13, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        Grid.SetColumn(secTb, 3);
        row.Children.Add(secTb);
        var byTb = new TextBlock { Text = string.IsNullOrWhiteSpace(by) ? "—" : by, FontSize = 13, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        Grid.SetColumn(byTb, 4);
        row.Children.Add(byTb);
        var ch = new TextBlock { Text = channel == "sms" ? "SMS" : "واتساب", FontSize = 13, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(ch, 5);
        row.Children.Add(ch);
        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Border
                {
                    // Brush.Parse turns the hex strings chosen in Render into brushes, and each
                    // row creates its own.
                    Background = Brush.Parse(bg),
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(9, 2),
                    Child = new TextBlock { Text = lbl, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse(fg) }
                },
                new TextBlock { Text = when, FontSize = 11, Foreground = Res("TextFaint"), VerticalAlignment = VerticalAlignment.Center }
            }
        };
        Grid.SetColumn(status, 6);
        row.Children.Add(status);
        _rows.Children.Add(row);
        // A one-pixel divider follows every row, including the last.
        _rows.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
    }

    private static ComboBox Filter((string, string)[] items, double w)
    {
        var cb = new ComboBox
        {
            Width = w,
            Height = 38,
            CornerRadius = new CornerRadius(10),
            Background = Res("InputBg"),
            BorderBrush = Res("InputBorder"),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        foreach (var (label, tag) in items)
            cb.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        // Starting on index 0 selects the "all" entry, whose empty tag means no filtering.
        cb.SelectedIndex = 0;
        return cb;
    }

    private static Control IconText(MaterialIconKind kind, string text, IBrush color)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = 15, Height = 15, Foreground = color, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    private static TextBlock Th(string t, int col)
    {
        var tb = new TextBlock { Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tb, col); return tb;
    }

    /// <summary>
    /// Looks the key up in the application resources; a missing key or a resource that is not a
    /// brush gives gray instead of failing. Because of the null-forgiving operator, a null
    /// Application.Current throws NullReferenceException.
    /// </summary>
    private static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;
}
