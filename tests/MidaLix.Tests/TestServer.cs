extern alias server;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using server::MidaLix.Server;
using MidaLix.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MidaLix.Tests.TestApp))]
// One ApiClient and one server for the whole run: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidaLix.Tests;

/// <summary>The program's App on the headless platform, drawing real pixels with Skia.</summary>
public static class TestApp
{
    /// <summary>The Arabic UI culture, as Program.Main sets it before anything else runs.</summary>
    [ModuleInitializer]
    internal static void ArabicCulture()
    {
        var ar = new System.Globalization.CultureInfo("ar-SA");
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ar;
        System.Globalization.CultureInfo.CurrentUICulture = ar;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        MidaLix.Program.Headless = true;
        return AppBuilder.Configure<MidaLix.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}

/// <summary>
/// The replacement server, started once in this process on a free loopback port; ApiClient points at it
/// (MIDALIX_API is set when this assembly loads, before ApiClient.Instance exists).
/// </summary>
public static class TestServer
{
    public const string User = "admin", Password = "admin123";
    public static string Url { get; private set; } = "";
    private static WebApplication? _app;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    [ModuleInitializer]
    internal static void PointApiClient()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Environment.SetEnvironmentVariable("MIDALIX_API", Url);
    }

    /// <summary>The server's in-memory state (lock Store.Gate around reads and writes).</summary>
    public static Store Store => (_app ?? throw new InvalidOperationException("call TestServer.StartAsync first")).Services.GetRequiredService<Store>();

    public static async Task StartAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (_app != null) return;
            var app = ServerApp.Build(new[] { "--urls", Url, "--user", User, "--password", Password });
            await app.StartAsync();
            _app = app;
        }
        finally { Gate.Release(); }
    }

    /// <summary>Starts the server if needed and signs ApiClient in as the owner.</summary>
    public static async Task EnsureAsync()
    {
        await StartAsync();
        if (!await ApiClient.Instance.LoginAsync(User, Password))
            throw new InvalidOperationException("sign-in to the test server failed");
    }
}
