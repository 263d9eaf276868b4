/*
 * Drives the resources window of a build folder through the shared Ui helpers and checks the files
 * on disk after each action. Mod jars are switched off and on by renaming them with a .disabled
 * suffix, then deleted. World folders are copied with a progress window and renamed. servers.dat
 * entries are added, edited and removed. Open builds the window and can click a tab by its
 * caption, Row finds list rows by their Tag, and Action presses a button in the right-hand action
 * panel. The last two tests call ServersDat.EnsureEntry and LocalInstanceService.MakeId directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

public class ResourcesWindowTests
{
    internal static ResourcesWindow Open(string dir, string? tab = null)
    {
        var w = new ResourcesWindow(dir, "1.21.1", "fabric");
        w.Show();
        // ModToggleAndDelete passes no tab and still finds the jar's row, so it relies on the
        // window's opening tab listing mods.
        if (tab != null)
            Ui.Tap(w, w.FindControl<StackPanel>("TabsPanel")!.Children.OfType<Border>()
                .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == tab)));
        return w;
    }

    static IEnumerable<Border> Rows(Window w) => w.FindControl<StackPanel>("ListPanel")!.Children.OfType<Border>();
    /// <summary>
    /// A row's Tag is its key: the mod's file name, the world's folder name, or srv: plus the
    /// server's index in servers.dat.
    /// </summary>
    static Border Row(Window w, string key) => Rows(w).First(b => (string?)b.Tag == key);
    /// <summary>
    /// Searching only RightActions keeps a same-captioned button elsewhere in the window from being
    /// picked.
    /// </summary>
    static void Action(Window w, string text) => Ui.Click(Ui.Btn(w.FindControl<StackPanel>("RightActions")!, text));

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task ModToggleAndDelete()
    {
        var mods = Path.Combine(TestSetup.TempDir("inst"), "mods");
        var jar = Path.Combine(mods, "sodium-0.5.8.jar");
        Directory.CreateDirectory(mods);
        // The one-character jar is one byte, matching Size = 1, and ModifiedTicks is read from the
        // written file, so the index entry matches the jar on disk.
        File.WriteAllText(jar, "x");
        // The catalogue lookup is already done, so opening the tab asks no server.
        await InstalledModsIndex.SaveAsync(mods, [new InstalledModInfo { Filename = "sodium-0.5.8.jar", Sha512 = "x", Size = 1,
            ModifiedTicks = File.GetLastWriteTimeUtc(jar).Ticks, ProjectId = "p", LookupDone = true }]);
        var w = Open(Path.GetDirectoryName(mods)!);
        // Single also checks that the row holds exactly one check box. Each tap renames the jar to
        // .disabled and back.
        var chk = Row(w, "sodium-0.5.8.jar").GetLogicalDescendants().OfType<CheckBox>().Single();
        Ui.Tap(w, chk);
        Assert.True(File.Exists(jar + ".disabled") && !File.Exists(jar));
        Ui.Tap(w, chk);
        Assert.True(File.Exists(jar) && !File.Exists(jar + ".disabled"));

        // Tapping the row selects it for Удалить, and no confirmation is answered before the jar
        // is gone.
        Ui.Tap(w, Row(w, "sodium-0.5.8.jar"));
        Action(w, "Удалить");
        Assert.False(File.Exists(jar));
        Assert.Empty(Rows(w));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void WorldCopyAndRename()
    {
        var dir = TestSetup.TempDir("inst");
        var saves = Path.Combine(dir, "saves");
        Directory.CreateDirectory(Path.Combine(saves, "Мир", "region"));
        File.WriteAllText(Path.Combine(saves, "Мир", "level.dat"), "L");
        // Twelve region files in a subfolder make the copy take several steps, so the bar can
        // report fractions strictly between 0 and 1.
        for (int i = 0; i < 12; i++) File.WriteAllText(Path.Combine(saves, "Мир", "region", $"r.{i}.0.mca"), "R");
        // The bar moves while the files in subfolders are copied, not only at the end.
        var shown = new List<double>();
        // The class handler sees every ProgressBar value change. Keeping only bars inside a
        // CopyProgressWindow keeps other bars out of shown, and disposal at the end of the test
        // removes the handler.
        using var _ = ProgressBar.ValueProperty.Changed.AddClassHandler<ProgressBar>((p, _) =>
        {
            if (TopLevel.GetTopLevel(p) is CopyProgressWindow) shown.Add(p.Value / p.Maximum);
        });
        var w = Open(dir, "Миры");
        Ui.Tap(w, Row(w, "Мир"));
        Action(w, "Скопировать");
        // The copy finishes asynchronously, so the UI is pumped until a second row appears.
        Ui.Until(() => Rows(w).Count() == 2);
        // The copy's folder is the source name plus " - copy", and r.11.0.mca is the last file the
        // loop wrote.
        Assert.Equal("R", File.ReadAllText(Path.Combine(saves, "Мир - copy", "region", "r.11.0.mca")));
        Assert.Contains(shown, f => f is > 0 and < 1);

        Ui.Tap(w, Row(w, "Мир - copy"));
        Action(w, "Переименовать");
        var d = Ui.Dialog<TextPromptDialog>(w);
        d.FindControl<TextBox>("TxtValue")!.Text = "Мир 2";
        Ui.Click(Ui.Btn(d, "OK"));
        // The sorted folder list shows that the rename moved the copy rather than adding a third
        // folder.
        Assert.Equal(["Мир", "Мир 2"], Directory.GetDirectories(saves).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(saves, "Мир 2", "region", "r.0.0.mca")));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void ServersAddEditDelete()
    {
        var dir = TestSetup.TempDir("inst");
        ServersDat.Save(dir, [new() { Name = "A", Ip = "a.example" }, new() { Name = "B", Ip = "b.example" }]);
        var w = Open(dir, "Серверы");
        Action(w, "Добавить");
        var d = Ui.Dialog<ServerEditDialog>(w);
        d.FindControl<TextBox>("TxtName")!.Text = "C";
        d.FindControl<TextBox>("TxtIp")!.Text = "c.example";
        Ui.Click(Ui.Btn(d, "OK"));
        Assert.Equal(["A", "B", "C"], ServersDat.Load(dir).Select(s => s.Name));

        // srv:1 is the second entry, B, and the edit dialog opens with its stored address.
        Ui.Tap(w, Row(w, "srv:1"));
        Action(w, "Изменить");
        d = Ui.Dialog<ServerEditDialog>(w);
        Assert.Equal("b.example", d.FindControl<TextBox>("TxtIp")!.Text);
        d.FindControl<TextBox>("TxtIp")!.Text = "b.example:25566";
        Ui.Click(Ui.Btn(d, "OK"));
        Assert.Equal("b.example:25566", ServersDat.Load(dir)[1].Ip);

        // Deleting the first and the last of three leaves the middle one.
        Ui.Tap(w, Row(w, "srv:0"));
        // Control-click adds srv:2 to the selection instead of replacing srv:0, so one delete
        // removes two entries once Ui.Yes answers the confirmation.
        Ui.Tap(w, Row(w, "srv:2"), RawInputModifiers.Control);
        Action(w, "Удалить");
        Ui.Yes(w);
        var left = Assert.Single(ServersDat.Load(dir));
        Assert.Equal(("B", "b.example:25566"), (left.Name, left.Ip));
        Assert.Single(Rows(w));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void EnsureEntryAddsOnTopRenamesAndNeverDuplicates()
    {
        var dir = TestSetup.TempDir("inst");
        ServersDat.Save(dir, [new() { Name = "Old", Ip = "old.example" }]);
        // The first call returns true and puts the new entry above Old.
        Assert.True(ServersDat.EnsureEntry(dir, "Наш", "play.example"));
        // The address comparison ignores case, so the same name with the address in other case
        // changes nothing and returns false.
        Assert.False(ServersDat.EnsureEntry(dir, "Наш", "PLAY.example"));
        // The same address under a new name renames the existing entry instead of adding one, so
        // two entries remain.
        Assert.True(ServersDat.EnsureEntry(dir, "Новый", "play.example"));
        Assert.Equal([("Новый", "play.example"), ("Old", "old.example")], ServersDat.Load(dir).Select(s => (s.Name, s.Ip)));

        // A servers.dat that does not read is left as it is.
        var dat = Path.Combine(dir, "servers.dat");
        // Only the first 20 bytes are kept, so the file no longer parses.
        var damaged = File.ReadAllBytes(dat)[..20];
        File.WriteAllBytes(dat, damaged);
        // EnsureEntry returns false and keeps the damaged bytes rather than writing a new file
        // with one entry.
        Assert.False(ServersDat.EnsureEntry(dir, "Наш", "other.example"));
        Assert.Equal(damaged, File.ReadAllBytes(dat));
    }

    /// <summary>A build's folder (LocalInstance.Dir) is named by its id, so a second build of the same name must get another.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void NewBuildIdsAreUnique()
    {
        var n = Guid.NewGuid().ToString("N")[..6];
        // MakeId lowercases the name, turns spaces into hyphens and drops the "!": "My Pack
        // ab12cd!" gives "my-pack-ab12cd".
        var id = LocalInstanceService.MakeId($"My Pack {n}!");
        Assert.Equal("my-pack-" + n, id);
        // The build is stored with its id in upper case, so the -2 on the next id shows that the
        // taken-id check ignores case.
        LocalInstanceService.Upsert(new LocalInstance { Id = id.ToUpperInvariant(), DisplayName = "My Pack" });
        Assert.Equal(id + "-2", LocalInstanceService.MakeId($"My Pack {n}!"));
        LocalInstanceService.Delete(id.ToUpperInvariant(), false);
    }
}
