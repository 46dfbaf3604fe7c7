/*
 * Builds an account-settings panel in code and fills it from the account service after
 * construction. The constructor builds the control tree first, storing the inputs in fields. It
 * then starts LoadAsync without awaiting it, so the form shows empty until the login check and
 * account fetch finish. The save, password, email and logout buttons call ApiClient.Instance and
 * report results in modal dialogs owned by the hosting Window. All colors come from application
 * resources through Res, which falls back to gray.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>بيانات الحساب — تُحمَّل تلقائياً عند الفتح.</summary>
public class AccountSettingsView : UserControl
{
    /// <summary>
    /// These are assigned inside Build, which the constructor runs before LoadAsync starts, so
    /// loading always finds real controls here.
    /// </summary>
    private TextBox _id = null!, _name = null!, _username = null!, _mobile = null!, _email = null!, _status = null!;
    private ComboBox _country = null!;
    /// <summary>
    /// _emailState is the status pill returned by BuildEmailPill; _emailDot and _emailLbl are its
    /// inner parts, which SetEmailState recolors in place.
    /// </summary>
    private Border _emailState = null!, _emailDot = null!;
    private TextBlock _emailLbl = null!;

    /// <summary>
    /// LoadAsync preselects a country only when the server's country string equals one of these
    /// texts exactly, and Save sends the selected text back unchanged.
    /// </summary>
    private static readonly string[] Countries = { "المملكة العربية السعودية", "الإمارات العربية المتحدة", "الكويت", "قطر", "البحرين", "سلطنة عُمان", "مصر", "الأردن", "أخرى" };

    public AccountSettingsView()
    {
        Content = Build();
        // The task is discarded, so the constructor returns before any data arrives.
        // ConfigureAwait(true) inside LoadAsync keeps the later field writes on the UI context.
        _ = LoadAsync();
    }

    private Control Build()
    {
        var root = new StackPanel { Margin = new Thickness(26, 22), Spacing = 16 };
        root.Children.Add(new TextBlock { Text = "إعدادات الحساب", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        root.Children.Add(new TextBlock { Text = "بيانات صاحب الحساب وعمليات الأمان", FontSize = 13.5, Foreground = Res("TextMuted") });

        var form = new StackPanel { Spacing = 12 };
        form.Children.Add(Section("إعدادات الحساب"));

        // صف 1: رقم العضوية + الاسم الكامل
        form.Children.Add(Row2(Field("رقم العضوية", _id = RO()), Field("الاسم الكامل", _name = Tb())));

        // صف 2: اسم المستخدم + الجوال
        form.Children.Add(Row2(Field("اسم المستخدم", _username = RO()), Field("رقم الجوال وواتساب", _mobile = Tb())));

        // الايميل + شارة الحالة (التفعيل)
        _email = RO();
        // This must run before any SetEmailState call, because it is what assigns _emailDot and
        // _emailLbl.
        _emailState = BuildEmailPill();
        // The email box stretches in the first column, a 10-unit gap follows, and the pill takes
        // only the width of its content.
        var emailRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,Auto") };
        Grid.SetColumn(_email, 0);
        emailRow.Children.Add(_email);
        var statusWrap = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        statusWrap.Children.Add(_emailState);
        Grid.SetColumn(statusWrap, 2);
        emailRow.Children.Add(statusWrap);

        // صف 3: الايميل + حالة الحساب
        form.Children.Add(Row2(Field("الايميل", emailRow), Field("حالة الحساب", _status = RO())));

        // dropdown الدولة
        _country = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 42, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = Res("InputBg"), BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1) };
        foreach (var c in Countries) _country.Items.Add(new ComboBoxItem { Content = c });
        // The empty Panel fills the second column, so the country field stays half width like the
        // fields in the rows above.
        form.Children.Add(Row2(Field("الدولة", _country), new Panel()));

        // حفظ
        var saveBtn = new Button { Height = 42, Content = AccountIcons.IconLabel(Material.Icons.MaterialIconKind.ContentSave, "حفظ", Brushes.White, 16), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        saveBtn.Classes.Add("primary");
        saveBtn.Click += async (_, _) => await Save();
        form.Children.Add(saveBtn);
        root.Children.Add(Card(form));

        // ===== المزيد من العمليات — كرت منفصل =====
        var ops = new StackPanel { Spacing = 14 };
        ops.Children.Add(Section("المزيد من العمليات"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        var pbtn = new Button { Height = 42, Content = AccountIcons.IconLabel(Material.Icons.MaterialIconKind.Lock, "تغيير كلمة المرور", Res("TextSecondary"), 16) };
        pbtn.Classes.Add("secondary");
        pbtn.Click += async (_, _) => await ChangePassword();

        var mbtn = new Button { Height = 42, Content = AccountIcons.IconLabel(Material.Icons.MaterialIconKind.Email, "تغيير الايميل", Res("TextSecondary"), 16) };
        mbtn.Classes.Add("secondary");
        mbtn.Click += async (_, _) => await ChangeEmail();

        var xbtn = new Button { Height = 42, Content = AccountIcons.IconLabel(Material.Icons.MaterialIconKind.Logout, "خروج", Brushes.White, 16) };
        xbtn.Classes.Add("dangerSolid");
        xbtn.Click += async (_, _) => await Logout();

        actions.Children.Add(pbtn); actions.Children.Add(mbtn); actions.Children.Add(xbtn);
        ops.Children.Add(actions);
        root.Children.Add(Card(ops));

        // The scroll viewer lets both cards scroll when the window is shorter than the form.
        return new ScrollViewer { Content = root };
    }

    private static Border Card(Control child) =>
        new() { Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 20), Child = child };

    /// <summary>شارة حالة الايميل: «مفعل» / «غير مُدخل».</summary>
    private Border BuildEmailPill()
    {
        // The pill starts in the active look (success dot, active label) until LoadAsync sets the
        // real state.
        _emailDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Res("Success"), VerticalAlignment = VerticalAlignment.Center };
        _emailLbl = new TextBlock { Text = "مفعل", FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Res("SubText"), VerticalAlignment = VerticalAlignment.Center };
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(_emailDot);
        inner.Children.Add(_emailLbl);
        return new Border { Background = Res("SubBg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4), HorizontalAlignment = HorizontalAlignment.Left, Child = inner };
    }

    /// <summary>تحديث شارة حالة الايميل حسب وجود بريد.</summary>
    private void SetEmailState(bool active)
    {
        // When false, the label and dot turn faint and the pill takes the same chip background as
        // the read-only text boxes.
        _emailLbl.Text = active ? "مفعل" : "غير مُدخل";
        _emailLbl.Foreground = active ? Res("SubText") : Res("TextFaint");
        _emailDot.Background = active ? Res("Success") : Res("TextFaint");
        _emailState.Background = active ? Res("SubBg") : Res("GradeChipBg");
    }

    private async Task LoadAsync()
    {
        // If login cannot be ensured, or no account comes back, the method returns quietly and
        // every field stays blank.
        if (!await ApiClient.Instance.EnsureLoginAsync().ConfigureAwait(true)) return;
        var a = await ApiClient.Instance.GetAccountAsync().ConfigureAwait(true);
        if (a == null) return;
        _id.Text = a.Id.ToString();
        _name.Text = a.ContactName ?? "";
        _username.Text = a.Username ?? "";
        _mobile.Text = a.Mobile ?? "";
        _email.Text = a.Email ?? "";
        // An email that is null, empty or only whitespace counts as not entered.
        SetEmailState(!string.IsNullOrWhiteSpace(a.Email));   // شارة تفعيل الايميل
        // A null status is shown as a dash, not an empty box.
        _status.Text = a.Status ?? "—";
        // اختيار الدولة من القائمة تلقائياً
        for (int i = 0; i < _country.Items.Count; i++)
            if (_country.Items[i] is ComboBoxItem ci && ci.Content?.ToString() == a.Country) { _country.SelectedIndex = i; break; }
    }

    private async Task Save()
    {
        // Only the trimmed name, the trimmed mobile and the country text are sent. The country is
        // null when nothing is selected, for example when the loaded country matched no list
        // entry.
        var ok = await ApiClient.Instance.UpdateAccountAsync(_name.Text?.Trim(), _mobile.Text?.Trim(), (_country.SelectedItem as ComboBoxItem)?.Content?.ToString()).ConfigureAwait(true);
        // The result dialog appears only when the view sits inside a Window. Otherwise the
        // response is dropped without any message.
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is Avalonia.Controls.Window w)
            await new ConfirmDialog(ok.IsSuccessStatusCode ? "تم ✓" : "تعذّر",
                ok.IsSuccessStatusCode ? "تم حفظ إعدادات الحساب." : "تعذّر الحفظ (متاح لصاحب الحساب فقط).", "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }

    private async Task ChangePassword()
    {
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window w) return;
        // The success notice appears only when the dialog returns true. A false result shows
        // nothing further.
        var ok = await new ChangePasswordDialog().ShowDialog<bool>(w);
        if (ok) await new ConfirmDialog("تم ✓", "تم تغيير كلمة المرور بنجاح.", "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }

    private async Task ChangeEmail()
    {
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window w) return;
        // The dialog is prefilled with the current email. A null, empty or whitespace result is
        // treated as cancel and stops here.
        var email = await new InputDialog("تغيير الايميل", "البريد الإلكتروني الجديد", _email.Text ?? "", "name@example.com").ShowDialog<string>(w);
        if (string.IsNullOrWhiteSpace(email)) return;
        var resp = await ApiClient.Instance.ChangeEmailAsync(email.Trim());
        // The field and pill are updated only on success, and they store the trimmed address that
        // was actually sent.
        if (resp.IsSuccessStatusCode) { _email.Text = email.Trim(); SetEmailState(true); }
        await new ConfirmDialog(resp.IsSuccessStatusCode ? "تم ✓" : "تعذّر",
            resp.IsSuccessStatusCode ? "تم تحديث البريد الإلكتروني." : "تعذّر التحديث (تحقّق من صحة البريد، ومتاح لصاحب الحساب فقط).", "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }

    /// <summary>تسجيل الخروج: مسح الجلسة والعودة لشاشة الدخول.</summary>
    private async Task Logout()
    {
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is not Avalonia.Controls.Window w) return;
        // The final true argument is the only one of the dialog calls in this view that passes
        // true, and it is used for this destructive confirm.
        var yes = await new ConfirmDialog("تسجيل الخروج", "هل تريد الخروج من الحساب؟", "خروج", true, "إلغاء").ShowDialog<bool>(w);
        if (!yes) return;
        // The session is cleared before the login window is created, so that window starts logged
        // out.
        ApiClient.Instance.Logout();
        var login = new LoginWindow();
        // The desktop main window is reassigned before the old window closes. Under the
        // main-window shutdown mode, closing w would otherwise end the application.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
            life.MainWindow = login;
        login.Show();
        w.Close();
    }

    /// <summary>
    /// Editable input with the standard input colors. RO below differs only in being read-only,
    /// with the chip background and muted text.
    /// </summary>
    private static TextBox Tb() => new() { Height = 42, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = Res("InputBg"), BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1) };
    private static TextBox RO() => new() { Height = 42, CornerRadius = new CornerRadius(10), FontSize = 13.5, IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center, Background = Res("GradeChipBg"), Foreground = Res("TextMuted"), BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1) };

    private static Control Field(string label, Control c) { var s = new StackPanel { Spacing = 4 }; s.Children.Add(Lbl(label)); s.Children.Add(c); return s; }
    /// <summary>
    /// Places two controls in equal-width columns with a fixed 12-unit gap between them.
    /// </summary>
    private static Control Row2(Control a, Control b) { var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") }; Grid.SetColumn(a, 0); Grid.SetColumn(b, 2); g.Children.Add(a); g.Children.Add(b); return g; }
    private static TextBlock Section(string t) => new() { Text = t, FontWeight = FontWeight.ExtraBold, FontSize = 15, Foreground = Res("BrandPrimary"), Margin = new Thickness(0, 0, 0, 2) };
    private static TextBlock Lbl(string t) => new() { Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary") };

    /// <summary>
    /// Returns gray when no Application exists, when the key is missing, or when the resource is
    /// not a brush.
    /// </summary>
    private static IBrush Res(string key) => Avalonia.Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;
}
