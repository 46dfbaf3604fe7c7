// Stand-in for the school API server: the people of the school (stages, classes, sections,
// students, teachers, groups, sub-users) and the counts computed from them. Call every method
// here inside lock (Gate).
using MidaLix.Services;

namespace MidaLix.Server;

/// <summary>One member of a group: Type "student" or "teacher", RefId the student's or teacher's id.</summary>
public record GroupMemberRec(int GroupId, string Type, int RefId);

public partial class Store
{
    public readonly List<NamedDto> Stages = new();
    public readonly List<ClassDto> Classes = new();
    public readonly List<SectionDto> Sections = new();
    public readonly List<StudentDto> Students = new();
    public readonly List<TeacherDto> Teachers = new();
    /// <summary>MemberCount is filled from GroupMembers when the groups are listed.</summary>
    public readonly List<GroupDto> Groups = new();
    public readonly List<GroupMemberRec> GroupMembers = new();
    /// <summary>Sub-users' records; each active one also signs in as a UserRec (Role "sub", same Id) in Users.</summary>
    public readonly List<SubUserDto> SubUsers = new();
    /// <summary>Class code (digits, no leading zeros) → class name, read from Data/class-codes.json beside the server.</summary>
    public readonly Dictionary<string, string> ClassCodes = new();
    /// <summary>The sign-in record of every sub-user, active or not (only active ones are in Users).</summary>
    private readonly Dictionary<int, UserRec> _subLogins = new();

    public static readonly string[] PermissionKeys =
        { "students.manage", "teachers.manage", "attendance.record", "messages.send", "groups.manage", "stages.manage", "reports.view", "subusers.manage" };

    partial void SeedPeople()
    {
        foreach (var name in new[] { "المرحلة الابتدائية", "المرحلة المتوسطة", "المرحلة الثانوية", "رياض الأطفال" })
            Stages.Add(new NamedDto { Id = NextId(), Name = name });
        var file = Path.Combine(AppContext.BaseDirectory, "Data", "class-codes.json");
        if (File.Exists(file))
            foreach (var (code, name) in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new())
                ClassCodes[code.TrimStart('0')] = name;
    }

    /// <summary>A student's stage: its own, else its class's.</summary>
    public int? StageOf(StudentDto s) => s.StageId ?? Classes.FirstOrDefault(c => c.Id == s.ClassId)?.StageId;

    // ---- classes and sections ------------------------------------------------------------------

    private static readonly string[] GradeWords = { "الأول", "الثاني", "الثالث", "الرابع", "الخامس", "السادس", "السابع", "الثامن", "التاسع", "العاشر" };

    /// <summary>Grade word rank (الأول = 1 … العاشر = 10, else 99), as the client sorts classes.</summary>
    public static int ClassRank(string name)
    {
        var n = name.Replace("الاول", "الأول").Replace("الثانى", "الثاني");
        for (int i = 0; i < GradeWords.Length; i++) if (n.Contains(GradeWords[i])) return i + 1;
        return 99;
    }

    /// <summary>Sections sort by the number in their name.</summary>
    public static int SectionRank(string name)
    {
        var d = new string(name.Where(char.IsDigit).Select(c => c >= '٠' && c <= '٩' ? (char)('0' + c - '٠') : c).ToArray());
        return int.TryParse(d, out var n) ? n : 9999;
    }

    /// <summary>The class of that name in the stage, created when missing.</summary>
    public ClassDto ClassByName(string name, int? stageId)
    {
        name = name.Trim();
        var c = Classes.FirstOrDefault(x => x.StageId == stageId && x.Name == name);
        if (c == null) Classes.Add(c = new ClassDto { Id = NextId(), Name = name, StageId = stageId });
        return c;
    }

    /// <summary>The section of that name in the stage (or a shared one), created in the stage when missing.</summary>
    public SectionDto SectionByName(string name, int? stageId, bool orShared = true)
    {
        name = name.Trim();
        var s = Sections.FirstOrDefault(x => x.StageId == stageId && x.Name == name)
             ?? (orShared ? Sections.FirstOrDefault(x => x.StageId == null && x.Name == name) : null);
        if (s == null) Sections.Add(s = new SectionDto { Id = NextId(), Name = name, StageId = stageId });
        return s;
    }

    /// <summary>Deletes the class; its students keep their data (and stage) without class or section.</summary>
    public void DeleteClass(ClassDto c)
    {
        Classes.Remove(c);
        foreach (var s in Students.Where(s => s.ClassId == c.Id)) { s.StageId ??= c.StageId; s.ClassId = null; s.SectionId = null; }
        foreach (var u in SubUsers.Where(u => u.ScopeClassId == c.Id)) { u.ScopeClassId = null; SyncLogin(u); }
    }

    public void DeleteSection(SectionDto sec)
    {
        Sections.Remove(sec);
        foreach (var s in Students.Where(s => s.SectionId == sec.Id)) s.SectionId = null;
    }

    /// <summary>The stage's classes with live counts; the students of a class without a section make a null-section row.</summary>
    public ClassSectionOverviewDto Overview(int? stageId)
    {
        var ov = new ClassSectionOverviewDto();
        foreach (var c in Classes.Where(c => stageId == null || c.StageId == stageId).OrderBy(c => ClassRank(c.Name)).ThenBy(c => c.Name))
        {
            var members = Students.Where(s => s.ClassId == c.Id).ToList();
            var rows = members.GroupBy(s => s.SectionId).Select(g => new SectionCountDto
            {
                SectionId = g.Key,
                SectionName = g.Key == null ? "بدون فصل" : Sections.FirstOrDefault(x => x.Id == g.Key)?.Name ?? "",
                Count = g.Count(),
            });
            ov.Classes.Add(new ClassOverviewDto
            {
                Id = c.Id, Name = c.Name, Total = members.Count,
                Sections = rows.OrderBy(r => r.SectionId == null).ThenBy(r => SectionRank(r.SectionName)).ThenBy(r => r.SectionName).ToList(),
            });
        }
        ov.Unassigned = Students.Count(s => s.ClassId == null && (stageId == null || s.StageId == stageId));
        return ov;
    }

    // ---- students and teachers -----------------------------------------------------------------

    /// <summary>Removes the student or teacher from every group.</summary>
    public void RemoveMemberEverywhere(string type, int refId) => GroupMembers.RemoveAll(m => m.Type == type && m.RefId == refId);

    public void DeleteStudent(StudentDto s)
    {
        Students.Remove(s);
        RemoveMemberEverywhere("student", s.Id);
    }

    // ---- sub-users -----------------------------------------------------------------------------

    public bool UsernameTaken(string username, int exceptId) =>
        Users.Concat(_subLogins.Values).Any(u => u.Id != exceptId && string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));

    /// <summary>Brings the sub-user's sign-in record in line with it: present in Users only while active.</summary>
    public void SyncLogin(SubUserDto s, string? password = null)
    {
        if (!_subLogins.TryGetValue(s.Id, out var u)) _subLogins[s.Id] = u = new UserRec { Id = s.Id, Role = "sub" };
        u.Username = s.Username; u.Name = s.Name;
        if (password != null) u.Password = password;
        u.Permissions = s.Permissions.ToList();
        u.ScopeStageId = s.ScopeStageId; u.ScopeClassId = s.ScopeClassId;
        Users.Remove(u);
        if (s.IsActive) Users.Add(u);
    }

    public void DeleteSubUser(SubUserDto s)
    {
        SubUsers.Remove(s);
        if (_subLogins.Remove(s.Id, out var u)) Users.Remove(u);
    }
}
