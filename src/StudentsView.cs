/*
 * Shows the students of the current stage in a generic list view. The constructor configures it
 * once with columns, two filters, search, message recipients with placeholder tokens, and
 * persistence callbacks that call ApiClient. LoadFromApi supplies the rows and joins each
 * student's class and section ids to their names. Every editing path (editor, spreadsheet import,
 * bulk move, class management) ends by awaiting ReloadAsync so the list reflects the server, and a
 * stage change also triggers a reload. The dialogs need a Window ancestor, so each UI action
 * returns silently when the view is not hosted in one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using Material.Icons;
using MidaLix.Services;

namespace MidaLix.Views;

public class StudentsView : EntityListView<StudentsView.Student>
{
    /// <summary>
    /// Row model for one student. The nullable ids are what the editor and the bulk move use, while
    /// ClassName and Section hold resolved display names.
    /// </summary>
    public sealed class Student
    {
        public int Id;
        public int? StageId, ClassId, SectionId;
        public required string Name, No, NationalId, Mobile, ClassName, Section, Status;
        public string? Mobile2, Notes, Nationality;
        /// <summary>
        /// Selected and Archived are read and written by the list through the
        /// GetSelected/SetSelected and GetArchived/SetArchived delegates.
        /// </summary>
        public bool Selected;
        public bool Archived;
    }

    private readonly List<Student> _students = new();

    public StudentsView()
    {
        // Each filter starts with only its "all" entry and fills the rest from ItemsLoader. A row
        // passes a filter when the text is empty, is the "all" entry, or equals its class or
        // section name exactly. Search compares the raw term against the name, but compares number
        // and national id only against Ar.Digits(term), and only when that result is non-empty.
        // Empty cell values display as a dash, and the class column shows "class / section" only
        // when a section name exists.
        Init(new ListConfig<Student>
        {
            TitlePlural = "الطلاب", EntitySingular = "طالب", AddLabel = "إضافة طالب",
            SearchWatermark = "ابحث عن طالب بالاسم أو الرقم أو الهوية…",
            Source = _students,
            GetArchived = s => s.Archived, SetArchived = (s, v) => s.Archived = v,
            GetSelected = s => s.Selected, SetSelected = (s, v) => s.Selected = v,
            Recipient = s => (s.Name, s.Mobile),
         // نموذج التعبئة التلقائية للطالب.
         RichRecipient = s => new ComposeRecipient
         {
             Name = s.Name, Mobile = s.Mobile, StudentId = s.Id,
             Tokens = new Dictionary<string, string> { ["{FullName}"] = s.Name, ["{First}"] = Ui.FirstName(s.Name),
                              ["{Class}"] = s.ClassName ?? "", ["{Section}"] = s.Section ?? "",
                              ["{SchoolName}"] = ApiClient.Instance.SchoolName,
                              ["{date}"] = Ui.HijriDate(DateTime.Today), ["{dayname}"] = Ui.DayName(DateTime.Today) }
         },
            ShowRowActions = false,
            Columns = new()
            {
                new Column<Student> { Header = "الطالب", Width = "*", Kind = ColKind.Primary, Value = s => s.Name, Sub = s => "رقم: " + s.No },
                new Column<Student> { Header = "الهوية", Width = "100", Value = s => string.IsNullOrEmpty(s.NationalId) ? "—" : s.NationalId },
                new Column<Student> { Header = "الجوال", Width = "95", Value = s => string.IsNullOrEmpty(s.Mobile) ? "—" : s.Mobile },
                new Column<Student> { Header = "جوال آخر", Width = "95", Value = s => string.IsNullOrEmpty(s.Mobile2) ? "—" : s.Mobile2! },
                new Column<Student> { Header = "الصف / الفصل", Width = "120", Kind = ColKind.Pill, Value = s => string.IsNullOrEmpty(s.Section) ? (string.IsNullOrEmpty(s.ClassName) ? "—" : s.ClassName) : s.ClassName + " / " + s.Section },
                new Column<Student> { Header = "ملاحظات", Width = "120", Value = s => string.IsNullOrWhiteSpace(s.Notes) ? "—" : s.Notes! },
            },
            Filters = new()
            {
                new FilterDef<Student> { Items = new[] { "كل الصفوف" }, Width = 160,
                    ItemsLoader = async () => (await ApiClient.Instance.GetClassesAsync(ApiClient.Instance.CurrentStageId)).Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(ClassRank).ThenBy(n => n).ToArray(),
                    // الصف اسمٌ خالص (مثلُ «الأول») ⸺ فلترة الصف = مطابقة الاسم، لا احتواء.
                    MatchByText = (s, text) => text is "" or "كل الصفوف" || s.ClassName == text },
                new FilterDef<Student> { Items = new[] { "كل الفصول" }, Width = 130,
                    ItemsLoader = async () => (await ApiClient.Instance.GetSectionsAsync()).Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(SectionRank).ThenBy(n => n).ToArray(),
                    MatchByText = (s, text) => text is "" or "كل الفصول" || s.Section == text },
            },
            SearchMatch = (s, term) => { var d = Ar.Digits(term); return s.Name.Contains(term) || (d.Length > 0 && (s.No.Contains(d) || s.NationalId.Contains(d))); },
            OpenEditor = OpenEditor,
            ExtraSelectionActions = { ("↔  نقل بالصف والفصل", list => MoveSelectedAsync(list)) },
            ExtraToolbarActions = { ("🏫  إدارة الصفوف والفصول", () => OpenManageClassesAsync()) },
            LoadAsync = LoadFromApi,
            PersistArchive = s => ApiClient.Instance.ArchiveStudentAsync(s.Id),
            PersistDelete = s => ApiClient.Instance.DeleteStudentAsync(s.Id),
            PersistDeleteBulk = async list => await ApiClient.Instance.DeleteStudentsAsync(list.Select(s => s.Id).ToList()),
            OnImport = () => ImportAsync(),
        });
        // تغيّر المرحلة ⇒ إعادة جلب قائمة الطلاب، وإلغاء الاشتراك عند النزع من الشجرة المرئية.
        ApiClient.Instance.StageChanged += OnStageChanged;
        // Removing the same method group detaches the handler added on the line above, so the list
        // is no longer reloaded after the view leaves the tree.
        DetachedFromVisualTree += (_, _) => ApiClient.Instance.StageChanged -= OnStageChanged;
    }

    private void OnStageChanged()
    {
        // The reload task is discarded, so the handler returns at once and the outcome of the
        // reload is not observed here.
        _ = ReloadAsync();
    }

    static readonly (string Token, int Rank)[] GradeTokens =
    {
        ("الأول", 1), ("الاول", 1), ("الثاني", 2), ("الثانى", 2), ("الثالث", 3),
        ("الرابع", 4), ("الخامس", 5), ("السادس", 6), ("السابع", 7), ("الثامن", 8),
        ("التاسع", 9), ("العاشر", 10),
    };
    /// <summary>ترتيب الصف حسب كلمة الصف المنطوقة (الأول…العاشر) داخل الاسم، لا أبجدياً.</summary>
    static int ClassRank(string name)
    {
        // Tokens are tried in array order and the first one contained in the name wins. A name
        // holding two ordinal words therefore gets the rank of the earlier entry. Example: a name
        // containing "الرابع" gets 4 and sorts before one containing "العاشر" at 10, and ThenBy
        // orders equal ranks by name.
        foreach (var (token, rank) in GradeTokens)
            if (name.Contains(token)) return rank;
        // Names with no token get 99 and sort after every ranked class. SectionRank below falls
        // back to 9999 in the same way when Ar.Digits(name) does not parse as an int, and parsed
        // numbers sort 2 before 10 rather than by text.
        return 99;
    }
    /// <summary>ترتيب الفصل عددياً: «1» قبل «10» (الفصول أعدادٌ ولا كلماتَ منطوقة).</summary>
    static int SectionRank(string name) => int.TryParse(Ar.Digits(name), out var n) ? n : 9999;

    /// <summary>اختيار ملف Excel/CSV → قراءته → معاينة الصفوف → استيرادها على دفعات.</summary>
    private async Task ImportAsync()
    {
        // The picker and the dialogs need the owning Window, so without one the import does
        // nothing.
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var sp = TopLevel.GetTopLevel(this)!.StorageProvider;
        var files = await sp.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "اختر ملف الطلاب (Excel أو CSV)", AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("ملفات Excel / CSV") { Patterns = new[] { "*.xls", "*.xlsx", "*.csv", "*.txt" } } },
        });
        // Only the first picked file is used. A file without a local path ends the import.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;

        var loading = new LoadingDialog("قراءة الملف", "جارٍ قراءة بيانات الطلاب من الملف…");
        loading.Show(win);
        ImportSheet sheet; Dictionary<string, string> codeMap;
        try
        {
            // Parsing runs on a thread-pool thread while the loading dialog is shown. The
            // class-code map is fetched afterwards and handed to the preview dialog.
            sheet = await Task.Run(() => StudentImport.ParseSheet(path));
            loading.SetMessage("جارٍ تجهيز الأعمدة…");
            codeMap = await ApiClient.Instance.GetClassCodesAsync();
        }
        catch
        {
            // An exception from either parsing or fetching codes lands here. The loading dialog is
            // closed first, then the error is reported and the import stops.
            loading.Close();
            await new ConfirmDialog("تعذّر القراءة", "تعذّر قراءة الملف. تأكّد أنه ملف Excel/CSV صالح.", "حسناً", false, "إلغاء").ShowDialog<bool>(win);
            return;
        }
        loading.Close();
        if (!sheet.HasData) { await new ConfirmDialog("لا توجد بيانات", "لم يُعثر على بيانات في الملف.", "حسناً", false, "إلغاء").ShowDialog<bool>(win); return; }

        // The preview returns the rows the user kept. A null result or an empty list stops before
        // anything is sent.
        var selected = await new ImportPreviewDialog(sheet, codeMap).ShowDialog<List<StudentImportRow>>(win);
        if (selected == null || selected.Count == 0) return;

        // التخزين شريحةً شريحة مع عرض تقدّم ⸺ استيرادٌ واحدٌ كبير كان يوقف الواجهة طويلاً
        // فيبدو العرض كأنه لا يستجيب.
        var prog = new LoadingDialog("استيراد الطلاب", "جارٍ إضافة الطلاب…", determinate: true);
        prog.Show(win);
        // imported and skipped add up the counts the server reports for each chunk, while done
        // counts rows sent and drives the progress bar.
        int imported = 0, skipped = 0, done = 0; var total = selected.Count; var failed = false;
        const int chunk = 20;
        // Rows are sent in chunks of 20, with progress reported after each. Example: 45 rows go as
        // 20, 20 and 5 at i = 0, 20 and 40, reporting 20/45, 40/45 and 45/45.
        for (int i = 0; i < selected.Count; i += chunk)
        {
            var part = selected.Skip(i).Take(chunk).ToList();
            var (imp, skp) = await ApiClient.Instance.ImportStudentRowsAsync(part);
            // A negative imported count marks a failed chunk and stops the loop. Chunks already
            // sent are not rolled back here.
            if (imp < 0) { failed = true; break; }
            imported += imp; skipped += skp; done += part.Count;
            prog.SetProgress(done, total);
        }
        prog.Close();
        // The reload runs before the summary dialog whether or not a chunk failed, so the list
        // shows whatever was stored.
        await ReloadAsync();
        await new ConfirmDialog(!failed ? "تم الاستيراد ✓" : "تعذّر",
            !failed ? "تم استيراد " + Ar.Num(imported) + " طالباً." + (skipped > 0 ? " (تخطّي " + Ar.Num(skipped) + " بدون اسم)" : "")
                    : "تعذّر استيراد البيانات.",
            "حسناً", false, "إلغاء").ShowDialog<bool>(win);
    }

    /// <summary>نقل الطلاب المحدّدين إلى فصلٍ آخر.</summary>
    private async Task MoveSelectedAsync(IReadOnlyList<Student> sel)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        // An empty selection does nothing. The Distinct check over ClassId treats students without
        // a class as one group, so a selection made up only of such students passes.
        if (sel.Count == 0) return;
        // النقل دفعةً يفترض صفاً واحداً ⸺ إن اختُلِف نُخطر ولا ننقل.
        if (sel.Select(s => s.ClassId).Distinct().ToList().Count > 1)
        { await new ConfirmDialog("صفوف مختلفة", "الطلاب المحدّدون في صفوف مختلفة. يمكن نقل الطلاب جماعياً فقط إذا كانوا في صفٍّ واحد.", "حسناً", false, "إلغاء").ShowDialog<bool>(win); return; }
        // Past the check all selected students share one ClassId, so the first student's class
        // name labels the source in the dialog.
        var from = sel[0].ClassName; var fromName = string.IsNullOrWhiteSpace(from) ? "— بدون —" : from;
        var dlg = new MoveStudentsDialog(sel.Count, fromName);
        if (!await dlg.ShowDialog<bool>(win)) return;

        var prog = new LoadingDialog("نقل الطلاب", "جارٍ نقل " + Ar.Num(sel.Count) + " طالباً…", determinate: true);
        prog.Show(win);
        int moved;
        // The callback forwards progress to the dialog, and finally closes the dialog even if the
        // call throws. A negative return is shown as failure below.
        try
        { moved = await ApiClient.Instance.MoveStudentsToSectionAsync(sel.Select(s => s.Id), dlg.VSectionId, (done, total) => prog.SetProgress(done, total)); }
        finally { prog.Close(); }
        await ReloadAsync();
        await new ConfirmDialog(moved >= 0 ? "تم النقل ✓" : "تعذّر",
            moved >= 0 ? "تم نقل " + Ar.Num(moved) + " طالباً إلى الفصل الجديد." : "تعذّر نقل بعض الطلاب.",
            "حسناً", false, "إلغاء").ShowDialog<bool>(win);
    }

    /// <summary>فتح نافذة إدارة الصفوف والفصول، ثم إعادة جلب الطلاب لتحديث القوائم المنسدلة.</summary>
    private async Task OpenManageClassesAsync()
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        // Awaiting the modal means the reload starts only after the management window is closed.
        await Modal.ShowDialogAsync(new ManageClassesWindow(), win);
        await ReloadAsync(); // قد تغيّرت الصفوف/الفصول ⇒ حدّث أسماء الصفوف والفلاتر
    }

    /// <summary>ضبط فلتر الصف على قيمةٍ تجريبية.</summary>
    public void ApplyDemoFilter()
    {
        // Passes 0, the index of the class filter declared first in the configuration, and 3 as
        // the value. How that value is applied is up to SetFilterValue.
        SetFilterValue(0, 3);
    }

    /// <summary>
    /// Static and independent of view state; the list receives its result through LoadAsync.
    /// </summary>
    private static async Task<List<Student>> LoadFromApi()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        // الخريطة الكاملة للصفوف/الفصول لعرض أسمائها مع كل طالب
        var classes = (await ApiClient.Instance.GetClassesAsync()).ToDictionary(c => c.Id, c => c.Name);
        // Classes are fetched without a stage argument, while students below are filtered by
        // CurrentStageId. ToDictionary throws if an id repeats in either list.
        var sections = (await ApiClient.Instance.GetSectionsAsync()).ToDictionary(c => c.Id, c => c.Name);
        // No falls back to the numeric Id as text when AcademicNo is empty. NationalId and Mobile
        // become empty strings when null, so the required fields always hold a string. An unknown
        // or null class or section id gives an empty name.
        return (await ApiClient.Instance.GetStudentsAsync(null, false, null, ApiClient.Instance.CurrentStageId)).Select(d => new Student
        {
            Id = d.Id, Name = d.Name,
            No = string.IsNullOrEmpty(d.AcademicNo) ? d.Id.ToString() : d.AcademicNo!,
            NationalId = d.NationalId ?? "",
            Mobile = d.Mobile ?? "", Mobile2 = d.Mobile2, Notes = d.Notes, Nationality = d.Nationality,
            StageId = d.StageId, ClassId = d.ClassId, SectionId = d.SectionId,
            ClassName = d.ClassId is int cid && classes.TryGetValue(cid, out var n) ? n : "",
            Section = d.SectionId is int sid && sections.TryGetValue(sid, out var sn) ? sn : "",
            Status = d.Status, Archived = d.Archived,
        }).ToList();
    }

    /// <summary>إضافة أو تعديل طالب. <paramref name="s"/> = null ⇒ إضافة جديدة.</summary>
    private async void OpenEditor(Student? s)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        // A null student opens an empty dialog for adding. Otherwise the student's current values,
        // including class and section ids, are passed in.
        var dlg = s == null ? new AddEditStudentDialog()
            : new AddEditStudentDialog(s.Name, s.No, s.NationalId, s.Mobile, s.ClassId, s.SectionId, s.Mobile2, s.Notes, s.Nationality);
        // When the dialog returns false, nothing is saved or reloaded.
        if (!await Modal.ShowDialogAsync<bool>(dlg, win)) return;
        // Optional text fields map empty strings to null, while Nationality and Notes are passed
        // exactly as the dialog returns them. An existing student keeps its Status, and a new one
        // gets the default status string.
        var dto = new StudentDto
        {
            Name = dlg.VName,
            NationalId = string.IsNullOrEmpty(dlg.VNationalId) ? null : dlg.VNationalId,
            Mobile = string.IsNullOrEmpty(dlg.VMobile) ? null : dlg.VMobile,
            Mobile2 = string.IsNullOrEmpty(dlg.VMobile2) ? null : dlg.VMobile2,
            AcademicNo = string.IsNullOrEmpty(dlg.VAcademic) ? null : dlg.VAcademic,
            Nationality = dlg.VNationality,
            Notes = dlg.VNotes,
            ClassId = dlg.VClassId, SectionId = dlg.VSectionId, Status = s?.Status ?? "نشط",
        };
        // With no student this creates one, otherwise it updates by Id. The reload then picks up
        // the values stored on the server.
        if (s == null) await ApiClient.Instance.CreateStudentAsync(dto);
        else await ApiClient.Instance.UpdateStudentAsync(s.Id, dto);
        await ReloadAsync();
    }
}
