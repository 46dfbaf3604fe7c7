/*
 * Wraps the server's endpoints for students, classes, sections, stages, teachers, groups and
 * sub-users. Optional filters become query strings through QueryOf, which drops null and empty
 * values, so each list call sends only the filters that have a value. Several calls tie into the
 * shared session state: creating and importing students fill in CurrentStageId, and deleting the
 * working stage moves it through SetCurrentStage, which raises StageChanged. Moving students to a
 * section is split into slices of 50 with progress reported after each slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MidaLix.Services;

// People: students, import, classes, sections, stages, teachers, groups and their members, sub-users.
public partial class ApiClient
{
    // ---- students ------------------------------------------------------------------------------

    /// <summary>archived=false lists every student (each with its Archived flag); true lists the archived only.</summary>
    public Task<List<StudentDto>> GetStudentsAsync(string? search = null, bool archived = false, int? classId = null, int? stageId = null) =>
        GetListAsync<StudentDto>("api/students" + QueryOf(("archived", archived), ("search", search), ("classId", classId), ("stageId", stageId)));

    /// <summary>
    /// Changes the caller's dto: the stage is filled from the working stage only when it is still
    /// null, and the response is discarded.
    /// </summary>
    public async Task CreateStudentAsync(StudentDto dto)
    {
        dto.StageId ??= CurrentStageId;
        await PostAsync("api/students", dto);
    }

    /// <summary>
    /// Sends the whole dto as the new state; the response is discarded.
    /// </summary>
    public async Task UpdateStudentAsync(int id, StudentDto dto) => await PutAsync($"api/students/{id}", dto);

    /// <summary>
    /// Deletes one student; no status reaches the caller.
    /// </summary>
    public async Task DeleteStudentAsync(int id) => await DeleteAsync($"api/students/{id}");

    /// <summary>
    /// Bulk delete goes as a POST with the ids in the body.
    /// </summary>
    public async Task DeleteStudentsAsync(List<int> ids) => await PostAsync("api/students/delete", new { ids });

    /// <summary>Flips the student's archived flag.</summary>
    public async Task ArchiveStudentAsync(int id) => await PostAsync($"api/students/{id}/archive");

    /// <summary>Moves the students to the section (null = none), in slices; the moved count, or -1 when a slice failed.</summary>
    public async Task<int> MoveStudentsToSectionAsync(IEnumerable<int> ids, int? sectionId, Action<int, int>? progress)
    {
        // The ids are read once into a list, so the count and the Skip/Take slices all work on the
        // same items.
        var all = ids.ToList();
        int moved = 0;
        // With 120 ids this sends three requests: 0–49, 50–99 and 100–119.
        for (int i = 0; i < all.Count; i += 50)
        {
            var part = all.Skip(i).Take(50).ToList();
            var r = await SendForAsync<MovedDto>(HttpMethod.Post, "api/students/move-section", new { ids = part, sectionId });
            // Slices sent before the failing one have already been applied; the caller only gets
            // -1, not the partial count.
            if (r == null) return -1;
            moved += r.Moved;
            // For 120 ids progress gets (50, 120), (100, 120), then (120, 120).
            progress?.Invoke(Math.Min(i + part.Count, all.Count), all.Count);
        }
        return moved;
    }

    /// <summary>Imports the rows into the current stage; (-1, 0) when the call failed.</summary>
    public async Task<(int Imported, int Skipped)> ImportStudentRowsAsync(List<StudentImportRow> rows)
    {
        // The stage is read from CurrentStageId at call time and is null when no stage is chosen;
        // the rows are projected so the JSON names come from the member names, camelCased by the
        // Web options.
        var body = new
        {
            stageId = CurrentStageId,
            rows = rows.Select(r => new { r.Name, r.NationalId, r.Mobile, r.Mobile2, r.Notes, r.ClassCode, r.ClassName, r.Section }).ToList(),
        };
        var r = await SendForAsync<ImportResultDto>(HttpMethod.Post, "api/students/import", body);
        // -1 in Imported marks a failed call; otherwise both counts come from the server's answer.
        return r == null ? (-1, 0) : (r.Imported, r.Skipped);
    }

    /// <summary>Class code (digits, no leading zeros) → class name.</summary>
    public async Task<Dictionary<string, string>> GetClassCodesAsync() =>
        await GetAsync<Dictionary<string, string>>("api/classes/codes") ?? new Dictionary<string, string>();

    /// <summary>
    /// Answer shape of the move call; only Moved is read.
    /// </summary>
    private sealed class MovedDto { public int Moved { get; set; } }
    /// <summary>
    /// Answer shape of the import call, read case-insensitively with the Web options.
    /// </summary>
    private sealed class ImportResultDto { public int Imported { get; set; } public int Skipped { get; set; } }

    // ---- classes -------------------------------------------------------------------------------

    public Task<List<ClassDto>> GetClassesAsync(int? stageId = null) => GetListAsync<ClassDto>("api/classes" + QueryOf(("stageId", stageId)));

    /// <summary>
    /// Returns the response so the caller can check the status; a null stage is sent as JSON null.
    /// </summary>
    public Task<HttpResponseMessage> CreateClassAsync(string name, int? stageId) => PostAsync("api/classes", new { name, stageId });

    /// <summary>Renames the class; a null stage keeps its stage.</summary>
    public async Task UpdateClassAsync(int id, string name, int? stageId) => await PutAsync($"api/classes/{id}", new { name, stageId });

    /// <summary>Deletes the class; its students stay, without class or section.</summary>
    public async Task DeleteClassAsync(int id) => await DeleteAsync($"api/classes/{id}");

    /// <summary>
    /// Another name for DeleteClassAsync; it forwards directly.
    /// </summary>
    public Task RemoveClassAsync(int id) => DeleteClassAsync(id);

    /// <summary>Deletes every class of the stage (null = all) and the stage's sections; the students stay.</summary>
    public async Task DeleteAllClassesAsync(int? stageId) => await DeleteAsync("api/classes" + QueryOf(("stageId", stageId)));

    /// <summary>
    /// A failed read gives an empty overview object, not null.
    /// </summary>
    public async Task<ClassSectionOverviewDto> GetClassOverviewAsync(int? stageId) =>
        await GetAsync<ClassSectionOverviewDto>("api/classes/overview" + QueryOf(("stageId", stageId))) ?? new ClassSectionOverviewDto();

    /// <summary>The class's students of that section lose it; the section itself stays.</summary>
    public async Task RemoveSectionFromClassAsync(int classId, int sectionId) => await DeleteAsync($"api/classes/{classId}/sections/{sectionId}");

    /// <summary>
    /// The source sections and the target go in the body; the class id goes in the path.
    /// </summary>
    public async Task MergeSectionsAsync(int classId, List<int> fromSectionIds, int toSectionId) =>
        await PostAsync($"api/classes/{classId}/merge-sections", new { fromSectionIds, toSectionId });

    // ---- sections and stages -------------------------------------------------------------------

    public Task<List<NamedDto>> GetSectionsAsync(int? stageId = null) => GetListAsync<NamedDto>("api/sections" + QueryOf(("stageId", stageId)));

    /// <summary>
    /// Returns the raw response; the stage may be null.
    /// </summary>
    public Task<HttpResponseMessage> CreateSectionAsync(string name, int? stageId) => PostAsync("api/sections", new { name, stageId });

    /// <summary>
    /// The stage defaults to null and is sent as JSON null.
    /// </summary>
    public async Task UpdateSectionAsync(int id, string name, int? stageId = null) => await PutAsync($"api/sections/{id}", new { name, stageId });

    /// <summary>
    /// Deletes one section; the response is not returned.
    /// </summary>
    public async Task DeleteSectionAsync(int id) => await DeleteAsync($"api/sections/{id}");

    /// <summary>
    /// Empty list on failure.
    /// </summary>
    public Task<List<NamedDto>> GetStagesAsync() => GetListAsync<NamedDto>("api/stages");

    /// <summary>
    /// Posts the name only; the response is not returned.
    /// </summary>
    public async Task CreateStageAsync(string name) => await PostAsync("api/stages", new { name });

    /// <summary>
    /// Renames by id; the response is not returned.
    /// </summary>
    public async Task UpdateStageAsync(int id, string name) => await PutAsync($"api/stages/{id}", new { name });

    /// <summary>Deletes the stage with its classes and sections; the working stage moves to another one.</summary>
    public async Task DeleteStageAsync(int id)
    {
        // The working stage is only moved after a successful delete of that same stage.
        var res = await DeleteAsync($"api/stages/{id}");
        // Picks the first stage the server still lists, or null when none is left or the list
        // fails; SetCurrentStage raises StageChanged only if the value actually changes.
        if (res.IsSuccessStatusCode && CurrentStageId == id)
            SetCurrentStage((await GetStagesAsync()).FirstOrDefault()?.Id);
    }

    // ---- teachers ------------------------------------------------------------------------------

    public Task<List<TeacherDto>> GetTeachersAsync(string? search, bool archived) =>
        GetListAsync<TeacherDto>("api/teachers" + QueryOf(("archived", archived), ("search", search)));

    /// <summary>
    /// National id and mobile may be null and go out as JSON nulls.
    /// </summary>
    public async Task CreateTeacherAsync(string name, string? nationalId, string? mobile) => await PostAsync("api/teachers", new { name, nationalId, mobile });

    /// <summary>
    /// Sends all three fields as the teacher's new values; the response is not returned.
    /// </summary>
    public async Task UpdateTeacherAsync(int id, string name, string? nationalId, string? mobile) => await PutAsync($"api/teachers/{id}", new { name, nationalId, mobile });

    /// <summary>
    /// Posts with no body; the id in the path selects the teacher.
    /// </summary>
    public async Task ArchiveTeacherAsync(int id) => await PostAsync($"api/teachers/{id}/archive");

    /// <summary>
    /// Deletes one teacher; the response is not returned.
    /// </summary>
    public async Task DeleteTeacherAsync(int id) => await DeleteAsync($"api/teachers/{id}");

    // ---- groups --------------------------------------------------------------------------------

    public Task<List<GroupDto>> GetGroupsAsync(bool archived = false) => GetListAsync<GroupDto>("api/groups" + QueryOf(("archived", archived)));

    /// <summary>
    /// Posts the name only; the response is not returned.
    /// </summary>
    public async Task CreateGroupAsync(string name) => await PostAsync("api/groups", new { name });

    /// <summary>
    /// Posts with no body to the group's archive path.
    /// </summary>
    public async Task ArchiveGroupAsync(int id) => await PostAsync($"api/groups/{id}/archive");

    /// <summary>
    /// Deletes one group; the response is not returned.
    /// </summary>
    public async Task DeleteGroupAsync(int id) => await DeleteAsync($"api/groups/{id}");

    /// <summary>
    /// Empty list on failure.
    /// </summary>
    public Task<List<GroupMemberDto>> GetGroupMembersAsync(int groupId) => GetListAsync<GroupMemberDto>($"api/groups/{groupId}/members");

    /// <summary>Adds students or teachers (type "student"/"teacher") to the group; members already in it are kept once.</summary>
    public Task<HttpResponseMessage> AddGroupMembersAsync(int groupId, string type, IEnumerable<int> refIds) =>
        PostAsync($"api/groups/{groupId}/members", new { type, refIds = refIds.ToList() });

    /// <summary>
    /// The member type is escaped with Q because it is placed in the path as a segment.
    /// </summary>
    public async Task RemoveGroupMemberAsync(int groupId, string type, int refId) => await DeleteAsync($"api/groups/{groupId}/members/{Q(type)}/{refId}");

    // ---- sub-users -----------------------------------------------------------------------------

    public Task<List<SubUserDto>> GetSubUsersAsync() => GetListAsync<SubUserDto>("api/subusers");

    /// <summary>
    /// The permissions array goes out as a JSON array; the scope ids may be null, and the response
    /// comes back for a status check.
    /// </summary>
    public Task<HttpResponseMessage> CreateSubUserAsync(string name, string username, string password, string[] permissions, string? mobile,
        bool isActive, int smsBalance, bool checkBalanceBeforeSend, int? scopeStageId, int? scopeClassId) =>
        PostAsync("api/subusers", new { name, username, password, permissions, mobile, isActive, smsBalance, checkBalanceBeforeSend, scopeStageId, scopeClassId });

    /// <summary>A null password keeps the current one.</summary>
    public Task<HttpResponseMessage> UpdateSubUserAsync(int id, string name, string username, string? password, string[] permissions, string? mobile,
        bool isActive, int smsBalance, bool checkBalanceBeforeSend, int? scopeStageId, int? scopeClassId) =>
        PutAsync($"api/subusers/{id}", new { name, username, password, permissions, mobile, isActive, smsBalance, checkBalanceBeforeSend, scopeStageId, scopeClassId });

    /// <summary>
    /// Deletes one sub-user; the response is not returned.
    /// </summary>
    public async Task DeleteSubUserAsync(int id) => await DeleteAsync($"api/subusers/{id}");
}
