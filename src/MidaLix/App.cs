using System.Net.Http;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using System.Text.Json;
using AvaloniaWebView;
using ClosedXML.Excel;
using ExcelDataReader;
using Material.Icons;
using Material.Icons.Avalonia;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Velopack;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace MidaLix;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void RegisterServices()
    {
        base.RegisterServices();
        // The WebView backend is initialized only when Program.Headless is false, so headless runs
        // start without it; this follows the base service registration.
        if(!Program.Headless) AvaloniaWebViewBuilder.Initialize(default);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A main window is assigned only under a classic desktop lifetime, where the login window
        // opens first; other lifetimes get no window here.
        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new Views.LoginWindow();

        // The base call comes after the window assignment.
        base.OnFrameworkInitializationCompleted();
    }
}
