// Stand-in for the school API server: the account area's state — the account and school records,
// support tickets, feedback, and the billing stand-in (invoices that are never paid).
using MidaLix.Services;

namespace MidaLix.Server;

public record FeedbackRec(int UserId, string Screen, string Type, int Rating, string Opinion, string? Improve, DateTime At);

public partial class Store
{
    public static readonly string[] Countries = { "المملكة العربية السعودية", "الإمارات العربية المتحدة", "الكويت", "قطر", "البحرين", "سلطنة عُمان", "مصر", "الأردن", "أخرى" };

    // The school's account; its name and username are the owner's UserRec.
    public string? AccountMobile;
    public string? AccountEmail;
    public string AccountCountry = Countries[0];
    public string AccountStatus = "نشط";

    /// <summary>The school record; its Name is kept equal to SchoolName.</summary>
    public SchoolDto School = new();

    public readonly List<SupportTicketDetailDto> SupportTickets = new();
    public readonly Dictionary<int, byte[]> SupportAttachments = new();
    private int _ticketSeq = 1000;

    public readonly List<FeedbackRec> Feedback = new();

    public readonly List<InvoiceDto> Invoices = new();

    /// <summary>Billing plans: what an invoice for each costs and would buy.</summary>
    public static readonly Dictionary<string, (string Description, decimal Amount)> Plans = new()
    {
        ["renew"] = ("تجديد الاشتراك لمدة سنة", 1200m),
        ["sms500"] = ("شحن ٥٠٠ رسالة قصيرة", 60m),
        ["sms1000"] = ("شحن ١٠٠٠ رسالة قصيرة", 110m),
        ["sms5000"] = ("شحن ٥٠٠٠ رسالة قصيرة", 500m),
    };

    partial void SeedAccount()
    {
        School = new SchoolDto
        {
            Name = SchoolName, SchoolGender = "بنين", DateType = "هجري", ManagerTitle = "قائد المدرسة",
            PrintHeader = "المملكة العربية السعودية\nوزارة التعليم\n" + SchoolName,
            LogoBase64 = "", MinistryLogoBase64 = "",
        };
    }

    public UserRec Owner => Users.First(u => u.Role == "owner");

    public SupportTicketDetailDto NewTicket(string type, string category, string subject, string body, byte[]? image, string? imageName)
    {
        var t = new SupportTicketDetailDto
        {
            Id = NextId(), Ref = "DS-" + Interlocked.Increment(ref _ticketSeq), Type = type, Category = category,
            Subject = subject, Body = body, Status = "open", CreatedAt = DateTime.UtcNow,
            HasAttachment = image != null, AttachmentName = image != null ? (string.IsNullOrWhiteSpace(imageName) ? "image.png" : imageName) : null,
        };
        SupportTickets.Add(t);
        if (image != null) SupportAttachments[t.Id] = image;
        return t;
    }

    /// <summary>
    /// Renews the subscription by the given days. No route calls this: billing here is a stand-in
    /// that never takes a payment, and only a test's own in-process call renews.
    /// </summary>
    public void RenewSubscription(int days)
    {
        lock (Gate)
            SubscriptionEnd = (SubscriptionEnd > DateTime.UtcNow.Date ? SubscriptionEnd : DateTime.UtcNow.Date).AddDays(days);
    }

    /// <summary>A record's calendar day (no time is stored) as the UTC instant of its local midnight.</summary>
    private static DateTime DayUtc(DateTime day) => DateTime.SpecifyKind(day.Date, DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// Today's counts and the latest activity, from what is stored. Students and their records are
    /// those of the stage when given; messages are the school's. Present = the active students not
    /// recorded absent today. Activity is newest first by entry order (record ids are one sequence);
    /// records entered together (same day and status, or one send) make one line. Caller holds Gate.
    /// </summary>
    public DashboardDto Dashboard(int? stageId, int take = 8)
    {
        var today = DateTime.Today;
        var students = Students.Where(s => !s.Archived && (stageId == null || StageOf(s) == stageId)).ToDictionary(s => s.Id);
        string Name(int id) => students.TryGetValue(id, out var s) ? s.Name : "";
        static string Names(IEnumerable<string> names) => string.Join("، ", names.Distinct());

        var absentToday = Attendance.Where(r => r.Status == "absent" && r.Date.Date == today && students.ContainsKey(r.StudentId))
            .Select(r => r.StudentId).Distinct().Count();
        var sentToday = Outbound.Count(o => o.Status == "sent" && o.SentAt is DateTime t && t.ToLocalTime().Date == today);

        var items = new List<(int Key, DashboardActivityDto Item)>();
        foreach (var g in Attendance.Where(r => students.ContainsKey(r.StudentId)).GroupBy(r => (Day: r.Date.Date, r.Status)))
        {
            var list = g.OrderBy(r => r.Id).ToList();
            var names = Names(list.Select(r => Name(r.StudentId)));
            var (kind, one, many) = g.Key.Status switch
            {
                "absent" => ("absent", "غياب الطالب ", "غياب {0} طلاب: "),
                "late" => ("late", "تأخر الطالب ", "تأخر {0} طلاب: "),
                "note" => ("other", "ملاحظة للطالب ", "ملاحظات لـ {0} طلاب: "),
                _ => ("other", "متابعة واجبات الطالب ", "متابعة واجبات {0} طلاب: "),
            };
            int n = list.Select(r => r.StudentId).Distinct().Count();
            items.Add((list[^1].Id, new DashboardActivityDto { At = DayUtc(g.Key.Day), Kind = kind, Text = (n == 1 ? one : string.Format(many, n)) + names }));
        }
        foreach (var r in Behavior.Where(r => students.ContainsKey(r.StudentId)))
        {
            bool positive = r.BehaviorType == BehaviorPositive;
            var text = (positive ? "سلوك إيجابي: " : "مخالفة سلوكية: ") + Name(r.StudentId) + (string.IsNullOrWhiteSpace(r.Details) ? "" : " — " + r.Details);
            items.Add((r.Id, new DashboardActivityDto { At = DayUtc(r.Date), Kind = positive ? "positive" : "behavior", Text = text }));
        }
        foreach (var g in Outbound.GroupBy(o => (o.CreatedAt, o.Kind, o.Channel)))
        {
            var list = g.ToList();
            var via = g.Key.Channel == "whatsapp" ? " عبر واتساب" : "";
            var text = list.Count == 1
                ? "رسالة" + via + " إلى " + (list[0].RecipientName ?? list[0].StudentName ?? list[0].Recipient)
                : $"{list.Count} رسائل{via} إلى: " + Names(list.Select(o => o.RecipientName ?? o.StudentName ?? o.Recipient));
            items.Add((list.Max(o => o.Id), new DashboardActivityDto { At = g.Key.CreatedAt, Kind = "message", Text = text }));
        }

        return new DashboardDto
        {
            TotalStudents = students.Count,
            AbsentToday = absentToday,
            PresentToday = students.Count - absentToday,
            MessagesToday = sentToday,
            Activity = items.OrderByDescending(x => x.Key).Take(take).Select(x => x.Item).ToList(),
        };
    }
}
