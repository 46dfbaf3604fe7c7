/*
 * Generic list page driven by the ListConfig<T> that a subclass passes to Init. The config
 * supplies the rows, columns, filters, matching, selection and archive flags, and the callbacks
 * that persist changes. Init builds the controls once and starts ReloadAsync, which refills Source
 * and any loaded filter items, then calls Render. Render is the one redraw. It recomputes
 * Visible() from the archive rule, every filter and the search, rebuilds each row view, and syncs
 * the count line, the select-all box and the selection bar. Selection lives on the rows through
 * GetSelected/SetSelected, so it survives redraws. The _quiet flag keeps code-made changes to
 * combo boxes and select-all from running their handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// One entity list page (students, teachers, groups) drawn from its <see cref="ListConfig{T}"/>:
/// toolbar (add, search, filters, export, import, extra actions), a check column with select-all,
/// the selection bar (archive, delete, extra actions, send) and the rows. A row click opens the editor.
/// When no filter of the config tells active from archived rows, archived rows stay hidden unless
/// "إظهار المؤرشفين" is ticked.
/// </summary>
public abstract class EntityListView<T> : UserControl
{
    /// <summary>
    /// Set once by Init before Build runs; every other member reads it, so Init must be called
    /// before the page is shown.
    /// </summary>
    private ListConfig<T> _cfg = null!;
    private TextBox _search = null!;
    private CheckBox _selectAll = null!, _showArchived = null!;
    private StackPanel _rows = null!;
    private Border _selBar = null!;
    private TextBlock _selCount = null!, _count = null!;
    private Button _archive = null!;
    /// <summary>
    /// _filters[i] belongs to _cfg.Filters[i]; Visible, ReloadAsync and SetFilterValue all pair
    /// them by this index.
    /// </summary>
    private readonly List<ComboBox> _filters = new();
    /// <summary>Filter item indexes asked for before the filter's items arrived.</summary>
    private readonly Dictionary<int, int> _pendingFilter = new();
    /// <summary>
    /// True while code changes a combo box or the select-all box, so their handlers skip Render or
    /// the select-all loop.
    /// </summary>
    private bool _quiet;

    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// The config must be complete before this call: Build reads its columns and filters, and
    /// ReloadAsync starts at once without being awaited.
    /// </summary>
    protected void Init(ListConfig<T> cfg)
    {
        _cfg = cfg;
        Content = Build();
        _ = ReloadAsync();
    }

    /// <summary>True when a static filter of the config already tells active from archived rows.</summary>
    private bool OwnArchiveFilter => _cfg.Filters.Any(f => f.ItemsLoader == null && f.MatchByText == null && f.Items.Length > 1);

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(20, 16) };

        var head = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(new TextBlock { Text = _cfg.TitlePlural, Classes = { "h1" } });
        _count = new TextBlock { Classes = { "sub" } };
        head.Children.Add(_count);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // toolbar
        var bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var add = new Button { Classes = { "primary" }, Content = "＋  " + _cfg.AddLabel, Height = 40, Padding = new Thickness(16, 0), Margin = new Thickness(0, 0, 8, 6) };
        // Calls the same OpenEditor as a row press, but with default(T) in place of a row.
        add.Click += (_, _) => _cfg.OpenEditor(default!);
        bar.Children.Add(add);
        _search = new TextBox { Name = "Search", Watermark = _cfg.SearchWatermark, Width = 280, Height = 40, Margin = new Thickness(0, 0, 8, 6),
            CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), VerticalContentAlignment = VerticalAlignment.Center };
        // Every keystroke redraws the list; the search term is read again inside Visible.
        _search.TextChanged += (_, _) => Render();
        bar.Children.Add(_search);
        for (int i = 0; i < _cfg.Filters.Count; i++)
        {
            var f = _cfg.Filters[i];
            var cb = new ComboBox { Name = "Filter" + i, Width = f.Width, Height = 40, Margin = new Thickness(0, 0, 8, 6), VerticalContentAlignment = VerticalAlignment.Center };
            foreach (var it in f.Items) cb.Items.Add(new ComboBoxItem { Content = it });
            // First static item by default, or −1 when the filter has no static items and waits
            // for ItemsLoader.
            cb.SelectedIndex = cb.Items.Count > 0 ? 0 : -1;
            // Skipped while ReloadAsync is rebuilding this box, so the clearing and refilling
            // cause no redraws.
            cb.SelectionChanged += (_, _) => { if (!_quiet) Render(); };
            _filters.Add(cb);
            bar.Children.Add(cb);
        }
        // Hidden when OwnArchiveFilter holds, and Visible then shows archived rows regardless of
        // its check state, leaving that rule to the config's filter.
        _showArchived = new CheckBox { Name = "ShowArchived", Content = "إظهار المؤرشفين", IsVisible = !OwnArchiveFilter, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) };
        _showArchived.IsCheckedChanged += (_, _) => Render();
        bar.Children.Add(_showArchived);
        // The picked menu index is handed to ExportAsync as its kind, so ExportItems must be
        // listed in the order 0 to 4 that ExportAsync expects.
        bar.Children.Add(Menu("تصدير", _cfg.ExportItems, i => _ = ExportAsync(i)));
        if (_cfg.OnImport is { } onImport)
            bar.Children.Add(Menu("استيراد", new[] { "تنزيل نموذج الاستيراد", "استيراد من Excel / CSV" }, i => { if (i == 1) onImport(); else _ = SaveTemplateAsync(); }));
        foreach (var (label, run) in _cfg.ExtraToolbarActions)
        {
            var b = new Button { Classes = { "secondary" }, Content = label, Height = 40, Padding = new Thickness(14, 0), Margin = new Thickness(0, 0, 8, 6) };
            b.Click += (_, _) => run();
            bar.Children.Add(b);
        }
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        // selection bar
        var sel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _selCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold, Foreground = Tok("BrandPrimary"), Margin = new Thickness(0, 0, 8, 0) };
        sel.Children.Add(_selCount);
        // Kept so Render can switch its label to unarchive when every selected row is already
        // archived.
        _archive = SelButton("أرشفة", () => _ = ArchiveSelectedAsync());
        sel.Children.Add(_archive);
        sel.Children.Add(SelButton("حذف", () => _ = DeleteSelectedAsync()));
        foreach (var (label, run) in _cfg.ExtraSelectionActions)
            sel.Children.Add(SelButton(label, () => run(SelectedRows())));
        sel.Children.Add(SelButton("إرسال رسالة", SendSelected));
        _selBar = new Border { Name = "SelectionBar", IsVisible = false, Background = Tok("BrandTint"), BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 6), Margin = new Thickness(0, 0, 0, 10), Child = sel };
        DockPanel.SetDock(_selBar, Dock.Top);
        root.Children.Add(_selBar);

        // table: header row, then the rows
        var table = new DockPanel();
        _selectAll = new CheckBox { Name = "SelectAll", VerticalAlignment = VerticalAlignment.Center };
        // Applies to visible rows only: rows hidden by search, filters or the archive rule keep
        // their selection state.
        _selectAll.IsCheckedChanged += (_, _) =>
        {
            if (_quiet) return;
            foreach (var r in Visible()) _cfg.SetSelected(r, _selectAll.IsChecked == true);
            Render();
        };
        // The header uses the same RowGrid as every row so the columns line up; grid column 0
        // holds the check box, and config column c goes in grid column c+1.
        var hg = RowGrid();
        hg.Children.Add(_selectAll);
        for (int c = 0; c < _cfg.Columns.Count; c++)
        {
            var th = new TextBlock { Text = _cfg.Columns[c].Header, FontWeight = FontWeight.SemiBold, FontSize = 12.5, Foreground = Tok("TextSecondary"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(th, c + 1); hg.Children.Add(th);
        }
        var header = new Border { Background = Tok("TableHeaderBg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8), Child = hg };
        DockPanel.SetDock(header, Dock.Top);
        table.Children.Add(header);
        _rows = new StackPanel();
        table.Children.Add(new ScrollViewer { Content = _rows });
        root.Children.Add(new Border { Classes = { "card" }, Padding = new Thickness(8), Child = table });
        return root;
    }

    /// <summary>
    /// A fixed 40-pixel check column, then one column per config column, with widths such as "*",
    /// "2*", "120" or "Auto" parsed from each column's Width string.
    /// </summary>
    private Grid RowGrid()
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(40)));
        foreach (var c in _cfg.Columns) g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Parse(c.Width)));
        return g;
    }

    private Control Menu(string label, string[] items, Action<int> pick)
    {
        var flyout = new MenuFlyout();
        for (int i = 0; i < items.Length; i++)
        {
            // Copied per pass because the for variable is shared by every pass; without the copy,
            // each item would report items.Length.
            int idx = i;
            var mi = new MenuItem { Header = items[i] };
            mi.Click += (_, _) => pick(idx);
            flyout.Items.Add(mi);
        }
        return new Button { Classes = { "secondary" }, Content = label + "  ▾", Height = 40, Padding = new Thickness(14, 0), Margin = new Thickness(0, 0, 8, 6), Flyout = flyout };
    }

    private static Button SelButton(string label, Action run)
    {
        var b = new Button { Classes = { "secondary" }, Content = label, Height = 34, Padding = new Thickness(12, 0) };
        b.Click += (_, _) => run();
        return b;
    }

    // ---- data ----------------------------------------------------------------------------------

    /// <summary>Loads the rows again (replacing Source in place) and the filters' items, keeping each filter's choice when it is still there.</summary>
    public async Task ReloadAsync()
    {
        try
        {
            // Without LoadAsync, Source keeps whatever the config put there.
            if (_cfg.LoadAsync != null)
            {
                var list = await _cfg.LoadAsync();
                // Clearing comes after the await, so a load that throws leaves the old rows in
                // Source.
                _cfg.Source.Clear();
                foreach (var x in list) _cfg.Source.Add(x);
            }
            for (int i = 0; i < _cfg.Filters.Count; i++)
            {
                // Only filters with an ItemsLoader are rebuilt; purely static filters keep their
                // items and choice.
                if (_cfg.Filters[i].ItemsLoader is not { } loader) continue;
                var items = await loader();
                var cb = _filters[i];
                // The choice is remembered by text, not index, since loaded items can shift; an
                // item that was at index 3 and is now at index 2 stays selected.
                var keep = (cb.SelectedItem as ComboBoxItem)?.Content as string;
                // Set before Clear so that emptying and refilling the box does not redraw through
                // SelectionChanged.
                _quiet = true;
                cb.Items.Clear();
                // Static items stay first and loaded ones follow, so item indexes given to Match
                // and SetFilterValue still count from the first static item.
                foreach (var it in _cfg.Filters[i].Items.Concat(items)) cb.Items.Add(new ComboBoxItem { Content = it });
                int at = cb.Items.Cast<ComboBoxItem>().ToList().FindIndex(x => (string?)x.Content == keep);
                // When the remembered text is gone, the first item is chosen, or −1 if the box is
                // empty.
                cb.SelectedIndex = at >= 0 ? at : (cb.Items.Count > 0 ? 0 : -1);
                _quiet = false;
            }
        }
        catch { /* keep what is shown */ }
        finally { _quiet = false; }
        // Runs even after a failed load. ToList copies the entries so they can be removed inside
        // the loop, and an index still past the item count stays pending for a later reload.
        foreach (var (f, idx) in _pendingFilter.ToList())
            if (idx < _filters[f].Items.Count) { _filters[f].SelectedIndex = idx; _pendingFilter.Remove(f); }
        // Also runs after a failed load, redrawing the rows that were kept.
        Render();
    }

    /// <summary>Selects item <paramref name="itemIndex"/> (0 = the first static item) of filter <paramref name="filterIndex"/>, now or once its items arrive.</summary>
    public void SetFilterValue(int filterIndex, int itemIndex)
    {
        // An out-of-range filter index is ignored.
        if (filterIndex < 0 || filterIndex >= _filters.Count) return;
        // With enough items, the selection changes now and SelectionChanged redraws; otherwise the
        // index is stored. Item 5 of a filter holding two static items waits until loaded items
        // bring the count above 5.
        if (itemIndex < _filters[filterIndex].Items.Count) _filters[filterIndex].SelectedIndex = itemIndex;
        else _pendingFilter[filterIndex] = itemIndex;
    }

    /// <summary>The rows that pass the archive rule, every filter and the search.</summary>
    internal IReadOnlyList<T> VisibleRows => Visible().ToList();

    /// <summary>
    /// Lazy: the search text, the archive box and each filter's selection are read when the result
    /// is enumerated, not when Visible is called.
    /// </summary>
    private IEnumerable<T> Visible()
    {
        // A blank or whitespace-only search counts as no search.
        var term = _search.Text?.Trim() ?? "";
        bool showArchived = OwnArchiveFilter || _showArchived.IsChecked == true;
        return _cfg.Source.Where(r =>
        {
            if (!showArchived && _cfg.GetArchived(r)) return false;
            for (int i = 0; i < _filters.Count; i++)
            {
                var f = _cfg.Filters[i];
                // −1 (nothing selected) is passed to Match as 0, and the text is empty in that
                // case.
                int idx = Math.Max(0, _filters[i].SelectedIndex);
                var text = (_filters[i].SelectedItem as ComboBoxItem)?.Content as string ?? "";
                // When a filter has MatchByText, it is used with the item's text and Match is not
                // called.
                if (f.MatchByText != null ? !f.MatchByText(r, text) : !f.Match(r, idx)) return false;
            }
            return term.Length == 0 || _cfg.SearchMatch(r, term);
        });
    }

    /// <summary>
    /// Only visible rows count: a selected row hidden by a filter or search is left out of every
    /// selection action and export.
    /// </summary>
    private List<T> SelectedRows() => Visible().Where(_cfg.GetSelected).ToList();

    private void Render()
    {
        // Guards calls that arrive before Build has assigned _rows.
        if (_rows == null) return;
        var rows = Visible().ToList();
        _rows.Children.Clear();
        foreach (var r in rows) _rows.Children.Add(RowView(r));
        if (rows.Count == 0)
            _rows.Children.Add(new TextBlock { Text = "لا توجد بيانات.", Foreground = Tok("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30) });
        // When nothing is filtered out, the count plus the singular noun is shown: 12 of 12 gives
        // "١٢" and the noun, while 5 of 12 gives the "showing 5 of 12" form.
        _count.Text = rows.Count == _cfg.Source.Count ? $"{Ar.Num(rows.Count)} {_cfg.EntitySingular}" : $"عرض {Ar.Num(rows.Count)} من {Ar.Num(_cfg.Source.Count)}";

        var sel = rows.Where(_cfg.GetSelected).ToList();
        // Quiet so that setting the box does not run its handler, which would select or clear
        // every visible row.
        _quiet = true;
        // Ticked only when every visible row is selected; an empty list leaves it unticked.
        _selectAll.IsChecked = rows.Count > 0 && sel.Count == rows.Count;
        _quiet = false;
        _selBar.IsVisible = sel.Count > 0;
        _selCount.Text = $"{Ar.Num(sel.Count)} محدّد";
        // The unarchive label appears only when every selected row is archived; a mixed selection
        // shows archive, though ArchiveSelectedAsync flips each row on its own.
        _archive.Content = sel.Count > 0 && sel.All(_cfg.GetArchived) ? "إلغاء الأرشفة" : "أرشفة";
    }

    /// <summary>
    /// Builds one row from the config's columns; it is rebuilt on every Render, so it holds no
    /// state apart from its row.
    /// </summary>
    private Control RowView(T r)
    {
        var g = RowGrid();
        var cb = new CheckBox { IsChecked = _cfg.GetSelected(r), VerticalAlignment = VerticalAlignment.Center };
        // Writes the choice to the row, then redraws the whole list, which replaces this row view
        // too.
        cb.IsCheckedChanged += (_, _) => { _cfg.SetSelected(r, cb.IsChecked == true); Render(); };
        g.Children.Add(cb);
        for (int c = 0; c < _cfg.Columns.Count; c++)
        {
            var col = _cfg.Columns[c];
            Control cell;
            // Primary shows a bold value with an optional Sub line, Pill a tinted chip, and any
            // other kind plain text; all three trim with an ellipsis.
            if (col.Kind == ColKind.Primary)
            {
                var sp = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(new TextBlock { Text = col.Value(r), FontWeight = FontWeight.SemiBold, Foreground = Tok("TextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis });
                if (col.Sub != null) sp.Children.Add(new TextBlock { Text = col.Sub(r), FontSize = 11.5, Foreground = Tok("TextMuted") });
                cell = sp;
            }
            else if (col.Kind == ColKind.Pill)
                cell = new Border { Background = Tok("BrandTint"), CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = col.Value(r), FontSize = 12, Foreground = Tok("BrandPrimary"), TextTrimming = TextTrimming.CharacterEllipsis } };
            else
                cell = new TextBlock { Text = col.Value(r), FontSize = 13, Foreground = Tok("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            cell.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetColumn(cell, c + 1);
            g.Children.Add(cell);
        }
        var row = new Border { Padding = new Thickness(10, 9), BorderBrush = Tok("RowDivider"), BorderThickness = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand), Opacity = _cfg.GetArchived(r) ? 0.6 : 1, Child = g };
        // The check box handles its own press, so only presses elsewhere on the row open the editor.
        row.PointerPressed += (_, _) => _cfg.OpenEditor(r);
        return row;
    }

    // ---- selection actions ---------------------------------------------------------------------

    private async Task ArchiveSelectedAsync()
    {
        // SelectedRows is taken once, before any change. Each row's flag is flipped on its own, so
        // a mixed selection swaps both groups. Each row is deselected and persisted one at a time,
        // and the redraw comes once at the end.
        foreach (var r in SelectedRows())
        {
            _cfg.SetArchived(r, !_cfg.GetArchived(r));
            _cfg.SetSelected(r, false);
            if (_cfg.PersistArchive != null) await _cfg.PersistArchive(r);
        }
        Render();
    }

    private async Task DeleteSelectedAsync()
    {
        var sel = SelectedRows();
        // Nothing happens without a selection or an owning Window for the confirmation dialog.
        if (sel.Count == 0 || TopLevel.GetTopLevel(this) is not Window win) return;
        // One row is named by its first column's value; several rows, or a config without columns,
        // use the count and the singular noun.
        var what = sel.Count == 1 && _cfg.Columns.Count > 0 ? _cfg.Columns[0].Value(sel[0]) : $"{Ar.Num(sel.Count)} {_cfg.EntitySingular}";
        if (!await new ConfirmDeleteDialog(what, "سيُحذف نهائياً، ولا يمكن التراجع عن هذا الإجراء.").ShowDialog<bool>(win)) return;
        // The bulk callback is used only for more than one row; otherwise each row goes through
        // PersistDelete. With neither callback nothing is persisted, but the list still reloads.
        if (sel.Count > 1 && _cfg.PersistDeleteBulk != null) await _cfg.PersistDeleteBulk(sel);
        else if (_cfg.PersistDelete != null) foreach (var r in sel) await _cfg.PersistDelete(r);
        // A full reload, not a Render, so the rows shown come back from LoadAsync after the
        // delete.
        await ReloadAsync();
    }

    private void SendSelected()
    {
        var sel = SelectedRows();
        // Sending needs MainWindow, which owns the send page.
        if (sel.Count == 0 || TopLevel.GetTopLevel(this) is not MainWindow main) return;
        // RichRecipient is preferred when the config has one; otherwise each (name, phone) pair
        // from Recipient is passed with the name typed as nullable string.
        if (_cfg.RichRecipient is { } rich) main.NavigateToSend(sel.Select(rich).ToList(), _cfg.Audience);
        else main.NavigateToSend(sel.Select(r => { var (n, p) = _cfg.Recipient(r); return ((string?)n, p); }).ToList(), _cfg.Audience);
    }

    // ---- export and import template ------------------------------------------------------------

    /// <summary>Exports the selected rows, or every shown row: 0 xlsx, 1 pdf, 2 csv, 3 name and number (xlsx), 4 print (pdf opened).</summary>
    private async Task ExportAsync(int kind)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var rows = SelectedRows();
        // With no selected visible rows, every visible row is exported.
        if (rows.Count == 0) rows = Visible().ToList();
        string[] headers; List<string[]> cells;
        // Kind 3 ignores the columns and writes only the name and phone from Recipient.
        if (kind == 3) { headers = new[] { "الاسم", "الجوال" }; cells = rows.Select(r => { var (n, p) = _cfg.Recipient(r); return new[] { n, p }; }).ToList(); }
        else { headers = _cfg.Columns.Select(c => c.Header).ToArray(); cells = rows.Select(r => _cfg.Columns.Select(c => c.Value(r)).ToArray()).ToList(); }

        // Print writes to a temp file named from the title and current ticks, then opens it; a
        // launch failure is swallowed, and no dialog is shown.
        if (kind == 4)
        {
            var tmp = Path.Combine(Path.GetTempPath(), $"{_cfg.TitlePlural}-{DateTime.Now.Ticks}.pdf");
            await Task.Run(() => TableExport.Pdf(tmp, _cfg.TitlePlural, headers, cells));
            try { await win.Launcher.LaunchUriAsync(new Uri(tmp)); } catch { }
            return;
        }
        // 1 gives pdf and 2 csv; 0, 3 and any other index give xlsx.
        var ext = kind switch { 1 => "pdf", 2 => "csv", _ => "xlsx" };
        var file = await win.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "حفظ " + _cfg.TitlePlural, SuggestedFileName = _cfg.TitlePlural + "." + ext, DefaultExtension = ext,
            FileTypeChoices = new[] { new FilePickerFileType(ext.ToUpperInvariant()) { Patterns = new[] { "*." + ext } } },
        });
        // A cancelled picker, or a file with no local path, ends the export silently.
        if (file?.TryGetLocalPath() is not { } path) return;
        try
        {
            // Headers and cells were already built on the UI thread, so only file writing runs on
            // the thread pool and no config callback is called from it.
            await Task.Run(() =>
            {
                if (ext == "pdf") TableExport.Pdf(path, _cfg.TitlePlural, headers, cells);
                else if (ext == "csv") TableExport.Csv(path, headers, cells);
                else TableExport.Xlsx(path, _cfg.TitlePlural, headers, cells);
            });
            // ConfirmDialog is used as a plain notice here; its result is ignored.
            await new ConfirmDialog("تم", "تم حفظ الملف بنجاح.", "حسناً", false, "إلغاء").ShowDialog<bool>(win);
        }
        catch { await new ConfirmDialog("تعذّر", "تعذّر حفظ الملف.", "حسناً", false, "إلغاء").ShowDialog<bool>(win); }
    }

    /// <summary>An empty sheet with the list's column headers, to be filled and imported.</summary>
    private async Task SaveTemplateAsync()
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var file = await win.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "نموذج الاستيراد", SuggestedFileName = "نموذج-" + _cfg.TitlePlural + ".xlsx", DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } },
        });
        if (file?.TryGetLocalPath() is not { } path) return;
        // The template has the list's column headers and no data rows.
        var headers = _cfg.Columns.Select(c => c.Header).ToArray();
        await Task.Run(() => TableExport.Xlsx(path, _cfg.TitlePlural, headers, new List<string[]>()));
    }
}
