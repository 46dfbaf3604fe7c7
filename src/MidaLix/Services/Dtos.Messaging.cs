using System;
using System.Collections.Generic;

namespace MidaLix.Services;

// Messaging: the outbound queue, templates, schedules, replies, SMS accounts, WhatsApp, results.

/// <summary>One queued or sent message. Status: wait, sending, sent or failed.</summary>
public class OutboundDto
{
    public int Id { get; set; }
    public string Channel { get; set; } = "sms";
    public string Status { get; set; } = "wait";
    public DateTime CreatedAt { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public string? Body { get; set; }
    /// <summary>The mobile, normalised to international digits.</summary>
    public string Recipient { get; set; } = "";
    public string? RecipientName { get; set; }
    public string? StudentName { get; set; }
    public string? ClassName { get; set; }
    public string? Section { get; set; }
    public string? AddedBy { get; set; }
    public string? Error { get; set; }
    /// <summary>absence, late, behavior, note, custom, file or reply.</summary>
    public string Kind { get; set; } = "custom";
    /// <summary>student, teacher or group.</summary>
    public string? Audience { get; set; }
    public int? StudentId { get; set; }
    public int? SourceRecordId { get; set; }
    public DateTime? SourceRecordDate { get; set; }
    public string? SourceKind { get; set; }
    public string? Sender { get; set; }
    /// <summary>Message parts the SMS gateway charges for the body.</summary>
    public int Parts { get; set; }
}

public class MessagesReportDto
{
    public List<OutboundDto> Items { get; set; } = new();
    public int Total { get; set; }
}

public class TemplateDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Body { get; set; }
}

/// <summary>A recurring notice (kind absence, late, behavior) or a custom scheduled message (kind custom).</summary>
public class ScheduleDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "absence";
    public string Channel { get; set; } = "sms";
    public string Body { get; set; } = "";
    /// <summary>daily, weekly or dates.</summary>
    public string Frequency { get; set; } = "daily";
    /// <summary>HH:mm, 24-hour.</summary>
    public string TimeOfDay { get; set; } = "07:00";
    /// <summary>Comma list of 0-6, 0 = Sunday.</summary>
    public string? Weekdays { get; set; }
    /// <summary>Comma list of yyyy-MM-dd.</summary>
    public string? Dates { get; set; }
    public bool Active { get; set; }
    public List<ScheduleRecipientDto> Recipients { get; set; } = new();
}

public class ScheduleRecipientDto
{
    /// <summary>group, student or teacher.</summary>
    public string Type { get; set; } = "student";
    public int RefId { get; set; }
    public string? Name { get; set; }
}

/// <summary>A parent's incoming reply.</summary>
public class ReplyDto
{
    public int Id { get; set; }
    public string SenderMobile { get; set; } = "";
    public string? SenderName { get; set; }
    public string? StudentName { get; set; }
    public string? ClassName { get; set; }
    public string? SectionName { get; set; }
    public int? ClassId { get; set; }
    public int? SectionId { get; set; }
    /// <summary>"link" when it came through the reply page.</summary>
    public string? Kind { get; set; }
    public string Text { get; set; } = "";
    public DateTime ReceivedAt { get; set; }
    public bool IsRead { get; set; }
    public string? Note { get; set; }
    public List<ReplyAttachmentDto> Attachments { get; set; } = new();
    public int? StudentId { get; set; }
    public int? OutboundId { get; set; }
    public string? SourceKind { get; set; }
    public int? SourceRecordId { get; set; }
    public DateTime? SourceRecordDate { get; set; }
    public string? SourceMessage { get; set; }
}

public class ReplyAttachmentDto
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
    public string? ContentType { get; set; }
    public long Size { get; set; }
}

public class SmsAccountDto
{
    public int Id { get; set; }
    public string Provider { get; set; } = "";
    public string? Label { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>connected or error.</summary>
    public string Status { get; set; } = "";
    public decimal Balance { get; set; }
    public string[] Senders { get; set; } = Array.Empty<string>();
    public string? LastError { get; set; }
}

public class SmsContextDto
{
    /// <summary>whatsapp or sms: the subscription's pay type.</summary>
    public string PayType { get; set; } = "sms";
    public SmsProviderOptionDto[] Providers { get; set; } = Array.Empty<SmsProviderOptionDto>();
    public bool FixedProvider { get; set; }
}

public class SmsProviderOptionDto
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Subset of apiKey, apiSecret.</summary>
    public string[] Fields { get; set; } = Array.Empty<string>();
}

/// <summary>The default SMS account: connected and its live balance.</summary>
public class SmsActiveDto
{
    public bool Connected { get; set; }
    public decimal Balance { get; set; }
    public string? Provider { get; set; }
    public string[] Senders { get; set; } = Array.Empty<string>();
}

public class WhatsAppStatusDto
{
    public bool Linked { get; set; }
    /// <summary>disconnected, pending or linked.</summary>
    public string State { get; set; } = "disconnected";
    public string? Phone { get; set; }
    public DateTime? LinkedAt { get; set; }
    /// <summary>While pending: the pairing code the device enters, and the address that pairs it.</summary>
    public string? PairingCode { get; set; }
    public string? PairingUrl { get; set; }
    /// <summary>While pending: a QR code (PNG, base64) of the pairing address.</summary>
    public string? QrPngBase64 { get; set; }
}

/// <summary>A Noor results PDF read on the server: its pages matched to students by national id.</summary>
public class ResultParseDto
{
    public string UploadToken { get; set; } = "";
    public int Pages { get; set; }
    public int Matched { get; set; }
    public List<ResultStudentDto> Students { get; set; } = new();
}

public class ResultStudentDto
{
    public int StudentId { get; set; }
    public string Name { get; set; } = "";
    public string? NationalId { get; set; }
    public int PageNo { get; set; }
    public string? ClassName { get; set; }
    public string? Section { get; set; }
    public string? Mobile { get; set; }
}

/// <summary>A subject grade entered by hand (ResultsView).</summary>
public class ResultDto
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public int SubjectId { get; set; }
    public string SubjectName { get; set; } = "";
    public decimal Grade { get; set; }
    public decimal MaxGrade { get; set; }
    public string? Year { get; set; }
    public string? Term { get; set; }
}
