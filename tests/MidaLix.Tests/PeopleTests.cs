/*
 * Covers people management: sub-user accounts and their permissions, edit dialogs that keep stored
 * selections, class overview counts after merge and move, and student import through both the API
 * and the StudentImport parser. It also covers the import preview dialog and the students list
 * view. Most tests start with NewStageAsync, which makes a fresh stage the client's current one so
 * later calls and views work within it. The server store is read under its Gate lock, and headless
 * UI tests pump the dispatcher in bounded loops while waiting for async loads.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ClosedXML.Excel;
using MidaLix.Services;
using MidaLix.Views;
using Xunit;

namespace MidaLix.Tests;

/// <summary>People: sub-users, class overview after merge and move, import, StudentImport, the students list.</summary>
public class PeopleTests
{
    private static ApiClient Api => ApiClient.Instance;

    /// <summary>A new stage of its own for each test, made the working stage.</summary>
    private static async Task<int> NewStageAsync(string name)
    {
        // Stage names are unique per test. Single would throw if a stage with the same name
        // already existed in the shared store.
        await TestServer.EnsureAsync();
        await Api.CreateStageAsync(name);
        var id = (await Api.GetStagesAsync()).Single(s => s.Name == name).Id;
        // Later API calls and views here read this current stage.
        Api.SetCurrentStage(id);
        return id;
    }

    private static StudentImportRow Row(string name, string? cls, string? section) => new() { Name = name, ClassName = cls, Section = section };

    /// <summary>
    /// Permissions and stage scope given at creation are all a sub-user gets after signing in. A
    /// disabled sub-user cannot sign in.
    /// </summary>
    [Fact]
    public async Task SubUserSignsInWithOnlyItsPermissionsAndScope()
    {
        var stage = await NewStageAsync("مرحلة المستخدمين");
        var made = await Api.CreateSubUserAsync("مساعد الحضور", "helper1", "secret1", new[] { "attendance.record", "no.such" }, null, true, 0, false, stage, null);
        Assert.True(made.IsSuccessStatusCode);
        // The username differs only in case, and it is still rejected as a duplicate.
        Assert.False((await Api.CreateSubUserAsync("آخر", "HELPER1", "secret1", Array.Empty<string>(), null, true, 0, false, null, null)).IsSuccessStatusCode);
        // A three-character password is rejected.
        Assert.False((await Api.CreateSubUserAsync("قصير", "helper2", "123", Array.Empty<string>(), null, true, 0, false, null, null)).IsSuccessStatusCode);
        var sub = (await Api.GetSubUsersAsync()).Single(u => u.Username == "helper1");
        Assert.Equal(new[] { "attendance.record" }, sub.Permissions);

        Assert.True(await Api.LoginAsync("helper1", "secret1"));
        Assert.Equal("sub", Api.CurrentRole);
        Assert.True(Api.Can("attendance.record"));
        Assert.False(Api.Can("students.manage"));
        Assert.Equal(stage, Api.ScopeStageId);
        int before; lock (TestServer.Store.Gate) before = TestServer.Store.Students.Count;
        // The sub-user lacks students.manage, so this create leaves the student count unchanged.
        await Api.CreateStudentAsync(new() { Name = "لا يُحفظ" });
        lock (TestServer.Store.Gate) Assert.Equal(before, TestServer.Store.Students.Count);
        // The sub-user sees no sub-user accounts.
        Assert.Empty(await Api.GetSubUsersAsync());

        // Turned off: it can no longer sign in.
        await TestServer.EnsureAsync();
        // The seventh argument, false, switches the account off.
        await Api.UpdateSubUserAsync(sub.Id, sub.Name, sub.Username, null, sub.Permissions, null, false, 0, false, stage, null);
        Assert.False(await Api.LoginAsync("helper1", "secret1"));
        await TestServer.EnsureAsync();
    }

    /// <summary>
    /// The dialogs hold the stage, class and section they were opened with. Their values do not
    /// change while the combo boxes load, nor when loading fails.
    /// </summary>
    [AvaloniaFact]
    public async Task EditDialogsKeepTheStoredStageClassAndSectionUntilTheirListsLoad()
    {
        var stage = await NewStageAsync("مرحلة الحدود");
        await Api.CreateClassAsync("صف الحدود", stage);
        await Api.CreateSectionAsync("فصل الحدود", stage);
        var cls = (await Api.GetClassesAsync(stage)).Single().Id;
        var sec = (await Api.GetSectionsAsync(stage)).Single().Id;
        var init = new SubUserInit("مساعد", "helper3", null, true, Array.Empty<string>(), 0, false, stage, cls);
        (int?, int?, int?, int?) Read(AddEditSubUserDialog u, AddEditStudentDialog st) => (u.VScopeStageId, u.VScopeClassId, st.VClassId, st.VSectionId);

        var (user, student) = (new AddEditSubUserDialog(init), new AddEditStudentDialog("طالب", classId: cls, sectionId: sec));
        // Values are read right after construction, before any list request has finished.
        Assert.Equal((stage, cls, cls, sec), Read(user, student));      // saved before the lists load
        // Waits up to about five seconds, until the last combo box of the user dialog and
        // CmbSection both hold an item tagged with an int id.
        for (int i = 0; i < 100 && !(user.GetLogicalDescendants().OfType<ComboBox>().Last().SelectedItem is ComboBoxItem { Tag: int } && student.FindControl<ComboBox>("CmbSection")!.SelectedItem is ComboBoxItem { Tag: int }); i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
        Assert.Equal((stage, cls, cls, sec), Read(user, student));

        // Signed out, the requests fail: the stored values are not read as none.
        Api.Logout();
        try
        {
            (user, student) = (new AddEditSubUserDialog(init), new AddEditStudentDialog("طالب", classId: cls, sectionId: sec));
            for (int i = 0; i < 20; i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
            Assert.Equal((stage, cls, cls, sec), Read(user, student));
        }
        finally { await TestServer.EnsureAsync(); }
    }

    /// <summary>
    /// The overview counts per class and section, with a final null-section bucket and a separate
    /// unassigned count, must follow a section merge and a student move.
    /// </summary>
    [Fact]
    public async Task OverviewCountsFollowMergeAndMove()
    {
        var stage = await NewStageAsync("مرحلة الدمج");
        // The first count is rows saved and the second is rows skipped. Four rows go to one class
        // and one row has no class.
        Assert.Equal((5, 0), await Api.ImportStudentRowsAsync(new()
        {
            Row("طالب أ", "الأول", "1"), Row("طالب ب", "الأول", "2"), Row("طالب ج", "الأول", "2"), Row("طالب د", "الأول", null),
            Row("طالب هـ", null, null),
        }));
        var ov = await Api.GetClassOverviewAsync(stage);
        var cls = Assert.Single(ov.Classes);
        Assert.Equal(4, cls.Total);
        Assert.Equal(1, ov.Unassigned);
        // Sections 1 and 2 hold 1 and 2 students. The last entry, with a null id, counts the
        // class's student without a section.
        Assert.Equal(new[] { 1, 2, 1 }, cls.Sections.Select(s => s.Count));
        Assert.Null(cls.Sections[^1].SectionId);
        var s1 = cls.Sections[0].SectionId!.Value; var s2 = cls.Sections[1].SectionId!.Value;

        await Api.MergeSectionsAsync(cls.Id, new List<int> { s1, s2 }, s1);
        cls = (await Api.GetClassOverviewAsync(stage)).Classes.Single();
        // Merging s2 into s1 gives s1 1+2 = 3, and the no-section count stays 1.
        Assert.Equal(new (int?, int)[] { (s1, 3), (null, 1) }, cls.Sections.Select(s => (s.SectionId, s.Count)));

        var ids = (await Api.GetStudentsAsync(null, false, cls.Id, stage)).Where(s => s.SectionId == s1).Take(2).Select(s => s.Id).ToList();
        var steps = new List<int>();
        // A null section moves the two students out of any section. The callback's done count ends
        // at 2.
        Assert.Equal(2, await Api.MoveStudentsToSectionAsync(ids, null, (done, _) => steps.Add(done)));
        Assert.Equal(2, steps.Last());
        cls = (await Api.GetClassOverviewAsync(stage)).Classes.Single();
        // s1 drops from 3 to 1 and the no-section count rises from 1 to 3. The per-section counts
        // still add up to the class total.
        Assert.Equal(new (int?, int)[] { (s1, 1), (null, 3) }, cls.Sections.Select(s => (s.SectionId, s.Count)));
        Assert.Equal(cls.Total, cls.Sections.Sum(s => s.Count));
        // An unknown section id returns -1.
        Assert.Equal(-1, await Api.MoveStudentsToSectionAsync(ids, 987654, null));
    }

    /// <summary>
    /// Nameless rows are skipped. Class codes and class names create classes, and an import with a
    /// known national id updates that student.
    /// </summary>
    [Fact]
    public async Task ImportSkipsNamelessRowsAndMakesClassesFromCodes()
    {
        var stage = await NewStageAsync("مرحلة الاستيراد");
        var codes = await Api.GetClassCodesAsync();
        var code = codes.First();
        var rows = new List<StudentImportRow>
        {
            new() { Name = "سعد", ClassCode = "0" + code.Key, Section = "3" },
            new() { Name = "  ", ClassCode = code.Key },
            new() { Name = "فهد", NationalId = "1000000001", ClassName = "الثاني" },
        };
        // Two rows are saved and the whitespace-only name is skipped.
        Assert.Equal((2, 1), await Api.ImportStudentRowsAsync(rows));
        Assert.Equal(new[] { code.Value, "الثاني" }.OrderBy(n => n), (await Api.GetClassesAsync(stage)).Select(c => c.Name).OrderBy(n => n));
        // The same national id again updates that student.
        Assert.Equal((1, 0), await Api.ImportStudentRowsAsync(new() { new() { Name = "فهد سعد", NationalId = "1000000001" } }));
        Assert.Equal(new[] { "سعد", "فهد سعد" }, (await Api.GetStudentsAsync(null, false, null, stage)).Select(s => s.Name).OrderBy(n => n));
    }

    /// <summary>
    /// Arabic-Indic digits in national ids and mobiles are converted to Western digits, both on
    /// create and on update.
    /// </summary>
    [Fact]
    public async Task ArabicIndicDigitsAreStoredWestern()
    {
        await NewStageAsync("مرحلة الأرقام");
        await Api.CreateStudentAsync(new() { Name = "طارق الأرقام", NationalId = "١٠٥٥٥٦٦٦٧٧", Mobile = "٠٥٠٤٤٤٣٣٢٢" });
        // The search uses Western digits and finds the converted national id.
        var s = (await Api.GetStudentsAsync("1055")).Single();
        Assert.Equal(("طارق الأرقام", "1055566677", "0504443322"), (s.Name, s.NationalId, s.Mobile));

        await Api.CreateTeacherAsync("أ. الأرقام", null, "0500000000");
        var t = (await Api.GetTeachersAsync("أ. الأرقام", false)).Single();
        await Api.UpdateTeacherAsync(t.Id, t.Name, "٢٠٣٠٤٠٥٠٦٠", "٠٥٠٤٤٤٣٣٢٣");
        t = (await Api.GetTeachersAsync("أ. الأرقام", false)).Single();
        Assert.Equal(("2030405060", "0504443323"), (t.NationalId, t.Mobile));
    }

    /// <summary>
    /// StudentImport finds the header row under a title and guesses each field's column from the
    /// headers. BuildRows normalises numbers and digits.
    /// </summary>
    [Fact]
    public void StudentImportReadsXlsxAndCsv()
    {
        var xlsx = Path.Combine(Path.GetTempPath(), $"people-{Guid.NewGuid():N}.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("الطلاب");
            // A title sits in row 1 and the header in row 3, so the parser must skip to the
            // header.
            ws.Cell(1, 1).Value = "كشف طلاب الصف";
            string[] head = { "اسم الطالب", "رقم الهوية", "جوال ولي الأمر", "جوال آخر", "رمز الصف", "الفصل", "ملاحظات" };
            for (int i = 0; i < head.Length; i++) ws.Cell(3, i + 1).Value = head[i];
            // Numeric cells for the national id and mobile lose leading zeros. The mobile comes
            // back as 0501112233 and the "+966" number as 0509998877.
            ws.Cell(4, 1).Value = "أحمد علي"; ws.Cell(4, 2).Value = 1102233445; ws.Cell(4, 3).Value = 501112233;
            ws.Cell(4, 4).Value = "+966509998877"; ws.Cell(4, 5).Value = "011"; ws.Cell(4, 6).Value = 1; ws.Cell(4, 7).Value = "متفوق";
            // A row with only an Arabic-Indic national id is kept, with an empty name and Western
            // digits.
            ws.Cell(5, 2).Value = "١٠٩٩٨٨٧٧٦٦";
            wb.SaveAs(xlsx);
        }
        var sheet = StudentImport.ParseSheet(xlsx);
        Assert.Equal("الطلاب", sheet.SheetName);
        // Only rows below the header count, which here is the two data rows.
        Assert.Equal(2, sheet.Rows.Count);
        Assert.Equal((0, 1, 2, 3, 6, 4, 5), (sheet.GuessName, sheet.GuessNationalId, sheet.GuessMobile, sheet.GuessMobile2, sheet.GuessNotes, sheet.GuessClass, sheet.GuessSection));
        var rows = StudentImport.BuildRows(sheet, sheet.GuessName, sheet.GuessNationalId, sheet.GuessMobile, sheet.GuessMobile2, sheet.GuessNotes, sheet.GuessClass, sheet.GuessSection);
        var a = rows[0];
        Assert.Equal(("أحمد علي", "1102233445", "0501112233", "0509998877", "011", "1", "متفوق"), (a.Name, a.NationalId, a.Mobile, a.Mobile2, a.ClassCode, a.Section, a.Notes));
        Assert.Equal(("", "1099887766"), (rows[1].Name, rows[1].NationalId));
        Assert.All(rows, r => Assert.True(r.Selected));

        var csv = Path.Combine(Path.GetTempPath(), $"people-{Guid.NewGuid():N}.csv");
        // Trailing blank lines are ignored, so the CSV yields a single row.
        File.WriteAllText(csv, "الاسم;الهوية;الجوال;الصف\nخالد سعد;1077553311;544332211;الأول\n\n");
        sheet = StudentImport.ParseSheet(csv);
        Assert.Equal((0, 1, 2, 3, -1, -1), (sheet.GuessName, sheet.GuessNationalId, sheet.GuessMobile, sheet.GuessClass, sheet.GuessSection, sheet.GuessMobile2));
        // A column index of -1 means the field is absent, so Section comes out null. The class
        // column's text is placed in ClassCode.
        var k = Assert.Single(StudentImport.BuildRows(sheet, 0, 1, 2, -1, -1, 3, -1));
        Assert.Equal(("خالد سعد", "0544332211", "الأول", null), (k.Name, k.Mobile, k.ClassCode, k.Section));
        File.Delete(xlsx); File.Delete(csv);
    }

    /// <summary>
    /// Clearing the select-all box unchecks every row, and confirming then returns an empty list
    /// rather than null.
    /// </summary>
    [AvaloniaFact]
    public async Task ImportPreviewWithSelectAllClearedImportsNothing()
    {
        var owner = new Window();
        owner.Show();
        var dlg = new ImportPreviewDialog("الطلاب", new() { Row("ماجد", "الأول", "1"), Row("نايف", "الأول", "2") });
        // Not awaited here, so the open dialog can be driven before its result is read.
        var picked = dlg.ShowDialog<List<StudentImportRow>?>(owner);
        dlg.GetLogicalDescendants().OfType<CheckBox>().Single(c => c.Tag as string == "تحديد الكل").IsChecked = false;
        Assert.All(dlg.GetLogicalDescendants().OfType<CheckBox>(), c => Assert.False(c.IsChecked));
        // The import button's label carries the selected count, 0 here, so it is found by that
        // exact text.
        dlg.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "✓  استيراد (" + Ar.Num(0) + ")").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Empty((await picked)!);
        owner.Close();
    }

    /// <summary>
    /// The list hides archived students until asked. It searches names, and national ids typed in
    /// Arabic-Indic digits, and filters by class. A select-all made under a filter stays limited to
    /// the rows that were shown.
    /// </summary>
    [AvaloniaFact]
    public async Task StudentsListSearchesFiltersAndSelectsShownRows()
    {
        var stage = await NewStageAsync("مرحلة القائمة");
        await Api.ImportStudentRowsAsync(new()
        {
            new() { Name = "عبدالله ناصر", NationalId = "1111111111", ClassName = "الأول", Section = "1" },
            new() { Name = "عمر خالد", NationalId = "1222222222", ClassName = "الأول", Section = "2" },
            new() { Name = "يوسف علي", NationalId = "1333333333", ClassName = "الثاني", Section = "1" },
            new() { Name = "مؤرشف سالم", ClassName = "الثاني" },
        });
        var archivedId = (await Api.GetStudentsAsync("مؤرشف", false, null, stage)).Single().Id;
        await Api.ArchiveStudentAsync(archivedId);

        var view = new StudentsView();
        var win = new Window { Content = view, Width = 1200, Height = 800 };
        win.Show();
        T Find<T>(string name) where T : Control => view.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);
        // the rows and the class filter's items (الأول, الثاني after "all") load separately
        for (int i = 0; i < 100 && (view.VisibleRows.Count < 3 || Find<ComboBox>("Filter0").ItemCount < 3); i++) { await Task.Delay(50); Dispatcher.UIThread.RunJobs(); }
        Assert.Equal(3, view.VisibleRows.Count);                        // the archived one is hidden
        Find<CheckBox>("ShowArchived").IsChecked = true;
        Assert.Equal(4, view.VisibleRows.Count);
        Find<CheckBox>("ShowArchived").IsChecked = false;

        var search = Find<TextBox>("Search");
        search.Text = "عمر";
        Assert.Equal(new[] { "عمر خالد" }, view.VisibleRows.Select(s => s.Name));
        search.Text = "١٣٣٣";                                            // Arabic digits match the national id
        Assert.Equal(new[] { "يوسف علي" }, view.VisibleRows.Select(s => s.Name));
        search.Text = "";

        // Filter index 1 is the first class after the "all classes" entry.
        view.SetFilterValue(0, 1);                                       // "كل الصفوف", then الأول, الثاني
        Assert.Equal(new[] { "عبدالله ناصر", "عمر خالد" }, view.VisibleRows.Select(s => s.Name).OrderBy(n => n));
        Find<CheckBox>("SelectAll").IsChecked = true;
        Assert.True(Find<Border>("SelectionBar").IsVisible);
        view.SetFilterValue(0, 0);
        // After the filter is reset to all, only the two rows shown when select-all was ticked
        // remain selected.
        Assert.Equal(new[] { "عبدالله ناصر", "عمر خالد" }, view.VisibleRows.Where(s => s.Selected).Select(s => s.Name).OrderBy(n => n));
        win.Close();
    }
}
