/*
 * Exercises the Modrinth catalogue windows end to end. The search window loads more results when
 * scrolled, installs a mod into the build's mods folder with an index entry, and hides installed
 * results on request. ResourcesWindow checks catalogue files for newer versions and applies them,
 * and exports and imports a manifest of a folder. The helpers read a message box from the owner's
 * last owned window and close it with its first visible text button, so the checks follow the
 * Russian wording. Install places catalogue files with ModrinthService before a window opens, and
 * PickedFile makes the pickers return a chosen path.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

/// <summary>The Modrinth search window and ResourcesWindow's update check and manifest import, through the stand-ins.</summary>
public class ModrinthWindowsTests
{
    /// <summary>
    /// The file name the tidy-inventory install is expected to write.
    /// </summary>
    const string TidyFile = "tidy-inventory-2.1.0-fabric.jar";

    /// <summary>The text of the message box the window has open, or "" when none is.</summary>
    internal static string Box(Window owner) => owner.OwnedWindows.LastOrDefault() is { } b
        ? string.Join("\n", b.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text)) : "";

    internal static void CloseBox(Window owner)
    {
        var box = owner.OwnedWindows.Last();
        // The first visible button with text content is taken as the button that closes the box.
        Ui.Tap(box, box.GetVisualDescendants().OfType<Button>().First(b => b.IsVisible && b.Content is string));
    }

    /// <summary>
    /// The bytes of the version's primary file, to compare with what an install wrote.
    /// </summary>
    static async Task<byte[]> TidyBytes() =>
        await Http.GetBytesAsync((await ModrinthService.GetVersionAsync("W5q3P5Hf"))!.Files.Single(f => f.Primary).Url);

    /// <summary>
    /// Action buttons are found inside RightActions by their text.
    /// </summary>
    static void Action(Window w, string text) => Ui.Click(Ui.Btn(w.FindControl<StackPanel>("RightActions")!, text));

    [AvaloniaFact]
    public async Task SearchPagesInstallsAndHidesInstalled()
    {
        var dir = TestSetup.TempDir("inst");
        var w = new ModrinthSearchWindow(dir, "1.21.1", "fabric");
        w.Show();
        var rows = w.FindControl<StackPanel>("ResultsPanel")!.Children.OfType<Border>();
        var status = w.FindControl<TextBlock>("LblStatus")!;
        Ui.Until(() => status.Text!.StartsWith("Показано"));
        // The first page holds 20 of the 26 matches.
        Assert.Equal(20, rows.Count());
        Assert.Equal("Показано 20 из 26 (загружено 20)", status.Text);

        var scroll = w.FindControl<ScrollViewer>("ResultsScroll")!;
        // Scrolling to the bottom loads the remaining results, so all 26 are shown.
        scroll.Offset = new Vector(0, scroll.Extent.Height);
        Ui.Until(() => rows.Count() == 26 && status.Text!.StartsWith("Показано"));

        var tidy = rows.Single(r => ((ModrinthHit)r.Tag!).Slug == "tidy-inventory");
        // Each result row has a single button, and its text turns to «Установлено» once the file
        // is in place.
        var install = tidy.GetVisualDescendants().OfType<Button>().Single();
        Ui.Click(install);
        Ui.Until(() => install.Content as string == "Установлено");
        var mods = Path.Combine(dir, "mods");
        Assert.Equal(await TidyBytes(), File.ReadAllBytes(Path.Combine(mods, TidyFile)));
        // The installed mods index maps the file name to its catalogue project.
        Assert.Equal("qNYC2CRp", (await InstalledModsIndex.LoadAsync(mods))[TidyFile].ProjectId);
        Assert.True(tidy.IsVisible);

        w.FindControl<TextBox>("TxtQuery")!.Text = "tidy";
        w.FindControl<CheckBox>("ChkHideInstalled")!.IsChecked = true;
        Ui.Click(Ui.Btn(w, "Применить"));
        Ui.Until(() => status.Text!.StartsWith("Показано"));
        // With the filter on, the only match is installed, so its row is hidden and 0 are shown.
        Assert.False(Assert.Single(rows).IsVisible);
        Assert.Equal("Показано 0 из 1 (загружено 1)", status.Text);
        w.Close();
    }

    /// <summary>Downloads a catalogue version's file into a folder of the build, as the catalogue window does.</summary>
    static async Task<ModrinthFile> Install(string folder, string slug, string? number = null)
    {
        // With no number the first listed version is taken, and that version must have exactly one
        // file.
        var file = (await ModrinthService.GetProjectVersionsAsync(slug)).First(v => number == null || v.VersionNumber == number).Files.Single();
        // CreateDirectory returns the folder's info, so the folder exists before the file is
        // written into it.
        await ModrinthService.DownloadFileAsync(file, Path.Combine(Directory.CreateDirectory(folder).FullName, file.Filename));
        return file;
    }

    static void CheckAndApplyUpdates(Window w, string expected)
    {
        Action(w, "Проверить обновления");
        // The prompt lists the old and new file names, Yes applies the update, and the summary
        // reports the count updated.
        Ui.Until(() => Box(w).Contains("Обновить сейчас?"));
        Assert.Contains(expected, Box(w));
        Ui.Yes(w);
        Ui.Until(() => Box(w).Contains("Обновлено"));
        Assert.Contains("Обновлено 1 из 1.", Box(w));
        CloseBox(w);
    }

    [AvaloniaFact]
    public async Task OlderCatalogueVersionsAreUpdatedToTheNewestForTheBuild()
    {
        var dir = TestSetup.TempDir("inst");
        var mods = Path.Combine(dir, "mods");
        var old = await Install(mods, "swift-render", "0.5.8");
        // Files past the first hundred are checked too.
        var many = Enumerable.Range(0, 100).ToDictionary(i => $"other-{i}.jar", i => i.ToString("x128"));
        many[old.Filename] = old.Hashes["sha512"];
        // The result is keyed by file name and must include the old file.
        Assert.Contains(old.Filename, (await ModrinthService.CheckUpdatesAsync(many, "1.21.1", "fabric")).Keys);
        var w = ResourcesWindowTests.Open(dir);

        CheckAndApplyUpdates(w, "swift-render-0.5.8-fabric.jar  →  swift-render-0.6.2-fabric.jar");
        // The old jar is replaced rather than kept beside the new one.
        Assert.Equal(["swift-render-0.6.2-fabric.jar"], Directory.GetFiles(mods, "*.jar").Select(Path.GetFileName));
        Action(w, "Проверить обновления");
        // A second check finds nothing left to update.
        Ui.Until(() => Box(w).Contains("Все модов актуальны."));
        CloseBox(w);
        w.Close();

        // Resource packs are matched by game version alone: they have no mod loader.
        var packs = Path.Combine(dir, "resourcepacks");
        await Install(packs, "clear-view", "1.1");
        w = ResourcesWindowTests.Open(dir, "Ресурспаки");
        CheckAndApplyUpdates(w, "clear-view-1.1.zip  →  clear-view-1.2.zip");
        Assert.Equal(["clear-view-1.2.zip"], Directory.GetFiles(packs, "*.zip").Select(Path.GetFileName));
        w.Close();
    }

    [AvaloniaFact]
    public async Task ExportedManifestImportsTheCatalogueFilesBack()
    {
        var dir = TestSetup.TempDir("inst");
        var mods = Path.Combine(dir, "mods");
        var files = new[] { await Install(mods, "swift-render"), await Install(mods, "tidy-inventory"), await Install(mods, "stone-map") };
        // A jar from outside the catalogue is listed in the export but cannot be fetched back on
        // import.
        File.WriteAllText(Path.Combine(mods, "own.jar"), "not in the catalogue");
        var manifest = Path.Combine(dir, "manifest-mods.json");
        var w = ResourcesWindowTests.Open(dir);
        // The picker answers with the manifest path for both the export and the import.
        PickedFile.Answer(w, manifest);
        Action(w, "Экспорт манифеста");
        Ui.Until(() => Box(w).Contains("Экспортировано 4"));
        CloseBox(w);
        // Every jar is deleted, so the import must fetch each file again.
        foreach (var jar in Directory.GetFiles(mods, "*.jar")) File.Delete(jar);

        Action(w, "Импорт по манифесту");
        Ui.Until(() => Box(w).Contains("Импортировано"));
        // 3 of 4: the three catalogue files come back and own.jar does not.
        Assert.Contains("Импортировано 3 из 4 файл(ов).", Box(w));
        CloseBox(w);

        foreach (var f in files)
            Assert.Equal(f.Hashes["sha512"], await HashUtil.ComputeAsync(Path.Combine(mods, f.Filename), "sha512"));
        Assert.False(File.Exists(Path.Combine(mods, "own.jar")));
        w.Close();
    }

    [AvaloniaFact]
    public async Task ManifestImportFetchesByUrlAndByModrinthVersion()
    {
        var dir = TestSetup.TempDir("inst");
        var site = TestSetup.SiteSettings().LinksBaseUrl;
        var listed = System.Text.Json.JsonSerializer.Deserialize<RemoteManifest>(
            await Http.GetStringAsync(site + "/modpacks/creative/manifest.json"), Json.CaseInsensitive)!.Mods[0];
        var manifest = Path.Combine(dir, "manifest.json");
        // The manifest has three entries. The first has a url and hash, the second names a
        // Modrinth version id, and the third reuses the url with a hash that does not match the
        // file there.
        File.WriteAllText(manifest, System.Text.Json.JsonSerializer.Serialize(new { mods = new object[] {
            new { filename = listed.Filename, sha512 = listed.Sha512, url = listed.ModrinthUrl },
            new { filename = "tidy.jar", source = "modrinth", version_id = "W5q3P5Hf" },
            new { filename = "bad.jar", sha512 = new string('0', 128), url = listed.ModrinthUrl } } }));
        var w = ResourcesWindowTests.Open(dir);
        // A path that does not exist makes the import report an empty or invalid manifest.
        PickedFile.Answer(w, manifest + ".gone");
        Action(w, "Импорт по манифесту");
        Ui.Until(() => Box(w).Contains("Манифест пуст или невалиден."));
        CloseBox(w);

        PickedFile.Answer(w, manifest);
        Action(w, "Импорт по манифесту");
        Ui.Until(() => Box(w).Contains("Импортировано"));
        // 2 of 3: the entry whose hash does not match is not imported.
        Assert.Contains("Импортировано 2 из 3 файл(ов).", Box(w));
        CloseBox(w);

        var mods = Path.Combine(dir, "mods");
        Assert.Equal(listed.Sha512, await HashUtil.ComputeAsync(Path.Combine(mods, listed.Filename), "sha512"));
        Assert.Equal(await TidyBytes(), File.ReadAllBytes(Path.Combine(mods, "tidy.jar")));
        // No file is left for the rejected entry.
        Assert.False(File.Exists(Path.Combine(mods, "bad.jar")));
        w.Close();
    }
}

/// <summary>
/// Answers a window's file picker with one file. The headless platform has no picker (its storage provider
/// returns no files) and the ways to register another are private, so the window's own one is replaced.
/// </summary>
public class PickedFile : DispatchProxy
{
    /// <summary>
    /// The file every picker, and every file this proxy returns, answers with.
    /// </summary>
    Uri? _file;

    /// <summary>
    /// Replaces the window's private storage provider field, so its pickers call this proxy.
    /// </summary>
    public static void Answer(TopLevel window, string path) =>
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, Of<IStorageProvider>(new Uri(path)));

    static T Of<T>(Uri file) where T : class
    {
        // Create builds a T whose calls all go to Invoke, so the same class serves both as the
        // provider and as each returned file.
        var p = Create<T, PickedFile>();
        ((PickedFile)(object)p)._file = file;
        return p;
    }

    /// <summary>
    /// Opening returns a one-file list and saving returns that file. The file's Path and Name come
    /// from the stored URI. Any other member throws NotSupportedException naming the member the
    /// window used.
    /// </summary>
    protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
    {
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Of<IStorageFile>(_file!)]),
        "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Of<IStorageFile>(_file!)),
        "get_Path" => _file,
        "get_Name" => Path.GetFileName(_file!.LocalPath),
        _ => throw new NotSupportedException(m.Name),
    };
}
