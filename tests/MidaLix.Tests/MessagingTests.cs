/*
 * Exercises messaging end to end: each test calls the client ApiClient against the in-process test
 * server and checks the server's Store directly under its Gate lock. The usual path is to seed
 * records, enqueue messages, then call Settle so the outbox processor sends or fails them, and
 * finally read the log through GetOutboundAsync. The store and the client session are shared by
 * every test, so each test uses its own mobile numbers and finds log entries by the normalised
 * recipient, for example 0551110001 becoming 966551110001. The AvaloniaFact tests open views
 * headlessly and pump the UI dispatcher through Until.
 */
extern alias server;
using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ClosedXML.Excel;
using server::MidaLix.Server;
using MidaLix.Services;
using MidaLix.Views;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace MidaLix.Tests;

/// <summary>Messaging: send, file, results, schedules, log and report, replies, SMS accounts, WhatsApp, templates.</summary>
public class MessagingTests
{
    /// <summary>
    /// One client for all tests, so its session is shared. After signing in as a sub-user, a test
    /// calls TestServer.EnsureAsync again.
    /// </summary>
    private static ApiClient Api => ApiClient.Instance;
    /// <summary>
    /// The server's live store. Every read or write of its lists in this class is done inside
    /// lock(Db.Gate).
    /// </summary>
    private static Store Db => TestServer.Store;
    /// <summary>
    /// Used for the public endpoints the client does not wrap, such as reply links, result pages
    /// and the pairing page.
    /// </summary>
    private static readonly HttpClient Http = new();

    // The server's DTO types share their names with the client's, so the server's records are made target-typed.
    /// <summary>A student of a class of its own; its id.</summary>
    private static int AddStudent(string name, string mobile, string? nationalId = null)
    {
        // The lock keeps the two NextId calls and both inserts together while the server can be
        // touching the same lists.
        lock (Db.Gate)
        {
            // Ids come from the store's own counter, so they cannot collide with records the
            // server creates.
            int cls = Db.NextId(), id = Db.NextId();
            // Each student gets a class of its own, named "صف " plus the student's name. The tests
            // later assert exactly that ClassName on log entries and replies.
            Db.Classes.Add(new() { Id = cls, Name = "صف " + name });
            Db.Students.Add(new() { Id = id, Name = name, Mobile = mobile, NationalId = nationalId, ClassId = cls });
            return id;
        }
    }

    /// <summary>Two steps of the sender: everything due is sent or failed.</summary>
    private static void Settle() { Db.ProcessOutbox(); Db.ProcessOutbox(); }

    /// <summary>The first (newest) item that matches: log entries are found by their normalised mobile.</summary>
    private static async Task<T> Find<T>(Task<List<T>> list, Func<T, bool> match) => (await list).First(match);



    private static List<(string, string?, string, int?, int?, DateTime?, string?)> Rows(params (string Mobile, string Body)[] rows) =>
        rows.Select(r => (r.Mobile, (string?)"ولي الأمر", r.Body, (int?)null, (int?)null, (DateTime?)null, (string?)null)).ToList();

    /// <summary>
    /// Makes up to 200 checks about 25 ms apart, roughly five seconds in all. The final assert
    /// makes a timeout fail the test instead of passing silently.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        // Under the headless platform, continuations posted to the UI thread only run when RunJobs
        // pumps them, so without it the view would never update.
        for (int i = 0; i < 200 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        Assert.True(done());
    }

    /// <summary>
    /// Matches a button whose Content is the text itself or holds a TextBlock with that text. First
    /// throws if no button matches.
    /// </summary>
    private static Button ButtonWith(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text) || b.Content as string == text);

    /// <summary>
    /// One queued SMS: it waits until the outbox runs, then it is sent and enriched with student,
    /// class, kind and sender. The default account is charged per part.
    /// </summary>
    [Fact]
    public async Task ComposedSmsIsSentAndSpendsTheDefaultAccountByParts()
    {
        await TestServer.EnsureAsync();
        var s = AddStudent("سالم العنزي", "0551110001");
        // Balance is read before enqueueing, so the charge can be measured as a difference.
        var before = (await Api.GetSmsActiveAsync())!.Balance;
        // 71 letters is one more than a 70-letter part, so this body counts as 2 parts.
        var body = new string('ب', 71);
        var n = await Api.EnqueueOutboundAsync("sms", "custom", new List<(string, string?, string, int?, int?, DateTime?, string?)>
            { ("0551110001", "ولي أمر سالم", body, s, Db.NextId(), DateTime.Today, "absent") }, null, false, null, "student");
        Assert.Equal(1, n);
        // Before Settle runs, the entry exists with status "wait". Enqueueing alone does not send.
        Assert.Equal("wait", (await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110001")).Status);
        Settle();

        var m = await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110001");
        // The kind "absence" comes from the source kind "absent" passed in the row. AddedBy is the
        // signed-in admin's display name.
        Assert.Equal(("sent", "سالم العنزي", "صف سالم العنزي", "absence", "مدير النظام"), (m.Status, m.StudentName, m.ClassName, m.Kind, m.AddedBy));
        Assert.NotNull(m.SentAt);
        var after = (await Api.GetSmsActiveAsync())!.Balance;
        // Two parts cost 2 units of balance.
        Assert.Equal(before - 2, after);
        // The store keeps a separate SmsBalance that must mirror the active account's balance.
        lock (Db.Gate) Assert.Equal((int)after, Db.SmsBalance);

        // A batch the balance can't cover is refused whole, nothing queued.
        lock (Db.Gate) { Db.DefaultSms!.Dto.Balance = 1; Db.SyncSmsBalance(); }
        // With a balance of 1 and a 2-part message, the batch is refused and the count is 0.
        Assert.Equal(0, await Api.EnqueueOutboundAsync("sms", "custom", Rows(("0551110009", body)), null, false, null, "student"));
        Assert.DoesNotContain(await Api.GetOutboundAsync(), o => o.Recipient == "966551110009");
        // Restores the balance, because later tests in the shared store also spend from this
        // account.
        lock (Db.Gate) { Db.DefaultSms!.Dto.Balance = after; Db.SyncSmsBalance(); }
    }

    [Fact]
    public async Task StoredAndSpentPartsAreTheComposeScreensCount()
    {
        await TestServer.EnsureAsync();
        var before = (await Api.GetSmsActiveAsync())!.Balance;
        // MessagesView.Segments: one part per started block of 70 letters — 1, 2, 2 and 3 parts here.
        Assert.Equal(4, await Api.EnqueueOutboundAsync("sms", "custom", Rows(("0551110030", "قصيرة"), ("0551110031", new string('ب', 71)),
            ("0551110033", new string('ب', 139)), ("0551110032", new string('ب', 141))), null, false, null, "student"));
        Settle();
        foreach (var (mobile, parts) in new[] { ("966551110030", 1), ("966551110031", 2), ("966551110033", 2), ("966551110032", 3) })
        {
            var m = await Find(Api.GetOutboundAsync(), o => o.Recipient == mobile);
            Assert.Equal(("sent", parts), (m.Status, m.Parts));
        }
        // The parts add up to 1+2+2+3 = 8, which is exactly what the balance must drop by.
        Assert.Equal(before - 8, (await Api.GetSmsActiveAsync())!.Balance);
    }

    /// <summary>
    /// A single row with audience "group" expands on the server into one message per group member:
    /// two students and one teacher.
    /// </summary>
    [Fact]
    public async Task GroupSendReachesEachMemberOnce()
    {
        await TestServer.EnsureAsync();
        var s1 = AddStudent("هشام الحربي", "0551110040");
        var s2 = AddStudent("زياد المطيري", "0551110041");
        await Api.CreateTeacherAsync("أ. خالد", null, "0551110042");
        // The teacher's id is found by searching for its name. Single fails if an earlier run left
        // a second teacher with that name.
        var t = (await Api.GetTeachersAsync("أ. خالد", false)).Single().Id;
        await Api.CreateGroupAsync("فريق الإذاعة");
        var g = (await Api.GetGroupsAsync()).Single(x => x.Name == "فريق الإذاعة").Id;
        await Api.AddGroupMembersAsync(g, "student", new[] { s1, s2 });
        await Api.AddGroupMembersAsync(g, "teacher", new[] { t });

        // GroupsView hands the compose screen the group's name with the mobile "—".
        Assert.Equal(3, await Api.EnqueueOutboundAsync("sms", "custom", new List<(string, string?, string, int?, int?, DateTime?, string?)>
            { ("—", "فريق الإذاعة", "اجتماع الفريق غداً", null, null, null, null) }, null, false, null, "group"));
        Settle();
        foreach (var mobile in new[] { "966551110040", "966551110041", "966551110042" })
        {
            var m = await Find(Api.GetOutboundAsync(), o => o.Recipient == mobile);
            Assert.Equal(("sent", "اجتماع الفريق غداً", "group"), (m.Status, m.Body, m.Audience));
        }
    }

    /// <summary>
    /// Reads a CSV and an XLSX with SheetTable, then queues their rows as kind "file". Each number
    /// must end up normalised.
    /// </summary>
    [Fact]
    public async Task FileRowsFromCsvAndXlsxAreQueuedToNormalisedNumbers()
    {
        await TestServer.EnsureAsync();
        var csv = Path.Combine(Path.GetTempPath(), "d-send.csv");
        // The CSV uses ';' as separator and contains an all-empty row, ";;". Rows[1] being the
        // last line shows the empty row is dropped.
        File.WriteAllText(csv, "الاسم;الجوال;الدرجة\nأحمد;0551110002;95\n;;\nخالد;+966 55 111 0004;88\n");
        var xlsx = Path.Combine(Path.GetTempPath(), "d-send.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("ورقة");
            ws.Cell(1, 1).Value = "الاسم"; ws.Cell(1, 2).Value = "الجوال";
            // The mobile is stored as a number, so it loses its leading zero. It must still read
            // back as text and normalise to 966551110003.
            ws.Cell(2, 1).Value = "سعد"; ws.Cell(2, 2).Value = 551110003;
            wb.SaveAs(xlsx);
        }
        var a = SheetTable.Parse(csv);
        var b = SheetTable.Parse(xlsx);
        Assert.Equal(new[] { "الاسم", "الجوال", "الدرجة" }, a.Headers);
        Assert.Equal(new[] { "خالد", "+966 55 111 0004", "88" }, a.Rows[1]);
        Assert.Equal(new[] { "سعد", "551110003" }, b.Rows.Single());

        // Uses the shorter four-field row: mobile, name, body and student id. Each body is built
        // from the row's name.
        var rows = a.Rows.Concat(b.Rows).Select(r => (r[1], (string?)r[0], $"درجة {r[0]}", (int?)null)).ToList();
        Assert.Equal(3, await Api.EnqueueOutboundAsync("sms", "file", rows, null, false, null, "student"));
        Settle();
        foreach (var mobile in new[] { "966551110002", "966551110004", "966551110003" })
            Assert.Equal(("sent", "file"), ((await Find(Api.GetOutboundAsync(), o => o.Recipient == mobile)).Status, (await Find(Api.GetOutboundAsync(), o => o.Recipient == mobile)).Kind));
    }

    /// <summary>
    /// A four-page PDF with national ids on pages 1, 3 and 4 is parsed. Students are matched by id,
    /// and each one gets its page as a separate file.
    /// </summary>
    [Fact]
    public async Task ResultPagesAreMatchedByNationalIdAndSentAsTheirOwnFiles()
    {
        await TestServer.EnsureAsync();
        var a = AddStudent("فهد الشمري", "0551110010", "1473829106");
        // This id is stored in Arabic-Indic digits but must match the Western digits printed in
        // the PDF.
        var b = AddStudent("ماجد الدوسري", "0551110011", "٢٥٦١٩٣٠٤٧٨");
        // This student's id appears on no page, so it must not be matched.
        AddStudent("ليس في الملف", "0551110012", "1357924680");
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in new[] { "Student ID: 1473829106 grade A", "No identity on this page", "ID 2561930478 / phone 0551110011", "Again 1473829106" })
            builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), font);
        var path = Path.Combine(Path.GetTempPath(), "d-results.pdf");
        File.WriteAllBytes(path, builder.Build());

        var res = await Api.ParseResultsFileAsync(path);
        Assert.NotNull(res);
        Assert.Equal((4, 2), (res.Pages, res.Matched));
        Assert.Equal(new[] { (a, 1), (b, 3) }, res.Students.Select(s => (s.StudentId, s.PageNo)));

        // {First} takes the student's first name, {url} becomes a per-student /rs/ link, and the
        // signature is appended after a newline.
        var queued = await Api.SendResultsAsync(res.UploadToken, "sms", null, "نتيجة {First}: {url}", "إدارة المدرسة",
            res.Students.Select(s => (s.StudentId, s.PageNo, s.Mobile)));
        Assert.Equal(2, queued);
        var body = (await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110011")).Body!;
        Assert.StartsWith("نتيجة ماجد: " + TestServer.Url + "/rs/", body);
        Assert.EndsWith("\nإدارة المدرسة", body);
        // Splitting "نتيجة ماجد: <url>\n…" on spaces and newlines puts the URL at index 2.
        // Fetching it must return a one-page PDF with that student's page.
        using var page = PdfDocument.Open(await Http.GetByteArrayAsync(body.Split(' ', '\n')[2]));
        Assert.Equal(1, page.NumberOfPages);
        Assert.Contains("2561930478", page.GetPage(1).Text);

        // An upload token the server does not know yields zero or a negative count.
        Assert.True(await Api.SendResultsAsync("no-such-upload", "sms", null, "{url}", null, new[] { (a, 1, (string?)null) }) <= 0);
        // A path that is not a results PDF parses to null.
        Assert.Null(await Api.ParseResultsFileAsync(Path.Combine(Path.GetTempPath(), "d-send.csv")));
    }

    /// <summary>
    /// A schedule's recipients, given as a group and students, expand to unique mobiles. The timer
    /// fires at most once a day, and a recurring notice sends once per record.
    /// </summary>
    [Fact]
    public async Task SchedulesExpandToRecipientsAndNotifyEachRecordOnce()
    {
        await TestServer.EnsureAsync();
        var s1 = AddStudent("نايف القرني", "0551110020");
        var s2 = AddStudent("بدر الغامدي", "0551110021");
        int t, g;
        lock (Db.Gate)
        {
            // The teacher is inserted straight into the store so it can join the group without
            // going through the API.
            Db.Teachers.Add(new() { Id = t = Db.NextId(), Name = "أ. عمر", Mobile = "0551110022" });
            Db.Groups.Add(new() { Id = g = Db.NextId(), Name = "لجنة" });
            Db.GroupMembers.Add(new GroupMemberRec(g, "student", s1));
            Db.GroupMembers.Add(new GroupMemberRec(g, "teacher", t));
        }
        var made = await Api.CreateScheduleAsync(new
        {
            name = "تذكير اللجنة", orgType = "custom", channel = "sms", body = "مرحبا {First} من {SchoolName}", frequency = "daily",
            timeOfDay = "07:00", weekdays = (string?)null, dates = (string?)null, active = true,
            recipients = new[] { new { type = "group", refId = g, name = "لجنة" }, new { type = "student", refId = s2, name = "بدر" }, new { type = "student", refId = s1, name = "نايف" } },
        });
        Assert.True(made.IsSuccessStatusCode);
        var sched = (await Api.GetSchedulesAsync()).Single(x => x.Name == "تذكير اللجنة");
        // The stored schedule keeps its 3 recipient entries as given, not expanded. orgType
        // "custom" comes back as Kind.
        Assert.Equal(("custom", 3), (sched.Kind, sched.Recipients.Count));

        // Group members and students, each mobile once.
        Assert.Equal(3, await Api.RunScheduleAsync(sched.Id));
        // {First} takes the first word of the name, which for this teacher is the title "أ.".
        Assert.Equal("مرحبا أ. من " + Api.SchoolName, (await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110022")).Body);
        Assert.Equal("مرحبا نايف من " + Api.SchoolName, (await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110020")).Body);
        // An unknown schedule id returns -1.
        Assert.Equal(-1, await Api.RunScheduleAsync(-5));

        // The timer runs an active schedule once a day, when its time has come.
        int Auto() { lock (Db.Gate) return Db.Outbound.Count(o => o.Recipient == "966551110021" && o.AddedBy == Store.AutoScheduleUser); }
        var tomorrow = DateTime.Today.AddDays(1);
        // 06:00 tomorrow is before the 07:00 time, so nothing runs. The 08:00 call runs it, and
        // the 09:00 call on the same day must not repeat it.
        Db.RunDueSchedules(tomorrow.AddHours(6));
        Assert.Equal(0, Auto());
        Db.RunDueSchedules(tomorrow.AddHours(8));
        Db.RunDueSchedules(tomorrow.AddHours(9));
        Assert.Equal(1, Auto());
        await Api.DeleteScheduleAsync(sched.Id);

        // A recurring notice goes to each student with a record of its kind today, once.
        int rec;
        lock (Db.Gate) Db.Attendance.Add(new() { Id = rec = Db.NextId(), StudentId = s2, Status = "absent", Type = "غياب بدون عذر", Degree = 1, Date = DateTime.Today });
        // The notice is inactive, so the timer ignores it, but RunScheduleAsync still runs it on
        // demand.
        Assert.True((await Api.CreateScheduleAsync(new { name = "إشعار الغياب", kind = "absence", channel = "sms", body = "غاب {FullName} ({Absence_Type})", frequency = "daily", timeOfDay = "23:59", weekdays = "", active = false })).IsSuccessStatusCode);
        var notice = (await Api.GetSchedulesAsync()).Single(x => x.Name == "إشعار الغياب");
        // At least one message, since other absence records of today may exist in the shared
        // store.
        Assert.True(await Api.RunScheduleAsync(notice.Id) >= 1);
        // A second run finds every due record already notified and queues nothing.
        Assert.Equal(0, await Api.RunScheduleAsync(notice.Id));
        var sent = (await Api.GetOutboundAsync()).Single(o => o.SourceRecordId == rec);
        // {FullName} and {Absence_Type} are filled from the student and the attendance record.
        Assert.Equal(("غاب بدر الغامدي (غياب بدون عذر)", "absence", "absent"), (sent.Body, sent.Kind, sent.SourceKind));
        await Api.DeleteScheduleAsync(notice.Id);
    }

    /// <summary>
    /// Messages set two hours ahead survive Settle as "wait". Send-now moves one to the outbox and
    /// cancel removes the other.
    /// </summary>
    [Fact]
    public async Task LaterMessagesWaitUntilSentNowOrCancelled()
    {
        await TestServer.EnsureAsync();
        var n = await Api.EnqueueOutboundAsync("sms", "custom", Rows(("0551110030", "لاحقاً ١"), ("0551110031", "لاحقاً ٢")), DateTime.UtcNow.AddHours(2), false, null, "student");
        Assert.Equal(2, n);
        Settle();
        var waiting = (await Api.GetScheduledAsync()).Where(o => o.Body!.StartsWith("لاحقاً")).ToList();
        Assert.Equal(new[] { "wait", "wait" }, waiting.Select(o => o.Status));

        await Api.SendScheduledNowAsync(new[] { waiting[0].Id });
        await Api.CancelScheduledAsync(new[] { waiting[1].Id });
        // Both leave the scheduled list, one by send-now and one by cancel.
        Assert.DoesNotContain(await Api.GetScheduledAsync(), o => o.Body!.StartsWith("لاحقاً"));
        Settle();
        var log = await Api.GetOutboundAsync();
        var sent = log.Single(o => o.Id == waiting[0].Id);
        Assert.Equal("sent", sent.Status);
        // A message sent early still keeps its original ScheduledAt.
        Assert.NotNull(sent.ScheduledAt);
        // A cancelled message is removed from the log entirely, not kept with a status.
        Assert.DoesNotContain(log, o => o.Id == waiting[1].Id);
    }

    /// <summary>
    /// The log shows failures as well as sends, while the report counts only sent messages that
    /// match its filters.
    /// </summary>
    [Fact]
    public async Task LogHasEveryStatusAndReportOnlySentMessages()
    {
        await TestServer.EnsureAsync();
        Assert.Equal(2, await Api.EnqueueOutboundAsync("sms", "file", new[] { ("0551110040", (string?)"تقرير-د", "تقرير", (int?)null), ("12345", "تقرير-د", "تقرير", null) }, null, false, null, "teacher"));
        Settle();
        var failed = await Find(Api.GetOutboundAsync(), o => o.Recipient == "12345");
        Assert.Equal(("failed", "رقم الجوال غير صالح"), (failed.Status, failed.Error));

        // Filters are search text, kind, audience, from and to dates, and a limit. Only the sent
        // message matches.
        var rep = await Api.GetMessagesReportAsync("تقرير-د", "file", "teacher", DateTime.Today, DateTime.Today, 1500);
        Assert.Equal(1, rep.Total);
        Assert.Equal("966551110040", rep.Items.Single().Recipient);
        Assert.Equal(0, (await Api.GetMessagesReportAsync("تقرير-د", "custom", null, null, null, 1500)).Total);
        // A from-date of tomorrow leaves nothing.
        Assert.Equal(0, (await Api.GetMessagesReportAsync("تقرير-د", null, null, DateTime.Today.AddDays(1), null, 1500)).Total);
        // A limit of 0 returns no items.
        Assert.Empty((await Api.GetMessagesReportAsync("تقرير-د", null, null, null, null, 0)).Items);
    }

    /// <summary>
    /// With the link flag set (sixth argument), the body gets a reply link as its last line. A
    /// parent's post there becomes a reply tied to the message, the student and the source record.
    /// </summary>
    [Fact]
    public async Task ParentRepliesThroughTheLinkAreTiedToTheMessageAndStudent()
    {
        await TestServer.EnsureAsync();
        var s = AddStudent("يوسف الحربي", "0551110050");
        var rec = Db.NextId();
        await Api.EnqueueOutboundAsync("sms", "custom", new List<(string, string?, string, int?, int?, DateTime?, string?)>
            { ("0551110050", null, "غاب يوسف اليوم", s, rec, DateTime.Today, "absent") }, null, true, null, "student");
        var msg = await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110050");
        var link = msg.Body!.Split('\n')[^1];
        Assert.StartsWith(TestServer.Url + "/r/", link);
        // Opening the link shows the original message text.
        Assert.Contains("غاب يوسف اليوم", await Http.GetStringAsync(link));

        var unread = await Api.GetUnreadRepliesCountAsync();
        using var form = new MultipartFormDataContent { { new StringContent("ابني كان مريضاً"), "text" }, { new ByteArrayContent(new byte[] { 1, 2, 3 }), "files", "تقرير.pdf" } };
        Assert.True((await Http.PostAsync(link, form)).IsSuccessStatusCode);
        // An unknown link code returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(TestServer.Url + "/r/nocode")).StatusCode);

        var r = (await Api.GetRepliesAsync()).First();
        Assert.Equal(("ابني كان مريضاً", "link", "يوسف الحربي", "صف يوسف الحربي", "966551110050"), (r.Text, r.Kind, r.StudentName, r.ClassName, r.SenderMobile));
        Assert.Equal((msg.Body, "absent", (int?)rec), (r.SourceMessage, r.SourceKind, r.SourceRecordId));
        Assert.Equal(unread + 1, await Api.GetUnreadRepliesCountAsync());
        await Api.MarkReplyReadAsync(r.Id);
        await Api.SaveReplyNoteAsync(r.Id, "تم التواصل");
        Assert.Equal(unread, await Api.GetUnreadRepliesCountAsync());
        Assert.Equal("تم التواصل", (await Api.GetRepliesAsync()).First().Note);
        Assert.Equal(new byte[] { 1, 2, 3 }, await Api.GetReplyAttachmentAsync(r.Attachments.Single().Id));
        // An unknown attachment id returns null.
        Assert.Null(await Api.GetReplyAttachmentAsync(-1));
    }

    /// <summary>
    /// An attachment that is not a document or image is not written out or opened. The dialog asks
    /// for confirmation instead.
    /// </summary>
    [AvaloniaFact]
    public async Task ReplyAttachmentThatIsNotADocumentOrImageIsNotOpened()
    {
        await TestServer.EnsureAsync();
        var s = AddStudent("ماجد العنزي", "0551110051");
        await Api.EnqueueOutboundAsync("sms", "custom", new List<(string, string?, string, int?, int?, DateTime?, string?)>
            { ("0551110051", null, "تأخر ماجد اليوم", s, Db.NextId(), DateTime.Today, "late") }, null, true, null, "student");
        var link = (await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110051")).Body!.Split('\n')[^1];
        using var form = new MultipartFormDataContent { { new StringContent("مرفق"), "text" }, { new ByteArrayContent(new byte[] { 77, 90 }), "files", "أداة.exe" } };
        Assert.True((await Http.PostAsync(link, form)).IsSuccessStatusCode);
        var r = (await Api.GetRepliesAsync()).First(x => x.StudentId == s);

        var dlg = new ReplyDetailDialog(r);
        dlg.Show();
        // The click handler is async, so the test waits until a ConfirmDialog is owned by the
        // reply dialog.
        ButtonWith(dlg, "فتح").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => dlg.OwnedWindows.OfType<ConfirmDialog>().Any());
        // The temporary file the dialog would open, named from the attachment id and file name,
        // must not exist.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"selvofen_{r.Attachments.Single().Id}_أداة.exe")));
        dlg.Close();
    }

    /// <summary>
    /// Accounts are checked when added or edited. Setting a default changes the active account and
    /// store balance, and deleting the default promotes the oldest account.
    /// </summary>
    [Fact]
    public async Task SmsAccountsAreVerifiedAndTheDefaultOneIsActive()
    {
        await TestServer.EnsureAsync();
        var first = (await Api.GetSmsActiveAsync())!.Balance;
        // With this key, the test provider reports itself connected with a balance of 40. A new
        // account is not made the default.
        var spare = await Api.AddSmsAccountAsync("madar", "احتياطي", "key:40", null);
        Assert.Equal(("connected", 40m, false), (spare!.Status, spare.Balance, spare.IsDefault));
        var bad = await Api.AddSmsAccountAsync("4jawaly", null, "bad-key", "secret");
        Assert.Equal(("error", "بيانات الاعتماد غير صحيحة"), (bad!.Status, bad.LastError));
        // A provider that needs a secret reports missing credentials when none is given.
        Assert.Equal("بيانات الاعتماد ناقصة", (await Api.AddSmsAccountAsync("4jawaly", null, "key", null))!.LastError);
        // An unknown provider name returns null.
        Assert.Null(await Api.AddSmsAccountAsync("nope", null, "key", null));

        // Editing with a blank secret keeps the stored one.
        Assert.Equal("connected", (await Api.UpdateSmsAccountAsync(bad.Id, "معدّل", "good-key", ""))!.Status);

        await Api.SetDefaultSmsAccountAsync(spare.Id);
        var active = await Api.GetSmsActiveAsync();
        Assert.Equal((true, 40m, "madar"), (active!.Connected, active.Balance, active.Provider));
        // The active account's sender names come from the provider.
        Assert.Equal(new List<string> { "SCHOOL" }, await Api.GetSmsSendersAsync());
        lock (Db.Gate) Assert.Equal(40, Db.SmsBalance);
        Assert.Single(await Api.GetSmsAccountsAsync(), a => a.IsDefault);

        // Deleting the default promotes the oldest account.
        await Api.DeleteSmsAccountAsync(spare.Id);
        // Removes every account except the main one, so the shared store returns to its starting
        // state for other tests.
        foreach (var a in (await Api.GetSmsAccountsAsync()).Where(a => a.Label != "الحساب الرئيسي")) await Api.DeleteSmsAccountAsync(a.Id);
        Assert.Equal(first, (await Api.GetSmsActiveAsync())!.Balance);
        Assert.Equal("sms", (await Api.GetSmsContextAsync())!.PayType);
    }

    /// <summary>
    /// WhatsApp sends are refused until a device is linked through the pairing page. Once unlinked
    /// again, scheduled messages fail when dispatched.
    /// </summary>
    [AvaloniaFact]
    public async Task WhatsAppLinksThroughTheDevicePageAndGatesSends()
    {
        await TestServer.EnsureAsync();
        // Starts unlinked whatever earlier tests did, so the view shows its link button.
        await Api.UnlinkWhatsAppAsync();
        var view = new WhatsAppLinkView();
        var win = new Window { Content = view };
        win.Show();
        await Until(() => view.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "ربط جهاز"));
        Assert.Equal(0, await Api.EnqueueOutboundAsync("whatsapp", "custom", Rows(("0551110060", "قبل الربط")), null, false, null, "student"));

        ButtonWith(view, "ربط جهاز").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Clicking starts pairing asynchronously. The pairing-code text appears once the status is
        // loaded.
        await Until(() => view.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("رمز الربط: ") == true));
        var status = await Api.GetWhatsAppStatusAsync();
        Assert.Equal(("pending", false), (status!.State, status.Linked));
        Assert.NotNull(status.QrPngBase64);
        using (var wrong = new FormUrlEncodedContent(new Dictionary<string, string> { ["phone"] = "0551110061" }))
            Assert.False((await Http.PostAsync(TestServer.Url + "/wa/WRONG", wrong)).IsSuccessStatusCode);
        using (var phone = new FormUrlEncodedContent(new Dictionary<string, string> { ["phone"] = "0551110061" }))
            Assert.True((await Http.PostAsync(status.PairingUrl, phone)).IsSuccessStatusCode);
        status = await Api.GetWhatsAppStatusAsync();
        // The phone posted to the pairing page is stored normalised as the linked number.
        Assert.Equal((true, "966551110061"), (status!.Linked, status.Phone));

        Assert.Equal(1, await Api.EnqueueOutboundAsync("whatsapp", "custom", Rows(("0551110062", "بعد الربط")), null, false, null, "student"));
        // This message is scheduled ahead while linked, so it is still waiting when the device is
        // unlinked.
        var later = await Api.EnqueueOutboundAsync("whatsapp", "custom", Rows(("0551110063", "مجدولة")), DateTime.UtcNow.AddHours(1), false, null, "student");
        Assert.Equal(1, later);
        Settle();
        Assert.Equal("sent", (await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110062")).Status);

        // Unlinked: immediate sends are refused, and queued ones fail at dispatch.
        Assert.True(await Api.UnlinkWhatsAppAsync());
        Assert.Equal(0, await Api.EnqueueOutboundAsync("whatsapp", "custom", Rows(("0551110064", "بعد الفصل")), null, false, null, "student"));
        // Send-now moves the waiting message into the outbox. It then fails on dispatch because no
        // device is linked.
        await Api.SendScheduledNowAsync(new[] { (await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110063")).Id });
        Settle();
        var failed = await Find(Api.GetOutboundAsync(), o => o.Recipient == "966551110063");
        Assert.Equal(("failed", "الواتساب غير مرتبط"), (failed.Status, failed.Error));
        win.Close();
    }

    /// <summary>
    /// The view's save button creates a template. Creating one with an existing name, after
    /// trimming, replaces its body, and a user without permission is refused.
    /// </summary>
    [AvaloniaFact]
    public async Task TemplatesViewSavesAndTemplatesAreReplacedByName()
    {
        await TestServer.EnsureAsync();
        var view = new TemplatesView();
        var win = new Window { Content = view };
        win.Show();
        var boxes = view.GetLogicalDescendants().OfType<TextBox>().ToList();
        // The first two text boxes in the view are the template name and body, in that order.
        boxes[0].Text = "إشعار اختبار";
        boxes[1].Text = "المكرم ولي أمر {FullName}";
        ButtonWith(view, "حفظ القالب").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => view.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "إشعار اختبار"));

        // Leading and trailing spaces are trimmed, so this replaces the template saved above.
        // Single confirms no duplicate was made.
        Assert.True((await Api.CreateTemplateAsync(" إشعار اختبار ", "نص جديد")).IsSuccessStatusCode);
        var t = Assert.Single(await Api.GetTemplatesAsync(), x => x.Name == "إشعار اختبار");
        Assert.Equal("نص جديد", t.Body);
        // A blank name is rejected.
        Assert.False((await Api.CreateTemplateAsync("  ", "x")).IsSuccessStatusCode);
        Assert.True((await Api.UpdateTemplateAsync(t.Id, "إشعار معدّل", "نص")).IsSuccessStatusCode);
        Assert.True((await Api.DeleteTemplateAsync(t.Id)).IsSuccessStatusCode);
        Assert.DoesNotContain(await Api.GetTemplatesAsync(), x => x.Id == t.Id);

        // A sub-user without "messages.send" can't reach messaging.
        await Api.CreateSubUserAsync("مساعد الحضور", "d-helper", "secret1", new[] { "attendance.record" }, null, true, 0, false, null, null);
        Assert.True(await Api.LoginAsync("d-helper", "secret1"));
        Assert.False((await Api.CreateTemplateAsync("ممنوع", "نص")).IsSuccessStatusCode);
        // Restores the main session for later tests after signing in as the helper.
        await TestServer.EnsureAsync();
        win.Close();
    }

    /// <summary>
    /// Keys include their braces. Unknown keys and unclosed ones such as "{date" stay untouched,
    /// and null resolves to "".
    /// </summary>
    [Fact]
    public void MessageTokensReplaceBracedKeysAndLeaveUnknownOnes()
    {
        var values = new Dictionary<string, string> { ["{First}"] = "أحمد", ["{FullName}"] = "أحمد علي", ["{date}"] = "١٤٤٧/٠٣/١٥" };
        Assert.Equal("أحمد علي / أحمد {Class} {date", MessageTokens.Resolve("{FullName} / {First} {Class} {date", values));
        Assert.Equal("", MessageTokens.Resolve(null, values));
        Assert.Equal(12, MessageTokens.All.Count());
        // Every one of the 12 tokens has a sample value, so resolving all of them against the
        // samples leaves no "{".
        Assert.All(MessageTokens.All, t => Assert.True(MessageTokens.Sample.ContainsKey(t.Token)));
        Assert.DoesNotContain("{", MessageTokens.Resolve(string.Concat(MessageTokens.All.Select(t => t.Token)), MessageTokens.Sample));
    }
}
