/*
 * Searches Modrinth for mods, resource packs or shaders page by page, shows each hit as a row with
 * an icon, text and an install button, and downloads the chosen file into the matching instance
 * subfolder. The constructor builds the filter controls and starts a reset search on Opened.
 * PerformSearchAsync fetches PageSize hits at _offset and appends rows, then ApplyLocalFilters
 * marks installed rows; the scroll handler asks for further pages near the bottom. Installed state
 * comes from two sets, normalized file names scanned from disk and project ids read from the
 * installed-mods index, and both are rebuilt on every reset because the folder depends on the
 * selected type. Icons load in background tasks and are assigned on the UI thread through
 * _iconSlots, while _loading keeps page requests from overlapping.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using IxteBex.Core;

namespace IxteBex;

/// <summary>
/// Окно поиска модов / ресурспаков / шейдеров на Modrinth с авто-скроллом вниз.
/// Источник/API: https://api.modrinth.com/v2/search — постранично через offset.
///
/// С плавной догрузкой:
///  - сначала грузят первые N записей;
///  - когда пользователь докручивает почти до низа, грузим следующую страницу и ДОПИСЫВАЕМ
///    в конец списка (без полного перерисовывания);
///  - для UI-отзывчивости иконки качаются асинхронно и подставляются по мере готовности.
/// </summary>
public partial class ModrinthSearchWindow : Window
{
    /// <summary>
    /// Instance root that the type subfolder is combined with; with the parameterless constructor
    /// it is empty, so Path.Combine yields a relative path such as "mods".
    /// </summary>
    private readonly string _instDir;
    private readonly string? _defaultGameVersion;
    private readonly string? _defaultLoader;
    private readonly string _initialType;
    /// <summary>
    /// Hits requested per page; _offset advances by the count actually received, not by this
    /// constant.
    /// </summary>
    private const int PageSize = 20;

    /// <summary>
    /// Number of hits loaded so far, which is also the offset of the next request; reset to 0 on
    /// every new search.
    /// </summary>
    private int _offset;
    private int _totalHits;
    /// <summary>
    /// Set for the whole duration of a request; PerformSearchAsync and the scroll handler both
    /// return early while it is set, so a reset requested during a load is ignored.
    /// </summary>
    private bool _loading;
    private bool _hasMore = true;

    // Уже найденные хиты (чтобы локально фильтровать/дедуплицировать без перезапроса).
    private readonly List<ModrinthHit> _allHits = new();

    // Нормализованные имена файлов уже установленных модов (для «скрыть установленные»).
    private HashSet<string> _installedNormalized = new(StringComparer.OrdinalIgnoreCase);
    // project_id установленных модов (из .ixtebex_mods_index.json) — точная привязка.
    private HashSet<string> _installedProjectIds = new(StringComparer.OrdinalIgnoreCase);

    // ProjectId -> Image (для подгрузки иконок в фоне).
    private readonly Dictionary<string, Image> _iconSlots = new();
    // ProjectId -> Button установки в строке (чтобы менять «Скачать» на «Установлен» без перерисовки).
    private readonly Dictionary<string, Button> _installButtons = new();

    // Ресурспаки и шейдеры разрешены даже когда моды уже установлены вручную (например, вынесены на другой диск).
    private readonly bool _modsLocked;

    /// <summary>
    /// Loader checkbox tags; they are only sent when the selected type is "mod".
    /// </summary>
    private static readonly string[] LoaderOptions = { "fabric", "forge", "neoforge", "quilt" };

    /// <summary>
    /// Category checkbox tags; none are preselected and the reset button clears them all.
    /// </summary>
    private static readonly string[] CategoryOptions =
    {
        "optimization", "technology", "magic", "adventure", "decoration", "worldgen", "mobs", "utility",
        "library", "storage", "transportation", "food", "equipment", "cosmetic", "minigame", "questing",
    };

    /// <summary>
    /// Delegates with an empty instance directory and no default game version or loader.
    /// </summary>
    public ModrinthSearchWindow() : this("", null, null)
    {
    }

    public ModrinthSearchWindow(string instDir, string? gameVersion, string? loader, string initialType = "mod", bool modsLocked = false)
    {
        InitializeComponent();
        WindowChrome.EnableResize(this);
        _instDir = instDir;
        _defaultGameVersion = gameVersion;
        _defaultLoader = loader;
        _initialType = initialType;
        _modsLocked = modsLocked;

        // Если моды уже стоят — пункт «Моды» в поиске скачивал бы дубликаты поверх ручных установок.
        // При modsLocked оставляем только ресурспаки и шейдеры.
        if (!_modsLocked)
            CmbType.Items.Add(new ComboBoxItem{Content = "Моды", Tag = "mod"});
        CmbType.Items.Add(new ComboBoxItem{Content = "Ресурспаки", Tag = "resourcepack"});
        CmbType.Items.Add(new ComboBoxItem{Content = "Шейдеры", Tag = "shader"});
        // Стартовый тип, согласованный с modsLocked: с заблокированными модами — «resourcepack».
        var want = _modsLocked && initialType == "mod" ? "resourcepack" : initialType;
        // Falls back to index 0 when no item's Tag equals want, so an unknown initialType selects
        // the first listed type.
        var idx = 0;
        for (var i = 0; i < CmbType.ItemCount; i++)
            if (CmbType.Items[i] is ComboBoxItem it && it.Tag as string == want) { idx = i; break; }
        CmbType.SelectedIndex = idx;

        // Среда: любая / только клиент / только сервер.
        CmbSide.Items.Add(new ComboBoxItem{Content = "Любая", Tag = null});
        // These tags are turned into a "required" client_side or server_side value when the search
        // request is built.
        CmbSide.Items.Add(new ComboBoxItem{Content = "Только клиент", Tag = "client"});
        CmbSide.Items.Add(new ComboBoxItem{Content = "Только сервер", Tag = "server"});
        CmbSide.SelectedIndex = 0;

        if (!string.IsNullOrWhiteSpace(_defaultGameVersion))
        {
            TxtGameVersion.Text = _defaultGameVersion;
        }

        // Загрузчики — через WrapPanel с CheckBox.
        foreach (var l in LoaderOptions)
        {
            var chk = new CheckBox
            {
                Content = l,
                Margin = new Thickness(0, 0, 12, 4),
                Tag = l,
            };
            // Case-insensitive, so a default loader of "Fabric" checks the "fabric" box.
            if (!string.IsNullOrEmpty(_defaultLoader) &&
                string.Equals(_defaultLoader, l, StringComparison.OrdinalIgnoreCase))
            {
                chk.IsChecked = true;
            }
            LoadersPanel.Children.Add(chk);
        }

        foreach (var c in CategoryOptions)
        {
            var chk = new CheckBox
            {
                Content = c,
                Margin = new Thickness(0, 0, 12, 4),
                Tag = c,
            };
            CategoriesPanel.Children.Add(chk);
        }

        // Hides the loader section at once when the starting type is not "mod".
        UpdateLoadersPanelVisibility();
        // Names are scanned synchronously, while project ids load in the background and reapply
        // the filters when they finish.
        ReloadInstalledNames();
        // Загружаем project_id установленных из индекса — это точная привязка (в т.ч. для файлов, вынесенных на другой диск).
        _ = LoadInstalledProjectIdsAsync();

        // The first request runs only once the window is shown, so the constructor never waits on
        // the network.
        Opened += async (_, _) => await PerformSearchAsync(reset: true);
    }

    /// <summary>
    /// Looks up a theme resource by key and casts it; a missing key is not handled here.
    /// </summary>
    private IBrush Brush(string key) => (IBrush)this.FindResource(key)!;

    /// <summary>
    /// Hides or shows every child of the Grid that holds LoadersPanel; nothing changes if that
    /// parent is not a Grid.
    /// </summary>
    private void UpdateLoadersPanelVisibility()
    {
        var isMod = CurrentProjectType() == "mod";
        if (LoadersPanel.Parent is Grid g)
        {
            // Заголовок и сам LoadersPanel лежат в одном Grid — прячем обоих.
            foreach (var c in g.Children)
            {
                if (c is Control ctrl)
                    ctrl.IsVisible = isMod;
            }
        }
    }

    /// <summary>
    /// Falls back to "mod" when nothing is selected or the Tag is not a string.
    /// </summary>
    private string CurrentProjectType() =>
        (CmbType.SelectedItem as ComboBoxItem)?.Tag as string ?? "mod";

    /// <summary>
    /// Returns an empty list for non-mod types, so loader checkboxes never narrow resource-pack or
    /// shader searches or the version lookup during install.
    /// </summary>
    private List<string> SelectedLoaders()
    {
        if (CurrentProjectType() != "mod") return new List<string>();
        return LoadersPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
    }

    private List<string> SelectedCategories()
    {
        return CategoriesPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
    }

    /// <summary>
    /// offset=0 → первый запрос (перезаполняем _allHits и список).
    /// offset>0 → догрузка (дописываем новые в конец).
    /// </summary>
    private async Task PerformSearchAsync(bool reset)
    {
        if (_loading) return;
        // A reset drops all loaded rows and both lookup maps, so icon tasks still running for old
        // rows find no slot and stop.
        if (reset)
        {
            _offset = 0;
            _totalHits = 0;
            _hasMore = true;
            _allHits.Clear();
            ResultsPanel.Children.Clear();
            _iconSlots.Clear();
            _installButtons.Clear();
            // The installed folder depends on the selected type, so it and its index are
            // rescanned on every reset.
            ReloadInstalledNames();
            _ = LoadInstalledProjectIdsAsync();
        }
        // A follow-up page request after the last page returns here without touching the network.
        if (!_hasMore && !reset) return;
        _loading = true;
        LblStatus.Text = "Поиск…";

        try
        {
            var query = TxtQuery.Text?.Trim() ?? "";
            var projectType = CurrentProjectType();
            // At most one game version is sent, and only when the box is not blank.
            var gameVersions = !string.IsNullOrWhiteSpace(TxtGameVersion.Text)
                ? new List<string>{TxtGameVersion.Text.Trim()}
                : new List<string>();
            var loaders = SelectedLoaders();
            var categories = SelectedCategories();

            // В Modrinth поля client_side/server_side — фасет (массив), просто строка
            // не сработает. Маппим ComboBox в "required".
            string? clientRequired = null;
            string? serverRequired = null;
            var sideTag = (CmbSide.SelectedItem as ComboBoxItem)?.Tag as string;
            if (sideTag == "client") clientRequired = "required";
            else if (sideTag == "server") serverRequired = "required";

            // The request cannot be cancelled; the window waits for it while _loading blocks any
            // other page request.
            var result = await ModrinthService.SearchAsync(
                query,
                projectType,
                gameVersions,
                loaders,
                categories,
                clientRequired,
                serverRequired,
                PageSize,
                _offset,
                CancellationToken.None);

            _totalHits = result.TotalHits;

            foreach (var hit in result.Hits)
            {
                _allHits.Add(hit);
                AddResultRow(hit);
            }
            // Example: with 45 total hits, pages of 20, 20 and 5 leave _offset at 45 and _hasMore
            // false; an empty page also stops paging even if the total says more.
            _offset += result.Hits.Count;
            _hasMore = _offset < _totalHits && result.Hits.Count > 0;

            // Runs over every row, not only the new ones, and replaces the "searching" text with
            // the count line.
            ApplyLocalFilters();

            // Иконки — фоном, UI-поток освободится.
            foreach (var hit in result.Hits)
            {
                // Not awaited, so rows appear before their icons do.
                _ = LoadIconForHitAsync(hit);
            }
        }
        catch (Exception ex)
        {
            // Rows already shown stay, and _offset is unchanged, so the next scroll near the
            // bottom retries the same page.
            LblStatus.Text = "Ошибка: " + ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private void UpdateStatus()
    {
        // Counts only visible rows; example: 20 loaded with 3 hidden as installed shows 17 of the
        // total, loaded 20.
        var showing = ResultsPanel.Children.OfType<Control>().Count(c => c.IsVisible);
        LblStatus.Text = $"Показано {showing} из {_totalHits} (загружено {_offset})";
    }

    private void AddResultRow(ModrinthHit hit)
    {
        // Columns: fixed 48 px icon, text that takes the remaining width, and an auto-sized
        // button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*,Auto") };

        // Иконка 48x48 с закруглениями.
        var icon = new Image { Stretch = Stretch.UniformToFill };
        var iconBorder = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Background = Brush("Card"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon,
        };
        Grid.SetColumn(iconBorder, 0);
        grid.Children.Add(iconBorder);
        // Keyed by ProjectId; a later row with the same id replaces the earlier entry here and in
        // _installButtons.
        _iconSlots[hit.ProjectId] = icon;

        // Мгновенный кэш-хит — если уже скачана.
        var cached = ModrinthService.GetCachedIcon(hit.IconUrl);
        // An icon that is already cached is shown immediately; if decoding fails the slot stays
        // empty until the background load tries again.
        if (cached != null)
        {
            try { icon.Source = new Bitmap(cached); } catch { /* ignore */ }
        }

        // Текст и описание.
        var infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        infoStack.Children.Add(new TextBlock
        {
            Text = hit.Title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
        });
        infoStack.Children.Add(new TextBlock
        {
            Text = hit.Description,
            Classes = { "subtext" },
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 36,
        });
        var meta = $"Автор: {hit.Author}  ·  Загрузок: {hit.Downloads:N0}";
        // At most four categories are listed.
        if (hit.Categories.Count > 0) meta += "  ·  " + string.Join(", ", hit.Categories.Take(4));
        infoStack.Children.Add(new TextBlock
        {
            Text = meta,
            Classes = {"subtext"},
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
        });
        Grid.SetColumn(infoStack, 1);
        grid.Children.Add(infoStack);

        // Кнопка установки.
        var installBtn = new Button
        {
            Content = "Установить",
            Classes = { "primary" },
            VerticalAlignment = VerticalAlignment.Center,
            Tag = hit,
        };
        installBtn.Click += BtnInstall_Click;
        Grid.SetColumn(installBtn, 2);
        grid.Children.Add(installBtn);
        _installButtons[hit.ProjectId] = installBtn;

        // ApplyLocalFilters finds each row's hit through this Tag.
        var border = new Border
        {
            Child = grid,
            Classes = {"result-row"},
            Tag = hit,
            Margin = new Thickness(0, 0, 0, 6),
        };
        ResultsPanel.Children.Add(border);
    }

    private async Task LoadIconForHitAsync(ModrinthHit hit)
    {
        // Stops when there is no icon URL or the slot was removed by a reset before this task ran.
        if (string.IsNullOrWhiteSpace(hit.IconUrl)) return;
        if (!_iconSlots.TryGetValue(hit.ProjectId, out var img)) return;
        var path = await ModrinthService.EnsureIconCachedAsync(hit.IconUrl);
        // A null path leaves the icon blank.
        if (path == null) return;
        // Подставляем на UI-потоке.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            try { img.Source = new Bitmap(path); } catch { /* ignore */ }
        });
    }

    /// <summary>
    /// Пересобирает нормализованные имена файлов в папке выбранного типа (без «.disabled» и расширения).
    /// </summary>
    private void ReloadInstalledNames()
    {
        // Replaces the set rather than clearing it, so a failed scan leaves it empty.
        _installedNormalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var subdir = SubdirForType(CurrentProjectType());
            var dir = Path.Combine(_instDir, subdir);
            if (!Directory.Exists(dir))
            {
                LogService.Log("[Modrinth] ReloadInstalledNames: папки нет " + dir);
                return;
            }
            var count = 0;
            foreach (var fi in new DirectoryInfo(dir).EnumerateFiles())
            {
                var name = fi.Name;
                // Example: "Sodium-0.5.8+mc1.20.1.jar.disabled" loses ".disabled", then ".jar",
                // and normalizes to "sodium058mc1201".
                if (name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - ".disabled".Length);
                var dot = name.LastIndexOf('.');
                // dot > 0 leaves a name that starts with its only dot, such as ".hidden",
                // unstripped.
                if (dot > 0) name = name.Substring(0, dot);
                var norm = Normalize(name);
                // Names with no letters or digits are skipped.
                if (norm.Length > 0)
                {
                    _installedNormalized.Add(norm);
                    count++;
                }
            }
            LogService.Log($"[Modrinth] ReloadInstalledNames: {count} имён в {dir}");
        }
        catch (Exception ex)
        {
            LogService.Log("[Modrinth] ReloadInstalledNames: " + ex.Message);
        }
    }

    /// <summary>
    /// Подтягивает project_id установленных из индекса .ixtebex_mods_index.json в папке выбранного типа.
    /// Это точный признак «установлен». Не блокирует UI: пересчёт фильтра выполняется по завершении.
    /// </summary>
    private async Task LoadInstalledProjectIdsAsync()
    {
        try
        {
            var subdir = SubdirForType(CurrentProjectType());
            var dir = Path.Combine(_instDir, subdir);
            // Clears the shared set in place, unlike ReloadInstalledNames, which swaps in a new
            // one.
            _installedProjectIds.Clear();
            // With no folder the set stays empty and the filters are not reapplied from here.
            if (!Directory.Exists(dir)) return;
            var snap = await InstalledModsIndex.LoadAsync(dir);
            foreach (var info in snap.Values)
            {
                if (!string.IsNullOrEmpty(info.ProjectId)) _installedProjectIds.Add(info.ProjectId);
            }
            LogService.Log($"[Modrinth] project_id из индекса: {_installedProjectIds.Count}");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Only reapplies when rows exist; otherwise the next search's own
                // ApplyLocalFilters uses the loaded ids.
                if (ResultsPanel.Children.Count > 0) ApplyLocalFilters();
            });
        }
        catch (Exception ex)
        {
            LogService.Log("[Modrinth] LoadInstalledProjectIds: " + ex.Message);
        }
    }

    /// <summary>
    /// Снижает имя до [a-z0-9] — игнорирует версию, скобки «[fabric]», «-forge-1.21.1-…».
    /// </summary>
    private static string Normalize(string s)
    {
        // Keeps any Unicode letter or digit, lowercased invariantly; example: "[Fabric] Mod-1.2"
        // becomes "fabricmod12".
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private bool IsInstalled(ModrinthHit hit)
    {
        // An exact project id from the index wins before any name matching.
        if (!string.IsNullOrEmpty(hit.ProjectId) && _installedProjectIds.Contains(hit.ProjectId)) return true;
        // Fallback: the hit counts as installed when any normalized file name contains its
        // normalized slug, e.g. slug "sodium" matches "sodium058mc1201".
        var projectNorm = Normalize(hit.Slug);
        // An empty slug never matches by name.
        if (projectNorm.Length == 0) return false;
        foreach (var name in _installedNormalized)
        {
            // Имя файла должно включать slug.
            if (name.Contains(projectNorm, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Применяет локальные фильтры к уже загруженным строкам без перезапроса.
    /// Пересчитывает видимость уже в ResultsPanel и обновляет кнопку установки.
    /// </summary>
    private void ApplyLocalFilters()
    {
        var hideInstalled = ChkHideInstalled.IsChecked == true;
        foreach (var c in ResultsPanel.Children.OfType<Border>())
        {
            if (c.Tag is not ModrinthHit hit) continue;
            var installed = IsInstalled(hit);
            // Installed rows are hidden only while the checkbox is ticked; otherwise they stay
            // visible but dimmed.
            c.IsVisible = !(hideInstalled && installed);
            // Визуально дополнительно выделим установленные — мутнее и с неактивной кнопкой.
            c.Opacity = installed ? 0.45 : 1.0;
            // Buttons are re-enabled too, so a row that is no longer detected as installed becomes
            // installable again.
            if (_installButtons.TryGetValue(hit.ProjectId, out var btn))
            {
                if (installed)
                {
                    btn.Content = "Установлено";
                    btn.IsEnabled = false;
                }
                else
                {
                    btn.Content = "Установить";
                    btn.IsEnabled = true;
                }
            }
        }
        UpdateStatus();
    }

    private async void BtnInstall_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ModrinthHit hit) return;
        // Disabled first so repeated clicks are ignored while the lookup and download run.
        btn.IsEnabled = false;
        btn.Content = "Загрузка…";
        var type = CurrentProjectType();
        // С заблокированными модами скачивание мода поставило бы дубликат поверх существующего —
        // для мода кнопка только «Просмотр».
        if (_modsLocked && type == "mod")
        {
            btn.Content = "Только просмотр";
            btn.IsEnabled = true;
            return;
        }
        try
        {
            var gameVersions = !string.IsNullOrWhiteSpace(TxtGameVersion.Text)
                ? new List<string>{TxtGameVersion.Text.Trim()}
                : new List<string>();
            var loaders = SelectedLoaders();
            // Passes the first game version and the first checked loader, or null for each when
            // none is set.
            var versions = await ModrinthService.GetProjectVersionsAsync(
                hit.ProjectId,
                gameVersions.Count > 0 ? gameVersions[0] : null,
                loaders.FirstOrDefault());
            if (versions.Count == 0)
            {
                btn.Content = "Нет версий";
                btn.IsEnabled = true;
                return;
            }
            // Берём последнюю по дате.
            var version = versions.OrderByDescending(v => v.DatePublished).FirstOrDefault(v => v.Files.Any(f => f.Primary)) ?? versions.First();
            // Takes the primary file, else the first file; a version with no files throws here and
            // the row shows the error text.
            var file = version.Files.FirstOrDefault(f => f.Primary) ?? version.Files.First();

            var subdir = SubdirForType(type);
            var destDir = Path.Combine(_instDir, subdir);
            Directory.CreateDirectory(destDir);
            // The file name from the response is resolved against the full folder path, and names
            // that resolve to the folder itself, its parent or anywhere outside it throw; example:
            // "../x.jar" gives a relative path starting with ".." and is rejected.
            var destRoot = Path.GetFullPath(destDir);
            var destPath = Path.GetFullPath(Path.Combine(destRoot, file.Filename));
            var relPath = Path.GetRelativePath(destRoot, destPath);
            if (relPath == "." || relPath == ".." ||
                relPath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                relPath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) ||
                Path.IsPathRooted(relPath))
            {
                throw new InvalidOperationException("Недопустимое имя файла: " + file.Filename);
            }
            await ModrinthService.DownloadFileAsync(file, destPath);

            // Пишем в индекс — чтобы установленный файл точно привязывался к project_id.
            try
            {
                var fi = new FileInfo(destPath);
                // Uses the sha512 from the response when present, otherwise hashes the downloaded
                // file.
                var sha512 = file.Hashes.TryGetValue("sha512", out var h) ? h : await HashUtil.ComputeAsync(destPath, "sha512");
                ModrinthProject? proj = null;
                // Project metadata is optional; any failure leaves proj null and the record is
                // written without it.
                try { (await ModrinthService.GetProjectsAsync(new[] { hit.ProjectId })).TryGetValue(hit.ProjectId, out proj); } catch { }
                await InstalledModsIndex.RecordAsync(destDir, file.Filename, fi.Length, fi.LastWriteTimeUtc.Ticks, sha512, version, proj);
            }
            catch (Exception ex) { LogService.Log("[Modrinth] index record: " + ex.Message); }

            // ApplyLocalFilters below replaces this text with the installed label, because the id
            // is added to _installedProjectIds first; the button stays disabled.
            btn.Content = "Установлен";
            // Локально добавим имя в «installed», чтобы при включённом флаге
            // повторный скан/перезапрос не привёл к повторному показу.
            ReloadInstalledNames();
            _installedProjectIds.Add(hit.ProjectId);
            ApplyLocalFilters();
        }
        catch (Exception ex)
        {
            // Re-enabled so the user can retry.
            btn.Content = "Ошибка";
            btn.IsEnabled = true;
            LogService.Log("[Modrinth] install " + hit.Title + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Any type other than the two listed, including "mod", maps to "mods".
    /// </summary>
    private static string SubdirForType(string projectType) => projectType switch
    {
        "resourcepack" => "resourcepacks",
        "shader" => "shaderpacks",
        _ => "mods",
    };

    /// <summary>
    /// Starts a fresh search from offset 0 with the current query and filters.
    /// </summary>
    private async void BtnSearch_Click(object? sender, RoutedEventArgs e)
    {
        await PerformSearchAsync(reset: true);
    }

    /// <summary>
    /// Same reset search as the search button, using the current filter values.
    /// </summary>
    private async void BtnApplyFilters_Click(object? sender, RoutedEventArgs e)
    {
        await PerformSearchAsync(reset: true);
    }

    /// <summary>
    /// Restores the constructor defaults for version, loaders, categories and side; the type
    /// selection and query text are kept.
    /// </summary>
    private async void BtnResetFilters_Click(object? sender, RoutedEventArgs e)
    {
        TxtGameVersion.Text = _defaultGameVersion ?? "";
        foreach (var c in LoadersPanel.Children.OfType<CheckBox>())
            c.IsChecked = !string.IsNullOrEmpty(_defaultLoader) &&
                          string.Equals(_defaultLoader, (string)c.Tag!, StringComparison.OrdinalIgnoreCase);
        foreach (var c in CategoriesPanel.Children.OfType<CheckBox>())
            c.IsChecked = false;
        CmbSide.SelectedIndex = 0;
        ChkHideInstalled.IsChecked = false;
        await PerformSearchAsync(reset: true);
    }

    private async void ResultsScroll_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_loading || !_hasMore) return;
        var sv = ResultsScroll;
        // Extent and viewport are zero before layout, so no page is requested then.
        if (sv.Extent.Height <= 0 || sv.Viewport.Height <= 0) return;
        // Example: extent 2000, viewport 600, offset 1250 leaves 150 px, under the 200 px
        // threshold, so the next page loads.
        var remaining = sv.Extent.Height - (sv.Offset.Y + sv.Viewport.Height);
        if (remaining < 200)
        {
            await PerformSearchAsync(reset: false);
        }
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Dragging starts only with the left button, and an exception from BeginMoveDrag is
        // swallowed.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            try { BeginMoveDrag(e); } catch { }
        }
    }

    private void BtnMinimize_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void BtnClose_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
