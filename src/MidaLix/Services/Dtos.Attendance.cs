using System;
using System.Collections.Generic;

namespace MidaLix.Services;

// Attendance: absence, lateness, notes and homework records; behaviour records and the regulation
// catalogue; the violation kinds; the "most" report.

/// <summary>What every record about one student carries.</summary>
public abstract class StudentRecordDto
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public int? ClassId { get; set; }
    public int? SectionId { get; set; }
    public string? ClassName { get; set; }
    public string? SectionName { get; set; }
    public string? Mobile { get; set; }
}

/// <summary>An attendance-type record. Status: absent | late | note | homework.</summary>
public class AttendanceRecordDto : StudentRecordDto
{
    public string Status { get; set; } = "";
    /// <summary>Violation name, «ملاحظة»/«إذن» for notes, null for homework.</summary>
    public string? Type { get; set; }
    public decimal Degree { get; set; }
    /// <summary>Stored as sent: the logs and the late minutes are read back from this text.</summary>
    public string? Notes { get; set; }
    public DateTime Date { get; set; }
}

/// <summary>A behaviour record. BehaviorType: «مخالفة» or «ايجابية».</summary>
public class BehaviorRecordDto : StudentRecordDto
{
    public string BehaviorType { get; set; } = "مخالفة";
    public string? Details { get; set; }
    public int Degree { get; set; }
    public decimal Deduction { get; set; }
    public string? SchoolRole { get; set; }
    public string? Notes { get; set; }
    public DateTime Date { get; set; }
}

/// <summary>An article of the behaviour regulation: its problems and procedures for one stage.</summary>
public class BehaviorArticleDto
{
    public int ArticleNo { get; set; }
    public string System { get; set; } = "school";
    /// <summary>primary | intermediate_secondary | all</summary>
    public string Stage { get; set; } = "all";
    public string Target { get; set; } = "students";
    public int Degree { get; set; }
    public int Deduction { get; set; }
    public List<string> Problems { get; set; } = new();
    public List<string> Procedures { get; set; } = new();
}

/// <summary>A violation kind. Kind: behavior | absence | late | positive.</summary>
public class ViolationDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Kind { get; set; }
    public decimal Degree { get; set; }
}

/// <summary>One student's row of the "most" report (absence, late, behavior).</summary>
public class MostRowDto
{
    public int StudentId { get; set; }
    public string Name { get; set; } = "";
    public string? ClassName { get; set; }
    public string? SectionName { get; set; }
    public string? Mobile { get; set; }
    public int Count { get; set; }
    /// <summary>Late minutes summed from the records' notes (late metric only).</summary>
    public int Minutes { get; set; }
}

// ---- request bodies ----

public class AttendanceItemDto
{
    public int StudentId { get; set; }
    public string? Type { get; set; }
    public decimal Degree { get; set; }
    public string? Notes { get; set; }
}

public class AttendanceBatchDto
{
    public DateTime Date { get; set; }
    public string Status { get; set; } = "";
    public List<AttendanceItemDto> Items { get; set; } = new();
}

public class BehaviorBatchDto
{
    public DateTime Date { get; set; }
    public List<BehaviorRecordDto> Items { get; set; } = new();
}

public class RecordIdsDto
{
    public List<int> Ids { get; set; } = new();
}

public class NoteSlipDto
{
    public string Format { get; set; } = "a4";
    public string Type { get; set; } = "";
    public string Text { get; set; } = "";
    public string Hijri { get; set; } = "";
    public List<SlipStudentDto> Students { get; set; } = new();
}

public class SlipStudentDto
{
    public string Name { get; set; } = "";
    public string? Class { get; set; }
    public string? Section { get; set; }
}

/// <summary>The behaviour monitoring form printed after recording a behaviour: one page per student.</summary>
public class BehaviorFormDto
{
    public DateTime Date { get; set; }
    public string BehaviorType { get; set; } = "";
    public string Details { get; set; } = "";
    public int Degree { get; set; }
    public decimal Deduction { get; set; }
    public string? SchoolRole { get; set; }
    public string? Notes { get; set; }
    public List<int> StudentIds { get; set; } = new();
}
