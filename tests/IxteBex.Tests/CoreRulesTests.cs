/*
 * Checks the core rules directly through the services, with no windows. It covers how versions
 * compare for the update check, and how version json rules filter by OS and enabled features. It
 * also covers Maven path building, and the order of precedence among stored per-build JVM
 * settings, the build's own fields and the global settings. The last group covers tamper detection
 * in protected secrets, a failed download leaving the old file, and a damaged client jar being
 * fetched again. The download test builds its URL from the IXTEBEX_SITE_URL environment variable.
 */
using System.Text.Json.Nodes;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

/// <summary>The rules the jobs rest on: version order, version json rules, settings precedence, secrets, downloads.</summary>
public class CoreRulesTests
{
    [Fact]
    public void VersionsCompareAsTheUpdateCheckNeeds()
    {
        // A leading v is accepted and parts compare as numbers, so 10 ranks above 9 where a plain
        // text comparison would not.
        Assert.True(AppVersion.Compare("v1.10.0", "1.9.9") > 0);
        // A missing trailing part counts the same as zero.
        Assert.Equal(0, AppVersion.Compare("1.2", "1.2.0"));
        // The test pins that a version with a suffix ranks above the same bare version.
        Assert.True(AppVersion.Compare("1.2.0-rc1", "1.2.0") > 0);
        // An empty string ranks below 0.0.1.
        Assert.True(AppVersion.Compare("", "0.0.1") < 0);
    }

    [Fact]
    public void VersionJsonRulesFollowOsAndFeatures()
    {
        var osxOnly = JsonNode.Parse("""[{"action":"allow","os":{"name":"osx"}}]""")!.AsArray();
        var allButOsx = JsonNode.Parse("""[{"action":"allow"},{"action":"disallow","os":{"name":"osx"}}]""")!.AsArray();
        var quickPlay = JsonNode.Parse("""[{"action":"allow","features":{"is_quick_play_multiplayer":true}}]""")!.AsArray();

        // With no allow that matches, the list refuses; this expectation holds only when the tests
        // run on a host other than macOS.
        Assert.False(VersionInstaller.RulesAllow(osxOnly));
        // Rules apply in order, and the later disallow only hits osx, so the general allow stands
        // on other systems.
        Assert.True(VersionInstaller.RulesAllow(allButOsx));
        Assert.False(VersionInstaller.RulesAllow(quickPlay));
        // A feature-gated rule passes only when its feature is named in the enabled list.
        Assert.True(VersionInstaller.RulesAllow(quickPlay, ["is_quick_play_multiplayer"]));
        // The group's dots become folders, followed by artifact/version/artifact-version.jar.
        Assert.Equal("net/fabricmc/fabric-loader/0.16.9/fabric-loader-0.16.9.jar", VersionInstaller.MavenPath("net.fabricmc:fabric-loader:0.16.9"));
    }

    [Fact]
    public void StoredJvmSettingsWinOverBuildAndGlobal()
    {
        var global = new LauncherSettings { Xms = "1G", Xmx = "2G", ExtraJvmArgs = "-Dglobal" };
        // The build's own fields are an empty Xms, an Xmx of 6G and null extra arguments. The
        // random id keeps this build's stored settings apart from other runs.
        var legacy = new LocalInstance { Id = "rules-" + Guid.NewGuid().ToString("N")[..6], Mc = "1.21.1", Xms = "", Xmx = "6G", ExtraJvmArgs = null };
        var key = ProfileSettingsService.LocalKey(legacy.Id);

        // With nothing stored, the build's fields are used. Empty Xms falls back to the global 1G,
        // Xmx is 6G, null arguments become empty, and custom is reported on.
        Assert.Equal((true, "1G", "6G", ""), ProfileSettingsService.Resolve(key, global, legacy));
        ProfileSettingsService.Set(key, new ProfileJvmSettings { UseCustom = false, Xmx = "8G" });
        // A stored UseCustom of false ignores both the stored 8G and the build's fields, so every
        // value comes from the global settings.
        Assert.Equal((false, "1G", "2G", "-Dglobal"), ProfileSettingsService.Resolve(key, global, legacy));
        ProfileSettingsService.Set(key, new ProfileJvmSettings { UseCustom = true, Xmx = "8G" });
        // Stored custom settings win: 8G replaces the build's 6G, while Xms still falls back to
        // 1G.
        Assert.Equal((true, "1G", "8G", ""), ProfileSettingsService.Resolve(key, global, legacy));
        // Own settings with no arguments launch with none, not with the global ones.
        Assert.Equal("", LaunchTargetFactory.FromLocalInstance(legacy, global).ExtraJvmArgs);
    }

    [Fact]
    public void TamperedSecretDoesNotDecrypt()
    {
        // Cyrillic text checks that the round trip keeps non-ASCII characters.
        var enc = SecretStore.Protect("пароль-1");
        Assert.StartsWith("enc1:", enc);
        Assert.Equal("пароль-1", SecretStore.Unprotect(enc));
        // Everything after the five-character enc1: prefix is base64. Flipping the low bit of its
        // last byte must make Unprotect return null.
        var blob = Convert.FromBase64String(enc[5..]);
        blob[^1] ^= 1;
        Assert.Null(SecretStore.Unprotect("enc1:" + Convert.ToBase64String(blob)));
    }

    [Fact]
    public async Task FailedDownloadLeavesTheOldFile()
    {
        var dir = TestSetup.TempDir("download");
        var path = Path.Combine(dir, "keep.txt");
        File.WriteAllText(path, "old");
        var site = Environment.GetEnvironmentVariable("IXTEBEX_SITE_URL");

        // The missing path answers with an error status, which DownloadAsync raises as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Downloader.DownloadAsync(site + "/no/such/file", path));

        Assert.Equal("old", File.ReadAllText(path));
        // Only the original file remains, so no temporary or partial file is left beside it.
        Assert.Equal(["keep.txt"], Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public async Task DamagedClientJarIsDownloadedAgain()
    {
        // The first install fetches the 1.21 client jar, and its bytes are kept for the
        // comparison.
        await VersionInstaller.InstallAsync("1.21", null, null, force: false, TestContext.Current.CancellationToken);
        var jar = Path.Combine(Constants.VersionsDir, "1.21", "1.21.jar");
        var good = File.ReadAllBytes(jar);
        File.WriteAllText(jar, "damaged");

        // A non-forced install must notice the damaged jar and fetch it again rather than keep it
        // because it exists.
        await VersionInstaller.InstallAsync("1.21", null, null, force: false, TestContext.Current.CancellationToken);

        Assert.Equal(good, File.ReadAllBytes(jar));
    }
}
