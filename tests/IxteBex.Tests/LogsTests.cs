/*
 * Checks the logs window against LogService. Lines written through Log, Warn and Error appear in
 * the window's text box. The level combo box filters them by index: 0 shows all, 1 warnings and
 * errors, 2 errors only. The clear button empties the view without touching the service's history.
 * Each test tags its lines with a random id so lines from other tests do not affect the checks.
 */
using Avalonia.Controls;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

public class LogsTests
{
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LevelFilterShowsWarningsAndErrors()
    {
        var id = Guid.NewGuid().ToString("N")[..6];
        LogService.Log("[Test] info " + id);
        LogService.Warn("[Test] warn " + id);
        LogService.Error("[Test] error " + id);
        var w = new LogsWindow();
        w.Show();
        // The path label shows a file under the test app data folder.
        Assert.StartsWith(TestSetup.AppData, w.FindControl<TextBlock>("LblPath")!.Text);
        var level = w.FindControl<ComboBox>("CmbLevel")!;
        // The level is changed and the UI is pumped so the window rebuilds its text before it is
        // read.
        string Shown(int index) { level.SelectedIndex = index; Ui.Pump(); return w.FindControl<TextBox>("TxtLog")!.Text ?? ""; }

        Assert.Contains("info " + id, Shown(0));
        var warn = Shown(1);
        Assert.DoesNotContain("info " + id, warn);
        Assert.Contains("warn " + id, warn);
        Assert.Contains("error " + id, warn);
        Assert.DoesNotContain("warn " + id, Shown(2));
        Assert.Contains("error " + id, Shown(2));
        // A line written while the window is open shows up at once.
        LogService.Error("[Test] later " + id);
        Assert.Contains("later " + id, Shown(2));
        w.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ClearedViewShowsOnlyNewerLines()
    {
        var id = Guid.NewGuid().ToString("N")[..6];
        LogService.Log("[Test] before " + id);
        var w = new LogsWindow();
        w.Show();
        var box = w.FindControl<TextBox>("TxtLog")!;
        Ui.Click(Ui.Btn(w, "Очистить вид"));
        Assert.Equal("", box.Text);
        LogService.Log("[Test] after " + id);
        // A new line does not appear at once, so the test waits until the text shows it.
        Ui.Until(() => box.Text!.Contains("after " + id));
        Assert.DoesNotContain("before " + id, box.Text);
        Assert.Contains("before " + id, LogService.Snapshot());
        w.Close();
    }
}
