/*
 * A modal window for creating or editing a form: a title, a list of editable field rows, and an AI
 * panel that fills those rows from a text description, an image or PDF file, or a URL. Each row is
 * a FieldRow kept both in _rows and as a visual in _fields, and AddRow and RemoveRow keep the two
 * in step. Loading an existing form and replacing fields after generation both go through AddRow.
 * Save reads every row, skips rows with no label, and either updates or creates the form through
 * ApiClient. On success it sets SavedId and SendAfter and closes with true; Cancel and Escape
 * close with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MidaLix.Services;

namespace MidaLix.Views;

public class FormBuilderDialog : Window
{
    /// <summary>
    /// Set only when editing. Its presence makes Save update instead of create, and it becomes
    /// SavedId on success.
    /// </summary>
    private readonly int? _formId;
    /// <summary>
    /// Kept so Save can carry over AllowEdit and Kind from the loaded form; a new form gets true
    /// and "custom" instead.
    /// </summary>
    private readonly FormDto? _existing;
    private readonly TextBox _title;
    private readonly TextBox _aiDesc;
    private readonly StackPanel _fields;
    /// <summary>
    /// Runs parallel to _fields' children: each FieldRow here has its Root in _fields, in the same
    /// order. Save reads this list, not the visuals.
    /// </summary>
    private readonly List<FieldRow> _rows = new();
    /// <summary>
    /// Handle from Modal.AttachScrim, taken when the window opens and disposed and cleared when it
    /// closes.
    /// </summary>
    private IDisposable? _scrim;

    // تدفّق AI: نص / صورة / PDF / رابط.
    private readonly TextBox _aiUrl;
    private readonly TextBlock _aiFileLabel;
    private readonly StackPanel _aiInputHost;
    private readonly StackPanel _aiFileRow;
    private readonly TextBlock _aiStatus;
    private readonly Button _aiBtn;
    /// <summary>
    /// Pairs each mode key with its button so SetMode can restyle the active one and reset the
    /// rest.
    /// </summary>
    private readonly List<(string Mode, Button Btn)> _modeBtns = new();
    /// <summary>
    /// "image" also covers PDF files. Generate treats any value other than "url" or "image" as the
    /// text-description branch.
    /// </summary>
    private string _aiMode = "text"; // text | image | url
    /// <summary>
    /// Filled by PickFile and null until a file is picked, which Generate checks in image mode. It
    /// is not cleared on mode changes, so switching away and back reuses the last file.
    /// </summary>
    private byte[]? _aiFileBytes;
    private string? _aiFileName;
    /// <summary>
    /// Content type derived from the file extension in PickFile and passed with the bytes to the
    /// file-generation call.
    /// </summary>
    private string? _aiFileCt;

    /// <summary>
    /// Read by the caller after a successful close: true only when the save-and-send button started
    /// the save.
    /// </summary>
    public bool SendAfter { get; private set; }
    /// <summary>معرّف النموذج بعد الحفظ.</summary>
    public int SavedId { get; private set; }

    // الأنواع
    private static readonly (string Label, string Type)[] TypeOpts =
    {
        ("نص قصير","text"),("نص طويل","longtext"),("رقم","number"),("تاريخ","date"),
        ("اختيار واحد","single"),("اختيار متعدّد","multi"),("نعم / لا","yesno"),("رفع ملف","file"),
    };

    public FormBuilderDialog(FormDto? existing)
    {
        _formId = existing?.Id;
        _existing = existing;

        Title = existing == null ? "نموذج جديد" : "تعديل النموذج";
        Width = 620;
        Height = 680;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
        FontSize = 13;
        Background = Brushes.Transparent;
        // The window itself is transparent and undecorated, so the rounded docCard with its shadow
        // forms the visible frame. Its margin leaves room for the shadow to draw.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        WindowDecorations = WindowDecorations.None;

        // ستارة خافتة خلف النافذة ما دامت مفتوحة.
        Opened += (_, _) => { if (Owner is Window o) _scrim = Modal.AttachScrim(o); };
        Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
        // Escape gives the same false result as the Cancel button.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(false); };

        // The header is docked to the top and the footer to the bottom, and the last child added
        // fills what remains. The scroll area must therefore be added after both.
        var root = new DockPanel();

        var header = new Border
        {
            Background = Brushes.White,
            BorderBrush = Res("RowDivider"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 14),
            Child = new TextBlock { Text = Title, FontSize = 19, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") }
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var cancelBtn = new Button { Content = "إلغاء", Classes = { "secondary" }, Height = 44, Padding = new Thickness(20,0), HorizontalContentAlignment = HorizontalAlignment.Center };
        cancelBtn.Click += (_, _) => Close(false);
        var draftBtn = new Button { Content = "حفظ كمسودة", Classes = { "secondary" }, Height = 44, Padding = new Thickness(16,0), HorizontalContentAlignment = HorizontalAlignment.Center };
        // Both save buttons call Save; only the send flag differs, and it ends up in SendAfter.
        draftBtn.Click += async (_, _) => await Save(false);
        var sendBtn = new Button { Content = "حفظ ثم إرسال", Classes = { "primary" }, Height = 44 };
        sendBtn.Click += async (_, _) => await Save(true);

        var footer = new Border
        {
            Background = Brushes.White,
            BorderBrush = Res("RowDivider"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 12),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                FlowDirection = FlowDirection.LeftToRight,
                Children =
                {
                    cancelBtn,
                    draftBtn,
                    sendBtn,
                }
            }
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var stack = new StackPanel { Margin = new Thickness(18, 16), Spacing = 14 };

        _title = new TextBox { Watermark = "عنوان النموذج", Text = existing?.Title ?? "", FontSize = 16, Height = 44, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), VerticalContentAlignment = VerticalAlignment.Center };
        stack.Children.Add(_title);

        // ============ الذكاء الاصطناعي: نص / صورة / PDF / رابط ============
        var aiCard = new Border { Background = Res("BrandTint"), BorderBrush = Res("BrandTintBorderStrong"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12) };
        var aiBox = new StackPanel { Spacing = 8 };

        var aiHead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        aiHead.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.StarFourPoints, Width = 16, Height = 16, Foreground = Res("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
        aiHead.Children.Add(new TextBlock { Text = "أنشئ بالذكاء الاصطناعي", FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = Res("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
        aiBox.Children.Add(aiHead);

        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Builds one button per AI mode, each tagged with its key; the click handler captures that
        // iteration's mode value.
        foreach (var (mode, label, ic) in new[] { ("text", "وصف", Material.Icons.MaterialIconKind.MessageText), ("image", "صورة / PDF", Material.Icons.MaterialIconKind.ImageOutline), ("url", "رابط", Material.Icons.MaterialIconKind.LinkVariant) })
        {
            var b = new Button { Content = ModeContent(ic, label), Tag = mode, Padding = new Thickness(12, 5), FontSize = 12 };
            b.Click += (_, _) => SetMode(mode);
            _modeBtns.Add((mode, b));
            modes.Children.Add(b);
        }
        aiBox.Children.Add(modes);

        // All three inputs share one host and SetMode only toggles their visibility, so typed
        // text, the URL and the picked file survive switching modes.
        _aiInputHost = new StackPanel();
        _aiDesc = new TextBox { Watermark = "صِف ما تريد… مثال: نموذج إذن رحلة لطلاب الرابع مع موافقة ولي الأمر ورقم طوارئ", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 56, MinHeight = 56, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Top };
        _aiUrl = new TextBox { Watermark = "https://… (رابط النموذج)", Height = 44, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center, IsVisible = false };
        _aiFileRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };
        var pickBtn = new Button { Content = "اختر صورة أو PDF…", Classes = { "secondary" }, Height = 44, Padding = new Thickness(14, 0) };
        pickBtn.Click += async (_, _) => await PickFile();
        _aiFileLabel = new TextBlock { Text = "لم يُختر ملف", VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Foreground = Res("TextFaint") };
        _aiFileRow.Children.Add(pickBtn);
        _aiFileRow.Children.Add(_aiFileLabel);
        _aiInputHost.Children.Add(_aiDesc);
        _aiInputHost.Children.Add(_aiUrl);
        _aiInputHost.Children.Add(_aiFileRow);
        aiBox.Children.Add(_aiInputHost);

        var aiRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 6, 0, 0) };
        _aiBtn = new Button { Classes = { "primary" }, Content = "أنشئ الحقول", Height = 44 };
        _aiBtn.Click += async (_, _) => await Generate();
        _aiStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Foreground = Res("TextSecondary"), TextWrapping = TextWrapping.Wrap };
        aiRow.Children.Add(_aiBtn);
        aiRow.Children.Add(_aiStatus);
        aiBox.Children.Add(aiRow);

        aiCard.Child = aiBox;
        // Called only after every mode button and input exists, because SetMode touches each of
        // them.
        SetMode("text"); // يبدأ بالوصف
        stack.Children.Add(aiCard);

        var lbFields = new TextBlock { Text = "الحقول", FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = Res("TextSecondary"), Margin = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(lbFields);

        _fields = new StackPanel { Spacing = 6 };
        stack.Children.Add(_fields);

        var addBtn = new Button
        {
            Content = IconLabel(Material.Icons.MaterialIconKind.Plus, "إضافة حقل", Res("BrandPrimary")),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Res("BrandTint"),
            BorderBrush = Res("BrandTintBorderStrong"),
            BorderThickness = new Thickness(1),
            Foreground = Res("BrandPrimary"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 8),
            Margin = new Thickness(0, 6)
        };
        addBtn.Click += (_, _) => AddRow();
        stack.Children.Add(addBtn);

        var scroll = new ScrollViewer { Content = stack };
        // Added after header and footer, so the DockPanel gives the scrolling content all
        // remaining space.
        root.Children.Add(scroll);
        var docCard = new Border
        {
            Background = Res("CanvasBg"),
            BorderBrush = Res("CardBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Margin = new Thickness(16),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 24 70 -12 #59000000"),
            Child = root,
        };
        Content = docCard;

        // Existing fields are added sorted by Order; for example Orders 2, 0, 1 become rows in the
        // order 0, 1, 2. An existing form with no fields starts empty, while a new form starts
        // with one blank row.
        if (existing?.Fields != null && existing.Fields.Count > 0)
            foreach (var f in existing.Fields.OrderBy(x => x.Order))
                AddRow(f);
        else if (existing == null)
            AddRow();
    }

    /// <summary>تبديل نمط الذكاء الاصطناعي: وصف نصي / صورة / PDF / رابط.</summary>
    private void SetMode(string mode)
    {
        // Generate reads this field to choose which input and which API call to use.
        _aiMode = mode;
        _aiDesc.IsVisible = mode == "text";
        _aiUrl.IsVisible = mode == "url";
        _aiFileRow.IsVisible = mode == "image";
        // The loop restyles every mode button, highlighting only the one matching mode. The icon
        // and text inside are recoloured too, because ModeContent gives them their own Foreground,
        // which overrides the button's.
        foreach (var (m, b) in _modeBtns)
        {
            bool on = m == mode;
            var fg = on ? Brushes.White : Res("TextSecondary");
            b.Background = on ? Res("BrandPrimary") : Res("CardBg");
            b.Foreground = fg;
            b.CornerRadius = new CornerRadius(8);
            b.BorderBrush = on ? Res("BrandPrimary") : Res("InputBorder");
            b.BorderThickness = new Thickness(1);
            if (b.Content is StackPanel sp)
                foreach (Control c in sp.Children)
                {
                    if (c is Material.Icons.Avalonia.MaterialIcon mi) mi.Foreground = fg;
                    else if (c is TextBlock tb) tb.Foreground = fg;
                }
        }
    }

    /// <summary>محتوى زر وضع الذكاء الاصطناعي — أيقونة ملوّنة + تسمية (لا نص مجرّد).</summary>
    private static StackPanel ModeContent(Material.Icons.MaterialIconKind kind, string label)
    {
        // Builds the icon-plus-label content of a mode button. Both children start in the inactive
        // colour, and SetMode recolours them later.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = 15, Height = 15, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = label, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// Looks up a theme resource by key from the running application. A missing or non-brush
    /// resource falls back to gray instead of throwing, but Application.Current must already exist.
    /// </summary>
    private static IBrush Res(string key)
        => Application.Current!.FindResource(key) as IBrush ?? Brushes.Gray;

    /// <summary>
    /// Unlike ModeContent, only the icon gets a colour here; the text inherits the Foreground of
    /// the button that hosts it.
    /// </summary>
    private static StackPanel IconLabel(Material.Icons.MaterialIconKind kind, string text, IBrush fg, double size = 16)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>يقرأ ملف صورة/PDF النموذج من الجهاز ويجهّزه لتوليد الذكاء الاصطناعي.</summary>
    private async Task PickFile()
    {
        // Opens the picker through the window's top-level storage provider and returns quietly
        // when there is none.
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "اختر صورة النموذج أو PDF",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("صور / PDF") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp", "*.gif", "*.pdf" } }
            }
        });
        // A cancelled picker yields no file, so the method returns and keeps any previously picked
        // file and label.
        var f = files?.FirstOrDefault();
        if (f == null) return;
        // The whole file is copied into memory, because Generate sends it as a byte array.
        using var s = await f.OpenReadAsync();
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms);
        _aiFileBytes = ms.ToArray();
        _aiFileName = f.Name;
        // Maps the lowercased extension to a content type. For example "Scan.PDF" gives ".pdf" and
        // "application/pdf", while ".jpg", ".jpeg" or any unlisted extension falls back to
        // "image/jpeg".
        var ext = Path.GetExtension(f.Name).ToLowerInvariant();
        _aiFileCt = ext switch { ".png" => "image/png", ".webp" => "image/webp", ".gif" => "image/gif", ".pdf" => "application/pdf", _ => "image/jpeg" };
        _aiFileLabel.Text = f.Name;
        _aiFileLabel.Foreground = Res("TextPrimary");
    }

    /// <summary>
    /// Runs one AI generation for the current mode and, on success, replaces every field row with
    /// the generated fields.
    /// </summary>
    private async Task Generate()
    {
        // The button is disabled for the duration of the call. Each early return below re-enables
        // it, as does the end of the method.
        _aiBtn.IsEnabled = false;
        _aiStatus.Foreground = Res("TextSecondary");
        _aiStatus.Text = "جارٍ التوليد…";

        (FormDto? gen, string? err) r;
        // Each branch checks its own input first and returns with a message when it is empty, so
        // no request is made without input.
        if (_aiMode == "url")
        {
            var url = _aiUrl.Text?.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                _aiStatus.Text = "أدخل رابطاً.";
                _aiBtn.IsEnabled = true;
                return;
            }
            r = await ApiClient.Instance.GenerateFormFromUrlAsync(url);
        }
        else if (_aiMode == "image")
        {
            if (_aiFileBytes == null)
            {
                _aiStatus.Text = "اختر صورة أو ملف PDF.";
                _aiBtn.IsEnabled = true;
                return;
            }
            // Falls back to "form" and "image/jpeg" when the name or content type is unset.
            r = await ApiClient.Instance.GenerateFormFromFileAsync(_aiFileBytes, _aiFileName ?? "form", _aiFileCt ?? "image/jpeg");
        }
        else
        {
            var prompt = _aiDesc.Text?.Trim();
            if (string.IsNullOrWhiteSpace(prompt))
            {
                _aiStatus.Text = "اكتب وصفاً أولاً.";
                _aiBtn.IsEnabled = true;
                return;
            }
            r = await ApiClient.Instance.GenerateFormAsync(prompt);
        }

        // A null form means failure; the returned error text is shown if present, otherwise a
        // generic message.
        var (gen, err) = r;
        if (gen == null)
        {
            _aiStatus.Foreground = Res("Danger");
            _aiStatus.Text = err ?? "تعذّر التوليد.";
            _aiBtn.IsEnabled = true;
            return;
        }

        // املأ العنوان (إن لم يكن مكتوباً) واستبدل الحقول عبر مسار الإضافة ذاته.
        if (string.IsNullOrWhiteSpace(_title.Text) && !string.IsNullOrWhiteSpace(gen.Title))
            _title.Text = gen.Title;
        // Both collections are cleared together so _rows and _fields stay in step before AddRow
        // refills them.
        _rows.Clear();
        _fields.Children.Clear();
        foreach (var f in gen.Fields) AddRow(f);

        _aiStatus.Foreground = Res("Success");
        // The count is taken from the fields received, not from how many rows will pass Read
        // later.
        _aiStatus.Text = "تم إنشاء " + Ar.Num(gen.Fields.Count) + " حقول ✓ — عدّلها كما تشاء.";
        _aiBtn.IsEnabled = true;
    }

    /// <summary>
    /// Creates a row, records it and shows it. The row is declared before construction so its
    /// delete callback can capture the variable; it is assigned before any click can fire.
    /// </summary>
    private void AddRow(FormFieldDto? init = null)
    {
        FieldRow? row = null;
        row = new FieldRow(init, () => RemoveRow(row!));
        _rows.Add(row);
        _fields.Children.Add(row.Root);
    }

    /// <summary>
    /// Called only from a row's delete button, and removes the row from both collections so Save no
    /// longer reads it.
    /// </summary>
    private void RemoveRow(FieldRow row)
    {
        _rows.Remove(row);
        _fields.Children.Remove(row.Root);
    }

    /// <summary>
    /// Validates in order: an empty title only moves focus to the title box and shows no message.
    /// Having no usable fields shows a message in the AI status line, which also reports save
    /// failures.
    /// </summary>
    private async Task Save(bool send)
    {
        if (string.IsNullOrWhiteSpace(_title.Text))
        {
            _title.Focus();
            return;
        }
        // Rows with a blank label are silently dropped. For example, rows labelled "Name", "" and
        // "Age" give two fields.
        var fields = _rows.Select(r => r.Read()).Where(f => f != null).Select(f => f!).ToList();
        if (fields.Count == 0)
        {
            _aiStatus.Foreground = Res("Danger");
            _aiStatus.Text = "أضِف حقلاً واحداً على الأقل.";
            return;
        }
        // Id 0 is sent for a new form; the create call returns the real id.
        var dto = new FormDto
        {
            Id = _formId ?? 0,
            Title = _title.Text.Trim(),
            AllowEdit = _existing?.AllowEdit ?? true,
            Kind = _existing?.Kind ?? "custom",
            Fields = fields,
        };
        // An update counts as successful by HTTP status; a create counts as successful only when
        // it returns an id greater than zero.
        if (_formId.HasValue)
        {
            var res = await ApiClient.Instance.UpdateFormAsync(_formId.Value, dto);
            if (!res.IsSuccessStatusCode)
            {
                _aiStatus.Foreground = Res("Danger");
                _aiStatus.Text = "تعذّر الحفظ.";
                return;
            }
            SavedId = _formId.Value;
        }
        else
        {
            var id = await ApiClient.Instance.CreateFormAsync(dto);
            if (id <= 0)
            {
                _aiStatus.Foreground = Res("Danger");
                _aiStatus.Text = "تعذّر الحفظ.";
                return;
            }
            SavedId = id;
        }
        // Reached only after a successful save, so the caller sees SendAfter and SavedId set
        // together with the true result.
        SendAfter = send;
        Close(true);
    }

    /// <summary>
    /// One editable field: a label, a type picker, a required checkbox, a delete button, and an
    /// options panel that is shown only for single and multi choice types.
    /// </summary>
    private sealed class FieldRow
    {
        public Border Root { get; }
        private readonly TextBox _label;
        private readonly ComboBox _type;
        private readonly CheckBox _req;
        private readonly StackPanel _optsPanel;
        private readonly StackPanel _optsList;

        public FieldRow(FormFieldDto? init, Action onDelete)
        {
            _label = new TextBox { Watermark = "اسم الحقل", Text = init?.Label ?? "", Height = 44, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            _type = new ComboBox { Width = 130, Height = 44, CornerRadius = new CornerRadius(10), Background = Res("InputBg"), BorderBrush = Res("InputBorder"), FontSize = 13.5, VerticalContentAlignment = VerticalAlignment.Center };
            foreach (var o in TypeOpts)
                _type.Items.Add(new ComboBoxItem { Content = o.Label, Tag = o.Type });
            // A type not found in TypeOpts, or none given, gives index -1, and Math.Max turns that
            // into 0, the short-text type.
            _type.SelectedIndex = Math.Max(0, Array.FindIndex(TypeOpts, t => t.Type == (init?.Type ?? "text")));
            _req = new CheckBox { Content = "إلزامي", IsChecked = init?.Required ?? false, FlowDirection = FlowDirection.RightToLeft, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            var del = new Button
            {
                Content = new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.TrashCanOutline, Width = 16, Height = 16, Foreground = Res("Danger") },
                Classes = { "rowic" },
                Foreground = Res("Danger"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            del.Click += (_, _) => onDelete();

            // The label column stretches, while the 8, 10 and 6 columns are fixed gaps between the
            // other controls.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,8,Auto,10,Auto,6,Auto"),
            };
            Grid.SetColumn(_label, 0); grid.Children.Add(_label);
            Grid.SetColumn(_type, 2); grid.Children.Add(_type);
            Grid.SetColumn(_req, 4); grid.Children.Add(_req);
            Grid.SetColumn(del, 6); grid.Children.Add(del);

            // خيارات الحقل (للاختيار الواحد/المتعدّد) — صف إضافة خيار.
            _optsList = new StackPanel { Spacing = 4 };
            var addOpt = new Button
            {
                Content = IconLabel(Material.Icons.MaterialIconKind.Plus, "خيار", Res("BrandPrimary"), 14),
                Background = Res("BrandTint"), BorderBrush = Res("BrandTintBorderStrong"), BorderThickness = new Thickness(1),
                Foreground = Res("BrandPrimary"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 4), FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            addOpt.Click += (_, _) => AddOption(string.Empty);
            _optsPanel = new StackPanel { Margin = new Thickness(20, 6, 0, 2), Spacing = 6, IsVisible = false };
            _optsPanel.Children.Add(_optsList);
            _optsPanel.Children.Add(addOpt);
            // Supplied options are added before the first SyncOptions call. A loaded choice field
            // therefore keeps only its own options, while an empty one gets two blank inputs.
            _type.SelectionChanged += (_, _) => SyncOptions();
            if (init?.Options is { Length: > 0 } opts)
                foreach (var o in opts) AddOption(o);
            SyncOptions();

            var outer = new StackPanel { Spacing = 0 };
            outer.Children.Add(grid);
            outer.Children.Add(_optsPanel);

            Root = new Border
            {
                Background = Res("CardBg"),
                BorderBrush = Res("CardBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8),
                Child = outer
            };
        }

        /// <summary>
        /// Shows the options panel only for the choice types, and seeds two blank inputs the first
        /// time a choice type has none. Switching to another type hides the options but keeps them,
        /// and switching back reuses them.
        /// </summary>
        private void SyncOptions()
        {
            var t = (_type.SelectedItem as ComboBoxItem)?.Tag as string;
            bool isChoice = t == "single" || t == "multi";
            _optsPanel.IsVisible = isChoice;
            if (isChoice && _optsList.Children.Count == 0)
            {
                AddOption(string.Empty);
                AddOption(string.Empty);
            }
        }

        /// <summary>
        /// Each option is a horizontal panel whose first child is its TextBox; Read depends on that
        /// shape to collect values.
        /// </summary>
        private void AddOption(string val)
        {
            var tb = new TextBox
            {
                Text = val,
                Watermark = "خيار…",
                Height = 40,
                Width = 240, CornerRadius = new CornerRadius(10),
                Background = Res("InputBg"), BorderBrush = Res("InputBorder"),
                FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var rm = new Button
            {
                Content = new Material.Icons.Avalonia.MaterialIcon { Kind = Material.Icons.MaterialIconKind.Close, Width = 14, Height = 14, Foreground = Res("TextSecondary") },
                Classes = { "rowic" },
                FontSize = 12,
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            row.Children.Add(tb);
            row.Children.Add(rm);
            // Removes this option's own panel by reference, leaving the other options in place.
            rm.Click += (_, _) => _optsList.Children.Remove(row);
            _optsList.Children.Add(row);
        }

        /// <summary>
        /// Returns null for a blank label, which makes Save skip the row. Options are kept only for
        /// choice types: values are trimmed and blanks dropped, so " Red ", "" and "Blue" give
        /// "Red" and "Blue". If nothing remains, Options is null.
        /// </summary>
        public FormFieldDto? Read()
        {
            var label = _label.Text?.Trim();
            if (string.IsNullOrWhiteSpace(label)) return null;
            // Falls back to "text" when no item or tag is selected.
            var t = (_type.SelectedItem as ComboBoxItem)?.Tag as string ?? "text";
            string[]? opts = null;
            if (t == "single" || t == "multi")
            {
                opts = _optsList.Children.OfType<StackPanel>()
                    .Select(sp => (sp.Children[0] as TextBox)?.Text?.Trim() ?? "")
                    .Where(s => s.Length > 0)
                    .ToArray();
                if (opts.Length == 0) opts = null;
            }
            return new FormFieldDto { Label = label, Type = t, Required = _req.IsChecked == true, Options = opts };
        }
    }
}
