using System;

namespace MidaLix.Services;

/// <summary>The letterhead block of an exported PDF: the school's identity lines and its two logos.</summary>
public class PdfHeader
{
    /// <summary>Identity lines, one per line.</summary>
    public string? Letterhead { get; set; }
    public byte[]? Logo { get; set; }
    public byte[]? MinistryLogo { get; set; }

    /// <summary>The image bytes of a base64 string; null when blank or not base64.</summary>
    public static byte[]? FromB64(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try { return Convert.FromBase64String(base64.Trim()); }
        catch (FormatException) { return null; }
    }
}
