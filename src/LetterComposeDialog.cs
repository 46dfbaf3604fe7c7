/*
 * Builds a modal window where the user writes one letter with brace-delimited variables and has
 * the server render it as a PDF, one letter per recipient. Editing helpers insert variables at the
 * caret or wrap the current selection in bracket tags such as [b]…[/b], and every text change
 * rescans the body so each unrecognised {…} variable gets its own input box. On generation,
 * standard variables are filled from each Recipient, counted variables from statistics fetched for
 * the chosen Hijri date range, and custom variables from those boxes, in that order. The result is
 * posted as JSON, written to the temp folder and opened. Saved templates are read from and written
 * back to the server through ApiClient.Instance.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MidaLix.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MidaLix.Views;

/// <summary>خطاب مرن يُولَّد لكل مستلم من قائمة المستلمين.
/// شريط أدوات تحرير الجزء المحدد + حقول مخصصة يكتبها المشرف + حساب تلقائي للغياب/التأخير
/// + قوالب محفوظة قابلة للحفظ والحذف + اختيار تاريخ هجري.</summary>
public class LetterComposeDialog : FormDialog
{
    /// <summary>
    /// Handle returned by Modal.AttachScrim for the owner window; Closed disposes it and sets it to
    /// null, so a repeated Closed event does nothing.
    /// </summary>
    private IDisposable? _scrim;

    /// <summary>
    /// Id is the key matched against StudentStatsDto.StudentId; a null Class, Section, NationalId
    /// or Nationality becomes an empty string in the letter.
    /// </summary>
    public record Recipient(int Id, string Name, string? Class, string? Section, string? NationalId, string? Nationality);

    private readonly IReadOnlyList<Recipient> _recipients;
    private TextBox _title = null!, _body = null!, _tplName = null!;
    private ComboBox _tplCombo = null!;
    private ComboBox _fontSize = null!, _align = null!, _lineSp = null!;
    private ComboBox _dFromY = null!, _dFromM = null!, _dFromD = null!, _dToY = null!, _dToM = null!, _dToD = null!;
    private StackPanel _dynPanel = null!;
    /// <summary>
    /// Maps each custom token, braces included (for example "{Teacher}"), to the box holding its
    /// value. RebuildDynFields clears and refills it on every body edit.
    /// </summary>
    private readonly Dictionary<string, TextBox> _dynFields = new();
    /// <summary>
    /// Gives the current Hijri year for the year lists and turns a picked year, month and day back
    /// into a DateTime.
    /// </summary>
    private readonly UmAlQuraCalendar _hijri = new();
    /// <summary>
    /// Server copy of the saved templates; LoadTemplate looks up the selected Id here, so it is
    /// replaced each time the combo items are rebuilt.
    /// </summary>
    private List<LetterTemplateDto> _templates = new();

    // رموز قياسية
    private static readonly (string Token, string Label)[] StdTokens =
    {
        ("{FullName}", "اسم الطالب"), ("{First}", "الاسم الأول"),
        ("{Class}", "الصف"), ("{Section}", "الفصل"),
        ("{NationalId}", "رقم الهوية"), ("{Nationality}", "الجنسية"),
        ("{SchoolName}", "اسم المدرسة"), ("{date}", "التاريخ"),
        ("{dayname}", "اليوم"),
    };

    // رموز محسوبة من السجل (ضمن المدى الزمني)
    private static readonly (string Token, string Label, Func<StudentStatsDto, int> Get)[] CalcTokens =
    {
        ("{عدد_الغياب}", "عدد الغياب", s => s.Absence),
        ("{عدد_التأخير}", "عدد التأخير", s => s.Late),
        ("{دقائق_التأخير}", "دقائق التأخير", s => s.LateMinutes),
        ("{عدد_المخالفات}", "عدد المخالفات", s => s.Behavior),
        ("{عدد_الإيجابيات}", "عدد الإيجابيات", s => s.Positive),
        ("{مجموع_الحسم}", "مجموع الحسم", s => s.Deduction),
        ("{عدد_الملاحظات}", "عدد الملاحظات", s => s.Notes),
    };

    /// <summary>
    /// Each pair holds a hex colour, which goes into a [c=…] tag, and the Arabic tooltip shown on
    /// its swatch.
    /// </summary>
    private static readonly (string Color, string Hex)[] Palette =
    {
        ("#000000","أسود"),("#1D39C4","أزرق"),("#096DD9","أزرق فاتح"),("#237804","أخضر"),
        ("#CF1322","أحمر"),("#D46B08","برتقالي"),("#531DAB","بنفسجي"),("#08979C","فيروزي"),
        ("#874D00","بني"),("#595959","رمادي"),
    };

    /// <summary>
    /// Case-sensitive union of the standard and counted tokens. Any other {…} text in the body,
    /// such as {Date} or {Teacher}, is treated as a custom field the user fills in.
    /// </summary>
    private static readonly HashSet<string> KnownTokens =
        StdTokens.Select(x => x.Token).Concat(CalcTokens.Select(x => x.Token)).ToHashSet();

    /// <summary>
    /// Lays out the whole form top to bottom inside one scroll viewer. Handlers wired here first
    /// fire after construction finishes, when _body, _dynPanel and the combos all exist.
    /// </summary>
    public LetterComposeDialog(IReadOnlyList<Recipient> recipients)
    {
        _recipients = recipients;

        Title = "خطاب مرن";
        Width = 680; Height = 720;
        CanResize = true; MinWidth = 580; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        // The window itself is transparent and borderless; the visible card is the rounded Border
        // built near the end, and its margin leaves room for the shadow.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var bg = new StackPanel { Margin = new Thickness(20, 16), Spacing = 10 };
        bg.Children.Add(new TextBlock { Text = "خطاب مرن", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        bg.Children.Add(new TextBlock { Text = $"يُولَّد خطاب لكل طالب من {Ar.Num(_recipients.Count)} مستلماً. المتغيّرات تُستبدل تلقائياً لكل طالب.", FontSize = 13.5, Foreground = Res("TextMuted"), TextWrapping = TextWrapping.Wrap });

        // ── قوالب محفوظة ──
        _tplCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, MinHeight = 0, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
        // Every selection change goes through LoadTemplate, including the reset to index 0 after
        // templates reload. The "— بدون —" entry has a null Tag, so selecting it leaves the body
        // untouched.
        _tplCombo.SelectionChanged += (_, _) => LoadTemplate();
        _tplName = new TextBox { Watermark = "اسم القالب…", VerticalContentAlignment = VerticalAlignment.Center, Height = 44, MinHeight = 0, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5 };
        var saveTplBtn = new Button { Content = IconLabel(MaterialIconKind.ContentSave, "حفظ قالب", Res("TextSecondary"), 15), Height = 44, Padding = new Thickness(12, 0) };
        saveTplBtn.Classes.Add("secondary");
        saveTplBtn.Click += async (_, _) => await SaveTemplate();
        var delTplBtn = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Delete, Width = 16, Height = 16, Foreground = Res("Danger") }, Height = 44, Padding = new Thickness(12, 0) };
        delTplBtn.Classes.Add("dangerOutline");
        delTplBtn.Click += async (_, _) => await DeleteTemplate();
        // Columns hold the template combo, the name box, the save button and the delete button,
        // with 8-pixel gaps. The buttons sit in bottom-aligned panels so they line up with the
        // boxes rather than with the labels above them.
        var tplRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,Auto,8,Auto") };
        Put(tplRow, 0, Field("قالب محفوظ", _tplCombo));
        Put(tplRow, 2, Field("اسم القالب", _tplName));
        var sp1 = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom }; sp1.Children.Add(saveTplBtn); Grid.SetColumn(sp1, 4); tplRow.Children.Add(sp1);
        var sp2 = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom }; sp2.Children.Add(delTplBtn); Grid.SetColumn(sp2, 6); tplRow.Children.Add(sp2);
        bg.Children.Add(tplRow);

        // ── العنوان ──
        _title = new TextBox { Text = "خطاب", VerticalContentAlignment = VerticalAlignment.Center, Height = 44, MinHeight = 0, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5 };
        bg.Children.Add(Field("عنوان الخطاب", _title));

        // ── نمط النص ──
        _fontSize = TagCombo(new[] { ("صغير ١١","11"),("عادي ١٣","13"),("متوسط ١٥","15"),("كبير ١٧","17"),("كبير جداً ٢٠","20") }, "13");
        _align = TagCombo(new[] { ("يمين","right"),("وسط","center"),("ضبط","justify") }, "right");
        // Line-spacing tags are decimal strings with a dot, for example "1.7", which is why
        // GeneratePdf parses them with CultureInfo.InvariantCulture.
        _lineSp = TagCombo(new[] { ("ضيّق ١.٣","1.3"),("عادي ١.٧","1.7"),("واسع ٢.٠","2.0") }, "1.7");
        var styleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
        Put(styleRow, 0, Field("حجم الخط", _fontSize));
        Put(styleRow, 2, Field("المحاذاة", _align));
        Put(styleRow, 4, Field("تباعد الأسطر", _lineSp));
        bg.Children.Add(styleRow);

        // ── متغيّرات قياسية ──
        bg.Children.Add(new TextBlock { Text = "متغيّرات الطالب", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("BrandPrimary") });
        var tokenRow = new WrapPanel();
        foreach (var (token, label) in StdTokens) tokenRow.Children.Add(TokenBtn(token, label, false));
        bg.Children.Add(tokenRow);

        bg.Children.Add(new TextBlock { Text = "متغيّرات محسوبة (ضمن المدى الزمني أدناه)", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("WarnIcon") });
        // Counted tokens are styled with the warning colours so they stand apart from the standard
        // ones; their values depend on the date range chosen just below.
        var calcRow = new WrapPanel();
        foreach (var (token, label, _) in CalcTokens) calcRow.Children.Add(TokenBtn(token, label, true));
        bg.Children.Add(calcRow);

        var dateRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        // The out parameters store the year, month and day combos in the fields that PickedDate
        // reads later. Leaving all three at "—" means no bound on that side.
        Put(dateRow, 0, Field("من (للمتغيّرات المحسوبة)", DatePicker(out _dFromY, out _dFromM, out _dFromD)));
        Put(dateRow, 2, Field("إلى", DatePicker(out _dToY, out _dToM, out _dToD)));
        bg.Children.Add(dateRow);

        // ── نص الخطاب + شريط التحرير ──
        var bodyHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        bodyHeader.Children.Add(new TextBlock { Text = "نص الخطاب", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        // Forced left-to-right so the buttons keep a fixed order inside the right-to-left window.
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Left, FlowDirection = FlowDirection.LeftToRight };
        // Bold, italic and underline wrap the selection in [b], [i] and [u] pairs that travel to
        // the server inside the letter text.
        toolbar.Children.Add(ToolBtnIcon(MaterialIconKind.FormatBold, "غامق", () => Wrap("[b]", "[/b]")));
        toolbar.Children.Add(ToolBtnIcon(MaterialIconKind.FormatItalic, "مائل", () => Wrap("[i]", "[/i]")));
        toolbar.Children.Add(ToolBtnIcon(MaterialIconKind.FormatUnderline, "تسطير", () => Wrap("[u]", "[/u]")));
        toolbar.Children.Add(ColorTool());
        toolbar.Children.Add(SizeTool());
        // The click action is null here because the table dialog is awaited, so an async handler
        // is attached on the next line instead.
        var tableBtn = ToolBtn(IconLabel(MaterialIconKind.Table, "جدول", Res("TextSecondary"), 15), "إدراج جدول", null);
        tableBtn.Click += async (_, _) => await InsertTable();
        toolbar.Children.Add(tableBtn);
        Grid.SetColumn(toolbar, 1);
        bodyHeader.Children.Add(toolbar);
        bg.Children.Add(bodyHeader);

        _body = new TextBox
        {
            Text = "المكرم ولي أمر الطالب {FullName} (الصف {Class} / {Section})،\n\n",
            Height = 150, MinHeight = 150, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Top,
        };
        // Subscribed after Text is set in the initializer, so the default body does not raise it;
        // the explicit RebuildDynFields call at the end of the constructor covers that text.
        _body.TextChanged += (_, _) => RebuildDynFields();
        bg.Children.Add(_body);

        // ── حقول مخصصة ──
        _dynPanel = new StackPanel { Spacing = 6 };
        bg.Children.Add(_dynPanel);

        // ── الأزرار ──
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        var cancel = new Button { Content = "إغلاق", Height = 44, Padding = new Thickness(20, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Classes.Add("secondary");
        cancel.Click += (_, _) => Close();
        var prev = new Button { Content = IconLabel(MaterialIconKind.Eye, "معاينة (أول طالب)", Res("TextSecondary"), 16), Height = 44, Padding = new Thickness(14, 0) };
        prev.Classes.Add("secondary");
        // The preview renders only the first recipient into its own file name, so it does not
        // overwrite a full letter.pdf that may still be open.
        prev.Click += async (_, _) => { if (_recipients.Count > 0) await GeneratePdf(_recipients.Take(1).ToList(), "letter-preview.pdf"); };
        var ok = new Button { Height = 44, Padding = new Thickness(18, 0) };
        ok.Classes.Add("primary");
        ok.Content = IconLabel(MaterialIconKind.FilePdfBox, "توليد PDF", Brushes.White, 16);
        ok.Click += async (_, _) => await GeneratePdf(_recipients, "letter.pdf");
        btnRow.Children.Add(cancel); btnRow.Children.Add(prev); btnRow.Children.Add(ok);
        bg.Children.Add(btnRow);

        // Escape يُغلق الحوار.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        // The white card holds the scroll viewer. ClipToBounds keeps the scrolled content inside
        // the rounded corners.
        var clsHero = new Border { Background = Brushes.White, BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Margin = new Thickness(16), ClipToBounds = true, BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000") };
        clsHero.Child = new ScrollViewer { Content = bg };
        Content = clsHero;

        // The scrim goes on the owner only once the window has opened, because Owner is not yet
        // set while the constructor runs.
        Opened += (_, _) => { if (Owner is Window owner) _scrim = Modal.AttachScrim(owner); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
        // Builds custom fields for the initial body text, which set no TextChanged event.
        RebuildDynFields();
        // Not awaited: the template combo stays empty until the server replies, and then
        // LoadTemplates fills it on the UI thread.
        _ = LoadTemplates();
    }

    // ════════════════════ زر متغيّر ════════════════════

    private Button TokenBtn(string token, string label, bool isCalc)
    {
        // Counted tokens use the warning palette and standard ones use the brand palette, matching
        // the two section headings.
        var btn = new Button
        {
            Content = label, FontSize = 11.5, MinHeight = 0, Margin = new Thickness(0, 0, 5, 4), Padding = new Thickness(9, 3),
            CornerRadius = new CornerRadius(8),
            Background = isCalc ? Res("WarnBg") : Res("BrandTint"),
            BorderBrush = isCalc ? Res("WarnIcon") : Res("BrandTintBorderStrong"),
            Foreground = isCalc ? Res("WarnIcon") : Res("BrandPrimary"), BorderThickness = new Thickness(1),
        };
        btn.Click += (_, _) => InsertToken(token);
        return btn;
    }

    /// <summary>
    /// Inserts at the caret and moves the caret past the token. For example, the caret at 5 with
    /// "{Class}" leaves the caret at 12. The clamp keeps a stale caret inside the current text.
    /// </summary>
    private void InsertToken(string token)
    {
        var text = _body.Text ?? "";
        var pos = Math.Clamp(_body.CaretIndex, 0, text.Length);
        _body.Text = text.Insert(pos, token);
        _body.CaretIndex = pos + token.Length;
        _body.Focus();
    }

    /// <summary>
    /// Collects each unrecognised {…} token once, in order of first appearance. The regex forbids
    /// braces and line breaks inside, so "{a{b}" yields only "{b}". Values typed for tokens that
    /// are still present survive the rebuild.
    /// </summary>
    private void RebuildDynFields()
    {
        var found = new List<string>();
        foreach (Match m in Regex.Matches(_body.Text ?? "", @"\{([^{}\n]+)\}"))
        {
            var tok = m.Value;
            if (!KnownTokens.Contains(tok) && !found.Contains(tok)) found.Add(tok);
        }
        // Values are copied out before the boxes are discarded, so an edit elsewhere in the body
        // does not wipe what the user already typed.
        var existing = _dynFields.Where(kv => found.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value.Text);
        _dynFields.Clear();
        _dynPanel.Children.Clear();
        // With no custom tokens the panel stays empty, including its heading.
        if (found.Count == 0) return;

        _dynPanel.Children.Add(new TextBlock { Text = "حقول مخصّصة (اكتب قيمتها — تُطبَّق على جميع الخطابات)", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary") });
        foreach (var tok in found)
        {
            var tb = new TextBox { Text = existing.TryGetValue(tok, out var v) ? v : "", VerticalContentAlignment = VerticalAlignment.Center, Height = 44, MinHeight = 0, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5 };
            _dynFields[tok] = tb;
            // The label is the token without its braces, so "{Teacher}" is labelled "Teacher".
            _dynPanel.Children.Add(Field(tok.Trim('{', '}'), tb));
        }
    }

    /// <summary>
    /// Returns early with a message when there are no recipients, the body is blank, a fully picked
    /// date is invalid, rendering fails or saving fails.
    /// </summary>
    private async Task GeneratePdf(IReadOnlyList<Recipient> recips, string fileName)
    {
        if (recips.Count == 0) { await Info("تنبيه", "لا يوجد مستلمون."); return; }
        if (string.IsNullOrWhiteSpace(_body.Text)) { await Info("تنبيه", "يرجى كتابة نص الخطاب."); return; }
        await ApiClient.Instance.EnsureLoginAsync();

        var body = _body.Text!;
        // Statistics are fetched only when the body uses at least one counted token; otherwise the
        // date pickers are ignored.
        var usesCalc = CalcTokens.Any(c => body.Contains(c.Token));
        var stats = new Dictionary<int, StudentStatsDto>();
        if (usesCalc)
        {
            var from = PickedDate(_dFromY, _dFromM, _dFromD);
            var to = PickedDate(_dToY, _dToM, _dToD);
            // A null date is an error only when all three of its combos are set, which means the
            // day does not exist in that month, such as day 30 of a 29-day month. A partly set
            // date is treated as no bound.
            if ((from == null && AllSet(_dFromY, _dFromM, _dFromD)) || (to == null && AllSet(_dToY, _dToM, _dToD)))
            { await Info("تنبيه", "التاريخ المحدد غير موجود في هذا الشهر الهجري."); return; }
            var all = await ApiClient.Instance.GetStudentStatsAsync(recips.Select(r => r.Id), from, to);
            // Keyed by StudentId. ToDictionary throws if the server returns the same StudentId
            // twice.
            stats = all.ToDictionary(r => r.StudentId, r => r);
        }

        // Date and day name are computed once, so every letter in the batch carries the same
        // values.
        var hijri = Ui.HijriDate(DateTime.Today);
        var day = Ui.DayName(DateTime.Today);
        // A snapshot of the custom values taken now; edits made while the request is running do
        // not affect this batch.
        var dynVals = _dynFields.ToDictionary(kv => kv.Key, kv => kv.Value.Text ?? "");

        var list = recips.Select(r =>
        {
            // Standard tokens are replaced first, then counted ones, then custom ones. So
            // "{FullName}" typed inside a custom value stays literal, because its replacement has
            // already run.
            var text = body
                .Replace("{FullName}", r.Name).Replace("{First}", Ui.FirstName(r.Name))
                .Replace("{Class}", r.Class ?? "").Replace("{Section}", r.Section ?? "")
                .Replace("{NationalId}", r.NationalId ?? "").Replace("{Nationality}", r.Nationality ?? "")
                .Replace("{SchoolName}", ApiClient.Instance.SchoolName).Replace("{date}", hijri).Replace("{dayname}", day);
            if (usesCalc)
            {
                // A recipient missing from the statistics leaves s null, and every counted token
                // then prints as Ar.Num(0).
                stats.TryGetValue(r.Id, out var s);
                foreach (var c in CalcTokens)
                    if (text.Contains(c.Token)) text = text.Replace(c.Token, Ar.Num(s is null ? 0 : c.Get(s)));
            }
            // Custom values replace every occurrence of their token, braces included, and an empty
            // box removes the token.
            foreach (var kv in dynVals) text = text.Replace(kv.Key, kv.Value);
            // @class is needed because class is a C# keyword. Each entry carries the recipient's
            // own fully substituted text.
            return new { name = r.Name, @class = r.Class ?? "", section = r.Section ?? "", text };
        }).ToList();

        // showSchool and showSig are fixed and textColor is always black. Per-span colour comes
        // only from the [c=…] tags in the text.
        var req = new
        {
            title = _title.Text?.Trim(), date = hijri, showSchool = false, showSig = true,
            recipients = list, fontSize = double.TryParse(Tag(_fontSize), NumberStyles.Any, CultureInfo.InvariantCulture, out var fs) ? fs : 13,
            textColor = "#000000", align = Tag(_align) ?? "right", lineSpacing = double.TryParse(Tag(_lineSp), NumberStyles.Any, CultureInfo.InvariantCulture, out var ls) ? ls : 1.7,
        };
        var pdf = await ApiClient.Instance.PostReportAsync("api/reports/parent-form", req);
        // A null result from PostReportAsync is reported as a connection problem.
        if (pdf == null) { await Info("تعذّر", "تعذّر إنشاء الخطاب. تأكد من الاتصال بالخادم."); return; }
        // A fixed name in the temp folder, so each run overwrites the previous file of the same
        // name.
        var path = Path.Combine(Path.GetTempPath(), fileName);
        try { await File.WriteAllBytesAsync(path, pdf); }
        catch { await Info("تعذّر", "تعذّر حفظ الخطاب. قد يكون الملف السابق مفتوحاً في برنامج آخر."); return; }
        try
        {
            var top = TopLevel.GetTopLevel(this);
            // Opens the PDF with the system's default handler through a file Uri. If launching
            // throws, the user is told the file is in the temp folder.
            if (top != null) await top.Launcher.LaunchUriAsync(new Uri(path));
        }
        catch { await Info("تم الحفظ", "تم حفظ الخطاب في مجلد المؤقتات."); }
    }

    private Button ToolBtn(object content, string tip, Action? onClick)
    {
        var b = new Button { Content = content, FontSize = 13, Padding = new Thickness(8, 4), CornerRadius = new CornerRadius(8), Background = Res("CardBg"), Foreground = Res("TextSecondary"), BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1) };
        ToolTip.SetTip(b, tip);
        // With a null action the button gets no Click handler, and callers attach a flyout or an
        // async handler instead.
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    private Button ToolBtnIcon(MaterialIconKind kind, string tip, Action onClick)
    {
        return ToolBtn(new MaterialIcon { Kind = kind, Width = 16, Height = 16, Foreground = Res("TextSecondary") }, tip, onClick);
    }

    /// <summary>
    /// Falls back to gray when the key is missing or the resource is not a brush, so a missing
    /// theme entry does not break layout.
    /// </summary>
    private static IBrush Res(string key) => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;

    // محتوى زر: أيقونة + نص.
    private static StackPanel IconLabel(MaterialIconKind kind, string text, IBrush fg, double size = 16) =>
        new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
            },
        };

    /// <summary>
    /// Adds a chevron after the icon and text to show that the button opens a flyout.
    /// </summary>
    private static StackPanel IconLabelChevron(MaterialIconKind kind, string text)
    {
        var panel = IconLabel(kind, text, Res("TextSecondary"), 16);
        panel.Children.Add(new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Width = 14, Height = 14, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    private Control ColorTool()
    {
        var btn = ToolBtn(IconLabelChevron(MaterialIconKind.FormatColorText, "لون"), "لون جزء من النص", null);
        // A MaxWidth of 210 wraps the ten 24-pixel swatches into rows of about six.
        var wrapP = new WrapPanel { MaxWidth = 210 };
        foreach (var (color, name) in Palette)
        {
            var swatch = new Button
            {
                Width = 24, Height = 24, Padding = new Thickness(0), Margin = new Thickness(0, 0, 5, 5),
                Background = Brush.Parse(color), CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1),
                BorderBrush = Brush.Parse("#d0d0d0"),
            };
            ToolTip.SetTip(swatch, name);
            var c = color;
            // Wraps the selection in [c=#hex]…[/c] and closes the flyout, so one click applies a
            // colour.
            swatch.Click += (_, _) => { Wrap($"[c={c}]", "[/c]"); (btn.Flyout as Flyout)?.Hide(); };
            wrapP.Children.Add(swatch);
        }
        btn.Flyout = new Flyout { Content = new Border { Padding = new Thickness(8), Child = wrapP } };
        return btn;
    }

    private Control SizeTool()
    {
        var btn = ToolBtn(IconLabelChevron(MaterialIconKind.FormatSize, "حجم"), "حجم جزء من النص", null);
        var menu = new MenuFlyout();
        // Offers absolute point sizes written as [s=N]…[/s], independent of the base font size
        // chosen in the style row.
        foreach (var s in new[] { 11, 13, 15, 18, 22 })
        {
            var it = new MenuItem { Header = Ar.Num(s) };
            var size = s;
            it.Click += (_, _) => Wrap($"[s={size}]", "[/s]");
            menu.Items.Add(it);
        }
        btn.Flyout = menu;
        return btn;
    }

    /// <summary>يُغلِّف التحديد بوسوم تنسيق.</summary>
    private void Wrap(string open, string close)
    {
        var text = _body.Text ?? "";
        // Selection ends are ordered with Min and Max because SelectionStart can exceed
        // SelectionEnd when the selection was made backwards.
        var s = Math.Min(_body.SelectionStart, _body.SelectionEnd);
        var e = Math.Max(_body.SelectionStart, _body.SelectionEnd);
        s = Math.Clamp(s, 0, text.Length); e = Math.Clamp(e, 0, text.Length);
        // With nothing selected, an empty tag pair is inserted and the caret is placed between the
        // tags, ready for typing.
        if (s == e)
        {
            _body.Text = text.Insert(s, open + close);
            _body.CaretIndex = s + open.Length;
        }
        else
        {
            // With the selection from 4 to 9 and [b] tags, the text becomes text[..4] + "[b]" +
            // text[4..9] + "[/b]" + text[9..], and the caret lands at 9 + 3 + 4 = 16, after the
            // closing tag.
            _body.Text = text[..s] + open + text[s..e] + close + text[e..];
            _body.CaretIndex = e + open.Length + close.Length;
        }
        _body.Focus();
    }

    private async Task InsertTable()
    {
        // The table dialog needs a Window owner; without one the call returns without doing
        // anything.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var md = await new TableBuilderDialog().ShowDialog<string?>(owner);
        // A cancelled or empty result leaves the body unchanged.
        if (string.IsNullOrEmpty(md)) return;
        var text = _body.Text ?? "";
        var pos = Math.Clamp(_body.CaretIndex, 0, text.Length);
        _body.Text = text.Insert(pos, md);
        _body.CaretIndex = pos + md.Length;
    }

    // ════════════════════ أدوات النمط ════════════════════

    private static ComboBox TagCombo((string Text, string Tag)[] items, string sel)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, MinHeight = 0, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var (text, tag) in items) c.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
        // FindIndex gives -1 when no tag matches sel, and Math.Max turns that into the first item.
        c.SelectedIndex = Math.Max(0, Array.FindIndex(items, x => x.Tag == sel));
        return c;
    }

    /// <summary>
    /// Returns null when nothing is selected or the tag is not a string.
    /// </summary>
    private static string? Tag(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag as string;

    // ════════════════════ قوالب محفوظة ════════════════════

    private async Task LoadTemplates()
    {
        // Replaces the cached list before rebuilding the combo, so the Ids in the items always
        // match _templates.
        _templates = await ApiClient.Instance.GetLetterTemplatesAsync();
        _tplCombo.Items.Clear();
        _tplCombo.Items.Add(new ComboBoxItem { Content = "— بدون —", Tag = null });
        // Each item's Tag is the template Id, boxed as int; LoadTemplate and DeleteTemplate read
        // it back with "as int?".
        foreach (var t in _templates) _tplCombo.Items.Add(new ComboBoxItem { Content = t.Name, Tag = t.Id });
        // Resetting to index 0 raises SelectionChanged, and LoadTemplate ignores that because the
        // Tag is null.
        _tplCombo.SelectedIndex = 0;
    }

    private void LoadTemplate()
    {
        var id = (_tplCombo.SelectedItem as ComboBoxItem)?.Tag as int?;
        if (id == null) return;
        var t = _templates.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        // Replaces the whole body. This raises TextChanged, so custom-field values for tokens not
        // in the template are dropped.
        _body.Text = t.Body;
        _tplName.Text = t.Name;
        RebuildDynFields();
    }

    private async Task SaveTemplate()
    {
        // The name is trimmed before saving, so "  a " is stored as "a".
        var name = _tplName.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name)) { await Info("تنبيه", "يرجى إدخال اسم القالب."); return; }
        if (string.IsNullOrWhiteSpace(_body.Text)) { await Info("تنبيه", "النص فارغ."); return; }
        var r = await ApiClient.Instance.SaveLetterTemplateAsync(name, _body.Text!, false);
        // After a successful save the list is reloaded, and the combo returns to "— بدون —" while
        // the body stays as it is.
        if (r.IsSuccessStatusCode) { await LoadTemplates(); await Info("تم ✓", "تم حفظ القالب."); }
        else await Info("تعذّر", "تعذّر حفظ القالب.");
    }

    private async Task DeleteTemplate()
    {
        var id = (_tplCombo.SelectedItem as ComboBoxItem)?.Tag as int?;
        if (id == null) { await Info("تنبيه", "اختر قالباً محفوظاً لحذفه."); return; }
        // Deletes by the selected Id with no confirmation. Only a successful response reloads the
        // list.
        var r = await ApiClient.Instance.DeleteLetterTemplateAsync(id.Value);
        if (r.IsSuccessStatusCode) await LoadTemplates();
    }

    // ════════════════════ اختيار تاريخ هجري ════════════════════

    private Control DatePicker(out ComboBox y, out ComboBox m, out ComboBox d)
    {
        // Year lists are centred on today's Umm al-Qura year, so they change when the Hijri year
        // rolls over.
        var hy = _hijri.GetYear(DateTime.Today);
        // Days always run from 01 to 30 whatever the month; PickedDate rejects a day that the
        // chosen month lacks.
        d = OptCombo(Enumerable.Range(1, 30).Select(i => i.ToString("00")));
        m = OptCombo(Enumerable.Range(1, 12).Select(i => i.ToString("00")));
        // Nine years, from seven before the current Hijri year through one after. With year 1446
        // the list runs from 1439 to 1447.
        y = OptCombo(Enumerable.Range(hy - 7, 9).Select(i => i.ToString()));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,Auto,4,Auto") };
        Grid.SetColumn(y, 0); Grid.SetColumn(m, 2); Grid.SetColumn(d, 4);
        grid.Children.Add(y); grid.Children.Add(m); grid.Children.Add(d);
        return grid;
    }

    private DateTime? PickedDate(ComboBox y, ComboBox m, ComboBox d)
    {
        // Index 0 is the "—" placeholder, so any unset part gives null, which means no bound.
        if (y.SelectedIndex <= 0 || m.SelectedIndex <= 0 || d.SelectedIndex <= 0) return null;
        try
        {
            // ToDateTime throws for a day the month does not have or a year outside the calendar's
            // range, and the catch turns either case into null.
            return _hijri.ToDateTime(int.Parse((string)((ComboBoxItem)y.SelectedItem!).Content!),
                int.Parse((string)((ComboBoxItem)m.SelectedItem!).Content!),
                int.Parse((string)((ComboBoxItem)d.SelectedItem!).Content!), 0, 0, 0, 0);
        }
        catch { return null; }
    }

    private static ComboBox OptCombo(IEnumerable<string> items)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 56, Height = 44, MinHeight = 0, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
        // The "—" item is added first and selected, so every picker starts unset.
        c.Items.Add(new ComboBoxItem { Content = "—" });
        foreach (var i in items) c.Items.Add(new ComboBoxItem { Content = i });
        c.SelectedIndex = 0;
        return c;
    }

    private static void Put(Grid g, int col, Control c) { Grid.SetColumn(c, col); g.Children.Add(c); }

    /// <summary>
    /// Lets GeneratePdf tell "not chosen" apart from "chosen but invalid" when PickedDate returns
    /// null.
    /// </summary>
    private static bool AllSet(ComboBox y, ComboBox m, ComboBox d) =>
        y.SelectedIndex > 0 && m.SelectedIndex > 0 && d.SelectedIndex > 0;

    private static Control Field(string label, Control control) =>
        new StackPanel { Spacing = 4, Children = { new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary") }, control } };

    private Task Info(string t, string m)
    {
        // Without a Window owner the message is skipped and a completed task is returned, so
        // callers still continue after awaiting it.
        if (TopLevel.GetTopLevel(this) is not Window owner) return Task.CompletedTask;
        return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(owner);
    }
}
