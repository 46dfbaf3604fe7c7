/*
 * Writes one table of header cells plus string rows to a CSV file, an Excel workbook, a PDF, or
 * PNG page images. The PDF and PNG outputs share one QuestPDF document built by BuildPdf, so both
 * get the same layout. CSV cells go through Esc. In the workbook and PDF, every row is cut or
 * padded to the header count; CSV writes each row's cells as they are.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using Q = QuestPDF.Infrastructure;

namespace MidaLix.Services;

public static class TableExport
{
    /// <summary>
    /// The static constructor runs before any member of the class is first used, so the QuestPDF
    /// license is set before GeneratePdf or GenerateImages is called.
    /// </summary>
    static TableExport() => QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

    public static void Csv(string path, string[] headers, List<string[]> rows)
    {
        var sb = new StringBuilder();
        // The header line and each row are escaped cell by cell and joined with commas; a row's
        // cell count is not checked against the headers.
        sb.AppendLine(string.Join(",", headers.Select(Esc)));
        foreach (var r in rows) sb.AppendLine(string.Join(",", r.Select(Esc)));
        // utf-8 with BOM so Arabic shows up in Excel.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    public static void Xlsx(string path, string sheet, string[] headers, List<string[]> rows)
    {
        using var wb = new XLWorkbook();
        // A blank or whitespace sheet name falls back to "Sheet1"; any other name is cleaned by
        // Safe.
        var ws = wb.AddWorksheet(string.IsNullOrWhiteSpace(sheet) ? "Sheet1" : Safe(sheet));
        ws.RightToLeft = true;
        // ClosedXML cells are 1-based, so headers fill row 1 and data starts at row 2.
        for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        ws.Row(1).Style.Font.Bold = true;
        ws.Row(1).Style.Fill.BackgroundColor = XLColor.FromHtml("#EAF1FF");
        // Each row is padded with empty strings up to headers.Length, and any cells beyond it are
        // ignored.
        for (int rr = 0; rr < rows.Count; rr++)
            for (int cc = 0; cc < headers.Length; cc++)
                ws.Cell(rr + 2, cc + 1).Value = cc < rows[rr].Length ? rows[rr][cc] : "";
        ws.Columns().AdjustToContents();
        wb.SaveAs(path);

        static string Safe(string s)
        {
            // Swaps each of the characters Excel forbids in sheet names for a space and keeps at
            // most 31 characters, Excel's limit; e.g. "a/b:c" becomes "a b c".
            foreach (var b in "[]*/\\?:") s = s.Replace(b, ' ');
            return s.Length > 31 ? s[..31] : s;
        }
    }

    /// <summary>A4 PDF (landscape by default). Arabic-first: cells use Rubik and the
    /// reading order follows ContentFromRightToLeft.</summary>
    public static void Pdf(string path, string title, string[] headers, List<string[]> rows, PdfHeader? header = null, double[]? weights = null, bool landscape = true)
        => BuildPdf(title, headers, rows, header, weights, landscape).GeneratePdf(path);

    /// <summary>Renders the same document to a PNG image.</summary>
    public static void PdfPng(string pngPath, string title, string[] headers, List<string[]> rows, PdfHeader? header = null, double[]? weights = null, bool landscape = true)
        => BuildPdf(title, headers, rows, header, weights, landscape).GenerateImages(i => i == 0 ? pngPath
            : Path.Combine(Path.GetDirectoryName(pngPath) ?? "", Path.GetFileNameWithoutExtension(pngPath) + "_" + (i + 1) + Path.GetExtension(pngPath)));

    /// <summary>
    /// Defines a single page template, and the table flows across as many pages as the rows need.
    /// </summary>
    private static Document BuildPdf(string title, string[] headers, List<string[]> rows, PdfHeader? header, double[]? weights, bool landscape) => Document.Create(doc =>
    {
        doc.Page(page =>
        {
            page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4.Portrait());
            page.Margin(1, Q.Unit.Centimetre);
            page.ContentFromRightToLeft();
            page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Rubik"));

            // The letterhead block is drawn only when there is letterhead text or at least one
            // logo; the title is always drawn.
            page.Header().PaddingBottom(8).Column(head =>
            {
                // Letterhead (identity lines and logos) above the title.
                if (header is not null && (!string.IsNullOrWhiteSpace(header.Letterhead) || header.Logo is not null || header.MinistryLogo is not null))
                {
                    head.Item().Row(row =>
                    {
                        row.RelativeItem().AlignMiddle().Column(c =>
                        {
                            // Removing '\r' before splitting on '\n' handles both CRLF and LF
                            // text; blank lines are skipped.
                            foreach (var ln in (header!.Letterhead ?? "").Replace("\r", "").Split('\n'))
                                if (!string.IsNullOrWhiteSpace(ln)) c.Item().Text(ln.Trim()).Bold().FontSize(10).FontColor(Colors.Grey.Darken3);
                        });
                        if (header.Logo != null)
                            row.RelativeItem().AlignCenter().AlignMiddle().Height(56).Image(header.Logo).FitArea();
                        else row.RelativeItem();
                        if (header.MinistryLogo != null)
                            row.RelativeItem().AlignLeft().AlignMiddle().Height(56).Image(header.MinistryLogo).FitArea();
                        else row.RelativeItem();
                    });
                    head.Item().PaddingTop(4).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                }
                head.Item().PaddingTop(6).AlignCenter().Text(title).Bold().FontSize(15);
            });

            page.Content().Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    for (int i = 0; i < headers.Length; i++)
                    {
                        // Weights apply only when their count equals the header count, otherwise
                        // every column gets equal width; e.g. {2,1,1} makes the first column half
                        // the table width.
                        if (weights is not null && weights.Length == headers.Length)
                            cols.RelativeColumn((float)weights[i]);
                        else
                            cols.RelativeColumn();
                    }
                });

                table.Header(h =>
                {
                    foreach (var c in headers)
                        h.Cell().Background("#EAF1FF").Border(0.5f).Padding(4).Text(c).Bold();
                });

                // Cells are added row by row in header order, so short rows are padded with "" to
                // stay aligned.
                foreach (var r in rows)
                    for (int i = 0; i < headers.Length; i++)
                        table.Cell().Border(0.5f).Padding(4).Text(i < r.Length ? r[i] : "");
            });

            // Shows a fixed label, then the current page number and the total page count.
            page.Footer().AlignCenter().Text(t =>
            {
                t.Span("صفحة ");
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
        });
    });

    /// <summary>
    /// Null becomes empty. A value with a comma, quote, CR or LF is wrapped in quotes and its inner
    /// quotes are doubled; e.g. say "hi" becomes "say ""hi""".
    /// </summary>
    static string Esc(string? s)
    {
        s ??= "";
        if (s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}
