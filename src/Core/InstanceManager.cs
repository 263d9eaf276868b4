/*
 * Prepares a server profile's own folder for launch. It installs the base game version, installs
 * NeoForge into its shared folder when the profile uses a loader and no profile json exists yet,
 * makes the mods folder match a remote manifest, and records the server in servers.dat. Steps run
 * in that order, and an exception stops the rest. Progress is reported as (index, total, message).
 */
using System.Text.Json;

namespace IxteBex.Core;

/// <summary>Папки серверных профилей и их подготовка к запуску.</summary>
public static class InstanceManager
{
    /// <summary>Своя игровая папка профиля в папке лаунчера.</summary>
    public static string GetDir(string key) => Path.Combine(Constants.LauncherDir, "instances", key);

    /// <summary>
    /// Готовит серверный профиль: версия игры, NeoForge (если нужен и ещё не стоит), моды по
    /// манифесту модпака и запись сервера в servers.dat.
    /// </summary>
    public static async Task PrepareAsync(string key, Action<int, int, string>? onProgress, Action<string>? logger,
        CancellationToken ct = default)
    {
        // Reports progress and also writes the message to the logger. The game install below
        // receives only the progress callback, plus the logger separately.
        void P(int i, int t, string m) { onProgress?.Invoke(i, t, m); logger?.Invoke(m); }

        var (profile, mc, usesLoader) = Profiles.Resolve(key);
        var dir = GetDir(key);
        Directory.CreateDirectory(dir);

        P(0, 1, $"Установка Minecraft {mc}…");
        await VersionInstaller.InstallAsync(mc, (i, t, m) => onProgress?.Invoke(i, t, m), logger, force: false, ct);

        // The loader install is skipped once a NeoForge profile json for this game version exists,
        // so later preparations reuse it. The LocalInstance built here only carries the key,
        // version and loader name to the installer.
        if (usesLoader && NeoForgeService.FindProfileJson(mc) == null)
        {
            var nfDir = NeoForgeService.InstallDir(mc);
            Directory.CreateDirectory(nfDir);
            LocalInstanceService.EnsureLauncherProfiles(nfDir);
            await LocalInstanceService.InstallNeoForgeClientAsync(new LocalInstance { Id = key, DisplayName = key, Mc = mc, Loader = "neoforge" },
                nfDir, P, logger, ct);
        }

        // Without a manifest address the mods folder is left untouched.
        if (!string.IsNullOrWhiteSpace(profile.Modpack?.ManifestUrl))
            await SyncModsAsync(profile.Modpack.ManifestUrl, Path.Combine(dir, "mods"), P, ct);

        // A missing server address is passed as an empty string.
        ServersDat.EnsureEntry(dir, Profiles.DisplayName(key), profile.ServerAddress ?? "");
        P(1, 1, $"Профиль «{Profiles.DisplayName(key)}» готов");
    }

    /// <summary>Папка mods = манифест: недостающие и изменённые файлы скачиваются, лишние .jar удаляются.</summary>
    private static async Task SyncModsAsync(string manifestUrl, string modsDir, Action<int, int, string> P, CancellationToken ct)
    {
        // A manifest that deserializes to null is treated as empty, so the cleanup below then
        // removes every .jar in the folder.
        var manifest = JsonSerializer.Deserialize<RemoteManifest>(await Http.GetStringAsync(manifestUrl, ct), Json.CaseInsensitive) ?? new();
        Directory.CreateDirectory(modsDir);
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        foreach (var mod in manifest.Mods)
        {
            P(i++, manifest.Mods.Count, "Моды: " + mod.Filename);
            // Names must be bare file names. "a.jar" passes, while "sub/a.jar" or "../a.jar"
            // differ from their GetFileName result and abort the whole sync, as does an empty
            // name.
            if (Path.GetFileName(mod.Filename) != mod.Filename || mod.Filename.Length == 0)
                throw new Exception("Недопустимое имя файла в манифесте: " + mod.Filename);
            listed.Add(mod.Filename);
            var dest = Path.Combine(modsDir, mod.Filename);
            // An existing file is kept only if its SHA-512 matches, compared case-insensitively.
            // An entry without a hash never matches, so its file is downloaded every time.
            if (File.Exists(dest) && string.Equals(await HashUtil.ComputeAsync(dest, "sha512", ct), mod.Sha512, StringComparison.OrdinalIgnoreCase))
                continue;
            // A direct "url" wins. Otherwise a Modrinth-sourced entry is resolved by version id,
            // taking the primary file or else the first file. Any other entry throws.
            if (!string.IsNullOrEmpty(mod.ModrinthUrl))
                await Downloader.DownloadAsync(mod.ModrinthUrl, dest, null, ct, mod.Filename);
            else if (mod.Source == "modrinth" && await ModrinthService.GetVersionAsync(mod.ModrinthVersionId ?? "", ct) is { } v
                     && (v.Files.FirstOrDefault(f => f.Primary) ?? v.Files.FirstOrDefault()) is { } file)
                await ModrinthService.DownloadFileAsync(file, dest, null, ct);
            else
                throw new Exception("Нет адреса для " + mod.Filename);
            // After a download the hash is checked only when the manifest provides one.
            if (!string.IsNullOrEmpty(mod.Sha512) && !string.Equals(await HashUtil.ComputeAsync(dest, "sha512", ct), mod.Sha512, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Хеш не совпал после скачивания: " + mod.Filename);
        }
        // Cleanup runs after all downloads. Only .jar files whose names were not listed are
        // removed, matched case-insensitively, and other file types stay.
        foreach (var jar in Directory.EnumerateFiles(modsDir, "*.jar"))
            if (!listed.Contains(Path.GetFileName(jar)))
            {
                File.Delete(jar);
                P(i, manifest.Mods.Count, "Моды: удалён " + Path.GetFileName(jar));
            }
    }
}
