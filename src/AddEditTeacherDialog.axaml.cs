/*
 * Dialog that collects a teacher's name, national ID and mobile number, either empty for adding or
 * prefilled for editing, and closes with true only when validation passes. Validate clears every
 * error marker, checks the fields in order, shows a message and the "invalid" style on each
 * failing box, and focuses the first one. Typing into a field clears that field's error. Callers
 * read the trimmed values through VName, VNationalId and VMobile once the dialog returns true.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MidaLix.Views;

public partial class AddEditTeacherDialog : Window
{
    private readonly TextBox _name;
    private readonly TextBox _nationalId;
    private readonly TextBox _mobile;
    private readonly TextBlock _errName;
    private readonly TextBlock _errNationalId;
    private readonly TextBlock _errMobile;

    // Add mode.
    public AddEditTeacherDialog() : this(null, null, null) { }

    // Edit mode — prefilled.
    public AddEditTeacherDialog(string? name, string? nationalId = null, string? mobile = null)
    {
        InitializeComponent();
        Ui.ConstrainToScreen(this, 0.94, 0.96);
        _name = this.FindControl<TextBox>("TxtName")!;
        _nationalId = this.FindControl<TextBox>("TxtNationalId")!;
        _mobile = this.FindControl<TextBox>("TxtMobile")!;
        _errName = this.FindControl<TextBlock>("ErrName")!;
        _errNationalId = this.FindControl<TextBlock>("ErrNationalId")!;
        _errMobile = this.FindControl<TextBlock>("ErrMobile")!;

        // A non-null name switches the dialog to edit mode; a null ID or mobile becomes empty
        // text.
        if (name != null)
        {
            Title = "تعديل بيانات معلم";
            _name.Text = name;
            _nationalId.Text = nationalId ?? "";
            _mobile.Text = mobile ?? "";
            this.FindControl<TextBlock>("HeaderTitle")!.Text = "تعديل بيانات المعلم";
        }

        // Editing a field hides its error right away instead of waiting for the next save.
        _name.TextChanged += (_, _) => ClearError(_name, _errName);
        _nationalId.TextChanged += (_, _) => ClearError(_nationalId, _errNationalId);
        _mobile.TextChanged += (_, _) => ClearError(_mobile, _errMobile);

        // Escape closes with false, the same result as Cancel.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(false); };
    }

    /// <summary>
    /// Trimmed, and empty when the text is null.
    /// </summary>
    public string VName => _name.Text?.Trim() ?? "";
    public string VNationalId => _nationalId.Text?.Trim() ?? "";
    public string VMobile => _mobile.Text?.Trim() ?? "";

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (!Validate()) return;
        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Shows the error state on the open dialog without closing it; the result is discarded.
    /// </summary>
    public void ShowValidationDemo() => Validate();

    private bool Validate()
    {
        // Clearing first removes errors left from an earlier save on fields that are now valid.
        ClearError(_name, _errName);
        ClearError(_nationalId, _errNationalId);
        ClearError(_mobile, _errMobile);
        // The ??= assignments keep the first failure in the order name, ID, mobile.
        TextBox? firstInvalid = null;

        // For example, "  Al  " trims to 2 characters and fails.
        if (string.IsNullOrWhiteSpace(_name.Text) || _name.Text.Trim().Length < 3)
        {
            SetError(_name, _errName, "يرجى إدخال اسم المعلم (٣ أحرف على الأقل).");
            firstInvalid ??= _name;
        }

        // National ID is optional, but validated when filled.
        var nid = NormalizeDigits(_nationalId.Text);
        // Empty passes because the ID is optional; "12345" fails on length, and 10 characters with
        // a non-digit fail too.
        if (nid.Length > 0 && (nid.Length != 10 || !nid.All(char.IsDigit)))
        {
            SetError(_nationalId, _errNationalId, "إن أُدخل رقم الهوية فيجب أن يكون ١٠ أرقام.");
            firstInvalid ??= _nationalId;
        }

        var mobile = NormalizeDigits(_mobile.Text);
        // For example, "0512345678" passes, while "0612345678" fails the prefix check.
        if (string.IsNullOrEmpty(mobile))
        {
            SetError(_mobile, _errMobile, "رقم الجوال مطلوب.");
            firstInvalid ??= _mobile;
        }
        else if (mobile.Length != 10 || !mobile.StartsWith("05"))
        {
            SetError(_mobile, _errMobile, "رقم الجوال يجب أن يبدأ بـ 05 ويكون ١٠ أرقام.");
            firstInvalid ??= _mobile;
        }

        // Exceptions from Focus are swallowed so that a focus failure cannot block the result.
        try { firstInvalid?.Focus(); } catch { }
        return firstInvalid == null;
    }

    private static void SetError(TextBox tb, TextBlock err, string message)
    {
        err.Text = message;
        err.IsVisible = true;
        // The check keeps the class from being added twice.
        if (!tb.Classes.Contains("invalid")) tb.Classes.Add("invalid");
    }

    private static void ClearError(TextBox tb, TextBlock err)
    {
        err.IsVisible = false;
        tb.Classes.Remove("invalid");
    }

    private static string NormalizeDigits(string? input) => Ar.Digits(input);
}
