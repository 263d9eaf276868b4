using System.Text.Json;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

/// <summary>Each test starts and ends with no stored accounts, as other tests add their own.</summary>
public class AccountsTests : IDisposable
{
    public AccountsTests() => Dispose();

    public void Dispose()
    {
        LocalAccounts.Initialize(SettingsService.Load());
        foreach (var a in LocalAccounts.All) LocalAccounts.Remove(a.Username);
    }

    static LocalAccountsFile OnDisk(out string text)
    {
        text = File.ReadAllText(Path.Combine(Constants.LauncherDir, "accounts.json"));
        return JsonSerializer.Deserialize<LocalAccountsFile>(text)!;
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AccountsAreKeptEncrypted()
    {
        LocalAccounts.AddOrUpdate("Alice", "alice-secret-1");
        LocalAccounts.AddOrUpdate("Bob", "bob-secret-1");
        LocalAccounts.SetActive("alice");
        LocalAccounts.UpdatePassword("Alice", "alice-secret-2");
        Assert.True(LocalAccounts.Remove("Bob"));

        var file = OnDisk(out var text);
        Assert.DoesNotContain("secret", text);
        Assert.Equal("Alice", file.Active);
        Assert.Equal("alice-secret-2", SecretStore.Unprotect(Assert.Single(file.Accounts).PasswordEnc));
        var settings = SettingsService.Load();
        Assert.Equal(("Alice", ""), (settings.Username, settings.Password));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void AtMostFiveAccounts()
    {
        for (int i = 1; i <= 5; i++) LocalAccounts.AddOrUpdate("user" + i, "pw" + i);
        Assert.Throws<InvalidOperationException>(() => LocalAccounts.AddOrUpdate("user6", "pw6"));
        // An existing name still updates at the cap.
        LocalAccounts.AddOrUpdate("USER3", "pw3b");
        Assert.Equal("user3", LocalAccounts.ActiveUsername);
        Assert.Equal(5, OnDisk(out _).Accounts.Count);
    }

    /// <summary>The store is read once a run; the test reads it again as the next start would.</summary>
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void StoreThatDoesNotLoadWholeIsNotWrittenOver()
    {
        var path = Path.Combine(Constants.LauncherDir, "accounts.json");
        var loaded = typeof(LocalAccounts).GetField("_loaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        File.WriteAllText(path, "{\"accounts\": [");
        loaded.SetValue(null, false);
        LocalAccounts.Initialize(SettingsService.Load());
        Assert.Equal("{\"accounts\": [", File.ReadAllText(path));

        // A password that does not decrypt keeps its stored form, also when another account is saved.
        File.WriteAllText(path, "{\"accounts\": [{\"username\": \"Carol\", \"password_enc\": \"enc1:AAAA\"}]}");
        loaded.SetValue(null, false);
        LocalAccounts.Initialize(SettingsService.Load());
        LocalAccounts.AddOrUpdate("Dave", "dave-secret");
        Assert.Equal("enc1:AAAA", OnDisk(out _).Accounts.Single(a => a.Username == "Carol").PasswordEnc);
    }
}
