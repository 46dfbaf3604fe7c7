// Stand-in for the school API server: the people routes (students, import, classes, sections,
// stages, teachers, groups and their members, sub-users). Lists are open to every signed-in user
// (a sub-user sees the students of its scope only); changes need the matching permission.
using MidaLix.Services;

namespace MidaLix.Server;

/// <summary>
/// Registers minimal-API endpoints on the given WebApplication that read and change the lists held
/// by one Store, and every handler takes db.Gate before it touches those lists, so handlers do not
/// interleave. Map first adds a middleware that answers 401 when the request's user record has role
/// "sub" and is no longer in db.Users, then calls the five mapping helpers. Write handlers check
/// permissions through Has before locking, and the owner role passes every check; they answer 400,
/// 403 or 409 with Arabic text and store blank strings as null through Clean. Student create and
/// update share Apply, which drops class or section ids that do not exist. Sub-user create and
/// update share Fill, which returns its error text before copying any field, so a rejected body
/// leaves the record unchanged. Stage, teacher and group deletes also clear the references that
/// other records hold to them.
/// </summary>
public static class PeopleRoutes
{
    public record IdsBody(List<int> Ids);
    public record MoveBody(List<int> Ids, int? SectionId);
    public record NameBody(string? Name, int? StageId);
    public record MergeBody(List<int> FromSectionIds, int ToSectionId);
    public record ImportRowBody(string? Name, string? NationalId, string? Mobile, string? Mobile2, string? Notes, string? ClassCode, string? ClassName, string? Section);
    public record ImportBody(int? StageId, List<ImportRowBody> Rows);
    public record TeacherBody(string? Name, string? NationalId, string? Mobile);
    public record MembersBody(string Type, List<int> RefIds);
    public record SubUserBody(string? Name, string? Username, string? Password, string[]? Permissions, string? Mobile, bool IsActive,
        int SmsBalance, bool CheckBalanceBeforeSend, int? ScopeStageId, int? ScopeClassId);

    private static bool Has(HttpContext ctx, params string[] perms) => ctx.Me().Role == "owner" || perms.Any(ctx.Me().Permissions.Contains);
    private static IResult Denied() => Results.Text("لا تملك صلاحية هذا الإجراء.", statusCode: 403);
    private static IResult Bad(string msg) => Results.Text(msg, statusCode: 400);
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>A national id or mobile as stored: cleaned, with Western digits.</summary>
    private static string? CleanDigits(string? v) => Clean(v) is { } s ? Store.AsciiDigits(s) : null;

    public static void Map(WebApplication app, Store db)
    {
        // A sub-user that was deleted or turned off loses its open sessions too.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Items["user"] is UserRec { Role: "sub" } u) { bool on; lock (db.Gate) on = db.Users.Contains(u); if (!on) { ctx.Response.StatusCode = 401; return; } }
            await next();
        });
        MapStudents(app, db);
        MapClasses(app, db);
        MapStagesAndSections(app, db);
        MapTeachersAndGroups(app, db);
        MapSubUsers(app, db);
    }

    // ---- students ------------------------------------------------------------------------------

    private static void MapStudents(WebApplication app, Store db)
    {
        const string P = "students.manage";

        // archived=false lists every student with its flag; true lists the archived only.
        app.MapGet("/api/students", (HttpContext ctx, string? search, bool? archived, int? classId, int? stageId) =>
        {
            lock (db.Gate)
            {
                var me = ctx.Me();
                var digits = search == null ? "" : new string(search.Where(char.IsDigit).ToArray());
                return Results.Ok(db.Students
                    .Where(s => archived != true || s.Archived)
                    .Where(s => classId == null || s.ClassId == classId)
                    .Where(s => stageId == null || db.StageOf(s) == stageId)
                    .Where(s => me.ScopeStageId == null || db.StageOf(s) == me.ScopeStageId)
                    .Where(s => me.ScopeClassId == null || s.ClassId == me.ScopeClassId)
                    .Where(s => string.IsNullOrWhiteSpace(search) || s.Name.Contains(search.Trim())
                                || (digits.Length > 0 && ((s.NationalId ?? "").Contains(digits) || (s.AcademicNo ?? "").Contains(digits))))
                    .OrderBy(s => s.Name, StringComparer.Ordinal).ToList());
            }
        });

        app.MapPost("/api/students", (HttpContext ctx, StudentDto d) =>
        {
            if (!Has(ctx, P)) return Denied();
            if (string.IsNullOrWhiteSpace(d.Name)) return Bad("اسم الطالب مطلوب.");
            lock (db.Gate)
            {
                var s = new StudentDto { Id = db.NextId(), Archived = false };
                Apply(db, s, d);
                s.StageId = db.Classes.FirstOrDefault(c => c.Id == s.ClassId)?.StageId ?? d.StageId;
                db.Students.Add(s);
                return Results.Created($"/api/students/{s.Id}", s);
            }
        });

        app.MapPut("/api/students/{id:int}", (HttpContext ctx, int id, StudentDto d) =>
        {
            if (!Has(ctx, P)) return Denied();
            if (string.IsNullOrWhiteSpace(d.Name)) return Bad("اسم الطالب مطلوب.");
            lock (db.Gate)
            {
                var s = db.Students.FirstOrDefault(x => x.Id == id);
                if (s == null) return Results.NotFound();
                Apply(db, s, d);
                s.StageId = db.Classes.FirstOrDefault(c => c.Id == s.ClassId)?.StageId ?? s.StageId ?? d.StageId;
                return Results.Ok(s);
            }
        });

        app.MapDelete("/api/students/{id:int}", (HttpContext ctx, int id) =>
        {
            if (!Has(ctx, P)) return Denied();
            lock (db.Gate)
            {
                var s = db.Students.FirstOrDefault(x => x.Id == id);
                if (s == null) return Results.NotFound();
                db.DeleteStudent(s);
                return Results.NoContent();
            }
        });

        app.MapPost("/api/students/delete", (HttpContext ctx, IdsBody b) =>
        {
            if (!Has(ctx, P)) return Denied();
            lock (db.Gate)
            {
                var gone = db.Students.Where(s => b.Ids.Contains(s.Id)).ToList();
                gone.ForEach(db.DeleteStudent);
                return Results.Ok(new { deleted = gone.Count });
            }
        });

        app.MapPost("/api/students/{id:int}/archive", (HttpContext ctx, int id) =>
        {
            if (!Has(ctx, P)) return Denied();
            lock (db.Gate)
            {
                var s = db.Students.FirstOrDefault(x => x.Id == id);
                if (s == null) return Results.NotFound();
                s.Archived = !s.Archived;
                return Results.Ok(new { archived = s.Archived });
            }
        });

        // Only the section changes (null = none); the class stays.
        app.MapPost("/api/students/move-section", (HttpContext ctx, MoveBody b) =>
        {
            if (!Has(ctx, P)) return Denied();
            lock (db.Gate)
            {
                if (b.SectionId is int sid && db.Sections.All(x => x.Id != sid)) return Bad("الفصل غير موجود.");
                var moving = db.Students.Where(s => b.Ids.Contains(s.Id)).ToList();
                foreach (var s in moving) s.SectionId = b.SectionId;
                return Results.Ok(new { moved = moving.Count });
            }
        });

        // Nameless rows are skipped and counted; classes (by name, or by code through the code table)
        // and sections are made in the stage when missing; a known national id updates that student.
        app.MapPost("/api/students/import", (HttpContext ctx, ImportBody b) =>
        {
            if (!Has(ctx, P)) return Denied();
            int imported = 0, skipped = 0;
            lock (db.Gate)
            {
                foreach (var r in b.Rows ?? new())
                {
                    if (Clean(r.Name) is not { } name) { skipped++; continue; }
                    var code = Clean(r.ClassCode);
                    var className = Clean(r.ClassName)
                        ?? (code != null && db.ClassCodes.TryGetValue(code.TrimStart('0'), out var n) ? n : code);
                    var cls = className == null ? null : db.ClassByName(className, b.StageId);
                    var sec = Clean(r.Section) is { } secName ? db.SectionByName(secName, b.StageId) : null;
                    var nid = Clean(r.NationalId);
                    var s = nid == null ? null : db.Students.FirstOrDefault(x => x.NationalId == nid);
                    if (s == null) db.Students.Add(s = new StudentDto { Id = db.NextId(), NationalId = nid });
                    s.Name = name; s.Mobile = Clean(r.Mobile) ?? s.Mobile; s.Mobile2 = Clean(r.Mobile2) ?? s.Mobile2;
                    s.Notes = Clean(r.Notes) ?? s.Notes;
                    s.StageId = b.StageId ?? s.StageId;
                    if (cls != null) s.ClassId = cls.Id;
                    if (sec != null) s.SectionId = sec.Id;
                    imported++;
                }
            }
            return Results.Ok(new { imported, skipped });
        });

        app.MapGet("/api/classes/codes", () => { lock (db.Gate) return Results.Ok(db.ClassCodes); });
    }

    private static void Apply(Store db, StudentDto s, StudentDto d)
    {
        s.Name = d.Name.Trim();
        s.NationalId = CleanDigits(d.NationalId); s.Nationality = Clean(d.Nationality);
        s.Mobile = CleanDigits(d.Mobile); s.Mobile2 = CleanDigits(d.Mobile2);
        s.AcademicNo = Clean(d.AcademicNo); s.Notes = Clean(d.Notes);
        s.ClassId = db.Classes.Any(c => c.Id == d.ClassId) ? d.ClassId : null;
        s.SectionId = db.Sections.Any(c => c.Id == d.SectionId) ? d.SectionId : null;
        s.Status = Clean(d.Status) ?? "نشط";
    }

    // ---- classes -------------------------------------------------------------------------------

    private static void MapClasses(WebApplication app, Store db)
    {
        static bool Can(HttpContext ctx) => Has(ctx, "students.manage", "stages.manage");

        app.MapGet("/api/classes", (int? stageId) =>
        {
            lock (db.Gate)
                return Results.Ok(db.Classes.Where(c => stageId == null || c.StageId == stageId)
                    .OrderBy(c => Store.ClassRank(c.Name)).ThenBy(c => c.Name).ToList());
        });

        // An existing name in the stage answers that class (200), so the caller can select it.
        app.MapPost("/api/classes", (HttpContext ctx, NameBody b) =>
        {
            if (!Can(ctx)) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم الصف مطلوب.");
            lock (db.Gate)
            {
                if (b.StageId is int st && db.Stages.All(x => x.Id != st)) return Bad("المرحلة غير موجودة.");
                int before = db.Classes.Count;
                var c = db.ClassByName(name, b.StageId);
                return db.Classes.Count > before ? Results.Created($"/api/classes/{c.Id}", c) : Results.Ok(c);
            }
        });

        // Renames; a stage given moves the class (and its students) to it.
        app.MapPut("/api/classes/{id:int}", (HttpContext ctx, int id, NameBody b) =>
        {
            if (!Can(ctx)) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم الصف مطلوب.");
            lock (db.Gate)
            {
                var c = db.Classes.FirstOrDefault(x => x.Id == id);
                if (c == null) return Results.NotFound();
                c.Name = name;
                if (b.StageId is int st && st != c.StageId && db.Stages.Any(x => x.Id == st))
                {
                    c.StageId = st;
                    foreach (var s in db.Students.Where(s => s.ClassId == id)) s.StageId = st;
                }
                return Results.Ok(c);
            }
        });

        app.MapDelete("/api/classes/{id:int}", (HttpContext ctx, int id) =>
        {
            if (!Can(ctx)) return Denied();
            lock (db.Gate)
            {
                var c = db.Classes.FirstOrDefault(x => x.Id == id);
                if (c == null) return Results.NotFound();
                db.DeleteClass(c);
                return Results.NoContent();
            }
        });

        // Every class of the stage (none given: all) and the stage's sections; the students stay.
        app.MapDelete("/api/classes", (HttpContext ctx, int? stageId) =>
        {
            if (!Can(ctx)) return Denied();
            lock (db.Gate)
            {
                foreach (var c in db.Classes.Where(c => stageId == null || c.StageId == stageId).ToList()) db.DeleteClass(c);
                foreach (var s in db.Sections.Where(s => stageId == null || s.StageId == stageId).ToList()) db.DeleteSection(s);
                return Results.NoContent();
            }
        });

        app.MapGet("/api/classes/overview", (int? stageId) => { lock (db.Gate) return Results.Ok(db.Overview(stageId)); });

        // The class's students of that section stay in the class without a section; the section stays.
        app.MapDelete("/api/classes/{classId:int}/sections/{sectionId:int}", (HttpContext ctx, int classId, int sectionId) =>
        {
            if (!Can(ctx)) return Denied();
            lock (db.Gate)
            {
                foreach (var s in db.Students.Where(s => s.ClassId == classId && s.SectionId == sectionId)) s.SectionId = null;
                return Results.NoContent();
            }
        });

        app.MapPost("/api/classes/{classId:int}/merge-sections", (HttpContext ctx, int classId, MergeBody b) =>
        {
            if (!Can(ctx)) return Denied();
            lock (db.Gate)
            {
                if (db.Classes.All(c => c.Id != classId)) return Results.NotFound();
                if (db.Sections.All(x => x.Id != b.ToSectionId)) return Bad("الفصل الهدف غير موجود.");
                var from = b.FromSectionIds.Where(id => id != b.ToSectionId).ToHashSet();
                var moving = db.Students.Where(s => s.ClassId == classId && s.SectionId is int sid && from.Contains(sid)).ToList();
                foreach (var s in moving) s.SectionId = b.ToSectionId;
                return Results.Ok(new { moved = moving.Count });
            }
        });
    }

    // ---- stages and sections -------------------------------------------------------------------

    private static void MapStagesAndSections(WebApplication app, Store db)
    {
        static bool CanSections(HttpContext ctx) => Has(ctx, "students.manage", "stages.manage");

        app.MapGet("/api/stages", () => { lock (db.Gate) return Results.Ok(db.Stages.ToList()); });

        // Any user not bound to one stage may add a stage (the main window's stage menu offers it).
        app.MapPost("/api/stages", (HttpContext ctx, NameBody b) =>
        {
            if (ctx.Me().ScopeStageId != null && !Has(ctx, "stages.manage")) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم المرحلة مطلوب.");
            lock (db.Gate)
            {
                if (db.Stages.FirstOrDefault(x => x.Name == name) is { } old) return Results.Ok(old);
                var st = new NamedDto { Id = db.NextId(), Name = name };
                db.Stages.Add(st);
                return Results.Created($"/api/stages/{st.Id}", st);
            }
        });

        app.MapPut("/api/stages/{id:int}", (HttpContext ctx, int id, NameBody b) =>
        {
            if (!Has(ctx, "stages.manage")) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم المرحلة مطلوب.");
            lock (db.Gate)
            {
                var st = db.Stages.FirstOrDefault(x => x.Id == id);
                if (st == null) return Results.NotFound();
                if (db.Stages.Any(x => x.Id != id && x.Name == name)) return Results.Text("يوجد مرحلة بهذا الاسم.", statusCode: 409);
                st.Name = name;
                return Results.Ok(st);
            }
        });

        // The stage's classes and sections go; its students keep their data without stage, class or section.
        app.MapDelete("/api/stages/{id:int}", (HttpContext ctx, int id) =>
        {
            if (!Has(ctx, "stages.manage")) return Denied();
            lock (db.Gate)
            {
                var st = db.Stages.FirstOrDefault(x => x.Id == id);
                if (st == null) return Results.NotFound();
                foreach (var c in db.Classes.Where(c => c.StageId == id).ToList()) db.DeleteClass(c);
                foreach (var s in db.Sections.Where(s => s.StageId == id).ToList()) db.DeleteSection(s);
                foreach (var s in db.Students.Where(s => s.StageId == id)) s.StageId = null;
                foreach (var u in db.SubUsers.Where(u => u.ScopeStageId == id)) { u.ScopeStageId = null; db.SyncLogin(u); }
                db.Stages.Remove(st);
                return Results.NoContent();
            }
        });

        // A stage's sections and the shared ones (no stage); none given: all.
        app.MapGet("/api/sections", (int? stageId) =>
        {
            lock (db.Gate)
                return Results.Ok(db.Sections.Where(s => stageId == null || s.StageId == stageId || s.StageId == null)
                    .OrderBy(s => Store.SectionRank(s.Name)).ThenBy(s => s.Name)
                    .Select(s => new NamedDto { Id = s.Id, Name = s.Name }).ToList());
        });

        app.MapPost("/api/sections", (HttpContext ctx, NameBody b) =>
        {
            if (!CanSections(ctx)) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم الفصل مطلوب.");
            lock (db.Gate)
            {
                int before = db.Sections.Count;
                var s = db.SectionByName(name, b.StageId, orShared: false);
                var dto = new NamedDto { Id = s.Id, Name = s.Name };
                return db.Sections.Count > before ? Results.Created($"/api/sections/{s.Id}", dto) : Results.Ok(dto);
            }
        });

        app.MapPut("/api/sections/{id:int}", (HttpContext ctx, int id, NameBody b) =>
        {
            if (!CanSections(ctx)) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم الفصل مطلوب.");
            lock (db.Gate)
            {
                var s = db.Sections.FirstOrDefault(x => x.Id == id);
                if (s == null) return Results.NotFound();
                s.Name = name;
                if (b.StageId is int st && db.Stages.Any(x => x.Id == st)) s.StageId = st;
                return Results.Ok(new NamedDto { Id = s.Id, Name = s.Name });
            }
        });

        app.MapDelete("/api/sections/{id:int}", (HttpContext ctx, int id) =>
        {
            if (!CanSections(ctx)) return Denied();
            lock (db.Gate)
            {
                var s = db.Sections.FirstOrDefault(x => x.Id == id);
                if (s == null) return Results.NotFound();
                db.DeleteSection(s);
                return Results.NoContent();
            }
        });
    }

    // ---- teachers and groups -------------------------------------------------------------------

    private static void MapTeachersAndGroups(WebApplication app, Store db)
    {
        app.MapGet("/api/teachers", (string? search, bool? archived) =>
        {
            lock (db.Gate)
                return Results.Ok(db.Teachers
                    .Where(t => archived != true || t.Archived)
                    .Where(t => string.IsNullOrWhiteSpace(search) || t.Name.Contains(search.Trim()) || (t.NationalId ?? "").Contains(search.Trim()))
                    .OrderBy(t => t.Name, StringComparer.Ordinal).ToList());
        });

        app.MapPost("/api/teachers", (HttpContext ctx, TeacherBody b) =>
        {
            if (!Has(ctx, "teachers.manage")) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم المعلم مطلوب.");
            lock (db.Gate)
            {
                var t = new TeacherDto { Id = db.NextId(), Name = name, NationalId = CleanDigits(b.NationalId), Mobile = CleanDigits(b.Mobile) };
                db.Teachers.Add(t);
                return Results.Created($"/api/teachers/{t.Id}", t);
            }
        });

        app.MapPut("/api/teachers/{id:int}", (HttpContext ctx, int id, TeacherBody b) =>
        {
            if (!Has(ctx, "teachers.manage")) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم المعلم مطلوب.");
            lock (db.Gate)
            {
                var t = db.Teachers.FirstOrDefault(x => x.Id == id);
                if (t == null) return Results.NotFound();
                t.Name = name; t.NationalId = CleanDigits(b.NationalId); t.Mobile = CleanDigits(b.Mobile);
                return Results.Ok(t);
            }
        });

        app.MapPost("/api/teachers/{id:int}/archive", (HttpContext ctx, int id) =>
        {
            if (!Has(ctx, "teachers.manage")) return Denied();
            lock (db.Gate)
            {
                var t = db.Teachers.FirstOrDefault(x => x.Id == id);
                if (t == null) return Results.NotFound();
                t.Archived = !t.Archived;
                return Results.Ok(new { archived = t.Archived });
            }
        });

        app.MapDelete("/api/teachers/{id:int}", (HttpContext ctx, int id) =>
        {
            if (!Has(ctx, "teachers.manage")) return Denied();
            lock (db.Gate)
            {
                if (db.Teachers.RemoveAll(x => x.Id == id) == 0) return Results.NotFound();
                db.RemoveMemberEverywhere("teacher", id);
                return Results.NoContent();
            }
        });

        const string G = "groups.manage";
        app.MapGet("/api/groups", (bool? archived) =>
        {
            lock (db.Gate)
            {
                var list = db.Groups.Where(g => archived != true || g.Archived).OrderBy(g => g.Name, StringComparer.Ordinal).ToList();
                foreach (var g in list) g.MemberCount = db.GroupMembers.Count(m => m.GroupId == g.Id);
                return Results.Ok(list);
            }
        });

        app.MapPost("/api/groups", (HttpContext ctx, NameBody b) =>
        {
            if (!Has(ctx, G)) return Denied();
            if (Clean(b.Name) is not { } name) return Bad("اسم المجموعة مطلوب.");
            lock (db.Gate)
            {
                var g = new GroupDto { Id = db.NextId(), Name = name };
                db.Groups.Add(g);
                return Results.Created($"/api/groups/{g.Id}", g);
            }
        });

        app.MapPost("/api/groups/{id:int}/archive", (HttpContext ctx, int id) =>
        {
            if (!Has(ctx, G)) return Denied();
            lock (db.Gate)
            {
                var g = db.Groups.FirstOrDefault(x => x.Id == id);
                if (g == null) return Results.NotFound();
                g.Archived = !g.Archived;
                return Results.Ok(new { archived = g.Archived });
            }
        });

        app.MapDelete("/api/groups/{id:int}", (HttpContext ctx, int id) =>
        {
            if (!Has(ctx, G)) return Denied();
            lock (db.Gate)
            {
                if (db.Groups.RemoveAll(x => x.Id == id) == 0) return Results.NotFound();
                db.GroupMembers.RemoveAll(m => m.GroupId == id);
                return Results.NoContent();
            }
        });

        app.MapGet("/api/groups/{id:int}/members", (int id) =>
        {
            lock (db.Gate)
            {
                if (db.Groups.All(x => x.Id != id)) return Results.NotFound();
                return Results.Ok(db.GroupMembers.Where(m => m.GroupId == id).Select(m =>
                {
                    var s = m.Type == "student" ? db.Students.FirstOrDefault(x => x.Id == m.RefId) : null;
                    var t = m.Type == "teacher" ? db.Teachers.FirstOrDefault(x => x.Id == m.RefId) : null;
                    return new GroupMemberDto { Type = m.Type, RefId = m.RefId, Name = s?.Name ?? t?.Name ?? "", Mobile = s?.Mobile ?? t?.Mobile };
                }).OrderBy(m => m.Name, StringComparer.Ordinal).ToList());
            }
        });

        // Unknown ids are ignored; a member already in the group stays once.
        app.MapPost("/api/groups/{id:int}/members", (HttpContext ctx, int id, MembersBody b) =>
        {
            if (!Has(ctx, G)) return Denied();
            if (b.Type is not ("student" or "teacher")) return Bad("نوع العضو غير معروف.");
            lock (db.Gate)
            {
                if (db.Groups.All(x => x.Id != id)) return Results.NotFound();
                int added = 0;
                foreach (var refId in b.RefIds.Distinct())
                {
                    bool known = b.Type == "student" ? db.Students.Any(s => s.Id == refId) : db.Teachers.Any(t => t.Id == refId);
                    var rec = new GroupMemberRec(id, b.Type, refId);
                    if (!known || db.GroupMembers.Contains(rec)) continue;
                    db.GroupMembers.Add(rec); added++;
                }
                return Results.Ok(new { added });
            }
        });

        app.MapDelete("/api/groups/{id:int}/members/{type}/{refId:int}", (HttpContext ctx, int id, string type, int refId) =>
        {
            if (!Has(ctx, G)) return Denied();
            lock (db.Gate) return db.GroupMembers.Remove(new GroupMemberRec(id, type, refId)) ? Results.NoContent() : Results.NotFound();
        });
    }

    // ---- sub-users -----------------------------------------------------------------------------

    private static void MapSubUsers(WebApplication app, Store db)
    {
        const string P = "subusers.manage";

        app.MapGet("/api/subusers", (HttpContext ctx) =>
        {
            if (!Has(ctx, P)) return Denied();
            lock (db.Gate) return Results.Ok(db.SubUsers.OrderBy(u => u.Name, StringComparer.Ordinal).ToList());
        });

        app.MapPost("/api/subusers", (HttpContext ctx, SubUserBody b) =>
        {
            if (!Has(ctx, P)) return Denied();
            if (Clean(b.Username) is not { } username) return Bad("اسم المستخدم مطلوب.");
            if ((b.Password ?? "").Length < 6) return Bad("كلمة المرور ٦ أحرف على الأقل.");
            lock (db.Gate)
            {
                if (db.UsernameTaken(username, 0)) return Results.Text("اسم المستخدم مستخدم مسبقاً.", statusCode: 409);
                var u = new SubUserDto { Id = db.NextId(), Username = username };
                if (Fill(db, u, b) is { } err) return Bad(err);
                db.SubUsers.Add(u);
                db.SyncLogin(u, b.Password);
                return Results.Created($"/api/subusers/{u.Id}", u);
            }
        });

        // The username stays; a null or empty password keeps the current one.
        app.MapPut("/api/subusers/{id:int}", (HttpContext ctx, int id, SubUserBody b) =>
        {
            if (!Has(ctx, P)) return Denied();
            if (!string.IsNullOrEmpty(b.Password) && b.Password.Length < 6) return Bad("كلمة المرور ٦ أحرف على الأقل.");
            lock (db.Gate)
            {
                var u = db.SubUsers.FirstOrDefault(x => x.Id == id);
                if (u == null) return Results.NotFound();
                if (Fill(db, u, b) is { } err) return Bad(err);
                db.SyncLogin(u, string.IsNullOrEmpty(b.Password) ? null : b.Password);
                return Results.Ok(u);
            }
        });

        app.MapDelete("/api/subusers/{id:int}", (HttpContext ctx, int id) =>
        {
            if (!Has(ctx, P)) return Denied();
            lock (db.Gate)
            {
                var u = db.SubUsers.FirstOrDefault(x => x.Id == id);
                if (u == null) return Results.NotFound();
                db.DeleteSubUser(u);
                return Results.NoContent();
            }
        });
    }

    /// <summary>Copies the editable fields; an error text when they don't hold.</summary>
    private static string? Fill(Store db, SubUserDto u, SubUserBody b)
    {
        if (Clean(b.Name) is not { } name) return "الاسم مطلوب.";
        if (b.ScopeStageId is int st && db.Stages.All(x => x.Id != st)) return "المرحلة غير موجودة.";
        var cls = b.ScopeClassId is int cl ? db.Classes.FirstOrDefault(x => x.Id == cl) : null;
        if (b.ScopeClassId != null && cls == null) return "الصف غير موجود.";
        if (cls?.StageId is int cs && b.ScopeStageId is int st2 && cs != st2) return "الصف لا ينتمي إلى المرحلة المختارة.";
        u.Name = name; u.Mobile = Clean(b.Mobile); u.IsActive = b.IsActive;
        u.Permissions = (b.Permissions ?? Array.Empty<string>()).Where(Store.PermissionKeys.Contains).Distinct().ToArray();
        u.SmsBalance = Math.Max(0, b.SmsBalance); u.CheckBalanceBeforeSend = b.CheckBalanceBeforeSend;
        u.ScopeStageId = b.ScopeStageId; u.ScopeClassId = b.ScopeClassId;
        return null;
    }
}
