// Stand-in for the outside form generator that the school API calls: it derives a form's title and
// fields from a description, a web page (only pages on this machine are fetched; any other address
// is read from its own text) or a file (PDF, text, or an image through tesseract when installed).
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MidaLix.Services;

namespace MidaLix.Server;

public static class FormGenerator
{
    static readonly string[] WawWords = { "ولي", "وقت", "وصف", "وزن", "وسيلة", "وظيفة", "وكيل", "وحدة", "وثيقة", "والد", "والدة", "وطن", "ورقة", "وجبة", "وسط" };

    // ---- description text --------------------------------------------------------------------

    /// <summary>
    /// Title = the text up to the first «مع», «،», «:» or line break; fields = the rest split on
    /// commas, «؛», line breaks, «مع» and a word-initial «و»; each field's type from its words.
    /// </summary>
    public static (FormDto? Form, string? Error) FromText(string prompt)
    {
        prompt = (prompt ?? "").Trim();
        var m = Regex.Match(prompt, @"\s+مع\s+|[،:\n,]");
        var title = (m.Success ? prompt[..m.Index] : prompt).Trim();
        var rest = m.Success ? prompt[(m.Index + m.Length)..] : "";
        if (!title.StartsWith("نموذج")) title = "نموذج " + title;
        var fields = new List<FormFieldDto>();
        foreach (var phrase in SplitPhrases(rest))
            if (ParsePhrase(phrase) is { } f) fields.Add(f);
        if (fields.Count == 0) return (null, "لم أستطع استخراج حقول من الوصف");
        if (Regex.IsMatch(prompt, "طالب|طلاب|ولي الأمر") && !fields.Any(f => f.Label.Contains("اسم")))
            fields.Insert(0, new FormFieldDto { Label = "اسم الطالب", Type = "text", Required = true });
        return (Build(title, fields), null);
    }

    /// <summary>Splits on «،» «,» «؛» line breaks, «مع» and «و»+word (not inside brackets, not و-words).</summary>
    static IEnumerable<string> SplitPhrases(string text)
    {
        var parts = new List<string>();
        var sb = new StringBuilder();
        int depth = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '(') depth++;
            if (c == ')') depth = Math.Max(0, depth - 1);
            if (depth == 0 && c is '،' or ',' or '؛' or ';' or '\n') { parts.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(c);
        }
        parts.Add(sb.ToString());
        foreach (var p in parts)
        {
            var words = Regex.Split(p.Trim(), @"\s+مع\s+");
            foreach (var piece in words)
            {
                // «ورقم طوارئ» starts a new field; «ولي الأمر» does not.
                var cur = new List<string>();
                foreach (var w in piece.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (cur.Count > 0 && w.Length > 2 && w[0] == 'و' && !WawWords.Any(x => w.StartsWith(x)) && !piece.Contains('('))
                    { yield return string.Join(' ', cur); cur.Clear(); cur.Add(w[1..]); continue; }
                    cur.Add(w);
                }
                if (cur.Count > 0) yield return string.Join(' ', cur);
            }
        }
    }

    static FormFieldDto? ParsePhrase(string phrase)
    {
        phrase = phrase.Trim().Trim('.', '-', '•');
        if (phrase.Length == 0) return null;
        bool required = Regex.IsMatch(phrase, "إلزامي|مطلوب");
        phrase = Regex.Replace(phrase, @"\(?\s*(إلزامي|مطلوب)\s*\)?", "").Trim();
        bool multi = Regex.IsMatch(phrase, "متعدد|أكثر من");
        phrase = Regex.Replace(phrase, @"\s*(اختيار\s+)?(متعدد|أكثر من\s+(خيار|اختيار))\s*", " ").Trim();
        string[]? options = null;
        var colon = Regex.Match(phrase, @"^(?<l>[^:(]+)[:(](?<o>[^)]*)\)?$");
        if (colon.Success)
        {
            var opts = colon.Groups["o"].Value.Split(new[] { '/', '،', ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (opts.Length >= 2) { options = opts; phrase = colon.Groups["l"].Value.Trim(); }
        }
        if (phrase.Length == 0) return null;
        var type = options != null ? (IsYesNo(options) ? "yesno" : multi ? "multi" : "single") : TypeOf(phrase);
        return new FormFieldDto { Label = phrase, Type = type, Required = required, Options = type is "single" or "multi" ? options : null };
    }

    static bool IsYesNo(string[] o) => o.Length == 2 && o.Contains("نعم") && o.Contains("لا");

    /// <summary>A field's type from the words of its label.</summary>
    public static string TypeOf(string label)
    {
        var words = label.ToLowerInvariant().Split(new[] { ' ', '_', '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
        bool Has(params string[] kws) => words.Any(w => kws.Any(k => w == k || w == "ال" + k || w == "و" + k || (k.Length >= 4 && w.Contains(k))));
        if (Has("تاريخ", "موعد", "يوم", "date", "birthday")) return "date";
        if (Has("ملاحظات", "ملاحظة", "سبب", "وصف", "تفاصيل", "رأي", "اقتراح", "اقتراحات", "comment", "comments", "notes", "message")) return "longtext";
        if (Has("صورة", "ملف", "مرفق", "شهادة", "file", "upload", "attachment")) return "file";
        if (Has("موافقة", "هل", "يوافق", "أوافق", "نعم", "agree", "consent")) return "yesno";
        if (Has("رقم", "عدد", "جوال", "هاتف", "هوية", "عمر", "طوارئ", "phone", "mobile", "number", "age", "count", "tel")) return "number";
        return "text";
    }

    static FormDto Build(string title, List<FormFieldDto> fields)
    {
        for (int i = 0; i < fields.Count; i++) fields[i].Order = i;
        return new FormDto { Title = title.Trim(), AllowEdit = true, Kind = "custom", Fields = fields };
    }

    // ---- web page ------------------------------------------------------------------------------

    /// <summary>Fetches a page on this machine and reads its form; any other address is read from its own text.</summary>
    public static async Task<(FormDto? Form, string? Error)> FromUrl(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return (null, "الرابط غير صالح");
        if (uri.IsLoopback)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                return FromHtml(await http.GetStringAsync(uri));
            }
            catch { return (null, "تعذّر قراءة الرابط"); }
        }
        return FromUrlText(uri);
    }

    /// <summary>Title from the last path segment; fields from the query's keys, else from the path as a description.</summary>
    static (FormDto? Form, string? Error) FromUrlText(Uri uri)
    {
        var segs = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(WebUtility.UrlDecode).ToList();
        var title = segs.Count > 0 ? Regex.Replace(segs[^1]!, @"\.\w+$", "").Replace('-', ' ').Replace('_', ' ').Trim() : uri.Host;
        var keys = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => WebUtility.UrlDecode(p.Split('=')[0]).Replace('_', ' ').Replace('-', ' ').Trim()).Where(k => k != "").Distinct().ToList();
        if (keys.Count > 0)
            return (Build(title.Length > 0 ? title : uri.Host, keys.Select(k => new FormFieldDto { Label = k, Type = TypeOf(k) }).ToList()), null);
        var (form, _) = FromText(title);
        return form != null ? (form, null) : (null, "لم أستطع استخراج حقول من الرابط");
    }

    static readonly Regex Tag = new(@"<(?<t>fieldset|input|select|textarea)\b(?<a>[^>]*)>", RegexOptions.IgnoreCase);

    /// <summary>
    /// The page's form: title from &lt;title&gt; or &lt;h1&gt;; a fieldset with radio buttons is a
    /// single choice (نعم/لا only: yes/no), with check boxes a multiple choice, its legend the label;
    /// other inputs by type, select and textarea; labels from &lt;label for&gt;, placeholder or name.
    /// Without form controls, lines ending in «:» become text fields.
    /// </summary>
    public static (FormDto? Form, string? Error) FromHtml(string html)
    {
        var title = Text(Regex.Match(html, @"<h1[^>]*>(.*?)</h1>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value);
        if (title == "") title = Text(Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value);
        var labels = Regex.Matches(html, @"<label[^>]*\bfor=""([^""]+)""[^>]*>(.*?)</label>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => Text(g.First().Groups[2].Value).TrimEnd(' ', '*', ':'));
        var fields = new List<FormFieldDto>();
        var groups = new Dictionary<string, FormFieldDto>();
        int skipUntil = -1;
        foreach (Match m in Tag.Matches(html))
        {
            if (m.Index < skipUntil) continue;
            var tag = m.Groups["t"].Value.ToLowerInvariant();
            var a = m.Groups["a"].Value;
            if (tag == "fieldset")
            {
                var end = html.IndexOf("</fieldset>", m.Index, StringComparison.OrdinalIgnoreCase);
                if (end < 0) continue;
                skipUntil = end;
                var inner = html[m.Index..end];
                var legend = Text(Regex.Match(inner, @"<legend[^>]*>(.*?)</legend>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value).TrimEnd(' ', '*', ':');
                var inputs = Regex.Matches(inner, @"<input\b([^>]*)>", RegexOptions.IgnoreCase).Select(x => x.Groups[1].Value).ToList();
                var radios = inputs.Where(x => Attr(x, "type") == "radio").ToList();
                var checks = inputs.Where(x => Attr(x, "type") == "checkbox").ToList();
                var choice = radios.Count > 0 ? radios : checks;
                if (choice.Count == 0) continue;
                var opts = choice.Select(x => Attr(x, "value") ?? "").Where(v => v != "").ToArray();
                var type = radios.Count > 0 ? (IsYesNo(opts) ? "yesno" : "single") : "multi";
                fields.Add(new FormFieldDto { Label = legend, Type = type, Required = choice.Any(x => HasAttr(x, "required")), Options = type == "yesno" ? null : opts });
                continue;
            }
            var itype = tag == "input" ? (Attr(a, "type") ?? "text").ToLowerInvariant() : tag;
            if (itype is "hidden" or "submit" or "button" or "reset" or "image") continue;
            var name = Attr(a, "name") ?? "";
            var label = (Attr(a, "id") is { } id && labels.TryGetValue(id, out var l) ? l : null) ?? Attr(a, "aria-label") ?? Attr(a, "placeholder") ?? name;
            if (itype is "radio" or "checkbox")
            {
                if (groups.TryGetValue(name, out var g)) { g.Options = (g.Options ?? Array.Empty<string>()).Append(Attr(a, "value") ?? "").ToArray(); if (itype == "checkbox") g.Type = "multi"; continue; }
                var f0 = new FormFieldDto { Label = name, Type = itype == "radio" ? "single" : "yesno", Required = HasAttr(a, "required"), Options = itype == "radio" ? new[] { Attr(a, "value") ?? "" } : null };
                groups[name] = f0; fields.Add(f0);
                continue;
            }
            var f = new FormFieldDto { Label = label, Required = HasAttr(a, "required") };
            f.Type = itype switch
            {
                "number" or "tel" => "number",
                "date" or "datetime-local" => "date",
                "file" => "file",
                "textarea" => "longtext",
                "select" => HasAttr(a, "multiple") ? "multi" : "single",
                _ => "text",
            };
            if (tag == "select")
            {
                var end = html.IndexOf("</select>", m.Index, StringComparison.OrdinalIgnoreCase);
                var inner = end > 0 ? html[m.Index..end] : "";
                f.Options = Regex.Matches(inner, @"<option[^>]*>(.*?)</option>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                    .Select(o => Text(o.Groups[1].Value)).Where(o => o != "").ToArray();
            }
            fields.Add(f);
        }
        foreach (var g in groups.Values.Where(g => g.Type == "multi" && g.Options is { Length: 1 })) g.Type = "yesno";
        foreach (var g in groups.Values.Where(g => g.Options != null && IsYesNo(g.Options))) { g.Type = "yesno"; g.Options = null; }
        fields.RemoveAll(f => string.IsNullOrWhiteSpace(f.Label));
        if (fields.Count == 0)
        {
            var body = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"<br\s*/?>|</(p|div|li|h\d|tr)>", "\n", RegexOptions.IgnoreCase);
            return FromLines(Text(body, keepLines: true).Split('\n'), "لم يُعثر على حقول في الصفحة", title);
        }
        return (Build(title == "" ? "نموذج" : title, fields), null);
    }

    static string? Attr(string attrs, string name)
    {
        var m = Regex.Match(attrs, @"\b" + name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value) : null;
    }

    static bool HasAttr(string attrs, string name) => Regex.IsMatch(attrs, @"(^|\s)" + name + @"(\s|=|$|/)", RegexOptions.IgnoreCase);

    static string Text(string html, bool keepLines = false)
    {
        var t = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " "));
        return keepLines ? string.Join('\n', t.Split('\n').Select(l => Regex.Replace(l, @"[ \t\r]+", " ").Trim()))
                         : Regex.Replace(t, @"\s+", " ").Trim();
    }

    // ---- files ---------------------------------------------------------------------------------

    /// <summary>A PDF's or text file's lines, or an image's text through tesseract, read as a paper form.</summary>
    public static (FormDto? Form, string? Error) FromFile(byte[] data, string fileName, string contentType)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        string text;
        try
        {
            if (contentType == "application/pdf" || ext == ".pdf")
            {
                using var pdf = UglyToad.PdfPig.PdfDocument.Open(data);
                text = string.Join("\n", pdf.GetPages().Select(p =>
                    UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(p)));
            }
            else if (contentType.StartsWith("text/") || ext == ".txt")
                text = Encoding.UTF8.GetString(data);
            else if (Ocr(data) is { } ocr) text = ocr;
            else return (null, "تعذّر قراءة الصورة: أداة التعرّف على النص (tesseract) غير متوفرة");
        }
        catch { return (null, "تعذّر قراءة الملف"); }
        return FromLines(text.Normalize(NormalizationForm.FormKC).Split('\n'), "لم يُعثر على حقول في الملف", null);
    }

    static string? Ocr(byte[] image)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "midalix-ocr-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(tmp, image);
            var psi = new System.Diagnostics.ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { tmp, "stdout", "-l", "ara+eng" }) psi.ArgumentList.Add(a);
            using var p = System.Diagnostics.Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(30000);
            return p.ExitCode == 0 ? output : null;
        }
        catch { return null; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// A paper form's lines: a line with «:» or a blank (____ or ……) is a field labelled by the text
    /// before it; the lines after it that start with a box or dash are its options; the first
    /// other line is the title.
    /// </summary>
    static (FormDto? Form, string? Error) FromLines(IEnumerable<string> lines, string none, string? title)
    {
        var fields = new List<FormFieldDto>();
        FormFieldDto? last = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line == "") continue;
            var opt = Regex.Match(line, @"^(☐|□|■|○|◯|\(\s*\)|\[\s*\]|-|•)\s*(?<o>.+)$");
            if (opt.Success && last != null)
            {
                last.Options = (last.Options ?? Array.Empty<string>()).Append(opt.Groups["o"].Value.Trim()).ToArray();
                if (last.Type != "multi") last.Type = "single";
                continue;
            }
            var fm = Regex.Match(line, @"^(?<l>[^:_…\.]+?)\s*(:|_{3,}|…{2,}|\.{4,})");
            if (fm.Success)
            {
                var label = fm.Groups["l"].Value.Trim();
                last = new FormFieldDto { Label = label, Type = TypeOf(label), Required = line.Contains('*') };
                if (Regex.IsMatch(line, "يمكن اختيار أكثر")) last.Type = "multi";
                fields.Add(last);
                continue;
            }
            if (title == null) title = line;
            last = null;
        }
        foreach (var f in fields.Where(f => f.Options != null && IsYesNo(f.Options))) { f.Type = "yesno"; f.Options = null; }
        foreach (var f in fields.Where(f => f.Type == "multi" && f.Options == null)) f.Type = "text";
        if (fields.Count == 0) return (null, none);
        return (Build(title ?? "نموذج", fields), null);
    }
}
