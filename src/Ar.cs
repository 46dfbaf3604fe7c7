using System.Globalization;
using System.Linq;

namespace MidaLix.Views;

/// <summary>
/// Converts Western digits to the Arabic-Indic forms used in Arabic text
/// when the UI culture is Arabic; otherwise Western digits are kept.
/// </summary>
public static class Ar
{
    // Resolved once per process: the locale only switches on restart.
    private static readonly bool ArabicDigits =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";

    /// <summary>
    /// Only 0-9 are mapped; the minus sign passes through, so -12 becomes "-١٢".
    /// </summary>
    public static string Num(int n)
        => ArabicDigits ? string.Concat(n.ToString().Select(c => c >= '0' && c <= '9'
            ? "٠١٢٣٤٥٦٧٨٩"[c - '0'] : c)) : n.ToString();

    /// <summary>Normalize any Arabic/Hindi digits in <paramref name="input"/>
    /// to Western (0-9) before persisting; spaces, dashes and underscores are
    /// dropped, other characters pass through.</summary>
    public static string Digits(string input)
    {
        // Null, empty or whitespace-only input yields "", so callers never get null back.
        if (string.IsNullOrWhiteSpace(input)) return "";
        var sb = new System.Text.StringBuilder(input.Length);
        var trimmed = input.Trim();
        foreach (char c in trimmed)
        {
            // Drop simple separators (space, dash, underscore) so
            // placeholder-style values like "____-____-___"/"____-____"
            // normalize to "" instead of being compared literally.
            if (c == ' ' || c == '-' || c == '_') continue;
            // Two digit ranges are handled: U+0660–0669 (Arabic-Indic) and U+06F0–06F9 (Extended,
            // used in Persian/Urdu); both map by offset, so "٤٢" becomes "42".
            if (c >= '٠' && c <= '٩') sb.Append((char)('0' + (c - '٠')));
            else if (c >= '۰' && c <= '۹') sb.Append((char)('0' + (c - '۰')));
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
