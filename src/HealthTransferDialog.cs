/*
 * Builds a borderless, right-to-left modal form that collects health-unit transfer details for a
 * list of selected recipients, posts them to a report endpoint and opens the returned PDF. The
 * constructor creates every input through the small factory helpers, lays them out two per row,
 * and wires the generate button, the exit button and the Escape key. Generate checks for
 * recipients and login, builds an anonymous request from the current field values, writes the
 * response bytes to a fixed temp file and tries to launch it, otherwise showing the saved path.
 * The Opened handler attaches a scrim to the owner window and the Closed handler disposes it, so
 * the scrim lasts only while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using MidaLix.Services;

namespace MidaLix.Views;

public class HealthTransferDialog : FormDialog
{
    private readonly IReadOnlyList<ParentFormDialog.FormStudent> _students;
    /// <summary>
    /// Declared with null! because the constructor assigns every one of them before Generate can
    /// read them.
    /// </summary>
    private TextBox _year = null!, _nationality = null!, _address = null!, _unitName = null!, _reason = null!, _manager = null!;
    private ComboBox _date = null!, _unitKind = null!, _type = null!;
    /// <summary>
    /// Handle from Modal.AttachScrim; it stays null when the dialog has no Window owner, which is
    /// why Closed uses a null-conditional dispose.
    /// </summary>
    private IDisposable? _scrim;

    /// <summary>
    /// Looks up a theme resource by key and falls back to gray when the key is missing or is not a
    /// brush; it assumes Application.Current is set.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current!.FindResource(k) as IBrush ?? Brushes.Gray;

    public HealthTransferDialog(IReadOnlyList<ParentFormDialog.FormStudent> students)
    {
        _students = students;
        Title = "تحويل للوحدة الصحية";
        Width = 540; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik"); FontSize = 13.0;
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        string hToday = Ui.HijriDate(DateTime.Today);
        string gToday = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        int hy = HijriYear(DateTime.Today);
        // The default year is the current Hijri year followed by the previous one, e.g. 1446 gives
        // "1446-1445".
        string defYear = $"{hy}-{hy - 1}";

        var root = new StackPanel { Margin = new Thickness(20, 16), Spacing = 10 };
        root.Children.Add(new TextBlock { Text = "تحويل للوحدة الصحية", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
        root.Children.Add(new TextBlock { Text = $"سيتم إنشاء النموذج لـ {Ar.Num(_students.Count)} مستلماً محدّداً.", FontSize = 13.5, Foreground = Tok("TextMuted") });

        var fields = new StackPanel { Spacing = 8 };
        fields.Children.Add(new TextBlock { Text = "البيانات المطلوبة", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = Tok("TextSecondary") });
        _year = Tb(defYear);
        // Offers today in Hijri and in invariant ISO Gregorian form; Cb preselects the first, so
        // Hijri is the default.
        _date = Cb([hToday, gToday]);
        _nationality = Tb(""); _address = Tb("");
        _unitKind = Cb(["مستشفى", "مركز صحي", "وحدة صحية", "مستوصف"]);
        _unitName = Tb(""); _reason = Tb(""); _manager = Tb("");
        _type = Cb(["طالب", "طالبة", "معلم", "معلمة"]);
        // AddPairs takes the fields in order, two per row, so these nine fields give five rows
        // with the optional manager field alone in the last row.
        AddPairs(fields, [
            Field("العام الدراسي", _year),   Field("التاريخ", _date),
            Field("النوع", _type),           Field("الجنسية", _nationality),
            Field("عنوان السكن", _address),  Field("نوع جهة التحويل", _unitKind),
            Field("اسم جهة التحويل", _unitName), Field("سبب التحويل", _reason),
            Field("اسم مدير المدرسة (اختياري)", _manager)]);
        root.Children.Add(new Border {
            Background = Tok("SubBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10), Child = fields
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var btnPdf = new Button { Content = "⤓  توليد PDF", Height = 44, Padding = new Thickness(16, 0) };
        btnPdf.Classes.Add("primary");
        btnPdf.Click += async (_, _) => await Generate();
        var btnCancel = new Button { Content = "خروج", Height = 44, Padding = new Thickness(14, 0) };
        btnCancel.Classes.Add("secondary");
        btnCancel.Click += (_, _) => Close();
        actions.Children.Add(btnPdf);
        actions.Children.Add(btnCancel);
        root.Children.Add(actions);
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        // نافذة بإطار داخل مستطيل أبيض + ظل — لو الشاشة أصغر يطلع سكرول
        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Margin = new Thickness(16),
            ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = new ScrollViewer { Content = root }
        };
        // Without a Window owner no scrim is attached, and _scrim stays null.
        Opened += (_, _) => { if (Owner is Window ownerWin) _scrim = Modal.AttachScrim(ownerWin); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
    }

    private async System.Threading.Tasks.Task Generate()
    {
        // Checked before login so an empty selection never reaches the server.
        if (_students.Count == 0) { await Info("تنبيه", "لا يوجد مستلمون محدّدون."); return; }
        // A failed login returns silently; only EnsureLoginAsync decides what the user sees.
        if (!await ApiClient.Instance.EnsureLoginAsync()) return;
        // Falls back to the first type label when nothing is selected; the topic is the fixed
        // prefix, the type, a connector and the unit kind, which is empty if no kind is selected.
        string type = (_type.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "طالب";
        string topic = "تحويل " + type + " الى " + ((_unitKind.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "");
        var req = new
        {
            Topic = topic, Year = _year.Text?.Trim(),
            Date = (_date.SelectedItem as ComboBoxItem)?.Content?.ToString(),
            Nationality = _nationality.Text?.Trim(), Address = _address.Text?.Trim(),
            UnitKind = (_unitKind.SelectedItem as ComboBoxItem)?.Content?.ToString(),
            UnitName = _unitName.Text?.Trim(), Reason = _reason.Text?.Trim(),
            Manager = _manager.Text?.Trim(),
            Type = type,
            Recipients = _students.Select(s => new { s.Name, Class = s.Class ?? "", NationalId = s.NationalId ?? "" }).ToList()
        };
        var bytes = await ApiClient.Instance.PostReportAsync("api/reports/health-transfer", req);
        // A null response is the only failure signal checked here.
        if (bytes == null) { await Info("تعذّر", "تعذّر إنشاء النموذج. تأكد من الاتصال بالخادم."); return; }
        // The file name is fixed, so each run overwrites the previous PDF; if a viewer still holds
        // it open, the write fails and the catch asks the user to close it.
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "health-transfer.pdf");
        try { await System.IO.File.WriteAllBytesAsync(path, bytes); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { await Info("تعذّر", "تعذّر حفظ النموذج. أغلق الملف المفتوح ثم أعد المحاولة."); return; }
        bool opened = false;
        // Any exception from launching leaves opened false, so the user is shown the saved path
        // instead.
        try { if (TopLevel.GetTopLevel(this) is { } tl) await tl.Launcher.LaunchUriAsync(new Uri(path)); opened = true; } catch { }
        if (!opened) await Info("تم الحفظ", "تم حفظ النموذج في:\n" + path);
        // Reached after either the launch or the path message, so the dialog closes once a PDF has
        // been written.
        Close();
    }
    /// <summary>
    /// UmAlQuraCalendar throws for dates outside its supported range; the catch then uses a fixed
    /// offset from the Gregorian year.
    /// </summary>
    private static int HijriYear(DateTime d) { try { return new System.Globalization.UmAlQuraCalendar().GetYear(d); } catch { return d.Year - 579; } }

    // ---------- ويدجت مشتركة ----------
    private static TextBox Tb(string text) => new TextBox { Text = text, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
    private static ComboBox Cb(string[] options)
    {
        var cb = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Height = 44, CornerRadius = new CornerRadius(10), Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var o in options) cb.Items.Add(new ComboBoxItem { Content = o });
        // Preselecting index 0 keeps SelectedItem non-null for any non-empty option list, which
        // Generate relies on for its defaults.
        cb.SelectedIndex = 0; return cb;
    }
    private static Control Field(string label, Control c) { var p = new StackPanel { Spacing = 4 }; p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary") }); p.Children.Add(c); return p; }
    /// <summary>
    /// Each row is a three-column grid with a 12-unit gutter; with an odd count the last field sits
    /// alone in the first column.
    /// </summary>
    private static void AddPairs(Panel host, IReadOnlyList<Control> fields)
    {
        for (int i = 0; i < fields.Count; i += 2)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
            Grid.SetColumn(fields[i], 0); g.Children.Add(fields[i]);
            if (i + 1 < fields.Count) { Grid.SetColumn(fields[i + 1], 2); g.Children.Add(fields[i + 1]); }
            host.Children.Add(g);
        }
    }
    private System.Threading.Tasks.Task Info(string t, string m)
    {
        // When the dialog is not hosted in a Window, nothing is shown and a completed task is
        // returned so callers can still await.
        if (TopLevel.GetTopLevel(this) is not Window w) return System.Threading.Tasks.Task.CompletedTask;
        return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }
}
