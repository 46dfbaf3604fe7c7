/*
 * Shows a filterable report of sent messages and exports it to PDF or Excel. The constructor
 * registers the flyout style, builds every control in code and starts a first load. LoadAsync
 * reads the name, kind, audience and two Hijri date ends, fetches up to DisplayCap items plus the
 * full match count from ApiClient, then RenderAsync adds one grid row per item. Export fetches
 * again with the same filters but a far larger cap, and hands string rows to TableExport. The
 * screen grid, the PDF and the Excel sheet all use the HeaderLabels column order and the same
 * formatting helpers. LoadAsync and Export share the _busy flag so that only one of them runs at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using MidaLix.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>
/// تقارير الرسائل المرسلة — قائمة بكل ما خرج من النظام (الغياب/التأخير/السلوك
/// + الرسائل الورقية مثل الجدارية والتأخير العملي) مع فلاتر (الاسم ونوع
/// الرسالة والصفة وتاريخ الإرسال) وطباعة PDF / تصدير Excel بكل النتائج.
/// </summary>
public class MessagesReportView : UserControl
{
    private TextBox _name = null!;
    /// <summary>
    /// Six day, month and year lists hold the two ends of the Hijri range. An item tagged 0 ("—")
    /// means that part is unset, and ReadDate then treats the whole end as no limit.
    /// </summary>
    private ComboBox _kind = null!, _audience = null!, _fromD = null!, _fromM = null!, _fromY = null!, _toD = null!, _toM = null!, _toY = null!;
    private Button _dateBtn = null!;
    private readonly UmAlQuraCalendar _hijri = new();
    private StackPanel _rows = null!;
    private TextBlock _count = null!, _sub = null!;
    /// <summary>
    /// Holds only the rows fetched for display, which is at most DisplayCap. _total is the full
    /// match count reported by the server, and RenderAsync compares the two to decide whether to
    /// show the truncation note.
    /// </summary>
    private List<OutboundDto> _data = new();
    private int _total;
    /// <summary>
    /// Set by LoadAsync and Export while they run. A load or export started during that time
    /// returns at once rather than waiting in a queue.
    /// </summary>
    private bool _busy;

    /// <summary>أقصى ما يُعرض على الشاشة (الأداء)؛ التصدير يجيب الكل.</summary>
    private const int DisplayCap = 1500;

    /// <summary>
    /// AddDatePopStyle runs before Build because the flyout built there relies on the "datepop"
    /// presenter class. The control has no parent yet, so the first LoadAsync finds no Window and
    /// runs without a loading dialog.
    /// </summary>
    public MessagesReportView()
    {
        AddDatePopStyle();
        Content = Build();
        _ = LoadAsync();
    }

    /// <summary>نمط النافذة المنبثقة لتحديد الفترة.</summary>
    private void AddDatePopStyle()
    {
        // Matches only flyout presenters that carry the "datepop" class, which BuildDateFlyout
        // adds to its FlyoutPresenterClasses.
        var st = new Style(x => x.OfType<FlyoutPresenter>().Class("datepop"));
        st.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Res("InputBorder")));
        st.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        st.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.White));
        st.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(14)));
        st.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)));
        Styles.Add(st);
    }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(26, 22) };

        // ----- عنوان -----
        var head = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(new TextBlock { Text = "تقارير الرسائل المرسلة", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        _sub = new TextBlock { Text = "", FontSize = 13.5, Foreground = Res("TextMuted") };
        head.Children.Add(_sub);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // ----- الفلاتر -----
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

        _name = new TextBox { Watermark = "اسم الطالب / المستلم", BorderThickness = new Thickness(0), Background = Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0), MinWidth = 150, FontSize = 13 };

        var nameGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), VerticalAlignment = VerticalAlignment.Center };
        var nameIcon = new MaterialIcon { Kind = MaterialIconKind.Magnify, Width = 16, Height = 16, Foreground = Tok("TextMuted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(_name, 0); nameGrid.Children.Add(_name);
        Grid.SetColumn(nameIcon, 1); nameGrid.Children.Add(nameIcon);

        var nameBox = new Border { Width = 210, Height = 40, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 0), Child = nameGrid };

        // Each item's Tag is the value sent to the API. The first item has a null tag, so KindVal
        // returns null and no kind filter is applied.
        _kind = Combo(("كل الأنواع", null), ("غياب", "absence"), ("تأخير", "late"), ("سلوك", "behavior"), ("ملاحظة/إذن", "note"), ("رسالة مخصّصة", "custom"), ("من ملف", "file"), ("ردّ", "reply"));
        _kind.Width = 130;
        _audience = Combo(("كل الصفات", null), ("طالب", "student"), ("معلم", "teacher"), ("مجموعات", "group"));
        _audience.Width = 120;

        // فترة الإرسال بالتقويم الهجري — يوم/شهر/سنة لكل طرف
        var (curY, curM, curD) = Ui.HijriParts(DateTime.Today);
        _fromD = NumCombo(1, 30);
        _fromM = NumCombo(1, 12);
        _fromY = NumCombo(curY - 2, curY + 1);
        _toD = NumCombo(1, 30);
        _toM = NumCombo(1, 12);
        _toY = NumCombo(curY - 2, curY + 1);
        // Both ends start on today's Hijri date, so the first load covers only today. If a value
        // has no matching tag, the list stays on "—".
        SelectTag(_fromD, curD); SelectTag(_fromM, curM); SelectTag(_fromY, curY);
        SelectTag(_toD, curD); SelectTag(_toM, curM); SelectTag(_toY, curY);

        _dateBtn = new Button { Height = 40, Content = DateBtnText(), Padding = new Thickness(12, 0), VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(10) };
        _dateBtn.Flyout = BuildDateFlyout();
        _dateBtn.Background = Tok("BrandTint");
        _dateBtn.Foreground = Tok("BrandPrimary");
        _dateBtn.BorderBrush = Tok("BrandTintBorderStrong");
        _dateBtn.BorderThickness = new Thickness(1);

        var filterBtn = new Button { Classes = { "primary" }, Content = "عرض", Height = 40, Margin = new Thickness(2, 0) };
        filterBtn.Click += async (_, _) => await LoadAsync();

        var clearBtn = new Button { Content = "مسح", Classes = { "secondary" }, Height = 38 };
        ToolTip.SetTip(clearBtn, "مسح الفلاتر");
        // Sets every date part back to "—", so ReadDate returns null for both ends and the range
        // becomes all dates rather than today. The button text is refreshed before reloading so it
        // reads "all dates".
        clearBtn.Click += async (_, _) =>
        {
            _name.Text = "";
            _kind.SelectedIndex = 0; _audience.SelectedIndex = 0;
            ResetDate(_fromD, _fromM, _fromY); ResetDate(_toD, _toM, _toY);
            _dateBtn.Content = DateBtnText();
            await LoadAsync();
        };

        foreach (Control c in new Control[] { nameBox, _kind, _audience, _dateBtn, filterBtn, clearBtn })
            filters.Children.Add(c);

        var filterCard = new Border
        {
            Background = Res("CardBg"),
            BorderBrush = Res("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 12),
            Margin = new Thickness(0, 0, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = filters
        };
        DockPanel.SetDock(filterCard, Dock.Top);
        root.Children.Add(filterCard);

        // ----- شريط العدد + التصدير -----
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 0, 2, 10) };
        _count = new TextBlock { Text = "", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_count, 0);
        actions.Children.Add(_count);

        var exports = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
        var pdfBtn = new Button { Content = IconText(MaterialIconKind.Printer, "طباعة PDF", Tok("TextSecondary")), Classes = { "secondary" }, Height = 38 };
        pdfBtn.Click += async (_, _) => await Export("pdf");
        var xlsBtn = new Button { Classes = { "primary" }, Height = 38, Content = IconText(MaterialIconKind.FileExcelOutline, "تصدير Excel", Brushes.White) };
        xlsBtn.Click += async (_, _) => await Export("xlsx");
        exports.Children.Add(pdfBtn);
        exports.Children.Add(xlsBtn);
        Grid.SetColumn(exports, 1);
        actions.Children.Add(exports);

        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);

        // ----- الجدول -----
        var tbl = new DockPanel();
        // The header grid uses the same Cols definition as every row grid in RowFor, so the header
        // labels line up with the cells below them.
        var hdr = new Grid { Margin = new Thickness(16, 9), ColumnDefinitions = new ColumnDefinitions(Cols) };
        for (var i = 0; i < HeaderLabels.Length; i++)
        {
            var c = new TextBlock { Text = HeaderLabels[i], FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(c, i); hdr.Children.Add(c);
        }
        var hdrBorder = new Border { Background = Res("TableHeaderBg"), Child = hdr };
        DockPanel.SetDock(hdrBorder, Dock.Top);
        tbl.Children.Add(hdrBorder);

        _rows = new StackPanel();
        // Every result is a real control inside a plain StackPanel. This is why the screen is
        // limited to DisplayCap rows.
        tbl.Children.Add(new ScrollViewer { Content = _rows });
        var card = GreenCard(tbl);
        root.Children.Add(card);

        return root;
    }

    private async Task LoadAsync()
    {
        if (_busy) return;
        // The date check comes before _busy is set, so refusing an impossible day leaves the flag
        // clear.
        if (NoSuchDay(_fromD, _fromM, _fromY) || NoSuchDay(_toD, _toM, _toY)) { await Info("تنبيه", "التاريخ المحدد غير موجود في هذا الشهر الهجري."); return; }
        _busy = true;
        var win = TopLevel.GetTopLevel(this) as Window;
        // The dialog is shown only when this view is hosted in a Window. Otherwise loading happens
        // with no progress display.
        var dlg = win is null ? null : new LoadingDialog("تقرير الرسائل المرسلة", "جارٍ جلب الرسائل…", true);
        dlg?.Show(win!);
        try
        {
            await ApiClient.Instance.EnsureLoginAsync();
            // The last argument caps how many items come back. rep.Total counts every match, so it
            // can be larger than rep.Items.Count.
            var rep = await ApiClient.Instance.GetMessagesReportAsync(_name.Text, KindVal(), AudienceVal(), ReadDate(_fromD, _fromM, _fromY), ReadDate(_toD, _toM, _toY), DisplayCap);
            _data = rep.Items;
            _total = rep.Total;
            dlg?.SetMessage("جارٍ عرض النتائج…");
            await RenderAsync(dlg);
        }
        finally
        {
            // Closing the dialog and clearing _busy here happens even when the login or request
            // throws. The exception still reaches the caller.
            dlg?.Close();
            _busy = false;
        }
    }

    private async Task RenderAsync(LoadingDialog? dlg)
    {
        _rows.Children.Clear();
        // Counts come from _total, not from the number of rows drawn, so they report all matches
        // even when the list is truncated.
        _count.Text = $"عدد النتائج: {Ar.Num(_total)}";
        _sub.Text = _total == 0 ? "لا توجد رسائل مطابقة." : $"{Ar.Num(_total)} رسالة مرسَلة";
        if (_data.Count == 0)
        {
            _rows.Children.Add(new TextBlock { Text = "لا توجد نتائج — جرّب توسيع الفلاتر.", FontSize = 13, Foreground = Res("TextMuted"), Margin = new Thickness(0, 40), HorizontalAlignment = HorizontalAlignment.Center });
            return;
        }
        // For example, a total of 4200 with 1500 rows fetched shows "first 1500 of 4200" and
        // points to export for the rest.
        if (_total > _data.Count)
        {
            var note = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(16, 8) };
            note.Children.Add(new MaterialIcon { Kind = MaterialIconKind.InformationOutline, Width = 15, Height = 15, Foreground = Tok("WarnIcon"), VerticalAlignment = VerticalAlignment.Top });
            note.Children.Add(new TextBlock { Text = $"يُعرض أول {Ar.Num(_data.Count)} من {Ar.Num(_total)} — استخدم «تصدير Excel» أو «طباعة PDF» للحصول على الكل.", Foreground = Tok("WarnIcon"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            _rows.Children.Add(note);
        }
        var n = _data.Count;
        for (var i = 0; i < n; i++)
        {
            _rows.Children.Add(RowFor(_data[i]));
            _rows.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
            // Pauses after every 100th row and after the last one so the UI thread can draw and
            // move the progress bar. With n = 250, progress is reported at 100, 200 and 250.
            if ((i + 1) % 100 == 0 || i == n - 1)   // كسر الرسم → الشريط يتحرك
            {
                dlg?.SetProgress(i + 1, n);
                await Task.Delay(1);
            }
        }
    }

    /// <summary>
    /// Builds one nine-column row in the same order as HeaderLabels. The name cell falls back from
    /// student name to recipient name and then to the raw recipient value. Column 2 shows the raw
    /// recipient value.
    /// </summary>
    private Control RowFor(OutboundDto m)
    {
        var g = new Grid { Margin = new Thickness(16, 7), ColumnDefinitions = new ColumnDefinitions(Cols) };
        Cell(g, DateStr(m), 0, Res("TextMuted"));
        Cell(g, m.StudentName ?? m.RecipientName ?? m.Recipient, 1, Res("TextPrimary"), FontWeight.SemiBold);
        Cell(g, m.Recipient, 2, Res("TextMuted"));
        Cell(g, m.ClassName ?? "", 3);
        Cell(g, m.Section ?? "", 4);
        Cell(g, KindAr(m.Kind), 5);
        Cell(g, AudienceAr(m.Audience), 6);
        Cell(g, ChannelAr(m.Channel), 7, Res("TextMuted"));
        // نص الرسالة — العمود الأخير (*) يأخذ الباقي
        var body = new TextBlock
        {
            Text = OneLine(m.Body),
            FontSize = 13,
            Foreground = Res("TextSecondary"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.None,
            FlowDirection = FlowDirection.RightToLeft
        };
        // Column 8 is the 2* column in Cols, so the message text takes the remaining width.
        Grid.SetColumn(body, 8);
        g.Children.Add(body);
        return g;
    }

    // ============================ التصدير ============================

    private async Task Export(string ext)
    {
        // Export needs a Window, both for its dialogs and for the storage provider. It is refused
        // when the last load found nothing, and all checks run before any dialog opens.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        if (_total == 0) { await Info("لا بيانات", "لا توجد رسائل لتصديرها."); return; }
        if (_busy) return;
        if (NoSuchDay(_fromD, _fromM, _fromY) || NoSuchDay(_toD, _toM, _toY)) { await Info("تنبيه", "التاريخ المحدد غير موجود في هذا الشهر الهجري."); return; }

        string reportTitle = "تقرير الرسائل المرسلة";
        bool landscape = true;
        bool includeLetterhead = false;
        string? savePath = null;

        // PDF asks for title, orientation and letterhead, and writes to a temp file. Excel instead
        // asks for a save location up front.
        if (ext == "pdf")
        {
            var dlg = new PdfExportDialog("تقرير الرسائل المرسلة");
            if (!await dlg.ShowDialog<bool>(owner)) return;
            reportTitle = dlg.ReportTitle;
            landscape = dlg.Landscape;
            includeLetterhead = dlg.IncludeLetterhead;
        }
        else
        {
            var save = await owner.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "حفظ التقرير",
                SuggestedFileName = "تقرير-الرسائل-المرسلة.xlsx",
                DefaultExtension = "xlsx",
                FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
            });
            // TryGetLocalPath gives null when the picked file has no local path. Cancelling the
            // picker also ends here with null, and the export stops.
            savePath = save?.TryGetLocalPath();
            if (savePath is null) return;
        }

        // _busy is set only after the user has confirmed the options, so cancelling a dialog never
        // leaves it set.
        _busy = true;
        var load = new LoadingDialog("تصدير التقرير", "جارٍ جلب كل الرسائل…", false);
        load.Show(owner);
        try
        {
            // جلب الكل (حتى 500 ألف) بنفس الفلاتر
            var rep = await ApiClient.Instance.GetMessagesReportAsync(_name.Text, KindVal(), AudienceVal(), ReadDate(_fromD, _fromM, _fromY), ReadDate(_toD, _toM, _toY), 500000);
            // When the full fetch returns no items, the rows already on screen are exported
            // instead.
            var all = rep.Items.Count > 0 ? rep.Items : _data;
            var headers = HeaderLabels;
            // Each array follows HeaderLabels order and uses the same formatters as RowFor, so the
            // file matches the screen columns.
            var rows = all.Select(m => new[] { DateStr(m), m.StudentName ?? m.RecipientName ?? m.Recipient, m.Recipient, m.ClassName ?? "", m.Section ?? "", KindAr(m.Kind), AudienceAr(m.Audience), ChannelAr(m.Channel), OneLine(m.Body) }).ToList();
            load.SetMessage($"جارٍ تجهيز الملف ({Ar.Num(rows.Count)} رسالة)…");
            if (ext == "pdf")
            {
                PdfHeader? hdr = null;
                // School data is requested only when a letterhead was asked for. If GetSchoolAsync
                // returns null, hdr stays null and the PDF has no letterhead.
                if (includeLetterhead) { var s = await ApiClient.Instance.GetSchoolAsync(); if (s != null) hdr = new PdfHeader { Letterhead = Letterhead(s), Logo = PdfHeader.FromB64(s.LogoBase64), MinistryLogo = PdfHeader.FromB64(s.MinistryLogoBase64) }; }
                // Relative column widths, one for each of the nine headers. The message text
                // column gets the largest share.
                double[] weights = { 2.0, 1.8, 1.6, 0.9, 0.9, 0.9, 0.9, 1.0, 4.5 };
                // A new GUID in the name keeps repeated exports from overwriting each other in the
                // temp folder.
                var tmp = Path.Combine(Path.GetTempPath(), $"messages-report_{Guid.NewGuid():N}.pdf");
                // File generation runs off the UI thread so the loading dialog stays responsive.
                await Task.Run(() => TableExport.Pdf(tmp, reportTitle, headers, rows, hdr, weights, landscape));
                Open(tmp);
            }
            else
            {
                await Task.Run(() => TableExport.Xlsx(savePath!, "تقرير الرسائل المرسلة", headers, rows));
                Open(savePath!);
            }
        }
        catch (Exception ex) { await Info("تعذّر التصدير", ex.Message); }
        finally { load.Close(); _busy = false; }
    }

    /// <summary>اسم المدرسة + سطور معلومات الترويسة.</summary>
    private static string Letterhead(SchoolDto s)
    {
        // Drops the last line of PrintHeader, removes blank lines and appends the school name. For
        // example, "A\r\nB\r\nC" splits into A, B, C; taking the first two gives "A\nB\n" followed
        // by the school name.
        var school = string.IsNullOrWhiteSpace(s.Name) ? "المدرسة" : s.Name.Trim();
        if (string.IsNullOrWhiteSpace(s.PrintHeader)) return school;
        var lines = s.PrintHeader.Replace("\r", "").Split('\n');
        IEnumerable<string> info = lines.Take(Math.Max(0, lines.Length - 1)).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Trim());
        return string.Join("\n", info.Append(school));
    }

    // ============================ مساعدات ============================

    private string? KindVal() => (_kind.SelectedItem as ComboBoxItem)?.Tag as string;
    /// <summary>
    /// Both helpers return the selected item's string Tag. For the first "all" item this is null,
    /// meaning no filter.
    /// </summary>
    private string? AudienceVal() => (_audience.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>
    /// Uses SentAt when present and otherwise CreatedAt. The time is converted to local time before
    /// Hijri formatting.
    /// </summary>
    private static string DateStr(OutboundDto m) => Ui.HijriDateTime((m.SentAt ?? m.CreatedAt).ToLocalTime());

    /// <summary>
    /// Kinds not listed here show as a dash.
    /// </summary>
    private static string KindAr(string k) => k switch
    {
        "absence" => "غياب",
        "late" => "تأخير",
        "behavior" => "سلوك",
        "note" => "ملاحظة",
        "custom" => "مخصّصة",
        "file" => "من ملف",
        "reply" => "ردّ",
        _ => "—"
    };

    /// <summary>
    /// Anything other than teacher or group, including null and "student", shows as student.
    /// </summary>
    private static string AudienceAr(string? a) => a switch
    {
        "teacher" => "معلم",
        "group" => "مجموعات",
        _ => "طالب"
    };

    /// <summary>
    /// Every channel except "sms", including null, is labelled WhatsApp.
    /// </summary>
    private static string ChannelAr(string? c) => c switch
    {
        "sms" => "رسالة قصيرة",
        _ => "واتساب"
    };

    /// <summary>
    /// Turns line breaks into spaces, trims, and cuts to 300 characters. For example, a
    /// 450-character body becomes its first 300 characters plus "…".
    /// </summary>
    private static string OneLine(string? s)
    {
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length <= 300 ? s : s.Substring(0, 300) + "…";
    }

    /// <summary>محتوى زر الفترة: أيقونة تقويم + الفترة الهجرية المختارة + سهم.</summary>
    private Control DateBtnText()
    {
        // One end shows "—" unless all three parts are set. The label reads "all dates" only when
        // both ends are "—"; a single unset end shows as a dash on its side of the range.
        string Side(ComboBox d, ComboBox m, ComboBox y)
        {
            int gd = TagOf(d), gm = TagOf(m), gy = TagOf(y);
            return gd != 0 && gm != 0 && gy != 0 ? $"{Ar.Num(gy)}/{Ar.Num(gm)}/{Ar.Num(gd)}" : "—";
        }
        string f = Side(_fromD, _fromM, _fromY), t = Side(_toD, _toM, _toY);
        string txt = f == "—" && t == "—" ? "كل التواريخ" : f + " – " + t;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new MaterialIcon { Kind = MaterialIconKind.Calendar, Width = 15, Height = 15, Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = txt, VerticalAlignment = VerticalAlignment.Center },
                new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Width = 14, Height = 14, Foreground = Tok("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center }
            }
        };
    }

    /// <summary>قائمة الفترة: صفّان (من / إلى) كل منهما يوم + شهر + سنة.</summary>
    private Flyout BuildDateFlyout()
    {
        // Places the same combo instances that ReadDate reads into the flyout, so picks made here
        // are the live filter values.
        StackPanel Row(string lbl, ComboBox d, ComboBox m, ComboBox y) => new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = lbl, Width = 30, FontSize = 12, Foreground = Tok("TextSecondary"), VerticalAlignment = VerticalAlignment.Center },
                d, m, y
            }
        };
        TextBlock H(string t) => new TextBlock { Text = t, Width = 64, FontSize = 11, Foreground = Tok("TextFaint"), TextAlignment = TextAlignment.Center };
        var panel = new StackPanel
        {
            Spacing = 9, Width = 280,
            Children =
            {
                new TextBlock { Text = "تحديد الفترة", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextPrimary") },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    Children = { new TextBlock { Width = 30 }, H("يوم"), H("شهر"), H("سنة") }
                },
                Row("من", _fromD, _fromM, _fromY),
                Row("إلى", _toD, _toM, _toY)
            }
        };
        var apply = new Button { Classes = { "primary" }, Content = "تطبيق", HorizontalAlignment = HorizontalAlignment.Stretch, Width = 150 };
        var clear = new Button { Content = "مسح", Classes = { "secondary" } };
        // Apply updates the button text, closes the flyout and reloads.
        apply.Click += async (_, _) => { _dateBtn.Content = DateBtnText(); (_dateBtn.Flyout as Flyout)?.Hide(); await LoadAsync(); };
        // Clear resets the parts and the button text without reloading. The list changes only
        // after Apply or the show button.
        clear.Click += (_, _) => { ResetDate(_fromD, _fromM, _fromY); ResetDate(_toD, _toM, _toY); _dateBtn.Content = DateBtnText(); };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0), Children = { apply, clear } });
        var fly = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedRight };
        fly.FlyoutPresenterClasses.Add("datepop");
        return fly;
    }

    private static void SelectTag(ComboBox cb, int value)
    {
        // Finds the item whose int Tag equals value. If there is none, the current selection is
        // kept.
        var sel = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is int v && v == value);
        if (sel != null) cb.SelectedItem = sel;
    }

    /// <summary>قائمة رقمية من min إلى max مع خيار فارغ (—).</summary>
    private static ComboBox NumCombo(int min, int max)
    {
        var cb = new ComboBox { Width = 66, Height = 40, CornerRadius = new CornerRadius(10), FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        // Tag 0 marks the "—" choice, which TagOf, ReadDate and DateBtnText all read as unset.
        cb.Items.Add(new ComboBoxItem { Content = "—", Tag = 0 });
        for (var i = min; i <= max; i++) cb.Items.Add(new ComboBoxItem { Content = Ar.Num(i), Tag = i });
        cb.SelectedIndex = 0;
        return cb;
    }

    private static void ResetDate(ComboBox d, ComboBox m, ComboBox y) { d.SelectedIndex = 0; m.SelectedIndex = 0; y.SelectedIndex = 0; }

    /// <summary>يقرأ تاريخاً هجرياً من ثلاث قوائم ويحوّله إلى ميلادي عند منتصف الليل.</summary>
    private DateTime? ReadDate(ComboBox d, ComboBox m, ComboBox y)
    {
        int gd = TagOf(d), gm = TagOf(m), gy = TagOf(y);
        if (gd == 0 || gm == 0 || gy == 0) return null;
        // A day that does not exist in the chosen Hijri month, such as day 30 of a 29-day month,
        // is caught here and reads as null; LoadAsync and Export refuse it first (NoSuchDay).
        try { return Ui.FromHijri(gy, gm, gd); } catch { return null; }
    }

    /// <summary>True when every part is picked but that day is not in the Hijri month.</summary>
    private bool NoSuchDay(ComboBox d, ComboBox m, ComboBox y) => TagOf(d) > 0 && TagOf(m) > 0 && TagOf(y) > 0 && ReadDate(d, m, y) == null;

    /// <summary>
    /// Returns 0 when nothing is selected or the Tag is not an int, which puts it in the same unset
    /// case as "—".
    /// </summary>
    private static int TagOf(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag is int v ? v : 0;

    private static ComboBox Combo(params (string, string?)[] items)
    {
        var cb = new ComboBox { Width = 150, Height = 40, CornerRadius = new CornerRadius(10), FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        foreach (var (label, val) in items)
            cb.Items.Add(new ComboBoxItem { Content = label, Tag = val });
        cb.SelectedIndex = 0;
        return cb;
    }

    private static Control Field(string label, Control input)
    {
        var sp = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 8, 0) };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Res("TextFaint") });
        sp.Children.Add(input);
        return sp;
    }

    /// <summary>
    /// ClipToBounds keeps the table header and rows inside the rounded corners.
    /// </summary>
    private static Border GreenCard(Control child) => new()
    {
        Background = Res("CardBg"),
        BorderBrush = Res("CardBorder"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        ClipToBounds = true,
        Child = child
    };

    /// <summary>
    /// Defines the column order for the screen header, the PDF and the Excel sheet. RowFor, the
    /// export row arrays, Cols and the PDF weights all rely on these nine positions.
    /// </summary>
    private static readonly string[] HeaderLabels = ["التاريخ", "المرسل له", "الجوال", "الصف", "الفصل", "النوع", "الصفة", "القناة", "نص الرسالة"];

    /// <summary>عرض الأعمدة — العمود الأخير (نص الرسالة) يأخذ الباقي *.</summary>
    private const string Cols = "110,*,100,70,70,80,70,75,2*";
    /// <summary>
    /// Text wraps to at most two lines. A null brush falls back to the TextSecondary resource.
    /// </summary>
    private static void Cell(Grid g, string text, int col, IBrush? fg = null, FontWeight w = FontWeight.Normal)
    {
        var tb = new TextBlock { Text = text, FontSize = 13, FontWeight = w, Foreground = fg ?? Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.None };
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
    }

    // ============================ مساعدات الثيم/الحوار ============================

    private static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;
    /// <summary>
    /// Looks up an application resource. A missing key, or one that is not a brush, gives gray.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    private static Control IconText(MaterialIconKind kind, string text, IBrush iconBrush)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = {
                new MaterialIcon { Kind = kind, Width = 16, Height = 16, Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
            }
        };
    }

    /// <summary>
    /// Opens the file with the shell's default application for its type. A failure to launch is
    /// ignored, and the export does not report it.
    /// </summary>
    private static void Open(string path)
    { try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { } }

    /// <summary>
    /// When the view is not in a Window, no message is shown and an already completed task is
    /// returned.
    /// </summary>
    private Task Info(string title, string msg) =>
        TopLevel.GetTopLevel(this) is not Window w ? Task.CompletedTask : new ConfirmDialog(title, msg, "حسناً", false).ShowDialog<bool>(w);
}
