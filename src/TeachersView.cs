/*
 * Shows the list of teachers by handing the generic entity list view a configuration made of
 * columns, a status filter, search, loading, archiving and deletion. LoadFromApi fetches the
 * teachers and maps them into local Teacher rows. OpenEditor shows the add/edit dialog, sends a
 * create or update call, and then reloads the whole list so the rows match the server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using MidaLix.Services;

namespace MidaLix.Views;

public class TeachersView : EntityListView<TeachersView.Teacher>
{
    private readonly List<Teacher> _teachers = new();

    public TeachersView()
    {
        // The filter indices are 0 for active only, 1 for archived only and 2 for all. The base
        // view changes the Archived and Selected flags through the setter delegates.
        Init(new ListConfig<Teacher>
        {
            TitlePlural = "المعلمون", EntitySingular = "معلم", AddLabel = "إضافة معلم",
            SearchWatermark = "ابحث عن معلم بالاسم أو الرقم أو الهوية…",
            Source = _teachers,
            GetArchived = t => t.Archived, SetArchived = (t, v) => t.Archived = v,
            GetSelected = t => t.Selected, SetSelected = (t, v) => t.Selected = v,
            Recipient = t => (t.Name, t.Mobile), Audience = "teacher",
            ShowRowActions = false,
            Columns = new List<Column<Teacher>>
            {
                new() { Header = "المعلم", Width = "*", Kind = ColKind.Primary,
                        Value = t => t.Name, Sub = t => "رقم: " + t.No },
                new() { Header = "الهوية", Width = "150",
                        Value = t => string.IsNullOrEmpty(t.NationalId) ? "—" : t.NationalId },
                new() { Header = "الجوال", Width = "140", Value = t => t.Mobile },
            },
            Filters = new List<FilterDef<Teacher>>
            {
                new() { Items = new[] { "النشطون", "المؤرشفون", "الكل" }, Width = 120,
                        Match = (t, i) => i == 0 ? !t.Archived : i == 1 ? t.Archived : true },
            },
            SearchMatch = (t, term) =>
            {
                // The national ID is matched against the result of Ar.Digits(term), and only when
                // that result is non-empty. Name and number are matched against the raw term.
                var digits = Ar.Digits(term);
                return t.Name.Contains(term) || t.No.Contains(term)
                    || (digits.Length > 0 && t.NationalId.Contains(digits));
            },
            OpenEditor = OpenEditor,
            LoadAsync = LoadFromApi,
            PersistArchive = t => ApiClient.Instance.ArchiveTeacherAsync(t.Id),
            PersistDelete = t => ApiClient.Instance.DeleteTeacherAsync(t.Id),
        });
    }

    private static async Task<List<Teacher>> LoadFromApi()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        var dtos = await ApiClient.Instance.GetTeachersAsync(null, false);
        // No is the Id as text. A null national ID or mobile becomes "", so the search and columns
        // never see null.
        return dtos.Select(d => new Teacher
        {
            Id = d.Id, Name = d.Name, No = d.Id.ToString(),
            NationalId = d.NationalId ?? "", Mobile = d.Mobile ?? "",
            Status = d.Status, Archived = d.Archived
        }).ToList();
    }

    private async void OpenEditor(Teacher? t)
    {
        // Without a hosting Window there is nothing to own the dialog, so the method returns
        // without opening it.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var dlg = t == null
            ? new AddEditTeacherDialog()
            : new AddEditTeacherDialog(t.Name, t.NationalId, t.Mobile);
        bool ok = await Modal.ShowDialogAsync<bool>(dlg, owner);
        if (!ok) return;
        // Empty fields are sent as null rather than "".
        string? nid = string.IsNullOrEmpty(dlg.VNationalId) ? null : dlg.VNationalId;
        string? mob = string.IsNullOrEmpty(dlg.VMobile) ? null : dlg.VMobile;
        if (t == null)
            await ApiClient.Instance.CreateTeacherAsync(dlg.VName, nid, mob);
        else
            await ApiClient.Instance.UpdateTeacherAsync(t.Id, dlg.VName, nid, mob);
        // Reloads the list after either save instead of patching the row in place.
        await ReloadAsync();
    }

    /// <summary>
    /// Selected and Archived are plain mutable fields that the list view toggles through its
    /// configuration.
    /// </summary>
    public sealed class Teacher
    {
        public int Id;
        public required string Name, No, NationalId, Mobile, Status;
        public bool Selected, Archived;
    }
}
