/*
 * Wraps the attendance, behaviour, violation and "most" report endpoints on ApiClient. Each member
 * turns typed arguments into a DTO body or a query string and hands it to the shared helpers
 * GetListAsync, PostAsync, PutAsync, DeleteAsync, QueryOf and Q. Dates leave in two forms: bodies
 * carry AttDay values, which keep the day and drop the time and kind, and queries carry AttDayQ's
 * yyyy-MM-dd text. Absence saves and single-record saves both go through SaveRecordsBatchAsync, so
 * one batch endpoint receives all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MidaLix.Services;

// Attendance: absence, lateness, notes and homework records; behaviour; violations; the "most" report.
public partial class ApiClient
{
    /// <summary>A calendar day without a time zone, so the server stores the day the user picked.</summary>
    private static DateTime AttDay(DateTime d) => DateTime.SpecifyKind(d.Date, DateTimeKind.Unspecified);

    /// <summary>
    /// Null yields an empty string. The invariant culture keeps the Gregorian calendar and ASCII
    /// digits whatever the user's current culture is, so the server always receives the same text
    /// form.
    /// </summary>
    private static string AttDayQ(DateTime? d) => d is DateTime v ? v.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";

    // ---- violations ----

    public Task<List<ViolationDto>> GetViolationsAsync(string? kind = null) =>
        GetListAsync<ViolationDto>("api/violations" + (kind != null ? "?kind=" + Q(kind) : ""));

    /// <summary>
    /// The body is a ViolationDto with Id left at its default; the server assigns it.
    /// </summary>
    public Task<HttpResponseMessage> CreateViolationAsync(string name, string kind, decimal degree) =>
        PostAsync("api/violations", new ViolationDto { Name = name, Kind = kind, Degree = degree });

    /// <summary>
    /// The id travels both in the path and in the body.
    /// </summary>
    public Task<HttpResponseMessage> UpdateViolationAsync(int id, string name, string kind, decimal degree) =>
        PutAsync($"api/violations/{id}", new ViolationDto { Id = id, Name = name, Kind = kind, Degree = degree });

    /// <summary>
    /// Uses an HTTP DELETE, unlike attendance and behaviour records, which are deleted through a
    /// POST carrying the list of ids.
    /// </summary>
    public Task<HttpResponseMessage> DeleteViolationAsync(int id) => DeleteAsync($"api/violations/{id}");

    // ---- attendance records ----

    public Task<HttpResponseMessage> SaveAbsenceBatchAsync(DateTime date, IEnumerable<(int StudentId, string Type, decimal Degree, string Notes)> items) =>
        SaveRecordsBatchAsync(date, "absent", items);

    /// <summary>One record per item, all of the given status and date.</summary>
    public Task<HttpResponseMessage> SaveRecordsBatchAsync(DateTime date, string status, IEnumerable<(int StudentId, string Type, decimal Degree, string Notes)> items) =>
        PostAsync("api/attendance/batch", new AttendanceBatchDto
        {
            Date = AttDay(date), Status = status,
            Items = items.Select(i => new AttendanceItemDto { StudentId = i.StudentId, Type = i.Type, Degree = i.Degree, Notes = i.Notes }).ToList()
        });

    /// <summary>One record dated today.</summary>
    public Task<HttpResponseMessage> SaveRecordAsync(int studentId, string status, string? type, decimal degree, string? notes) =>
        SaveRecordsBatchAsync(DateTime.Today, status, new[] { (studentId, type!, degree, notes!) });

    /// <summary>
    /// Filters go through QueryOf. From and to use the same day text as every other query here.
    /// </summary>
    public Task<List<AttendanceRecordDto>> GetAttendanceRecordsAsync(string status, int? stageId = null, DateTime? from = null, DateTime? to = null) =>
        GetListAsync<AttendanceRecordDto>("api/attendance" + QueryOf(("status", status), ("stageId", stageId), ("from", AttDayQ(from)), ("to", AttDayQ(to))));

    /// <summary>The latest records of a status, newest first.</summary>
    public Task<List<AttendanceRecordDto>> GetAttendanceLogAsync(string status) =>
        GetListAsync<AttendanceRecordDto>("api/attendance/log?status=" + Q(status) + "&limit=50");

    /// <summary>
    /// The edited date passes through AttDay so the stored day is the one the user picked.
    /// </summary>
    public Task<HttpResponseMessage> UpdateAttendanceAsync(int id, string? type, decimal degree, string? notes, DateTime date) =>
        PutAsync($"api/attendance/{id}", new AttendanceRecordDto { Id = id, Type = type, Degree = degree, Notes = notes, Date = AttDay(date) });

    /// <summary>
    /// The ids are sent as a list in the request body of a POST to the delete route.
    /// </summary>
    public Task<HttpResponseMessage> DeleteAttendanceAsync(IEnumerable<int> ids) =>
        PostAsync("api/attendance/delete", new RecordIdsDto { Ids = ids.ToList() });

    /// <summary>The note/permission slip PDF: format "thermal" (80 mm) or "a4".</summary>
    public async Task<byte[]?> PrintNoteSlipAsync(string format, string type, string text, string hijri, IEnumerable<(string Name, string? Class, string? Section)> students)
    {
        // Student tuples become SlipStudentDto entries; class and section may be null.
        var body = new NoteSlipDto
        {
            Format = format, Type = type, Text = text, Hijri = hijri,
            Students = students.Select(s => new SlipStudentDto { Name = s.Name, Class = s.Class, Section = s.Section }).ToList()
        };
        // Any thrown exception and any non-success status both end as null, so callers see either
        // the PDF bytes or null.
        try
        {
            var res = await PostAsync("api/reports/note-slip", body);
            return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    // ---- behaviour ----

    public Task<List<BehaviorArticleDto>> GetBehaviorCatalogAsync() => GetListAsync<BehaviorArticleDto>("api/behavior/catalog");

    /// <summary>
    /// Takes the same optional stage and date-range filters as GetAttendanceRecordsAsync.
    /// </summary>
    public Task<List<BehaviorRecordDto>> GetBehaviorRecordsAsync(int? stageId = null, DateTime? from = null, DateTime? to = null) =>
        GetListAsync<BehaviorRecordDto>("api/behavior" + QueryOf(("stageId", stageId), ("from", AttDayQ(from)), ("to", AttDayQ(to))));

    /// <summary>
    /// Degree is an int here while Deduction is a decimal; both are sent as given, with the date
    /// normalised by AttDay.
    /// </summary>
    public Task<HttpResponseMessage> UpdateBehaviorAsync(int id, string behaviorType, string details, int degree, decimal deduction, string? schoolRole, string? notes, DateTime date) =>
        PutAsync($"api/behavior/{id}", new BehaviorRecordDto
        {
            Id = id, BehaviorType = behaviorType, Details = details, Degree = degree, Deduction = deduction,
            SchoolRole = schoolRole, Notes = notes, Date = AttDay(date)
        });

    /// <summary>A behaviour record dated today from a violation of the catalogue (name and degree).</summary>
    public Task<HttpResponseMessage> SaveBehaviorAsync(int studentId, string name, decimal degree) =>
        PostAsync("api/behavior", new BehaviorRecordDto { StudentId = studentId, Details = name, Deduction = degree, Date = AttDay(DateTime.Today) });

    /// <summary>One behaviour record per item, all on the given date.</summary>
    public Task<HttpResponseMessage> SaveBehaviorBatchAsync(DateTime date, IEnumerable<(int StudentId, string BehaviorType, string Details, int Degree, decimal Deduction, string? SchoolRole, string? Notes)> items) =>
        PostAsync("api/behavior/batch", new BehaviorBatchDto
        {
            Date = AttDay(date),
            Items = items.Select(i => new BehaviorRecordDto
            {
                StudentId = i.StudentId, BehaviorType = i.BehaviorType, Details = i.Details, Degree = i.Degree,
                Deduction = i.Deduction, SchoolRole = i.SchoolRole, Notes = i.Notes, Date = AttDay(date)
            }).ToList()
        });

    /// <summary>
    /// Deletion works the same way as DeleteAttendanceAsync: the ids go in the body of a POST to
    /// this route.
    /// </summary>
    public Task<HttpResponseMessage> DeleteBehaviorAsync(IEnumerable<int> ids) =>
        PostAsync("api/behavior/delete", new RecordIdsDto { Ids = ids.ToList() });

    // ---- the "most" report ----

    /// <summary>Students ranked by count of absences / lateness / violations (metric absence | late | behavior).</summary>
    public Task<List<MostRowDto>> GetMostAsync(string metric, string? type, int? stageId, int? classId, int? sectionId, int? groupId, string? q, DateTime? from, DateTime? to) =>
        GetListAsync<MostRowDto>("api/reports/most" + QueryOf(("metric", metric), ("type", type), ("stageId", stageId), ("classId", classId),
            ("sectionId", sectionId), ("groupId", groupId), ("q", q), ("from", AttDayQ(from)), ("to", AttDayQ(to))));

    /// <summary>The classification values of a metric, as the "most" report's type filter compares them.</summary>
    public Task<List<string>> GetMostTypesAsync(string metric) => GetListAsync<string>("api/reports/most/types?metric=" + Q(metric));
}
