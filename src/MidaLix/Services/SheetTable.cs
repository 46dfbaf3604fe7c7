/*
 * Opens a spreadsheet or a delimited text file and reads only its first sheet, turning every cell
 * into invariant-culture text. Wholly blank rows are skipped. The first non-blank row becomes the
 * header list, and every later non-blank row is stored in Rows as read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;

namespace MidaLix.Services;

/// <summary>The first sheet of an .xls, .xlsx or .csv/.txt file: its header row and the rows under it, as text.</summary>
public class SheetTable
{
    public List<string> Headers { get; set; } = new();
    public List<string[]> Rows { get; set; } = new();

    /// <summary>Reads the file; throws when it can't be read.</summary>
    public static SheetTable Parse(string path)
    {
        // GetEncoding(1256) in the CSV branch fails unless the code-page provider is registered
        // first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // FileShare.ReadWrite lets the file be read while another program still has it open for
        // writing.
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        using var reader = ext is ".csv" or ".txt"
            ? ExcelReaderFactory.CreateCsvReader(stream, new ExcelReaderConfiguration
                { FallbackEncoding = Encoding.GetEncoding(1256), AutodetectSeparators = new[] { ',', ';', '\t' } })
            : ExcelReaderFactory.CreateReader(stream);
        var table = new SheetTable();
        while (reader.Read())
        {
            // FieldCount is taken for each row, so rows are neither padded nor cut to the header
            // count.
            var cells = new string[reader.FieldCount];
            for (int i = 0; i < cells.Length; i++) cells[i] = Cell(reader.GetValue(i));
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // Blank header cells get a numbered label from their 1-based position, so an empty
            // third header becomes label 3.
            if (table.Headers.Count == 0)
                table.Headers = cells.Select((h, i) => string.IsNullOrWhiteSpace(h) ? $"عمود {i + 1}" : h).ToList();
            else table.Rows.Add(cells);
        }
        return table;
    }

    /// <summary>
    /// Doubles print with no exponent and up to twelve decimals, so 3.0 gives "3" and 12.50 gives
    /// "12.5". Dates keep only yyyy-MM-dd.
    /// </summary>
    private static string Cell(object? v) => v switch
    {
        null => "",
        double d => d.ToString("0.############", CultureInfo.InvariantCulture),
        DateTime t => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "",
    };
}
