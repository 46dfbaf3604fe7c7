// Stand-in for the web view packages (AvaloniaWebView, WebViewCore, Avalonia.WebView.Desktop), which no
// registry here serves: only the members the program calls. It shows the address it was given and
// renders no page.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AvaloniaWebView
{
    /// <summary>Stand-in web view: shows its address; no page is loaded, so no navigation starts.</summary>
    public class WebView : Decorator
    {
        private readonly TextBlock _text = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private Uri? _url;

        public WebView() => Child = _text;

        public Uri? Url
        {
            get => _url;
            set { _url = value; _text.Text = value?.ToString(); }
        }

#pragma warning disable CS0067 // never raised: no page loads
        public event EventHandler<WebViewCore.Events.WebViewUrlLoadingEventArg>? NavigationStarting;
#pragma warning restore CS0067
    }

    public static class AvaloniaWebViewBuilder
    {
        public static void Initialize(Action<object>? configure) { }
    }
}

namespace WebViewCore.Events
{
    public class WebViewUrlLoadingEventArg : EventArgs
    {
        public Uri? Url { get; set; }
    }
}

namespace Avalonia.WebView.Desktop
{
    public static class AppBuilderExtensions
    {
        public static AppBuilder UseDesktopWebView(this AppBuilder builder, bool isWslDevEnv = false) => builder;
    }
}
