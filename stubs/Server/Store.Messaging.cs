// Stand-in for the school API server: the messaging state — the outbound queue and the sender that
// stands in for the SMS gateway and the WhatsApp device, templates, schedules, parents' replies,
// SMS provider accounts (verified by a deterministic stand-in) and Noor result files.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MidaLix.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace MidaLix.Server;

/// <summary>One message to queue: the mobile as given, the resolved body, and what it is about.</summary>
public record OutItem(string Mobile, string? Name, string Body, int? StudentId = null,
    int? SourceRecordId = null, DateTime? SourceRecordDate = null, string? SourceKind = null);

/// <summary>An SMS provider account with the credentials the list never returns.</summary>
public class SmsAccountRec
{
    public SmsAccountDto Dto { get; set; } = new();
    public string? ApiKey { get; set; }
    public string? ApiSecret { get; set; }
    public DateTime CreatedAt { get; set; }
}

public partial class Store
{
    public const string AutoScheduleUser = "جدولة تلقائية";

    public static readonly SmsProviderOptionDto[] SmsProviders =
    {
        new() { Key = "4jawaly", Name = "4Jawaly (فورجوالي)", Fields = new[] { "apiKey", "apiSecret" } },
        new() { Key = "madar", Name = "المدار التقني", Fields = new[] { "apiKey" } },
    };

    public readonly List<OutboundDto> Outbound = new();
    public readonly List<TemplateDto> Templates = new();
    public readonly List<ScheduleDto> Schedules = new();
    public readonly List<ReplyDto> Replies = new();
    public readonly Dictionary<int, byte[]> ReplyFiles = new();
    public readonly List<SmsAccountRec> SmsAccounts = new();
    public WhatsAppStatusDto WhatsApp = new();
    public readonly List<NamedDto> Subjects = new();
    public readonly List<ResultDto> Results = new();

    /// <summary>Reply-link code → the outbound message it was sent with.</summary>
    private readonly Dictionary<string, int> _replyCodes = new();
    /// <summary>Schedule id → the local day it last ran on (yyyy-MM-dd).</summary>
    private readonly Dictionary<int, string> _scheduleRuns = new();
    private readonly Dictionary<string, (byte[] Pdf, int Pages, DateTime At)> _resultUploads = new();
    /// <summary>Result-page code → that page's own PDF.</summary>
    private readonly Dictionary<string, (byte[] Pdf, DateTime At)> _resultPages = new();
    private DateTime? _pairingExpires;
    private Timer? _sender;

    partial void SeedMessaging()
    {
        // The school's SMS subscription comes with one connected provider account.
        var acc = new SmsAccountRec { ApiKey = "school-key", ApiSecret = "school-secret", CreatedAt = DateTime.UtcNow };
        acc.Dto = new SmsAccountDto { Id = NextId(), Provider = "4jawaly", Label = "الحساب الرئيسي", IsDefault = true,
            Status = "connected", Balance = SmsBalance > 0 ? SmsBalance : 500, Senders = new[] { "SCHOOL" } };
        SmsAccounts.Add(acc);
        SyncSmsBalance();
    }

    /// <summary>Starts the sender loop (every 400 ms): dispatch, due schedules, expired result files.</summary>
    public void StartSender() => _sender ??= new Timer(_ => { try { ProcessOutbox(); RunDueSchedules(DateTime.Now); PurgeResults(DateTime.UtcNow); } catch { } }, null, 400, 400);

    public void StopSender() { _sender?.Dispose(); _sender = null; }

    // ---- numbers, parts, tokens ------------------------------------------------------------------

    /// <summary>International digits (9665XXXXXXXX) of a mobile; null when it is not a valid number.</summary>
    public static string? NormalizeMobile(string? raw)
    {
        var d = new string(AsciiDigits(raw ?? "").Where(c => c >= '0' && c <= '9').ToArray());
        if (d.StartsWith("00")) d = d[2..];
        if (d.Length == 10 && d.StartsWith("05")) d = "966" + d[1..];
        else if (d.Length == 9 && d[0] == '5') d = "966" + d;
        return d.Length is >= 10 and <= 15 ? d : null;
    }

    /// <summary>SMS parts charged: one per started block of 70 characters, at least one, as the compose screen counts them.</summary>
    public static int SmsParts(string? body) => Math.Max(1, ((body ?? "").Length + 69) / 70);

    public static string ArDigits(string s) => new(s.Select(c => c >= '0' && c <= '9' ? "٠١٢٣٤٥٦٧٨٩"[c - '0'] : c).ToArray());

    /// <summary>Umm al-Qura yyyy/MM/dd in Arabic-Indic digits, as the client shows dates.</summary>
    public static string HijriText(DateTime d)
    {
        var cal = new UmAlQuraCalendar();
        try { return ArDigits($"{cal.GetYear(d)}/{cal.GetMonth(d):00}/{cal.GetDayOfMonth(d):00}"); }
        catch { return d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture); }
    }

    public static string DayName(DateTime d) => d.ToString("dddd", new CultureInfo("ar-SA"));

    /// <summary>Replaces each braced key ("{FullName}") with its value; unknown placeholders stay.</summary>
    public static string Resolve(string? text, IReadOnlyDictionary<string, string> values) =>
        values.OrderByDescending(kv => kv.Key.Length).Aggregate(text ?? "", (s, kv) => s.Replace(kv.Key, kv.Value ?? "", StringComparison.Ordinal));

    /// <summary>The person tokens of a student (or of anyone by name): name, class, school, date.</summary>
    public Dictionary<string, string> PersonTokens(string name, StudentDto? s, DateTime day)
    {
        var first = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;
        return new Dictionary<string, string>
        {
            ["{FullName}"] = name, ["{First}"] = first,
            ["{Class}"] = Classes.FirstOrDefault(c => c.Id == s?.ClassId)?.Name ?? "",
            ["{Section}"] = Sections.FirstOrDefault(c => c.Id == s?.SectionId)?.Name ?? "",
            ["{SchoolName}"] = SchoolName, ["{date}"] = HijriText(day), ["{dayname}"] = DayName(day),
        };
    }

    private StudentDto? StudentByMobile(string? normalized)
    {
        if (normalized == null) return null;
        var hits = Students.Where(s => NormalizeMobile(s.Mobile) == normalized || NormalizeMobile(s.Mobile2) == normalized).Take(2).ToList();
        return hits.Count == 1 ? hits[0] : null;
    }

    // ---- SMS accounts ------------------------------------------------------------------------------

    public SmsAccountRec? DefaultSms => SmsAccounts.FirstOrDefault(a => a.Dto.IsDefault);

    /// <summary>The session's SMS balance is the default account's.</summary>
    public void SyncSmsBalance() => SmsBalance = DefaultSms is { Dto.Status: "connected" } d ? (int)d.Dto.Balance : 0;

    /// <summary>
    /// Stand-in for the provider's credential check: a missing required field or a key starting with
    /// "bad"/"invalid" fails; otherwise the account connects. Its first balance is 500, or the number
    /// after ':' in the key ("key:1000"); a re-check keeps the balance.
    /// </summary>
    public void VerifySms(SmsAccountRec a)
    {
        var fields = SmsProviders.First(p => p.Key == a.Dto.Provider).Fields;
        var key = a.ApiKey ?? "";
        if (string.IsNullOrWhiteSpace(key) || (fields.Contains("apiSecret") && string.IsNullOrWhiteSpace(a.ApiSecret)))
        { a.Dto.Status = "error"; a.Dto.LastError = "بيانات الاعتماد ناقصة"; }
        else if (key.StartsWith("bad", StringComparison.OrdinalIgnoreCase) || key.StartsWith("invalid", StringComparison.OrdinalIgnoreCase))
        { a.Dto.Status = "error"; a.Dto.LastError = "بيانات الاعتماد غير صحيحة"; }
        else
        {
            if (a.Dto.Status != "connected" && a.Dto.Balance == 0)
            {
                var i = key.LastIndexOf(':');
                a.Dto.Balance = i >= 0 && int.TryParse(key[(i + 1)..], out var b) && b >= 0 ? b : 500;
            }
            a.Dto.Status = "connected"; a.Dto.LastError = null;
            a.Dto.Senders = new[] { "SCHOOL" };
        }
        if (!SmsAccounts.Any(x => x.Dto.IsDefault)) a.Dto.IsDefault = true;
        SyncSmsBalance();
    }

    public void SetDefaultSms(int id)
    {
        if (SmsAccounts.All(a => a.Dto.Id != id)) return;
        foreach (var a in SmsAccounts) a.Dto.IsDefault = a.Dto.Id == id;
        SyncSmsBalance();
    }

    public bool DeleteSms(int id)
    {
        var a = SmsAccounts.FirstOrDefault(x => x.Dto.Id == id);
        if (a == null) return false;
        SmsAccounts.Remove(a);
        if (a.Dto.IsDefault && SmsAccounts.OrderBy(x => x.CreatedAt).FirstOrDefault() is { } next) next.Dto.IsDefault = true;
        SyncSmsBalance();
        return true;
    }

    // ---- WhatsApp device stand-in -----------------------------------------------------------------

    /// <summary>Starts pairing: a code that the device page (/wa/{code}) completes within 5 minutes.</summary>
    public WhatsAppStatusDto StartWhatsAppLink(string baseUrl)
    {
        var code = NewCode(8).ToUpperInvariant();
        var url = $"{baseUrl}/wa/{code}";
        WhatsApp = new WhatsAppStatusDto
        {
            State = "pending", PairingCode = code, PairingUrl = url,
            QrPngBase64 = Convert.ToBase64String(QRCoder.PngByteQRCodeHelper.GetQRCode(url, QRCoder.QRCodeGenerator.ECCLevel.M, 8, true)),
        };
        _pairingExpires = DateTime.UtcNow.AddMinutes(5);
        return WhatsApp;
    }

    /// <summary>The device confirms the pairing code: the channel is linked to its number.</summary>
    public bool CompleteWhatsAppLink(string code, string? phone)
    {
        if (WhatsApp.State != "pending" || !string.Equals(WhatsApp.PairingCode, code, StringComparison.OrdinalIgnoreCase)
            || DateTime.UtcNow > _pairingExpires || NormalizeMobile(phone) is not { } mobile) return false;
        WhatsApp = new WhatsAppStatusDto { Linked = true, State = "linked", Phone = mobile, LinkedAt = DateTime.UtcNow };
        return true;
    }

    public void UnlinkWhatsApp() => WhatsApp = new WhatsAppStatusDto { State = "disconnected" };

    public WhatsAppStatusDto WhatsAppStatus()
    {
        if (WhatsApp.State == "pending" && DateTime.UtcNow > _pairingExpires) UnlinkWhatsApp();
        return WhatsApp;
    }

    // ---- the outbound queue -------------------------------------------------------------------------

    private static readonly Dictionary<string, string> SourceKindToKind = new()
    { ["absent"] = "absence", ["late"] = "late", ["note"] = "note", ["behavior"] = "behavior" };

    private static string NewCode(int n)
    {
        const string chars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(Enumerable.Range(0, n).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
    }

    /// <summary>SMS parts of queued SMS messages that are due and not yet sent.</summary>
    private int PendingSmsParts(DateTime now) => Outbound.Where(o => o.Channel == "sms" && o.Status is "wait" or "sending"
        && (o.ScheduledAt == null || o.ScheduledAt <= now)).Sum(o => o.Parts);

    /// <summary>
    /// Queues one message per item, all with status "wait". With <paramref name="refuse"/>, an
    /// immediate batch is refused whole (nothing stored, the reason returned) when WhatsApp is not
    /// linked, or the default SMS account is not connected or its balance doesn't cover the parts.
    /// A reply link (baseUrl/r/code) is appended to each body when asked.
    /// </summary>
    public (List<OutboundDto> Created, string? Refused) Enqueue(string channel, string kind, string? audience, IEnumerable<OutItem> items,
        DateTime? scheduledAtUtc, bool replyLink, string? sender, string? addedBy, string baseUrl, bool refuse = true)
    {
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            channel = channel == "whatsapp" ? "whatsapp" : "sms";
            var created = new List<OutboundDto>();
            var codes = new List<(string Code, OutboundDto Rec)>();
            foreach (var it in items)
            {
                var mobile = NormalizeMobile(it.Mobile);
                var student = it.StudentId is int sid ? Students.FirstOrDefault(s => s.Id == sid)
                    : (audience ?? "student") == "student" ? StudentByMobile(mobile) : null;
                var body = (it.Body ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
                string? code = null;
                if (replyLink)
                {
                    do code = NewCode(7); while (_replyCodes.ContainsKey(code));
                    body += "\n" + baseUrl.TrimEnd('/') + "/r/" + code;
                }
                var rec = new OutboundDto
                {
                    Id = NextId(), Channel = channel, Status = "wait", CreatedAt = now, ScheduledAt = scheduledAtUtc,
                    Body = body, Recipient = mobile ?? (it.Mobile ?? "").Trim(), RecipientName = it.Name ?? student?.Name,
                    StudentId = student?.Id, StudentName = student?.Name,
                    ClassName = Classes.FirstOrDefault(c => c.Id == student?.ClassId)?.Name,
                    Section = Sections.FirstOrDefault(c => c.Id == student?.SectionId)?.Name,
                    AddedBy = addedBy, Audience = audience,
                    Kind = kind == "custom" && it.SourceKind != null && SourceKindToKind.TryGetValue(it.SourceKind, out var k) ? k : kind,
                    SourceKind = it.SourceKind, SourceRecordId = it.SourceRecordId, SourceRecordDate = it.SourceRecordDate,
                    Sender = channel == "sms" ? (string.IsNullOrWhiteSpace(sender) ? DefaultSms?.Dto.Senders.FirstOrDefault() : sender) : null,
                    Parts = SmsParts(body),
                };
                created.Add(rec);
                if (code != null) codes.Add((code, rec));
            }
            if (refuse && created.Count > 0 && (scheduledAtUtc == null || scheduledAtUtc <= now))
            {
                if (channel == "whatsapp" && !WhatsApp.Linked) return (new(), "الواتساب غير مرتبط");
                if (channel == "sms")
                {
                    var acc = DefaultSms;
                    if (acc is not { Dto.Status: "connected" }) return (new(), "لا يوجد حساب رسائل قصيرة مفعّل");
                    if (created.Sum(o => o.Parts) + PendingSmsParts(now) > acc.Dto.Balance) return (new(), "الرصيد غير كافٍ");
                }
            }
            Outbound.AddRange(created);
            foreach (var (c, r) in codes) _replyCodes[c] = r.Id;
            return (created, null);
        }
    }

    /// <summary>
    /// One step of the sender (the SMS gateway and WhatsApp device stand-in): messages "sending" get
    /// their outcome — sent (the default SMS account pays its parts) or failed with the reason — and
    /// due "wait" messages become "sending". Two calls settle everything due.
    /// </summary>
    public void ProcessOutbox()
    {
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            foreach (var o in Outbound.Where(o => o.Status == "sending").ToList())
            {
                var acc = DefaultSms;
                o.Error = NormalizeMobile(o.Recipient) == null ? "رقم الجوال غير صالح"
                    : o.Channel == "whatsapp" ? (WhatsApp.Linked ? null : "الواتساب غير مرتبط")
                    : acc is not { Dto.Status: "connected" } ? "لا يوجد حساب رسائل قصيرة مفعّل"
                    : o.Parts > acc.Dto.Balance ? "الرصيد غير كافٍ" : null;
                if (o.Error != null) { o.Status = "failed"; continue; }
                if (o.Channel == "sms") { acc!.Dto.Balance -= o.Parts; SyncSmsBalance(); }
                o.Status = "sent"; o.SentAt = now;
            }
            foreach (var o in Outbound.Where(o => o.Status == "wait" && (o.ScheduledAt == null || o.ScheduledAt <= now)))
                o.Status = "sending";
        }
    }

    /// <summary>
    /// The people that recipients reach, groups expanded to their members: each active student or teacher
    /// with a valid mobile (a student's first, else the second), each mobile once.
    /// </summary>
    private IEnumerable<(StudentDto? Student, string Name, string Mobile)> Reach(IEnumerable<(string Type, int RefId)> recipients)
    {
        var seen = new HashSet<string>();
        foreach (var (type, id) in recipients.SelectMany(r => r.Type == "group"
                     ? GroupMembers.Where(m => m.GroupId == r.RefId).Select(m => (m.Type, m.RefId)).ToList()
                     : new List<(string, int)> { r }))
        {
            var st = type == "student" ? Students.FirstOrDefault(x => x.Id == id && !x.Archived) : null;
            var te = type == "teacher" ? Teachers.FirstOrDefault(x => x.Id == id && !x.Archived) : null;
            var name = st?.Name ?? te?.Name;
            var mobile = st != null ? (string.IsNullOrWhiteSpace(st.Mobile) ? st.Mobile2 : st.Mobile) : te?.Mobile;
            if (name != null && NormalizeMobile(mobile) is { } m && seen.Add(m)) yield return (st, name, m);
        }
    }

    /// <summary>Items of audience "group" name a group: each becomes one item per member, with the same body.</summary>
    public List<OutItem> ExpandGroups(IEnumerable<OutItem> items)
    {
        lock (Gate)
            return items.SelectMany(it => Groups.FirstOrDefault(g => g.Name == it.Name) is { } g
                ? Reach(new[] { ("group", g.Id) }).Select(p => new OutItem(p.Mobile, p.Name, it.Body, p.Student?.Id)).ToList()
                : new List<OutItem> { it }).ToList();
    }

    // ---- schedules --------------------------------------------------------------------------------

    private static bool DueOn(ScheduleDto s, DateTime day) => s.Frequency switch
    {
        "weekly" => (s.Weekdays ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(((int)day.DayOfWeek).ToString()),
        "dates" => (s.Dates ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        _ => true,
    };

    private static TimeSpan TimeOf(ScheduleDto s) => TimeSpan.TryParse(s.TimeOfDay, CultureInfo.InvariantCulture, out var t) ? t : TimeSpan.Zero;

    /// <summary>A schedule saved after its time of day waits for its next day.</summary>
    public void MarkScheduleSaved(ScheduleDto s, DateTime localNow)
    {
        if (localNow.TimeOfDay >= TimeOf(s)) _scheduleRuns[s.Id] = localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        else _scheduleRuns.Remove(s.Id);
    }

    /// <summary>Runs each active schedule whose day it is and whose time has come, once a day.</summary>
    public int RunDueSchedules(DateTime localNow)
    {
        lock (Gate)
        {
            var today = localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            int n = 0;
            foreach (var s in Schedules.Where(s => s.Active && DueOn(s, localNow) && localNow.TimeOfDay >= TimeOf(s)
                         && string.CompareOrdinal(_scheduleRuns.GetValueOrDefault(s.Id) ?? "", today) < 0).ToList())
            {
                _scheduleRuns[s.Id] = today;
                n += RunSchedule(s, AutoScheduleUser, localNow.Date);
            }
            return n;
        }
    }

    /// <summary>
    /// Queues a schedule's messages: for a notice (absence, late, behavior) one to each student with a
    /// record of that kind on <paramref name="day"/> not already notified; for a custom schedule one to
    /// each mobile of its recipients (groups expanded to their members, each mobile once).
    /// </summary>
    public int RunSchedule(ScheduleDto s, string addedBy, DateTime day)
    {
        lock (Gate)
        {
            var items = new List<OutItem>();
            string audience = "student";
            if (s.Kind == "custom")
            {
                foreach (var (st, name, mobile) in Reach(s.Recipients.Select(r => (r.Type, r.RefId))))
                    items.Add(new OutItem(mobile, name, Resolve(s.Body, PersonTokens(name, st, day)), st?.Id));
                var types = s.Recipients.Select(r => r.Type).Distinct().ToList();
                audience = types.Count == 1 ? types[0] : "student";
            }
            else
            {
                var sourceKind = s.Kind == "absence" ? "absent" : s.Kind;
                var notified = Outbound.Where(o => o.Status != "failed" && o.SourceKind == sourceKind && o.SourceRecordId != null)
                    .Select(o => o.SourceRecordId!.Value).ToHashSet();
                IEnumerable<(int Id, int StudentId, DateTime Date, Dictionary<string, string> Extra)> recs = s.Kind == "behavior"
                    ? Behavior.Where(b => b.Date.Date == day.Date).Select(b => (b.Id, b.StudentId, b.Date, new Dictionary<string, string>
                    {
                        ["{BehaviorDetails}"] = b.Details ?? "", ["{SchoolRole}"] = b.SchoolRole ?? "",
                        ["{Total_Alhasm}"] = ArDigits(((int)b.Deduction).ToString()), ["{Absence_Type}"] = b.BehaviorType,
                    }))
                    : Attendance.Where(a => a.Status == sourceKind && a.Date.Date == day.Date).Select(a => (a.Id, a.StudentId, a.Date, new Dictionary<string, string>
                    {
                        ["{Absence_Type}"] = a.Type ?? "", ["{Total_Alhasm}"] = ArDigits(((int)a.Degree).ToString()),
                        ["{LateMinutes}"] = ArDigits(LateMinutes(a.Notes).ToString()),
                    }));
                foreach (var r in recs.Where(r => !notified.Contains(r.Id)).ToList())
                {
                    var st = Students.FirstOrDefault(x => x.Id == r.StudentId);
                    var mobile = string.IsNullOrWhiteSpace(st?.Mobile) ? st?.Mobile2 : st.Mobile;
                    if (st == null || string.IsNullOrWhiteSpace(mobile)) continue;
                    var tokens = PersonTokens(st.Name, st, r.Date);
                    foreach (var kv in r.Extra) tokens[kv.Key] = kv.Value;
                    items.Add(new OutItem(mobile, st.Name, Resolve(s.Body, tokens), st.Id, r.Id, Day(r.Date), sourceKind));
                }
            }
            return Enqueue(s.Channel, s.Kind, audience, items, null, false, null, addedBy, "", refuse: false).Created.Count;
        }
    }

    // ---- replies ----------------------------------------------------------------------------------

    /// <summary>The message a reply-link code was sent with; null for an unknown code.</summary>
    public OutboundDto? MessageOfReplyCode(string code)
    {
        lock (Gate) return _replyCodes.TryGetValue(code, out var id) ? Outbound.FirstOrDefault(o => o.Id == id) : null;
    }

    /// <summary>A parent's answer through the reply page: linked to the message, its student and source record.</summary>
    public ReplyDto? AddLinkReply(string code, string? text, IEnumerable<(string Name, string? Type, byte[] Data)> files)
    {
        lock (Gate)
        {
            var o = MessageOfReplyCode(code);
            if (o == null) return null;
            var st = Students.FirstOrDefault(s => s.Id == o.StudentId);
            var r = new ReplyDto
            {
                Id = NextId(), Kind = "link", SenderMobile = o.Recipient, SenderName = o.RecipientName, Text = (text ?? "").Trim(),
                ReceivedAt = DateTime.UtcNow, StudentId = st?.Id, StudentName = st?.Name ?? o.StudentName,
                ClassId = st?.ClassId, SectionId = st?.SectionId, ClassName = Classes.FirstOrDefault(c => c.Id == st?.ClassId)?.Name,
                SectionName = Sections.FirstOrDefault(c => c.Id == st?.SectionId)?.Name,
                OutboundId = o.Id, SourceMessage = o.Body, SourceKind = o.SourceKind, SourceRecordId = o.SourceRecordId,
                SourceRecordDate = o.SourceRecordDate,
            };
            foreach (var f in files)
            {
                var a = new ReplyAttachmentDto { Id = NextId(), FileName = Path.GetFileName(f.Name), ContentType = f.Type, Size = f.Data.LongLength };
                ReplyFiles[a.Id] = f.Data;
                r.Attachments.Add(a);
            }
            Replies.Add(r);
            return r;
        }
    }

    // ---- Noor results -----------------------------------------------------------------------------

    /// <summary>
    /// Reads a results PDF: each page's text is searched for 10-digit numbers starting with 1 or 2; the
    /// first equal to a student's national id matches that page (the first page wins when one repeats).
    /// </summary>
    public ResultParseDto? ParseResults(byte[] pdf)
    {
        var pages = new List<string>();
        try
        {
            using var doc = PdfDocument.Open(pdf);
            foreach (var p in doc.GetPages()) pages.Add(p.Text);
        }
        catch { return null; }
        lock (Gate)
        {
            var byId = Students.Where(s => !s.Archived && !string.IsNullOrWhiteSpace(s.NationalId))
                .GroupBy(s => new string(AsciiDigits(s.NationalId!).Where(char.IsAsciiDigit).ToArray())).ToDictionary(g => g.Key, g => g.First());
            var res = new ResultParseDto { UploadToken = Guid.NewGuid().ToString("N"), Pages = pages.Count };
            var matched = new HashSet<int>();
            for (int i = 0; i < pages.Count; i++)
            {
                var st = Regex.Matches(AsciiDigits(pages[i]), @"(?<!\d)[12]\d{9}(?!\d)").Select(m => byId.GetValueOrDefault(m.Value)).FirstOrDefault(s => s != null);
                if (st == null || !matched.Add(st.Id)) continue;
                res.Students.Add(new ResultStudentDto
                {
                    StudentId = st.Id, Name = st.Name, NationalId = st.NationalId, PageNo = i + 1, Mobile = st.Mobile,
                    ClassName = Classes.FirstOrDefault(c => c.Id == st.ClassId)?.Name, Section = Sections.FirstOrDefault(c => c.Id == st.SectionId)?.Name,
                });
            }
            res.Matched = res.Students.Count;
            _resultUploads[res.UploadToken] = (pdf, pages.Count, DateTime.UtcNow);
            return res;
        }
    }

    /// <summary>
    /// Sends each student the link to their own page of an uploaded results file ({url} in the body),
    /// with the person tokens resolved and the signature under it. -1 for an unknown or expired upload.
    /// </summary>
    public (int Queued, string? Refused) SendResults(string token, string channel, string? sender, string body, string? signature,
        IEnumerable<(int StudentId, int PageNo, string? Mobile)> items, string addedBy, string baseUrl)
    {
        lock (Gate)
        {
            if (!_resultUploads.TryGetValue(token, out var up)) return (-1, "الملف غير موجود أو انتهت صلاحيته");
            using var doc = PdfDocument.Open(up.Pdf);
            var outItems = new List<OutItem>();
            foreach (var (studentId, pageNo, mobile) in items)
            {
                var st = Students.FirstOrDefault(s => s.Id == studentId);
                if (st == null || pageNo < 1 || pageNo > up.Pages) continue;
                var builder = new PdfDocumentBuilder();
                builder.AddPage(doc, pageNo);
                string code;
                do code = NewCode(8); while (_resultPages.ContainsKey(code));
                _resultPages[code] = (builder.Build(), DateTime.UtcNow);
                var text = Resolve(body.Replace("{url}", baseUrl.TrimEnd('/') + "/rs/" + code), PersonTokens(st.Name, st, DateTime.Now));
                if (!string.IsNullOrWhiteSpace(signature)) text += "\n" + signature.Trim();
                outItems.Add(new OutItem(string.IsNullOrWhiteSpace(mobile) ? st.Mobile ?? "" : mobile, st.Name, text, st.Id));
            }
            var (created, refused) = Enqueue(channel, "file", "student", outItems, null, false, sender, addedBy, baseUrl);
            return (created.Count, refused);
        }
    }

    public byte[]? ResultPage(string code) { lock (Gate) return _resultPages.TryGetValue(code, out var p) ? p.Pdf : null; }

    /// <summary>Result uploads and page files are kept 15 days.</summary>
    public void PurgeResults(DateTime utcNow)
    {
        lock (Gate)
        {
            foreach (var k in _resultUploads.Where(kv => utcNow - kv.Value.At > TimeSpan.FromDays(15)).Select(kv => kv.Key).ToList()) _resultUploads.Remove(k);
            foreach (var k in _resultPages.Where(kv => utcNow - kv.Value.At > TimeSpan.FromDays(15)).Select(kv => kv.Key).ToList()) _resultPages.Remove(k);
        }
    }
}
