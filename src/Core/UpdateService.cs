using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace IxteBex.Core
{
    /// <summary>
    /// Скачивает архив с обновлением через Downloader
    /// и применяет его в текущую папку инсталляции с помощью отсоединённого
    /// скрипта. Скрипт ждёт завершения процесса лаунчера, копирует файлы,
    /// запускает новую версию в фоне и удаляет себя.
    /// </summary>
    public static class UpdateService
    {
        /// <summary>
        /// Сформировать URL архива по тегу версии и текущей платформе.
        /// </summary>
        public static string BuildUpdateUrl(string version)
        {
            string tag = AppVersion.Normalize(version);
            string os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
            // Architectures not listed fall back to the x64 asset.
            string arch = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                Architecture.X86 => "x86",
                _ => "x64",
            };
            // The extension must agree with GetArchiveFileName. ExtractArchive chooses zip or
            // tar.gz by the local file's suffix, not by the URL.
            string ext = OperatingSystem.IsWindows() ? "zip" : "tar.gz";
            // Example: Linux on Arm64 gives "IxteBex-bin-linux-arm64.tar.gz", and Windows on X64
            // gives "IxteBex-bin-win-x64.zip".
            string asset = $"IxteBex-bin-{os}-{arch}.{ext}";
            string baseUrl = GetUpdateBase() ?? throw new Exception("В links.json не задан launcher_update_base — обновление недоступно.");
            return $"{baseUrl}/{tag}/{asset}";
        }

        private static string? GetUpdateBase()
        {
            try
            {
                // A trailing '/' is trimmed so that "{base}/{tag}" never contains a double slash.
                // A blank value is treated as unset.
                string? b = LinksService.Current.LauncherUpdateBase?.Trim().TrimEnd('/');
                return string.IsNullOrWhiteSpace(b) ? null : b;
            }
            catch { return null; }
        }

        /// <summary>
        /// Скачать архив, распаковать и запустить скрипт применения обновления,
        /// который заменит файлы и перезапустит лаунчер после выхода его процесса.
        /// Возвращает true, если обновление было успешно запущено.
        /// </summary>
        public static async Task<bool> DownloadAndApplyAsync(string version, string? urlOverride = null,
            IProgress<Progress>? progress = null, CancellationToken ct = default)
        {
            // An override bypasses BuildUpdateUrl and so does not need launcher_update_base. The
            // checksum is still fetched from url + ".sha256".
            string url = string.IsNullOrWhiteSpace(urlOverride) ? BuildUpdateUrl(version) : urlOverride!;
            // Уникальная папка сессии обновления — параллельные обновления не конфликтуют.
            string tempBase = Path.Combine(Path.GetTempPath(), $"ixtebex-update-{Environment.ProcessId}-{DateTime.Now.Ticks}");
            string unpackDir = Path.Combine(tempBase, "unpacked");
            Directory.CreateDirectory(unpackDir);
            string archivePath = Path.Combine(tempBase, GetArchiveFileName());

            // ---- Скачиваем через общий Downloader ----
            progress?.Report(new Progress(0, 0, $"Скачивание IxteBex {version}…"));
            LogService.Log("[Update] Скачиваю: " + url);
            long lastReport = 0;
            await Downloader.DownloadAsync(url, archivePath, (done, total) =>
            {
                long now = Environment.TickCount64;
                // Reports are throttled to one per 150 ms, but done == total always passes so the
                // final size is shown. lastReport starts at 0, so the first callback passes once
                // uptime exceeds 150 ms.
                if (now - lastReport >= 150 || done == total)
                {
                    lastReport = now;
                    progress?.Report(new Progress(done, total, ""));
                }
            }, ct);

            // Сверяем SHA-256 с sidecar-файлом, опубликованным рядом с архивом.
            await VerifyChecksumAsync(archivePath, url, ct);

            // ---- Распаковываем ----
            progress?.Report(new Progress(0, 0, "Распаковка…"));
            await Task.Run(() => ExtractArchive(archivePath, unpackDir, ct), ct);
            // Архив может содержать корневую папку IxteBex-bin/ — берём её, если есть.
            string[] entries = Directory.GetFileSystemEntries(unpackDir);
            // This applies only to a single top-level directory. A lone file, or several entries,
            // leaves unpackDir as the copy source.
            if (entries.Length == 1 && Directory.Exists(entries[0])) unpackDir = entries[0];

            // ---- Запускаем скрипт применения ----
            progress?.Report(new Progress(0, 0, "Применение обновления…"));
            string target = TargetDirectory;
            if (OperatingSystem.IsWindows())
                LaunchWindowsApplyScript(unpackDir, target, tempBase);
            else
                LaunchLinuxApplyScript(unpackDir, target, tempBase);

            LogService.Log("[Update] Скрипт запущен. Установка будет заменена после выхода процесса.");
            // True means the script was started, not that files were replaced. The script polls
            // this PID, so nothing is copied until the process exits.
            return true;
        }

        /// <summary>
        /// Скачать sidecar-файл .sha256 рядом с архивом и сравнить его содержимое
        /// с реальной суммой. Несовпадение — исключение с удалением файла.
        /// Если sidecar не нашёлся (старые релизы) — выводим предупреждение в лог и идём дальше.
        /// </summary>
        private static async Task VerifyChecksumAsync(string archivePath, string url, CancellationToken ct)
        {
            string sidecar = archivePath + ".sha256";
            // Cancellation is rethrown so it is not mistaken for a missing sidecar. Any other
            // download failure skips verification entirely.
            try { await Downloader.DownloadAsync(url + ".sha256", sidecar, null, ct); }
            catch (OperationCanceledException) { throw; }
            catch
            {
                LogService.Warn("[Update] Контрольная сумма недоступна — проверка пропущена");
                return;
            }

            try
            {
                string raw = (await File.ReadAllTextAsync(sidecar, ct)).Trim();
                // A null separator splits on any whitespace, so a "hash  filename" line yields the
                // hash as the first token. 64 is the hex length of a 32-byte SHA-256.
                string[] parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].Length != 64)
                {
                    LogService.Warn("[Update] Некорректный файл контрольной суммы — проверка пропущена");
                    return;
                }
                string expected = parts[0];
                string actual = await HashUtil.ComputeAsync(archivePath, "sha256", ct);
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the archive is removed here. The sidecar is deleted by the finally
                    // block, and tempBase stays behind.
                    File.Delete(archivePath);
                    throw new Exception("Контрольная сумма обновления не совпадает. Файл повреждён — попробуйте скачать ещё раз.");
                }
                LogService.Log("[Update] SHA-256 совпадает: " + actual);
            }
            finally
            {
                try { File.Delete(sidecar); } catch { }
            }
        }

        /// <summary>
        /// Папка, в которой лежит исполняемый файл launcher-а сейчас.
        /// Это целевая директория для перезаписи при обновлении.
        /// </summary>
        public static string TargetDirectory
        {
            get
            {
                // Trailing separators are trimmed because the scripts append "\" or "/"
                // themselves; for example "/opt/ixtebex/" becomes "/opt/ixtebex". An empty result
                // falls back to Constants.LauncherDir.
                string baseDir = (AppContext.BaseDirectory ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!string.IsNullOrWhiteSpace(baseDir)) return baseDir;
                return Constants.LauncherDir;
            }
        }

        /// <summary>
        /// Проверяет, может ли скрипт-апдейтер записать файлы в TargetDirectory
        /// без повышения прав.
        /// </summary>
        public static bool CanWriteToTarget()
        {
            try
            {
                Directory.CreateDirectory(TargetDirectory);
                // The GUID suffix avoids touching an existing file. Any failure, including
                // creating the directory, yields false.
                string test = Path.Combine(TargetDirectory, $".ixtebex-write-test-{Guid.NewGuid():N}");
                using (File.Create(test)) { }
                File.Delete(test);
                return true;
            }
            catch { return false; }
        }

        private static string GetArchiveFileName()
        {
            if (OperatingSystem.IsWindows()) return "update.zip";
            return "update.tar.gz";
        }

        private static void ExtractArchive(string archivePath, string destDir, CancellationToken ct)
        {
            if (archivePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (var zip = ZipFile.OpenRead(archivePath))
                {
                    foreach (var entry in zip.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Entries whose Name is empty are directories, since their FullName ends
                        // with '/'.
                        if (string.IsNullOrEmpty(entry.Name)) continue;   // директория
                        string target = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                        // Entries whose full path does not start with destDir's full path are
                        // skipped silently.
                        if (!target.StartsWith(Path.GetFullPath(destDir), StringComparison.OrdinalIgnoreCase)) continue;  // zip-slip
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        entry.ExtractToFile(target, overwrite: true);
                    }
                }
            }
            else
            {
                using var fs = File.OpenRead(archivePath);
                using var gz = new GZipStream(fs, CompressionMode.Decompress);
                using var tar = new TarReader(gz, leaveOpen: false);
                string rootFull = Path.GetFullPath(destDir);
                TarEntry? e;
                // With copyData false, DataStream reads straight from the gzip stream. It must be
                // copied before the next GetNextEntry call, which moves past the data.
                while ((e = tar.GetNextEntry(copyData: false)) != null)
                {
                    ct.ThrowIfCancellationRequested();
                    // Links, devices and other entry types are skipped without output.
                    if (e.EntryType != TarEntryType.RegularFile
                        && e.EntryType != TarEntryType.V7RegularFile
                        && e.EntryType != TarEntryType.Directory) continue;
                    // Backslashes become '/' and leading slashes are stripped. Otherwise a rooted
                    // name such as "/bin/x" would make Path.Combine ignore rootFull and return the
                    // name itself.
                    string name = (e.Name ?? "").Replace('\\', '/').TrimStart('/');
                    if (name.Length == 0) continue;
                    string target = Path.GetFullPath(Path.Combine(rootFull, name));
                    if (!target.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;

                    if (e.EntryType == TarEntryType.Directory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using (var os = File.Create(target)) e.DataStream?.CopyTo(os);
                    if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                    {
                        try
                        {
                            var mode = e.Mode; // Unix-биты прав из заголовка tar
                            var current = File.GetUnixFileMode(target);
                            const UnixFileMode exe = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
                            // Only the user execute bit from the header is consulted, and it
                            // grants execute to user, group and other. Other mode bits are not
                            // copied, and failures are ignored.
                            if ((mode & UnixFileMode.UserExecute) != 0)
                                File.SetUnixFileMode(target, current | exe);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Inside the batch "set" lines a single % would start a variable expansion. Doubling it
        /// keeps a literal percent sign.
        /// </summary>
        private static string BatEscape(string value) => value.Replace("%", "%%");

        /// <summary>
        /// The value is wrapped in single quotes, and each embedded quote closes, escapes and
        /// reopens. For example it's becomes 'it'\''s'.
        /// </summary>
        private static string ShQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

        private static void LaunchWindowsApplyScript(string srcDir, string dstDir, string tempBase)
        {
            int pid = Environment.ProcessId;
            // The script lives outside tempBase because it deletes tempBase before deleting
            // itself. The name depends only on the PID, so a rerun in the same process overwrites
            // it.
            string scriptPath = Path.Combine(Path.GetTempPath(), $"ixtebex-apply-{pid}.bat");
            // Логика bat-скрипта:
            //  1) ждём выхода родительского процесса
            //  2) ждём ещё небольшой интервал, чтобы файлы освободились
            //  3) копируем файлы в папку лаунчера
            //  4) старт: новая версия запускается не привязанной к родителю
            //  5) очистка временной папки и самого скрипта
            // Файл пишется в UTF-8, поэтому cmd переключается на кодовую страницу 65001 до строк
            // с путями, иначе кириллица в путях читается в OEM-кодировке и портится.
            string bat = $@"@echo off
chcp 65001 >NUL
setlocal enableextensions
set ""SRC={BatEscape(srcDir)}""
set ""DST={BatEscape(dstDir)}""
set PID={pid}
set ""TMPDIR={BatEscape(tempBase)}""

:wait
tasklist /FI ""PID eq %PID%"" 2>NUL | find ""%PID%"" >NUL
if not errorlevel 1 (
    timeout /t 1 /nobreak >NUL
    goto wait
)
timeout /t 1 /nobreak >NUL

xcopy /y /s /e /q ""%SRC%\*"" ""%DST%\"" >NUL

start """" ""%DST%\IxteBex.exe""

rmdir /s /q ""%TMPDIR%"" 2>NUL
del ""%~f0""
";
            // File.WriteAllText writes UTF-8 without a BOM, which matches the chcp 65001 at the
            // top of the script.
            File.WriteAllText(scriptPath, bat);

            // Папка назначения обычно Program Files — без прав admin cmd.exe
            // не сможет перезаписать IxteBex.exe. Проверяем и просим повысить права
            // через Verb="runas", если доступа на запись нет; пользователь увидит
            // диалог UAC. Иначе запускаем тихо — это путь portable-распаковки.
            bool needsElevation = !CanWriteToTarget();
            // Verb "runas" only takes effect with UseShellExecute true. CreateNoWindow is honoured
            // only without shell execute, so an elevated run shows a console.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{scriptPath}\"",
                UseShellExecute = needsElevation,           // UAC требует shellexecute
                Verb = needsElevation ? "runas" : "",
                CreateNoWindow = !needsElevation,
                WorkingDirectory = Path.GetTempPath(),
            };
            try
            {
                Process.Start(psi);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // пользователь отказал в UAC
                throw new InvalidOperationException("Обновление отменено: нужны права администратора.", ex);
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException("Не удалось запустить обновление с правами администратора: " + ex.Message, ex);
            }
        }

        private static void LaunchLinuxApplyScript(string srcDir, string dstDir, string tempBase)
        {
            int pid = Environment.ProcessId;
            string scriptPath = Path.Combine(Path.GetTempPath(), $"ixtebex-apply-{pid}.sh");
            // "$SRC"/. copies hidden files as well. cp -rf overwrites files but never removes
            // files that are absent from the new build.
            string sh = $@"#!/bin/bash
SRC={ShQuote(srcDir)}
DST={ShQuote(dstDir)}
PID={pid}
TMPDIR={ShQuote(tempBase)}

while kill -0 ""$PID"" 2>/dev/null; do
    sleep 1
done
sleep 1

cp -rf ""$SRC""/. ""$DST""/

# Бинарь должен быть исполняемым после обновления.
chmod +x ""$DST/IxteBex"" 2>/dev/null

# Перезапуск в фоне, с отвязкой от родителя.
cd ""$DST""
nohup ""$DST/IxteBex"" >/dev/null 2>&1 &

# Чистка.
rm -rf ""$TMPDIR""
rm -f ""$0""
";
            // Linux не требует UAC — папка с лаунчером почти всегда принадлежит
            // пользователю. Если записать туда нельзя, сообщаем об этом пользователю.
            if (!CanWriteToTarget())
                throw new InvalidOperationException(
                    "Нет прав на запись в папку лаунчера:\n" + TargetDirectory +
                    "\n\nПеренесите лаунчер в папку пользователя или обновите вручную.");
            // Write access is checked before the script is written, so a refusal leaves no script,
            // only tempBase.
            File.WriteAllText(scriptPath, sh);
            // The execute bit is a convenience. The script is run through /bin/bash explicitly, so
            // a failure here is ignored.
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                try
                {
                    var mode = File.GetUnixFileMode(scriptPath);
                    mode |= UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
                    File.SetUnixFileMode(scriptPath, mode);
                }
                catch { }
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"\"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            });
        }

        public sealed record Progress(long Done, long Total, string Message);
    }
}
