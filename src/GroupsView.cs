/*
 * Shows recipient groups in a searchable, filterable list by giving an EntityListView a
 * configuration that binds its columns, filter, search, selection and archive state to fields of a
 * mutable Group object. Rows are loaded from the API after login, and archive and delete actions
 * are sent to the API by group id. With no group, the editor asks for a name, creates the group
 * and reloads. With an existing group, it opens the members dialog and reloads only if that dialog
 * returns true.
 */
using Avalonia.Controls;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>"المجموعات" — named recipient groups. Create, archive, delete groups and manage who belongs.</summary>
public class GroupsView : EntityListView<GroupsView.Group>
{
    public sealed class Group
    {
        public int Id;
        public required string Name;
        public int Members;
        public bool Selected;
        public bool Archived;
        public string Status = "نشط";
    }

    private readonly List<Group> _groups = new();

    public GroupsView()
    {
        // Filter index 0 keeps active groups, 1 keeps archived ones and 2 keeps all. Search is a
        // plain case-sensitive substring match on the name.
        Init(new ListConfig<Group>
        {
            TitlePlural = "المجموعات", EntitySingular = "مجموعة", AddLabel = "إضافة مجموعة",
            SearchWatermark = "ابحث عن مجموعة بالاسم…", Source = _groups,
            GetArchived = g => g.Archived, SetArchived = (g, v) => g.Archived = v,
            GetSelected = g => g.Selected, SetSelected = (g, v) => g.Selected = v,
            Recipient   = g => (g.Name, "—"),
            Audience    = "group",
            ShowRowActions = false,
            Columns = new List<Column<Group>>
            {
                new() { Header = "المجموعة",      Width="*",   Kind=ColKind.Primary, Value = g => g.Name },
                new() { Header = "عدد الأعضاء",   Width="140",                       Value = g => Ar.Num(g.Members) },
            },
            Filters = new List<FilterDef<Group>>
            {
                new() { Items = new[] {"النشطة","المؤرشفة","الكل"}, Width = 120,
                        Match = (g, i) => i == 0 ? !g.Archived : (i == 1 ? g.Archived : true) },
            },
            SearchMatch = (g, term) => g.Name.Contains(term),
            OpenEditor  = OpenEditor,
            LoadAsync   = LoadFromApi,
            PersistArchive = g => ApiClient.Instance.ArchiveGroupAsync(g.Id),
            PersistDelete  = g => ApiClient.Instance.DeleteGroupAsync(g.Id),
        });
    }

    private static async Task<List<Group>> LoadFromApi()
    {
        // Login must finish before the group request is sent.
        await ApiClient.Instance.EnsureLoginAsync();
        return (await ApiClient.Instance.GetGroupsAsync(false))
               .Select(d => new Group { Id = d.Id, Name = d.Name, Members = d.MemberCount, Archived = d.Archived }).ToList();
    }

    private async void OpenEditor(Group? g)
    {
        // Both dialogs need an owner window, so nothing happens when the view is not hosted in
        // one.
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        if (g is null)   // add
        {
            var name = await new InputDialog("إضافة مجموعة", "اسم المجموعة", "", "مثال: لجنة النشاط").ShowDialog<string?>(win);
            // Cancelling (null), an empty name or a whitespace-only name creates nothing.
            if (string.IsNullOrWhiteSpace(name)) return;
            await ApiClient.Instance.CreateGroupAsync(name);
            await ReloadAsync();
        }
        else             // manage members
        {
            var dlg = new GroupMembersDialog(g.Id, g.Name);
            if (await dlg.ShowDialog<bool>(win)) await ReloadAsync();
        }
    }
}
