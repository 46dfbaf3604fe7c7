using System;
using System.Collections.Generic;

namespace MidaLix.Services;

// Account area: the account, the school record, the dashboard, support tickets, feedback, billing.

/// <summary>The school's account (api/account).</summary>
public class AccountDto
{
    public int Id { get; set; }
    public string? ContactName { get; set; }
    public string? Username { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string? Status { get; set; }
    public string? Country { get; set; }
}

/// <summary>The school record; logos are PNG/JPEG base64 ("" = none).</summary>
public class SchoolDto
{
    public string Name { get; set; } = "";
    public string? SchoolNo { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public string? SchoolGender { get; set; }
    public string? DateType { get; set; }
    public string? ManagerTitle { get; set; }
    public string? ManagerName { get; set; }
    public string? DeputyName { get; set; }
    public string? CounselorName { get; set; }
    public string? ActivityLeader { get; set; }
    public string? ResourcesKeeper { get; set; }
    /// <summary>Letterhead lines; the last one is the school name.</summary>
    public string? PrintHeader { get; set; }
    public string? LogoBase64 { get; set; }
    public string? MinistryLogoBase64 { get; set; }
}

public class DashboardDto
{
    public int TotalStudents { get; set; }
    public int PresentToday { get; set; }
    public int AbsentToday { get; set; }
    public int MessagesToday { get; set; }
    public List<DashboardActivityDto> Activity { get; set; } = new();
}

public class DashboardActivityDto
{
    /// <summary>UTC.</summary>
    public DateTime At { get; set; }
    /// <summary>message | absent | late | positive | behavior | other.</summary>
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
}

public class SupportTicketDto
{
    public int Id { get; set; }
    /// <summary>e.g. "DS-1001".</summary>
    public string Ref { get; set; } = "";
    /// <summary>problem | suggestion.</summary>
    public string Type { get; set; } = "problem";
    public string Category { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>open | processing | replied | closed.</summary>
    public string Status { get; set; } = "open";
    /// <summary>UTC.</summary>
    public DateTime CreatedAt { get; set; }
    public bool HasAttachment { get; set; }
    public int MessageCount { get; set; }
}

public class SupportTicketDetailDto : SupportTicketDto
{
    public string Body { get; set; } = "";
    public string? AttachmentName { get; set; }
    public List<SupportMessageDto> Messages { get; set; } = new();
}

public class SupportMessageDto
{
    public int Id { get; set; }
    public bool FromSupport { get; set; }
    public string Body { get; set; } = "";
    public string? AuthorName { get; set; }
    /// <summary>UTC.</summary>
    public DateTime CreatedAt { get; set; }
}

/// <summary>The subscription as the server holds it (api/billing/subscription).</summary>
public class SubscriptionDto
{
    /// <summary>sms | whatsapp.</summary>
    public string? SubscriptionPayType { get; set; }
    public DateTime? SubscriptionEnd { get; set; }
    public int SmsBalance { get; set; }
}

/// <summary>An invoice to pay on the payment page (api/billing/invoices).</summary>
public class InvoiceDto
{
    public string TransactionNo { get; set; } = "";
    /// <summary>renew | sms500 | sms1000 | sms5000.</summary>
    public string Plan { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public string PaymentUrl { get; set; } = "";
    /// <summary>The address the payment page returns to; the payment window confirms on it.</summary>
    public string CallbackUrl { get; set; } = "";
    public string Status { get; set; } = "Unpaid";
}

public class PaymentStatusDto
{
    public string TransactionNo { get; set; } = "";
    public string? Status { get; set; }
}
