/*
 * Shows a list of sub-users (secondary accounts) fetched from ApiClient, with buttons to add, edit
 * and delete them. Build creates the fixed layout once and keeps the row panel and subtitle in
 * fields. LoadAsync fetches the list into _subs, and BuildRows redraws every row from it.
 * OpenEditor and DeleteU open modal dialogs, call the API, and on success (or after any delete)
 * run LoadAsync again, so the screen always redraws from a fresh fetch rather than patching single
 * rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MidaLix.Views;

/// <summary>Sub-users (secondary accounts) management.</summary>
public class SubUsersView : UserControl
{
    /// <summary>
    /// Filled by Build; BuildRows returns early while it is still null.
    /// </summary>
    private StackPanel? _rows;
    private TextBlock? _sub;
    /// <summary>
    /// The last fetched list; every redraw reads only this field, and it starts empty so a redraw
    /// before the first load shows the empty-state text.
    /// </summary>
    private List<SubUserDto> _subs = [];

    public SubUsersView()
    {
        // Build must run before LoadAsync so that _rows and _sub exist when the fetched data
        // arrives.
        Content = Build();
        // Started without awaiting: the constructor returns at once and the rows appear only when
        // the fetch completes.
        _ = LoadAsync();
    }

    private Control Build()
    {
        var root = new DockPanel { Margin = new Thickness(20, 16) };

        // page header
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 14) };
        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock { Text = "المستخدمون الفرعيون", Classes = { "h1" } });
        _sub = new TextBlock { Text = "", Classes = { "sub" } };
        titleStack.Children.Add(_sub);
        head.Children.Add(titleStack);
        var add = new Button
        {
            Classes = { "cta" },
            Content = IconLabel(MaterialIconKind.AccountPlus, "إضافة مستخدم", Brushes.White),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Passing null tells OpenEditor to create a new user rather than edit one.
        add.Click += async (_, _) => await OpenEditor(null);
        Grid.SetColumn(add, 2);
        head.Children.Add(add);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var card = new Border { Classes = { "card" } };
        var inner = new DockPanel();

        // header row
        var hdr = new Grid { Margin = new Thickness(14, 8), ColumnDefinitions = new ColumnDefinitions("*,160,90,90") };
        hdr.Children.Add(Th("الاسم", 0));
        hdr.Children.Add(Th("اسم المستخدم", 1));
        hdr.Children.Add(Th("الحالة", 2));
        hdr.Children.Add(Th("", 3));
        var hdrBand = new Border { Background = Res("AppBg"), BorderBrush = Res("Line"), BorderThickness = new Thickness(0, 0, 0, 1), CornerRadius = new CornerRadius(0), Child = hdr };
        DockPanel.SetDock(hdrBand, Dock.Top);
        inner.Children.Add(hdrBand);

        _rows = new StackPanel();
        inner.Children.Add(new ScrollViewer { Content = _rows });

        card.Child = inner;
        root.Children.Add(card);
        return root;
    }

    private async Task LoadAsync()
    {
        // The session is ensured before the list request, so the first fetch does not run without
        // a login.
        await ApiClient.Instance.EnsureLoginAsync();
        _subs = await ApiClient.Instance.GetSubUsersAsync();
        BuildRows();
    }

    private void BuildRows()
    {
        // The subtitle count is updated even when the list is empty, so it shows zero rather than
        // a stale number.
        if (_sub != null) _sub.Text = $"عدد المستخدمين: {Ar.Num(_subs.Count)}";
        if (_rows == null) return;
        // Rows are always rebuilt from scratch, so repeated loads never leave duplicates.
        _rows.Children.Clear();

        if (_subs.Count == 0)
        {
            _rows.Children.Add(new TextBlock
            {
                Text = "لا يوجد مستخدمون فرعيون بعد — اضغط \"إضافة مستخدم\".",
                Foreground = Res("Sub"),
                Margin = new Thickness(0, 40),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return;
        }

        // Each iteration gets its own u, so the edit and delete handlers below act on that row's
        // user.
        foreach (var u in _subs)
        {
            var row = new Grid { Margin = new Thickness(14, 9), ColumnDefinitions = new ColumnDefinitions("*,160,90,90") };

            var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(new TextBlock { Text = u.Name, FontSize = 13 });
            // The second line joins the permission count with optional notes. For example, 3
            // permissions, a balance check enabled with a balance of 50, and a stage scope give
            // three parts separated by bullets. With no check and no scope, only the count is
            // shown.
            var meta = new List<string> { Ar.Num(u.Permissions.Length) + " صلاحية" };
            if (u.CheckBalanceBeforeSend)
            {
                meta.Add($"رصيد خاص: {Ar.Num(u.SmsBalance)}");
            }
            // Either scope id alone is enough to mark the user as restricted.
            if (u.ScopeStageId.HasValue || u.ScopeClassId.HasValue)
            {
                meta.Add("مقيّد بنطاق");
            }
            nameStack.Children.Add(new TextBlock { Text = string.Join("  •  ", meta), FontSize = 11, Foreground = Brush.Parse("#8a9099") });
            row.Children.Add(nameStack);

            var tUser = new TextBlock { Text = u.Username, FontSize = 12.5, Foreground = Res("Muted"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(tUser, 1);
            row.Children.Add(tUser);

            var (badgeBg, badgeFg, badgeText) = u.IsActive
                ? ("#e7f8ef", "#1fb86a", "مفعّل")
                : ("#fff1f0", "#f5222d", "معطّل");
            var badge = new Border
            {
                Background = Brush.Parse(badgeBg),
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(9, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = badgeText, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse(badgeFg) },
            };
            Grid.SetColumn(badge, 2);
            row.Children.Add(badge);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            var edit = new Button { Classes = { "rowic" }, Content = new MaterialIcon { Kind = MaterialIconKind.Pencil, Width = 16, Height = 16, Foreground = Res("BrandPrimary") } };
            edit.Click += async (_, _) => await OpenEditor(u);
            var del = new Button { Classes = { "rowic" }, Content = new MaterialIcon { Kind = MaterialIconKind.Delete, Width = 16, Height = 16, Foreground = Res("Danger") } };
            del.Click += async (_, _) => await DeleteU(u);
            actions.Children.Add(edit);
            actions.Children.Add(del);
            Grid.SetColumn(actions, 3);
            row.Children.Add(actions);

            _rows.Children.Add(row);

            // A separator follows every row, including the last one.
            var sep = new Border { Height = 1, Background = Res("LineSoft") };
            _rows.Children.Add(sep);
        }
    }

    private async Task OpenEditor(SubUserDto? u)
    {
        // If the view is not hosted in a Window, there is no owner for the modal, and nothing
        // happens.
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        // For an existing user, the dialog is pre-filled from the current row. For a new user, it
        // gets null and starts blank.
        var init = u == null ? null : new SubUserInit(u.Name, u.Username, u.Mobile, u.IsActive, u.Permissions, u.SmsBalance, u.CheckBalanceBeforeSend, u.ScopeStageId, u.ScopeClassId);
        var dlg = new AddEditSubUserDialog(init);
        // A false result (cancel or close) ends here without any API call.
        if (!await dlg.ShowDialog<bool>(w)) return;

        // On update, an empty password field becomes null. Create below passes the raw field
        // unchanged.
        var pwd = string.IsNullOrEmpty(dlg.VPassword) ? null : dlg.VPassword;
        HttpResponseMessage resp;
        if (u == null)
        {
            // The new user's mobile is sent as null because the dialog has no mobile field.
            resp = await ApiClient.Instance.CreateSubUserAsync(dlg.VName, dlg.VUsername, dlg.VPassword, dlg.VPerms, null, dlg.VActive, dlg.VSmsBalance, dlg.VCheckBalance, dlg.VScopeStageId, dlg.VScopeClassId);
        }
        else
        {
            // The stored mobile is sent back unchanged, since the dialog does not edit it.
            resp = await ApiClient.Instance.UpdateSubUserAsync(u.Id, dlg.VName, dlg.VUsername, pwd, dlg.VPerms, u.Mobile, dlg.VActive, dlg.VSmsBalance, dlg.VCheckBalance, dlg.VScopeStageId, dlg.VScopeClassId);
        }
        if (!resp.IsSuccessStatusCode)
        {
            // The error body is trimmed of whitespace and surrounding double quotes, so a JSON
            // string message is shown as plain text. If it ends up empty, a generic message about
            // checking the data is used.
            var body = (await resp.Content.ReadAsStringAsync())?.Trim().Trim('"').Trim();
            await Info("تعذّر الحفظ", string.IsNullOrWhiteSpace(body) ? "تحقّق من البيانات (قد يكون اسم المستخدم مستخدماً)." : body);
            return;
        }
        // The list is refetched only after a successful save. On failure, the current rows stay as
        // they are.
        await LoadAsync();
    }

    private async Task DeleteU(SubUserDto u)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        var ok = await new ConfirmDialog("حذف مستخدم", $"هل تريد حذف المستخدم \"{u.Name}\"؟", "حذف", danger: true).ShowDialog<bool>(w);
        if (!ok) return;
        // The delete response is not checked. The list is reloaded either way, so the screen
        // reflects whatever the server now holds.
        await ApiClient.Instance.DeleteSubUserAsync(u.Id);
        await LoadAsync();
    }

    private Task Info(string title, string msg)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return Task.CompletedTask;
        // Reuses the confirm dialog as a message box. The caller awaits its closing and ignores
        // the returned choice.
        return new ConfirmDialog(title, msg, "حسناً", cancelText: "إلغاء").ShowDialog<bool>(w);
    }

    private static TextBlock Th(string t, int col)
    {
        var tb = new TextBlock { Text = t, Classes = { "th" } };
        Grid.SetColumn(tb, col);
        return tb;
    }

    /// <summary>
    /// Looks up a named brush in the application resources. A missing key or a non-brush resource
    /// falls back to gray instead of null.
    /// </summary>
    private static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Builds a horizontal icon followed by text. The icon is square, using size for both width and
    /// height.
    /// </summary>
    private static Control IconLabel(MaterialIconKind kind, string text, IBrush iconColor, double size = 16) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = iconColor, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
            },
        };
}
