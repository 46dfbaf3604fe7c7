using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MidaLix.Views;

/// <summary>Describes a column for <see cref="ListConfig{T}"/>.</summary>
public sealed class Column<T>
{
    /// <summary>Header text of the column.</summary>
    public string Header = "";
    /// <summary>Star width for the column (e.g. "2*").</summary>
    public string Width = "*";
    /// <summary>Kind of column.</summary>
    public ColKind Kind;
    /// <summary>Display value for the row.</summary>
    public Func<T, string> Value = _ => "";
    /// <summary>Optional sub-line value shown under the main value.</summary>
    public Func<T, string>? Sub;
}

/// <summary>Describes a filter dropdown for <see cref="ListConfig{T}"/>.</summary>
public sealed class FilterDef<T>
{
    /// <summary>Static list of selectable items.</summary>
    public string[] Items = Array.Empty<string>();
    /// <summary>Predicate that returns true when a row matches the index-th item.</summary>
    public Func<T, int, bool> Match = (_, _) => true;
    /// <summary>Optional text matcher used when the list is too large for static items.</summary>
    public Func<T, string, bool>? MatchByText;
    /// <summary>Optional async loader for items from the database.</summary>
    public Func<Task<string[]>>? ItemsLoader;
    /// <summary>Preferred width of the filter dropdown.</summary>
    public double Width = 140;
}

/// <summary>
/// Declarative description of one entity list page (students, teachers, guardians, employees).
/// The shared <see cref="AppListPage{T}"/> renders the entire toolbar / check-column header /
/// body / footer / optional row actions / optional detail panel from this configuration.
/// </summary>
public sealed class ListConfig<T>
{
    /// <summary>Plural section title, e.g. "الطلاب" or "الموظفين".</summary>
    public required string TitlePlural;
    /// <summary>Singular noun, e.g. "طالب" or "موظف".</summary>
    public required string EntitySingular;
    /// <summary>"إضافة X" label for the primary toolbar button.</summary>
    public required string AddLabel;
    /// <summary>Placeholder text for the search box.</summary>
    public required string SearchWatermark;
    /// <summary>Target audience key for StudentComposePage (student/teacher/guardian/employee).</summary>
    public string Audience = "student";

    /// <summary>The backing list; the page mutates it in place.</summary>
    public required IList<T> Source;
    /// <summary>Accessor for the archived flag on an item.</summary>
    public required Func<T, bool> GetArchived;
    /// <summary>Mutator for the archived flag on an item.</summary>
    public required Action<T, bool> SetArchived;
    /// <summary>Accessor for the checkbox-selected flag.</summary>
    public required Func<T, bool> GetSelected;
    /// <summary>Mutator for the checkbox-selected flag.</summary>
    public required Action<T, bool> SetSelected;
    /// <summary>Returns the recipient name and phone number used for message dispatch.</summary>
    public required Func<T, (string name, string phone)> Recipient;
    /// <summary>Optional rich recipient descriptor used for message dispatch.</summary>
    public Func<T, ComposeRecipient>? RichRecipient;

    /// <summary>Columns shown in the list, in order.</summary>
    public required List<Column<T>> Columns;
    /// <summary>Filter dropdowns shown next to the search box, in order.</summary>
    public required List<FilterDef<T>> Filters;
    /// <summary>Predicate matching the free-text query against each row.</summary>
    public required Func<T, string, bool> SearchMatch;

    /// <summary>Opens the add/edit flow for a row.</summary>
    public required Action<T> OpenEditor;
    /// <summary>Optional async refetch source; when set, the list page calls it on refresh and replaces the list contents.</summary>
    public Func<Task<List<T>>>? LoadAsync;
    /// <summary>Flushes the archived flag for a single row to persistence.</summary>
    public Func<T, Task>? PersistArchive;
    /// <summary>Deletes a single row from persistence.</summary>
    public Func<T, Task>? PersistDelete;
    /// <summary>Deletes many rows from persistence in one call.</summary>
    public Func<IEnumerable<T>, Task>? PersistDeleteBulk;

    /// <summary>Export dropdown menu items, in template order.</summary>
    public string[] ExportItems = ["ملف Excel (xlsx)", "ملف PDF", "ملف CSV", "الاسم والرقم فقط", "طباعة الجدول"];
    /// <summary>Called for the import dropdown item at index 1 ("استيراد Excel").</summary>
    public Action? OnImport;
    /// <summary>
    /// Extra actions appended after the Archive/Delete entries in the selection action bar,
    /// in order; each callback receives just the selected rows.
    /// </summary>
    public List<(string label, Action<IReadOnlyList<T>> run)> ExtraSelectionActions = [];
    /// <summary>Extra icon-buttons appended after the export button in the toolbar, in order.</summary>
    public List<(string src, Action run)> ExtraToolbarActions = [];
    /// <summary>
    /// When false, the per-row action buttons column is hidden and every
    /// selection is treated as exactly one row, so the common single-item
    /// action dialog appears on its own. Used by "السلوك" (تواصل مع
    /// ولي الأمر), where a row click already identifies the target and a
    /// separate row-action menu would just be a duplicate entry point.
    /// </summary>
    public bool ShowRowActions = true;
}
