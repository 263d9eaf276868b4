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
}
