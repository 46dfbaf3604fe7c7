/*
 * Builds a scrolling page of card buttons from two static tables, one for printable sheets and one
 * for forms. A Panel stacks a LoadingOverlay above the page. A sheet card either opens the
 * flexible-report dialog or collects options in SheetOptionsDialog. It then fetches the PDF from
 * ApiClient while the overlay shows, and hands the bytes to Open, which writes a temp file and
 * launches it. A form card first gets recipients from RecipientPickerDialog and loads the matching
 * teachers or students from the server. It then opens whichever form dialog handles that kind.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MidaLix.Views;

/// <summary>
/// Reports, sheets and forms (nav "reports" and "sheets"): printable sheets through
/// SheetOptionsDialog, the flexible report, and the parent / mowazba / health-transfer forms for
/// recipients picked with RecipientPickerDialog. Every PDF is drawn by the server.
/// </summary>
public class ReportsView : UserControl
{
    /// <summary>
    /// Shared by every sheet request, and added last to the layer Panel so it draws over the page.
    /// </summary>
    private readonly LoadingOverlay _overlay = new();

    /// <summary>
    /// Key selects the request branch in OpenSheet, is sent as the records status for the plain
    /// sheets, and names the temp PDF file.
    /// </summary>
    private record Sheet(string Key, string Title, string Sub, MaterialIconKind Icon);
    /// <summary>
    /// Teachers switches both the card subtitle and the recipient type, and loads teachers instead
    /// of students.
    /// </summary>
    private record FormKind(string Kind, string Title, bool Teachers = false);

    /// <summary>
    /// Key "flexible" opens its own dialog, "behavior" and "names" get their own requests, and
    /// every other key goes to the records endpoint as its status.
    /// </summary>
    private static readonly Sheet[] Sheets =
    {
        new("absent", "كشف الغياب", "سجلات الغياب للمرحلة الحالية", MaterialIconKind.AccountOff),
        new("late", "كشف التأخير", "سجلات التأخر مع دقائق التأخير", MaterialIconKind.ClockAlert),
        new("note", "كشف الملاحظات والإذونات", "الملاحظات والاستئذانات المسجّلة", MaterialIconKind.ClipboardText),
        new("behavior", "كشف السلوك", "المخالفات والسلوك الإيجابي", MaterialIconKind.ShieldAccount),
        new("names", "كشف أسماء الطلاب", "أسماء الطلاب مع أعمدة فارغة للتعبئة", MaterialIconKind.FormatListNumbered),
        new("flexible", "الكشف المرن", "اختر الأعمدة والفلاتر واحفظها كقوالب", MaterialIconKind.TableCog),
    };

    /// <summary>Kinds not in MowazbaFormDialog's catalogue open ParentFormDialog; "health" opens HealthTransferDialog.</summary>
    private static readonly FormKind[] Forms =
    {
        new("absence", "إشعار غياب"), new("late", "إشعار تأخر"), new("behavior", "إشعار مخالفة سلوكية"),
        new("ask", "طلب إفادة عن غياب"), new("letter", "خطاب"),
        new("statement", "إفادة"), new("deduction", "إشعار حسم"), new("referral-instructor", "إحالة للموجّه الطلابي"),
        new("referral-committee", "إحالة للجنة التوجيه"), new("committee-decision", "قرار لجنة التوجيه"),
        new("calling", "استدعاء ولي أمر"), new("pledge", "تعهّد ولي أمر"), new("student-definition", "شهادة تعريف طالب"),
        new("transfer-wakeel", "تحويل لوكيل الشؤون"), new("teacher-absence", "مساءلة غياب معلم", true),
        new("health", "تحويل للوحدة الصحية"),
    };

    public ReportsView()
    {
        var page = new StackPanel { Margin = new Thickness(26, 22), Spacing = 14 };
        page.Children.Add(new TextBlock { Text = "التقارير والكشوف والنماذج", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        page.Children.Add(new TextBlock { Text = "اطبع الكشوف بصيغة PDF، أو أنشئ كشفاً مرناً، أو ولّد نماذج الطلاب وأولياء الأمور.", FontSize = 13.5, Foreground = Res("TextMuted") });

        page.Children.Add(SectionTitle(MaterialIconKind.FileDocumentOutline, "الكشوف"));
        var sheets = new WrapPanel();
        // Each card's closure captures its own loop variable, so every card opens its own sheet.
        foreach (var s in Sheets) sheets.Children.Add(Card(s.Icon, s.Title, s.Sub, () => OpenSheet(s)));
        page.Children.Add(sheets);

        page.Children.Add(SectionTitle(MaterialIconKind.FileSign, "النماذج"));
        page.Children.Add(new TextBlock { Text = "اختر النموذج ثم حدّد المستلمين؛ يُولَّد نموذج لكل مستلم في ملف واحد.", FontSize = 12.5, Foreground = Res("TextFaint") });
        var forms = new WrapPanel();
        foreach (var f in Forms) forms.Children.Add(Card(MaterialIconKind.FileDocumentEditOutline, f.Title, f.Teachers ? "للمعلمين" : "للطلاب", () => OpenForm(f)));
        page.Children.Add(forms);

        // The overlay is layered above the ScrollViewer rather than inside it, so it covers the
        // visible area wherever the page is scrolled.
        var layer = new Panel();
        layer.Children.Add(new ScrollViewer { Content = page });
        layer.Children.Add(_overlay);
        Content = layer;
    }

    // ── sheets ──

    private async Task OpenSheet(Sheet s)
    {
        // Dialogs need an owner Window, so nothing happens while the control is not hosted in one.
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        if (s.Key == "flexible") { await new FlexibleReportDialog().ShowDialog(win); return; }
        // Only the names sheet asks for extra column titles, with two prompts. For every other
        // sheet extras stays null.
        var extras = s.Key == "names" ? new[] { "عنوان العمود الإضافي الأول (اختياري)", "عنوان العمود الإضافي الثاني (اختياري)" } : null;
        var dlg = new SheetOptionsDialog(s.Title, s.Key == "behavior", extras);
        // A false or cancelled dialog result stops before any request is made.
        if (!await dlg.ShowDialog<bool>(win)) return;
        var title = string.IsNullOrWhiteSpace(dlg.TitleText) ? s.Title : dlg.TitleText.Trim();

        // The finally below hides the overlay even when a request throws.
        _overlay.Show("جارٍ إنشاء الكشف…");
        byte[]? pdf;
        try
        {
            await ApiClient.Instance.EnsureLoginAsync();
            // With no current stage the parameter is left out entirely. For example, title "A B",
            // shade on and stage 3 give "title=A%20B&shade=true&stageId=3".
            var stage = ApiClient.Instance.CurrentStageId is int st ? "&stageId=" + st : "";
            var common = "title=" + Uri.EscapeDataString(title) + "&shade=" + (dlg.Shade ? "true" : "false") + stage;
            if (s.Key == "behavior")
                pdf = await ApiClient.Instance.GetReportAsync("api/reports/behavior?" + common + (dlg.BehaviorType is { } bt ? "&behaviorType=" + Uri.EscapeDataString(bt) : ""));
            else if (s.Key == "names")
            {
                // The names sheet is the flexible report with fixed columns and the typed blank ones.
                var cols = new List<object> { new { key = "serial" }, new { key = "name" }, new { key = "class" }, new { key = "section" } };
                // extras is non-null here because this branch only runs for "names". A blank
                // column is added only for each typed, non-empty title, so zero, one or two can
                // follow the four fixed columns.
                for (int i = 0; i < extras!.Length; i++)
                    if (!string.IsNullOrWhiteSpace(dlg.Extra(i))) cols.Add(new { key = "blank", label = dlg.Extra(i).Trim() });
                pdf = await ApiClient.Instance.PostReportAsync("api/reports/flexible", new
                {
                    title, target = "students", columns = cols, stageId = ApiClient.Instance.CurrentStageId,
                    shade = dlg.Shade, bordered = true, landscape = false, totals = false, fontSize = 10,
                });
            }
            else pdf = await ApiClient.Instance.GetReportAsync("api/reports/records?status=" + s.Key + "&" + common);
        }
        finally { _overlay.Hide(); }
        // A null PDF from any branch ends in the failure message passed here.
        await Open(pdf, s.Key + "-sheet.pdf", "تعذّر إنشاء الكشف. تأكد من الاتصال بالخادم.");
    }

    // ── forms ──

    private async Task OpenForm(FormKind f)
    {
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var type = f.Teachers ? "teacher" : "student";
        // The picker starts with no recipients preselected.
        var picker = new RecipientPickerDialog(type, Array.Empty<ScheduleRecipientDto>());
        await picker.ShowDialog(win);
        // Null means cancelled; an empty list still opens the form, which warns that nobody is selected.
        if (picker.Result is not { } picked) return;
        // Only the RefId of each picked recipient is kept, so matching is by server id alone.
        var ids = picked.Select(p => p.RefId).ToHashSet();
        // Teachers carry no class, section or nationality, so those fields are passed as empty
        // strings or null.
        var list = f.Teachers
            ? (await ApiClient.Instance.GetTeachersAsync(null, false)).Where(t => ids.Contains(t.Id))
                .Select(t => new ParentFormDialog.FormStudent(t.Name, "", "", t.NationalId, null)).ToList()
            : await Students(ids);

        // MowazbaFormDialog.Handles is checked first, then "health", and every remaining kind
        // falls through to ParentFormDialog with the card title.
        Window dlg = MowazbaFormDialog.Handles(f.Kind) ? new MowazbaFormDialog(f.Kind, list)
            : f.Kind == "health" ? new HealthTransferDialog(list)
            : new ParentFormDialog(f.Kind, f.Title, null, list);
        await dlg.ShowDialog(win);
    }

    /// <summary>The picked students with their class and section names, in name order.</summary>
    private static async Task<List<ParentFormDialog.FormStudent>> Students(HashSet<int> ids)
    {
        // Class and section ids are resolved to names through lookups loaded once per call, not
        // once per student.
        var classes = (await ApiClient.Instance.GetClassesAsync()).ToDictionary(c => c.Id, c => c.Name);
        var sections = (await ApiClient.Instance.GetSectionsAsync()).ToDictionary(s => s.Id, s => s.Name);
        // A student whose class or section id is missing or not found in the lookups gets an empty
        // name for it.
        return (await ApiClient.Instance.GetStudentsAsync(null, false)).Where(s => ids.Contains(s.Id)).OrderBy(s => s.Name)
            .Select(s => new ParentFormDialog.FormStudent(s.Name,
                s.ClassId is int c && classes.TryGetValue(c, out var cn) ? cn : "",
                s.SectionId is int e && sections.TryGetValue(e, out var sn) ? sn : "", s.NationalId, s.Nationality)).ToList();
    }

    // ── helpers ──

    /// <summary>Writes the PDF to the temp folder and opens it; the path is shown when it can't be opened.</summary>
    private async Task Open(byte[]? pdf, string fileName, string failure)
    {
        // A null PDF means the request failed, so no file is written.
        if (pdf == null) { await Info("تعذّر", failure); return; }
        // The file name is fixed per sheet key, so generating the same sheet again overwrites the
        // previous temp file.
        var path = Path.Combine(Path.GetTempPath(), fileName);
        // An IOException here typically means the previous PDF of the same name is still open in a
        // viewer.
        try { await File.WriteAllBytesAsync(path, pdf); }
        catch (IOException) { await Info("تعذّر", "تعذّر حفظ الكشف. أغلق الملف المفتوح ثم أعد المحاولة."); return; }
        // Any failure to launch the file falls back to telling the user where it was saved.
        try { if (TopLevel.GetTopLevel(this) is { } top) await top.Launcher.LaunchUriAsync(new Uri(path)); }
        catch { await Info("تم الحفظ", "تم حفظ الكشف في:\n" + path); }
    }

    /// <summary>
    /// Builds one fixed-size card button with a tinted icon tile and a title and subtitle. onClick
    /// is awaited from the Click handler.
    /// </summary>
    private Control Card(MaterialIconKind icon, string title, string sub, Func<Task> onClick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Background = Res("BrandTint"), VerticalAlignment = VerticalAlignment.Center,
            Child = new MaterialIcon { Kind = icon, Width = 20, Height = 20, Foreground = Res("BrandPrimary"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Res("TextPrimary") });
        text.Children.Add(new TextBlock { Text = sub, FontSize = 11.5, Foreground = Res("TextMuted"), TextWrapping = TextWrapping.Wrap, MaxWidth = 180 });
        row.Children.Add(text);
        var b = new Button
        {
            Content = row, Width = 260, Height = 72, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(14, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
        };
        b.Click += async (_, _) => await onClick();
        return b;
    }

    /// <summary>
    /// Header row used above each group of cards.
    /// </summary>
    private static Control SectionTitle(MaterialIconKind kind, string t)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(new MaterialIcon { Kind = kind, Width = 18, Height = 18, Foreground = Res("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = t, FontWeight = FontWeight.ExtraBold, FontSize = 16, Foreground = Res("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Without a host Window the message is dropped and a completed task is returned. The dialog's
    /// bool result is not used by callers.
    /// </summary>
    private Task Info(string t, string m)
    {
        if (TopLevel.GetTopLevel(this) is not Window w) return Task.CompletedTask;
        return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
    }

    /// <summary>A missing theme brush falls back to gray.</summary>
    private static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;
}
