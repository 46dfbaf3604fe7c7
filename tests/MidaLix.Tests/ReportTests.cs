/*
 * Tests the server's reports, report presets, letter templates, short links and electronic forms
 * through the shared ApiClient, against the in-process test server. Every async test first calls
 * TestServer.EnsureAsync and creates its own students under names no other test here uses. Results
 * are checked in three ways: through later ApiClient reads, as PDF text from PdfPages compared
 * with Holds, or as raw HTTP responses. Tests that send forms first mark WhatsApp as linked in the
 * server's Store under Store.Gate, then read the sent messages back from Store.Outbound. One test
 * drives FormBuilderDialog on the headless Avalonia platform.
 */
extern alias server;
using System.Net;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using server::MidaLix.Server;
using MidaLix.Services;
using MidaLix.Views;
using UglyToad.PdfPig;
using Xunit;

namespace MidaLix.Tests;

/// <summary>Reports: report PDFs, presets and templates, student counts, short links, electronic forms.</summary>
public class ReportTests
{
    /// <summary>
    /// This is the process-wide singleton, which points at the test server because TestServer sets
    /// MIDALIX_API when the assembly loads.
    /// </summary>
    private static ApiClient Api => ApiClient.Instance;

    /// <summary>The PDF's text, page by page, with Arabic presentation forms folded back to letters.</summary>
    private static List<string> PdfPages(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        // Letters are joined in content-stream order with no separators added. FormKC folds Arabic
        // presentation forms such as final or isolated shapes back to base letters, so the text
        // can be compared with plain strings.
        return doc.GetPages().Select(p => string.Concat(p.Letters.Select(l => l.Value)).Normalize(NormalizationForm.FormKC)).ToList();
    }

    /// <summary>
    /// Text compared without spaces or joining forms, in reading order or in the drawn (visual) order,
    /// where a lam-alef ligature keeps its reading order.
    /// </summary>
    private static bool Holds(string page, string text)
    {
        // Whitespace is removed after normalization, so the spacing PdfPig reports between words
        // never affects a match.
        static string Key(string s) => new(s.Normalize(NormalizationForm.FormKC).Where(c => !char.IsWhiteSpace(c)).ToArray());
        var k = Key(text);
        // Right-to-left text may be stored in drawn order, so the key is reversed. Under FormKC a
        // lam-alef ligature becomes lam then alef, and that pair must stay in reading order after
        // the reversal. For "سلام", the reversal gives "مالس" and the regex swaps "ال" back to
        // "لا", giving "ملاس".
        var drawn = System.Text.RegularExpressions.Regex.Replace(new string(k.Reverse().ToArray()), "([اأإآ])ل", "ل$1");
        return Key(page).Contains(k) || Key(page).Contains(drawn);
    }

    /// <summary>
    /// The id is found by name with Single, so a name reused anywhere in the run would throw,
    /// because one server serves every test.
    /// </summary>
    private static async Task<int> NewStudentAsync(string name, string mobile = "0551234567")
    {
        await Api.CreateStudentAsync(new() { Name = name, Mobile = mobile, NationalId = "1012345678" });
        return (await Api.GetStudentsAsync()).Single(s => s.Name == name).Id;
    }

    [Fact]
    public async Task FlexibleReportPrintsThePostedColumnsWithTheSharedCounts()
    {
        await TestServer.EnsureAsync();
        var a = await NewStudentAsync("مرن أول");
        var b = await NewStudentAsync("مرن ثان");
        var day = new DateTime(2026, 3, 10);
        // Absences fall on the 10th and 12th of March; one late falls on the 11th and another on 9
        // April, outside the queried 10–15 March period.
        await Api.SaveAbsenceBatchAsync(day, new[] { (a, "غياب بدون عذر", 1m, "") });
        await Api.SaveAbsenceBatchAsync(day.AddDays(2), new[] { (a, "غياب بدون عذر", 1m, "") });
        await Api.SaveRecordsBatchAsync(day.AddDays(1), "late", new[] { (a, "تأخر صباحي", 0.5m, "بعذر — مدة التأخير: ١٥ دقيقة") });
        await Api.SaveRecordsBatchAsync(day.AddDays(30), "late", new[] { (a, "تأخر صباحي", 0.5m, "مدة التأخير: 5 دقيقة") });

        // The same counts in the statistics and in the report, over the same period; unknown and repeated ids drop out.
        var stats = await Api.GetStudentStatsAsync(new[] { a, a, b, 999999 }, day, day.AddDays(5));
        Assert.Equal(new[] { a, b }, stats.Select(s => s.StudentId).OrderBy(x => x));
        var sa = stats.Single(s => s.StudentId == a);
        Assert.Equal((2, 1, 15, 3), (sa.Absence, sa.Late, sa.LateMinutes, sa.Deduction));

        // Payload keys in any case: PascalCase here.
        var pdf = await Api.PostReportAsync("api/reports/flexible", new
        {
            Title = "كشف الغياب التجريبي", Target = "students", Q = "مرن", Totals = true, From = day, To = day.AddDays(5),
            Columns = new object[] { new { Key = "serial" }, new { Key = "name" }, new { Key = "absence" }, new { Key = "lateMinutes" }, new { Key = "blank", Label = "توقيع الطالب" } },
        });
        Assert.NotNull(pdf);
        var text = string.Concat(PdfPages(pdf!));
        // Each posted column must print its label, and Totals must add a "المجموع" row that shows
        // the 15 late minutes.
        foreach (var s in new[] { "كشف الغياب التجريبي", "مرن أول", "مرن ثان", "عدد الغياب", "دقائق التأخير", "توقيع الطالب", "المجموع", "١٥" })
            Assert.True(Holds(text, s), s);
        // The national id column was not posted, so its header must not appear.
        Assert.False(Holds(text, "رقم الهوية"));
    }

    [Fact]
    public async Task PresetsAndTemplatesAreReplacedWhenSavedUnderTheSameName()
    {
        await TestServer.EnsureAsync();
        Assert.True((await Api.SaveReportPresetAsync("قالب الغياب", "{\"Target\":\"students\"}")).IsSuccessStatusCode);
        // The name is trimmed before matching, so this save replaces the earlier preset instead of
        // adding a second one.
        Assert.True((await Api.SaveReportPresetAsync(" قالب الغياب ", "{\"Target\":\"teachers\"}")).IsSuccessStatusCode);
        var preset = (await Api.GetReportPresetsAsync()).Single(p => p.Name == "قالب الغياب");
        Assert.Equal("{\"Target\":\"teachers\"}", preset.Config);
        // A whitespace-only config is rejected.
        Assert.False((await Api.SaveReportPresetAsync("فارغ", " ")).IsSuccessStatusCode);
        Assert.True((await Api.DeleteReportPresetAsync(preset.Id)).IsSuccessStatusCode);
        // A second delete of the same id reports 404 rather than success.
        Assert.Equal(HttpStatusCode.NotFound, (await Api.DeleteReportPresetAsync(preset.Id)).StatusCode);

        await Api.SaveLetterTemplateAsync("دعوة", "النص الأول", false);
        // Saving under an existing name replaces the body, as the Single lookup below requires.
        await Api.SaveLetterTemplateAsync("دعوة", "النص الثاني {FullName}", false);
        var t = (await Api.GetLetterTemplatesAsync()).Single(x => x.Name == "دعوة");
        Assert.Equal("النص الثاني {FullName}", t.Body);
        Assert.True((await Api.DeleteLetterTemplateAsync(t.Id)).IsSuccessStatusCode);
        Assert.DoesNotContain(await Api.GetLetterTemplatesAsync(), x => x.Name == "دعوة");
    }

    [Fact]
    public async Task LetterAndFormPdfsHaveAPagePerRecipient()
    {
        await TestServer.EnsureAsync();
        // The letter shape (recipients/text) with markup and a table; the form shape (items/body) with PascalCase names.
        var letter = await Api.PostReportAsync("api/reports/parent-form", new
        {
            title = "دعوة", date = "١٤٤٧/٠٩/٠١", showSchool = false, showSig = true, fontSize = 13, align = "justify", lineSpacing = 1.7,
            recipients = new[]
            {
                new { name = "سالم", @class = "الأول", section = "١", text = "مرحباً [b]سالم[/b] [c=#CF1322]أحمر[/c] [u]بلا إغلاق\n[table]\nالمادة|الدرجة\nرياضيات|٩٠\n[/table]" },
                new { name = "ماجد", @class = "الثاني", section = "٢", text = "مرحباً ماجد" },
            },
        });
        var pages = PdfPages(letter!);
        Assert.Equal(2, pages.Count);
        // The [b] and [table] tags are consumed, and table cell text is printed. The unclosed [u]
        // is printed literally.
        Assert.True(Holds(pages[0], "سالم") && Holds(pages[0], "رياضيات") && Holds(pages[0], "[u]") && !Holds(pages[0], "[b]") && !Holds(pages[0], "[table]"));
        Assert.True(Holds(pages[1], "ماجد") && !Holds(pages[1], "سالم"));

        var form = await Api.PostReportAsync("api/reports/parent-form", new { title = "إشعار غياب", date = "١٤٤٧/٠٩/٠١", signature = true,
            items = new[] { new { FullName = "نواف", Class = "الثالث", Section = "١", body = "تغيّب ابنكم" } } });
        // With signature set, the form must carry the parent-signature text "ولي الأمر".
        Assert.True(Holds(PdfPages(form!)[0], "نواف") && Holds(PdfPages(form!)[0], "ولي الأمر"));
        // An empty items list yields no PDF, and PostReportAsync returns null.
        Assert.Null(await Api.PostReportAsync("api/reports/parent-form", new { title = "x", items = Array.Empty<object>() }));

        var mw = await Api.PostReportAsync("api/reports/mowazba-form", new { kind = "deduction", title = "إشعار حسم", hijri = "١٤٤٧/٠٩/٠١",
            data = new Dictionary<string, string> { ["violation"] = "الهروب من الحصة", ["recovery"] = "بعد أسبوع" },
            students = new[] { new { name = "فهد", grade = "الأول", section = "١", nationalId = "1", nationality = "سعودي" }, new { name = "بدر", grade = "", section = "", nationalId = "", nationality = "" } } });
        var mp = PdfPages(mw!);
        Assert.Equal(2, mp.Count);
        // Each student gets a page. The "recovery" data key must print under the "فرصة الاسترجاع"
        // label, even for the second student, whose fields are all empty.
        Assert.True(Holds(mp[0], "فهد") && Holds(mp[0], "الهروب من الحصة") && Holds(mp[0], "فرصة الاسترجاع") && Holds(mp[1], "بدر"));

        var health = await Api.PostReportAsync("api/reports/health-transfer", new { Topic = "تحويل معلم الى مستشفى", Type = "معلم", UnitKind = "مستشفى", UnitName = "مستشفى المدينة",
            Recipients = new[] { new { Name = "عبدالله", Class = "", NationalId = "" } } });
        var hp = PdfPages(health!).Single();
        // An empty Class must drop the class label "الصف" from the page.
        Assert.True(Holds(hp, "عبدالله") && Holds(hp, "مستشفى المدينة") && !Holds(hp, "الصف"));
    }

    [Fact]
    public void LetterMarkupNestsAndPrintsStrayTagsAsWritten()
    {
        // Bold and italic nest. The unknown [x], the stray [/b] and the unclosed [u] stay in the
        // text as written.
        var runs = ReportPdf.Markup("أ[b]ب[i]ج[/i][/b][c=#123456]د[/c][s=18]هـ[/s][u]و[x]ز[/b]");
        Assert.Equal("أبجدهـ[u]و[x]ز[/b]", string.Concat(runs.Select(r => r.Text)));
        Assert.Contains(runs, r => r.Text == "ج" && r.Bold && r.Italic);
        Assert.Contains(runs, r => r.Text == "د" && r.Color == "#123456");
        Assert.Contains(runs, r => r.Text == "هـ" && r.Size == 18);
        // Only a hex colour such as #123456 is accepted. A named colour leaves the whole tag
        // literal.
        Assert.Equal("[c=red]س[/c]", string.Concat(ReportPdf.Markup("[c=red]س[/c]").Select(r => r.Text)));
    }

    [Fact]
    public async Task ShortLinksRedirectOrServeTheFileAndCountVisits()
    {
        await TestServer.EnsureAsync();
        // A target that is not a URL produces no link.
        Assert.Null(await Api.CreateUrlShortLinkAsync("not a url", null));
        var link = await Api.CreateUrlShortLinkAsync("https://example.org/page?x=1", "وصف");
        Assert.NotNull(link);
        Assert.Matches("^[A-Za-z0-9]{6,7}$", link!.Token);
        Assert.StartsWith(TestServer.Url + "/s/", link.ShortUrl);
        // The QR image comes back as base64 and must decode to at least one byte.
        Assert.NotEmpty(Convert.FromBase64String(link.Qr));

        // Redirects are not followed, so the 302 and its Location header can be checked without
        // contacting the external host.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        for (int i = 0; i < 2; i++)
        {
            var res = await http.GetAsync(link.ShortUrl);
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            Assert.Equal("https://example.org/page?x=1", res.Headers.Location!.ToString());
        }
        // Each of the two redirected requests counts as one click.
        Assert.Equal(2, (await Api.GetShortLinksAsync()).Single(l => l.Id == link.Id).Clicks);

        var file = await Api.UploadFileShortLinkAsync(Encoding.UTF8.GetBytes("مرحبا"), "ملاحظة.txt", "text/plain", null);
        Assert.Equal("file", file!.Kind);
        // A file link serves the uploaded bytes both from its short URL and from its target URL.
        Assert.Equal("مرحبا", await http.GetStringAsync(file.ShortUrl));
        Assert.Equal("مرحبا", await http.GetStringAsync(file.TargetUrl));
        // An executable upload is rejected, and so is a PDF one byte over 5 MiB.
        Assert.Null(await Api.UploadFileShortLinkAsync(new byte[] { 1, 2 }, "x.exe", "application/octet-stream", null));
        Assert.Null(await Api.UploadFileShortLinkAsync(new byte[5 * 1024 * 1024 + 1], "big.pdf", "application/pdf", null));

        await Api.DeleteShortLinkAsync(link.Id);
        // After deletion the token no longer resolves.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(link.ShortUrl)).StatusCode);
    }

    [AvaloniaFact]
    public async Task FormBuilderSavesAnEditedFormWithItsOwnSettings()
    {
        await TestServer.EnsureAsync();
        var id = await Api.CreateFormAsync(new() { Title = "استبيان مقفل", AllowEdit = false, Kind = "survey", Fields = new() { new() { Label = "الرأي", Type = "text" } } });
        // ShowDialog needs a shown owner window.
        var owner = new Window();
        owner.Show();
        var dlg = new FormBuilderDialog(await Api.GetFormAsync(id));
        // The task completes with the dialog's result when the dialog closes, so it is started
        // before the click.
        var closed = dlg.ShowDialog<bool>(owner);
        // The click is raised as a routed event on the button found by its Arabic caption, without
        // any pointer input.
        dlg.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "حفظ كمسودة").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await closed);
        var saved = (await Api.GetFormAsync(id))!;
        // Editing must keep the form's own AllowEdit, Kind and fields, not reset them to defaults.
        Assert.Equal((false, "survey", "الرأي"), (saved.AllowEdit, saved.Kind, saved.Fields.Single().Label));
        owner.Close();
    }

    [Fact]
    public async Task FormIsSentAnsweredOnItsPageAndCounted()
    {
        await TestServer.EnsureAsync();
        // With WhatsApp linked, sends are recorded in Store.Outbound, where the test reads the
        // links back.
        lock (TestServer.Store.Gate) TestServer.Store.WhatsApp = new() { Linked = true, State = "linked", Phone = "966500000000" };
        var s1 = await NewStudentAsync("مجيب النموذج", "0551000001");
        var s2 = await NewStudentAsync("متأخر النموذج", "0551000002");
        var id = await Api.CreateFormAsync(new() { Title = "رحلة المتحف", Fields = new()
        {
            new() { Label = "الموافقة", Type = "yesno", Required = true },
            new() { Label = "الوجبة", Type = "single", Options = new[] { "دجاج", "سمك" } },
            new() { Label = "الأنشطة", Type = "multi", Options = new[] { "رسم", "رياضة", "قراءة" } },
        } });
        Assert.True(id > 0);
        // A form without fields is refused, and the returned id is 0.
        Assert.Equal(0, await Api.CreateFormAsync(new() { Title = "بلا حقول" }));

        var targets = new (int?, string, string?)[] { (s1, "مجيب النموذج", "0551000001"), (s2, "متأخر النموذج", "0551000002") };
        Assert.Equal(2, await Api.SendFormAsync(id, "whatsapp", null, "يرجى التعبئة: {link}", targets));
        // This second send goes to the same two targets.
        Assert.Equal(2, await Api.SendFormAsync(id, "whatsapp", null, "تذكير {link}", targets.Take(2)));
        List<string> links;
        lock (TestServer.Store.Gate)
            links = TestServer.Store.Outbound.Where(o => o.StudentId == s1 && o.Body!.Contains("/f/")).Select(o => o.Body![(o.Body!.IndexOf("http"))..].Trim()).Distinct().ToList();
        var page = Assert.Single(links);
        var summary = (await Api.GetFormsAsync()).Single(f => f.Id == id);
        // The resend does not raise SentCount above the two students.
        Assert.Equal(("active", 2, 0, 3), (summary.Status, summary.SentCount, summary.ResponseCount, summary.FieldCount));

        var fields = (await Api.GetFormAsync(id))!.Fields;
        // Input names on the fill page are "f" followed by the field id.
        string F(string label) => "f" + fields.Single(f => f.Label == label).Id;
        using var http = new HttpClient();
        Assert.Contains("رحلة المتحف", await http.GetStringAsync(page));
        FormUrlEncodedContent Answer(params (string, string)[] kv) => new(kv.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)));
        // Leaving out the required yes/no answer fails with 400, and so does an answer outside yes
        // or no.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync(page, Answer((F("الوجبة"), "سمك")))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync(page, Answer((F("الموافقة"), "ربما")))).StatusCode);
        // A multi-choice field is answered by repeating the same key once per choice.
        Assert.True((await http.PostAsync(page, Answer((F("الموافقة"), "نعم"), (F("الوجبة"), "سمك"), (F("الأنشطة"), "رسم"), (F("الأنشطة"), "قراءة")))).IsSuccessStatusCode);

        // Total counts pending recipients as well as responders.
        var all = await Api.GetFormResponsesAsync(id, "", null, null, null, 3000);
        Assert.Equal(2, all.Total);
        // The search text is trimmed, so " مجيب " matches the responder.
        var answered = Assert.Single((await Api.GetFormResponsesAsync(id, " مجيب ", null, null, "responded", 3000)).Items);
        // Multiple choices are stored joined by an Arabic comma, in option order.
        Assert.Equal("رسم، قراءة", answered.Answers[fields.Single(f => f.Label == "الأنشطة").Id]);
        Assert.Equal("متأخر النموذج", Assert.Single((await Api.GetFormResponsesAsync(id, null, null, null, "pending", 3000)).Items).StudentName);

        var stats = await Api.GetFormStatsAsync(id);
        Assert.Equal((2, 1), (stats.Sent, stats.Responded));
        // Option counts follow option order: yes 1, no 0, and for activities 1 for drawing, 0 for
        // sport and 1 for reading.
        Assert.Equal(new[] { 1, 0 }, stats.Fields.Single(f => f.Label == "الموافقة").Options.Select(o => o.Count));
        Assert.Equal(new[] { 1, 0, 1 }, stats.Fields.Single(f => f.Label == "الأنشطة").Options.Select(o => o.Count));
        // A reminder goes only to the one pending recipient.
        Assert.Equal(1, await Api.RemindFormAsync(id, "whatsapp", null, "تذكير: {link}"));

        // Edited without field ids (as the builder sends it): answers stay under the fields of the same label.
        Assert.True((await Api.UpdateFormAsync(id, new() { Title = "رحلة المتحف", Fields = new()
        {
            new() { Label = "الأنشطة", Type = "multi", Options = new[] { "رسم", "رياضة", "قراءة" } },
            new() { Label = "الموافقة", Type = "yesno", Required = true },
        } })).IsSuccessStatusCode);
        // The fields now arrive in a new order and without ids, yet each answer must follow its
        // field's label.
        var kept = (await Api.GetFormResponsesAsync(id, null, null, null, "responded", 10)).Items.Single();
        Assert.Equal(new[] { "رسم، قراءة", "نعم" }, (await Api.GetFormAsync(id))!.Fields.Select(f => kept.Answers[f.Id]));

        await Api.DeleteFormAsync(id);
        // Deleting the form also removes its public fill page.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(page)).StatusCode);
    }

    [Fact]
    public async Task GeneratorDerivesFieldsFromTextPageAndFile()
    {
        await TestServer.EnsureAsync();
        var (gen, err) = await Api.GenerateFormAsync("نموذج إذن رحلة لطلاب الرابع مع موافقة ولي الأمر ورقم طوارئ");
        Assert.Null(err);
        // The title is expected to stop before "مع". The fields are a student-name field, the
        // parent's consent as yes/no, and an emergency number as a number.
        Assert.Equal("نموذج إذن رحلة لطلاب الرابع", gen!.Title);
        Assert.Equal(new[] { ("اسم الطالب", "text"), ("موافقة ولي الأمر", "yesno"), ("رقم طوارئ", "number") }, gen.Fields.Select(f => (f.Label, f.Type)));
        // Whitespace-only text returns an error instead of a form.
        Assert.NotNull((await Api.GenerateFormAsync("   ")).Error);

        // A page on this machine is fetched: the server's own fill page of a sent form.
        lock (TestServer.Store.Gate) TestServer.Store.WhatsApp = new() { Linked = true, State = "linked", Phone = "966500000000" };
        var s = await NewStudentAsync("طالب الصفحة", "0551000003");
        var id = await Api.CreateFormAsync(new() { Title = "استبيان الصفحة", Fields = new()
        {
            new() { Label = "الاسم", Type = "text", Required = true }, new() { Label = "العمر", Type = "number" },
            new() { Label = "اللون", Type = "single", Options = new[] { "أحمر", "أزرق" } }, new() { Label = "موافق", Type = "yesno" },
        } });
        await Api.SendFormAsync(id, "whatsapp", null, "{link}", new (int?, string, string?)[] { (s, "طالب الصفحة", "0551000003") });
        string url;
        // The template is just "{link}", so the trimmed body of the last message is the page URL.
        lock (TestServer.Store.Gate) url = TestServer.Store.Outbound.Last(o => o.StudentId == s).Body!.Trim();
        var (fromPage, _) = await Api.GenerateFormFromUrlAsync(url);
        Assert.Equal("استبيان الصفحة", fromPage!.Title);
        // Reading the page must recover each field's type and its required flag.
        Assert.Equal(new[] { ("الاسم", "text", true), ("العمر", "number", false), ("اللون", "single", false), ("موافق", "yesno", false) },
            fromPage.Fields.Select(f => (f.Label, f.Type, f.Required)));

        var paper = "استمارة التسجيل\nاسم الطالب: ________\nتاريخ الميلاد: ______\nالصف:\n☐ الأول\n☐ الثاني\n";
        var (fromFile, _) = await Api.GenerateFormFromFileAsync(Encoding.UTF8.GetBytes(paper), "form.txt", "text/plain");
        Assert.Equal("استمارة التسجيل", fromFile!.Title);
        // Blank underscores become text fields and a birth-date label becomes a date field. The
        // label "الصف:" followed by ☐ lines becomes a single-choice field whose options are those
        // lines.
        Assert.Equal(new[] { ("اسم الطالب", "text"), ("تاريخ الميلاد", "date"), ("الصف", "single") }, fromFile.Fields.Select(f => (f.Label, f.Type)));
        Assert.Equal(new[] { "الأول", "الثاني" }, fromFile.Fields[2].Options);
    }
}
