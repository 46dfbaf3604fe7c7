/*
 * Builds a borderless, right-to-left modal window where the user assigns a source column from an
 * ImportSheet to each of seven student fields, previews the resulting rows and closes with the
 * ticked rows or null. Each mapping combo box starts on the sheet's guessed column. Changing any
 * of them calls Rebuild, which regenerates _rows through StudentImport.BuildRows, resolves class
 * names from the code map and redraws the list. The _building flag is shared by Rebuild, the
 * select-all handler and every row checkbox handler, so checkbox changes made from code neither
 * rewrite row state nor trigger another rebuild. The older constructor wraps ready-made rows in a
 * synthetic sheet with fixed column positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// الاستيراد الذكي: يعيّن كل عمود من الملف الخارجي إلى حقل في النظام، ثم يعاين
/// السجلات قبل إدخالها — بدون الحاجة إلى تنسيق الملف ليطابق النموذج.
/// </summary>
public class ImportPreviewDialog : Window
{
    private readonly ImportSheet _sheet;
    /// <summary>
    /// Lookups strip leading zeros from the row's code first, so a key of "3" matches row codes
    /// "3", "03" or "003".
    /// </summary>
    private readonly Dictionary<string, string> _codeMap;   // رمز الصف ← اسم الصف
    private readonly ComboBox _cName, _cId, _cMobile, _cMobile2, _cNotes, _cClass, _cSection;
    private readonly StackPanel _list = new() { Spacing = 0 };
    private readonly TextBlock _info = new() { Classes = { "sub" } };
    private readonly Button _import;
    private readonly CheckBox _selectAll;
    /// <summary>
    /// Replaced as a whole by each Rebuild; the import button and UpdateCount always read the
    /// Selected flags of whichever list is current.
    /// </summary>
    private List<StudentImportRow> _rows = new();
    private bool _building;           // يمنع إعادة الرسم أثناء بناء القائمة

    // التحديد، «#»، ثم: الاسم (بقيّة المساحة)، الهوية، الجوال، جوال آخر، الصف، الفصل، ملاحظات.
    private const string Cols = "30,32,*,95,95,95,86,46,120";

    /// <summary>توافق مع الاستدعاء القديم: يبني الورقة من صفوف جاهزة.</summary>
    public ImportPreviewDialog(string sheet, List<StudentImportRow> rows)
        : this(BuildSheetFrom(sheet, rows), new Dictionary<string, string>()) { }

    public ImportPreviewDialog(ImportSheet sheet, Dictionary<string, string> codeMap)
    {
        _sheet = sheet;
        _codeMap = codeMap;
        Title = "الاستيراد الذكي";
        Width = 860; Height = 720;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None; // بلا شريط ويندوز افتراضي — العنوان داخل البطاقة

        // Children are added in dock order: header and footer claim their edges first, so the
        // undocked preview card added last fills whatever height remains.
        var root = new DockPanel { Margin = new Thickness(18, 16) };

        var head = new StackPanel { Spacing = 2 };
        DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(new TextBlock { Text = "الاستيراد الذكي — مطابقة الأعمدة", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        head.Children.Add(new TextBlock { Text = $"المصدر: {sheet.SheetName} — اختر العمود المقابل لكل حقل، ثم عاين وحدّد ما تريد استيراده.", FontSize = 13.5, Foreground = Tok("TextMuted") });
        root.Children.Add(head);

        // شريط الأزرار والإجراءات السفلية
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);

        var selectAll = Ui.LabeledCheck("تحديد الكل", true, out _selectAll);
        Grid.SetColumn(selectAll, 0);
        footer.Children.Add(selectAll);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(actions, 2);
        _import = new Button { Classes = { "primary" }, Height = 44, Content = "" };
        // The result is a new list holding only the ticked rows of the current _rows; Cancel and
        // Escape return null instead, which lets the caller tell an empty selection from a
        // cancellation.
        _import.Click += (_, _) => Close(_rows.Where(r => r.Selected).ToList());
        var cancel = new Button { Classes = { "secondary" }, Height = 44, Content = "إلغاء" };
        cancel.Click += (_, _) => Close(null);
        actions.Children.Add(_import);
        actions.Children.Add(cancel);
        footer.Children.Add(actions);
        root.Children.Add(footer);

        // خريطة الأعمدة: توجد الأعمدة في الملفات بترتيب غير موحّد، فنطابق كل حقل إلى عمود المصدر.
        _cName = MapCombo(sheet.GuessName);
        _cId = MapCombo(sheet.GuessNationalId);
        _cMobile = MapCombo(sheet.GuessMobile);
        _cMobile2 = MapCombo(sheet.GuessMobile2);
        _cNotes = MapCombo(sheet.GuessNotes);
        _cClass = MapCombo(sheet.GuessClass);
        _cSection = MapCombo(sheet.GuessSection);
        // Columns 1 and 3 and rows 1 and 3 are fixed-size gutters; fields are placed only at even
        // indices.
        var mapGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*"), RowDefinitions = new RowDefinitions("Auto,8,Auto,8,Auto") };
        Place(mapGrid, 0, 0, "الاسم *", _cName);
        Place(mapGrid, 0, 2, "رقم الهوية", _cId);
        Place(mapGrid, 0, 4, "رقم الجوال", _cMobile);
        Place(mapGrid, 2, 0, "جوال آخر", _cMobile2);
        Place(mapGrid, 2, 2, "ملاحظات", _cNotes);
        Place(mapGrid, 2, 4, "الصف", _cClass);
        Place(mapGrid, 4, 0, "الفصل", _cSection);

        var mapCard = new Border { Background = Tok("InputBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12), Child = mapGrid };
        DockPanel.SetDock(mapCard, Dock.Top);
        mapCard.Margin = new Thickness(0, 12, 0, 0);
        root.Children.Add(mapCard);

        // عدّاد السجلات
        _info.Margin = new Thickness(2, 10, 0, 6);
        DockPanel.SetDock(_info, Dock.Top);
        root.Children.Add(_info);

        var content = new StackPanel { Spacing = 0 };
        content.Children.Add(HeaderRow());
        // Only the data rows scroll; the header row sits outside the ScrollViewer and stays
        // visible.
        content.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 330 });

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Padding = new Thickness(6),
            Child = content
        };
        // Added last with no dock set, so DockPanel's last-child fill gives this card the space
        // between the counter and the footer.
        root.Children.Add(card);

        // Select all overwrites every row's tick and then updates each row's checkbox, so individual
        // ticks made before are lost.
        _selectAll.IsCheckedChanged += (_, _) =>
        {
            if (_building) return;
            var v = _selectAll.IsChecked == true;
            // While the flag is set, each row checkbox handler returns early, so the loops below
            // trigger no per-row UpdateCount; a single call follows at the end.
            _building = true;
            foreach (var r in _rows) r.Selected = v;
            // Reaches the row checkboxes through the structure DataRow builds: each list child is
            // a Border whose Child is the row Grid.
            foreach (var b in _list.Children.OfType<Border>())
                if (b.Child is Grid g)
                    foreach (var c in g.Children.OfType<CheckBox>()) c.IsChecked = v;
            _building = false;
            UpdateCount();
        };

        // The first build runs only after _import, _info and _list exist, because Rebuild writes
        // to all three.
        Rebuild();

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(null); };
        // The window itself is transparent and undecorated, so this rounded, shadowed frame forms
        // the visible edge; its 16-pixel margin leaves room for the shadow to draw.
        var frame = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = root
        };
        Content = frame;
    }

    /// <summary>
    /// Falls back to gray when the resource key is absent or the resource is not a brush; it needs
    /// a running Application.
    /// </summary>
    private static IBrush Tok(string k) => Avalonia.Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Item 0 means ignore (Tag -1). Every other item's Tag holds the column's Index, not its list
    /// position. For example, with column indexes 0, 2 and 5 and a guess of 5, the loop matches at
    /// i = 2, giving selIdx = 3. If no column matches the guess, ignore stays selected.
    /// </summary>
    private ComboBox MapCombo(int guess)
    {
        var c = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 44,
            CornerRadius = new CornerRadius(10),
            FontSize = 13.5,
            Background = Tok("InputBg"),
            BorderBrush = Tok("InputBorder"),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        c.Items.Add(new ComboBoxItem { Content = "— تجاهل —", Tag = -1 });
        int selIdx = 0;
        for (int i = 0; i < _sheet.Columns.Count; i++)
        {
            var col = _sheet.Columns[i];
            c.Items.Add(new ComboBoxItem { Content = ColLabel(col), Tag = col.Index });
            if (col.Index == guess) selIdx = i + 1;   // +1 بسبب «تجاهل»
        }
        // SelectedIndex is set before SelectionChanged is subscribed, so the initial choice
        // triggers no Rebuild.
        c.SelectedIndex = selIdx;
        // After construction, every change of mapping rebuilds all rows, which drops any ticks the
        // user made by hand.
        c.SelectionChanged += (_, _) => { if (!_building) Rebuild(); };
        return c;
    }

    /// <summary>
    /// عنوان العمود + عيّنة من أول قيمة غير فارغة تحته. بعض الملفات بلا عناوين أصلًا،
    /// فلا تُعرَف أعمدتها إلا بالقيم.
    /// </summary>
    private string ColLabel(ImportColumn col)
    {
        // A headerless column is labelled by its 1-based position, so Index 0 reads as column 1.
        var head = string.IsNullOrWhiteSpace(col.Header) ? "العمود " + Ar.Num(col.Index + 1) : col.Header;
        // Scans rows in order for the first non-blank cell; when the column is blank throughout,
        // the label is the header alone.
        var sample = _sheet.Rows.Select(r => _sheet.Cell(r, col.Index)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        if (!string.IsNullOrWhiteSpace(sample))
        {
            sample = sample.Trim();
            // A 20-character sample shows its first 16 characters followed by an ellipsis.
            if (sample.Length > 16) sample = sample[..16] + "…";
            head += "  ·  " + sample;
        }
        return head;
    }

    private static void Place(Grid g, int row, int col, string label, ComboBox cb)
    {
        var sp = new StackPanel { Spacing = 4 };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        sp.Children.Add(cb);
        Grid.SetRow(sp, row); Grid.SetColumn(sp, col);
        g.Children.Add(sp);
    }

    /// <summary>
    /// Yields the column index stored in the item's Tag, or -1 for ignore or when nothing is
    /// selected.
    /// </summary>
    private static int Sel(ComboBox cb) => (cb.SelectedItem as ComboBoxItem)?.Tag is int v ? v : -1;

    private void Rebuild()
    {
        // The flag stays set for the whole rebuild, so the new checkboxes being created, and the
        // select-all box, don't react until the list is complete.
        _building = true;
        var nameCol = Sel(_cName);
        _rows = StudentImport.BuildRows(_sheet, nameCol, Sel(_cId), Sel(_cMobile), Sel(_cMobile2), Sel(_cNotes), Sel(_cClass), Sel(_cSection));

        // أسماء الصفوف من خريطة الرموز — لا يرى المستخدم إلا: أول أول، ثاني ثانوي، ...
        foreach (var r in _rows)
        {
            // Example: "03" becomes "3" and is looked up. A match gives the mapped name, a miss
            // shows the raw "03", and a blank code gives null. "000" trims to empty, skips the
            // lookup and keeps "000".
            var code = (r.ClassCode ?? "").TrimStart('0');
            r.ClassName = (code.Length > 0 && _codeMap.TryGetValue(code, out var n)) ? n
                        : (string.IsNullOrWhiteSpace(r.ClassCode) ? null : r.ClassCode);
        }

        _list.Children.Clear();
        int i = 1;
        foreach (var row in _rows)
        {
            var cb = new CheckBox { IsChecked = row.Selected, VerticalAlignment = VerticalAlignment.Center };
            var r2 = row;
            cb.IsCheckedChanged += (_, _) =>
            {
                if (_building) return;
                r2.Selected = cb.IsChecked == true;
                UpdateCount();
            };
            // Display numbering starts at 1 and follows the order of _rows.
            _list.Children.Add(DataRow(cb, i++, row));
        }

        var mapped = nameCol >= 0;
        // Import requires a mapped name column and at least one built row; how many rows are
        // ticked does not affect this.
        _import.IsEnabled = mapped && _rows.Count > 0;
        _info.Text = !mapped ? "اختر عمود «الاسم» لبدء الاستيراد." : $"عدد السجلات: {Ar.Num(_rows.Count)}.";
        _info.Foreground = mapped ? Tok("TextSecondary") : Tok("WarnIcon");
        _building = false;
        // Called after the flag is cleared so the button label counts the Selected flags of the
        // freshly built rows.
        UpdateCount();
    }

    private void UpdateCount()
    {
        var n = _rows.Count(r => r.Selected);
        _import.Content = $"✓  استيراد ({Ar.Num(n)})";
    }

    private static Border HeaderRow()
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Margin = new Thickness(6, 8) };
        void H(int c, string t)
        {
            var tb = new TextBlock { Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextMuted"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(tb, c);
            g.Children.Add(tb);
        }
        // Column 0 has an empty header because it sits above the row checkboxes.
        H(0, "");
        H(1, "#");
        H(2, "الاسم");
        H(3, "الهوية");
        H(4, "الجوال");
        H(5, "جوال آخر");
        H(6, "الصف");
        H(7, "الفصل");
        H(8, "ملاحظات");
        return new Border { Background = Tok("TableHeaderBg"), CornerRadius = new CornerRadius(8), Child = g };
    }

    private static Control DataRow(CheckBox cb, int idx, StudentImportRow row)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(Cols), Margin = new Thickness(6, 5) };
        Grid.SetColumn(cb, 0); g.Children.Add(cb);

        void Cell(int c, string t, IBrush? color)
        {
            var tb = new TextBlock { Text = t, FontSize = 13, Foreground = color, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.NoWrap, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            // لا تُقتطع القيمة بصمت: تُعرض القيمة الكاملة عند التحويم.
            if (!string.IsNullOrWhiteSpace(t) && t != "—") ToolTip.SetTip(tb, t);
            Grid.SetColumn(tb, c); g.Children.Add(tb);
        }
        Cell(1, Ar.Num(idx), Tok("TextFaint"));
        // The name wraps instead of trimming with an ellipsis, so a long name makes its row taller
        // rather than being cut off.
        var name = new TextBlock { Text = row.Name, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        Grid.SetColumn(name, 2); g.Children.Add(name);

        Cell(3, M(row.NationalId), Tok("TextSecondary"));
        Cell(4, M(row.Mobile), Tok("TextSecondary"));
        Cell(5, M(row.Mobile2), Tok("TextSecondary"));
        Cell(6, M(row.ClassName), Tok("TextSecondary"));
        Cell(7, M(row.Section), Tok("TextSecondary"));
        Cell(8, M(row.Notes), Tok("TextSecondary"));

        return new Border { BorderBrush = Tok("RowDivider"), BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
    }

    /// <summary>القيمة كما هي، أو «—» إن كانت فارغة.</summary>
    internal static string M(string? v) => string.IsNullOrWhiteSpace(v) ? "—" : v;

    /// <summary>توليد ورقة قياسية من صفوف جاهزة (لاستدعاء الواجهة القديم).</summary>
    private static ImportSheet BuildSheetFrom(string sheetName, List<StudentImportRow> rows)
    {
        // Guesses 0 to 6 follow the order of the headers and row arrays below, so each field
        // initially maps to its own column.
        var s = new ImportSheet
        {
            SheetName = sheetName,
            GuessName = 0, GuessNationalId = 1, GuessMobile = 2, GuessMobile2 = 3,
            GuessNotes = 4, GuessClass = 5, GuessSection = 6
        };
        string[] headers = { "الاسم", "الهوية", "الجوال", "جوال آخر", "ملاحظات", "الصف", "الفصل" };
        for (int i = 0; i < headers.Length; i++) s.Columns.Add(new ImportColumn { Index = i, Header = headers[i] });
        foreach (var r in rows)
            s.Rows.Add(new[] { r.Name, r.NationalId, r.Mobile, r.Mobile2, r.Notes, r.ClassName ?? r.ClassCode, r.Section });
        return s;
    }
}
