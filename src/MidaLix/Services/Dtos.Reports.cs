using System;
using System.Collections.Generic;

namespace MidaLix.Services;

// Data shapes of the reports area: report presets, letter templates, student statistics, short
// links and electronic forms. The replacement server (stubs/Server) compiles this same file.

/// <summary>A saved flexible-report preset; Config is the client's own JSON, stored verbatim.</summary>
public class ReportPresetDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Config { get; set; } = "";
}

public class LetterTemplateDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Body { get; set; } = "";
    public bool Shared { get; set; }
}

/// <summary>One student's counts over a period (the same counts as the flexible report).</summary>
public class StudentStatsDto
{
    public int StudentId { get; set; }
    public int Absence { get; set; }
    public int Late { get; set; }
    public int LateMinutes { get; set; }
    public int Behavior { get; set; }
    public int Positive { get; set; }
    public int Deduction { get; set; }
    public int Notes { get; set; }
}

public class ShortLinkDto
{
    public int Id { get; set; }
    public string Token { get; set; } = "";
    public string ShortUrl { get; set; } = "";
    public string? TargetUrl { get; set; }
    /// <summary>"url" or "file".</summary>
    public string Kind { get; set; } = "url";
    public string? FileName { get; set; }
    public string? Title { get; set; }
    public int Clicks { get; set; }
    /// <summary>Base64 PNG of a QR code of ShortUrl.</summary>
    public string Qr { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public class FormSummaryDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>"draft", "active" or "closed".</summary>
    public string Status { get; set; } = "draft";
    public DateTime CreatedAt { get; set; }
    public int FieldCount { get; set; }
    public int SentCount { get; set; }
    public int ResponseCount { get; set; }
}

public class FormDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public bool AllowEdit { get; set; } = true;
    public string Kind { get; set; } = "custom";
    public string Status { get; set; } = "draft";
    public List<FormFieldDto> Fields { get; set; } = new();
}

public class FormFieldDto
{
    public int Id { get; set; }
    public string Label { get; set; } = "";
    /// <summary>text, longtext, number, date, single, multi, yesno or file.</summary>
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    public string[]? Options { get; set; }
    public int Order { get; set; }
}

public class FormResponsesDto
{
    public int Total { get; set; }
    public List<FormFieldDto> Fields { get; set; } = new();
    public List<FormResponseItemDto> Items { get; set; } = new();
}

public class FormResponseItemDto
{
    public DateTime? SubmittedAt { get; set; }
    public string? StudentName { get; set; }
    public string? ClassName { get; set; }
    public string? Section { get; set; }
    public bool Responded { get; set; }
    public Dictionary<int, string> Answers { get; set; } = new();
}

public class FormStatsDto
{
    public int Sent { get; set; }
    public int Responded { get; set; }
    public List<FormStatsFieldDto> Fields { get; set; } = new();
}

public class FormStatsFieldDto
{
    public string Label { get; set; } = "";
    public List<FormStatsOptionDto> Options { get; set; } = new();
}

public class FormStatsOptionDto
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
}
