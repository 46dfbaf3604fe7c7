using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>
    /// One recipient for the compose window: display name + an already-normalized mobile
    /// (from <see cref="WhatsAppService.ToWhatsAppNumber"/>) + the token values to substitute
    /// into <c>{name}</c>-style template placeholders when rendering its preview.
    /// <para>
    /// Every caller builds a token dictionary via <see cref="RecipientTokens"/> (the shared
    /// <c>MessageTemplates.StudentVars</c>/<c>UserVars</c> name→key map), so catalog placeholders
    /// not curated for the UI's "token help" list still substitute correctly at send time.
    /// </para>
    /// </summary>
    public sealed class ComposeRecipient
    {
        /// <summary>
        /// Every recipient must set Name and Mobile, while Tokens and the other ids are optional.
        /// </summary>
        public required string Name { get; init; }
        /// <summary>
        /// Holds the number already normalized by the caller; the compose window uses it as given.
        /// </summary>
        public required string Mobile { get; init; }
        /// <summary>Token key → value, e.g. <c>{ "name": "...", "teacher": "..." }</c>.</summary>
        public IReadOnlyDictionary<string, string> Tokens { get; init; }
        /// <summary>
        /// The person this recipient is about, when known — e.g. the candidate's own id when
        /// from a talqeen list, or the head row's <c>student_id</c> when from a behavior
        /// student sub-table row. <see cref="ComposeView"/>'s "كل الطالب" tab uses this directly
        /// instead of a name+mobile match when present. Null-safe — callers without the id (or
        /// sources with no per-person row, e.g. a parent composed from a boy/girl view) omit it.
        /// </summary>
        public int? StudentId { get; init; }
        /// <summary>The sub-record row this item came from, if it was recorded from one
        /// (the "📤 تسجيل وإرسال" button on حفظ ورا / المراجعة / الاختبارات / المواظبة /
        /// التسميع / ثمار اليوم's add-row modal, or a specific sub-table's own recorded-sends
        /// popup). COALESCE-keyed so it re-upserts in place on resend.</summary>
        public int? SourceRecordId { get; init; }
        /// <summary>The sub-record's own date (hifz/muraja/exam/behavior) — the day-grouped
        /// "snd_*" views group by this. Null when <see cref="SourceRecordId"/> is null.</summary>
        public DateTime? SourceRecordDate { get; init; }
        /// <summary>The sub-table kind of <see cref="SourceRecordId"/> ("hifz"/"muraja"/
        /// "exam"/"behavior"); null otherwise.</summary>
        public string? SourceKind { get; init; }
    }
}
