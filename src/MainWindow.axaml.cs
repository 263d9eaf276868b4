/*
 * The launcher's main window lists server profiles and local builds under their groups. It also
 * drives install, launch, per-profile JVM settings, accounts, launcher settings and self-update.
 * Every list change goes through FillList, which rebuilds all rows from Profiles,
 * LocalInstanceService and GroupsService, reselects the previous key and refreshes the side panel
 * via ShowDetails. Long work runs behind progress dialogs that are opened without being awaited,
 * so the work proceeds while they are open. On opening, the window loads profiles, then offers an
 * update, then offers to resume interrupted installs, in that order.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using IxteBex.Core;

namespace IxteBex;

/// <summary>Строка списка профилей: серверный профиль (Local == null) или своя сборка. Key — ключ групп.</summary>
public sealed record ProfileItem(string Key, string Id, string Name, LocalInstance? Local);

/// <summary>
/// Главное окно: профили по группам, запуск, ресурсы, JVM-настройки, аккаунты, настройки и обновление.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The same object is handed to SettingsService.Save and to the launch code; SaveSettings
    /// changes its fields rather than replacing it.
    /// </summary>
    private readonly LauncherSettings _settings;
    /// <summary>Профиль, чьё окно ресурсов открыто: его запускает <see cref="PendingConnect.Requested"/>.</summary>
    private ProfileItem? _resourcesItem;
    /// <summary>
    /// True while FillAccounts rebinds the combo box, so that its SelectionChanged handler does not
    /// write a transient value back as the active account.
    /// </summary>
    private bool _fillingAccounts;

    /// <summary>
    /// The parameterless constructor reads settings from disk; the other one takes them ready-made.
    /// </summary>
    public MainWindow() : this(SettingsService.Load()) { }

    public MainWindow(LauncherSettings settings)
    {
        // Must run first, because every line below uses the named controls it creates.
        InitializeComponent();
        WindowChrome.EnableResize(this);
        _settings = settings;
        LblTitle.Text = "IxteBex " + AppVersion.Current;
        TxtXms.Text = settings.Xms;
        TxtXmx.Text = settings.Xmx;
        TxtJvm.Text = settings.ExtraJvmArgs;
        TxtSite.Text = settings.LinksBaseUrl;
        ChkAutoJoin.IsChecked = settings.AutoJoinServer;
        ChkCustom.IsChecked = settings.AllowCustomInstances;
        BtnNewBuild.IsVisible = settings.AllowCustomInstances;
        // The lists are filled before the handlers below are attached, so this first fill does not
        // trigger them.
        FillAccounts();
        ShowDetails();

        LstProfiles.SelectionChanged += (_, _) => ShowDetails();
        CmbAccounts.SelectionChanged += (_, _) =>
        {
            if (!_fillingAccounts && CmbAccounts.SelectedItem is string user) LocalAccounts.SetActive(user);
        };
        // The event is reached through the type rather than an instance, so the handler is removed
        // on Closed and stops reaching a closed window.
        PendingConnect.Requested += OnConnectRequested;
        Closed += (_, _) => PendingConnect.Requested -= OnConnectRequested;
        Opened += async (_, _) =>
        {
            // Order matters: CheckUpdateAsync reads LinksService.Current, which RefreshAsync
            // loads.
            await RefreshAsync();
            await CheckUpdateAsync();
            await ResumeInterruptedAsync();
        };
    }

    /// <summary>
    /// Group header rows have no Tag, so a selected header, like an empty selection, gives null.
    /// </summary>
    private ProfileItem? Selected => (LstProfiles.SelectedItem as ListBoxItem)?.Tag as ProfileItem;

    // ---------- Список профилей ----------

    /// <summary>
    /// Показывает свои сборки сразу, затем грузит links.json, серверные профили и их иконки. Недоступный
    /// сайт оставляет свои сборки и пишет причину в строку состояния.
    /// </summary>
    public async Task RefreshAsync()
    {
        // This first fill shows local builds at once, before any network call.
        FillList();
        LblStatus.Text = "Загрузка профилей…";
        await LinksService.LoadAsync(_settings);
        // Only profile and icon loading sits in the try. If it fails, local builds stay listed and
        // the message goes to the status line.
        try
        {
            await Profiles.LoadAsync();
            // Icons for all profiles are fetched in parallel and must finish before the second
            // fill, whose rows read them from the cache.
            await Task.WhenAll(Profiles.All.Select(p => ProfileIconService.EnsureAsync(p.Key, p.Value.IconUrl)));
            LblStatus.Text = string.IsNullOrWhiteSpace(_settings.LinksBaseUrl)
                ? "Адрес сайта лаунчера не задан — серверные профили недоступны (см. настройки)"
                : string.IsNullOrWhiteSpace(LinksService.Current.ProfilesUrl)
                    ? "Сайт лаунчера недоступен — доступны только свои сборки (подробности в логах)"
                    : $"Серверных профилей: {Profiles.All.Count}";
        }
        catch (Exception ex)
        {
            LogService.Warn("[Main] Не удалось загрузить профили: " + ex.Message);
            LblStatus.Text = "Не удалось загрузить серверные профили: " + ex.Message;
        }
        FillList();
    }

    /// <summary>
    /// Группы по порядку: «Серверные», «Личные», затем свои; под каждой — её подгруппы. Пустые
    /// группы не показываются; внутри группы — порядок <see cref="GroupsService.GetOrder"/>.
    /// </summary>
    private void FillList()
    {
        // The selected key is saved because clearing Items drops the selection; it is restored
        // after the rebuild.
        var selected = Selected?.Key;
        var byGroup = Profiles.All.Keys.Select(k => Item("server", k, Profiles.DisplayName(k), null))
            .Concat(LocalInstanceService.LoadAll().Select(li => Item("local", li.Id, li.DisplayName, li)))
            .GroupBy(i => GroupsService.GetGroupId(i.Key))
            .ToDictionary(g => g.Key, g => g.ToList());

        LstProfiles.Items.Clear();
        // The two default groups always come first, followed by the groups returned as top-level
        // children.
        var tops = new[] { GroupsService.ServerDefaultId, GroupsService.LocalDefaultId }
            .Concat(GroupsService.ChildrenOf(null!).Select(g => g.Id));
        foreach (var top in tops)
        {
            var subs = GroupsService.ChildrenOf(top).Where(s => byGroup.ContainsKey(s.Id)).ToList();
            // A group is shown if it has profiles of its own or at least one non-empty subgroup,
            // so a header can appear with only subgroups beneath it.
            if (!byGroup.ContainsKey(top) && subs.Count == 0) continue;
            AddGroup(top, 0, byGroup);
            foreach (var sub in subs) AddGroup(sub.Id, 1, byGroup);
        }
        // If the previous key is gone, nothing is selected and the panel shows its placeholder.
        LstProfiles.SelectedItem = LstProfiles.Items.OfType<ListBoxItem>()
            .FirstOrDefault(r => r.Tag is ProfileItem p && p.Key == selected);
        ShowDetails();
    }

    private static ProfileItem Item(string kind, string id, string name, LocalInstance? local)
    {
        // The key is built from kind and id, and groups, custom names and ordering are all stored
        // under this key.
        var key = GroupsService.MakeKey(kind, id);
        // A saved custom name overrides the profile's own name.
        return new ProfileItem(key, id, GroupsService.GetDisplayName(key) ?? name, local);
    }

    private void AddGroup(string groupId, int depth, Dictionary<string, List<ProfileItem>> byGroup)
    {
        // Headers are disabled so they cannot be selected; depth 1 indents subgroup headers by 14
        // pixels.
        LstProfiles.Items.Add(new ListBoxItem
        {
            Content = GroupsService.GetGroupName(groupId), IsEnabled = false,
            FontWeight = FontWeight.Bold, FontSize = 12, Margin = new Thickness(depth * 14, 6, 0, 0)
        });
        var order = GroupsService.GetOrder(groupId).ToList();
        var items = byGroup.GetValueOrDefault(groupId) ?? new List<ProfileItem>();
        // Ключи вне сохранённого порядка идут следом, в порядке загрузки.
        foreach (var item in items.OrderBy(i => order.IndexOf(i.Key) is var n && n >= 0 ? n : int.MaxValue))
            LstProfiles.Items.Add(new ListBoxItem { Tag = item, Content = Row(item), Margin = new Thickness(depth * 14 + 8, 0, 0, 0) });
    }

    private static Control Row(ProfileItem item)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Only server profiles get an icon, and only if ProfileIconService already has it cached.
        // A bitmap that fails to load is logged, and the row shows text only.
        if (item.Local == null && ProfileIconService.GetCached(Profiles.Get(item.Id)?.IconUrl) is { } icon)
        {
            try { row.Children.Add(new Image { Source = new Bitmap(icon), Width = 24, Height = 24 }); }
            catch (Exception ex) { LogService.Warn($"[Main] Иконка {item.Id} не читается: {ex.Message}"); }
        }
        row.Children.Add(new TextBlock { Text = item.Name, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Server and local keys are built by different methods, so the two kinds keep separate JVM
    /// settings.
    /// </summary>
    private static string SettingsKey(ProfileItem item) =>
        item.Local == null ? ProfileSettingsService.ServerKey(item.Id) : ProfileSettingsService.LocalKey(item.Id);

    private void ShowDetails()
    {
        var item = Selected;
        DetailsPanel.IsEnabled = item != null;
        // Only local builds can be deleted.
        BtnDelete.IsVisible = item?.Local != null;
        LblName.Text = item?.Name ?? "Выберите профиль";
        if (item == null) { LblInfo.Text = ""; return; }
        // Local builds show version, loader and install state; server profiles show their
        // description, which may be null.
        var about = item.Local is { } li
            ? $"Minecraft {li.Mc} · {li.Loader} · " + li.InstallState switch
            {
                "installed" => "установлена",
                "installing" => "установка не завершена",
                _ => "не установлена"
            }
            : Profiles.Get(item.Id)?.Description;
        LblInfo.Text = ProfileSettingsService.Describe(SettingsKey(item), _settings, item.Local) + "\n" + about;
    }

    // ---------- Запуск и установка ----------

    /// <summary>
    /// Серверный профиль: нужен активный аккаунт, затем подготовка и запуск (с <paramref name="server"/>
    /// как адресом подключения). Своя сборка: установка, если ещё не стоит, затем запуск.
    /// </summary>
    public async Task PlayAsync(ProfileItem item, string? server = null)
    {
        // The button stays disabled for the whole run, and finally re-enables it after early
        // returns and errors alike.
        BtnPlay.IsEnabled = false;
        try
        {
            LaunchTarget target;
            if (item.Local is { } li)
            {
                // A build that is not yet installed is installed first. A cancelled or failed
                // install ends here without launching; its error has already been shown.
                if (li.InstallState != "installed" && !await InstallAsync(li)) return;
                target = LaunchTargetFactory.FromLocalInstance(li, _settings);
            }
            else
            {
                // With no active account, the add dialog opens, and launch stops if that dialog is
                // cancelled or the account is rejected.
                if (!LocalAccounts.HasActive && !await AddAccountAsync()) return;
                // PrepareAsync runs on every launch, inside the progress window; failure or
                // cancellation returns without launching.
                if (!await RunInstallAsync(item.Name, w => InstanceManager.PrepareAsync(item.Id, w.Report, InstallLog, w.Cancellation.Token)))
                    return;
                target = LaunchTargetFactory.FromServerProfile(item.Id, _settings, server);
            }
            LblStatus.Text = "Запуск: " + item.Name;
            await LaunchService.LaunchAsync(target, _settings);
            LblStatus.Text = "Игра запущена: " + item.Name;
        }
        catch (Exception ex)
        {
            await ShowErrorAsync("Не удалось запустить «" + item.Name + "»", ex);
        }
        finally
        {
            BtnPlay.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reacts only while a resources window is open. The launch is posted to the UI thread and its
    /// task discarded, since PlayAsync catches and shows its own errors.
    /// </summary>
    private void OnConnectRequested(string address)
    {
        // Сборку запускает LaunchService сам по ожидающему PendingConnect; серверу адрес передаётся явно.
        if (_resourcesItem is { } item) Dispatcher.UIThread.Post(() => _ = PlayAsync(item, address));
    }

    private async Task<bool> InstallAsync(LocalInstance li)
    {
        // FillList runs afterwards in every case, so the install state text reflects success or
        // interruption.
        var ok = await RunInstallAsync(li.DisplayName,
            w => LocalInstanceService.InstallAsync(li, w.Report, InstallLog, w.Cancellation.Token));
        FillList();
        return ok;
    }

    /// <summary>
    /// Lines that already start with a bracketed tag are kept as they are; all others get the
    /// "[Install] " prefix.
    /// </summary>
    private static void InstallLog(string line) => LogService.Log(line.StartsWith('[') ? line : "[Install] " + line);

    /// <summary>Работа с окном прогресса; false — отменено или ошибка (она уже показана).</summary>
    private async Task<bool> RunInstallAsync(string name, Func<InstallProgressWindow, Task> work)
    {
        // The dialog task is discarded so the work runs while the window is open. Finish is then
        // called whether the work succeeded, failed or was cancelled.
        var win = new InstallProgressWindow("Установка", name);
        _ = win.ShowDialog(this);
        Exception? error = null;
        try { await work(win); }
        catch (Exception ex) { error = ex; }
        win.Finish();
        // Cancellation is only logged, not shown as an error, but the method still returns false.
        if (error is OperationCanceledException) LogService.Log("[Main] Установка отменена: " + name);
        else if (error != null) await ShowErrorAsync("Не удалось установить «" + name + "»", error);
        return error == null;
    }

    /// <summary>Новая сборка из LocalInstanceDialog: сохраняется и сразу ставится.</summary>
    public async Task CreateBuildAsync()
    {
        var dlg = new LocalInstanceDialog(_settings);
        await dlg.ShowDialog(this);
        // A cancelled dialog leaves Result null, and nothing happens.
        if (dlg.Result is not { } li) return;
        // Установка первым делом сохраняет сборку (SetState «installing»), ошибки показывает окно прогресса.
        await InstallAsync(li);
    }

    private async Task ResumeInterruptedAsync()
    {
        // Interrupted builds are offered one at a time, and each install finishes before the next
        // question.
        foreach (var li in LocalInstanceService.GetInterrupted())
            if (await Dialogs.ConfirmAsync(this, "IxteBex", $"Установка сборки «{li.DisplayName}» не завершилась. Продолжить?"))
                await InstallAsync(li);
    }

    private async Task ShowErrorAsync(string what, Exception ex)
    {
        // Every error is logged, put in the status line and shown in a dialog.
        LogService.Error($"[Main] {what}: {ex.Message}");
        LblStatus.Text = what;
        await Dialogs.ErrorAsync(this, "IxteBex", $"{what}.\n\n{ex.Message}");
    }

    // ---------- Действия с профилем ----------

    private async Task OpenResourcesAsync(ProfileItem item)
    {
        var profile = Profiles.Get(item.Id);
        var win = item.Local is { } li
            ? new ResourcesWindow(LocalInstance.Dir(li.Id), li.Mc, li.Loader)
            : new ResourcesWindow(InstanceManager.GetDir(item.Id), profile?.Mc, profile?.NeoForge == true ? "neoforge" : null, serverMode: true);
        // Set only while the dialog is open, so OnConnectRequested starts this profile and ignores
        // requests at any other time.
        _resourcesItem = item;
        await win.ShowDialog(this);
        _resourcesItem = null;
    }

    private async Task EditJvmAsync(ProfileItem item)
    {
        var result = await new ProfileSettingsWindow(SettingsKey(item), item.Name, item.Local).ShowDialog<ProfileJvmSettings?>(this);
        // A null result means the dialog was cancelled, and settings stay unchanged.
        if (result == null) return;
        ProfileSettingsService.Set(SettingsKey(item), result);
        ShowDetails();
    }

    public async Task ChooseGroupAsync(ProfileItem item)
    {
        var dlg = new GroupPickerDialog(item.Key, item.Name);
        await dlg.ShowDialog(this);
        // The picker uses "" to mean no group and null to mean cancel; on cancel nothing changes.
        if (dlg.SelectedGroupId == "") GroupsService.ClearAssignment(item.Key);
        else if (dlg.SelectedGroupId is { } group) GroupsService.Assign(item.Key, group);
        FillList();
    }

    public async Task RenameAsync(ProfileItem item)
    {
        var dlg = new TextPromptDialog("Переименовать", "Название в списке (пусто — исходное)", item.Name);
        await dlg.ShowDialog(this);
        // Null means cancel. An empty string is passed on, which per the prompt restores the
        // original name.
        if (dlg.Result == null) return;
        GroupsService.SetDisplayName(item.Key, dlg.Result);
        FillList();
    }

    private void Move(ProfileItem item, int delta)
    {
        var group = GroupsService.GetGroupId(item.Key);
        // Keys are taken from the rows now on screen in the same group, so the saved order matches
        // what the user sees.
        var keys = LstProfiles.Items.OfType<ListBoxItem>().Select(r => r.Tag).OfType<ProfileItem>()
            .Where(i => GroupsService.GetGroupId(i.Key) == group).Select(i => i.Key).ToList();
        // Example: keys [a, b, c] with b moved up (delta -1) give [b, a, c]; moving a up or c down
        // does nothing.
        int at = keys.IndexOf(item.Key), to = at + delta;
        if (to < 0 || to >= keys.Count) return;
        (keys[at], keys[to]) = (keys[to], keys[at]);
        GroupsService.SetOrder(group, keys);
        FillList();
    }

    private async Task DeleteAsync(ProfileItem item)
    {
        // Only local builds are deleted, and only after confirmation.
        if (item.Local == null || !await Dialogs.ConfirmAsync(this, "IxteBex", $"Удалить сборку «{item.Name}» вместе с её папкой?"))
            return;
        // If deletion fails, the group assignment is kept and the list is not rebuilt.
        try { LocalInstanceService.Delete(item.Id, deleteFiles: true); }
        catch (Exception ex) { await ShowErrorAsync("Не удалось удалить «" + item.Name + "»", ex); return; }
        GroupsService.ClearAssignment(item.Key);
        FillList();
    }

    // ---------- Аккаунты ----------

    private void FillAccounts()
    {
        _fillingAccounts = true;
        // Rebinding ItemsSource can fire SelectionChanged, which the flag set above turns into a
        // no-op.
        CmbAccounts.ItemsSource = LocalAccounts.All.Select(a => a.Username).ToList();
        CmbAccounts.SelectedItem = LocalAccounts.ActiveUsername;
        _fillingAccounts = false;
    }

    /// <summary>AccountWindow (добавление); принятый сервером аккаунт сохраняется и становится активным.</summary>
    public async Task<bool> AddAccountAsync()
    {
        var dlg = new AccountWindow(AccountMode.Add, "", "");
        await dlg.ShowDialog(this);
        // A null Result means the dialog was closed without an account.
        if (dlg.Result is not { } r) return false;
        try
        {
            // Only InvalidOperationException is caught and shown; any other exception reaches the
            // caller.
            LocalAccounts.AddOrUpdate(r.Username, r.Password);
        }
        catch (InvalidOperationException ex)
        {
            await ShowErrorAsync("Аккаунт не добавлен", ex);
            return false;
        }
        FillAccounts();
        return true;
    }

    private async Task ChangePasswordAsync()
    {
        // Does nothing when no account is active.
        if (!LocalAccounts.HasActive) return;
        var dlg = new AccountWindow(AccountMode.ChangePassword, LocalAccounts.ActiveUsername, LocalAccounts.ActivePassword);
        await dlg.ShowDialog(this);
        if (dlg.Result is { } r) LocalAccounts.UpdatePassword(r.Username, r.Password);
    }

    private async Task RemoveAccountAsync()
    {
        var user = LocalAccounts.ActiveUsername;
        // Nothing happens when no account is active or the user does not confirm.
        if (user == null || !await Dialogs.ConfirmAsync(this, "IxteBex", $"Убрать аккаунт «{user}» из лаунчера?")) return;
        LocalAccounts.Remove(user);
        FillAccounts();
    }

    // ---------- Настройки и обновление ----------

    public void SaveSettings()
    {
        var site = (TxtSite.Text ?? "").Trim();
        // The comparison runs before the field is overwritten, so a change of site address can be
        // detected.
        bool siteChanged = site != _settings.LinksBaseUrl;
        _settings.Xms = (TxtXms.Text ?? "").Trim();
        _settings.Xmx = (TxtXmx.Text ?? "").Trim();
        _settings.ExtraJvmArgs = (TxtJvm.Text ?? "").Trim();
        _settings.LinksBaseUrl = site;
        _settings.AutoJoinServer = ChkAutoJoin.IsChecked == true;
        _settings.AllowCustomInstances = ChkCustom.IsChecked == true;
        // Save does not throw; a write failure shows up only as a warning in the log.
        SettingsService.Save(_settings);
        LogService.Log("[Settings] Настройки сохранены");
        BtnNewBuild.IsVisible = _settings.AllowCustomInstances;
        LblStatus.Text = "Настройки сохранены";
        ShowDetails();
        // Profiles are reloaded, without awaiting, only when the site address changed.
        if (siteChanged) _ = RefreshAsync();
    }

    /// <summary>Предлагает обновление, если на сайте версия новее запущенной.</summary>
    public async Task CheckUpdateAsync()
    {
        var links = LinksService.Current;
        // The prompt appears only when the site reports a version strictly newer than the running
        // one.
        if (links.LauncherVersion is not { } available || AppVersion.Compare(available, AppVersion.Current) <= 0) return;
        var prompt = new UpdatePromptWindow(AppVersion.Current, available, !string.IsNullOrWhiteSpace(links.LauncherDownloadUrl));
        await prompt.ShowDialog(this);
        if (prompt.Result == UpdateChoice.Install) await InstallUpdateAsync(available);
        else if (prompt.Result == UpdateChoice.Browser)
        {
            // UseShellExecute lets the OS open the URL with its default handler; a failure is only
            // logged.
            try { Process.Start(new ProcessStartInfo(links.LauncherDownloadUrl!) { UseShellExecute = true }); }
            catch (Exception ex) { LogService.Warn("[Update] Не удалось открыть браузер: " + ex.Message); }
        }
    }

    private async Task InstallUpdateAsync(string version)
    {
        var win = new UpdateWindow(version);
        // The window is not awaited, so the download runs while it shows progress; every path
        // below closes it.
        _ = win.ShowDialog(this);
        try
        {
            // Progress<T> reports on the context captured when it is created, here the UI thread,
            // so win.Report can touch controls.
            bool applied = await UpdateService.DownloadAndApplyAsync(version, null,
                new Progress<UpdateService.Progress>(p => win.Report(p.Done, p.Total, p.Message)), win.Cancellation.Token);
            win.Close();
            // Скрипт применения ждёт выхода процесса, чтобы заменить файлы.
            if (applied) (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (OperationCanceledException)
        {
            win.Close();
            LogService.Log("[Update] Обновление отменено");
        }
        catch (Exception ex)
        {
            win.Close();
            await ShowErrorAsync("Не удалось обновить лаунчер", ex);
        }
    }

    // ---------- Обработчики ----------

    private async void BtnPlay_Click(object? sender, RoutedEventArgs e) { if (Selected is { } i) await PlayAsync(i); }
    /// <summary>
    /// Each of these buttons acts on the selected profile and does nothing when a header or nothing
    /// is selected.
    /// </summary>
    private async void BtnResources_Click(object? sender, RoutedEventArgs e) { if (Selected is { } i) await OpenResourcesAsync(i); }
    private async void BtnJvm_Click(object? sender, RoutedEventArgs e) { if (Selected is { } i) await EditJvmAsync(i); }
    private async void BtnGroup_Click(object? sender, RoutedEventArgs e) { if (Selected is { } i) await ChooseGroupAsync(i); }
    private async void BtnRename_Click(object? sender, RoutedEventArgs e) { if (Selected is { } i) await RenameAsync(i); }
    private void BtnUp_Click(object? sender, RoutedEventArgs e) { if (Selected is { } i) Move(i, -1); }
    private void BtnDown_Click(object? sender, RoutedEventArgs e) { if (Selected is { } i) Move(i, 1); }
    private async void BtnDelete_Click(object? sender, RoutedEventArgs e) { if (Selected is { } i) await DeleteAsync(i); }
    private async void BtnNewBuild_Click(object? sender, RoutedEventArgs e) => await CreateBuildAsync();
    private async void BtnAddAccount_Click(object? sender, RoutedEventArgs e) => await AddAccountAsync();
    private async void BtnChangePassword_Click(object? sender, RoutedEventArgs e) => await ChangePasswordAsync();
    private async void BtnRemoveAccount_Click(object? sender, RoutedEventArgs e) => await RemoveAccountAsync();
    private void BtnSaveSettings_Click(object? sender, RoutedEventArgs e) => SaveSettings();
    private void BtnLogs_Click(object? sender, RoutedEventArgs e) => new LogsWindow().Show(this);

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window; any exception from BeginMoveDrag is
        // swallowed.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            try { BeginMoveDrag(e); } catch { }
        }
    }

    private void BtnMinimize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();
}
