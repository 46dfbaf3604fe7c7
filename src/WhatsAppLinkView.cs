/*
 * Shows the WhatsApp channel's link status and lets the user start a device pairing or unlink it,
 * through ApiClient.Instance. Load signs in and calls Refresh, which fetches the status and passes
 * it to Show; Show rebuilds the card from scratch for one of four cases: status unreadable,
 * linked, pending, or any other state, treated as not linked. A two-second DispatcherTimer runs
 * Refresh again while the state is pending; Show starts it only in the pending case and stops it
 * in every other case, and leaving the visual tree also stops it. StartLink asks the server to
 * begin pairing and passes the reply straight to Show, which then starts the polling.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using MidaLix.Services;

namespace MidaLix.Views
{
    /// <summary>
    /// ربط الواتساب: حالة القناة ورقمها، ربط جهاز برمز الربط (QR) مع متابعة الحالة حتى يكتمل،
    /// وإلغاء الربط. كل إرسال عبر الواتساب يشترط أن تكون القناة مربوطة.
    /// </summary>
    public class WhatsAppLinkView : UserControl
    {
        /// <summary>
        /// This is the inner panel of the status card, emptied and refilled by each Show call.
        /// </summary>
        private StackPanel _state = null!;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Refresh can change the controls directly
        /// from a tick.
        /// </summary>
        private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };

        public WhatsAppLinkView()
        {
            Content = Build();
            // While a pairing is pending the status is read again every two seconds until it is linked.
            _poll.Tick += async (_, _) => await Refresh();
            // Polling ends when the view is removed; only Show's pending case starts it again.
            DetachedFromVisualTree += (_, _) => _poll.Stop();
            // Load is not awaited; the card stays empty until the first status arrives.
            _ = Load();
        }

        private Control Build()
        {
            var panel = new StackPanel { Margin = new Thickness(26, 22), Spacing = 14 };
            panel.Children.Add(new TextBlock { Text = "ربط الواتساب", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
            panel.Children.Add(new TextBlock
            {
                Text = "اربط جهاز الواتساب الخاص بالمدرسة لإرسال الرسائل والنتائج والردود عبره.",
                FontSize = 13.5, Foreground = Tok("TextMuted"), Margin = new Thickness(0, 0, 0, 4)
            });
            _state = new StackPanel { Spacing = 12, Margin = new Thickness(20, 18) };
            panel.Children.Add(new Border
            {
                Background = Tok("CardBg"), BorderBrush = Tok("CardBorder"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Child = _state
            });
            return new ScrollViewer { Content = panel };
        }

        private async Task Load()
        {
            await ApiClient.Instance.EnsureLoginAsync();
            await Refresh();
        }

        private async Task Refresh()
        {
            var st = await ApiClient.Instance.GetWhatsAppStatusAsync();
            Show(st);
        }

        private void Show(WhatsAppStatusDto? st)
        {
            _state.Children.Clear();
            // A null status stops polling and offers a retry button that simply calls Refresh
            // again.
            if (st == null)
            {
                _poll.Stop();
                _state.Children.Add(Badge("تعذّر قراءة حالة القناة", "#FEE2E2", "#DC2626"));
                _state.Children.Add(Btn(MaterialIconKind.Refresh, "إعادة المحاولة", false, Refresh));
                return;
            }
            if (st.Linked)
            {
                _poll.Stop();
                _state.Children.Add(Badge("مربوط", "#DCFCE7", "#15803D"));
                _state.Children.Add(Line("الرقم المرتبط: " + (st.Phone ?? "—")));
                // The line is skipped when LinkedAt is null; otherwise the time is converted to
                // local time before Hijri formatting.
                if (st.LinkedAt is DateTime at) _state.Children.Add(Line("منذ: " + Ui.HijriDateTime(at.ToLocalTime())));
                _state.Children.Add(Btn(MaterialIconKind.LinkOff, "إلغاء الربط", true, async () =>
                {
                    if (!await Confirm("إلغاء ربط جهاز الواتساب؟ لن تُرسَل رسائل الواتساب حتى يُربط من جديد.")) return;
                    await ApiClient.Instance.UnlinkWhatsAppAsync();
                    // After unlinking, the card is redrawn from the status the server now reports,
                    // not assumed.
                    await Refresh();
                }));
                return;
            }
            // The state must equal exactly "pending"; any other unlinked state falls through to
            // the not-linked case below.
            if (st.State == "pending")
            {
                // The IsEnabled check lets a tick that still finds the state pending leave the
                // running timer as it is.
                if (!_poll.IsEnabled) _poll.Start();
                _state.Children.Add(Badge("بانتظار الربط", "#FFF7ED", "#C2620E"));
                _state.Children.Add(Line("من جهاز الواتساب: افتح «الأجهزة المرتبطة» ثم امسح الرمز، أو افتح العنوان أدناه وأدخل رمز الربط."));
                // The QR image appears only when the base64 decodes to a bitmap; the pairing code
                // and address are still shown either way.
                if (Qr(st.QrPngBase64) is { } bmp)
                    _state.Children.Add(new Border { Background = Brushes.White, Padding = new Thickness(8), CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Left,
                        Child = new Image { Source = bmp, Width = 220, Height = 220 } });
                _state.Children.Add(new TextBlock { Text = "رمز الربط: " + st.PairingCode, FontSize = 18, FontWeight = FontWeight.ExtraBold, Foreground = Tok("TextPrimary") });
                // The address is laid out left to right and is selectable, so it can be copied.
                if (!string.IsNullOrEmpty(st.PairingUrl))
                    _state.Children.Add(new SelectableTextBlock { Text = st.PairingUrl, FontSize = 12.5, Foreground = Tok("TextMuted"), FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right });
                // Asks the server again for a fresh pairing code and redraws the card from the
                // reply.
                _state.Children.Add(Btn(MaterialIconKind.Refresh, "رمز جديد", false, StartLink));
                return;
            }
            // Reached for any state that is neither linked nor pending, so polling is stopped.
            _poll.Stop();
            _state.Children.Add(Badge("غير مربوط", "#FFF7ED", "#C2620E"));
            _state.Children.Add(Line("قناة الواتساب غير متصلة. اربط جهازاً لتتمكّن من الإرسال عبر الواتساب."));
            _state.Children.Add(Btn(MaterialIconKind.QrcodeScan, "ربط جهاز", false, StartLink));
        }

        private async Task StartLink()
        {
            var st = await ApiClient.Instance.StartWhatsAppLinkAsync();
            // When the reply is null, an error message is shown and the card keeps its current
            // content.
            if (st == null) { await Info("تعذّر", "تعذّر بدء الربط. تأكد من الاتصال بالخادم."); return; }
            Show(st);
        }

        private static Bitmap? Qr(string? b64)
        {
            if (string.IsNullOrEmpty(b64)) return null;
            // Both invalid base64 and bytes that are not an image end in the catch, so a bad
            // payload only drops the picture.
            try { return new Bitmap(new MemoryStream(Convert.FromBase64String(b64))); }
            catch { return null; }
        }

        // ───────────────────────── مساعدات واجهة ─────────────────────────
        private static Control Badge(string text, string bg, string fg) => new Border
        {
            Background = Brush.Parse(bg), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse(fg) }
        };

        private static TextBlock Line(string text) => new() { Text = text, FontSize = 13.5, Foreground = Tok("TextSecondary"), TextWrapping = TextWrapping.Wrap };

        private static Button Btn(MaterialIconKind kind, string text, bool danger, Func<Task> onClick)
        {
            var b = new Button { Height = 42, Padding = new Thickness(18, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Content = IconText(kind, text, danger ? Tok("Danger") : Brushes.White) };
            // danger gives the "secondary" class with Danger-coloured content; otherwise the
            // button gets "primary" with white content.
            b.Classes.Add(danger ? "secondary" : "primary");
            b.Click += async (_, _) => await onClick();
            return b;
        }

        /// <summary>
        /// A missing key, a resource that is not a brush, or no current Application all give gray.
        /// </summary>
        private static IBrush Tok(string k) => Application.Current?.FindResource(k) as IBrush ?? Brushes.Gray;

        private static Control IconText(MaterialIconKind kind, string text, IBrush fg) => new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new MaterialIcon { Kind = kind, Width = 16, Height = 16, Foreground = fg, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
            }
        };

        private Task Info(string t, string m)
        {
            if (TopLevel.GetTopLevel(this) is not Window w) return Task.CompletedTask;
            return new ConfirmDialog(t, m, "حسناً", false, "إلغاء").ShowDialog<bool>(w);
        }

        private async Task<bool> Confirm(string m)
        {
            // Returns false without a Window, so the unlink request is not sent.
            if (TopLevel.GetTopLevel(this) is not Window w) return false;
            return await new ConfirmDialog("تأكيد", m, "إلغاء الربط", true, "تراجع").ShowDialog<bool>(w);
        }
    }
}
