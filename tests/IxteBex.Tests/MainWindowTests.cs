/*
 * Drives MainWindow through its public async entry points and the dialogs they open. Each test
 * starts a task, waits for the owned dialog to appear, fills it in and clicks it, then finishes
 * the task with Done. Open dismisses the update prompt shown at start with «Позже», so every test
 * begins with no dialog open. The profile list mixes header rows, whose content is the header
 * text, with rows tagged by a ProfileItem. GroupOf walks these rows in order to find the header an
 * item is listed under.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using IxteBex.Core;
using Xunit;

namespace IxteBex.Tests;

/// <summary>The main window's jobs, through the stand-ins (site, sign-in, Mojang).</summary>
public class MainWindowTests
{
    /// <summary>Pumps the UI until <paramref name="done"/>, with room for installs over the network.</summary>
    static void Wait(Func<bool> done) => Ui.Until(done, 120);

    /// <summary>
    /// GetResult rethrows the task's own exception rather than an AggregateException.
    /// </summary>
    static void Done(Task task) { Wait(() => task.IsCompleted); task.GetAwaiter().GetResult(); }

    static T Dialog<T>(Window owner) where T : Window
    {
        // The dialog opens only after earlier awaits, so the test waits for it to exist before
        // fetching it.
        Wait(() => owner.OwnedWindows.OfType<T>().Any());
        return Ui.Dialog<T>(owner);
    }

    /// <summary>The window on the stand-in site, after its start (profiles loaded; the site's newer version offered and put off).</summary>
    static MainWindow Open()
    {
        var s = TestSetup.SiteSettings();
        LocalAccounts.Initialize(s);
        var w = new MainWindow(s);
        w.Show();
        Ui.Click(Ui.Btn(Dialog<UpdatePromptWindow>(w), "Позже"));
        return w;
    }

    static List<ListBoxItem> Rows(MainWindow w) => w.FindControl<ListBox>("LstProfiles")!.Items.OfType<ListBoxItem>().ToList();

    /// <summary>The header the named item is listed under.</summary>
    static string GroupOf(MainWindow w, string name)
    {
        string group = "";
        foreach (var row in Rows(w))
            if (row.Tag is ProfileItem p) { if (p.Name == name) return group; }
            else group = (string)row.Content!;
        // This text is returned when the item is not listed, so a failed check shows it plainly.
        return "(нет в списке)";
    }

    [AvaloniaFact]
    public void ListShowsBothKindsUnderTheirGroups()
    {
        var build = new LocalInstance { Id = LocalInstanceService.MakeId("list"), DisplayName = "Своя " + Guid.NewGuid().ToString("N")[..6], Mc = "1.21.1" };
        LocalInstanceService.Upsert(build);
        var group = GroupsService.Create("Друзья " + Guid.NewGuid().ToString("N")[..6])!;
        var w = Open();
        var servers = Rows(w).Select(r => r.Tag).OfType<ProfileItem>().Where(p => p.Local == null).ToList();
        // Two server profiles are needed: one is moved and renamed, while the other stays under
        // the default header.
        Assert.True(servers.Count >= 2);

        var grouping = w.ChooseGroupAsync(servers[0]);
        var picker = Dialog<GroupPickerDialog>(w);
        var groups = picker.FindControl<ListBox>("LstGroups")!;
        groups.SelectedItem = groups.Items.First(g => g!.ToString() == group.Name);
        Ui.Click(Ui.Btn(picker, "OK"));
        Done(grouping);
        // The item is looked up again by key among the current rows after the grouping.
        var renaming = w.RenameAsync(Rows(w).Select(r => r.Tag).OfType<ProfileItem>().First(p => p.Key == servers[0].Key));
        var prompt = Dialog<TextPromptDialog>(w);
        prompt.FindControl<TextBox>("TxtValue")!.Text = "Переименованный";
        Ui.Click(Ui.Btn(prompt, "OK"));
        Done(renaming);

        // The renamed server is listed under the chosen group, the other server under «Серверные»,
        // and the build under «Личные».
        Assert.Equal(group.Name, GroupOf(w, "Переименованный"));
        Assert.Equal("Серверные", GroupOf(w, servers[1].Name));
        Assert.Equal("Личные", GroupOf(w, build.DisplayName));
        w.Close();
    }

    [AvaloniaFact]
    public void AddedAccountBecomesActive()
    {
        var w = Open();
        // Accounts are cleared after Open, so the account added through the dialog is the only
        // one.
        foreach (var a in LocalAccounts.All) LocalAccounts.Remove(a.Username);
        var nick = "acc_" + Guid.NewGuid().ToString("N")[..8];
        // The account is registered first so that the dialog can sign in with it.
        Done(AuthService.RegisterAsync(nick, "secret12"));

        var adding = w.AddAccountAsync();
        var dlg = Dialog<AccountWindow>(w);
        dlg.FindControl<TextBox>("TxtNick")!.Text = nick;
        dlg.FindControl<TextBox>("TxtPassword")!.Text = "secret12";
        Ui.Click(dlg.FindControl<Button>("BtnSubmit")!);
        Done(adding);

        Assert.Equal(nick, LocalAccounts.ActiveUsername);
        Assert.Equal(nick, w.FindControl<ComboBox>("CmbAccounts")!.SelectedItem);
        w.Close();
    }

    [AvaloniaFact]
    public void CreatedBuildIsInstalledAndListed()
    {
        var w = Open();
        var creating = w.CreateBuildAsync();
        var dlg = Dialog<LocalInstanceDialog>(w);
        var mc = dlg.FindControl<ComboBox>("CmbMc")!;
        // The version combo box is enabled once its list has filled, so the test waits for that
        // before choosing a version.
        Wait(() => mc.IsEnabled);
        mc.SelectedItem = "1.21.1";
        var name = "Новая " + Guid.NewGuid().ToString("N")[..6];
        dlg.FindControl<TextBox>("TxtName")!.Text = name;
        Ui.Click(dlg.FindControl<Button>("BtnCreate")!);
        Done(creating);

        var built = LocalInstanceService.LoadAll().Single(i => i.DisplayName == name);
        Assert.Equal("installed", built.InstallState);
        // The installed state and a version json that can be found show the install ran through.
        Assert.NotNull(LocalInstanceService.FindVersionJson(built));
        Assert.Equal("Личные", GroupOf(w, name));

        // A store that does not read is not written over: the next build fails, and says so.
        var store = Path.Combine(Constants.LauncherDir, "local-profiles.json");
        // Appending x makes the builds store unreadable. The next create must show a failure box
        // and leave the file exactly as it was.
        File.AppendAllText(store, "x");
        var damaged = File.ReadAllText(store);
        creating = w.CreateBuildAsync();
        dlg = Dialog<LocalInstanceDialog>(w);
        Wait(() => dlg.FindControl<ComboBox>("CmbMc")!.IsEnabled);
        dlg.FindControl<TextBox>("TxtName")!.Text = name + " 2";
        Ui.Click(dlg.FindControl<Button>("BtnCreate")!);
        // Waits for the failure box, or for the task if it ends first.
        Wait(() => ModrinthWindowsTests.Box(w).Contains("Не удалось установить") || creating.IsCompleted);
        Assert.Equal(damaged, File.ReadAllText(store));
        // Restores the store by dropping the added character.
        File.WriteAllText(store, damaged[..^1]);
        ModrinthWindowsTests.CloseBox(w);
        Done(creating);
        w.Close();
    }

    [AvaloniaFact]
    public void SavedSettingsReachSettingsService()
    {
        var w = Open();
        var before = SettingsService.Load();
        w.FindControl<TextBox>("TxtXmx")!.Text = "3G";
        w.FindControl<TextBox>("TxtJvm")!.Text = "-XX:+UseG1GC";
        w.FindControl<CheckBox>("ChkAutoJoin")!.IsChecked = false;
        w.FindControl<CheckBox>("ChkCustom")!.IsChecked = true;
        Ui.Click(w.FindControl<Button>("BtnSaveSettings")!);

        var s = SettingsService.Load();
        // LinksBaseUrl must be unchanged by the save.
        Assert.Equal(("3G", "-XX:+UseG1GC", false, true, before.LinksBaseUrl),
            (s.Xmx, s.ExtraJvmArgs, s.AutoJoinServer, s.AllowCustomInstances, s.LinksBaseUrl));
        // Allowing custom instances shows the new build button at once.
        Assert.True(w.FindControl<Button>("BtnNewBuild")!.IsVisible);
        w.Close();
        // Restores the earlier settings for later tests.
        SettingsService.Save(before);
    }

    [AvaloniaFact]
    public void UpdateOfferedOnlyWhenNewer()
    {
        var w = Open();
        // Setting Current directly decides which version the check compares against.
        LinksService.Current = new LinksConfig { LauncherVersion = "1.1.0" };
        var newer = w.CheckUpdateAsync();
        Ui.Click(Ui.Btn(Dialog<UpdatePromptWindow>(w), "Позже"));
        Done(newer);

        LinksService.Current = new LinksConfig { LauncherVersion = "0.9.0" };
        var older = w.CheckUpdateAsync();
        // A single pump is enough: with no newer version the check ends without opening a dialog.
        Ui.Pump();
        Assert.True(older.IsCompleted);
        Assert.Empty(w.OwnedWindows.OfType<UpdatePromptWindow>());
        w.Close();
    }
}
