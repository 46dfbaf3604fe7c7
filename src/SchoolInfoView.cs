/*
 * Screen for editing the school's record: identity fields, staff names, a printed header text and
 * two logo images. The constructor first builds the whole control tree, which fills the text-box
 * dictionary, the three combo boxes and the logo preview fields. It then starts LoadAsync without
 * awaiting it, and LoadAsync fetches the record through ApiClient and writes it into those
 * controls. PickLogo reads a chosen file, passes it through CropImageDialog and hands the returned
 * base64 to SetLogo, which keeps the string and shows a preview. Save reads every control back
 * into a SchoolDto, rebuilds the header's last line from the school name and sends it, then
 * reports the outcome in a ConfirmDialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Material.Icons;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>بيانات المدرسة للطباعة — تُعبأ من سجل المدرسة وتعود عليه.</summary>
public class SchoolInfoView : UserControl
{
    /// <summary>
    /// Build must run before LoadAsync, because LoadAsync writes into the controls Build registers.
    /// The load task is discarded, so the screen appears at once and fills in when the request
    /// returns; an exception from it is not observed here.
    /// </summary>
    public SchoolInfoView() { Content = Build(); _ = LoadAsync(); }

    /// <summary>
    /// Text boxes keyed by short names such as "name" or "manager", filled by T during Build.
    /// LoadAsync and Save index this dictionary directly, so every key they use must have been
    /// registered by a T call, or a KeyNotFoundException follows.
    /// </summary>
    private readonly Dictionary<string, TextBox> _t = new();
    private ComboBox _gender = null!, _cal = null!, _mgrTitle = null!;
    private TextBox _print = null!;
    /// <summary>
    /// Generic header lines that precede the school name. BuildPrintHeader uses them when no stored
    /// header exists, and Build uses them as the box's starting text.
    /// </summary>
    private const string HeaderTopLines =
        "المملكة العربية السعودية\nوزارة التعليم\nالإدارة العامة للتعليم بمحافظة .....";

    // الشعار الذي ستحفظه المدرسة (base64) + معاينته
    private string? _logoB64, _logoMinB64;
    /// <summary>
    /// The image controls and hint texts are created in LogoBlock. They stay null until Build has
    /// run, which is why SetLogo checks each one before use.
    /// </summary>
    private Image? _logoImg, _logoMinImg;
    private TextBlock? _logoHint, _logoMinHint;

    // ===== بناء الشاشة =====
    private Control Build()
    {
        var panel = new StackPanel { Margin = new Thickness(26, 22), Spacing = 16 };

        panel.Children.Add(new TextBlock { Text = "بيانات المدرسة",
            FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        panel.Children.Add(new TextBlock
        {
            Text = "السجل الرسمي للمدرسة وطاقمها — تظهر في ترويسة الكشوف والخطابات",
            FontSize = 13.5, Foreground = Res("TextMuted")
        });

        // ===== هوية المدرسة =====
        var sec1 = new StackPanel { Spacing = 12 };
        sec1.Children.Add(Section("هوية المدرسة"));
        // Each T call both creates the box and registers it under its key, so these keys are the
        // ones LoadAsync and Save read back.
        sec1.Children.Add(Row2(Field("اسم المدرسة", T("name")), Field("الرقم الوزاري", T("no"))));
        // The first argument of Combo is ignored. The item strings are what Select matches against
        // and what Sel returns, so they are the exact values stored in the record.
        _gender = Combo("نظام الدراسة", "بنين", "بنات", "مشترك");
        _cal = Combo("التقويم", "هجري", "ميلادي");
        sec1.Children.Add(Row2(WrapCombo("نظام الدراسة", _gender),
                               WrapCombo("التقويم المستخدم", _cal)));
        sec1.Children.Add(Row2(Field("جوال المدرسة", T("mobile")), Field("البريد الإلكتروني", T("email"))));
        panel.Children.Add(Card(sec1));

        // ===== طاقم المدرسة =====
        var sec2 = new StackPanel { Spacing = 12 };
        sec2.Children.Add(Section("طاقم المدرسة (يظهر في الطباعة)"));
        _mgrTitle = Combo("المسمّى", "مدير المدرسة", "قائد المدرسة");
        sec2.Children.Add(Row2(WrapCombo("مسمّى القائد", _mgrTitle), Field("اسم المدير / القائد", T("manager"))));
        sec2.Children.Add(Row2(Field("وكيل المدرسة", T("deputy")), Field("الموجّه الطلابي", T("counselor"))));
        sec2.Children.Add(Row2(Field("رائد النشاط", T("activity")), Field("أمين مصادر التعلم", T("resources"))));
        panel.Children.Add(Card(sec2));

        // ===== كليشة الطباعة + الشعارات =====
        var sec3 = new StackPanel { Spacing = 10 };
        sec3.Children.Add(Section("كليشة الطباعة"));
        sec3.Children.Add(Hint("نص الترويسة — السطر الأخير هو اسم المدرسة ويتحدّث تلقائياً عند تغييره (يظهر أعلى الكشوف والخطابات)"));
        // The initial text ends with a newline, giving an empty last line. BuildPrintHeader drops
        // that line and puts the school name in its place.
        _print = new TextBox
        {
            MinHeight = 90, Text = HeaderTopLines + "\n",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(10), FontSize = 13.5,
            Background = Res("InputBg"), BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1)
        };
        sec3.Children.Add(_print);
        sec3.Children.Add(Hint("الشعارات (تظهر أعلى الكشوف والخطابات المطبوعة)"));
        // The false/true flag decides whether the block feeds the school or the ministry logo
        // fields.
        sec3.Children.Add(Row2(LogoBlock("شعار المدرسة", false), LogoBlock("شعار الوزارة", true)));
        panel.Children.Add(Card(sec3));

        // ===== حفظ =====
        var save = new Button
        {
            Classes = { "primary" }, Height = 42,
            Content = AccountIcons.IconLabel(MaterialIconKind.ContentSave, "حفظ بيانات المدرسة", Brushes.White),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Save is awaited inside the handler, so a second click during a pending save starts a
        // second request.
        save.Click += async (_, _) => await Save();
        panel.Children.Add(save);

        return new ScrollViewer { Content = panel };
    }

    private static Border Card(Control child) => new()
    {
        Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 20),
        Child = child
    };

    /// <summary>
    /// Creates a styled text box and registers it in _t under key. If the same key is used twice,
    /// the later box replaces the earlier one.
    /// </summary>
    private TextBox T(string key)
    {
        var tb = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        StyleInput(tb);
        _t[key] = tb;
        return tb;
    }

    private static void StyleInput(TextBox tb)
    {
        tb.Height = 42;
        tb.CornerRadius = new CornerRadius(10);
        tb.FontSize = 13.5;
        tb.Background = Res("InputBg");
        tb.BorderBrush = Res("InputBorder");
        tb.BorderThickness = new Thickness(1);
    }

    // تنسيق ترويسة الطباعة: السطور العامة + اسم المدرسة (سطر أخير يولّده البرنامج)
    private static string BuildPrintHeader(string? stored, string? name)
    {
        // The name is trimmed and null becomes empty. A missing name therefore leaves an empty
        // last line rather than failing.
        name = (name ?? "").Trim();
        // With no stored header, the default lines are used. For example, a null stored value with
        // name "X" gives HeaderTopLines + "\nX".
        if (string.IsNullOrWhiteSpace(stored))
            return HeaderTopLines + "\n" + name;
        // السطور العامة = كل ما قبل السطر الأخير
        var nl = stored.Replace("\r\n", "\n").Replace("\r", "\n");
        // Line endings were normalised to "\n" first, so CRLF and lone CR split the same way.
        var lines = nl.Split('\n');
        // Keeps every line except the last, because the last line is always replaced by the name.
        // For example, "A\nB\nOld" with name "New" becomes "A\nB\nNew". A single-line text keeps
        // nothing, giving "\nNew".
        var generic = string.Join("\n", System.Linq.Enumerable.Take(lines, Math.Max(0, lines.Length - 1)));
        return generic + "\n" + name;
    }
    private async Task LoadAsync()
    {
        // The login is made sure before the record request so that GetSchoolAsync runs with a
        // session.
        await ApiClient.Instance.EnsureLoginAsync();
        var s = await ApiClient.Instance.GetSchoolAsync();
        // With no record, the controls keep their defaults: empty boxes, no combo selection and
        // the default header.
        if (s == null) return;
        _t["name"].Text = s.Name; _t["no"].Text = s.SchoolNo ?? "";
        _t["mobile"].Text = s.Mobile ?? ""; _t["email"].Text = s.Email ?? "";
        _t["manager"].Text = s.ManagerName ?? ""; _t["deputy"].Text = s.DeputyName ?? "";
        _t["counselor"].Text = s.CounselorName ?? ""; _t["activity"].Text = s.ActivityLeader ?? "";
        _t["resources"].Text = s.ResourcesKeeper ?? "";
        // The stored header's last line is replaced with the current name, so the box shows the
        // same header that Save would produce.
        _print.Text = BuildPrintHeader(s.PrintHeader, s.Name);
        // A stored value that matches no item leaves that combo unselected.
        Select(_gender, s.SchoolGender); Select(_cal, s.DateType); Select(_mgrTitle, s.ManagerTitle);
        // Blank base64 values are turned into null, so the preview shows the "no logo" state.
        SetLogo(string.IsNullOrWhiteSpace(s.LogoBase64) ? null : s.LogoBase64, false);
        SetLogo(string.IsNullOrWhiteSpace(s.MinistryLogoBase64) ? null : s.MinistryLogoBase64, true);
    }

    // ===== شعار المدرسة / الوزارة: رفع من الجهاز + معاينة + إزالة =====
    private Control LogoBlock(string label, bool isMinistry)
    {
        var img = new Image { Width = 84, Height = 84, Stretch = Stretch.Uniform };
        var frame = new Border
        {
            Width = 92, Height = 92, BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Background = Res("InputBg"), Child = img
        };
        var hint = new TextBlock
        {
            Text = "لم يُرفع شعار.", FontSize = 11.5, Foreground = Res("TextFaint"),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        };
        // These fields are how SetLogo later finds the preview for each kind of logo.
        if (isMinistry) { _logoMinImg = img; _logoMinHint = hint; }
        else { _logoImg = img; _logoHint = hint; }

        var pick = new Button
        {
            Classes = { "secondary" }, Height = 42,
            Content = AccountIcons.IconLabel(MaterialIconKind.FileUpload, "اختيار صورة…", Res("TextSecondary"))
        };
        pick.Click += async (_, _) => await PickLogo(isMinistry);

        var rm = new Button { Classes = { "secondary" }, Height = 42, Content = "إزالة" };
        // Clearing sets the stored base64 to null, which Save sends as an empty string.
        rm.Click += (_, _) => SetLogo(null, isMinistry);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { pick, rm } };
        var info = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { hint, btns } };

        var tile = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 4, 0, 0),
            Children = { frame, info }
        };

        return new StackPanel
        {
            Spacing = 4,
            Children = { Lbl(label), tile }
        };
    }

    private async Task PickLogo(bool isMinistry)
    {
        // The file picker and the crop dialog need a Window owner. Without one, picking does
        // nothing.
        var top = TopLevel.GetTopLevel(this) as Window;
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = isMinistry ? "اختيار شعار الوزارة" : "اختيار شعار المدرسة",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("صور") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } } }
        });
        // A cancelled picker returns an empty list.
        if (files.Count == 0) return;
        byte[] bytes;
        // The whole file is read into memory for the crop dialog. Any read failure quietly
        // abandons the pick.
        try { await using var s = await files[0].OpenReadAsync(); using var ms = new MemoryStream();
              await s.CopyToAsync(ms); bytes = ms.ToArray(); }
        catch { return; }
        // إطار قص مربع قبل الرفع (مع إمكانية التدوير)؛ إلغاء القص = رفع الصورة كاملة
        string? b64;
        // The dialog returns the base64 that is saved. Exceptions from the dialog abandon the
        // pick.
        try { b64 = await new CropImageDialog(bytes).ShowDialog<string?>(top); }
        catch { return; }
        // A null or empty result leaves the current logo unchanged.
        if (string.IsNullOrEmpty(b64)) return;
        SetLogo(b64, isMinistry);
    }

    private void SetLogo(string? b64, bool isMinistry)
    {
        var img = isMinistry ? _logoMinImg : _logoImg;
        var hint = isMinistry ? _logoMinHint : _logoHint;
        // The field takes the new value before any decoding is tried, so Save sends this string
        // even if the preview cannot show it.
        if (isMinistry) { _logoMinB64 = b64; } else { _logoB64 = b64; }
        // Null or whitespace counts as removal and resets the preview and the hint.
        if (string.IsNullOrWhiteSpace(b64))
        {
            if (img != null) img.Source = null;
            if (hint != null) hint.Text = "لم يُرفع شعار.";
            return;
        }
        try
        {
            // Invalid base64 or bytes that are not an image throw here. The catch then clears the
            // preview but leaves the hint text as it was.
            var bytes = Convert.FromBase64String(b64);
            using var ms = new MemoryStream(bytes);
            if (img != null) img.Source = new Bitmap(ms);
            if (hint != null) hint.Text = "تم تحميل الشعار ✓";
        }
        catch { if (img != null) img.Source = null; }
    }

    // ===== حفظ =====
    private async Task Save()
    {
        // Only the name is trimmed; the other text fields go out as typed and may be null. The
        // header is rebuilt from the untrimmed name box, and BuildPrintHeader trims that name.
        var dto = new SchoolDto
        {
            Name = _t["name"].Text?.Trim() ?? "",
            SchoolNo = _t["no"].Text,
            Mobile = _t["mobile"].Text,
            Email = _t["email"].Text,
            SchoolGender = Sel(_gender),
            DateType = Sel(_cal),
            PrintHeader = BuildPrintHeader(_print.Text, _t["name"].Text),
            ManagerTitle = Sel(_mgrTitle),
            ManagerName = _t["manager"].Text,
            DeputyName = _t["deputy"].Text,
            CounselorName = _t["counselor"].Text,
            ActivityLeader = _t["activity"].Text,
            ResourcesKeeper = _t["resources"].Text,
            LogoBase64 = _logoB64 ?? "",
            MinistryLogoBase64 = _logoMinB64 ?? ""
        };
        // The server's answer decides the message shown. The dialog text attributes a failure to
        // the account not being the owner.
        var r = await ApiClient.Instance.UpdateSchoolAsync(dto);
        // The result dialog appears only when the control sits inside a Window.
        if (TopLevel.GetTopLevel(this) is Window top)
            await new ConfirmDialog(r.IsSuccessStatusCode ? "تم ✓" : "تعذّر",
                r.IsSuccessStatusCode ? "تم حفظ بيانات المدرسة." : "تعذّر الحفظ (متاح لصاحب الحساب فقط).",
                "حسناً", danger: false).ShowDialog<bool>(top);
    }

    // ===== مساعدات الحقول =====
    private static ComboBox Combo(string _, params string[] items)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 42,
            CornerRadius = new CornerRadius(10), FontSize = 13.5,
            Background = Res("InputBg"), BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1) };
        // Every item is a ComboBoxItem with string content. Select and Sel depend on this to
        // compare and read values.
        foreach (var it in items) c.Items.Add(new ComboBoxItem { Content = it });
        return c;
    }
    private static void Select(ComboBox c, string? val)
    {
        // Finds the first item whose text equals val exactly. A null val or no match leaves the
        // current selection as it was.
        for (int i = 0; i < c.Items.Count; i++)
            if (c.Items[i] is ComboBoxItem it && it.Content?.ToString() == val) { c.SelectedIndex = i; return; }
    }
    /// <summary>
    /// Gives null when nothing is selected.
    /// </summary>
    private static string? Sel(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Content?.ToString();
    private static Control WrapCombo(string label, ComboBox c) =>
        new StackPanel { Spacing = 4, Children = { Lbl(label), c } };

    private static Control Field(string label, Control c) =>
        new StackPanel { Spacing = 4, Children = { Lbl(label), c } };

    private static Control Row2(Control a, Control b)
    {
        // Two equal star columns separated by a fixed 12-pixel gap. The controls go into columns 0
        // and 2.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        Grid.SetColumn(a, 0);
        Grid.SetColumn(b, 2);
        g.Children.Add(a);
        g.Children.Add(b);
        return g;
    }

    private static TextBlock Section(string t) => new()
    {
        Text = t, FontWeight = FontWeight.ExtraBold, FontSize = 15, Foreground = Res("BrandPrimary"),
        Margin = new Thickness(0, 0, 0, 2)
    };

    private static TextBlock Lbl(string t) => new()
    {
        Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary")
    };

    private static TextBlock Hint(string t) => new()
    {
        Text = t, FontSize = 11.5, FontWeight = FontWeight.Normal, Foreground = Res("TextFaint"),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Falls back to gray when the key is missing or the resource is not a brush. It assumes an
    /// application instance exists.
    /// </summary>
    private static IBrush Res(string key) =>
        Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;
}
