/*
 * Exercises the launcher's services against servers whose addresses come from environment
 * variables, mostly through settings saved by TestSetup.SiteSettings. The services covered are
 * account sign-up and password change through AccountWindow, loading links and profiles,
 * installing a NeoForge build, and the self-update's SHA-256 check. The account tests submit the
 * window with Submit, then pump the UI until a confirmation box or a result appears, because the
 * requests finish asynchronously. Results are then checked against the services themselves, for
 * example by logging in.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

/// <summary>Sign-in, links and profiles, NeoForge builds and the self-update, through the stand-ins (site, NeoForged, Java 21).</summary>
public class ServicesTests
{
    /// <summary>
    /// Eight random hex digits give each run an account name that is new to the site.
    /// </summary>
    static string Nick() => "t_" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// current is the existing password for a password change and empty when an account is added.
    /// </summary>
    static AccountWindow Submit(AccountMode mode, string nick, string current, string password)
    {
        var w = new AccountWindow(mode, nick, current);
        w.Show();
        w.FindControl<TextBox>("TxtPassword")!.Text = password;
        Ui.Click(w.FindControl<Button>("BtnSubmit")!);
        return w;
    }

    [AvaloniaFact]
    public async Task AddUnknownAccountRegistersItAfterConfirm()
    {
        TestSetup.SiteSettings();
        var nick = Nick();
        var w = Submit(AccountMode.Add, nick, "", "secret12");
        // For an unknown name the window opens an owned confirmation box before registering, and
        // Ui.Yes answers it.
        Ui.Until(() => w.OwnedWindows.Count > 0);
        Ui.Yes(w);
        Ui.Until(() => w.Result != null);

        Assert.Equal(new AccountResult(nick, "secret12"), w.Result);
        // Logging in with the password proves that the account exists on the site, not only that
        // the window returned it.
        Assert.Equal(nick, (await AuthService.LoginAsync(nick, "secret12")).Username);
    }

    [AvaloniaFact]
    public async Task ChangedPasswordReplacesTheOldOne()
    {
        TestSetup.SiteSettings();
        var nick = Nick();
        await AuthService.RegisterAsync(nick, "old_pass1");
        var w = Submit(AccountMode.ChangePassword, nick, "old_pass1", "new_pass1");
        Ui.Until(() => w.Result != null);

        Assert.Equal(new AccountResult(nick, "new_pass1"), w.Result);
        await AuthService.LoginAsync(nick, "new_pass1");
        var ex = await Assert.ThrowsAsync<AuthApiException>(() => AuthService.LoginAsync(nick, "old_pass1"));
        Assert.Equal("wrong_password", ex.Code);
    }

    [AvaloniaFact]
    public async Task LinksAndProfilesLoadAndAFailingSiteLeavesNoLinks()
    {
        var s = TestSetup.SiteSettings();
        await LinksService.LoadAsync(s);
        await Profiles.LoadAsync();

        Assert.Equal("1.1.0", LinksService.Current.LauncherVersion);
        Assert.Equal("1.21.1", Profiles.Resolve("survival").Mc);
        Assert.True(Profiles.Resolve("survival").UsesLoader);
        Assert.False(Profiles.Resolve("creative").UsesLoader);
        Assert.Equal("1.12.2", Profiles.Resolve("classic").Mc);
        // survival has a server address and creative has none. An unknown profile name throws.
        Assert.Equal("127.0.0.1:25565", Profiles.ServerAddress("survival"));
        Assert.Null(Profiles.ServerAddress("creative"));
        Assert.Throws<Exception>(() => Profiles.Resolve("missing"));

        // Loading from an address that does not answer resets Current to an empty LinksConfig
        // instead of keeping the links loaded above.
        await LinksService.LoadAsync(new LauncherSettings { LinksBaseUrl = s.LinksBaseUrl + "/no-such-site" });
        Assert.Equivalent(new LinksConfig(), LinksService.Current);
    }

    [AvaloniaFact]
    public async Task NeoForgeBuildInstallsLatestReleaseAndItsJsonIsFound()
    {
        var inst = new LocalInstance { Id = LocalInstanceService.MakeId("neoforge"), DisplayName = "neoforge", Mc = "1.21.1", Loader = "neoforge" };
        await LocalInstanceService.InstallAsync(inst, null, null, TestContext.Current.CancellationToken);

        // 21.1.80-beta is newer but a beta; 21.0.x is for another game version.
        Assert.Equal("21.1.77", inst.LoaderVersion);
        // InstallAsync writes the chosen loader version onto inst and stores the build with the
        // state installed.
        Assert.Equal("installed", LocalInstanceService.Get(inst.Id)!.InstallState);
        var json = LocalInstanceService.FindVersionJson(inst);
        // The version JSON is under versions/neoforge-<version> in the build's folder and inherits
        // from the plain 1.21.1 version.
        Assert.Equal(Path.Combine(LocalInstance.Dir(inst.Id), "versions", "neoforge-21.1.77", "neoforge-21.1.77.json"), json);
        Assert.Contains("\"inheritsFrom\":\"1.21.1\"", File.ReadAllText(json!).Replace(" ", ""));
    }

    [AvaloniaFact]
    public async Task SelfUpdateChecksTheArchiveSum()
    {
        await LinksService.LoadAsync(TestSetup.SiteSettings());
        var updates = Environment.GetEnvironmentVariable("IXTEBEX_STUB_UPDATES")!;
        // The asset name is the last path segment of the update URL built for 1.1.0. Its .sha256
        // file starts with the hex sum, followed by a space.
        var asset = Path.GetFileName(new Uri(UpdateService.BuildUpdateUrl("1.1.0")).LocalPath);
        var sum = File.ReadAllText(Path.Combine(updates, "1.1.0", asset + ".sha256")).Split(' ')[0];

        // Starts the apply script, which waits for this process to exit.
        Assert.True(await UpdateService.DownloadAndApplyAsync("1.1.0"));
        Assert.Contains("[Update] SHA-256 совпадает: " + sum, LogService.Snapshot());

        // A random tag gives a version folder that no earlier run left behind, and the finally
        // block deletes it.
        var tag = "1.1." + Random.Shared.Next(100, 100000);
        var dir = Directory.CreateDirectory(Path.Combine(updates, tag)).FullName;
        try
        {
            File.Copy(Path.Combine(updates, "1.1.0", asset), Path.Combine(dir, asset));
            // The archive is copied unchanged, but its sum file now holds a different 64-character
            // hex value, so the check fails and DownloadAndApplyAsync throws.
            File.WriteAllText(Path.Combine(dir, asset + ".sha256"), new string('0', 64) + "  " + asset + "\n");
            var ex = await Assert.ThrowsAsync<Exception>(() => UpdateService.DownloadAndApplyAsync(tag));
            Assert.StartsWith("Контрольная сумма обновления не совпадает", ex.Message);
        }
        finally { Directory.Delete(dir, true); }
    }
}
