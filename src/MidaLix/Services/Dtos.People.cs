using System;
using System.Collections.Generic;

namespace MidaLix.Services;

// People: students, classes, sections, stages, teachers, groups, sub-users.

public class StudentDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? AcademicNo { get; set; }
    public string? NationalId { get; set; }
    public string? Nationality { get; set; }
    public string? Mobile { get; set; }
    public string? Mobile2 { get; set; }
    public string? Notes { get; set; }
    public int? StageId { get; set; }
    public int? ClassId { get; set; }
    public int? SectionId { get; set; }
    public string Status { get; set; } = "نشط";
    public bool Archived { get; set; }
}

/// <summary>A stage, a section or a subject.</summary>
public class NamedDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class ClassDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int? StageId { get; set; }
}

/// <summary>A section as stored: shared by the classes of its stage (StageId null = every stage).</summary>
public class SectionDto : NamedDto
{
    public int? StageId { get; set; }
}

public class TeacherDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? NationalId { get; set; }
    public string? Mobile { get; set; }
    public string Status { get; set; } = "نشط";
    public bool Archived { get; set; }
}

public class GroupDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int MemberCount { get; set; }
    public bool Archived { get; set; }
}

/// <summary>A member of a group: a student or a teacher.</summary>
public class GroupMemberDto
{
    public string Type { get; set; } = "student";
    public int RefId { get; set; }
    public string Name { get; set; } = "";
    public string? Mobile { get; set; }
}

public class SubUserDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Mobile { get; set; }
    public bool IsActive { get; set; } = true;
    public string[] Permissions { get; set; } = Array.Empty<string>();
    public int SmsBalance { get; set; }
    public bool CheckBalanceBeforeSend { get; set; }
    public int? ScopeStageId { get; set; }
    public int? ScopeClassId { get; set; }
}

/// <summary>Answer of api/classes/overview: the stage's classes with live counts.</summary>
public class ClassSectionOverviewDto
{
    public List<ClassOverviewDto> Classes { get; set; } = new();
    /// <summary>Students of the stage without a class.</summary>
    public int Unassigned { get; set; }
}

public class ClassOverviewDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Total { get; set; }
    public List<SectionCountDto> Sections { get; set; } = new();
}

public class SectionCountDto
{
    /// <summary>Null: the class's students without a section.</summary>
    public int? SectionId { get; set; }
    public string SectionName { get; set; } = "";
    public int Count { get; set; }
}
