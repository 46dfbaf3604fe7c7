/*
 * Shows a borderless, transparent popup that draws its own rounded card, header and close button,
 * and dims the owner window with a scrim while open. One Panel holds two states, the form and the
 * success view, and only one is visible at a time. Choosing the request type rebuilds the category
 * list. An image is read, size-checked and decoded before it counts as attached. Send checks that
 * a category, subject and description are present, then calls ApiClient.CreateSupportTicketAsync.
 * On a non-null result it sets Created and swaps to the success view with the returned reference.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// New support request (full-size popup): a technical problem or an improvement suggestion, its
/// category, subject, description and an optional image. On success it shows the ticket number
/// and <see cref="Created"/> is true.
/// </summary>
public class SupportDialog : Window
{
    /// <summary>
    /// Category choices while the type is "problem". The chosen item's text is sent as the
    /// category.
    /// </summary>
    private static readonly string[] ProblemPlaces =
    {
        "رصد الحضور والغياب", "التأخير والسلوك والملاحظات", "الطلاب والمعلمون", "الرسائل (واتساب / SMS)",
        "التقارير والكشوف", "النماذج الإلكترونية والروابط", "الاشتراك والفواتير", "أخرى",
    };
    /// <summary>
    /// Category choices while the type is "suggestion".
    /// </summary>
    private static readonly string[] SuggestionKinds = { "ميزة جديدة مقترحة", "تحسين شاشة حالية", "تحسين التقارير والكشوف", "أخرى" };
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, the largest accepted image.
    /// </summary>
    private const int MaxImageBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Sent as the ticket type. SelectType keeps it in step with the highlighted card.
    /// </summary>
    private string _type = "problem";
    private readonly Border _problemCard, _suggestionCard;
    private readonly TextBlock _categoryLabel, _error, _attachName, _successRef;
    private readonly ComboBox _category;
    private readonly TextBox _subject, _body;
    private readonly Image _thumb;
    private readonly Button _send, _removeImage;
    private readonly Control _form, _success;
    /// <summary>
    /// Set only after the bytes decode as a bitmap. Null means no image is sent.
    /// </summary>
    private byte[]? _image;
    private string? _imageName;
    /// <summary>
    /// Held between Opened and Closed so the owner's scrim can be removed when the dialog closes.
    /// </summary>
    private IDisposable? _scrim;

    /// <summary>True once a ticket was created.</summary>
    public bool Created { get; private set; }

    public SupportDialog()
    {
        Title = "طلب دعم جديد";
        // The outer margin of 16 is taken from this size, so the visible card is slightly smaller.
        Width = 940; Height = 680;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        // With a transparent window and no system decorations, the rounded border and its shadow
        // are the only visible frame. The close button in the header stands in for the title
        // bar's.
        Background = Brushes.Transparent;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        var root = new DockPanel();
        // Column 0 stretches for the title and column 1 fits the close button.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 16, 20, 8) };
        head.Children.Add(new TextBlock { Text = "طلب دعم جديد", FontSize = 17, FontWeight = FontWeight.ExtraBold, Foreground = SupportView.Res("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
        var close = new Button
        {
            Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 18, Height = 18, Foreground = SupportView.Res("TextMuted") },
            Width = 34, Height = 34, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        // Docked to the top, so the body Panel added later fills the remaining space.
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // ===== the form =====
        var form = new StackPanel { Margin = new Thickness(22, 4, 22, 20), Spacing = 10 };
        form.Children.Add(new TextBlock { Text = "صف لنا المشكلة أو الاقتراح، وسيرد عليك فريق الدعم في شاشة «الدعم الفني والتذاكر».", FontSize = 13, Foreground = SupportView.Res("TextMuted"), TextWrapping = TextWrapping.Wrap });

        form.Children.Add(Lbl("نوع الطلب"));
        var types = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        // The keys passed here must match the "problem" and "suggestion" strings that SelectType
        // compares.
        _problemCard = TypeCard(MaterialIconKind.AlertCircleOutline, "مشكلة تقنية", "شيء لا يعمل كما ينبغي", "problem");
        _suggestionCard = TypeCard(MaterialIconKind.LightbulbOutline, "اقتراح تحسين وتطوير", "فكرة لميزة جديدة أو تحسين شاشة", "suggestion");
        // Column 1 is only the 12-pixel gap, so the second card goes in column 2.
        Grid.SetColumn(_suggestionCard, 2);
        types.Children.Add(_problemCard);
        types.Children.Add(_suggestionCard);
        form.Children.Add(types);

        // Its text is rewritten by SelectType to fit the chosen type.
        _categoryLabel = Lbl("مكان المشكلة");
        form.Children.Add(_categoryLabel);
        // Left empty here, because SelectType fills the items once the controls exist.
        _category = new ComboBox { Name = "Category", HorizontalAlignment = HorizontalAlignment.Stretch, Height = 42, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = SupportView.Res("InputBg"), BorderBrush = SupportView.Res("InputBorder"), BorderThickness = new Thickness(1) };
        form.Children.Add(_category);

        form.Children.Add(Lbl("العنوان"));
        _subject = new TextBox { Name = "Subject", Height = 42, Watermark = "عنوان مختصر للطلب", CornerRadius = new CornerRadius(10), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, Background = SupportView.Res("InputBg"), BorderBrush = SupportView.Res("InputBorder"), BorderThickness = new Thickness(1) };
        form.Children.Add(_subject);

        form.Children.Add(Lbl("الوصف"));
        _body = new TextBox { Name = "Body", MinHeight = 130, Watermark = "اشرح بالتفصيل: ماذا فعلت، وماذا حدث، وماذا كنت تتوقع…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(10), FontSize = 13.5, Padding = new Thickness(10, 8), Background = SupportView.Res("InputBg"), BorderBrush = SupportView.Res("InputBorder"), BorderThickness = new Thickness(1) };
        form.Children.Add(_body);

        form.Children.Add(Lbl("صورة توضيحية (اختياري)"));
        var attach = new Button { Classes = { "secondary" }, Height = 40, Content = SupportView.IconLabel(MaterialIconKind.Paperclip, "إرفاق صورة…", SupportView.Res("TextSecondary"), 15) };
        attach.Click += async (_, _) => await PickImage();
        // Hidden until an image has been attached.
        _thumb = new Image { Width = 40, Height = 40, Stretch = Stretch.UniformToFill, IsVisible = false };
        _attachName = new TextBlock { Text = "لم تُرفق صورة.", FontSize = 12, Foreground = SupportView.Res("TextFaint"), VerticalAlignment = VerticalAlignment.Center };
        _removeImage = new Button { Classes = { "secondary" }, Height = 40, Content = "إزالة", IsVisible = false };
        // Passing nulls clears the attachment and hides the thumbnail and the remove button.
        _removeImage.Click += (_, _) => SetImage(null, null);
        form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { attach, _thumb, _attachName, _removeImage } });

        // Hidden until Err shows a message.
        _error = new TextBlock { Foreground = SupportView.Res("Danger"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        form.Children.Add(_error);

        _send = new Button { Name = "Send", Classes = { "primary" }, Height = 42, Content = SupportView.IconLabel(MaterialIconKind.SendOutline, "إرسال الطلب", Brushes.White, 15) };
        // The button is disabled only while the ticket request is awaited.
        _send.Click += async (_, _) => await Send();
        var cancel = new Button { Classes = { "secondary" }, Height = 42, Content = "إلغاء" };
        cancel.Click += (_, _) => Close();
        form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 6, 0, 0), Children = { _send, cancel } });
        // Wrapped in a ScrollViewer so the form stays reachable when the window is resized
        // smaller.
        _form = new ScrollViewer { Content = form, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };

        // ===== the success state =====
        _successRef = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold, Foreground = SupportView.Res("BrandPrimary"), HorizontalAlignment = HorizontalAlignment.Center };
        var done = new Button { Classes = { "primary" }, Height = 42, Padding = new Thickness(28, 0), Content = "تم", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        done.Click += (_, _) => Close();
        // Starts hidden. ShowSuccess swaps it in place of the form.
        _success = new StackPanel
        {
            Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsVisible = false,
            Children =
            {
                new Border
                {
                    // A corner radius of half the 76-pixel size makes the tile a circle.
                    Width = 76, Height = 76, CornerRadius = new CornerRadius(38), Background = SupportView.Res("BrandTint"), HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new MaterialIcon { Kind = MaterialIconKind.CheckCircleOutline, Width = 44, Height = 44, Foreground = SupportView.Res("BrandPrimary"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                },
                new TextBlock { Text = "تم إرسال طلبك بنجاح", FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = SupportView.Res("TextPrimary"), HorizontalAlignment = HorizontalAlignment.Center },
                _successRef,
                new TextBlock { Text = "سيراجع فريق الدعم طلبك ويرد عليك، وتجد الرد في شاشة «الدعم الفني والتذاكر».", FontSize = 13, Foreground = SupportView.Res("TextSecondary"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 380 },
                done,
            },
        };

        // Both states occupy the same cell, so visibility alone decides which one shows.
        var body = new Panel();
        body.Children.Add(_form);
        body.Children.Add(_success);
        root.Children.Add(body);

        // The margin leaves room inside the transparent window for the shadow to draw.
        Content = new Border
        {
            Background = SupportView.Res("CanvasBg"), BorderBrush = SupportView.Res("CardBorder"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), ClipToBounds = true, Margin = new Thickness(16),
            BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"), Child = root,
        };

        // Must run after both cards, the category label and the combo box are created, because
        // SelectType restyles and refills all of them.
        SelectType("problem");
        // The scrim is attached only when the owner is a Window, and is disposed exactly once on
        // close.
        Opened += (_, _) => { if (Owner is Window o) _scrim = Modal.AttachScrim(o); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
        // Escape closes the dialog from either state without creating a ticket.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>Design preview: the form set to a suggestion.</summary>
    public void DemoSuggestion()
    {
        SelectType("suggestion");
        // Index 0 of the suggestion categories, because SelectType has just loaded that list.
        _category.SelectedIndex = 0;
        _subject.Text = "إضافة تصدير النتائج إلى ملف Excel";
        _body.Text = "نقترح إضافة زر لتصدير نتائج الطلاب إلى ملف Excel من شاشة النتائج.";
    }

    /// <summary>Design preview: the success state, without a server.</summary>
    public void DemoSuccess() => ShowSuccess("DS-1001");

    /// <summary>
    /// The card's colors are left unset here. SelectType paints both cards according to the
    /// selected key.
    /// </summary>
    private Border TypeCard(MaterialIconKind icon, string title, string sub, string key)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1.5), Padding = new Thickness(14, 12), Cursor = new Cursor(StandardCursorType.Hand),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10,
                Children =
                {
                    new MaterialIcon { Kind = icon, Width = 24, Height = 24, Foreground = SupportView.Res("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center },
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.Bold, Foreground = SupportView.Res("TextPrimary") },
                            new TextBlock { Text = sub, FontSize = 12, Foreground = SupportView.Res("TextMuted") },
                        },
                    },
                },
            },
        };
        // Pressing anywhere on the card selects its type.
        card.PointerPressed += (_, _) => SelectType(key);
        return card;
    }

    /// <summary>
    /// Clearing the selection means a category chosen for the other type is never carried over, so
    /// Send asks again.
    /// </summary>
    private void SelectType(string key)
    {
        _type = key;
        // Both cards are restyled on every call, so exactly one shows as selected.
        foreach (var (card, k) in new[] { (_problemCard, "problem"), (_suggestionCard, "suggestion") })
        {
            bool on = k == key;
            card.Background = on ? SupportView.Res("BrandTint") : SupportView.Res("CardBg");
            card.BorderBrush = on ? SupportView.Res("BrandPrimary") : SupportView.Res("CardBorder");
        }
        _categoryLabel.Text = key == "suggestion" ? "التصنيف" : "مكان المشكلة";
        _category.Items.Clear();
        foreach (var c in key == "suggestion" ? SuggestionKinds : ProblemPlaces) _category.Items.Add(new ComboBoxItem { Content = c });
        _category.SelectedIndex = -1;
        _category.PlaceholderText = key == "suggestion" ? "اختر التصنيف" : "اختر الشاشة التي حدثت فيها المشكلة";
    }

    private async Task PickImage()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "اختيار صورة", AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("صور") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } } },
        });
        // An empty result means the picker was cancelled, and the current attachment is kept.
        if (files.Count == 0) return;
        try
        {
            // The whole file is copied into memory before its length is checked.
            await using var s = await files[0].OpenReadAsync();
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            // A file over the limit is rejected with a message and leaves any earlier attachment
            // untouched.
            if (ms.Length > MaxImageBytes) { Err("حجم الصورة أكبر من ٥ ميغابايت."); return; }
            SetImage(ms.ToArray(), files[0].Name);
        }
        catch { Err("تعذّر قراءة الصورة."); }
    }

    private void SetImage(byte[]? bytes, string? name)
    {
        // Clearing first means a failed decode leaves no image attached, dropping any earlier one
        // as well.
        _image = null; _imageName = null; _thumb.Source = null;
        if (bytes != null)
        {
            // Only a picture that decodes is attached.
            try { _thumb.Source = new Bitmap(new MemoryStream(bytes)); _image = bytes; _imageName = name; }
            catch { Err("الملف المختار ليس صورة صالحة."); }
        }
        // The thumbnail and remove button follow whether _image ended up set.
        _thumb.IsVisible = _removeImage.IsVisible = _image != null;
        // A missing file name falls back to a generic label.
        _attachName.Text = _image != null ? _imageName ?? "صورة" : "لم تُرفق صورة.";
    }

    private async Task Send()
    {
        // An earlier error is hidden before validation runs again.
        _error.IsVisible = false;
        // The category is the text of the selected ComboBoxItem, or null when nothing is selected.
        var category = (_category.SelectedItem as ComboBoxItem)?.Content?.ToString();
        var subject = (_subject.Text ?? "").Trim();
        var body = (_body.Text ?? "").Trim();
        // The checks run in order, so only the first missing field is reported.
        if (category == null) { Err(_type == "suggestion" ? "اختر التصنيف." : "اختر مكان المشكلة."); return; }
        if (subject.Length == 0) { Err("اكتب عنواناً للطلب."); return; }
        if (body.Length == 0) { Err("اكتب وصف الطلب."); return; }

        _send.IsEnabled = false;
        var t = await ApiClient.Instance.CreateSupportTicketAsync(_type, category, subject, body, _image, _imageName);
        _send.IsEnabled = true;
        // A null result keeps the form open with the entered values, so the user can resend.
        if (t == null) { Err("تعذّر إرسال الطلب، حاول مرة أخرى."); return; }
        // Set before the view switches, so a caller reading Created after the dialog closes sees
        // the ticket was made.
        Created = true;
        ShowSuccess(t.Ref);
    }

    private void ShowSuccess(string reference)
    {
        // The reference is shown after a "#".
        _successRef.Text = "رقم التذكرة: #" + reference;
        // Hiding the form removes Send, so the same request cannot be sent twice from this dialog.
        _form.IsVisible = false;
        _success.IsVisible = true;
    }

    /// <summary>
    /// Shows the message in the form's error line, replacing any earlier one.
    /// </summary>
    private void Err(string m) { _error.Text = m; _error.IsVisible = true; }

    /// <summary>
    /// Label style shared by every field title in the form.
    /// </summary>
    private static TextBlock Lbl(string t) => new() { Text = t, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = SupportView.Res("TextSecondary"), Margin = new Thickness(0, 4, 0, 0) };
}
