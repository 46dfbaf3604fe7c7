/*
 * Shows one support ticket in a borderless, right-to-left window that dims its owner while open.
 * The constructor builds the fixed header and the scrolling body, then either renders supplied
 * detail data at once or shows a placeholder and fetches the ticket through the API client. Render
 * rebuilds the body from the current data on every call: status, subject, metadata, an optional
 * attachment button, the opening message, the replies in id order and, unless the status is
 * "closed", a reply box with send and close actions. A successful reply or a close request sets
 * Changed, which stays readable after the window closes.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views
{
    // Full ticket on its own window: the header description, the attachment, the whole reply thread
    // and — for an open ticket — a reply box + "problem solved" action.
    public class SupportTicketDialog : Window
    {
        /// <summary>
        /// Used only by LoadAsync, so it is ignored when demo data is supplied.
        /// </summary>
        private readonly int _ticketId;
        /// <summary>
        /// When non-null, this data is rendered directly and no API request is made.
        /// </summary>
        private readonly SupportTicketDetailDto? _demo;
        /// <summary>
        /// Handle returned by Modal.AttachScrim for the owner window; it is disposed and cleared
        /// when this window closes.
        /// </summary>
        private IDisposable? _scrim;
        /// <summary>
        /// The only container Render rewrites; the header and close button sit outside it, so they
        /// survive every reload.
        /// </summary>
        private readonly StackPanel _body = new() { Margin = new Thickness(22, 16, 22, 20), Spacing = 12 };
        /// <summary>
        /// Null both while the first load is pending and when the fetch returned null; Render
        /// treats null as a failed load, so it runs only after a load or with demo data.
        /// </summary>
        private SupportTicketDetailDto? _data;
        /// <summary>
        /// Set only after a reply succeeds or a close is requested; loading never sets it.
        /// </summary>
        public bool Changed { get; private set; }

        public SupportTicketDialog(int ticketId, SupportTicketDetailDto? demo = null)
        {
            _ticketId = ticketId;
            _demo = demo;
            Title = "تفاصيل التذكرة";
            Width = 940; Height = 680;
            CanResize = true;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik");
            FontSize = 13;
            // The transparent, undecorated window makes the rounded Border below the visible
            // frame, and its 16-pixel margin leaves room for the drop shadow.
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            WindowDecorations = WindowDecorations.None;

            var root = new DockPanel();

            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 16, 20, 12) };
            head.Children.Add(new TextBlock { Text = "تفاصيل التذكرة", FontSize = 17, FontWeight = FontWeight.ExtraBold, Foreground = SupportView.Res("TextPrimary"), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right });
            var close = new Button
            { Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 18, Height = 18, Foreground = SupportView.Res("TextMuted") }, Width = 34, Height = 34, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            close.Click += (_, _) => Close();
            Grid.SetColumn(close, 1);
            head.Children.Add(close);
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });

            Content = new Border
            {
                Background = SupportView.Res("CanvasBg"),
                BorderBrush = SupportView.Res("CardBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true,
                Margin = new Thickness(16),
                BoxShadow = BoxShadows.Parse("0 24 70 -12 #59000000"),
                Child = root
            };

            // The scrim is attached on Opened because Owner is only known once the window is
            // shown, and only when the owner is a Window.
            Opened += (_, _) => { if (Owner is Window o) _scrim = Modal.AttachScrim(o); };
            Closed += (_, _) => { _scrim?.Dispose(); _scrim = null; };
            KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

            // Demo data skips both the placeholder and the network load.
            if (_demo != null) { _data = _demo; Render(); return; }
            _body.Children.Add(new TextBlock { Text = "…", Foreground = SupportView.Res("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40) });
            // The constructor does not wait for this; Render replaces the "…" placeholder when the
            // result arrives.
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            // Also awaited after a successful reply, so the thread is fetched again and the new
            // message appears.
            _data = await MidaLix.Services.ApiClient.Instance.GetSupportTicketAsync(_ticketId);
            Render();
        }

        private void Render()
        {
            // Clearing first keeps repeated renders after a reply from stacking a second copy of
            // the ticket.
            _body.Children.Clear();
            var d = _data;
            if (d is null)
            {
                _body.Children.Add(new TextBlock { Text = "تعذّر تحميل التذكرة.", Foreground = SupportView.Res("TextMuted"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40) });
                return;
            }
            _body.Children.Add(SupportView.StatusBadge(d.Status));
            _body.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(d.Subject) ? "(بدون عنوان)" : d.Subject, FontSize = 18, FontWeight = FontWeight.ExtraBold,
                Foreground = SupportView.Res("TextPrimary"), TextWrapping = TextWrapping.Wrap
            });

            var meta = new StackPanel { Spacing = 6 };
            // Any Type other than "suggestion", including null, is labelled as a technical
            // problem.
            meta.Children.Add(SupportView.InlineIcon(d.Type == "suggestion" ? MaterialIconKind.LightbulbOutline : MaterialIconKind.AlertCircleOutline,
                d.Type == "suggestion" ? "اقتراح تحسين وتطوير" : "مشكلة تقنية"));
            meta.Children.Add(SupportView.InlineIcon(MaterialIconKind.Tag, (d.Type == "suggestion" ? "التصنيف" : "مكان المشكلة") + ": " + d.Category));
            // CreatedAt is converted to local time before the Hijri date is formatted.
            meta.Children.Add(SupportView.InlineIcon(MaterialIconKind.ClockOutline, "فُتحت في " + Ui.HijriDate(d.CreatedAt.ToLocalTime()) + " • #" + d.Ref));
            if (d.HasAttachment)
            {
                var view = new Button
                {
                    Content = SupportView.IconLabel(MaterialIconKind.Paperclip, "عرض الصورة المرفقة", SupportView.Res("BrandPrimary"), 15),
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Foreground = SupportView.Res("BrandPrimary"),
                    HorizontalAlignment = HorizontalAlignment.Right, Cursor = new Cursor(StandardCursorType.Hand)
                };
                // The handler captures d, so it opens the attachment of the ticket as it was
                // rendered.
                view.Click += async (_, _) => await ViewAttachment(d.Id, d.AttachmentName);
                meta.Children.Add(view);
            }
            _body.Children.Add(meta);

            _body.Children.Add(new Border { Height = 1, Background = SupportView.Res("RowDivider"), Margin = new Thickness(0, 2) });
            // The ticket's own Body is always shown first as a school message, ahead of the reply
            // thread.
            _body.Children.Add(SupportView.Bubble(false, d.Body, SupportView.SchoolLabel(), d.CreatedAt));
            // Replies are ordered by Id, not by CreatedAt.
            foreach (var m in d.Messages.OrderBy(x => x.Id))
                _body.Children.Add(SupportView.Bubble(m.FromSupport, m.Body, m.FromSupport ? "فريق الدعم" : SupportView.SchoolLabel(), m.CreatedAt));

            // Any status other than "closed", including null, gets the reply controls.
            if (d.Status != "closed")
            {
                _body.Children.Add(new Border { Height = 1, Background = SupportView.Res("RowDivider"), Margin = new Thickness(0, 2) });
                var reply = new TextBox { Watermark = "اكتب ردًا لفريق الدعم…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, CornerRadius = new CornerRadius(10), Background = SupportView.Res("InputBg"), BorderBrush = SupportView.Res("InputBorder"), Padding = new Thickness(10, 8), FontSize = 13 };
                _body.Children.Add(reply);
                // Forces this row to lay out left to right, although the window is right to left.
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, FlowDirection = FlowDirection.LeftToRight };
                var send = new Button { Classes = { "primary" }, Content = SupportView.IconLabel(MaterialIconKind.SendOutline, "إرسال", Brushes.White, 15), Height = 38 };
                send.Click += async (_, _) =>
                {
                    var text = (reply.Text ?? "").Trim();
                    // Empty or whitespace-only text is ignored. The button is disabled while the
                    // request runs; on failure it is re-enabled with the text kept, and on success
                    // LoadAsync rebuilds the body, which drops this reply box and its text.
                    if (text.Length == 0) return;
                    send.IsEnabled = false;
                    var resp = await MidaLix.Services.ApiClient.Instance.ReplySupportTicketAsync(d.Id, text);
                    if (resp.IsSuccessStatusCode) { Changed = true; await LoadAsync(); }
                    else send.IsEnabled = true;
                };
                var solved = new Button { Classes = { "secondary" }, Content = SupportView.IconLabel(MaterialIconKind.CheckCircleOutline, "تم الحل — إغلاق", SupportView.Res("TextSecondary"), 15), Height = 38 };
                solved.Click += async (_, _) =>
                {
                    // ShowDialog<bool> yields false when the user cancels, which stops here.
                    var ok = await new ConfirmDialog("إغلاق التذكرة", "هل تم حل مشكلتك؟ سيتم إغلاق التذكرة.", "إغلاق", false, "إلغاء").ShowDialog<bool>(this);
                    if (!ok) return;
                    // The close call's result is not inspected; Changed is set and the window
                    // closes once the call returns.
                    await MidaLix.Services.ApiClient.Instance.CloseSupportTicketAsync(d.Id);
                    Changed = true; Close();
                };
                actions.Children.Add(send); actions.Children.Add(solved);
                _body.Children.Add(actions);
            }
        }

        private async Task ViewAttachment(int id, string name)
        {
            var bytes = await MidaLix.Services.ApiClient.Instance.GetSupportAttachmentAsync(id);
            // A null result means nothing is shown.
            if (bytes == null) return;
            // Bytes that cannot be decoded as a bitmap throw in the Bitmap constructor, and the
            // empty catch means no viewer opens.
            try
            {
                var img = new Image { Source = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(bytes)), Stretch = Avalonia.Media.Stretch.Uniform };
                var dlg = new Window
                {
                    Title = name ?? "الصورة المرفقة", Width = 760, Height = 620, CanResize = true,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = SupportView.Res("CanvasBg"),
                    FlowDirection = FlowDirection.RightToLeft,
                    Content = new Avalonia.Controls.ScrollViewer { Content = new Border { Padding = new Thickness(12), Child = img } }
                };
                await dlg.ShowDialog(this);
            }
            catch { }
        }


    }
}
