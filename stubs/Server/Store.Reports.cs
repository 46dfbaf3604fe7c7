// Stand-in for the school API server: the reports area's state and rules — flexible-report presets,
// letter templates, the student counts every report shares, short links (stand-in for the outside
// link shortener), electronic forms and their recipients and answers.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MidaLix.Services;

namespace MidaLix.Server;

/// <summary>A short link with, for a file link, the stored file.</summary>
public class ShortLinkRec
{
    public ShortLinkDto Link { get; set; } = new();
    public byte[]? Data { get; set; }
    public string? ContentType { get; set; }
    /// <summary>False for files parents attach through a form's fill page (kept out of the links list).</summary>
    public bool Listed { get; set; } = true;
}

/// <summary>An electronic form with its recipients (one per student, or per mobile without a student).</summary>
public class FormRec
{
    public FormDto Form { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? SentAt { get; set; }
    public List<FormRecipientRec> Recipients { get; } = new();
}

public class FormRecipientRec
{
    public string Token { get; set; } = "";
    public int? StudentId { get; set; }
    public string Name { get; set; } = "";
    public string? Mobile { get; set; }
    public bool Responded { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public Dictionary<int, string> Answers { get; set; } = new();
}

public partial class Store
{
    public readonly List<ReportPresetDto> ReportPresets = new();
    public readonly List<LetterTemplateDto> LetterTemplates = new();
    public readonly List<ShortLinkRec> ShortLinks = new();
    public readonly List<FormRec> Forms = new();

    // ---- presets and templates: saved under a name, replaced under the same name ---------------

    public int SavePreset(string name, string config)
    {
        name = name.Trim();
        var p = ReportPresets.FirstOrDefault(x => x.Name == name);
        if (p == null) ReportPresets.Add(p = new ReportPresetDto { Id = NextId(), Name = name });
        p.Config = config;
        return p.Id;
    }

    public int SaveLetterTemplate(string name, string body, bool shared)
    {
        name = name.Trim();
        var t = LetterTemplates.FirstOrDefault(x => x.Name == name);
        if (t == null) LetterTemplates.Add(t = new LetterTemplateDto { Id = NextId(), Name = name });
        t.Body = body; t.Shared = shared;
        return t.Id;
    }

    // ---- the counts every report shares --------------------------------------------------------

    /// <summary>
    /// A student's counts over records dated in [from, to] (date parts, open ends when null):
    /// absence/late/notes = records of that status; late minutes from the late records' notes;
    /// behaviour/positive = behaviour records «مخالفة»/«ايجابية»; deduction = degrees of absence
    /// and late records plus the deductions of «مخالفة» records.
    /// </summary>
    public StudentStatsDto StatsOf(int studentId, DateTime? from, DateTime? to)
    {
        bool In(DateTime d) => (from == null || d.Date >= from.Value.Date) && (to == null || d.Date <= to.Value.Date);
        var recs = Attendance.Where(r => r.StudentId == studentId && In(r.Date)).ToList();
        var beh = Behavior.Where(b => b.StudentId == studentId && In(b.Date)).ToList();
        var violations = beh.Where(b => b.BehaviorType == BehaviorViolation).ToList();
        return new StudentStatsDto
        {
            StudentId = studentId,
            Absence = recs.Count(r => r.Status == "absent"),
            Late = recs.Count(r => r.Status == "late"),
            LateMinutes = recs.Where(r => r.Status == "late").Sum(r => LateMinutes(r.Notes)),
            Notes = recs.Count(r => r.Status == "note"),
            Behavior = violations.Count,
            Positive = beh.Count(b => b.BehaviorType == BehaviorPositive),
            Deduction = (int)Math.Round(recs.Where(r => r.Status is "absent" or "late").Sum(r => r.Degree) + violations.Sum(b => b.Deduction), MidpointRounding.AwayFromZero),
        };
    }

    // ---- short links (stand-in for the outside shortener) ---------------------------------------

    /// <summary>A 7-character [A-Za-z0-9] code derived from the input; unique among the links.</summary>
    public string NewLinkToken(string seed)
    {
        for (int salt = 0; ; salt++)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed + "|" + NextId() + "|" + salt));
            var token = Base62(hash)[..7];
            if (ShortLinks.All(l => l.Link.Token != token)) return token;
        }
    }

    public static string Base62(byte[] bytes)
    {
        const string abc = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        var n = new System.Numerics.BigInteger(bytes, isUnsigned: true);
        var sb = new StringBuilder();
        while (n > 0) { sb.Append(abc[(int)(n % 62)]); n /= 62; }
        return sb.ToString().PadRight(8, '0');
    }

    /// <summary>Base64 PNG of a QR code of the text.</summary>
    public static string QrPng(string text)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        return Convert.ToBase64String(new QRCoder.PngByteQRCode(data).GetGraphic(6));
    }

    // ---- electronic forms -----------------------------------------------------------------------

    public FormSummaryDto FormSummary(FormRec f) => new()
    {
        Id = f.Form.Id, Title = f.Form.Title, Status = f.Form.Status, CreatedAt = f.CreatedAt,
        FieldCount = f.Form.Fields.Count, SentCount = f.Recipients.Count, ResponseCount = f.Recipients.Count(r => r.Responded),
    };

    /// <summary>
    /// New fields of a form: each keeps the id of an old field with the same label (else of the
    /// old field at the same position with the same type) so stored answers stay; Order = index.
    /// </summary>
    public List<FormFieldDto> AssignFieldIds(List<FormFieldDto> incoming, List<FormFieldDto> old)
    {
        var used = new HashSet<int>();
        var result = new List<FormFieldDto>();
        for (int i = 0; i < incoming.Count; i++)
        {
            var f = incoming[i];
            var match = old.FirstOrDefault(o => o.Label.Trim() == f.Label.Trim() && !used.Contains(o.Id))
                ?? (i < old.Count && old[i].Type == f.Type && !used.Contains(old[i].Id) && !incoming.Any(x => x.Label.Trim() == old[i].Label.Trim()) ? old[i] : null);
            var id = match?.Id ?? NextId();
            used.Add(id);
            result.Add(new FormFieldDto { Id = id, Label = f.Label.Trim(), Type = f.Type, Required = f.Required, Options = f.Options is { Length: > 0 } ? f.Options : null, Order = i });
        }
        return result;
    }

    /// <summary>
    /// Stores one recipient's answers (field id → raw values). Required fields must be answered and
    /// choices must be among the options; the first problem is returned, null when stored.
    /// </summary>
    public static string? SubmitAnswers(FormRec f, FormRecipientRec r, Dictionary<int, List<string>> raw)
    {
        if (f.Form.Status == "closed") return "النموذج مغلق";
        if (r.Responded && !f.Form.AllowEdit) return "سبق إرسال الردّ";
        var answers = new Dictionary<int, string>();
        foreach (var field in f.Form.Fields)
        {
            var vals = (raw.GetValueOrDefault(field.Id) ?? new()).Select(v => v.Trim()).Where(v => v != "").ToList();
            if (vals.Count == 0)
            {
                if (field.Required) return "الحقل «" + field.Label + "» مطلوب";
                continue;
            }
            var options = field.Type == "yesno" ? new[] { "نعم", "لا" } : field.Options;
            if (field.Type is "single" or "multi" or "yesno" && options is { Length: > 0 } && vals.Any(v => !options.Contains(v)))
                return "قيمة غير صحيحة في «" + field.Label + "»";
            if (field.Type != "multi" && vals.Count > 1) vals = vals.Take(1).ToList();
            answers[field.Id] = string.Join("، ", vals);
        }
        r.Answers = answers; r.Responded = true; r.SubmittedAt = DateTime.UtcNow;
        return null;
    }

    /// <summary>
    /// Per choice field (single, multi, yes/no): every option with the number of responses choosing
    /// it (each chosen option of a multi answer counts); other answers under «أخرى» when any.
    /// </summary>
    public static FormStatsDto FormStats(FormRec f)
    {
        var s = new FormStatsDto { Sent = f.Recipients.Count, Responded = f.Recipients.Count(r => r.Responded) };
        foreach (var field in f.Form.Fields.Where(x => x.Type is "single" or "multi" or "yesno").OrderBy(x => x.Order))
        {
            var options = field.Type == "yesno" ? new[] { "نعم", "لا" } : field.Options ?? Array.Empty<string>();
            var chosen = f.Recipients.Where(r => r.Responded && r.Answers.ContainsKey(field.Id))
                .SelectMany(r => field.Type == "multi" ? r.Answers[field.Id].Split("، ") : new[] { r.Answers[field.Id] }).ToList();
            var sf = new FormStatsFieldDto { Label = field.Label };
            foreach (var o in options) sf.Options.Add(new FormStatsOptionDto { Label = o, Count = chosen.Count(c => c == o) });
            var other = chosen.Count(c => !options.Contains(c));
            if (other > 0) sf.Options.Add(new FormStatsOptionDto { Label = "أخرى", Count = other });
            s.Fields.Add(sf);
        }
        return s;
    }

    /// <summary>A section name for comparing: trimmed, Arabic-Indic and Persian digits as ASCII.</summary>
    public static string SectionKey(string? s)
    {
        if (s == null) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s.Trim())
            sb.Append(ch is >= '٠' and <= '٩' ? (char)('0' + ch - '٠') : ch is >= '۰' and <= '۹' ? (char)('0' + ch - '۰') : ch);
        return sb.ToString();
    }

    public static string NewFormToken(int length = 10)
    {
        const string abc = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        return string.Concat(Enumerable.Range(0, length).Select(_ => abc[RandomNumberGenerator.GetInt32(abc.Length)]));
    }
}
