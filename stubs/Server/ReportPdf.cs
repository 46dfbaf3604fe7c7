// Stand-in for the school API server: the report PDFs, drawn in Arabic (right to left) with QuestPDF.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MidaLix.Server;

/// <summary>A table report: headers, rows, an optional totals row and the look options.</summary>
public record TableReport(string Title, List<string> SubLines, string[] Headers, List<string[]> Rows, string[]? Totals,
    bool Landscape, bool Shade, bool Bordered, float FontSize);

/// <summary>One letter or form page: its recipient line and body (body may carry letter markup).</summary>
public record LetterPage(string Name, string Class, string Section, string Body);

public record LetterStyle(float FontSize, string Align, float LineSpacing, string Color, bool Markup);

public static class ReportPdf
{
    /// <summary>The font family with Arabic glyphs that the server ships beside itself.</summary>
    public static string Font = "Rubik";

    static ReportPdf() => QuestPDF.Settings.License = LicenseType.Community;

    /// <summary>yyyy/MM/dd in the Umm al-Qura calendar, with Arabic-Indic digits.</summary>
    public static string Hijri(DateTime d)
    {
        var c = new UmAlQuraCalendar();
        try { return Ar($"{c.GetYear(d):0000}/{c.GetMonth(d):00}/{c.GetDayOfMonth(d):00}"); }
        catch { return Ar(d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)); }
    }

    /// <summary>ASCII digits as Arabic-Indic.</summary>
    public static string Ar(string s) => string.Concat(s.Select(ch => ch is >= '0' and <= '9' ? (char)('٠' + ch - '0') : ch));

    static void Setup(PageDescriptor page, bool landscape, float fontSize = 11)
    {
        page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4.Portrait());
        page.Margin(1.2f, Unit.Centimetre);
        page.ContentFromRightToLeft();
        page.DefaultTextStyle(x => x.FontFamily(Font).FontSize(fontSize));
        page.Footer().AlignCenter().Text(t => { t.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Grey.Darken1)); t.Span("صفحة "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
    }

    static void Letterhead(ColumnDescriptor col, string[] letterhead)
    {
        if (letterhead.Length == 0) return;
        col.Item().Column(c => { foreach (var l in letterhead) c.Item().Text(l).Bold().FontSize(10.5f).FontColor(Colors.Grey.Darken3); });
        col.Item().PaddingVertical(4).LineHorizontal(0.8f).LineColor(Colors.Grey.Lighten1);
    }

    // ---- table reports (flexible report) -------------------------------------------------------

    public static byte[] Table(TableReport r, string[] letterhead) => Document.Create(doc => doc.Page(page =>
    {
        Setup(page, r.Landscape, r.FontSize);
        page.Header().Column(h =>
        {
            Letterhead(h, letterhead);
            h.Item().AlignCenter().Text(r.Title).Bold().FontSize(15);
            foreach (var s in r.SubLines) h.Item().AlignCenter().Text(s).FontSize(9).FontColor(Colors.Grey.Darken2);
            h.Item().Height(8);
        });
        page.Content().Table(t =>
        {
            t.ColumnsDefinition(cd => { foreach (var hd in r.Headers) if (hd == "م") cd.ConstantColumn(28); else cd.RelativeColumn(); });
            IContainer Cell(IContainer c, int row) => (r.Bordered ? c.Border(0.5f).BorderColor(Colors.Grey.Darken1) : c)
                .Background(r.Shade && row % 2 == 1 ? "#F2F5FA" : "#FFFFFF").PaddingVertical(3).PaddingHorizontal(4);
            t.Header(h => { foreach (var hd in r.Headers) h.Cell().Element(c => (r.Bordered ? c.Border(0.5f) : c).Background("#E3ECFA").Padding(4)).Text(hd).Bold(); });
            if (r.Rows.Count == 0)
                t.Cell().ColumnSpan((uint)r.Headers.Length).Element(c => Cell(c, 0)).AlignCenter().Text("لا توجد بيانات");
            for (int i = 0; i < r.Rows.Count; i++)
                for (int j = 0; j < r.Headers.Length; j++)
                    t.Cell().Element(c => Cell(c, i)).Text(j < r.Rows[i].Length ? r.Rows[i][j] : "");
            if (r.Totals != null)
                foreach (var v in r.Totals) t.Cell().Element(c => (r.Bordered ? c.Border(0.5f) : c).Background("#E3ECFA").Padding(4)).Text(v).Bold();
        });
    })).GeneratePdf();

    // ---- letters and parent forms --------------------------------------------------------------

    /// <summary>One page (or more when long) per recipient, in order.</summary>
    public static byte[] Letters(string title, string date, string[] letterhead, List<LetterPage> pages, bool signature, LetterStyle style) =>
        Document.Create(doc => doc.Page(page =>
        {
            Setup(page, false, style.FontSize);
            page.Content().Column(col =>
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    var p = pages[i];
                    if (i > 0) col.Item().PageBreak();
                    Letterhead(col, letterhead);
                    col.Item().PaddingTop(6).AlignCenter().Text(title).Bold().FontSize(style.FontSize + 5);
                    col.Item().PaddingTop(6).AlignLeft().Text("التاريخ: " + date).FontSize(10);
                    var who = new List<string>();
                    if (p.Name != "") who.Add("الطالب: " + p.Name);
                    var cls = string.Join(" / ", new[] { p.Class, p.Section }.Where(x => x != ""));
                    if (cls != "") who.Add("الصف: " + cls);
                    if (who.Count > 0) col.Item().PaddingTop(4).Text(string.Join(" — ", who)).SemiBold();
                    col.Item().PaddingTop(12).Element(c => Body(c, p.Body, style));
                    if (signature) Signatures(col, "ولي الأمر", "مدير المدرسة / الختم");
                }
            });
        })).GeneratePdf();

    static void Signatures(ColumnDescriptor col, params string[] who)
    {
        col.Item().PaddingTop(36).Row(row =>
        {
            foreach (var w in who)
                row.RelativeItem().Column(c =>
                {
                    c.Item().AlignCenter().Text(w).SemiBold();
                    c.Item().PaddingTop(6).AlignCenter().Text("الاسم: ……………………");
                    c.Item().PaddingTop(6).AlignCenter().Text("التوقيع: ……………………");
                });
        });
    }

    /// <summary>The body: paragraphs (markup when the style allows it) and [table] blocks.</summary>
    static void Body(IContainer container, string body, LetterStyle style) => container.Column(col =>
    {
        col.Spacing(6);
        foreach (var (isTable, text) in Blocks(body, style.Markup))
        {
            if (isTable)
            {
                var rows = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim() != "").Select(l => l.Split('|')).ToList();
                if (rows.Count == 0) continue;
                int n = rows.Max(r => r.Length);
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(cd => { for (int j = 0; j < n; j++) cd.RelativeColumn(); });
                    for (int i = 0; i < rows.Count; i++)
                        for (int j = 0; j < n; j++)
                        {
                            var cell = j < rows[i].Length ? rows[i][j].Trim() : "";
                            var bg = i == 0 ? "#E3ECFA" : "#FFFFFF";
                            t.Cell().Border(0.5f).Background(bg).Padding(4).Text(tx => Spans(tx, cell, style with { Align = "right" }, bold: i == 0));
                        }
                });
                continue;
            }
            if (text.Trim('\n', '\r', ' ') == "") continue;
            col.Item().Text(tx => Spans(tx, text.Trim('\n', '\r'), style, bold: false));
        }
    });

    /// <summary>Splits the body into text and [table]…[/table] blocks (an unclosed table stays text).</summary>
    static IEnumerable<(bool Table, string Text)> Blocks(string body, bool markup)
    {
        if (!markup) { yield return (false, body); yield break; }
        int pos = 0;
        foreach (Match m in Regex.Matches(body, @"\[table\]\s*\n?(.*?)\[/table\]", RegexOptions.Singleline))
        {
            yield return (false, body[pos..m.Index]);
            yield return (true, m.Groups[1].Value);
            pos = m.Index + m.Length;
        }
        yield return (false, body[pos..]);
    }

    static void Spans(TextDescriptor tx, string text, LetterStyle style, bool bold)
    {
        switch (style.Align)
        {
            case "center": tx.AlignCenter(); break;
            case "justify": tx.Justify(); break;
            default: tx.AlignRight(); break;
        }
        tx.DefaultTextStyle(x => x.FontSize(style.FontSize).LineHeight(style.LineSpacing).FontColor(ValidColor(style.Color) ?? "#000000"));
        foreach (var run in style.Markup ? Markup(text) : new List<Run> { new(text, false, false, false, null, null) })
        {
            var s = tx.Span(run.Text);
            if (run.Bold || bold) s.Bold();
            if (run.Italic) s.Italic();
            if (run.Underline) s.Underline();
            if (run.Color != null) s.FontColor(run.Color);
            if (run.Size != null) s.FontSize(run.Size.Value);
        }
    }

    public record Run(string Text, bool Bold, bool Italic, bool Underline, string? Color, float? Size);

    static string? ValidColor(string? c) => c != null && Regex.IsMatch(c, "^#[0-9A-Fa-f]{6}$") ? c : null;

    static readonly Regex TagRx = new(@"\[(?<close>/)?(?<t>b|i|u|c|s)(=(?<v>[^\]\[]*))?\]");

    /// <summary>
    /// Letter markup: nested [b] [i] [u] [c=#RRGGBB] [s=N] spans. A tag without its partner, or
    /// with a bad value, is printed as written.
    /// </summary>
    public static List<Run> Markup(string text)
    {
        var tags = TagRx.Matches(text).ToList();
        var paired = new HashSet<int>();
        var stack = new Stack<int>();
        for (int i = 0; i < tags.Count; i++)
        {
            var m = tags[i];
            var t = m.Groups["t"].Value;
            if (!m.Groups["close"].Success)
            {
                var v = m.Groups["v"].Value;
                bool ok = t switch { "c" => ValidColor(v) != null, "s" => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && n is > 0 and < 100, _ => !m.Groups["v"].Success };
                if (ok) stack.Push(i);
                continue;
            }
            if (m.Groups["v"].Success || stack.Count == 0 || tags[stack.Peek()].Groups["t"].Value != t) continue;
            paired.Add(stack.Pop()); paired.Add(i);
        }
        var runs = new List<Run>();
        var style = new List<Match>();
        var sb = new StringBuilder();
        void Flush()
        {
            if (sb.Length == 0) return;
            bool Has(string t) => style.Any(s => s.Groups["t"].Value == t);
            string? Last(string t) => style.LastOrDefault(s => s.Groups["t"].Value == t)?.Groups["v"].Value;
            runs.Add(new Run(sb.ToString(), Has("b"), Has("i"), Has("u"), Last("c"),
                Last("s") is { } s ? float.Parse(s, CultureInfo.InvariantCulture) : null));
            sb.Clear();
        }
        int pos = 0;
        for (int i = 0; i < tags.Count; i++)
        {
            var m = tags[i];
            sb.Append(text, pos, m.Index - pos);
            pos = m.Index + m.Length;
            if (!paired.Contains(i)) { sb.Append(m.Value); continue; }
            Flush();
            if (m.Groups["close"].Success)
            {
                var idx = style.FindLastIndex(s => s.Groups["t"].Value == m.Groups["t"].Value);
                if (idx >= 0) style.RemoveAt(idx);
            }
            else style.Add(m);
        }
        sb.Append(text, pos, text.Length - pos);
        Flush();
        return runs;
    }

    // ---- mowazba documents ---------------------------------------------------------------------

    public record MowazbaStudent(string Name, string Grade, string Section, string NationalId, string Nationality);

    /// <summary>Labels of the data keys (the same as the client's catalogue).</summary>
    public static readonly Dictionary<string, string> MowazbaLabels = new()
    {
        ["statement"] = "نص الإفادة", ["degree"] = "الدرجة", ["violation"] = "المخالفة", ["decisionNo"] = "رقم قرار اللجنة",
        ["decisionDate"] = "تاريخ القرار", ["deduction"] = "عدد درجات الحسم", ["term"] = "الفصل الدراسي", ["year"] = "العام الدراسي",
        ["recovery"] = "فرصة الاسترجاع", ["notes"] = "ملاحظات", ["deputy"] = "اسم وكيل شؤون الطلاب", ["decision"] = "الإجراء",
        ["nationality"] = "الجنسية", ["section"] = "القسم", ["visitDay"] = "يوم الزيارة", ["visitDate"] = "الموافق",
        ["reason"] = "سبب الاستدعاء", ["violationDay"] = "يوم المخالفة", ["violationDate"] = "تاريخ المخالفة",
        ["province"] = "المنطقة / المحافظة", ["to"] = "الجهة الموجّه إليها", ["docNo"] = "الرقم", ["attachments"] = "المشفوعات",
        ["specialty"] = "التخصص", ["rank"] = "المستوى / المرتبة", ["jobNo"] = "رقم الوظيفة", ["currentJob"] = "العمل الحالي",
        ["absDays"] = "عدد أيام الغياب", ["fromDay"] = "من يوم", ["fromDate"] = "الموافق", ["toDay"] = "إلى يوم", ["toDate"] = "الموافق",
        ["supervisor"] = "اسم الرئيس المباشر", ["subject"] = "المادة", ["period"] = "الحصة الدراسية", ["teacher"] = "اسم المعلم",
        ["reasons"] = "سبب التحويل", ["otherReason"] = "أخرى", ["problem"] = "إيضاح المشكلة",
        ["doneByDeputy"] = "ما تم حيال الطالب (وكيل شؤون الطلاب)", ["doneByInstructor"] = "ما تم حيال الطالب (الموجّه الطلابي)",
        ["instructor"] = "الموجّه الطلابي",
    };

    /// <summary>Each kind's fixed wording; {name} {grade} {section} and the data keys are filled in.</summary>
    static readonly Dictionary<string, string> MowazbaWording = new()
    {
        ["statement"] = "تشهد إدارة المدرسة بأن الطالب {name} (الصف {grade} / {section}) هو أحد طلابها المنتظمين، وقد أُعطيت له هذه الإفادة بناءً على طلبه دون أدنى مسؤولية على المدرسة.\n{statement}",
        ["deduction"] = "نشعركم بأن ابنكم {name} (الصف {grade} / {section}) ارتكب مخالفة سلوكية من الدرجة {degree} وهي: {violation}، وبناءً على قرار لجنة التوجيه رقم {decisionNo} بتاريخ {decisionDate} فقد حُسم ({deduction}) من درجات السلوك في {term} للعام الدراسي {year}.",
        ["referral-instructor"] = "المكرم الموجّه الطلابي، نحيل إليكم الطالب {name} (الصف {grade} / {section}) لارتكابه مخالفة سلوكية من الدرجة {degree} وهي: {violation}. يُرجى دراسة حالته ووضع الحلول التربوية المناسبة.",
        ["referral-committee"] = "المكرمون أعضاء لجنة التوجيه والإرشاد، نحيل إليكم الطالب {name} (الصف {grade} / {section}) لارتكابه مخالفة سلوكية من الدرجة {degree} وهي: {violation}، للنظر في حالته واتخاذ ما يلزم وفق قواعد السلوك والمواظبة.",
        ["committee-decision"] = "نشعركم بأن ابنكم {name} (الصف {grade} / {section}) ارتكب مخالفة سلوكية من الدرجة {degree} وهي: {violation}، وقد قرّرت لجنة التوجيه الطلابي حياله: {decision}.",
        ["calling"] = "المكرم ولي أمر الطالب {name} (الصف {grade} / {section})، نرجو التكرّم بزيارة المدرسة يوم {visitDay} الموافق {visitDate} لمراجعة {section_dept}، وذلك بسبب: {reason}.",
        ["pledge"] = "أنا ولي أمر الطالب {name} بالصف ({grade} / {section})، أُبلغت بمخالفة ابني من الدرجة {degree} وهي: {violation}، يوم {violationDay} الموافق {violationDate}، وأتعهّد بمتابعته والالتزام بأنظمة المدرسة وتعليماتها.",
        ["student-definition"] = "تشهد إدارة المدرسة بأن الطالب {name} الجنسية {nationality} هو أحد الطلاب المنتظمين بالصف ({grade} / {section}) للعام الدراسي {year}، وقد أُعطي هذا التعريف بناءً على طلبه لتقديمه إلى: {to}.",
        ["teacher-absence"] = "المكرم الأستاذ {name}، إنه في يوم {fromDay} الموافق {fromDate} تغيّبت عن العمل إلى يوم {toDay} الموافق {toDate} (عدد الأيام: {absDays})، لذا نأمل إيضاح أسباب ذلك وإرفاق ما يؤيد عذركم.",
        ["transfer-wakeel"] = "المكرم وكيل شؤون الطلاب، نحيل إليكم الطالب {name} (الصف {grade} / {section}) من حصة {subject} (الحصة {period}) لدى المعلم {teacher}، وسبب التحويل: {reasons}.",
    };

    public static byte[] Mowazba(string kind, string title, string hijri, string? year, Dictionary<string, string> data,
        List<MowazbaStudent> students, string[] letterhead) => Document.Create(doc => doc.Page(page =>
    {
        Setup(page, false, 11.5f);
        page.Content().Column(col =>
        {
            for (int i = 0; i < students.Count; i++)
            {
                var s = students[i];
                if (i > 0) col.Item().PageBreak();
                Letterhead(col, letterhead);
                col.Item().PaddingTop(4).AlignCenter().Text(title).Bold().FontSize(16);
                col.Item().PaddingTop(4).Row(r =>
                {
                    r.RelativeItem().Text("التاريخ: " + hijri).FontSize(10);
                    if (!string.IsNullOrWhiteSpace(year)) r.RelativeItem().AlignLeft().Text("العام الدراسي: " + year).FontSize(10);
                });
                var nationality = data.GetValueOrDefault("nationality") is { Length: > 0 } n ? n : s.Nationality;
                var identity = kind == "teacher-absence"
                    ? new[] { ("الاسم", s.Name), ("رقم الهوية", s.NationalId), ("الجنسية", nationality) }
                    : new[] { ("الاسم", s.Name), ("الصف", s.Grade), ("الفصل", s.Section), ("رقم الهوية", s.NationalId), ("الجنسية", nationality) };
                col.Item().PaddingTop(10).Table(t =>
                {
                    t.ColumnsDefinition(cd => { foreach (var _ in identity) cd.RelativeColumn(); });
                    foreach (var (h, _) in identity) t.Cell().Border(0.5f).Background("#E3ECFA").Padding(4).AlignCenter().Text(h).Bold();
                    foreach (var (_, v) in identity) t.Cell().Border(0.5f).Padding(4).AlignCenter().Text(v);
                });
                var used = new HashSet<string>();
                if (MowazbaWording.TryGetValue(kind, out var wording))
                {
                    string Val(string key)
                    {
                        used.Add(key);
                        return data.GetValueOrDefault(key) is { Length: > 0 } v ? v : "…………";
                    }
                    var text = Regex.Replace(wording, @"\{(\w+)\}", m => m.Groups[1].Value switch
                    {
                        "name" => s.Name, "grade" => Blank(s.Grade), "section" => Blank(s.Section),
                        "section_dept" => Val("section"),
                        var k => Val(k),
                    });
                    col.Item().PaddingTop(14).Text(text).LineHeight(1.7f);
                }
                var rest = data.Where(kv => !used.Contains(kv.Key) && kv.Key != "year" && kv.Key != "nationality" && kv.Value.Trim() != "").ToList();
                if (rest.Count > 0)
                    col.Item().PaddingTop(10).Column(c =>
                    {
                        foreach (var (k, v) in rest) c.Item().Text(t => { t.Span((MowazbaLabels.GetValueOrDefault(k) ?? k) + ": ").SemiBold(); t.Span(v); });
                    });
                switch (kind)
                {
                    case "pledge": case "calling": Signatures(col, "ولي الأمر", "مدير المدرسة"); break;
                    case "referral-instructor": case "referral-committee": case "transfer-wakeel": Signatures(col, "وكيل شؤون الطلاب", "الموجّه الطلابي", "مدير المدرسة"); break;
                    case "teacher-absence":
                        col.Item().PaddingTop(14).Border(0.5f).Padding(8).Column(c =>
                        {
                            c.Item().Text("إفادة المعلم عن أسباب الغياب:").SemiBold();
                            c.Item().Height(60);
                        });
                        Signatures(col, "الرئيس المباشر", "مدير المدرسة");
                        break;
                    default: Signatures(col, "مدير المدرسة"); break;
                }
            }
        });
    })).GeneratePdf();

    static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? "…………" : s;

    // ---- health-unit transfer ------------------------------------------------------------------

    public record HealthPerson(string Name, string Class, string NationalId);

    public static byte[] Health(string topic, string type, string year, string date, string nationality, string address,
        string unitKind, string unitName, string reason, string manager, List<HealthPerson> people, string[] letterhead) =>
        Document.Create(doc => doc.Page(page =>
        {
            Setup(page, false, 11.5f);
            bool student = type is "طالب" or "طالبة";
            page.Content().Column(col =>
            {
                for (int i = 0; i < people.Count; i++)
                {
                    var p = people[i];
                    if (i > 0) col.Item().PageBreak();
                    Letterhead(col, letterhead);
                    col.Item().PaddingTop(4).AlignCenter().Text(topic).Bold().FontSize(16);
                    var rows = new List<(string, string)> { ("العام الدراسي", year), ("التاريخ", date), ("الاسم", p.Name) };
                    if (student) rows.Add(("الصف", p.Class));
                    rows.AddRange(new[] { ("رقم الهوية", p.NationalId), ("الجنسية", nationality), ("عنوان السكن", address),
                        ("جهة التحويل", string.Join(" — ", new[] { unitKind, unitName }.Where(x => x != ""))), ("سبب التحويل", reason) });
                    col.Item().PaddingTop(10).Table(t =>
                    {
                        t.ColumnsDefinition(cd => { cd.ConstantColumn(120); cd.RelativeColumn(); });
                        foreach (var (h, v) in rows)
                        {
                            t.Cell().Border(0.5f).Background("#E3ECFA").Padding(5).Text(h).Bold();
                            t.Cell().Border(0.5f).Padding(5).Text(Blank(v));
                        }
                    });
                    col.Item().PaddingTop(12).Text($"نحيل إليكم {type} الموضحة بياناته أعلاه، نأمل إجراء الكشف الطبي وموافاتنا بالنتيجة.").LineHeight(1.6f);
                    col.Item().PaddingTop(12).Border(0.5f).Padding(8).Column(c =>
                    {
                        c.Item().Text("نتيجة الكشف / توصية الجهة الصحية:").SemiBold();
                        c.Item().Height(70);
                        c.Item().Text("اسم الطبيب: ……………………   التوقيع: ……………   الختم").FontSize(10);
                    });
                    col.Item().PaddingTop(24).AlignLeft().Column(c =>
                    {
                        c.Item().Text("مدير المدرسة: " + (manager == "" ? "……………………" : manager)).SemiBold();
                        c.Item().PaddingTop(6).Text("التوقيع: ……………………");
                    });
                }
            });
        })).GeneratePdf();
}
