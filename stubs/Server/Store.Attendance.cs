// Stand-in for the school API server: attendance records (absent, late, note, homework), behaviour
// records, the violation kinds and the behaviour regulation catalogue, and the "most" report
// computed from them. The catalogue and the starting violation kinds are read from
// Data/behavior.json beside the server.
using System.Text.Json;
using System.Text.RegularExpressions;
using MidaLix.Services;

namespace MidaLix.Server;

public partial class Store
{
    public static readonly string[] RecordStatuses = { "absent", "late", "note", "homework" };
    public const string BehaviorViolation = "مخالفة", BehaviorPositive = "ايجابية";

    /// <summary>Attendance-type records as stored (StudentId, Status, Type, Degree, Notes, Date); names are joined when read.</summary>
    public readonly List<AttendanceRecordDto> Attendance = new();
    public readonly List<BehaviorRecordDto> Behavior = new();
    public readonly List<ViolationDto> Violations = new();
    public readonly List<BehaviorArticleDto> BehaviorCatalog = new();

    private sealed class BehaviorFile
    {
        public List<ViolationDto> Violations { get; set; } = new();
        public List<BehaviorArticleDto> Catalog { get; set; } = new();
    }

    partial void SeedAttendance()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Data", "behavior.json");
        if (!File.Exists(file)) return;
        var data = JsonSerializer.Deserialize<BehaviorFile>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new();
        foreach (var v in data.Violations) { v.Id = NextId(); Violations.Add(v); }
        BehaviorCatalog.AddRange(data.Catalog);
    }

    /// <summary>A calendar day with no time zone: what the client picked, returned as-is.</summary>
    public static DateTime Day(DateTime d) => DateTime.SpecifyKind(d.Date, DateTimeKind.Unspecified);

    /// <summary>Arabic-Indic and Persian digits to ASCII.</summary>
    public static string AsciiDigits(string s) => new(s.Select(c =>
        c >= '\u0660' && c <= '\u0669' ? (char)('0' + c - '\u0660') :
        c >= '\u06F0' && c <= '\u06F9' ? (char)('0' + c - '\u06F0') : c).ToArray());

    /// <summary>Late minutes written in a record's notes as «مدة التأخير: N دقيقة»; 0 when absent.</summary>
    public static int LateMinutes(string? notes)
    {
        var m = Regex.Match(AsciiDigits(notes ?? ""), "مدة التأخير\\s*:?\\s*([0-9]+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    /// <summary>The whole name or any of its words starts with the term, ignoring case.</summary>
    public static bool AttNameStarts(string? name, string? q)
    {
        if (string.IsNullOrWhiteSpace(q)) return true;
        q = q.Trim();
        return !string.IsNullOrEmpty(name) && (name.StartsWith(q, StringComparison.OrdinalIgnoreCase)
            || name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(q, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool AttInRange(DateTime d, DateTime? from, DateTime? to) =>
        (from == null || d.Date >= from.Value.Date) && (to == null || d.Date <= to.Value.Date);

    private bool AttInStage(StudentDto s, int? stageId) => stageId == null || StageOf(s) == stageId;

    private string? AttClass(int? id) => Classes.FirstOrDefault(c => c.Id == id)?.Name;
    private string? AttSection(int? id) => Sections.FirstOrDefault(c => c.Id == id)?.Name;

    /// <summary>A copy of the record with the student's current name, class, section and mobile.</summary>
    private AttendanceRecordDto AttJoined(AttendanceRecordDto r, StudentDto s) => new()
    {
        Id = r.Id, StudentId = s.Id, StudentName = s.Name, ClassId = s.ClassId, SectionId = s.SectionId,
        ClassName = AttClass(s.ClassId), SectionName = AttSection(s.SectionId), Mobile = s.Mobile,
        Status = r.Status, Type = r.Type, Degree = r.Degree, Notes = r.Notes, Date = Day(r.Date),
    };

    private BehaviorRecordDto AttJoined(BehaviorRecordDto r, StudentDto s) => new()
    {
        Id = r.Id, StudentId = s.Id, StudentName = s.Name, ClassId = s.ClassId, SectionId = s.SectionId,
        ClassName = AttClass(s.ClassId), SectionName = AttSection(s.SectionId), Mobile = s.Mobile,
        BehaviorType = r.BehaviorType, Details = r.Details, Degree = r.Degree, Deduction = r.Deduction,
        SchoolRole = r.SchoolRole, Notes = r.Notes, Date = Day(r.Date),
    };

    /// <summary>Records of a status (all when null) of the stage's students, in the period; newest first. Caller holds Gate.</summary>
    public List<AttendanceRecordDto> AttendanceRows(string? status, int? stageId = null, DateTime? from = null, DateTime? to = null,
        int? classId = null, int? sectionId = null)
    {
        var students = Students.ToDictionary(s => s.Id);
        return Attendance
            .Where(r => (status == null || r.Status == status) && AttInRange(r.Date, from, to))
            .Select(r => students.TryGetValue(r.StudentId, out var s) ? (r, s) : (r, null!))
            .Where(x => x.s != null && AttInStage(x.s, stageId) && (classId == null || x.s.ClassId == classId) && (sectionId == null || x.s.SectionId == sectionId))
            .Select(x => AttJoined(x.r, x.s))
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).ToList();
    }

    /// <summary>Behaviour records (of one type when given) of the stage's students, in the period; newest first. Caller holds Gate.</summary>
    public List<BehaviorRecordDto> BehaviorRows(int? stageId = null, DateTime? from = null, DateTime? to = null, string? behaviorType = null,
        int? classId = null, int? sectionId = null)
    {
        var students = Students.ToDictionary(s => s.Id);
        return Behavior
            .Where(r => (string.IsNullOrEmpty(behaviorType) || r.BehaviorType == behaviorType) && AttInRange(r.Date, from, to))
            .Select(r => students.TryGetValue(r.StudentId, out var s) ? (r, s) : (r, null!))
            .Where(x => x.s != null && AttInStage(x.s, stageId) && (classId == null || x.s.ClassId == classId) && (sectionId == null || x.s.SectionId == sectionId))
            .Select(x => AttJoined(x.r, x.s))
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).ToList();
    }

    /// <summary>
    /// The "most" report: one row per student with at least one matching record — absence counts
    /// absent records, late counts late records (and sums their minutes), behavior counts «مخالفة»
    /// records. type is compared with the record's Type (absence, late) or Details (behavior).
    /// Ordered by count, then minutes, then name. Caller holds Gate.
    /// </summary>
    public List<MostRowDto> Most(string metric, string? type, int? stageId, int? classId, int? sectionId, int? groupId, string? q, DateTime? from, DateTime? to)
    {
        var members = groupId == null ? null
            : GroupMembers.Where(m => m.GroupId == groupId && m.Type == "student").Select(m => m.RefId).ToHashSet();
        bool Keep(StudentDto s) => AttInStage(s, stageId) && (classId == null || s.ClassId == classId) && (sectionId == null || s.SectionId == sectionId)
                                   && (members == null || members.Contains(s.Id)) && AttNameStarts(s.Name, q);
        var hits = new List<(int StudentId, int Minutes)>();
        if (metric == "behavior")
            hits.AddRange(Behavior.Where(r => r.BehaviorType == BehaviorViolation && AttInRange(r.Date, from, to) && (string.IsNullOrEmpty(type) || r.Details == type))
                                  .Select(r => (r.StudentId, 0)));
        else
        {
            var status = metric == "late" ? "late" : "absent";
            hits.AddRange(Attendance.Where(r => r.Status == status && AttInRange(r.Date, from, to) && (string.IsNullOrEmpty(type) || r.Type == type))
                                    .Select(r => (r.StudentId, status == "late" ? LateMinutes(r.Notes) : 0)));
        }
        var students = Students.ToDictionary(s => s.Id);
        return hits.GroupBy(h => h.StudentId)
            .Where(g => students.TryGetValue(g.Key, out var s) && Keep(s))
            .Select(g =>
            {
                var s = students[g.Key];
                return new MostRowDto
                {
                    StudentId = s.Id, Name = s.Name, ClassName = AttClass(s.ClassId), SectionName = AttSection(s.SectionId),
                    Mobile = s.Mobile, Count = g.Count(), Minutes = g.Sum(h => h.Minutes),
                };
            })
            .OrderByDescending(r => r.Count).ThenByDescending(r => r.Minutes).ThenBy(r => r.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>The values the "most" report's type filter compares: record types of the metric's status
    /// and the violation names of its kind, or the details of violation behaviour records. Caller holds Gate.</summary>
    public List<string> MostTypes(string metric)
    {
        IEnumerable<string?> values = metric switch
        {
            "behavior" => Behavior.Where(r => r.BehaviorType == BehaviorViolation).Select(r => r.Details),
            "late" => Attendance.Where(r => r.Status == "late").Select(r => r.Type).Concat(Violations.Where(v => v.Kind == "late").Select(v => (string?)v.Name)),
            _ => Attendance.Where(r => r.Status == "absent").Select(r => r.Type).Concat(Violations.Where(v => v.Kind == "absence").Select(v => (string?)v.Name)),
        };
        return values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!).Distinct().OrderBy(v => v, StringComparer.Ordinal).ToList();
    }
}
