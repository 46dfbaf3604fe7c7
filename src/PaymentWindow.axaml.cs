/*
 * Shows a hosted payment page in an embedded web view and watches each navigation it starts. The
 * first navigation whose address begins with the callback prefix triggers one confirmation request
 * by transaction number, and the returned status sets Paid for the caller to read. Escape closes
 * the window.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaWebView;
using MidaLix.Services;
using WebViewCore.Events;

namespace MidaLix.Views;

/// <summary>نافذة Paylink: تحمّل صفحة الفاتورة المستضافة،
/// وعند إعادة التوجيه لعنوان الـcallback نُؤكّد حالة الدفع.</summary>
public class PaymentWindow : Window
{
    private readonly string _transactionNo;
    private readonly string? _callbackPrefix;
    /// <summary>
    /// Latches after the first callback match, so later navigations to callback addresses don't
    /// send another confirmation.
    /// </summary>
    private bool _handled;
    public bool Paid { get; private set; }

    public PaymentWindow(string url, string transactionNo, string? callbackPrefix)
    {
        _transactionNo = transactionNo;
        _callbackPrefix = callbackPrefix;

        Title = "إتمام الدفع — Paylink";
        Width = 460;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        Background = Brushes.White;

        var web = new AvaloniaWebView.WebView { Url = new Uri(url) };
        web.NavigationStarting += OnNavStarting;

        var hint = new TextBlock
        {
            Text = "أتمم الدفع، ثم أغلق هذه النافذة للعودة إلى البرنامج. (Esc للإلغاء)",
            FontSize = 12,
            Foreground = Brush.Parse("#535760"),
            Margin = new Thickness(12, 8),
            FontFamily = new FontFamily("avares://MidaLix/Assets/Fonts/Rubik.ttf#Rubik"),
        };

        var dock = new DockPanel();
        DockPanel.SetDock(hint, Dock.Top);
        dock.Children.Add(hint);
        dock.Children.Add(web);
        Content = dock;

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };
    }

    private void OnNavStarting(object? sender, WebViewUrlLoadingEventArg e)
    {
        // التقط عنوان الـcallback قبل التحميل الفعلي
        var url = e.Url?.ToString() ?? "";
        // A null or empty prefix turns detection off entirely. The prefix match ignores case, so
        // any casing of the callback address counts.
        if (!_handled && !string.IsNullOrEmpty(_callbackPrefix)
            && url.StartsWith(_callbackPrefix!, StringComparison.OrdinalIgnoreCase))
        {
            _handled = true;
            // Queued on the UI thread so the navigation handler returns at once instead of waiting
            // on the network call.
            Dispatcher.UIThread.Post(async () => { await Confirm(); });
        }
    }

    private async Task Confirm()
    {
        var r = await ApiClient.Instance.ConfirmPaymentAsync(_transactionNo);
        // A null response, or any status other than Paid in any casing, leaves Paid false.
        Paid = string.Equals(r?.Status, "Paid", StringComparison.OrdinalIgnoreCase);
    }
}
