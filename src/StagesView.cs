/*
 * Builds a three-column screen for managing stages, classes and sections, with every read and
 * change going through `ApiClient.Instance`. The selected stage id in `_selectedStageId` decides
 * which classes and sections are fetched. Each add, rename or delete first calls the API and then
 * reloads the affected list, which clears and rebuilds its rows. `Build` has to run before any
 * load, because the list panels and headers it creates are the fields the rebuild methods fill.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

public class StagesView : UserControl
{
    /// <summary>
    /// These are assigned through the `out` parameters of `Card` inside `Build`, so the `null!`
    /// initialisers are replaced before any rebuild reads them.
    /// </summary>
    private StackPanel _stageList = null!, _classList = null!, _sectionList = null!;
    private TextBlock _classHeader = null!, _sectionHeader = null!;
    private List<NamedDto> _stages = new();
    private List<ClassDto> _classes = new();
    private List<NamedDto> _sections = new();
    /// <summary>
    /// -1 means no stage is chosen. Calls to the API only treat values above zero as a real stage.
    /// </summary>
    private int _selectedStageId = -1;
    /// <summary>
    /// `Build` runs first so the panels exist when `LoadAll` rebuilds them. The load task is
    /// discarded, so the constructor returns before any data arrives.
    /// </summary>
    public StagesView() { Content = Build(); _ = LoadAll(); }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(20, 16) };
        var header = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock { Text = "المراحل والصفوف", Classes = { "h1" } });
        header.Children.Add(new TextBlock { Text = "أضف وعدّل المراحل الدراسية وصفوفها وفصولها", Classes = { "sub" } });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // The three star columns hold the cards, and the two 16-pixel columns at indexes 1 and 3
        // act as gutters, which is why the cards go into columns 0, 2 and 4.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*") };
        // The stage card's header is discarded because its title never changes, unlike the class
        // and section headers.
        var a = Card("المراحل الدراسية", out _stageList, () => AddItem("stage"), out var _);
        Grid.SetColumn(a, 0); grid.Children.Add(a);
        var b = Card("الصفوف", out _classList, () => AddItem("class"), out _classHeader);
        Grid.SetColumn(b, 2); grid.Children.Add(b);
        var c = Card("الفصول", out _sectionList, () => AddItem("section"), out _sectionHeader);
        Grid.SetColumn(c, 4); grid.Children.Add(c);
        root.Children.Add(grid);
        return root;
    }

    /// <summary>
    /// The header text block and the list panel are returned through `out` parameters so the caller
    /// can retitle the header and fill the list later. The add button simply invokes `onAdd`.
    /// </summary>
    private Border Card(string title, out StackPanel list, Action onAdd, out TextBlock header)
    {
        var dp = new DockPanel();
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 12) };
        header = new TextBlock { Text = title, FontWeight = FontWeight.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        top.Children.Add(header);
        var add = new Button { Content = IconLabel(MaterialIconKind.Plus, "إضافة", Res("BrandPrimary")), Classes = { "tool" } };
        add.Click += (_, _) => onAdd();
        Grid.SetColumn(add, 1);
        top.Children.Add(add);
        DockPanel.SetDock(top, Dock.Top);
        dp.Children.Add(top);

        // A 1-pixel line docked under the header row separates it from the scrollable list.
        var border = new Border { Height = 1, Background = Res("Line") };
        DockPanel.SetDock(border, Dock.Top);
        dp.Children.Add(border);

        list = new StackPanel { Margin = new Thickness(8, 6) };
        dp.Children.Add(new ScrollViewer { Content = list });

        return new Border { Classes = { "card" }, Child = dp };
    }

    /// <summary>
    /// The login completes before any data call. The stage is chosen before classes and sections
    /// are fetched because both depend on it. Selection falls back from an existing value, to the
    /// API's current stage, to the first stage, and finally to -1; for example, with no current
    /// stage and stages with ids 5 and 7, it picks 5.
    /// </summary>
    private async Task LoadAll()
    {
        await ApiClient.Instance.EnsureLoginAsync();
        _stages = await ApiClient.Instance.GetStagesAsync();
        if (_selectedStageId < 0) _selectedStageId = ApiClient.Instance.CurrentStageId ?? (_stages.Count > 0 ? _stages[0].Id : -1);
        // The choice is pushed back to `ApiClient` so it becomes the current stage there.
        if (_selectedStageId > 0) ApiClient.Instance.SetCurrentStage(_selectedStageId);
        await ReloadClasses();
        await ReloadSections();
        RebuildStages();
    }

    private async Task ReloadClasses()
    {
        // Without a valid stage, the list becomes empty and the API is not called.
        _classes = _selectedStageId > 0 ? await ApiClient.Instance.GetClassesAsync(_selectedStageId) : new List<ClassDto>();
        RebuildClasses();
    }

    private void RebuildStages()
    {
        _stageList.Children.Clear();
        foreach (var s in _stages)
        {
            // The click handler updates the selection and `ApiClient`, then rebuilds the stage
            // rows at once so the highlight moves before the slower class and section reloads.
            var row = Row(s.Name, s.Id == _selectedStageId,
                async () => { _selectedStageId = s.Id; ApiClient.Instance.SetCurrentStage(s.Id); RebuildStages(); await ReloadClasses(); await ReloadSections(); },
                () => RenameItem("stage", s.Id, s.Name),
                () => DeleteItem("stage", s.Id, s.Name));
            _stageList.Children.Add(row);
        }
    }

    private void RebuildClasses()
    {
        // The header shows the bare title, or the title followed by a dash and the stage name when
        // a stage with the selected id exists in `_stages`.
        var stageName = _stages.FirstOrDefault(s => s.Id == _selectedStageId)?.Name ?? "";
        _classHeader.Text = string.IsNullOrEmpty(stageName) ? "الصفوف" : $"الصفوف — {stageName}";
        _classList.Children.Clear();
        foreach (var c in _classes)
        {
            // Class rows get no click action, so they cannot be selected and are never
            // highlighted.
            var row = Row(c.Name, false, null, () => RenameItem("class", c.Id, c.Name), () => DeleteItem("class", c.Id, c.Name));
            _classList.Children.Add(row);
        }
    }

    private void RebuildSections()
    {
        var stageName = _stages.FirstOrDefault(s => s.Id == _selectedStageId)?.Name ?? "";
        _sectionHeader.Text = string.IsNullOrEmpty(stageName) ? "الفصول" : $"الفصول — {stageName}";
        _sectionList.Children.Clear();
        foreach (var s in _sections)
        {
            var row = Row(s.Name, false, null, () => RenameItem("section", s.Id, s.Name), () => DeleteItem("section", s.Id, s.Name));
            _sectionList.Children.Add(row);
        }
    }

    /// <summary>
    /// The text sits in the star column and the edit and delete icon buttons sit in the auto
    /// column. Only rows given an `onClick` get a hand cursor and a pointer-press handler.
    /// </summary>
    private Control Row(string text, bool selected, Action? onClick, Action onEdit, Action onDelete)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new TextBlock { Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        var icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var edit = new Button { Classes = { "rowic" }, Content = new MaterialIcon { Kind = MaterialIconKind.Pencil, Width = 16, Height = 16, Foreground = Res("BrandPrimary") } };
        edit.Click += (_, _) => onEdit();
        var del = new Button { Classes = { "rowic" }, Content = new MaterialIcon { Kind = MaterialIconKind.TrashCanOutline, Width = 16, Height = 16, Foreground = Res("Danger") } };
        del.Click += (_, _) => onDelete();
        icons.Children.Add(edit);
        icons.Children.Add(del);
        Grid.SetColumn(icons, 1);
        grid.Children.Add(icons);

        var b = new Border { Padding = new Thickness(11, 8), CornerRadius = new CornerRadius(0), Margin = new Thickness(0, 1), Background = selected ? Res("AccentSoft") : Brushes.Transparent, Child = grid };
        if (onClick != null)
        {
            b.Cursor = new Cursor(StandardCursorType.Hand);
            b.PointerPressed += (_, _) => onClick();
        }
        return b;
    }

    private async void AddItem(string kind)
    {
        // The dialogs need an owning `Window`; if the control is not hosted in one, the method
        // does nothing.
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        // Classes and sections belong to a stage, so adding one without a selection shows a
        // message and stops.
        if (kind == "class" || kind == "section") { if (_selectedStageId <= 0) { await Info("اختر مرحلة أولاً", "يرجى اختيار مرحلة قبل الإضافة."); return; } }
        // Any kind other than "stage" or "class" gets the section texts.
        var (title, label, ph) = kind switch
        {
            "stage" => ("إضافة مرحلة", "اسم المرحلة", "مثال: المرحلة الثانوية"),
            "class" => ("إضافة صف", "اسم الصف", "مثال: الأول الثانوي"),
            _ => ("إضافة فصل", "اسم الفصل", "مثال: ١"),
        };
        var res = await new InputDialog(title, label, "", ph).ShowDialog<string?>(win);
        // A cancelled dialog or a blank name ends here, without an API call.
        if (string.IsNullOrWhiteSpace(res)) return;
        // A new stage goes through `ReloadStages`, which also refreshes classes and sections. The
        // other kinds reload only their own list.
        if (kind == "stage") { await ApiClient.Instance.CreateStageAsync(res); await ReloadStages(); }
        else if (kind == "class") { await ApiClient.Instance.CreateClassAsync(res, _selectedStageId); await ReloadClasses(); }
        else { await ApiClient.Instance.CreateSectionAsync(res, _selectedStageId); await ReloadSections(); }
    }

    private async void RenameItem(string kind, int id, string current)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var res = await new InputDialog("إعادة تسمية", "الاسم الجديد", current, "").ShowDialog<string?>(win);
        if (string.IsNullOrWhiteSpace(res)) return;
        if (kind == "stage") { await ApiClient.Instance.UpdateStageAsync(id, res); await ReloadStages(); }
        else if (kind == "class") { await ApiClient.Instance.UpdateClassAsync(id, res, _selectedStageId); await ReloadClasses(); }
        else { await ApiClient.Instance.UpdateSectionAsync(id, res, _selectedStageId > 0 ? _selectedStageId : null); await ReloadSections(); }
    }

    private async void DeleteItem(string kind, int id, string current)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var confirm = await new ConfirmDialog("حذف " + (kind == "stage" ? "المرحلة" : kind == "class" ? "الصف" : "الفصل"),
            $"هل تريد حذف \"{current}\"؟", "حذف", danger: true, "إلغاء").ShowDialog<bool>(win);
        if (!confirm) return;
        if (kind == "stage")
        {
            await ApiClient.Instance.DeleteStageAsync(id);
            // Clearing the selection lets `ReloadStages` pick the first remaining stage instead of
            // keeping a deleted id.
            if (_selectedStageId == id) _selectedStageId = -1;
            await ReloadStages();
        }
        else if (kind == "class") { await ApiClient.Instance.DeleteClassAsync(id); await ReloadClasses(); }
        else { await ApiClient.Instance.DeleteSectionAsync(id); await ReloadSections(); }
    }

    private async Task ReloadStages()
    {
        _stages = await ApiClient.Instance.GetStagesAsync();
        // An existing selection is kept. Only a cleared one is filled in: after deleting stage 5
        // with stages 7 and 9 left, the selection becomes 7.
        if (_selectedStageId < 0 && _stages.Count > 0) _selectedStageId = _stages[0].Id;
        RebuildStages();
        // Sections are reloaded too, so after a stage delete the section list follows the new
        // selection.
        await ReloadClasses();
        await ReloadSections();
    }

    private async Task ReloadSections()
    {
        // `null` is passed instead of -1 when no stage is selected.
        _sections = await ApiClient.Instance.GetSectionsAsync(_selectedStageId > 0 ? _selectedStageId : null);
        RebuildSections();
    }

    /// <summary>
    /// This reuses `ConfirmDialog` as a plain message box. The returned task completes when the
    /// dialog closes, so callers can await it, and its bool result is ignored.
    /// </summary>
    private Task Info(string title, string msg)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return Task.CompletedTask;
        return new ConfirmDialog(title, msg, "حسناً", danger: false, "إلغاء").ShowDialog<bool>(win);
    }

    /// <summary>
    /// It returns gray when there is no current application, when the key is not found, or when the
    /// resource is not a brush.
    /// </summary>
    private static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Builds the icon-and-text content used by the add buttons, with the icon's width and height
    /// both set to `size`.
    /// </summary>
    private static Control IconLabel(MaterialIconKind kind, string text, IBrush iconColor, double size = 15)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = iconColor, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }
}
