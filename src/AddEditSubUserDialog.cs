/*
 * A modal form for adding or editing a sub-user. It collects a name, login name, password,
 * permission keys, an optional message balance, a stage and class scope, a balance-check flag and
 * an active flag. The constructor builds every control, prefilling from the given record when
 * editing, and starts LoadScopeAsync without awaiting it. That load fills the stage box, and
 * FillClasses narrows the class box to the chosen stage. Save closes with true only when ValidMsg
 * passes, after which the caller reads the V* properties; cancel and Escape close with false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MidaLix.Views;

/// <summary>إضافة/تعديل مستخدم فرعي — الاسم/اسم الدخول/كلمة السر + نطاق المرحلة
/// والصف + الصلاحيات + الرصيد المخصّص وخيار التحقق منه قبل الإرسال.</summary>
public class AddEditSubUserDialog : FormDialog
{
    // قائمة الصلاحيات.
    public static readonly (string Key, string Label)[] PermissionList =
    {
        ("students.manage", "إدارة الطلاب"),
        ("teachers.manage", "إدارة المعلمين"),
        ("attendance.record", "رصد الحضور والسلوك"),
        ("messages.send", "إرسال الرسائل"),
        ("groups.manage", "إدارة المجموعات"),
        ("stages.manage", "المراحل والصفوف"),
        ("reports.view", "عرض التقارير"),
        ("subusers.manage", "إدارة المستخدمين"),
    };

    private readonly TextBox _name;
    private readonly TextBox _username;
    private readonly TextBox _password;
    private readonly TextBox _balance;
    private readonly CheckBox _active;
    private readonly CheckBox _checkBalance;
    private readonly ComboBox _stage;
    private readonly ComboBox _class;
    private readonly TextBlock _err;
    /// <summary>
    /// Every class from one unfiltered fetch, so changing the stage refilters in memory without a
    /// new request; it stays empty until the load finishes.
    /// </summary>
    private List<ClassDto> _allClasses = new();
    /// <summary>
    /// Maps each permission key to its check box; VPerms reads back the keys whose box is checked.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _perms = new();
    /// <summary>
    /// True when a record was passed in: the login name is locked and the password becomes
    /// optional.
    /// </summary>
    private readonly bool _edit;
    /// <summary>
    /// Null in add mode; the scope properties fall back to it while the combo boxes are still
    /// empty.
    /// </summary>
    private readonly SubUserInit _existing;

    /// <summary>
    /// Trimmed, so a name of only spaces becomes empty and fails validation.
    /// </summary>
    public string VName => _name.Text?.Trim() ?? "";
    public string VUsername => _username.Text?.Trim() ?? "";
    /// <summary>
    /// Not trimmed, so spaces count toward the six-character minimum.
    /// </summary>
    public string VPassword => _password.Text ?? "";
    public bool VActive => _active.IsChecked == true;
    /// <summary>
    /// Only keys from PermissionList can appear, since only those get a box.
    /// </summary>
    public string[] VPerms => _perms.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray();
    /// <summary>الرصيد المخصّص (0 = من رصيد المدرسة).</summary>
    public int VSmsBalance => int.TryParse(_balance.Text?.Trim(), out var n) && n > 0 ? n : 0;
    /// <summary>خيار «تحقق من الرصيد قبل الإرسال».</summary>
    public bool VCheckBalance => _checkBalance.IsChecked == true;
    /// <summary>
    /// Null means no stage limit, from the "all" entry; until the async load has filled the box the
    /// stored limit is kept.
    /// </summary>
    public int? VScopeStageId => _stage.SelectedItem is ComboBoxItem ci ? ci.Tag as int? : _existing?.ScopeStageId;
    /// <summary>
    /// Null means no class limit; the class is not checked against the chosen stage here. Until the
    /// async load has filled the box the stored limit is kept.
    /// </summary>
    public int? VScopeClassId => _class.SelectedItem is ComboBoxItem ci ? ci.Tag as int? : _existing?.ScopeClassId;

    /// <summary>
    /// A null argument opens the dialog in add mode; otherwise its fields prefill the form.
    /// </summary>
    public AddEditSubUserDialog(SubUserInit existing = null)
    {
        _edit = existing != null;
        _existing = existing;
        Title = _edit ? "تعديل مستخدم فرعي" : "إضافة مستخدم فرعي";
        Width = 470; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft; FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik"); FontSize = 13;
        // The window itself is transparent and undecorated, so the rounded, shadowed frame built
        // below is the visible dialog; its 16-unit margin leaves room for the shadow.
        Background = Brushes.Transparent; TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var form = new StackPanel { Spacing = 11 };

        form.Children.Add(Lbl("الاسم"));
        _name = new TextBox { Text = existing?.Name ?? "", Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, Watermark = "مثال: سعيد الزهراني" };
        form.Children.Add(_name);

        var cred = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var leftCol = new StackPanel { Spacing = 5 };
        leftCol.Children.Add(Lbl("اسم المستخدم"));
        // Disabled in edit mode, so VUsername returns the stored login name unchanged.
        _username = new TextBox { Text = existing?.Username ?? "", Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, IsEnabled = !_edit };
        leftCol.Children.Add(_username);
        Grid.SetColumn(leftCol, 0); cred.Children.Add(leftCol);
        var rightCol = new StackPanel { Spacing = 5 };
        // The password box is never prefilled; in edit mode leaving it empty passes validation.
        rightCol.Children.Add(Lbl(_edit ? "كلمة مرور جديدة (اختياري)" : "كلمة المرور"));
        _password = new TextBox { PasswordChar = '•', Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        rightCol.Children.Add(_password);
        Grid.SetColumn(rightCol, 2); cred.Children.Add(rightCol);
        form.Children.Add(cred);

        // الصلاحيات — شبكة شيكات
        form.Children.Add(Lbl("الصلاحيات"));
        var permsWrap = new WrapPanel();
        // Stored permissions that are not in PermissionList get no box, so they are not returned
        // by VPerms.
        var selected = new HashSet<string>(existing?.Permissions ?? System.Array.Empty<string>());
        foreach (var (key, label) in PermissionList)
        {
            var cb2 = Ui.LabeledCheck(label, selected.Contains(key), out var ctrl, 205, 12.5, true);
            cb2.Margin = new Thickness(0, 2);
            // The inner check box from the out parameter is kept, not the wrapper added to the
            // panel.
            _perms[key] = ctrl;
            permsWrap.Children.Add(cb2);
        }
        var permsBox = new Border { Background = Brushes.White, BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = permsWrap };
        form.Children.Add(permsBox);

        // الحدود: رصيد مخصّص + مقيّد بمرحلة + مقيّد بصف
        form.Children.Add(Lbl("الحدود (اختياري)"));
        var lim = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var balCol = new StackPanel { Spacing = 5 };
        balCol.Children.Add(Lbl("رصيد رسائل خاص"));
        // Prefilled only when the stored balance is above zero; zero or no record leaves the box
        // empty so the watermark shows, and VSmsBalance turns empty, zero, negative or non-numeric
        // text back into 0, e.g. " 25 " gives 25 and "-3" gives 0.
        _balance = new TextBox { Text = (existing?.SmsBalance ?? 0) > 0 ? existing.SmsBalance.ToString() : "", Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), Watermark = "0 = من رصيد المدرسة", VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        balCol.Children.Add(_balance);
        Grid.SetColumn(balCol, 0); lim.Children.Add(balCol);
        var stageCol = new StackPanel { Spacing = 5 };
        stageCol.Children.Add(Lbl("مقيّد بمرحلة"));
        _stage = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        stageCol.Children.Add(_stage);
        Grid.SetColumn(stageCol, 2); lim.Children.Add(stageCol);
        form.Children.Add(lim);

        var lim2 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        var classCol = new StackPanel { Spacing = 5 };
        classCol.Children.Add(Lbl("مقيّد بصف"));
        _class = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        classCol.Children.Add(_class);
        Grid.SetColumn(classCol, 0); lim2.Children.Add(classCol);
        var chkCol = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6) };
        chkCol.Children.Add(Ui.LabeledCheck("تحقق من الرصيد قبل الإرسال", existing?.CheckBalanceBeforeSend ?? false, out _checkBalance, null, 12, false));
        Grid.SetColumn(chkCol, 2); lim2.Children.Add(chkCol);
        form.Children.Add(lim2);

        // New users default to active; an edit keeps the stored flag.
        form.Children.Add(Ui.LabeledCheck("الحساب مفعّل", existing?.IsActive ?? true, out _active, null, 13, false));

        // تحميل المراحل والصفوف
        _ = LoadScopeAsync(existing);

        _err = new TextBlock { Foreground = Tok("Danger"), FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var btns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        var save = new Button { Content = "حفظ", Height = 44 };
        save.Classes.Add("primary");
        // On a failed check the message is shown under the form and the window stays open.
        save.Click += (_, _) => { var e = ValidMsg(); if (e == null) Close(true); else { _err.Text = e; _err.IsVisible = true; } };
        var cancel = new Button { Content = "إلغاء", Height = 44 };
        cancel.Classes.Add("secondary");
        cancel.Click += (_, _) => Close(false);
        btns.Children.Add(save); btns.Children.Add(cancel);

        // العنوان + النموذج داخل بطاقة
        var dim = new StackPanel { Margin = new Thickness(22, 20), Spacing = 14 };
        // Uses the mode-specific Title set at the top of the constructor.
        dim.Children.Add(new TextBlock { Text = Title, FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        dim.Children.Add(new Border
        {
            Background = Tok("InputBg"),
            BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Child = form,
        });
        dim.Children.Add(_err);
        dim.Children.Add(btns);

        // Escape has the same effect as the cancel button.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(false); };
        var frame = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = new ScrollViewer { Content = dim },
        };
        Content = frame;
    }

    /// <summary>
    /// Runs unawaited from the constructor, so the dialog is usable before it finishes. Until the
    /// boxes are filled, the scope properties return the stored limits.
    /// </summary>
    private async Task LoadScopeAsync(SubUserInit existing)
    {
        var stages = await ApiClient.Instance.GetStagesAsync();
        // Passing null asks for classes of all stages.
        _allClasses = await ApiClient.Instance.GetClassesAsync(null); // كل الصفوف
        // A failed request comes back as an empty list: the boxes then stay empty and the stored
        // limits are kept rather than read as none.
        if (stages.Count == 0 && existing?.ScopeStageId != null || _allClasses.Count == 0 && existing?.ScopeClassId != null) return;
        // Reached when nothing stored would be lost. For example, with stored stage 3 and an empty
        // stage list the method returns early, and VScopeStageId still yields 3. With no stored
        // limits and empty lists, the stage box gets only the "all" entry.
        _stage.Items.Clear();
        _stage.Items.Add(new ComboBoxItem { Content = "كل المراحل", Tag = (int?)null });
        foreach (var s in stages) _stage.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Id });
        SelectByTag(_stage, existing?.ScopeStageId);
        // Attached after the initial selection, so that selection does not trigger an extra
        // refill. Later stage changes pass null, which resets the class box to "all".
        _stage.SelectionChanged += (_, _) => FillClasses(null);
        // Restores the stored class after the stage filter has been applied.
        FillClasses(existing?.ScopeClassId);
    }

    private void FillClasses(int? preselect)
    {
        // The "all" entry's tag is null, which lists every class.
        var stageId = (_stage.SelectedItem as ComboBoxItem)?.Tag as int?;
        _class.Items.Clear();
        _class.Items.Add(new ComboBoxItem { Content = "كل الصفوف", Tag = (int?)null });
        foreach (var c in _allClasses.Where(c => !stageId.HasValue || c.StageId == stageId))
            _class.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
        // A stored class that is not under the selected stage is not found, so the box falls back
        // to "all". For example, class 7 under stage 2 while stage 3 is selected.
        SelectByTag(_class, preselect);
    }

    /// <summary>
    /// Selects the item whose int tag matches. A null tag or no match selects index 0, which for
    /// both boxes is the "all" entry.
    /// </summary>
    private static void SelectByTag(ComboBox cb, int? tag)
    {
        if (tag != null)
            foreach (var it in cb.Items)
                if (it is ComboBoxItem ci && ci.Tag is int id && id == tag) { cb.SelectedItem = ci; return; }
        cb.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the first failing message in order name, login name, password, or null when all
    /// pass. The length check applies only when adding, e.g. "12345" is rejected at length 5.
    /// </summary>
    private string ValidMsg()
    {
        if (string.IsNullOrWhiteSpace(VName)) return "الاسم مطلوب.";
        if (string.IsNullOrWhiteSpace(VUsername)) return "اسم المستخدم مطلوب.";
        if (!_edit && VPassword.Length < 6) return "كلمة المرور ٦ أحرف على الأقل.";
        return null;
    }

    private static TextBlock Lbl(string t) => new() { Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") };
    /// <summary>
    /// Looks the key up in the running application's resources; a missing key or a non-brush value
    /// falls back to gray.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;
}
