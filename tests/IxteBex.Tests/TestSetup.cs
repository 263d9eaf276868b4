using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using IxteBex.Core;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(IxteBex.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxteBex.Tests;

/// <summary>The real App, headless, with the launcher folder in a temporary app-data folder.</summary>
public static class TestSetup
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "ixtebex-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void PointAppDataAtTemp()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("APPDATA", AppData);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A fresh folder inside the temporary app-data folder.</summary>
    public static string TempDir(string name)
    {
        var dir = Path.Combine(AppData, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Settings whose site address is the stand-in's (from the stand-ins' env file), saved.</summary>
    public static LauncherSettings SiteSettings()
    {
        var s = SettingsService.Load();
        s.LinksBaseUrl = Environment.GetEnvironmentVariable("IXTEBEX_SITE_URL") ?? "";
        SettingsService.Save(s);
        return s;
    }
}
