/*
 * Builds a modal dialog that records a note or a permission for a fixed list of students, then
 * saves it through the API, prints it as a PDF slip, or passes the students to the send screen.
 * The constructor builds the whole layout. The type combo shows or hides the permission list, and
 * picking a permission copies its text into the text box, which every action reads. Saving and
 * printing both refuse empty trimmed text. Saving closes the dialog with true only on a successful
 * HTTP status, while the exit button and Escape close it with false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using MidaLix.Services;
using System.Net.Http;
using System.Net.Http.Json;

namespace MidaLix.Views;

// نافذة إضافة ملاحظة أو إذن لطلاب محددين، مع إرساله لأولياء أمورهم وطباعته.
public class AddNoteDialog : FormDialog
{
    /// <summary>
    /// The students every action works on. The list is kept by reference, not copied. Saving uses
    /// Id, printing uses Name, and sending uses Name and Mobile.
    /// </summary>
    private readonly List<(int Id, string Name, string Mobile)> _students;
    private readonly System.Globalization.UmAlQuraCalendar _hijri = new();

    /// <summary>
    /// These controls are assigned in the constructor before OnType first runs at its end, so the
    /// null! placeholders are never read.
    /// </summary>
    private ComboBox _type = null!;
    private ComboBox _perm = null!;
    private HijriDatePopover _date = null!;
    private Control _permField = null!;
    private TextBox _text = null!;

    /// <summary>
    /// Preset permission texts in display order. Choosing one replaces whatever is in the text box.
    /// </summary>
    private static readonly string[] Permissions =
    {
        "السماح له بدخول الفصل - الوكيل",
        "السماح له بالخروج المبكر من المدرسة",
        "السماح له بالدخول المتأخر للمدرسة",
        "السماح له بالاستئذان لمراجعة الإدارة",
        "تم استلام الطالب من قِبل ولي أمره"
    };

    public AddNoteDialog(List<(int Id, string Name, string Mobile)> students)
    {
        _students = students;
        Title = "إضافة ملاحظة أو إذن";
        Width = 480;
        Height = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        // The window itself is transparent and has no system frame. The rounded, shadowed card
        // built below is the only visible surface.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var stack = new StackPanel { Margin = new Thickness(24, 20), Spacing = 9 };
        stack.Children.Add(new TextBlock { Text = "إضافة ملاحظة أو إذن", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        stack.Children.Add(new TextBlock { Text = "للطلاب المحددين: " + Ar.Num(_students.Count), FontSize = 13.5, Foreground = Tok("TextMuted") });

        _date = new HijriDatePopover(DateTime.Today, false);
        _date.HorizontalAlignment = HorizontalAlignment.Stretch;
        _date.HorizontalContentAlignment = HorizontalAlignment.Right;
        stack.Children.Add(Field("التاريخ", _date));

        // The item order matters: IsPermission treats index 1, the second entry, as a permission
        // and index 0 as a note.
        _type = TextCombo("ملاحظة", "إذن");
        _type.SelectionChanged += (_, _) => OnType();
        stack.Children.Add(Field("النوع", _type));

        _perm = TextCombo(Permissions);
        // This overwrites any typed text each time the permission selection changes. Typing after
        // picking a preset keeps the edit until the next change.
        _perm.SelectionChanged += (_, _) =>
        {
            if (_perm.SelectedItem is ComboBoxItem it) _text.Text = it.Content?.ToString();
        };
        _permField = Field("الإذن", _perm);
        stack.Children.Add(_permField);

        _text = new TextBox { MinHeight = 120, CornerRadius = new CornerRadius(10), FontSize = 13.5, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        stack.Children.Add(Field("النص", _text));

        stack.Children.Add(new TextBlock { Text = "في حال عدم وجود الإذن المطلوب اكتبه مباشرةً في مربع النص.", FontSize = 11.5, Foreground = Tok("TextFaint"), TextWrapping = TextWrapping.Wrap });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var btnAdd = new Button { Classes = { "primary" }, Height = 44, Content = IconText(MaterialIconKind.Plus, "اضافة", 16, Brushes.White), Padding = new Thickness(14, 0) };
        btnAdd.Click += async (_, _) => await AddNote();
        var btnSend = new Button { Classes = { "secondary" }, Height = 44, Content = IconText(MaterialIconKind.MessageOutline, "ارسال", 16, Tok("TextSecondary")), Padding = new Thickness(12, 0) };
        btnSend.Click += (_, _) => SendToParents();
        var btnThermal = new Button { Classes = { "secondary" }, Height = 44, Content = IconText(MaterialIconKind.Printer, "حرارية", 16, Tok("TextSecondary")), Padding = new Thickness(12, 0) };
        btnThermal.Click += async (_, _) => await Print("thermal");
        var btnA4 = new Button { Classes = { "secondary" }, Height = 44, Content = IconText(MaterialIconKind.Printer, "عادية", 16, Tok("TextSecondary")), Padding = new Thickness(12, 0) };
        btnA4.Click += async (_, _) => await Print("a4");
        var btnCancel = new Button { Content = "خروج", Classes = { "secondary" }, Height = 44, Padding = new Thickness(12, 0) };
        btnCancel.Click += (_, _) => Close(false);
        actions.Children.Add(btnAdd);
        actions.Children.Add(btnSend);
        actions.Children.Add(btnThermal);
        actions.Children.Add(btnA4);
        actions.Children.Add(btnCancel);
        stack.Children.Add(actions);

        // Escape ends the dialog the same way as the exit button, with a false result.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };
        var card = new Border { Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16), BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000") };
        card.Child = new ScrollViewer { Content = stack };
        Content = card;
        // Applies the starting state once. Type index 0 is selected, so the permission field
        // starts hidden.
        OnType();
    }

    private bool IsPermission => _type.SelectedIndex == 1;

    private void OnType()
    {
        _permField.IsVisible = IsPermission;
        // The text is filled only when the box is blank, so typed text survives a switch to
        // permission. With a blank box, it receives the currently selected preset, which is the
        // first one unless changed.
        if (IsPermission && string.IsNullOrWhiteSpace(_text.Text) && _perm.SelectedItem is ComboBoxItem it) _text.Text = it.Content?.ToString();
    }

    private DateTime SelectedDate()
    {
        return _date.ValueOrToday;
    }

    private string HijriString()
    {
        // Gives the chosen date, or today, in the Umm al-Qura calendar as year/month/day. The year
        // is zero-padded to four digits and the month and day to two; this string is printed on
        // the slip.
        var hijri = new System.Globalization.UmAlQuraCalendar();
        var d = _date.ValueOrToday;
        return $"{hijri.GetYear(d):0000}/{hijri.GetMonth(d):00}/{hijri.GetDayOfMonth(d):00}";
    }

    private async System.Threading.Tasks.Task AddNote()
    {
        // With no students this returns without any message, unlike Print, which still goes ahead.
        if (_students.Count == 0) return;
        var txt = _text.Text?.Trim();
        if (string.IsNullOrWhiteSpace(txt)) { await AlertEmpty("يرجى إدخال نص الملاحظة أو الإذن قبل الإضافة."); return; }
        string type = IsPermission ? "إذن" : "ملاحظة";
        // Builds one record per student with the same type label and text and an amount of zero,
        // saved in one batch under the "note" category on the selected date.
        var items = _students.Select(s => (s.Id, type, 0m, txt));
        var res = await ApiClient.Instance.SaveRecordsBatchAsync(SelectedDate(), "note", items);
        // The result message appears only when the top level is a Window. On failure the dialog
        // stays open, so the user can retry without losing the text.
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is Window w)
            await new ConfirmDialog(res.IsSuccessStatusCode ? "تمت الإضافة ✓" : "تعذّر",
                res.IsSuccessStatusCode ? $"تم تسجيل {(IsPermission ? "الإذن" : "الملاحظة")} لـ {Ar.Num(_students.Count)} طالباً." : "تعذّر التسجيل.", "حسناً", false, "إلغاء").ShowDialog<bool>(w);
        if (res.IsSuccessStatusCode) Close(true);
    }

    private async System.Threading.Tasks.Task Print(string format)
    {
        var txt = _text.Text?.Trim();
        if (string.IsNullOrWhiteSpace(txt)) { await AlertEmpty("يرجى إدخال نص الملاحظة أو الإذن قبل الطباعة."); return; }
        string type = IsPermission ? "إذن" : "ملاحظة";
        // Only the student names go to the slip; the other two tuple slots are always null.
        var pdf = await ApiClient.Instance.PrintNoteSlipAsync(format, type, txt, HijriString(), _students.Select(s => (s.Name, (string?)null, (string?)null)));
        if (pdf is null) { await Info("تعذّر", "تعذّر إنشاء ملف الطباعة."); return; }
        // The file name depends only on the format, so each print replaces the previous temp file
        // of the same format.
        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "note-" + format + ".pdf");
        try { await System.IO.File.WriteAllBytesAsync(file, pdf); }
        catch (System.IO.IOException) { await Info("تعذّر", "تعذّر حفظ ملف الطباعة."); return; }
        // Opens the saved PDF with the platform launcher. Any exception here falls back to showing
        // the user the saved path.
        try { if (Avalonia.Controls.TopLevel.GetTopLevel(this) is { } top) await top.Launcher.LaunchUriAsync(new Uri(file)); }
        catch { await Info("تم الحفظ", "تم حفظ ملف الطباعة في:\n" + file); }
    }

    /// <summary>Hands the selected students to the main window's send screen (FormDialog.SendToParents).</summary>
    private void SendToParents() => SendToParents(_students.Select(s => (s.Name, (string?)s.Mobile)), SelectedDate());

    private System.Threading.Tasks.Task Info(string t, string m)
    {
        // When the top level is not a Window, a completed task is returned, so callers continue
        // with no message shown.
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is Window w) return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private System.Threading.Tasks.Task AlertEmpty(string m)
    {
        // Same fallback as Info, but uses the input alert dialog with a fixed title.
        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is Window w) return new InputAlertDialog("النص مطلوب", m, "حسناً", "إلغاء").ShowDialog<bool>(w);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Returns the selected item's int Tag, or 1 when nothing is selected or the tag is not an int.
    /// Items from TextCombo have no tag, so they give 1.
    /// </summary>
    private static int TagOf(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag is int t ? t : 1;

    private static void SelectTag(ComboBox c, int tag)
    {
        // Selects the first item whose Tag equals tag, otherwise the first item. It expects every
        // item to carry an int Tag, as NumCombo items do.
        c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag! == tag) ?? c.Items.Cast<ComboBoxItem>().FirstOrDefault();
    }

    private static ComboBox NumCombo(int from, int to)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        // Adds one item per integer in the inclusive range, shown through Ar.Num and tagged with
        // the integer. For example, from=1 and to=3 gives three items tagged 1, 2 and 3, with the
        // first one selected.
        for (int i = from; i <= to; i++) c.Items.Add(new ComboBoxItem { Content = Ar.Num(i), Tag = i });
        c.SelectedIndex = 0; return c;
    }

    private static ComboBox TextCombo(params string[] items)
    {
        var c = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = Tok("InputBg"), BorderBrush = Tok("InputBorder") };
        foreach (var it in items) c.Items.Add(new ComboBoxItem { Content = it });
        // The first entry is selected here, before the constructor attaches any SelectionChanged
        // handler, so building the combo fires none of them.
        c.SelectedIndex = 0; return c;
    }

    private static Control Field(string label, Control c)
    {
        // Stacks a bold caption above the given control. Because the result is one panel, hiding
        // it hides the caption too, as happens with the permission field.
        var st = new StackPanel { Spacing = 3 };
        st.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") });
        st.Children.Add(c);
        return st;
    }

    /// <summary>
    /// Looks up a brush by resource key from the running application and falls back to gray when
    /// the key is missing or is not a brush.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    private static Control IconText(MaterialIconKind kind, string text, double size, IBrush brush)
    {
        // Lays out an icon and a label side by side, with the icon sized and coloured by the
        // arguments and the label using the button's default text colour.
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }
}
