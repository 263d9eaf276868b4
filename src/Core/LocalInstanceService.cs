/*
 * Stores the list of local game instances in a JSON file under the launcher folder and installs
 * those instances. Every change reads the whole list, edits it, and writes the whole file back.
 * InstallAsync saves the state "installing" before any work and saves "installed" only after
 * vanilla and the loader installer succeed, so GetInterrupted can find runs that never finished.
 * The loader installers run as Java child processes. FindVersionJson finds the version JSON, and
 * LoadAll also uses it to infer the state of records that lack a valid one.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxteBex.Core;

/// <summary>Хранилище локальных сборок — <c>local-profiles.json</c> в папке лаунчера.</summary>
public static class LocalInstanceService
{
    /// <summary>
    /// Recomputed from Constants.LauncherDir on each access.
    /// </summary>
    private static string StorePath => Path.Combine(Constants.LauncherDir, "local-profiles.json");

    /// <summary>
    /// Все сборки. Нечитаемый файл даёт пустой список, а с <paramref name="forWrite"/> — исключение,
    /// чтобы следующее сохранение не затёрло остальные сборки.
    /// </summary>
    public static List<LocalInstance> LoadAll(bool forWrite = false)
    {
        try
        {
            // A missing file is the normal first-run case, so it returns an empty list without
            // logging.
            if (!File.Exists(StorePath)) return new List<LocalInstance>();
            // A JSON literal null also yields an empty list. Any InstallState other than the three
            // known values is inferred from disk by the loop below. That inferred value is written
            // back only by the next save.
            var list = JsonSerializer.Deserialize<List<LocalInstance>>(File.ReadAllText(StorePath), Json.CaseInsensitive) ?? new();
            // Старые записи без InstallState → выводим состояние из наличия версии.
            foreach (var i in list)
                if (string.IsNullOrWhiteSpace(i.InstallState) || (i.InstallState != "not_installed"
                        && i.InstallState != "installing" && i.InstallState != "installed"))
                    i.InstallState = FindVersionJson(i) != null ? "installed" : "not_installed";
            return list;
        }
        catch (Exception e)
        {
            LogService.Log("[Local] Не удалось прочитать " + StorePath + ": " + e.Message);
            // Upsert and Delete pass forWrite, so a corrupt file aborts them instead of being
            // overwritten by an empty or partial list.
            if (forWrite) throw;
            return new List<LocalInstance>();
        }
    }

    public static void SaveAll(List<LocalInstance> instances)
    {
        try
        {
            // Creates the launcher folder in case nothing has been written there yet. The next
            // line replaces the whole file.
            Directory.CreateDirectory(Constants.LauncherDir);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(instances, Json.Indented));
        }
        catch (Exception e)
        {
            LogService.Log("[Local] Не удалось сохранить " + StorePath + ": " + e.Message);
            // Rethrows after logging so callers of Upsert, Delete and SetState see that nothing
            // was persisted.
            throw;
        }
    }

    /// <summary>Найдена по id; <c>null</c> — нет такой.</summary>
    public static LocalInstance? Get(string id) =>
        LoadAll().FirstOrDefault(i => i.Id == id);

    /// <summary>Ставит состояние и сразу сохраняет.</summary>
    public static void SetState(LocalInstance instance, string state)
    {
        // Mutates the caller's object, then Upsert reloads the list from disk and stores this
        // object whole. Any other in-memory edits to it are saved too.
        instance.InstallState = state;
        Upsert(instance);
    }

    /// <summary>Сборки, у которых установка не дошла до конца — тот самый кейс «Minecraft закрылся при установке».</summary>
    public static List<LocalInstance> GetInterrupted() =>
        LoadAll().Where(i => i.IsInstalling).ToList();

    /// <summary>Добавляет или заменяет сборку с тем же id.</summary>
    public static void Upsert(LocalInstance instance)
    {
        var list = LoadAll(forWrite: true);
        var idx = list.FindIndex(i => i.Id == instance.Id);
        // An existing record keeps its position in the list, and a new one is appended at the end.
        if (idx >= 0) list[idx] = instance;
        else list.Add(instance);
        SaveAll(list);
    }

    /// <summary>Удаляет сборку из списка. С <paramref name="deleteFiles"/> ещё и папку с файлами.</summary>
    public static void Delete(string id, bool deleteFiles)
    {
        var list = LoadAll(forWrite: true);
        // Removes every record with this id. An unknown id just rewrites the list unchanged.
        list.RemoveAll(i => i.Id == id);
        SaveAll(list);
        // Also drops the per-profile settings stored under this instance's key.
        ProfileSettingsService.Remove(ProfileSettingsService.LocalKey(id));

        // The record is already gone here. A failure to delete the folder is only logged, so the
        // files can outlive the record.
        if (deleteFiles)
        {
            var dir = LocalInstance.Dir(id);
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                LogService.Log("[Local] Удалена папка сборки " + id);
            }
            catch (Exception e) { LogService.Log("[Local] Не удалось удалить " + dir + ": " + e.Message); }
        }
    }

    /// <summary>id для новой сборки по отображаемому имени — только буквы, цифры, '-' и '_', уникальный.</summary>
    public static string MakeId(string displayName)
    {
        // Other characters become '-' and only the ends are trimmed. For example, "My Pack!" gives
        // "my-pack-" and then "my-pack", while "a  b" gives "a--b". Non-Latin letters pass because
        // char.IsLetterOrDigit accepts them.
        var slug = new string(displayName.ToLowerInvariant().Select(
            c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray()).Trim('-');
        // A name made only of symbols, or an empty name, falls back to "instance".
        if (string.IsNullOrEmpty(slug)) slug = "instance";

        // Ids are compared ignoring case, so "Pack" counts as taken when "pack" exists.
        var taken = LoadAll().Select(i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(slug)) return slug;
        // Tries "slug-2" through "slug-999".
        for (var n = 2; n < 1000; n++)
        {
            var candidate = $"{slug}-{n}";
            if (!taken.Contains(candidate)) return candidate;
        }
        // Keeps the first 16 characters of slug, '-' and a 32-hex Guid. For example, "pack" gives
        // "pack-" followed by 11 hex characters.
        return $"{slug}-{Guid.NewGuid():N}"[..16];
    }

    /// <summary>Ставит сборку: vanilla + загрузчик (Fabric / NeoForge) в отдельную папку.</summary>
    public static async Task InstallAsync(LocalInstance inst, Action<int, int, string>? onProgress,
        Action<string>? logger, CancellationToken ct = default)
    {
        // Sends each message to both the progress callback and the logger.
        void P(int i, int t, string m) { onProgress?.Invoke(i, t, m); logger?.Invoke(m); }

        // Persisted before any work, so a crash or cancellation leaves the record in "installing".
        SetState(inst, "installing");
        var dir = LocalInstance.Dir(inst.Id);
        Directory.CreateDirectory(dir);
        // Creates the usual game subfolders up front, before any installer runs.
        foreach (var d in new[] { "mods", "saves", "config", "resourcepacks", "shaderpacks", "logs", "screenshots", "crash-reports" })
            Directory.CreateDirectory(Path.Combine(dir, d));
        EnsureLauncherProfiles(dir);

        P(0, 1, $"Установка Minecraft {inst.Mc}…");
        // Vanilla progress goes only to onProgress, not to the logger. The files go into the
        // shared versions folder, where FindVersionJson looks for vanilla.
        await VersionInstaller.InstallAsync(inst.Mc, (i, t, m) => onProgress?.Invoke(i, t, m), logger, force: false, ct);

        // Loader is compared case-sensitively. Any other value is treated as vanilla.
        if (inst.Loader == "fabric") await InstallFabricAsync(inst, dir, P, logger, ct);
        else if (inst.Loader == "neoforge") await InstallNeoForgeClientAsync(inst, dir, P, logger, ct);
        else inst.LoaderVersion = "";  // vanilla — на случай смены типа сборки при правке

        // Reached only if nothing threw. On failure or cancellation the saved state stays
        // "installing".
        SetState(inst, "installed");
        P(1, 1, $"Сборка «{inst.DisplayName}» готова");
    }

    /// <summary>Минимальный <c>launcher_profiles.json</c> — без него установщики падают с «Unable to find launcher_profiles».</summary>
    internal static void EnsureLauncherProfiles(string dir)
    {
        var file = Path.Combine(dir, "launcher_profiles.json");
        // An existing file is left untouched. A write failure is ignored.
        if (File.Exists(file)) return;
        try
        {
            File.WriteAllText(file, "{\n  \"profiles\": {},\n  \"settings\": {},\n  \"version\": 3\n}");
        }
        catch { /* не критично: некоторые установщики его сами создают */ }
    }

    /// <summary>Скачивает fabric-installer и ставит Fabric в папку сборки.</summary>
    private static async Task InstallFabricAsync(LocalInstance inst, string dir, Action<int, int, string> P,
        Action<string>? logger, CancellationToken ct)
    {
        // Список загрузчиков для версии
        P(0, 1, "Fabric: определение версии загрузчика…");
        // Each array entry has "loader" and "installer" objects. Invalid JSON throws in Parse, and
        // a null or empty array throws here.
        var loaders = JsonNode.Parse(await Http.GetStringAsync($"https://meta.fabricmc.net/v2/versions/loader/{inst.Mc}", ct))?.AsArray();
        if (loaders == null || loaders.Count == 0) throw new Exception($"Fabric: нет загрузчиков для {inst.Mc}");
        // Версия не выбрана — берём первый (обычно стабильный)
        var loaderVersion = inst.LoaderVersion;
        // Uses the user-chosen loader version if set. Otherwise it takes the first entry's loader
        // version.
        if (string.IsNullOrWhiteSpace(loaderVersion))
            loaderVersion = loaders[0]!["loader"]!["version"]!.GetValue<string>();

        // Версия установщика — из той же записи, иначе 1.0.0
        var installerVer = loaders[0]!["installer"]?["version"]?.GetValue<string>() ?? "1.0.0";

        // The installer version always comes from the first entry, even when the loader version
        // was chosen by the user.
        P(0, 1, $"Fabric {loaderVersion}: скачивание установщика…");
        var installerUrl = $"https://maven.fabricmc.net/net/fabricmc/fabric-installer/{installerVer}/fabric-installer-{installerVer}.jar";
        var cacheDir = Path.Combine(Constants.LauncherDir, "cache", "fabric");
        Directory.CreateDirectory(cacheDir);
        // Cached by installer version and shared by all instances, so the download happens only
        // when the file is missing.
        var installerPath = Path.Combine(cacheDir, $"fabric-installer-{installerVer}.jar");
        if (!File.Exists(installerPath))
            await Downloader.DownloadAsync(installerUrl, installerPath, null, ct, $"Fabric {loaderVersion}");

        P(0, 1, $"Fabric {loaderVersion}: установка…");
        // Prefers Java 21 and falls back to 17.
        var java = JavaService.FindLocalJava(21) ?? JavaService.FindLocalJava(17)
                 ?? throw new Exception("Fabric: не найдена Java 17 или 21");
        var psi = new ProcessStartInfo
        {
            FileName = java,
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        // ArgumentList passes each item as one argument, so paths containing spaces stay intact.
        psi.ArgumentList.Add("-jar");
        psi.ArgumentList.Add(installerPath);
        psi.ArgumentList.Add("client");
        psi.ArgumentList.Add("-dir");
        psi.ArgumentList.Add(dir);
        psi.ArgumentList.Add("-mcversion");
        psi.ArgumentList.Add(inst.Mc);
        psi.ArgumentList.Add("-loader");
        psi.ArgumentList.Add(loaderVersion);
        psi.ArgumentList.Add("-noprofile");

        using var proc = Process.Start(psi) ?? throw new Exception("Не удалось запустить Fabric installer");
        // Both streams are read before waiting, so a full output pipe cannot stall the child
        // process.
        var so = proc.StandardOutput.ReadToEndAsync();
        var se = proc.StandardError.ReadToEndAsync();
        try { await proc.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { proc.Kill(entireProcessTree: true); throw; }
        if (logger != null)
        {
            // Output is logged only after exit. TrimEnd removes the trailing '\r' of Windows line
            // endings.
            foreach (var line in (await so).Split('\n')) logger("[fabric] " + line.TrimEnd());
            foreach (var line in (await se).Split('\n')) logger("[fabric:err] " + line.TrimEnd());
        }
        if (proc.ExitCode != 0) throw new Exception($"Fabric installer завершился с кодом {proc.ExitCode}");
        // LoaderVersion is recorded only after a zero exit code.
        inst.LoaderVersion = loaderVersion;
        P(1, 1, $"Fabric {loaderVersion}: установлен");
    }

    /// <summary>
    /// Скачивает NeoForge installer и ставит клиент.
    /// </summary>
    internal static async Task InstallNeoForgeClientAsync(LocalInstance inst, string dir, Action<int, int, string> P,
        Action<string>? logger, CancellationToken ct)
    {
        // Only two Minecraft versions are mapped. For example, "1.21.1" gives the prefix "21.1.",
        // and any other version throws before any network call.
        var prefix = inst.Mc switch
        {
            "1.21.1" => "21.1.",
            "1.21"   => "21.0.",
            _ => throw new Exception("NeoForge: не знаю префикс для MC " + inst.Mc),
        };

        P(0, 1, "NeoForge: определение версии…");
        string nfVersion;
        try
        {
            nfVersion = await NeoForgeService.LatestReleaseAsync(prefix, ct);
        }
        catch (Exception ex)
        {
            // Keeps only the message of the failure, not the exception object itself.
            throw new Exception(
                $"NeoForge: не удалось получить версию с префиксом {prefix}.\n" +
                $"Ни один источник не ответил: {ex.Message}");
        }

        // Скачиваем официальный NeoForge installer с Maven NeoForged
        var installerUrl = $"https://maven.neoforged.net/releases/net/neoforged/neoforge/{nfVersion}/neoforge-{nfVersion}-installer.jar";
        var cacheDir = Path.Combine(Constants.LauncherDir, "cache", "neoforge");
        Directory.CreateDirectory(cacheDir);
        // Cached per NeoForge version and downloaded only when missing.
        var installerPath = Path.Combine(cacheDir, $"neoforge-{nfVersion}-installer.jar");
        if (!File.Exists(installerPath))
        {
            P(0, 1, $"NeoForge {nfVersion}: скачивание установщика…");
            await Downloader.DownloadAsync(installerUrl, installerPath, null, ct, $"NeoForge {nfVersion}");
        }

        P(0, 1, $"NeoForge {nfVersion}: установка клиента…");
        // NeoForge requires Java 21, with no fallback to 17.
        var java = JavaService.FindLocalJava(21) ?? throw new Exception("NeoForge: не найдена Java 21");
        // Both the working directory and the --installClient target are set to the instance
        // folder.
        var psi = new ProcessStartInfo
        {
            FileName = java,
            WorkingDirectory = dir,
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-jar");
        psi.ArgumentList.Add(installerPath);
        psi.ArgumentList.Add("--installClient");
        psi.ArgumentList.Add(dir);

        using var proc = Process.Start(psi) ?? throw new Exception("Не удалось запустить NeoForge installer");
        var so = proc.StandardOutput.ReadToEndAsync();
        var se = proc.StandardError.ReadToEndAsync();
        // Same waiting, cancellation and logging scheme as the Fabric install.
        try { await proc.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { proc.Kill(entireProcessTree: true); throw; }
        if (logger != null)
        {
            foreach (var line in (await so).Split('\n')) logger("[nf] " + line.TrimEnd());
            foreach (var line in (await se).Split('\n')) logger("[nf:err] " + line.TrimEnd());
        }
        if (proc.ExitCode != 0) throw new Exception($"NeoForge installer завершился с кодом {proc.ExitCode}");
        // Stored only after the installer exits with code 0.
        inst.LoaderVersion = nfVersion;
        P(1, 1, $"NeoForge {nfVersion}: установлен");
    }

    /// <summary>
    /// Returns the JSON path or null. A loader instance with an empty LoaderVersion is also looked
    /// up in the shared vanilla folder.
    /// </summary>
    public static string? FindVersionJson(LocalInstance inst)
    {
        // Ванильная сборка — json в общих versions/
        if (inst.Loader == "vanilla" || string.IsNullOrEmpty(inst.LoaderVersion))
        {
            var vanilla = Path.Combine(Constants.VersionsDir, inst.Mc, inst.Mc + ".json");
            return File.Exists(vanilla) ? vanilla : null;
        }

        // Сборка с модлоадером — в <инстанс>/versions/<загрузчик>-<mc>-<loader>/
        var versionsDir = Path.Combine(LocalInstance.Dir(inst.Id), "versions");
        // An instance that has no versions folder yet is treated as not installed.
        if (!Directory.Exists(versionsDir)) return null;

        // Keeps subfolders whose names contain the loader name, ignoring case.
        var candidates = Directory.EnumerateDirectories(versionsDir)
            .Select(Path.GetFileName)
            .Where(n => !string.IsNullOrEmpty(n))
            .Where(n => n!.Contains(inst.Loader, StringComparison.OrdinalIgnoreCase))
            .Select(n => n!)
            .ToList();

        // Fabric: имя папки "fabric-loader-<ver>-<mc>" → `<mc>` в имени обязательно.
        // Без этого легко подхватить папку другой версии MC
        if (inst.Loader == "fabric" && !string.IsNullOrEmpty(inst.Mc))
        {
            var filtered = candidates
                .Where(n => n.Contains(inst.Mc, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Narrowing is applied only when it leaves at least one folder. Otherwise the broader
            // list stays.
            if (filtered.Count > 0) candidates = filtered;
        }

        if (!string.IsNullOrEmpty(inst.LoaderVersion))
        {
            var match = candidates.Where(n => n.Contains(inst.LoaderVersion!, StringComparison.OrdinalIgnoreCase)).ToList();
            // Same rule: the LoaderVersion filter is dropped if it matches nothing.
            if (match.Count > 0) candidates = match;
        }

        // Longer names are tried first, for example "fabric-loader-0.16.5-1.21" before "fabric".
        foreach (var name in candidates.OrderByDescending(n => n.Length))
        {
            // Prefers "<name>/<name>.json". Failing that, it takes the first JSON file in that
            // folder, and enumeration errors just move on to the next folder.
            var j = Path.Combine(versionsDir, name, name + ".json");
            if (File.Exists(j)) return j;
            try
            {
                var first = Directory.EnumerateFiles(Path.Combine(versionsDir, name), "*.json", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (first != null) return first;
            }
            catch { }
        }
        // No candidate folder held a JSON file.
        return null;
    }
}
