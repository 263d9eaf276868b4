using Avalonia.Controls;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

public class ProfileSettingsTests
{
    /// <summary>Opens the window for the build, lets the edit run, saves it as the caller does.</summary>
    static void Edit(string key, Action<ProfileSettingsWindow> edit)
    {
        var w = new ProfileSettingsWindow(key, "Сборка");
        w.Show();
        edit(w);
        Ui.Click(Ui.Btn(w, "Сохранить"));
        ProfileSettingsService.Set(key, w.Result!);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void SavedJvmSettingsResolveForTheBuild()
    {
        var key = ProfileSettingsService.LocalKey("jvm-" + Guid.NewGuid().ToString("N")[..6]);
        var global = SettingsService.Load();
        Edit(key, w =>
        {
            Ui.Tap(w, w.FindControl<CheckBox>("ChkCustom")!);
            Assert.True(w.FindControl<StackPanel>("CustomPanel")!.IsEnabled);
            w.FindControl<TextBox>("TxtXms")!.Text = " 1G ";
            w.FindControl<TextBox>("TxtXmx")!.Text = "3G";
            w.FindControl<TextBox>("TxtJvm")!.Text = "-XX:+UseG1GC";
        });
        Assert.Equal((true, "1G", "3G", "-XX:+UseG1GC"), ProfileSettingsService.Resolve(key, global));

        // Reopened, the window shows what was saved; turning custom off gives the global settings back.
        Edit(key, w =>
        {
            Assert.Equal("3G", w.FindControl<TextBox>("TxtXmx")!.Text);
            Ui.Tap(w, w.FindControl<CheckBox>("ChkCustom")!);
        });
        Assert.Equal((false, global.Xms, global.Xmx, global.ExtraJvmArgs), ProfileSettingsService.Resolve(key, global));

        // A settings file that does not read is left as it is, with every other build's settings.
        var file = Path.Combine(Constants.LauncherDir, "profile-settings.json");
        File.AppendAllText(file, "x");
        var damaged = File.ReadAllText(file);
        Edit(key, w => Ui.Tap(w, w.FindControl<CheckBox>("ChkCustom")!));
        Assert.Equal(damaged, File.ReadAllText(file));
        File.WriteAllText(file, damaged[..^1]);
    }
}
