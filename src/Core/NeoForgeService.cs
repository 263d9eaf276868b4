/*
 * Finds and picks loader versions for server profiles, with one install folder per game version
 * under the launcher folder. FindProfileJson scans that folder's versions subfolder on disk.
 * LatestReleaseAsync reads the loader's online Maven metadata instead. Both rank version strings
 * with AppVersion.Compare, newest first.
 */
using System.Xml.Linq;

namespace IxteBex.Core;

/// <summary>NeoForge для серверных профилей: одна общая установка на версию игры.</summary>
public static class NeoForgeService
{
    private const string MetadataUrl = "https://maven.neoforged.net/releases/net/neoforged/neoforge/maven-metadata.xml";

    /// <summary>
    /// Example: mc "1.21.1" gives &lt;LauncherDir&gt;/neoforge/1.21.1.
    /// </summary>
    public static string InstallDir(string mc) => Path.Combine(Constants.LauncherDir, "neoforge", mc);

    /// <summary>json версии NeoForge в папке установки (самый новый), или null.</summary>
    public static string? FindProfileJson(string mc)
    {
        var versions = Path.Combine(InstallDir(mc), "versions");
        if (!Directory.Exists(versions)) return null;
        // A folder counts only if its name contains "neoforge" in any case. The first match,
        // newest first, that has <name>/<name>.json inside wins, so a folder missing its json is
        // passed over.
        return Directory.EnumerateDirectories(versions)
            .Where(d => Path.GetFileName(d).Contains("neoforge", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => Path.GetFileName(d), Comparer<string>.Create(AppVersion.Compare))
            .Select(d => Path.Combine(d, Path.GetFileName(d) + ".json"))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>Самая новая не-бета версия с префиксом (например «21.1.») из maven-metadata.xml NeoForged.</summary>
    public static async Task<string> LatestReleaseAsync(string prefix, CancellationToken ct = default)
    {
        var xml = XDocument.Parse(await Http.GetStringAsync(MetadataUrl, ct));
        // The prefix match is ordinal, so the trailing dot matters: "21.1." accepts "21.1.77" but
        // not "21.10.3". Network and XML errors propagate to the caller.
        return xml.Descendants("version")
                   .Select(v => v.Value.Trim())
                   .Where(v => v.StartsWith(prefix, StringComparison.Ordinal) && !v.Contains("beta", StringComparison.OrdinalIgnoreCase))
                   .OrderByDescending(v => v, Comparer<string>.Create(AppVersion.Compare))
                   .FirstOrDefault()
               ?? throw new Exception($"нет релизов NeoForge с префиксом {prefix}");
    }
}
