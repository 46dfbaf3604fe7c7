/*
 * Tests the TableExport writers for xlsx, CSV and PDF on one small table of Arabic rows, and the
 * Hijri date and Arabic digit helpers in Ui and Ar. xUnit makes a new instance for each test, so
 * each export gets its own temporary folder, which Dispose deletes.
 */
using System.Text;
using ClosedXML.Excel;
using MidaLix.Services;
using MidaLix.Views;
using UglyToad.PdfPig;
using Xunit;

namespace MidaLix.Tests;

public class CoreTests : IDisposable
{
    private static readonly string[] Headers = { "م", "اسم الطالب", "الصف" };
    /// <summary>
    /// The second name holds double quotes, so the CSV writer has to quote that cell and double
    /// them.
    /// </summary>
    private static readonly List<string[]> Rows = new()
    {
        new[] { "١", "أحمد محمد العتيبي", "الأول الابتدائي" },
        new[] { "٢", "خالد، بن \"علي\"", "الثاني المتوسط" },
    };
    /// <summary>
    /// Each test instance creates its own folder, so files from different tests never clash.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("midalix-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Xlsx_holds_the_header_and_rows_right_to_left()
    {
        var path = Path.Combine(_dir, "t.xlsx");
        TableExport.Xlsx(path, "الطلاب", Headers, Rows);
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet("الطلاب");
        Assert.True(ws.RightToLeft);
        Assert.Equal(Headers, Enumerable.Range(1, 3).Select(c => ws.Cell(1, c).GetString()));
        for (int r = 0; r < Rows.Count; r++)
            Assert.Equal(Rows[r], Enumerable.Range(1, 3).Select(c => ws.Cell(r + 2, c).GetString()));
    }

    [Fact]
    public void Csv_is_utf8_with_bom_and_quotes_cells_with_commas_and_quotes()
    {
        var path = Path.Combine(_dir, "t.csv");
        TableExport.Csv(path, Headers, Rows);
        var bytes = File.ReadAllBytes(path);
        // The file must start with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // Inner quotes are doubled and the whole cell is wrapped in quotes.
        Assert.Equal(new[] { "م,اسم الطالب,الصف", "١,أحمد محمد العتيبي,الأول الابتدائي", "٢,\"خالد، بن \"\"علي\"\"\",الثاني المتوسط" },
            File.ReadAllLines(path, Encoding.UTF8));
    }

    [Fact]
    public void Pdf_draws_the_title_and_rows_in_arabic()
    {
        var path = Path.Combine(_dir, "t.pdf");
        TableExport.Pdf(path, "كشف الطلاب", Headers, Rows);
        using var pdf = PdfDocument.Open(path);
        // Glyphs are drawn right to left: read each line's letters from the right edge.
        var text = string.Join("\n", pdf.GetPages().SelectMany(p => p.Letters
            .GroupBy(l => Math.Round(l.StartBaseLine.Y)).OrderByDescending(g => g.Key)
            .Select(g => string.Concat(g.OrderByDescending(l => l.StartBaseLine.X).Select(l => l.Value)))));
        foreach (var cell in Rows.SelectMany(r => r).Concat(Headers).Append("كشف الطلاب"))
            Assert.Contains(cell, text);
    }

    [Fact]
    public void Hijri_dates_follow_umm_al_qura_both_ways()
    {
        // 26 June 2025 is 1/1/1447, and FromHijri maps it back with any time of day kept.
        Assert.Equal((1447, 1, 1), Ui.HijriParts(new DateTime(2025, 6, 26)));
        Assert.Equal((1446, 9, 1), Ui.HijriParts(new DateTime(2025, 3, 1)));
        Assert.Equal(new DateTime(2025, 6, 26), Ui.FromHijri(1447, 1, 1));
        Assert.Equal(new DateTime(2025, 6, 26, 14, 30, 0), Ui.FromHijri(1447, 1, 1, 14, 30));
        // A day past the month's end is clamped to its last day.
        Assert.Equal(Ui.FromHijri(1447, 1, Ui.HijriDaysInMonth(1447, 1)), Ui.FromHijri(1447, 1, 30));
        // Zero-padded year/month/day in Arabic-Indic digits.
        Assert.Equal("١٤٤٧/٠١/٠١", Ui.HijriDate(new DateTime(2025, 6, 26)));
    }

    [Fact]
    public void Ar_writes_arabic_indic_digits_and_reads_both_digit_sets_back()
    {
        Assert.Equal("١٢٠", Ar.Num(120));
        Assert.Equal("-٥", Ar.Num(-5));
        // Both Arabic-Indic and Eastern Arabic-Indic digits come back as ASCII, and spaces and
        // dashes are dropped.
        Assert.Equal("0551234567", Ar.Digits(" ٠٥٥-١٢٣ ۴۵۶۷ "));
        Assert.Equal("", Ar.Digits("____-____"));
    }
}
