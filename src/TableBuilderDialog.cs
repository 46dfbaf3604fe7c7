/*
 * A modal dialog that lets the user lay out a table and returns it as text. The two combo boxes
 * set the grid size, and the build button, plus one call at the end of the constructor, rebuilds a
 * matrix of text boxes. On confirm, BuildBlock reads that matrix into pipe-separated lines inside
 * [table] and [/table] markers, and the dialog closes with that string. Cancel and Escape close it
 * with null instead. While the dialog is open, a scrim is attached to the owner window and
 * disposed when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;

namespace MidaLix.Views;

/// <summary>
/// Visual table builder: pick rows/columns, type into the grid, and it
/// returns a [table]…[/table] block (pipe-delimited) for letters.
/// </summary>
public class TableBuilderDialog : FormDialog
{
    /// <summary>
    /// The combo boxes hold only the chosen counts, and BuildGrid turns their selected indices back
    /// into numbers.
    /// </summary>
    private readonly ComboBox _cols, _rows;
    private readonly Grid _grid;
    /// <summary>
    /// Starts empty so BuildBlock always has an array to read. After BuildGrid it holds one box per
    /// cell, indexed [row, column].
    /// </summary>
    private TextBox[,] _cells = new TextBox[0, 0];
    /// <summary>
    /// Holds the scrim attached in Opened, so that Closed can dispose it.
    /// </summary>
    private IDisposable? _scrim;

    public TableBuilderDialog()
    {
        Title = "بنّاء جدول";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = true;
        MinWidth = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        WindowDecorations = WindowDecorations.None;

        var root = new StackPanel { Margin = new Thickness(20, 16), Spacing = 12 };
        root.Children.Add(new TextBlock { Text = "بنّاء جدول داخل الخطاب", FontSize = 19,
            FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        root.Children.Add(new TextBlock
        {
            Text = "أول صف يُعدّ رأس الجدول. يمكنك إدراج متغيّرات مثل {FullName} داخل الخلايا.",
            FontSize = 13.5, Foreground = Tok("TextMuted"), TextWrapping = TextWrapping.Wrap
        });

        // Column choices run from 1 to 6, starting at 2, and row choices from 2 to 15, starting at
        // 3. Because the row minimum is 2, a table always has a header row plus at least one body
        // row.
        _cols = Num(1, 6, 2);
        _rows = Num(2, 15, 3);
        // Columns 1 and 3 are fixed 10-pixel gaps, so the two fields and the button sit in columns
        // 0, 2 and 4.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*,10,Auto") };
        Put(grid, 0, Field("عدد الأعمدة", _cols));
        Put(grid, 2, Field("عدد الصفوف (مع الرأس)", _rows));
        var make = new Button { Content = IconLabel(Material.Icons.MaterialIconKind.GridLarge, "إنشاء الشبكة",
            Brushes.White, 16), Classes = { "primary" }, Height = 44,
            VerticalAlignment = VerticalAlignment.Bottom, Padding = new Thickness(14, 0) };
        make.Click += (_, _) => BuildGrid();
        Put(grid, 4, new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { make } });
        root.Children.Add(grid);

        _grid = new Grid();
        root.Children.Add(new Border
        {
            Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10), Child = _grid
        });

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0) };
        var cancel = new Button { Content = "إلغاء", Classes = { "secondary" }, Height = 44,
            Padding = new Thickness(20, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close(null);
        var ok = new Button { Content = IconLabel(Material.Icons.MaterialIconKind.TableLarge, "إدراج الجدول",
            Brushes.White, 16), Classes = { "primary" },
            Height = 44, Padding = new Thickness(22, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        // The dialog's result is the finished block. Cancel and Escape return null, which lets the
        // caller tell the two apart.
        ok.Click += (_, _) => Close(BuildBlock());
        bar.Children.Add(cancel); bar.Children.Add(ok);
        root.Children.Add(bar);

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(null); };

        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Margin = new Thickness(16), ClipToBounds = true,
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = new ScrollViewer { Content = root }
        };

        // The scrim is attached only when the owner is a Window. Closed clears the field after
        // disposing it, so a second Closed event does nothing.
        Opened += (_, _) => { if (Owner is Window o) _scrim = Modal.AttachScrim(o); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
        // Builds the initial grid from the default selections, which is 2 columns by 3 rows.
        BuildGrid();
    }

    /// <summary>
    /// Throws away every existing cell and rebuilds the grid, so any text already typed is lost
    /// when the user presses the build button.
    /// </summary>
    private void BuildGrid()
    {
        // Each offset undoes the starting value of its combo box. For example, a column index of 1
        // gives 2 columns, and a row index of 1 gives 3 rows.
        int cols = _cols.SelectedIndex + 1, rows = _rows.SelectedIndex + 2;
        _grid.Children.Clear();
        // The definitions are built as strings; for 3 columns the string is "*,*,*", which gives
        // equal widths.
        _grid.ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", cols)));
        _grid.RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", rows)));
        _cells = new TextBox[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var tb = new TextBox
                {
                    Margin = new Thickness(2), FontSize = 12.5, CornerRadius = new CornerRadius(8),
                    Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Watermark = r == 0 ? "رأس" : ""
                };
                // Row 0 is the header row, so it alone gets bold text and the header watermark.
                if (r == 0) tb.FontWeight = FontWeight.Bold;
                _cells[r, c] = tb;
                Grid.SetRow(tb, r); Grid.SetColumn(tb, c);
                _grid.Children.Add(tb);
            }
    }

    /// <summary>
    /// Each row becomes one line of cell texts joined by "|". For example, a row holding "Name",
    /// "a|b" and an empty cell becomes "Name|a/b|".
    /// </summary>
    private string BuildBlock()
    {
        int rows = _cells.GetLength(0), cols = _cells.GetLength(1);
        var lines = new List<string>();
        for (int r = 0; r < rows; r++)
        {
            var parts = new string[cols];
            for (int c = 0; c < cols; c++)
                parts[c] = (_cells[r, c].Text ?? "").Replace("|", "/").Trim();
            lines.Add(string.Join("|", parts));
        }
        // The newlines around the markers keep the block on lines of its own wherever it is
        // inserted.
        return "\n[table]\n" + string.Join("\n", lines) + "\n[/table]\n";
    }

    private static ComboBox Num(int from, int to, int sel)
    {
        var cb = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44,
            CornerRadius = new CornerRadius(10), Background = Tok("InputBg"),
            BorderBrush = Tok("InputBorder"), FontSize = 13.5,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        for (int i = from; i <= to; i++) cb.Items.Add(new ComboBoxItem { Content = Ar.Num(i) });
        // Turns the starting value into an index: Num(2, 15, 3) selects index 1.
        cb.SelectedIndex = sel - from;
        return cb;
    }

    /// <summary>
    /// Returns gray when the resource is missing or is not a brush.
    /// </summary>
    private static IBrush Tok(string k) =>
        Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;
    private static void Put(Grid g, int col, Control c) { Grid.SetColumn(c, col); g.Children.Add(c); }

    private static Control Field(string label, Control control) =>
        new StackPanel { Spacing = 4, Children =
        {
            new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = Tok("TextSecondary") },
            control
        }};

    private static StackPanel IconLabel(Material.Icons.MaterialIconKind kind, string text, IBrush fg, double size = 16) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Material.Icons.Avalonia.MaterialIcon
                    { Kind = kind, Width = size, Height = size, Foreground = fg,
                      VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
            }
        };
}
