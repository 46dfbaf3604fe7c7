/*
 * Shows one group's members in a scrolling list, lets the user add or remove them, and closes with
 * a result that says whether anything changed. The constructor builds the header, the bordered
 * list and three buttons, then starts LoadAsync. Every change, whether a row's delete button or a
 * PickAsync round trip, calls the API first, sets _changed, and then reloads. As a result, the
 * list and the count line are rebuilt from a fresh fetch rather than edited in place. _members
 * keeps the last fetched list, and PickAsync diffs the picker's answer against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// «أعضاء المجموعة»: lists a group's students and teachers, adds them through
/// <see cref="RecipientPickerDialog"/> and removes them. Returns true when the membership changed.
/// </summary>
public class GroupMembersDialog : FormDialog
{
    /// <summary>
    /// The key passed to every group-member API call this dialog makes.
    /// </summary>
    private readonly int _groupId;
    private readonly string _groupName;
    private readonly StackPanel _list = new() { Spacing = 2 };
    private readonly TextBlock _count;
    /// <summary>
    /// Replaced as a whole by each LoadAsync; PickAsync reads it to learn who is already a member
    /// of a given type.
    /// </summary>
    private List<GroupMemberDto> _members = new();
    /// <summary>
    /// Becomes true after any delete and after any picker that was not cancelled, even if the
    /// picked set equals the current one. Close(_changed) hands it back as the dialog result from
    /// both the close button and Escape.
    /// </summary>
    private bool _changed;

    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    public GroupMembersDialog(int groupId, string groupName)
    {
        _groupId = groupId; _groupName = groupName;
        Title = "أعضاء المجموعة";
        Width = 520; Height = 600; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var dock = new DockPanel { Margin = new Thickness(22, 20) };
        var head = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(new TextBlock { Text = "أعضاء المجموعة", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        // Starts as the bare group name; LoadAsync overwrites it with the name followed by the
        // member count.
        _count = new TextBlock { Text = groupName, FontSize = 13.5, Foreground = Tok("TextMuted") };
        head.Children.Add(_count);
        DockPanel.SetDock(head, Dock.Top);
        dock.Children.Add(head);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 12, 0, 0) };
        var addStudents = new Button { Classes = { "primary" }, Content = "＋  طلاب", Height = 44, Padding = new Thickness(16, 0) };
        addStudents.Click += async (_, _) => await PickAsync("student");
        var addTeachers = new Button { Classes = { "secondary" }, Content = "＋  معلمون", Height = 44, Padding = new Thickness(16, 0) };
        addTeachers.Click += async (_, _) => await PickAsync("teacher");
        var close = new Button { Classes = { "secondary" }, Content = "إغلاق", Height = 44, Padding = new Thickness(18, 0) };
        // The result is whether membership changed, so the caller can decide whether to refresh.
        close.Click += (_, _) => Close(_changed);
        btns.Children.Add(addStudents); btns.Children.Add(addTeachers); btns.Children.Add(close);
        DockPanel.SetDock(btns, Dock.Bottom);
        dock.Children.Add(btns);

        dock.Children.Add(new Border { BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6), Child = new ScrollViewer { Content = _list } });

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(_changed); };

        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"), Child = dock
        };
        // Started without awaiting, so the window appears with an empty list that fills in once
        // the first fetch returns.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The session is ensured before the members request is made.
        await ApiClient.Instance.EnsureLoginAsync();
        _members = await ApiClient.Instance.GetGroupMembersAsync(_groupId);
        // Cleared first so that repeated loads after each change do not stack duplicate rows.
        _list.Children.Clear();
        foreach (var m in _members) _list.Children.Add(Row(m));
        // Placeholder text shown only when the fetched list is empty; it is cleared on the next
        // load like any row.
        if (_members.Count == 0)
            _list.Children.Add(new TextBlock { Text = "لا يوجد أعضاء بعد.", Foreground = Tok("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30) });
        // With three members this reads as the group name, a dash, the number formatted by Ar.Num,
        // and the word for member.
        _count.Text = _groupName + " — " + Ar.Num(_members.Count) + " عضو";
    }

    private Control Row(GroupMemberDto m)
    {
        // Three columns: name and mobile stretch, then the type badge, then the delete button.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(8, 6) };
        var sp = new StackPanel { Spacing = 1 };
        sp.Children.Add(new TextBlock { Text = m.Name, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextPrimary") });
        // A missing or empty mobile shows a dash so the second line keeps its height.
        sp.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(m.Mobile) ? "—" : m.Mobile, FontSize = 12, Foreground = Tok("TextMuted") });
        g.Children.Add(sp);
        var kind = new Border { Background = Tok("BrandTint"), CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0),
            Child = new TextBlock { Text = m.Type == "teacher" ? "معلم" : "طالب", FontSize = 12, Foreground = Tok("BrandPrimary") } };
        Grid.SetColumn(kind, 1); g.Children.Add(kind);
        var del = new Button { Classes = { "rowic" }, Content = new MaterialIcon { Kind = MaterialIconKind.TrashCanOutline, Width = 16, Height = 16, Foreground = Tok("Danger") } };
        ToolTip.SetTip(del, "إزالة من المجموعة");
        del.Click += async (_, _) =>
        {
            // Each row's handler captures its own member and removes it by type and RefId, then
            // marks the change and reloads.
            await ApiClient.Instance.RemoveGroupMemberAsync(_groupId, m.Type, m.RefId);
            _changed = true;
            await LoadAsync();
        };
        Grid.SetColumn(del, 2); g.Children.Add(del);
        return new Border { BorderBrush = Tok("RowDivider"), BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
    }

    /// <summary>Opens the picker with the current members of that type ticked; adds the newly ticked, removes the unticked.</summary>
    private async Task PickAsync(string type)
    {
        // Only members of the chosen type go to the picker, so members of the other type are never
        // touched by this round.
        var current = _members.Where(m => m.Type == type).ToList();
        var dlg = new RecipientPickerDialog(type, current.Select(m => new ScheduleRecipientDto { Type = type, RefId = m.RefId, Name = m.Name }));
        await dlg.ShowDialog(this);
        // A null Result means the picker was cancelled: nothing is sent and _changed is left as it
        // was.
        if (dlg.Result is null) return;
        var picked = dlg.Result.Select(r => r.RefId).ToHashSet();
        // Only ids not already present are added. For example, current {1, 2} and picked {2, 3}
        // give add [3], and the loop below removes 1.
        var add = picked.Where(id => current.All(m => m.RefId != id)).ToList();
        // Additions go in one batched call; removals go one call per member.
        if (add.Count > 0) await ApiClient.Instance.AddGroupMembersAsync(_groupId, type, add);
        foreach (var m in current.Where(m => !picked.Contains(m.RefId)))
            await ApiClient.Instance.RemoveGroupMemberAsync(_groupId, type, m.RefId);
        _changed = true;
        await LoadAsync();
    }
}
