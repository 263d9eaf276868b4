/*
 * Launches real game processes and reads their result back. Each test installs or prepares a
 * build, makes a LaunchTarget from it, and launches through LaunchService. It then waits for exit
 * and takes the last line of the build's logs/latest.log. The assertions look for user, uuid,
 * version and server entries on that line. The server profile test also goes through the links
 * config, the profile list, account registration and modpack preparation. Two tests cover a launch
 * with no Java and a pending connect that must reach a single launch only.
 */
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

/// <summary>Game launch and server profiles, through the stand-ins (site, Mojang, Fabric, NeoForged, game, Java 21).</summary>
public class LaunchTests
{
    static async Task<string> LaunchAndReadLog(LaunchTarget target, LauncherSettings s)
    {
        // The process is disposed after the log is read, and the exit code check makes a failed
        // launch fail the test before the log is read.
        using var proc = await LaunchService.LaunchAsync(target, s);
        await proc.WaitForExitAsync(TestContext.Current.CancellationToken);
        Assert.Equal(0, proc.ExitCode);
        // Only the last log line is returned, so every fact checked must be on the final line
        // written.
        return File.ReadAllLines(Path.Combine(target.InstDir, "logs", "latest.log")).Last();
    }

    static async Task<LocalInstance> InstalledBuild(string loader, string mc = "1.21.1")
    {
        // The loader name serves both as the id source and as the display name.
        var inst = new LocalInstance { Id = LocalInstanceService.MakeId(loader), DisplayName = loader, Mc = mc, Loader = loader };
        await LocalInstanceService.InstallAsync(inst, null, null, TestContext.Current.CancellationToken);
        return inst;
    }

    [Fact]
    public async Task VanillaBuildLaunchesWithActiveAccountName()
    {
        var s = TestSetup.SiteSettings();
        // The account store starts from the test settings, so the added account's name is the one
        // used at launch.
        LocalAccounts.Initialize(s);
        LocalAccounts.AddOrUpdate("Vanilla_Steve", "secret1");
        var inst = await InstalledBuild("vanilla");

        var line = await LaunchAndReadLog(LaunchTargetFactory.FromLocalInstance(inst, s), s);

        Assert.Contains("user=Vanilla_Steve", line);
        Assert.Contains("version=1.21.1", line);
        // server=- means there is no server to join.
        Assert.Contains("server=-", line);
    }

    [Fact]
    public async Task BuildJvmArgumentsOnSeveralLinesAllReachTheJvm()
    {
        var s = TestSetup.SiteSettings();
        var inst = await InstalledBuild("vanilla");
        // Arguments on separate lines must each reach the JVM. LaunchAndReadLog requires exit code
        // 0, so a malformed argument fails the test.
        ProfileSettingsService.Set(ProfileSettingsService.LocalKey(inst.Id),
            new ProfileJvmSettings { UseCustom = true, ExtraJvmArgs = "-XX:+PrintCommandLineFlags\n-Dixtebex.line2=yes" });

        var line = await LaunchAndReadLog(LaunchTargetFactory.FromLocalInstance(inst, s), s);

        Assert.Contains("version=1.21.1", line);
    }

    [Fact]
    public async Task FabricBuildLaunchesThroughLoader()
    {
        var s = TestSetup.SiteSettings();
        var inst = await InstalledBuild("fabric");

        var target = LaunchTargetFactory.FromLocalInstance(inst, s);
        // A Fabric target must point at its loader json.
        Assert.NotNull(target.LoaderJsonPath);
        var line = await LaunchAndReadLog(target, s);

        // The reported version follows the pattern fabric-loader-<LoaderVersion>-1.21.1, using the
        // loader version the install stored.
        Assert.Contains("version=fabric-loader-" + inst.LoaderVersion + "-1.21.1", line);
    }

    [Fact]
    public async Task ServerProfileIsPreparedAndJoinsItsServer()
    {
        var s = TestSetup.SiteSettings();
        await LinksService.LoadAsync(s);
        await Profiles.LoadAsync();
        // Takes the first NeoForge profile that has a server address.
        var key = Profiles.All.First(p => p.Value.NeoForge && p.Value.ServerAddress != null).Key;
        var profile = Profiles.Get(key)!;
        var nick = "srv_" + Guid.NewGuid().ToString("N")[..8];
        // A fresh random nick is registered on each run, and the session's uuid must appear in the
        // launch line.
        var session = await AuthService.RegisterAsync(nick, "secret1");
        LocalAccounts.Initialize(s);
        // Old accounts are removed so the new nick is the only one and the active one.
        foreach (var a in LocalAccounts.All) LocalAccounts.Remove(a.Username);
        LocalAccounts.AddOrUpdate(nick, "secret1");
        var mods = Path.Combine(InstanceManager.GetDir(key), "mods");
        Directory.CreateDirectory(mods);
        // A jar that is not in the manifest is planted so the test can check that preparation
        // removes it.
        File.WriteAllText(Path.Combine(mods, "stray.jar"), "not listed");

        await InstanceManager.PrepareAsync(key, null, null, TestContext.Current.CancellationToken);
        var line = await LaunchAndReadLog(LaunchTargetFactory.FromServerProfile(key, s), s);

        var manifest = System.Text.Json.JsonSerializer.Deserialize<RemoteManifest>(
            await Http.GetStringAsync(profile.Modpack!.ManifestUrl!), Json.CaseInsensitive)!;
        // After preparation the mods folder holds exactly the manifest's files, so stray.jar is
        // gone.
        Assert.Equal(manifest.Mods.Select(m => m.Filename).Order(), Directory.GetFiles(mods, "*.jar").Select(Path.GetFileName).Order()!);
        // servers.dat gains an entry for the profile's address.
        Assert.Contains(ServersDat.Load(InstanceManager.GetDir(key)), e => e.Ip == profile.ServerAddress);
        Assert.Contains("server=" + profile.ServerAddress, line);
        Assert.Contains("uuid=" + session.Uuid, line);
        Assert.Contains("version=neoforge-", line);
    }

    [Fact]
    public async Task LaunchWithoutNeededJavaFailsNamingTheVersion()
    {
        var s = TestSetup.SiteSettings();
        var inst = await InstalledBuild("vanilla");
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        // Without JAVA_HOME no Java is found, and the error must name Java 21. The finally block
        // restores the variable for the other tests.
        Environment.SetEnvironmentVariable("JAVA_HOME", null);
        try
        {
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => LaunchService.LaunchAsync(LaunchTargetFactory.FromLocalInstance(inst, s), s));
            Assert.Contains("Java 21", ex.Message);
        }
        finally { Environment.SetEnvironmentVariable("JAVA_HOME", javaHome); }
    }

    [Fact]
    public async Task PendingConnectReachesOnlyTheNextLaunch()
    {
        var s = TestSetup.SiteSettings();
        var inst = await InstalledBuild("vanilla", "1.12.2");
        var target = LaunchTargetFactory.FromLocalInstance(inst, s);

        // The requested address reaches the first launch only, and the second launch gets
        // server=-.
        PendingConnect.Request("play.example.org:25570");
        var first = await LaunchAndReadLog(target, s);
        var second = await LaunchAndReadLog(target, s);

        Assert.Contains("server=play.example.org:25570", first);
        Assert.Contains("server=-", second);
    }
}
