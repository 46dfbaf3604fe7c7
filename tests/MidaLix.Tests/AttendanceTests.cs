/*
 * Tests attendance, homework, behaviour, violations, the "most" report and the PDF reports through
 * ApiClient and the in-process TestServer, and opens three views headlessly. Each test builds its
 * own stage with StageWithStudentsAsync and makes it current. Every query is then filtered to that
 * stage, so records left in the shared store by other tests do not enter the counts. Records are
 * dated with the fixed days D1 to D3, so date filters can tell them apart. PdfText checks and
 * extracts report text. Until pumps the UI dispatcher while it waits on a view.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using MidaLix.Services;
using MidaLix.Views;
using UglyToad.PdfPig;
using Xunit;

namespace MidaLix.Tests;

/// <summary>Attendance: absences, lateness, notes, homework, behaviour, the logs, the "most" report, violations, PDFs.</summary>
public class AttendanceTests
{
    private static ApiClient Api => ApiClient.Instance;
    /// <summary>
    /// Three consecutive days in November 2025, so a one-day filter picks out exactly one of them.
    /// </summary>
    private static readonly DateTime D1 = new(2025, 11, 2), D2 = new(2025, 11, 3), D3 = new(2025, 11, 4);

    /// <summary>A stage of its own with the given students in class «الأول» (sections 1 and 2 alternately); returns their ids in order.</summary>
    private static async Task<(int Stage, List<int> Ids)> StageWithStudentsAsync(string stageName, params string[] names)
    {
        await TestServer.EnsureAsync();
        await Api.CreateStageAsync(stageName);
        var stage = (await Api.GetStagesAsync()).Single(s => s.Name == stageName).Id;
        Api.SetCurrentStage(stage);
        // Section alternates with the index: i % 2 + 1 gives "1", "2", "1" for three students.
        await Api.ImportStudentRowsAsync(names.Select((n, i) => new StudentImportRow { Name = n, ClassName = "الأول", Section = (i % 2 + 1).ToString() }).ToList());
        var students = await Api.GetStudentsAsync(null, false, null, stage);
        // Maps each name back to its id in input order. Names must be unique within the stage for
        // Single to succeed.
        return (stage, names.Select(n => students.Single(s => s.Name == n).Id).ToList());
    }

    private static string PdfText(byte[] pdf)
    {
        // Checks the first four bytes before PdfPig parses, so a non-PDF reply fails here.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        using var doc = PdfDocument.Open(pdf);
        // Page texts are joined with no separator, so the checks below only look for substrings.
        return string.Concat(doc.GetPages().Select(p => p.Text));
    }

    private static async Task Until(Func<bool> done)
    {
        // Runs pending UI-thread jobs each round, so handlers posted to the dispatcher keep
        // moving. The wait is 300 rounds of 20 ms, about 6 s plus job time.
        for (int i = 0; i < 300 && !done(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        Assert.True(done());
    }

    /// <summary>
    /// Matches a button whose Content is the text itself, or a control holding a TextBlock with
    /// that text. First throws when none matches.
    /// </summary>
    private static Button ButtonWithText(Control root, string text) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => b.Content as string == text || (b.Content as Control)?.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text) == true);

    [Fact]
    public async Task AbsencesAreStoredAsSentAndListedByStageAndDay()
    {
        var (stage, ids) = await StageWithStudentsAsync("مرحلة الغياب", "علي حسن", "محمد علي");
        var notes = "بعذر — حصة — الحصص: الحصة الأولي، الحصة الثالثة — مراجعة المستشفى";
        // Saves both students with degree 0 and the same notes string.
        Assert.True((await Api.SaveAbsenceBatchAsync(D1, ids.Select(id => (id, "غياب بعذر", 0m, notes)))).IsSuccessStatusCode);
        // The same absence again is one record; an unknown student stores nothing.
        Assert.True((await Api.SaveAbsenceBatchAsync(D1, new[] { (ids[0], "غياب بعذر", 1m, notes) })).IsSuccessStatusCode);
        // One unknown student id fails the whole batch, and the D2 check below shows the valid row
        // was not kept either.
        Assert.False((await Api.SaveAbsenceBatchAsync(D2, new[] { (ids[0], "غياب بدون عذر", 1m, ""), (999999, "غياب بدون عذر", 1m, "") })).IsSuccessStatusCode);

        var recs = await Api.GetAttendanceRecordsAsync("absent", stage, null, null);
        // Still two records, so the repeated save did not add a third.
        Assert.Equal(2, recs.Count);
        Assert.All(recs, r => Assert.Equal((notes, "غياب بعذر", D1, "absent", "الأول"), (r.Notes, r.Type, r.Date, r.Status, r.ClassName)));
        // The repeated save replaced the degree of 0 with 1.
        Assert.Equal(1m, recs.Single(r => r.StudentId == ids[0]).Degree);
        Assert.Equal("علي حسن", recs.Single(r => r.StudentId == ids[0]).StudentName);
        Assert.Empty(await Api.GetAttendanceRecordsAsync("late", stage, null, null));
        Assert.Empty(await Api.GetAttendanceRecordsAsync("absent", stage, D2, null));
        // From and to are inclusive, so D1 to D1 returns the D1 records.
        Assert.Equal(2, (await Api.GetAttendanceRecordsAsync("absent", stage, D1, D1)).Count);
    }

    [Fact]
    public async Task LogsEditAndDeleteRecords()
    {
        var (stage, ids) = await StageWithStudentsAsync("مرحلة السجل", "سالم فهد", "ناصر سعد");
        // Both students are late on D1, giving two records to edit and delete.
        await Api.SaveRecordsBatchAsync(D1, "late", ids.Select(id => (id, "تأخر صباحي", 1m, "بدون عذر — مدة التأخير: 5 دقيقة")));
        var recs = await Api.GetAttendanceRecordsAsync("late", stage, null, null);

        var edited = recs[0];
        // One update changes type, degree, notes and date together.
        Assert.True((await Api.UpdateAttendanceAsync(edited.Id, "تأخر عن حصة", 2m, "بعذر — الحصة الثالثة — مدة التأخير: 20 دقيقة", D2)).IsSuccessStatusCode);
        // An unknown record id fails.
        Assert.False((await Api.UpdateAttendanceAsync(999999, null, 0, null, D2)).IsSuccessStatusCode);
        var back = (await Api.GetAttendanceRecordsAsync("late", stage, null, null)).Single(r => r.Id == edited.Id);
        // The student stays the same after the edit.
        Assert.Equal(("تأخر عن حصة", 2m, D2, edited.StudentId), (back.Type, back.Degree, back.Date, back.StudentId));

        Assert.True((await Api.DeleteAttendanceAsync(new List<int> { recs[1].Id })).IsSuccessStatusCode);
        // Only the edited record is left after deleting the other.
        Assert.Equal(new[] { edited.Id }, (await Api.GetAttendanceRecordsAsync("late", stage, null, null)).Select(r => r.Id));
    }

    [Fact]
    public async Task MostReportCountsAbsenceLateMinutesAndViolationsWithFilters()
    {
        var (stage, ids) = await StageWithStudentsAsync("مرحلة الأكثر", "زياد عمر", "يوسف زياد", "عمر خالد");
        // Absence counts: ids[0] 1, ids[1] 2 (D1 and D2), ids[2] 1.
        await Api.SaveAbsenceBatchAsync(D1, ids.Select(id => (id, "غياب بدون عذر", 1m, "بدون عذر — يوم كامل")));
        await Api.SaveAbsenceBatchAsync(D2, new[] { (ids[1], "غياب بدون عذر", 1m, "بدون عذر — يوم كامل") });
        // ids[0] is late 12 minutes, written in Arabic-Indic digits. ids[2] has no duration, so it
        // adds 0 minutes.
        await Api.SaveRecordsBatchAsync(D1, "late", new[] { (ids[0], "تأخر صباحي", 1m, "بدون عذر — مدة التأخير: ١٢ دقيقة"), (ids[2], "تأخر صباحي", 1m, "بعذر") });
        await Api.SaveRecordsBatchAsync(D3, "late", new[] { (ids[0], "تأخر عن حصة", 1m, "بعذر — الحصة الثالثة — مدة التأخير: 8 دقيقة — بعد الفسحة") });
        // ids[2] gets two violations. The positive entry for ids[1] must not count as a violation.
        await Api.SaveBehaviorBatchAsync(D1, new[]
        {
            (ids[2], "مخالفة", "النوم داخل الفصل", 1, 1m, (string?)null, (string?)null),
            (ids[2], "مخالفة", "النوم داخل الفصل", 1, 1m, null, null),
            (ids[1], "ايجابية", "المشاركة في الإذاعة", 0, 0m, null, null),
        });

        // (student, count, minutes) rows of the report for this stage.
        async Task<List<(int Id, int Count, int Minutes)>> Most(string metric, string? type = null, string? q = null, int? sectionId = null, DateTime? from = null, DateTime? to = null) =>
            (await Api.GetMostAsync(metric, type, stage, null, sectionId, null, q, from, to)).Select(r => (r.StudentId, r.Count, r.Minutes)).ToList();

        // Sorted by count, highest first. ids[0] comes before ids[2] at the same count of 1.
        Assert.Equal(new[] { (ids[1], 2), (ids[0], 1), (ids[2], 1) }, (await Most("absence")).Select(r => (r.Id, r.Count)));
        // ids[0]'s minutes are 12 + 8 = 20 over two records. ids[2] has one record and no stated
        // minutes.
        Assert.Equal(new[] { (ids[0], 2, 20), (ids[2], 1, 0) }, await Most("late"));
        Assert.Equal(new[] { (ids[2], 2) }, (await Most("behavior")).Select(r => (r.Id, r.Count)));
        // Type, period, name (start of any word) and section filters.
        Assert.Equal(new[] { (ids[0], 8) }, (await Most("late", type: "تأخر عن حصة")).Select(r => (r.Id, r.Minutes)));
        Assert.Equal(new[] { ids[0], ids[2] }, (await Most("late", from: D1, to: D1)).Select(r => r.Id));
        Assert.Equal(new[] { ids[1] }, (await Most("absence", from: D2)).Select(r => r.Id));
        // "زي" starts the first word of ids[0]'s name and the second word of ids[1]'s, but no word
        // of ids[2]'s. ids[1] leads with 2 absences.
        Assert.Equal(new[] { ids[1], ids[0] }, (await Most("absence", q: "زي")).Select(r => r.Id));
        var section2 = (await Api.GetStudentsAsync(null, false, null, stage)).Single(s => s.Id == ids[1]).SectionId;
        // ids[1] is the only student imported into section "2", so the section filter leaves only
        // it.
        Assert.Equal(new[] { ids[1] }, (await Most("absence", sectionId: section2)).Select(r => r.Id));
        Assert.Contains("تأخر عن حصة", await Api.GetMostTypesAsync("late"));
        Assert.Contains("النوم داخل الفصل", await Api.GetMostTypesAsync("behavior"));
        // Behaviour types list the violation details but not the positive one.
        Assert.DoesNotContain("المشاركة في الإذاعة", await Api.GetMostTypesAsync("behavior"));
    }

    [Fact]
    public async Task BehaviourIsRecordedEditedAndDeleted()
    {
        var (stage, ids) = await StageWithStudentsAsync("مرحلة السلوك", "بدر ماجد", "ماجد بدر");
        var catalog = await Api.GetBehaviorCatalogAsync();
        // The catalogue is grouped by stage and target, and each group lists problems and
        // procedures.
        Assert.Contains(catalog, a => a.Stage == "primary" && a.Target == "students" && a.Problems.Count > 0);
        Assert.Contains(catalog, a => a.Stage == "intermediate_secondary" && a.Procedures.Count > 0);

        Assert.True((await Api.SaveBehaviorBatchAsync(D1, ids.Select(id => (id, "مخالفة", "الشجار مع الزملاء", 3, 2m, (string?)"استدعاء ولي الأمر", (string?)"في الفسحة")))).IsSuccessStatusCode);
        // "إيجابية" is refused, while "ايجابية", spelled without the hamza, is accepted further
        // down.
        Assert.False((await Api.SaveBehaviorBatchAsync(D1, new[] { (ids[0], "إيجابية", "x", 0, 0m, (string?)null, (string?)null) })).IsSuccessStatusCode);
        var recs = await Api.GetBehaviorRecordsAsync(stage);
        Assert.All(recs, r => Assert.Equal(("مخالفة", "الشجار مع الزملاء", 3, 2m, "استدعاء ولي الأمر", D1), (r.BehaviorType, r.Details, r.Degree, r.Deduction, r.SchoolRole, r.Date)));

        // Turns the first record positive and moves it to D2.
        Assert.True((await Api.UpdateBehaviorAsync(recs[0].Id, "ايجابية", "انضباط سلوك الطالب", 0, 0, null, "تحسن", D2)).IsSuccessStatusCode);
        Assert.True((await Api.DeleteBehaviorAsync(new[] { recs[1].Id })).IsSuccessStatusCode);
        var left = Assert.Single(await Api.GetBehaviorRecordsAsync(stage));
        Assert.Equal(("ايجابية", "تحسن", D2), (left.BehaviorType, left.Notes, left.Date));
        // Nothing is left on D1, because the only remaining record moved to D2.
        Assert.Empty(await Api.GetBehaviorRecordsAsync(stage, D1, D1));
    }

    [Fact]
    public async Task ViolationsCatalogueAndQuickViolation()
    {
        var (stage, ids) = await StageWithStudentsAsync("مرحلة المخالفات", "حمد سعيد");
        Assert.Contains(await Api.GetViolationsAsync("absence"), v => v.Name == "غياب بدون عذر");
        // Filtering by kind returns only violations of that kind.
        Assert.All(await Api.GetViolationsAsync("late"), v => Assert.Equal("late", v.Kind));

        Assert.True((await Api.CreateViolationAsync("رمي المخلفات", "behavior", 2m)).IsSuccessStatusCode);
        Assert.True((await Api.CreateViolationAsync("مساعدة الزملاء", "positive", 1m)).IsSuccessStatusCode);
        var v = (await Api.GetViolationsAsync()).Single(x => x.Name == "رمي المخلفات");
        // Renames the violation and lowers its degree to 1.5.
        Assert.True((await Api.UpdateViolationAsync(v.Id, "رمي المخلفات في الفصل", "behavior", 1.5m)).IsSuccessStatusCode);
        Assert.Equal(1.5m, (await Api.GetViolationsAsync("behavior")).Single(x => x.Id == v.Id).Degree);

        // Records behaviour by violation name for today. A "behavior" violation becomes "مخالفة"
        // with its degree as deduction, and a "positive" one becomes "ايجابية".
        await Api.SaveBehaviorAsync(ids[0], "رمي المخلفات في الفصل", 1.5m);
        await Api.SaveBehaviorAsync(ids[0], "مساعدة الزملاء", 1m);
        var recs = await Api.GetBehaviorRecordsAsync(stage);
        Assert.Equal(("مخالفة", 1.5m, DateTime.Today), recs.Where(r => r.Details == "رمي المخلفات في الفصل").Select(r => (r.BehaviorType, r.Deduction, r.Date)).Single());
        Assert.Equal("ايجابية", recs.Single(r => r.Details == "مساعدة الزملاء").BehaviorType);

        Assert.True((await Api.DeleteViolationAsync(v.Id)).IsSuccessStatusCode);
        Assert.DoesNotContain(await Api.GetViolationsAsync(), x => x.Id == v.Id);
        // Deleting the violation leaves the two behaviour records already made from it.
        Assert.Equal(2, (await Api.GetBehaviorRecordsAsync(stage)).Count);
    }

    [Fact]
    public async Task RecordsSheetAndNoteSlipArePdfsOfTheRecords()
    {
        var (stage, ids) = await StageWithStudentsAsync("مرحلة الكشف", "هاني وليد", "وليد هاني");
        await Api.SaveRecordsBatchAsync(D1, "late", new[] { (ids[0], "تأخر صباحي", 1m, "مدة التأخير: 17 دقيقة") });
        await Api.SaveRecordsBatchAsync(D2, "note", new[] { (ids[1], "إذن", 0m, "خروج مبكر") });

        // The records sheet is filtered by status and by this test's stage.
        var late = PdfText((await Api.GetReportAsync($"api/reports/records?status=late&stageId={stage}"))!);
        Assert.Contains("1447/05/11", late);   // Hijri of D1
        Assert.Contains("17", late);
        // The D2 date must be missing from the late sheet, since the D2 record is a note.
        Assert.DoesNotContain("1447/05/12", late);
        var notes = PdfText((await Api.GetReportAsync($"api/reports/records?status=note&stageId={stage}"))!);
        Assert.Contains("1447/05/12", notes);
        // An unknown status gives no report.
        Assert.Null(await Api.GetReportAsync("api/reports/records?status=nothing"));

        var slip = await Api.PrintNoteSlipAsync("thermal", "إذن", "خروج مبكر", "1447/05/12", new[] { ("هاني وليد", (string?)null, (string?)null) });
        Assert.Contains("1447/05/12", PdfText(slip!));
        // The "a4" format also returns a slip.
        Assert.NotNull(await Api.PrintNoteSlipAsync("a4", "ملاحظة", "متابعة", "1447/05/12", new[] { ("هاني وليد", (string?)null, (string?)null) }));
    }

    [AvaloniaFact]
    public async Task BehaviourFromTheDialogShowsInTheBehaviourLog()
    {
        var (_, ids) = await StageWithStudentsAsync("مرحلة نافذة السلوك", "رائد منصور", "منصور رائد");
        var owner = new Window();
        owner.Show();
        // Each entry is an id, a name and a phone, and the second phone is empty.
        var dlg = new AddBehaviorDialog(new List<(int, string, string)> { (ids[0], "رائد منصور", "0500000001"), (ids[1], "منصور رائد", "") });
        // The dialog runs modal to owner, and closed completes with its result.
        var closed = dlg.ShowDialog<bool>(owner);
        await Until(() => dlg.GetLogicalDescendants().OfType<ComboBox>().ElementAt(1).ItemCount > 0);   // the catalogue's problems
        ButtonWithText(dlg, "اضافة").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => dlg.OwnedWindows.OfType<AddBehaviorConfirmDialog>().Any());
        // Closing the confirmation with false still ends the dialog with true.
        dlg.OwnedWindows.OfType<AddBehaviorConfirmDialog>().Single().Close(false);
        Assert.True(await closed);

        // A fresh log view loads on its own and must show both students.
        var log = new BehaviorLogView();
        owner.Content = log;
        await Until(() => log.GetLogicalDescendants().OfType<TextBlock>().Count(t => t.Text is "رائد منصور" or "منصور رائد") == 2);
        // The count line uses Ar.Num, so the 2 is written in Arabic-Indic digits.
        Assert.Contains(log.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("عدد السجلات: " + Ar.Num(2)) == true);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task HomeworkIsSavedFromTheDailyRecordPage()
    {
        var (_, ids) = await StageWithStudentsAsync("مرحلة الواجبات", "أنس طارق");
        // The view opened in "homework" mode is expected to save with status "homework".
        var view = new DailyRecordView("homework");
        var w = new Window { Content = view };
        w.Show();
        var combo = view.GetLogicalDescendants().OfType<ComboBox>().First();
        await Until(() => combo.ItemCount > 0);
        var student = (await Api.GetStudentsAsync()).ToList();
        // Relies on the combo box listing students in the same order as GetStudentsAsync for the
        // current stage.
        combo.SelectedIndex = student.FindIndex(s => s.Id == ids[0]);
        view.GetLogicalDescendants().OfType<TextBox>().First().Text = "حل تمارين الدرس الثالث";
        view.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The note appears in the view once the save has gone through.
        await Until(() => view.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "حل تمارين الدرس الثالث"));

        var rec = (await Api.GetAttendanceLogAsync("homework")).First(r => r.StudentId == ids[0]);
        // Homework is stored for today with no type.
        Assert.Equal(("homework", (string?)null, DateTime.Today), (rec.Status, rec.Type, rec.Date));
        w.Close();
    }
}
