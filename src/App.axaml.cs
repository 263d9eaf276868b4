/*
 * Starts the desktop app: once the framework is ready, settings are read from disk and passed both
 * to local account setup and to the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using IxteBex.Core;

namespace IxteBex;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // One settings instance is shared by account setup and the main window.
            var settings = SettingsService.Load();
            LocalAccounts.Initialize(settings);
            desktop.MainWindow = new MainWindow(settings);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
