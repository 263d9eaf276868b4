/*
 * Finds a java executable of a requested major version. It walks candidate paths in order:
 * JAVA_HOME, each PATH entry, then every subfolder of the usual JVM install roots for the OS. It
 * returns the first existing one whose version matches. The version comes from the JVM's release
 * file when present, and otherwise from running java -version.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace IxteBex.Core;

/// <summary>Поиск установленной Java нужной версии.</summary>
public static class JavaService
{
    /// <summary>Путь к java нужной major-версии: JAVA_HOME, java из PATH, обычные папки JVM; иначе null.</summary>
    public static string? FindLocalJava(int major)
    {
        // Distinct drops repeated paths, so the same java is not probed twice. A candidate that
        // throws while being probed is logged and skipped. A null result means nothing matched.
        foreach (var java in Candidates().Distinct())
        {
            try
            {
                if (File.Exists(java) && MajorOf(java) == major) return java;
            }
            catch (Exception e) { LogService.Log($"[Java] {java}: {e.Message}"); }
        }
        return null;
    }

    private static string Exe => OperatingSystem.IsWindows() ? "java.exe" : "java";

    private static IEnumerable<string> Candidates()
    {
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(home)) yield return Path.Combine(home, "bin", Exe);
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(dir, Exe);
        string[] roots = OperatingSystem.IsWindows()
            ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Java"),
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Eclipse Adoptium")]
            : ["/usr/lib/jvm", "/usr/java", "/opt/java", "/Library/Java/JavaVirtualMachines"];
        foreach (var root in roots.Where(Directory.Exists))
            foreach (var jvm in Directory.EnumerateDirectories(root))
            {
                yield return Path.Combine(jvm, "bin", Exe);
                // Both the flat bin layout and the Contents/Home bundle layout are tried for each
                // JVM folder. Paths that do not exist are filtered out by the File.Exists check in
                // the caller.
                yield return Path.Combine(jvm, "Contents", "Home", "bin", Exe);
            }
    }

    /// <summary>Major-версия по файлу release рядом с bin/, иначе по выводу «java -version».</summary>
    private static int MajorOf(string java)
    {
        // The release file sits two levels above the executable, so for <jvm>/bin/java it is
        // <jvm>/release.
        var release = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(java)!)!, "release");
        string text = File.Exists(release) ? File.ReadAllText(release) : "";
        var m = Regex.Match(text, "JAVA_VERSION=\"([^\"]+)\"");
        if (!m.Success)
        {
            var psi = new ProcessStartInfo(java, "-version") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // The process output is read before waiting, and stderr is included because java
            // -version commonly prints there.
            text = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            m = Regex.Match(text, "version \"([^\"]+)\"");
            // Returns 0 when neither the release file nor the process output yields a quoted
            // version.
            if (!m.Success) return 0;
        }
        // "17.0.9" gives 17 and "21+35" gives 21. A first part that does not parse leaves major at
        // 0.
        var parts = m.Groups[1].Value.Split('.', '_', '-', '+');
        // "1.8.0_392" — старая схема, где major во второй части.
        int.TryParse(parts[0] == "1" && parts.Length > 1 ? parts[1] : parts[0], out var major);
        return major;
    }
}
