/*
 * Builds, in code, a page for turning a web address or a picked file into a short link, and lists
 * the existing links with their QR images. The constructor builds the control tree once and then
 * starts Load. Load, ShortenUrl and UploadFile each fetch the full list from ApiClient.Instance
 * and hand it to Render, which rebuilds the list panel from scratch. Uploading takes two steps:
 * PickFile reads the chosen file into memory and stores its bytes, name and MIME type in fields,
 * and UploadFile later sends those fields. Load, ShortenUrl and UploadFile show the shared overlay
 * and hide it in a finally block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MidaLix.Services;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MidaLix.Views
{
    /// <summary>اختصار الروابط والملفات + QR.</summary>
    public class LinkToolsView : UserControl
    {
        /// <summary>
        /// These are assigned inside Build, which the constructor calls, so they are set before any
        /// click handler can run.
        /// </summary>
        private TextBox _url, _urlTitle, _fileTitle;
        private TextBlock _fileLabel;
        private StackPanel _list;
        /// <summary>
        /// Added as the last child of the root Panel in Build, so it draws over the scrolling page
        /// while shown.
        /// </summary>
        private readonly LoadingOverlay _overlay = new LoadingOverlay();
        /// <summary>
        /// Null means no file is currently picked; UploadFile checks this before sending anything.
        /// </summary>
        private byte[]? _pickedBytes;
        private string _pickedName = "";
        /// <summary>
        /// Holds the MIME type worked out by Mime, or application/octet-stream when the file name
        /// has no dot.
        /// </summary>
        private string _pickedType = "";

        public LinkToolsView()
        {
            Content = Build();
            // Constructors cannot await, so Load is started and its task discarded; the overlay
            // covers the page until Load finishes.
            _ = Load();
        }

        private Control Build()
        {
            var page = new StackPanel { Margin = new Thickness(26, 22), Spacing = 16 };
            page.Children.Add(new TextBlock { Text = "اختصار الروابط والملفات", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
            page.Children.Add(new TextBlock { Text = "أنشئ رابطاً قصيراً لأي عنوان ويب أو ملف، مع رمز QR جاهز للمشاركة والطباعة.", FontSize = 13.5, Foreground = Res("TextMuted") });

            // ── اختصار رابط ──
            var urlCard = new StackPanel { Spacing = 12 };
            urlCard.Children.Add(Section(MaterialIconKind.LinkVariant, "اختصار رابط"));
            _url = new TextBox { Watermark = "ألصق الرابط هنا… (https://…)" };
            // Keeps the characters of a URL in left-to-right order while aligning the text to the
            // right edge of the box.
            _url.FlowDirection = FlowDirection.LeftToRight; _url.TextAlignment = TextAlignment.Right;
            StyleInput(_url);
            _urlTitle = new TextBox { Watermark = "وصف اختياري" };
            StyleInput(_urlTitle);
            // The star columns split the free width 2:1, with 10-px gaps and an Auto column for
            // the button. With 300 px left over, the URL field gets 200 px and the description 100
            // px.
            var urlRow = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,10,*,10,Auto") };
            Put(urlRow, 0, Field("الرابط", _url));
            Put(urlRow, 2, Field("الوصف (اختياري)", _urlTitle));
            var mk = new Button { Content = IconLabel(MaterialIconKind.LinkVariant, "اختصار", Brushes.White), Classes = { "primary" }, Height = 42, VerticalAlignment = VerticalAlignment.Bottom };
            mk.Click += async (_, _) => await ShortenUrl();
            // The button sits in a bottom-aligned panel so it lines up with the text boxes, which
            // sit below their field labels.
            var mkPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { mk } };
            Grid.SetColumn(mkPanel, 4);
            urlRow.Children.Add(mkPanel);
            urlCard.Children.Add(urlRow);
            page.Children.Add(new Border { Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 18), Child = urlCard });

            // ── رفع ملف ──
            var fileCard = new StackPanel { Spacing = 12 };
            fileCard.Children.Add(Section(MaterialIconKind.FileUploadOutline, "رفع ملف وإنشاء رابط"));
            _fileLabel = new TextBlock { Text = "لم يُختر ملف.", FontSize = 12.5, Foreground = Res("TextFaint"), VerticalAlignment = VerticalAlignment.Center };
            _fileTitle = new TextBox { Watermark = "وصف اختياري" };
            StyleInput(_fileTitle);
            var pick = new Button { Content = IconLabel(MaterialIconKind.FolderOpenOutline, "اختيار ملف", Res("TextSecondary")), Classes = { "secondary" }, Height = 42, VerticalAlignment = VerticalAlignment.Bottom };
            pick.Click += async (_, _) => await PickFile();
            // The columns are: picker button, gap, file label, gap, description field, gap, upload
            // button. Put places the description in column 4.
            var fileRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,12,*,10,*,10,Auto") };
            var pickPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { pick } };
            Grid.SetColumn(pickPanel, 0);
            fileRow.Children.Add(pickPanel);
            // The 10-px bottom margin raises the label off the row's bottom edge, beside the 42-px
            // buttons.
            var labelPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 10), Children = { _fileLabel } };
            Grid.SetColumn(labelPanel, 2);
            fileRow.Children.Add(labelPanel);
            Put(fileRow, 4, Field("الوصف (اختياري)", _fileTitle));
            var up = new Button { Content = IconLabel(MaterialIconKind.FileUploadOutline, "رفع وإنشاء", Brushes.White), Classes = { "primary" }, Height = 42, VerticalAlignment = VerticalAlignment.Bottom };
            up.Click += async (_, _) => await UploadFile();
            var upPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { up } };
            Grid.SetColumn(upPanel, 6);
            fileRow.Children.Add(upPanel);
            fileCard.Children.Add(fileRow);
            // This note is text only. PickFile accepts any file, and a rejected upload shows up
            // only as a null result in UploadFile.
            fileCard.Children.Add(new TextBlock { Text = "المسموح: صور / PDF / Word / Excel / نص — حتى 5MB.", FontSize = 11, Foreground = Res("TextFaint") });
            page.Children.Add(new Border { Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 18), Child = fileCard });

            // ── القائمة ──
            page.Children.Add(new TextBlock { Text = "الروابط المنشأة", FontSize = 15, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
            _list = new StackPanel { Spacing = 0 };
            page.Children.Add(new Border { Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(8), Child = _list });

            // A Panel stacks its children in the same cell, so the overlay added after the
            // ScrollViewer lies on top of it.
            var layer = new Panel();
            layer.Children.Add(new ScrollViewer { Content = page });
            layer.Children.Add(_overlay);
            return layer;
        }

        // ── data ──
        private async Task Load()
        {
            _overlay.Show("جارٍ التحميل…");
            // The finally hides the overlay even if login or the fetch throws; the exception still
            // reaches the caller.
            try
            {
                // Login is awaited first, so the list request only runs after EnsureLoginAsync
                // completes.
                await ApiClient.Instance.EnsureLoginAsync();
                Render(await ApiClient.Instance.GetShortLinksAsync());
            }
            finally { _overlay.Hide(); }
        }

        /// <summary>
        /// Every call clears and rebuilds all rows, so after any create or delete the UI matches
        /// the list it was given.
        /// </summary>
        private void Render(List<ShortLinkDto> links)
        {
            _list.Children.Clear();
            // An empty list shows one centred placeholder message instead of rows.
            if (links.Count == 0)
            {
                _list.Children.Add(new TextBlock { Text = "لا توجد روابط بعد.", FontSize = 13.5, Foreground = Res("TextFaint"), Margin = new Thickness(8, 24), HorizontalAlignment = HorizontalAlignment.Center });
                return;
            }
            foreach (var l in links) _list.Children.Add(Row(l));
        }

        private Control Row(ShortLinkDto l)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(8, 8) };

            // QR
            var img = new Image { Width = 60, Height = 60, Margin = new Thickness(0, 0, 12, 0) };
            // Qr is decoded as base64 image bytes. Any failure, such as bad base64, a null value
            // or data that is not an image, leaves the image empty and the row still renders.
            try { img.Source = new Bitmap(new MemoryStream(Convert.FromBase64String(l.Qr))); } catch { }
            Grid.SetColumn(img, 0);
            grid.Children.Add(img);

            // text + actions
            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            var titleText = !string.IsNullOrWhiteSpace(l.Title) ? l.Title : (l.Kind == "file" ? (l.FileName ?? "ملف") : (l.TargetUrl ?? ""));
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(new MaterialIcon { Kind = l.Kind == "file" ? MaterialIconKind.FileOutline : MaterialIconKind.LinkVariant, Width = 16, Height = 16, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
            titleRow.Children.Add(new TextBlock { Text = titleText, FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = Res("TextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            textPanel.Children.Add(titleRow);
            // The short URL can be selected by hand, and its right-click menu offers a copy item.
            var shortSel = new SelectableTextBlock { Text = l.ShortUrl, FontSize = 12, Foreground = Res("BrandPrimary") };
            var copyItem = new MenuItem { Header = "نسخ الرابط", Icon = new MaterialIcon { Kind = MaterialIconKind.ContentCopy, Width = 16, Height = 16, Foreground = Res("TextSecondary") } };
            // If the view has no TopLevel or clipboard, nothing is copied. Unlike the Copy button,
            // this path shows no confirmation.
            copyItem.Click += async (_, _) => { var cb = TopLevel.GetTopLevel(this)?.Clipboard; if (cb != null) await cb.SetTextAsync(l.ShortUrl); };
            shortSel.ContextFlyout = new MenuFlyout { Items = { copyItem } };
            textPanel.Children.Add(shortSel);
            textPanel.Children.Add(new TextBlock { Text = "النقرات: " + Ar.Num(l.Clicks), FontSize = 11, Foreground = Res("TextFaint") });
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            actions.Children.Add(Mini(MaterialIconKind.ContentCopy, "نسخ", Res("TextSecondary"), async () =>
            {
                var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                // The confirmation dialog appears only when a clipboard was found and the text was
                // set.
                if (cb != null) { await cb.SetTextAsync(l.ShortUrl); await Info("تم النسخ ✓", "نُسخ الرابط إلى الحافظة."); }
            }));
            actions.Children.Add(Mini(MaterialIconKind.OpenInNew, "فتح", Res("TextSecondary"), async () =>
            { try { var t = TopLevel.GetTopLevel(this); if (t != null) await t.Launcher.LaunchUriAsync(new Uri(l.ShortUrl)); } catch { } }));
            actions.Children.Add(Mini(MaterialIconKind.Download, "حفظ QR", Res("BrandPrimary"), async () => await SaveQr(l)));
            actions.Children.Add(Mini(MaterialIconKind.DeleteOutline, "حذف", Res("Danger"), async () =>
            {
                // Deletes only after the user confirms, then calls Load, which shows the overlay,
                // repeats the login check and re-renders.
                if (await Confirm("حذف الرابط؟")) { await ApiClient.Instance.DeleteShortLinkAsync(l.Id); await Load(); }
            }));
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            var wrap = new StackPanel();
            wrap.Children.Add(grid);
            // A 1-px divider follows every row, including the last.
            wrap.Children.Add(new Border { Height = 1, Background = Res("RowDivider") });
            return wrap;
        }

        // ── actions ──
        private async Task ShortenUrl()
        {
            // Blank or whitespace-only input stops here; otherwise the URL and description are
            // trimmed before sending.
            if (string.IsNullOrWhiteSpace(_url.Text)) { await Info("تنبيه", "يرجى إدخال الرابط."); return; }
            _overlay.Show("جارٍ إنشاء الرابط…");
            try
            {
                var created = await ApiClient.Instance.CreateUrlShortLinkAsync(_url.Text.Trim(), _urlTitle.Text?.Trim());
                // A null result keeps both text boxes filled so the user can correct them. The
                // return still runs the finally, which hides the overlay.
                if (created == null) { await Info("تعذّر", "تعذّر إنشاء الرابط. تأكد من صحة العنوان."); return; }
                // The inputs are cleared only after a successful create.
                _url.Text = ""; _urlTitle.Text = "";
                Render(await ApiClient.Instance.GetShortLinksAsync());
            }
            finally { _overlay.Hide(); }
        }

        private async Task PickFile()
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            // AllowMultiple is false, so only result[0] is used below.
            var result = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = "اختيار ملف", AllowMultiple = false });
            // A cancelled picker returns an empty list, and the current selection is kept.
            if (result.Count == 0) return;
            // The whole file is copied into memory. Read failures are swallowed, and they happen
            // before any field is assigned, so the previous selection and label stay as they were.
            try
            {
                await using var stream = await result[0].OpenReadAsync();
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                _pickedBytes = ms.ToArray();
                _pickedName = result[0].Name;
                // More than one piece after Split means the name contains a dot. "report.PDF" maps
                // through Mime to application/pdf, and "README" gets application/octet-stream.
                _pickedType = result[0].Name.Split('.').Length > 1 ? Mime(result[0].Name) : "application/octet-stream";
                // Size in KB with one decimal: 5,300 bytes / 1024 = 5.17…, shown as 5.2 KB.
                _fileLabel.Text = $"{_pickedName}  ({Math.Round(_pickedBytes.Length / 1024.0, 1)} KB)";
                _fileLabel.Foreground = Res("BrandPrimary");
            }
            catch { }
        }

        private async Task UploadFile()
        {
            if (_pickedBytes == null) { await Info("تنبيه", "يرجى اختيار ملف أولاً."); return; }
            _overlay.Show("جارٍ رفع الملف…");
            try
            {
                // The null-forgiving operator relies on the check at the top of this method.
                var created = await ApiClient.Instance.UploadFileShortLinkAsync(_pickedBytes!, _pickedName, _pickedType, _fileTitle.Text?.Trim());
                // A null result keeps the picked file, so the upload can be retried without
                // picking again.
                if (created == null) { await Info("تعذّر", "تعذّر رفع الملف (تحقّق من النوع والحجم)."); return; }
                // After success the selection and label are reset, so the next UploadFile asks for
                // a new pick.
                _pickedBytes = null; _pickedName = ""; _fileTitle.Text = ""; _fileLabel.Text = "لم يُختر ملف."; _fileLabel.Foreground = Res("TextFaint");
                Render(await ApiClient.Instance.GetShortLinksAsync());
            }
            finally { _overlay.Hide(); }
        }

        private async Task SaveQr(ShortLinkDto l)
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            try
            {
                // Decoding happens before the save dialog, so bad QR data throws into the catch
                // and no dialog appears.
                var bytes = Convert.FromBase64String(l.Qr);
                // The suggested file name is built from the link's Token, for example "qr-" +
                // Token + ".png".
                var file = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions { Title = "حفظ رمز QR", SuggestedFileName = "qr-" + l.Token + ".png", DefaultExtension = "png",
                    FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("PNG") { Patterns = new[] { "*.png" } } } });
                // The save picker returns null when the user cancels, and nothing is written.
                if (file == null) return;
                await using var stream = await file.OpenWriteAsync();
                await stream.WriteAsync(bytes);
            }
            catch { }
        }

        /// <summary>
        /// Takes the text after the last dot and lowercases it, so "Photo.JPEG" gives "jpeg" and
        /// image/jpeg. Unknown extensions get application/octet-stream. A name with no dot would
        /// yield the whole name, and PickFile avoids calling this in that case.
        /// </summary>
        private static string Mime(string name)
        {
            var ext = name.Substring(name.LastIndexOf('.') + 1).ToLowerInvariant();
            return ext switch
            {
                "jpg" or "jpeg" => "image/jpeg",
                "png" => "image/png",
                "webp" => "image/webp",
                "gif" => "image/gif",
                "pdf" => "application/pdf",
                "doc" => "application/msword",
                "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "xls" => "application/vnd.ms-excel",
                "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "txt" => "text/plain",
                _ => "application/octet-stream",
            };
        }

        private static void Put(Grid g, int col, Control c) { Grid.SetColumn(c, col); g.Children.Add(c); }
        /// <summary>
        /// Gives every text input the same height, rounding, font size and theme brushes.
        /// </summary>
        private static void StyleInput(TextBox tb) { tb.Height = 42; tb.CornerRadius = new CornerRadius(10); tb.FontSize = 13.5; tb.Background = Res("InputBg"); tb.BorderBrush = Res("InputBorder"); tb.BorderThickness = new Thickness(1); tb.VerticalContentAlignment = VerticalAlignment.Center; }

        private static Control Field(string label, Control control)
        {
            var p = new StackPanel { Spacing = 4 };
            p.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Res("TextSecondary") });
            p.Children.Add(control);
            return p;
        }

        private static Control Section(MaterialIconKind kind, string t)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new MaterialIcon { Kind = kind, Width = 18, Height = 18, Foreground = Res("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = t, FontWeight = FontWeight.ExtraBold, FontSize = 15, Foreground = Res("BrandPrimary"), VerticalAlignment = VerticalAlignment.Center });
            return row;
        }

        /// <summary>
        /// The given brush colours both the icon and the text, and the click awaits the supplied
        /// async action.
        /// </summary>
        private static Button Mini(MaterialIconKind kind, string text, IBrush color, Func<Task> onClick)
        {
            var b = new Button { Content = IconLabel(kind, text, color, 14), Height = 32, FontSize = 11.5, Padding = new Thickness(9, 0), CornerRadius = new CornerRadius(8), Background = Res("CardBg"), Foreground = color, BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center };
            b.Click += async (_, _) => await onClick();
            return b;
        }

        /// <summary>
        /// Falls back to gray when there is no running Application, the key is missing, or the
        /// resource is not a brush.
        /// </summary>
        private static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;

        /// <summary>
        /// The icon size defaults to 16; Mini passes 14 for the smaller row buttons.
        /// </summary>
        private static StackPanel IconLabel(MaterialIconKind kind, string text, IBrush fg, double size = 16)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new MaterialIcon { Kind = kind, Width = size, Height = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        /// <summary>
        /// When the view is not hosted in a Window, no dialog is shown and an already completed
        /// task is returned.
        /// </summary>
        private Task Info(string t, string m) { var w = TopLevel.GetTopLevel(this) as Window; return w == null ? Task.CompletedTask : new ConfirmDialog(t, m, "حسناً", false).ShowDialog<bool>(w); }
        private async Task<bool> Confirm(string m)
        {
            var w = TopLevel.GetTopLevel(this) as Window;
            // Returns false when there is no hosting Window, so a delete that needs confirmation
            // is then skipped.
            return w != null && await new ConfirmDialog("تأكيد", m, "نعم", true).ShowDialog<bool>(w);
        }
    }
}
