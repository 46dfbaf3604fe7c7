/*
 * Builds a code-only Avalonia modal that shows one parent reply (ReplyDto) and lets the user act
 * on it. The left column holds the message that was sent, the parent's reply with its receipt
 * time, and an internal note. The right column holds the attachments, when there are any, and a
 * box for answering the parent. Every action goes through ApiClient.Instance: saving the note,
 * editing the linked behavior or attendance record, downloading attachments to the temp folder and
 * opening them through the shell, and queuing an outbound reply. The Changed flag records
 * successful actions and is returned through Close(Changed), while _channel is filled in
 * asynchronously after construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// تفاصيل رد ولي الأمر — متوسّطة الحجم (أوسع قليلاً)، ثلاثة أقسام:
/// 1) الرسالة المُرسَلة: نص الرسالة الأصلي (المحفوظ في الرد) + زر تعديل الواقعة.
/// 2) رد ولي الأمر: النص + وسيلة الوصول (رابط) + الوقت.
/// 3) المعاينة والرد: ملاحظة داخلية + مرفقات + الرد على ولي الأمر.
/// </summary>
public class ReplyDetailDialog : FormDialog
{
    /// <summary>
    /// The reply being shown. Every handler reads it for its Id, sender mobile, linked source
    /// record and attachments.
    /// </summary>
    private readonly ReplyDto _r;
    /// <summary>
    /// _note starts with the saved note; _reply holds the outgoing answer and is cleared only after
    /// a successful enqueue.
    /// </summary>
    private readonly TextBox _note, _reply;
    /// <summary>
    /// Shows a generic channel hint until LoadChannelAsync rewrites it with the actual channel
    /// name.
    /// </summary>
    private readonly TextBlock _replyLbl;
    private readonly Button _sendReply;
    /// <summary>
    /// Created only when BuildAttachments finds at least one image. Its Tag holds the attachment
    /// currently shown, which the double-tap handler uses.
    /// </summary>
    private Image? _preview;
    /// <summary>
    /// Holds only the attachments that IsImage accepts, so it is empty when the reply has no
    /// pictures.
    /// </summary>
    private List<ReplyAttachmentDto> _images = new();
    /// <summary>
    /// Defaults to "whatsapp" and is replaced by LoadChannelAsync; a send made before that call
    /// finishes uses this default.
    /// </summary>
    private string _channel = "whatsapp";

    /// <summary>
    /// Set after a note save returns, after a linked-record edit dialog returns true, or after a
    /// reply is queued with a positive id.
    /// </summary>
    public bool Changed { get; private set; }

    public ReplyDetailDialog(ReplyDto r)
    {
        _r = r;
        Title = "تفاصيل الرد";
        Width = 940;
        // Width is fixed while the height follows the content, and the user can still resize down
        // to MinWidth.
        SizeToContent = SizeToContent.Height;
        CanResize = true;
        MinWidth = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        // The window itself is transparent and undecorated; the visible frame is the rounded shell
        // Border built at the end, whose margin leaves room for its shadow.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // root is the left column and side is the right one; both are placed into the three-column
        // grid further down.
        var root = new StackPanel { Spacing = 12 };
        var side = new StackPanel { Spacing = 12 };

        // رأس: الطالب + الصف + الجوال.
        var who = string.IsNullOrWhiteSpace(r.StudentName) ? (r.SenderName ?? r.SenderMobile) : r.StudentName!;
        // Header row shows the computed name: StudentName when present, otherwise SenderName, then
        // SenderMobile.
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        nameRow.Children.Add(new TextBlock { Text = who, FontSize = 19, FontWeight = FontWeight.ExtraBold,
            Foreground = Tok("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        // Class and section chips are added only for non-blank values; the section value gets a
        // fixed prefix.
        if (!string.IsNullOrWhiteSpace(r.ClassName))
            nameRow.Children.Add(Chip(r.ClassName!));
        if (!string.IsNullOrWhiteSpace(r.SectionName))
            nameRow.Children.Add(Chip("فصل " + r.SectionName));
        var mobileRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        mobileRow.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Cellphone, Width = 14, Height = 14,
            Foreground = Tok("TextFaint"), VerticalAlignment = VerticalAlignment.Center });
        mobileRow.Children.Add(new TextBlock { Text = r.SenderMobile, FontSize = 12, Foreground = Tok("TextFaint"),
            VerticalAlignment = VerticalAlignment.Center });

        // The mobile row is added last, so it follows the chips in the right-to-left flow.
        nameRow.Children.Add(mobileRow);

        // ════════ قسم 1: الرسالة المُرسَلة (الواقعة المنشأة التي بُني عليها الرد) ════════
        var sentSec = Section(MaterialIconKind.Email, "الرسالة المُرسَلة", out var sentBody);
        // The card takes the star column and stretches; the edit button keeps its natural width in
        // the Auto column.
        var sentRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var sentCard = new Border { Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(11) };
        // Uses SourceMessage when present. Otherwise it shows a dash if the reply text is also
        // empty, or a "not stored" notice. Example: SourceMessage null and Text "ok" gives the
        // notice.
        var sentTxt = new TextBlock
        {
            Text = !string.IsNullOrWhiteSpace(r.SourceMessage) ? r.SourceMessage :
                   (string.IsNullOrEmpty(r.Text) ? "—" : "(الرسالة الأصلية غير محفوظة لهذا الرد)"),
            FontSize = 13,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            LineHeight = 21,
        };
        sentCard.Child = sentTxt;
        sentRow.Children.Add(sentCard);
        // The button depends on SourceKind and SourceRecordId and stays disabled when no record is
        // linked.
        var editBtn = BuildEditButton();
        Grid.SetColumn(editBtn, 1);
        editBtn.Margin = new Thickness(8, 0, 0, 0);
        editBtn.VerticalAlignment = VerticalAlignment.Top;
        sentRow.Children.Add(editBtn);
        sentBody.Children.Add(sentRow);
        root.Children.Add(sentSec);

        // ════════ قسم 2: رد ولي الأمر ════════
        var replySec = Section(MaterialIconKind.AccountChild, "رد ولي الأمر", out var replyBody);
        var msgCard = new Border { Background = Tok("SubBg"), BorderBrush = Tok("BrandTintBorderStrong"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(11) };
        // An empty or blank reply text shows a placeholder saying the reply has attachments only.
        msgCard.Child = new TextBlock { Text = string.IsNullOrWhiteSpace(r.Text) ? "(بدون نص — مرفقات فقط)" : r.Text,
            FontSize = 13.5, TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = 22 };
        replyBody.Children.Add(msgCard);
        var infoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0) };
        // The link chip appears only when Kind equals "link" exactly (ordinal, case-sensitive).
        if (r.Kind == "link")
            infoRow.Children.Add(ColorChip(MaterialIconKind.Link, "عن طريق رابط", "#eaf3de", "#27500a"));
        // الوقت
        var rcvRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center };
        rcvRow.Children.Add(new MaterialIcon { Kind = MaterialIconKind.ClockOutline, Width = 14, Height = 14,
            Foreground = Tok("TextFaint"), VerticalAlignment = VerticalAlignment.Center });
        // ReceivedAt is converted to local time before Ui.HijriDateTime formats it.
        rcvRow.Children.Add(new TextBlock { Text = Ui.HijriDateTime(r.ReceivedAt.ToLocalTime()), FontSize = 12, Foreground = Tok("TextFaint"),
            VerticalAlignment = VerticalAlignment.Center });
        infoRow.Children.Add(rcvRow);
        replyBody.Children.Add(infoRow);
        root.Children.Add(replySec);

        // ════════ قسم 3: المعاينة والرد ════════
        var composeSec = Section(MaterialIconKind.Pencil, "ملاحظة داخلية", out var composeBody);
        // A null saved note becomes an empty box, so the watermark shows.
        _note = new TextBox { Text = r.Note ?? "", MinHeight = 56, CornerRadius = new CornerRadius(10), FontSize = 13.5,
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top, Watermark = "اكتب ملاحظة حول هذا الرد…" };
        composeBody.Children.Add(_note);
        var saveBtn = MiniBtn(MaterialIconKind.ContentSave, "حفظ الملاحظة", Tok("BrandPrimary"));
        saveBtn.HorizontalAlignment = HorizontalAlignment.Left; saveBtn.Margin = new Thickness(0, 7, 0, 0);
        // Changed is set and the confirmation shown once SaveReplyNoteAsync returns; its result is
        // not inspected.
        saveBtn.Click += async (_, _) =>
        {
            await ApiClient.Instance.SaveReplyNoteAsync(_r.Id, _note.Text);
            Changed = true;
            await Info("تم ✓", "تم حفظ الملاحظة.");
        };
        composeBody.Children.Add(saveBtn);
        root.Children.Add(composeSec);

        // The attachments section goes into the right column only when the list is non-empty.
        // BuildAttachments also fills _images and _preview here.
        if (r.Attachments.Count > 0)
        {
            var attSec = Section(MaterialIconKind.Paperclip, "المرفقات", out var attBody);
            BuildAttachments(attBody, r.Attachments);
            side.Children.Add(attSec);
        }

        var answerSec = Section(MaterialIconKind.ReplyOutline, "الرد على ولي الأمر", out var answerBody);
        // Placeholder hint; LoadChannelAsync replaces it once the subscription is known.
        _replyLbl = new TextBlock { Text = "يُرسل لولي الأمر حسب اشتراككم", FontSize = 11, Foreground = Tok("TextFaint") };
        answerBody.Children.Add(_replyLbl);
        _reply = new TextBox { MinHeight = 56, CornerRadius = new CornerRadius(10), FontSize = 13.5,
            Background = Tok("InputBg"), BorderBrush = Tok("InputBorder"), AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top, Watermark = "اكتب ردّك على ولي الأمر…", Margin = new Thickness(0, 4, 0, 0) };
        answerBody.Children.Add(_reply);
        _sendReply = new Button { Content = IconText(MaterialIconKind.SendOutline, "إرسال الرد لولي الأمر", Brushes.White), Classes = { "primary" },
            Height = 44, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 7, 0, 0) };
        _sendReply.Click += async (_, _) => await SendReply();
        answerBody.Children.Add(_sendReply);
        side.Children.Add(answerSec);

        // Started without awaiting so the constructor can finish. The label and _channel change
        // whenever the subscription call completes.
        _ = LoadChannelAsync();

        // ════════ أزرار الإغلاق ════════
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        Grid.SetColumn(root, 0); Grid.SetColumn(side, 2);
        grid.Children.Add(root); grid.Children.Add(side);

        // Print-all and close sit in the outer Auto columns, and the star column between them
        // pushes them apart.
        var btns = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 6, 0, 0) };
        if (r.Attachments.Count > 0)
        {
            var printAll = new Button { Content = IconText(MaterialIconKind.Printer, "طباعة المرفقات", Tok("TextSecondary")), Classes = { "secondary" }, Height = 40, FontSize = 12.5 };
            // Handles attachments one after another, awaiting each. Any error dialog for one file
            // appears before the next file is tried.
            printAll.Click += async (_, _) => { foreach (var a in r.Attachments) await OpenOrPrint(a, true); };
            Grid.SetColumn(printAll, 0); btns.Children.Add(printAll);
        }
        var close = new Button { Content = IconText(MaterialIconKind.Close, "إغلاق", Tok("TextSecondary")), Classes = { "secondary" }, Height = 40 };
        // The Changed flag becomes the dialog result, so the caller knows whether to refresh.
        close.Click += (_, _) => Close(Changed);
        Grid.SetColumn(close, 2); btns.Children.Add(close);

        var dlgLayout = new StackPanel { Margin = new Thickness(20, 16), Spacing = 14 };
        dlgLayout.Children.Add(nameRow);
        dlgLayout.Children.Add(grid);
        dlgLayout.Children.Add(btns);

        // Escape closes with the same result as the close button.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(Changed); };

        var shell = new Border
        {
            Background = Brushes.White,
            BorderBrush = Tok("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000")
        };
        // The ScrollViewer wraps all content inside the rounded shell.
        var innerScroll = new ScrollViewer { Content = dlgLayout };
        shell.Child = innerScroll;
        Content = shell;
    }

    /// <summary>بناء زر تعديل الواقعة بنفس ستايل الزر الذي يعدلها من صفحة «سجل الرسائل»:
    /// يفتح نفس الديالوغات بنفس اللون والأيقونة والعرض. بدون واقعة مرتبطة → يبقى معطّلاً.</summary>
    private Button BuildEditButton()
    {
        // A null SourceKind is treated as empty, which selects the generic label and also disables
        // the button.
        var kind = _r.SourceKind ?? "";
        var lbl = kind switch
        {
            "late" => "تعديل التأخّر",
            "note" => "تعديل الملاحظة",
            "behavior" => "تعديل السلوك",
            "absent" => "تعديل الغياب",
            _ => "تعديل الواقعة",
        };
        // Both parts are required. Example: SourceRecordId 42 with SourceKind null gives has =
        // false, so the button is disabled and shows the tooltip.
        bool has = _r.SourceRecordId.HasValue && !string.IsNullOrEmpty(kind);
        var fg = has ? Tok("BrandPrimary") : Tok("TextFaint");
        var btn = new Button
        {
            Content = IconText(MaterialIconKind.PencilOutline, lbl, fg, 14),
            FontSize = 11.5, Padding = new Thickness(10, 6),
            Background = Brushes.White, BorderBrush = Tok("OutlineBtnBorderSoft"), BorderThickness = new Thickness(1),
            Foreground = fg, IsEnabled = has,
        };
        // A click handler is attached only when the button is enabled.
        if (!has) ToolTip.SetTip(btn, "لا توجد واقعة مرتبطة بهذا الرد");
        else btn.Click += async (_, _) => await OpenSourceRecord();
        return btn;
    }

    /// <summary>فتح صفحة التعديل لنفس السجل المصدري (سلوك/تأخّر/ملاحظة/غياب) — نفس الديالوغات
    /// المستخدمة في صفحة «سجل الرسائل». عند الحفظ نعلّم الحوار بأنّه تغيّر.</summary>
    private async Task OpenSourceRecord()
    {
        // Repeats the button's preconditions and binds the id to rid for the lookups below.
        if (_r.SourceRecordId is not int rid || string.IsNullOrEmpty(_r.SourceKind)) return;
        var top = TopLevel.GetTopLevel(this);
        // The edit dialogs need a Window owner; if the dialog is not hosted in a Window, the
        // method returns silently.
        if (top is not Window owner) return;
        // Makes sure a session exists before the record lists are fetched.
        await ApiClient.Instance.EnsureLoginAsync();
        // "behavior" looks up the behavior list. Every other kind (late, note, absent or anything
        // else) is passed as the kind argument to GetAttendanceRecordsAsync.
        if (_r.SourceKind == "behavior")
        {
            // Fetches the whole list and matches by Id. No match produces a message instead of
            // opening an editor.
            var target = (await ApiClient.Instance.GetBehaviorRecordsAsync())
                .FirstOrDefault(x => x.Id == rid);
            if (target is null) { await Info("لا يوجد سجل", "لا يوجد سجل سلوك في هذا التاريخ (ربما حُذف)."); return; }
            var dlg = new EditBehaviorDialog(target);
            // Changed is set only when the edit dialog returns true.
            if (await dlg.ShowDialog<bool>(owner)) Changed = true;
        }
        else
        {
            // The kind string chooses which attendance list is searched and is also given to
            // EditAttendanceDialog.
            var target = (await ApiClient.Instance.GetAttendanceRecordsAsync(_r.SourceKind))
                .FirstOrDefault(x => x.Id == rid);
            if (target is null) { await Info("لا يوجد سجل", "لا يوجد سجل في هذا التاريخ (ربما حُذف)."); return; }
            var dlg = new EditAttendanceDialog(target, _r.SourceKind!);
            if (await dlg.ShowDialog<bool>(owner)) Changed = true;
        }
    }

    private void BuildAttachments(StackPanel host, List<ReplyAttachmentDto> atts)
    {
        // الصور المستلمة تُعرض داخل النافذة مباشرة (بحجم مناسب) مع تكبير وتصغير.
        _images = atts.Where(IsImage).ToList();
        var others = atts.Where(a => !IsImage(a)).ToList();

        if (_images.Count > 0)
        {
            host.Children.Add(new TextBlock { Text = "اضغط ضغطتين على الصورة للتكبير", FontSize = 11, Foreground = Tok("TextFaint"),
                Margin = new Thickness(0, 0, 0, 5) });
            // The preview is capped at 300 pixels high and scaled uniformly, so tall scans keep
            // their aspect ratio.
            _preview = new Image { MaxHeight = 300, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Stretch };
            var box = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(6), Background = Tok("InputBg"),
                BorderBrush = Tok("InputBorder"), BorderThickness = new Thickness(1), Child = _preview, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Opens the attachment stored in Tag, or the first image if no preview has loaded yet.
            // It always opens rather than prints.
            _preview.DoubleTapped += async (_, _) => await OpenOrPrint(_preview.Tag as ReplyAttachmentDto ?? _images[0], false);   // تكبير
            host.Children.Add(box);
            // The first image loads in the background; the box stays empty until the download and
            // decode finish.
            _ = LoadPreview(_images[0]);
            // Switch buttons are added only when there is more than one image; each one reloads
            // the preview with its own attachment.
            if (_images.Count > 1)
            {
                var thumbs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
                foreach (var a in _images)
                {
                    // Labels go through Trim with a limit of 14 characters, so long file names end
                    // in an ellipsis.
                    var b = new Button { Content = IconText(MaterialIconKind.ImageOutline, Trim(a.FileName, 14), Tok("TextMuted"), 14), FontSize = 11,
                        Padding = new Thickness(8, 4), Background = Brushes.White, BorderBrush = Tok("OutlineBtnBorderSoft"), BorderThickness = new Thickness(1) };
                    var cap = a;
                    b.Click += async (_, _) => await LoadPreview(cap);
                    thumbs.Children.Add(b);
                }
                host.Children.Add(thumbs);
            }
        }

        // الملفات الأخرى (PDF / وورد) — تُفتح للمعاينة بالبرنامج المناسب.
        foreach (var a in others)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 6, 0, 0) };
            var info = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Paperclip, Width = 14, Height = 14, Foreground = Tok("TextMuted"), VerticalAlignment = VerticalAlignment.Center });
            // Size is shown in KB rounded to one decimal. Example: 1536 bytes gives 1.5 KB.
            info.Children.Add(new TextBlock { Text = $"{a.FileName}  ({Math.Round(a.Size / 1024.0, 1)} KB)", FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
            grid.Children.Add(info);
            var open = MiniBtn(MaterialIconKind.OpenInNew, "فتح", Tok("BrandPrimary")); Grid.SetColumn(open, 1);
            open.Click += async (_, _) => await OpenOrPrint(a, false);
            var printBtn = MiniBtn(MaterialIconKind.Printer, "طباعة", Tok("TextSecondary")); Grid.SetColumn(printBtn, 2);
            printBtn.Click += async (_, _) => await OpenOrPrint(a, true);
            grid.Children.Add(open); grid.Children.Add(printBtn);
            host.Children.Add(grid);
        }
    }

    /// <summary>تحميل صورة المرفق ومعاينتها داخل النافذة.</summary>
    private async Task LoadPreview(ReplyAttachmentDto a)
    {
        // Does nothing when the reply has no image preview.
        if (_preview is null) return;
        var bytes = await ApiClient.Instance.GetReplyAttachmentAsync(a.Id);
        // A failed download returns null and leaves the previous image in place.
        if (bytes is null) return;
        // Tag is updated only after the bitmap decodes, so the double-tap target always matches
        // the picture on screen. A decode failure leaves both unchanged.
        try { using var ms = new MemoryStream(bytes); _preview.Source = new Avalonia.Media.Imaging.Bitmap(ms); _preview.Tag = a; }
        catch { /* ملف غير صالح للمعاينة */ }
    }

    /// <summary>
    /// Allow-list for OpenOrPrint, compared case-insensitively against Path.GetExtension, which
    /// includes the leading dot.
    /// </summary>
    private static readonly string[] OpenableTypes = { ".pdf", ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".heic", ".doc", ".docx", ".xls", ".xlsx", ".txt" };

    /// <summary>
    /// An attachment counts as an image if its content type starts with "image" or its name ends in
    /// one of five extensions. Example: "scan.PNG" with a null type counts as an image.
    /// </summary>
    private static bool IsImage(ReplyAttachmentDto a) =>
        (a.ContentType ?? "").StartsWith("image", StringComparison.OrdinalIgnoreCase) ||
        new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif" }.Any(e => (a.FileName ?? "").EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>تحديد قناة الرد (واتساب/SMS) من اشتراكك — لتحديدها للمستخدم قبل الإرسال.</summary>
    private async Task LoadChannelAsync()
    {
        // Only an exact "whatsapp" pay type selects WhatsApp; a null subscription or any other
        // value falls back to SMS.
        var sub = await ApiClient.Instance.GetSubscriptionAsync();
        _channel = sub?.SubscriptionPayType == "whatsapp" ? "whatsapp" : "sms";
        _replyLbl.Text = "يُرسل لولي الأمر عبر " + ChannelName(_channel) + " حسب اشتراككم";
    }

    /// <summary>إرسال الرد لولي الأمر عبر قناة الاشتراك (واتساب أو SMS).
    /// عند قناة الواتساب يُشترط أن يكون الجهاز مرتبطاً.</summary>
    private async Task SendReply()
    {
        // The text is trimmed before checking, so whitespace-only input is rejected.
        var text = _reply.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text)) { await Info("تنبيه", "يرجى كتابة نص الرد."); return; }
        // Without a sender mobile there is no recipient, so the method stops before any network
        // call.
        if (string.IsNullOrWhiteSpace(_r.SenderMobile)) { await Info("تعذّر", "لا يوجد رقم لولي الأمر."); return; }
        // WhatsApp link status is checked on every send. A null status counts as not linked, and
        // nothing is queued.
        if (_channel == "whatsapp")
        {
            var st = await ApiClient.Instance.GetWhatsAppStatusAsync();
            if (st is null || !st.Linked)
            {
                await Info("الواتساب غير مرتبط", "قناة الواتساب غير متصلة. اربط الجهاز من «ربط الواتساب» أولاً.\nلم يتم إرسال الرد.");
                return;
            }
        }
        // Queues a single recipient: the mobile, a name taken from SenderName or else StudentName,
        // the text and a null integer. The remaining arguments are passed unchanged.
        int id = await ApiClient.Instance.EnqueueOutboundAsync(_channel, "reply", new[]
        {
            (_r.SenderMobile, _r.SenderName ?? _r.StudentName, text, (int?)null)
        }, null, false, null, "student");
        // A positive id means success: the box is cleared and Changed is set. Zero or a negative
        // id shows the failure message.
        if (id > 0) { Changed = true; _reply.Text = ""; await Info("تم الإرسال ✓", "تم إرسال ردّك لولي الأمر عبر " + ChannelName(_channel) + "."); }
        else await Info("تعذّر الإرسال", "تعذّر إرسال الرد. تأكد من الاتصال بالخادم.");
    }

    /// <summary>
    /// Any value other than "whatsapp" is labelled as SMS.
    /// </summary>
    private static string ChannelName(string ch) => ch == "whatsapp" ? "واتساب" : "رسالة نصية قصيرة SMS";

    private async Task OpenOrPrint(ReplyAttachmentDto a, bool print)
    {
        // Only documents and images are handed to the shell; a program or script sent as an attachment is not run.
        if (!OpenableTypes.Contains(Path.GetExtension(a.FileName ?? ""), StringComparer.OrdinalIgnoreCase)) { await Info("تعذّر", "لا يُفتح هذا النوع من المرفقات."); return; }
        // Downloads only after the extension check has passed.
        var bytes = await ApiClient.Instance.GetReplyAttachmentAsync(a.Id);
        if (bytes is null) { await Info("تعذّر", "تعذّر تنزيل المرفق."); return; }
        try
        {
            // Splitting on invalid file-name characters and joining the pieces removes them.
            // Example on Windows: "report?.pdf" becomes "report.pdf".
            var safe = string.Concat(a.FileName.Split(Path.GetInvalidFileNameChars()));
            // The attachment Id goes into the temp name, so two attachments with the same file
            // name do not overwrite each other.
            var path = Path.Combine(Path.GetTempPath(), $"selvofen_{a.Id}_{safe}");
            await File.WriteAllBytesAsync(path, bytes);
            // The zone mark is written before the process starts, so the viewer sees it when it
            // opens the file.
            MarkAsInternetFile(path);
            // Shell execution lets the operating system choose the app associated with the
            // extension.
            var psi = new ProcessStartInfo(path) { UseShellExecute = true };
            if (print) psi.Verb = "print";          // يفتح برنامج العرض ويطبع (في الويندوز)
            // If starting with the print verb throws, the file is opened normally instead.
            try { Process.Start(psi); }
            catch { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        }
        catch { await Info("تعذّر", "تعذّر فتح المرفق."); }
    }

    /// <summary>وسم الملف بمنطقة الإنترنت (Zone.Identifier) ليطبّق عليه الويندوز تحذيرات الملفات المنزّلة
    /// ووضع العرض المحمي عند فتحه.</summary>
    private static void MarkAsInternetFile(string path)
    {
        // Alternate data streams are only written on Windows; other systems skip the marking.
        if (!OperatingSystem.IsWindows()) return;
        // The ":Zone.Identifier" suffix targets a named stream on the same file rather than
        // creating a new file.
        try { File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n"); }
        catch { /* نظام ملفات لا يدعم التدفقات البديلة */ }
    }

    /// <summary>
    /// Strings up to n characters are returned unchanged; longer ones are cut to n plus an
    /// ellipsis. Example: "homework_photo.jpg" with n 14 gives "homework_photo…".
    /// </summary>
    private static string Trim(string? s, int n) => (s ?? "").Length <= n ? s ?? "" : s![..n] + "…";

    /// <summary>
    /// Small tag built from the brand tint and primary tokens, used for the class and section
    /// chips.
    /// </summary>
    private static Border Chip(string t) =>
        new Border { Background = Tok("BrandTint"), CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = t, FontSize = 11.5, Foreground = Tok("BrandPrimary") } };

    /// <summary>
    /// Unlike Chip, its colors are parsed from hex strings instead of theme tokens.
    /// </summary>
    private static Border ColorChip(MaterialIconKind icon, string t, string bg, string fg) =>
        new() { Background = Brush.Parse(bg), CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new MaterialIcon { Kind = icon, Width = 13, Height = 13, Foreground = Brush.Parse(fg), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = t, FontSize = 11.5, Foreground = Brush.Parse(fg), VerticalAlignment = VerticalAlignment.Center } } } };

    /// <summary>
    /// Returns the framed card and passes its inner body out, so the caller adds content under the
    /// title row.
    /// </summary>
    private static Border Section(MaterialIconKind icon, string title, out StackPanel body)
    {
        body = new StackPanel { Spacing = 0 };
        var hd = new StackPanel { Spacing = 8 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        titleRow.Children.Add(new MaterialIcon { Kind = icon, Width = 16, Height = 16, Foreground = Tok("TextMuted"), VerticalAlignment = VerticalAlignment.Center });
        titleRow.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Tok("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        hd.Children.Add(titleRow);
        hd.Children.Add(body);
        return new Border
        {
            BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
            Child = hd,
        };
    }

    /// <summary>
    /// Text-only variant of the small outlined button.
    /// </summary>
    private static Button MiniBtn(string text, IBrush color) => new()
    {
        Content = text, FontSize = 11.5, Margin = new Thickness(6, 0, 0, 0),
        Padding = new Thickness(9, 4), Background = Brushes.White, Foreground = color,
        BorderBrush = Tok("OutlineBtnBorderSoft"), BorderThickness = new Thickness(1),
    };

    // النسخة بالأيقونة.
    private static Button MiniBtn(MaterialIconKind icon, string text, IBrush color) => new()
    {
        Content = IconText(icon, text, color, 14), FontSize = 11.5,
        Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(9, 4),
        Background = Brushes.White, Foreground = color, BorderBrush = Tok("OutlineBtnBorderSoft"), BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Looks up a brush in the application resources; a missing key or no current Application gives
    /// gray.
    /// </summary>
    private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Horizontal icon-and-label content used by the buttons; the icon is 15 pixels unless a size
    /// is given.
    /// </summary>
    private static Control IconText(MaterialIconKind kind, string text, IBrush iconBrush, double size = 15)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = iconBrush, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// Shows a modal message only when hosted in a Window; otherwise it completes at once without
    /// showing anything.
    /// </summary>
    private Task Info(string t, string m) =>
        TopLevel.GetTopLevel(this) is Window owner ? new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(owner) : Task.CompletedTask;
}
