using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

public class SmokeTests
{
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void LauncherDirIsTemporary()
    {
        Assert.StartsWith(TestSetup.AppData, Constants.LauncherDir);
        var w = new LogsWindow();
        w.Show();
        w.Close();
    }
}
