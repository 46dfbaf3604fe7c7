/*
 * Shows the subscription's current state and lets the user pay for a renewal or an SMS package.
 * The constructor builds the whole control tree once and keeps references to the value blocks. It
 * then starts LoadAsync without awaiting it, and LoadAsync fills those blocks from ApiClient. Both
 * pay buttons go through PayAsync, which asks for an invoice and shows PaymentWindow modally over
 * the owning window. It then reports the outcome in the status line, refreshes the session and
 * calls LoadAsync again. Inside MainWindow it also refreshes that window's subscription gate and
 * top balance.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using MidaLix.Services;

namespace MidaLix.Views;

/// <summary>
/// الاشتراكات والفواتير — the subscription's state (type, end date, days left, SMS balance),
/// renewal and SMS recharge: invoice → payment window → state read again. Usable while the
/// subscription is expired, and in any window (not only MainWindow).
/// </summary>
public class BillingView : UserControl
{
    /// <summary>
    /// Build assigns each of these controls, and LoadAsync and ShowStatus rewrite them afterwards,
    /// so nothing may touch them before the constructor's Build call.
    /// </summary>
    private TextBlock _type = null!, _end = null!, _endHijri = null!, _days = null!, _balance = null!, _status = null!;
    /// <summary>
    /// Status badge in the card header; LoadAsync recolours both its background and _pillText for
    /// the active or expired case.
    /// </summary>
    private Border _pill = null!;
    private TextBlock _pillText = null!;
    /// <summary>
    /// Kept so LoadAsync can hide the whole recharge card when the subscription type is whatsapp.
    /// </summary>
    private Border _smsCard = null!;
    /// <summary>
    /// Item i of this box is built from Packages[i], and the charge button reads the plan back by
    /// the same index, so the two must stay in the same order.
    /// </summary>
    private ComboBox _package = null!;

    /// <summary>SMS packages: plan key and label.</summary>
    private static readonly (string Plan, string Label)[] Packages =
    {
        ("sms500", "٥٠٠ رسالة"), ("sms1000", "١٠٠٠ رسالة"), ("sms5000", "٥٠٠٠ رسالة"),
    };

    /// <summary>
    /// Build must run first so the fields exist before LoadAsync writes them; the load task is
    /// discarded, so every tile shows "—" until the reply arrives.
    /// </summary>
    public BillingView()
    {
        Content = Build();
        _ = LoadAsync();
    }

    private Control Build()
    {
        var root = new StackPanel { Margin = new Thickness(26, 22), Spacing = 16 };
        root.Children.Add(new TextBlock { Text = "الاشتراكات والفواتير", FontSize = 23, FontWeight = FontWeight.ExtraBold, Foreground = Res("TextPrimary") });
        root.Children.Add(new TextBlock { Text = "حالة اشتراكك ورصيد الرسائل، وتجديد الاشتراك وشحن الرصيد", FontSize = 13.5, Foreground = Res("TextMuted") });

        // ===== current subscription =====
        var cur = new StackPanel { Spacing = 14 };
        // Three columns: the section title falls in column 0 by default, the star column 1 takes
        // the spare width, and the pill sits alone in column 2.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        head.Children.Add(Section("اشتراكك الحالي"));
        _pillText = new TextBlock { Text = "—", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Res("TextMuted") };
        _pill = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4), Background = Res("GradeChipBg"), VerticalAlignment = VerticalAlignment.Center, Child = _pillText };
        Grid.SetColumn(_pill, 2);
        head.Children.Add(_pill);
        cur.Children.Add(head);

        // Four equal star columns with fixed 12-pixel gaps between them, which is why the tiles
        // are placed at columns 0, 2, 4 and 6.
        var tiles = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*,12,*") };
        AddTile(tiles, 0, MaterialIconKind.CardAccountDetailsOutline, "نوع الاشتراك", _type = Value());
        var endStack = new StackPanel { Spacing = 2 };
        // The end-date tile stacks two lines: the yyyy/MM/dd date, and under it the Hijri form
        // that LoadAsync fills or leaves empty.
        endStack.Children.Add(_end = Value());
        endStack.Children.Add(_endHijri = new TextBlock { FontSize = 11.5, Foreground = Res("TextFaint") });
        AddTile(tiles, 2, MaterialIconKind.CalendarOutline, "تاريخ الانتهاء", endStack);
        AddTile(tiles, 4, MaterialIconKind.ClockOutline, "الأيام المتبقية", _days = Value());
        AddTile(tiles, 6, MaterialIconKind.MessageTextOutline, "رصيد الرسائل", _balance = Value());
        cur.Children.Add(tiles);
        root.Children.Add(Card(cur));

        // ===== renew =====
        var renew = new StackPanel { Spacing = 10 };
        renew.Children.Add(Section("تجديد الاشتراك"));
        renew.Children.Add(Hint("يُمدَّد الاشتراك سنة كاملة من تاريخ انتهائه، أو من اليوم إن كان منتهياً."));
        var renewBtn = new Button { Classes = { "primary" }, Height = 42, HorizontalAlignment = HorizontalAlignment.Left, Content = AccountIcons.IconLabel(MaterialIconKind.Autorenew, "تجديد الاشتراك", Brushes.White, 16) };
        // The button is handed over so PayAsync can disable it while an invoice and payment are in
        // progress, keeping repeated clicks from starting a second invoice.
        renewBtn.Click += async (_, _) => await PayAsync("renew", renewBtn);
        renew.Children.Add(renewBtn);
        root.Children.Add(Card(renew));

        // ===== SMS recharge =====
        var sms = new StackPanel { Spacing = 10 };
        sms.Children.Add(Section("شحن رصيد الرسائل القصيرة"));
        sms.Children.Add(Hint("اختر الباقة، ثم أتمم الدفع — يُضاف الرصيد بعد تأكيد الدفع."));
        _package = new ComboBox { Width = 220, Height = 42, CornerRadius = new CornerRadius(10), FontSize = 13.5, Background = Res("InputBg"), BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1) };
        foreach (var p in Packages) _package.Items.Add(new ComboBoxItem { Content = p.Label });
        // Starts on the second package, plan sms1000.
        _package.SelectedIndex = 1;
        var chargeBtn = new Button { Classes = { "primary" }, Height = 42, Content = AccountIcons.IconLabel(MaterialIconKind.CreditCardOutline, "شحن", Brushes.White, 16) };
        // Math.Max turns SelectedIndex −1 (nothing chosen) into 0, so the plan falls back to
        // sms500; index 2 sends sms5000.
        chargeBtn.Click += async (_, _) => await PayAsync(Packages[Math.Max(0, _package.SelectedIndex)].Plan, chargeBtn);
        sms.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _package, chargeBtn } });
        _smsCard = Card(sms);
        root.Children.Add(_smsCard);

        // Hidden until ShowStatus first writes a message into it.
        _status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        root.Children.Add(_status);

        return new ScrollViewer { Content = root };
    }

    /// <summary>
    /// Reads the subscription from the server, falls back to what ApiClient already holds, and
    /// writes type, dates, days left, balance and pill; PayAsync calls it again after each payment
    /// attempt.
    /// </summary>
    private async Task LoadAsync()
    {
        var api = ApiClient.Instance;
        // The reply may be null, and every value below then comes from the client's signed-in
        // state.
        var s = await api.GetSubscriptionAsync();
        // Without an answer the signed-in state is shown (all "—" when not signed in).
        string? type = s?.SubscriptionPayType ?? api.CurrentSubscriptionType;
        // The test is on s itself, not on its field: when a reply exists but has no end date, end
        // stays null instead of taking api.SubscriptionEnd.
        DateTime? end = s != null ? s.SubscriptionEnd : api.SubscriptionEnd;
        // The stored balance is used only when a subscription type is known, so a signed-out user
        // sees "—" rather than a leftover number.
        int? balance = s?.SmsBalance ?? (api.CurrentSubscriptionType != null ? api.SmsBalance : null);

        // The two known plan keys get Arabic names; any other non-null key is shown as received,
        // and null gives "—".
        _type.Text = type switch { "whatsapp" => "واتساب", "sms" => "رسائل قصيرة (SMS)", null => "—", _ => type };
        _end.Text = end?.ToString("yyyy/MM/dd") ?? "—";
        // Left empty when there is no end date, so the tile shows only the "—" line.
        _endHijri.Text = end is DateTime e ? Ui.HijriDate(e) + " هـ" : "";
        _balance.Text = balance is int b ? Ar.Num(b) + " رسالة" : "—";
        // Only the whatsapp type hides the card; a null or unknown type still shows recharge.
        _smsCard.IsVisible = type != "whatsapp";

        if (end is DateTime d)
        {
            // Whole days between the end date and today's UTC date, time parts dropped: an end two
            // days in the past gives −2, shown as expired for 2 days, and an end of today gives 0,
            // which counts as active.
            int days = (d.Date - DateTime.UtcNow.Date).Days;
            bool expired = days < 0;
            _days.Text = expired ? "منتهٍ منذ " + Ar.Num(-days) + " يوم" : Ar.Num(days) + " يوم";
            _days.Foreground = expired ? Res("Danger") : Res("TextPrimary");
            _pillText.Text = expired ? "منتهٍ" : "فعّال";
            // The expired case uses literal brushes parsed here, while the active case takes
            // Success and SubBg from the theme.
            _pillText.Foreground = expired ? Brush.Parse("#cf1322") : Res("Success");
            _pill.Background = expired ? Brush.Parse("#fff1f0") : Res("SubBg");
        }
        else
        {
            // Only the texts are reset; colours set by an earlier load with a date remain as they
            // were.
            _days.Text = "—";
            _pillText.Text = "—";
        }
    }

    /// <summary>Invoice → payment window → the state read again (and the main window's gate).</summary>
    private async Task PayAsync(string plan, Button source)
    {
        // The payment dialog needs an owning Window; if the view is not hosted in one, the click
        // does nothing and the button stays enabled.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // The finally block below re-enables the button on every exit path: early return,
        // completed payment or an exception from an awaited call.
        source.IsEnabled = false;
        try
        {
            var inv = await ApiClient.Instance.CreateInvoiceAsync(plan);
            // A null invoice means no payment window is shown; the error message is displayed and
            // finally still re-enables the button.
            if (inv == null) { ShowStatus("تعذّر إنشاء الفاتورة، حاول لاحقاً.", true); return; }
            var pw = new PaymentWindow(inv.PaymentUrl, inv.TransactionNo, inv.CallbackUrl);
            // Returns when the payment window closes, and its Paid flag is then read to choose the
            // message.
            await pw.ShowDialog(owner);
            // Both messages carry the transaction number; an unconfirmed payment is shown in the
            // error colour.
            ShowStatus(pw.Paid
                ? "تم الدفع بنجاح ✓ — رقم العملية " + inv.TransactionNo
                : "لم يتم تأكيد الدفع — رقم العملية " + inv.TransactionNo + ". إن أتممت الدفع فسيظهر أثره بعد تأكيده.", !pw.Paid);
            // The session is refreshed first so that LoadAsync's fallbacks (type, end date,
            // balance) are current whether or not the payment was confirmed.
            await ApiClient.Instance.RefreshSessionAsync();
            await LoadAsync();
            // The gate and top balance exist only on MainWindow; in any other owner the view alone
            // is refreshed.
            if (owner is MainWindow main)
            {
                main.RefreshSubscriptionGate();
                await main.RefreshTopBalanceAsync();
            }
        }
        finally { source.IsEnabled = true; }
    }

    /// <summary>
    /// Each call replaces the previous message; error picks the Danger brush, otherwise Success.
    /// </summary>
    private void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? Res("Danger") : Res("Success");
        _status.IsVisible = true;
    }

    /// <summary>
    /// One tile: an icon and label row over the value control, in a bordered box placed at the
    /// given grid column.
    /// </summary>
    private static void AddTile(Grid grid, int col, MaterialIconKind icon, string label, Control value)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                new Material.Icons.Avalonia.MaterialIcon { Kind = icon, Width = 15, Height = 15, Foreground = Res("TextMuted"), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = label, FontSize = 12.5, Foreground = Res("TextSecondary"), VerticalAlignment = VerticalAlignment.Center },
            },
        });
        stack.Children.Add(value);
        var tile = new Border { Background = Res("InputBg"), BorderBrush = Res("InputBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12), Child = stack };
        Grid.SetColumn(tile, col);
        grid.Children.Add(tile);
    }

    private static TextBlock Value() => new() { Text = "—", FontSize = 15.5, FontWeight = FontWeight.Bold, Foreground = Res("TextPrimary"), TextWrapping = TextWrapping.Wrap };
    private static Border Card(Control child) =>
        new() { Background = Res("CardBg"), BorderBrush = Res("CardBorder"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 20), Child = child };
    private static TextBlock Section(string t) => new() { Text = t, FontWeight = FontWeight.ExtraBold, FontSize = 15, Foreground = Res("BrandPrimary") };
    private static TextBlock Hint(string t) => new() { Text = t, FontSize = 12.5, Foreground = Res("TextMuted"), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Every brush in this view is looked up here; a missing key or a non-brush resource gives gray
    /// instead of null.
    /// </summary>
    private static IBrush Res(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Gray;
}
