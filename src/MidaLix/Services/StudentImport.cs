using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;
using MidaLix.Views;

namespace MidaLix.Services;

/// <summary>One source column of an imported sheet.</summary>
public class ImportColumn
{
    /// <summary>0-based index of the column in each row.</summary>
    public int Index { get; set; }
    public string? Header { get; set; }
}

/// <summary>A sheet read for import: its columns, its data rows and the guessed column of each field (-1 = none).</summary>
public class ImportSheet
{
    public string SheetName { get; set; } = "";
    public List<ImportColumn> Columns { get; } = new();
    public List<string?[]> Rows { get; } = new();
    public int GuessName { get; set; } = -1;
    public int GuessNationalId { get; set; } = -1;
    public int GuessMobile { get; set; } = -1;
    public int GuessMobile2 { get; set; } = -1;
    public int GuessNotes { get; set; } = -1;
    public int GuessClass { get; set; } = -1;
    public int GuessSection { get; set; } = -1;

    public bool HasData => Rows.Count > 0;

    public string? Cell(string?[] row, int index) => index >= 0 && index < row.Length ? row[index] : null;
}

/// <summary>A student as read from a sheet, before it is sent to the server.</summary>
public class StudentImportRow
{
    public string Name { get; set; } = "";
    public string? NationalId { get; set; }
    public string? Mobile { get; set; }
    public string? Mobile2 { get; set; }
    public string? Notes { get; set; }
    /// <summary>The class cell as read (often a class code).</summary>
    public string? ClassCode { get; set; }
    /// <summary>The class name the code stands for (filled by the preview from the server's code table).</summary>
    public string? ClassName { get; set; }
    public string? Section { get; set; }
    public bool Selected { get; set; } = true;
}

/// <summary>Reads student sheets (.xls, .xlsx, .csv, .txt) and turns their rows into import rows.</summary>
public static class StudentImport
{
    static StudentImport() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Reads the first sheet that has data; throws when the file can't be read.</summary>
    public static ImportSheet ParseSheet(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ext is ".csv" or ".txt"
            ? ExcelReaderFactory.CreateCsvReader(stream, new ExcelReaderConfiguration
              { FallbackEncoding = Encoding.GetEncoding(1256), AutodetectSeparators = new[] { ',', ';', '\t', '|' } })
            : ExcelReaderFactory.CreateReader(stream);
        var sheet = new ImportSheet();
        do
        {
            var rows = new List<string?[]>();
            while (reader.Read())
            {
                var cells = new string?[reader.FieldCount];
                for (int i = 0; i < cells.Length; i++) cells[i] = Text(reader.GetValue(i));
                rows.Add(cells);
            }
            rows.RemoveAll(r => r.All(string.IsNullOrWhiteSpace));
            if (rows.Count == 0) continue;
            sheet.SheetName = string.IsNullOrWhiteSpace(reader.Name) ? Path.GetFileNameWithoutExtension(path) : reader.Name;
            Fill(sheet, rows);
            break;
        } while (reader.NextResult());
        return sheet;
    }

    private static string? Text(object? v) => v switch
    {
        null => null,
        DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        double x => x.ToString("0.##########", CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim(),
    };

    /// <summary>The header row is the one among the first ten with the most known header words; rows after it are data.</summary>
    private static void Fill(ImportSheet sheet, List<string?[]> rows)
    {
        int width = rows.Max(r => r.Length);
        int head = -1, best = 0;
        for (int i = 0; i < Math.Min(10, rows.Count); i++)
        {
            int score = rows[i].Count(c => Field(c) != null);
            if (score > best) { best = score; head = i; }
        }
        for (int i = 0; i < width; i++)
            sheet.Columns.Add(new ImportColumn { Index = i, Header = head >= 0 ? sheet.Cell(rows[head], i) : null });
        sheet.Rows.AddRange(rows.Skip(head + 1));

        var used = new HashSet<int>();
        int Pick(Func<string, bool> ok)
        {
            var col = sheet.Columns.FirstOrDefault(c => !used.Contains(c.Index) && c.Header is { } h && ok(h));
            if (col == null) return -1;
            used.Add(col.Index);
            return col.Index;
        }
        sheet.GuessNationalId = Pick(h => Field(h) == "id");
        sheet.GuessMobile = Pick(h => Field(h) == "mobile" && !IsSecond(h));
        sheet.GuessMobile2 = Pick(h => Field(h) == "mobile");
        sheet.GuessNotes = Pick(h => Field(h) == "notes");
        sheet.GuessClass = Pick(h => Field(h) == "class");
        sheet.GuessSection = Pick(h => Field(h) == "section");
        sheet.GuessName = Pick(h => Field(h) == "name");
        // Without a header word, the columns' contents tell: ten digits from 1/2 = id, 05… = mobile, words = name.
        if (sheet.GuessNationalId < 0) sheet.GuessNationalId = PickByContent(sheet, used, v => Ar.Digits(v) is { Length: 10 } d && d[0] is '1' or '2');
        if (sheet.GuessMobile < 0) sheet.GuessMobile = PickByContent(sheet, used, v => Mobile(v) is { Length: 10 } m && m.StartsWith("05"));
        if (sheet.GuessName < 0) sheet.GuessName = PickByContent(sheet, used, v => v.Trim().Contains(' ') && !v.Any(char.IsDigit));
    }

    private static int PickByContent(ImportSheet sheet, HashSet<int> used, Func<string, bool> ok)
    {
        foreach (var col in sheet.Columns)
        {
            if (used.Contains(col.Index)) continue;
            var values = sheet.Rows.Select(r => sheet.Cell(r, col.Index)).Where(v => !string.IsNullOrWhiteSpace(v)).Take(50).ToList();
            if (values.Count > 0 && values.Count(v => ok(v!)) * 2 > values.Count) { used.Add(col.Index); return col.Index; }
        }
        return -1;
    }

    /// <summary>The field a header names: id, mobile, notes, class, section or name; null for none.</summary>
    private static string? Field(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;
        var h = header.Trim().ToLowerInvariant();
        if (h.Contains("هوية") || h.Contains("هويه") || h.Contains("السجل المدني") || h.Contains("سجل مدني") || h.Contains("الإقامة") || h.Contains("national")) return "id";
        if (h.Contains("جوال") || h.Contains("هاتف") || h.Contains("موبايل") || h.Contains("mobile") || h.Contains("phone")) return "mobile";
        if (h.Contains("ملاحظ") || h.Contains("note")) return "notes";
        if (h.Contains("الصف") || h == "صف" || h.StartsWith("صف ") || h.Contains("class") || h.Contains("grade")) return "class";
        if (h.Contains("الفصل") || h == "فصل" || h.StartsWith("فصل ") || h.Contains("شعبة") || h.Contains("section")) return "section";
        if ((h.Contains("اسم") || h.Contains("name") || h.Contains("الطالب")) && !h.Contains("ولي") && !h.Contains("مستخدم") && !h.Contains("مدرسة")) return "name";
        return null;
    }

    private static bool IsSecond(string header) =>
        new[] { "آخر", "اخر", "ثاني", "إضافي", "اضافي", "2", "٢" }.Any(header.Contains);

    /// <summary>One row per non-empty sheet row, with the mapped columns (-1 = not mapped).</summary>
    public static List<StudentImportRow> BuildRows(ImportSheet sheet, int nameCol, int idCol, int mobileCol, int mobile2Col, int notesCol, int classCol, int sectionCol)
    {
        string? Get(string?[] r, int c) => sheet.Cell(r, c) is { } v && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        var list = new List<StudentImportRow>();
        foreach (var r in sheet.Rows)
        {
            if (r.All(string.IsNullOrWhiteSpace)) continue;
            list.Add(new StudentImportRow
            {
                Name = Get(r, nameCol) ?? "",
                NationalId = Get(r, idCol) is { } id ? Ar.Digits(id) : null,
                Mobile = Mobile(Get(r, mobileCol)),
                Mobile2 = Mobile(Get(r, mobile2Col)),
                Notes = Get(r, notesCol),
                ClassCode = Get(r, classCol),
                Section = Get(r, sectionCol),
            });
        }
        return list;
    }

    /// <summary>Saudi mobiles as 05xxxxxxxx (from +9665…, 009665…, 9665… or 5… without its zero); others as their digits.</summary>
    private static string? Mobile(string? v)
    {
        if (v == null) return null;
        var d = Ar.Digits(v).TrimStart('+');
        if (d.StartsWith("00966")) d = d[5..];
        else if (d.StartsWith("966") && d.Length == 12) d = d[3..];
        if (d.Length == 9 && d[0] == '5') d = "0" + d;
        return d.Length == 0 ? null : d;
    }
}
