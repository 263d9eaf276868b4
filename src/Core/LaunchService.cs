/*
 * Builds and starts the Java process for a launch target. The base game json is found through the
 * loader json's inheritsFrom, and the version is installed if that json is missing. Next the Java
 * major version is read from the jsons, the account is resolved, the classpath is assembled with
 * natives extracted, and JVM and game arguments are expanded with ${…} variables. The process then
 * starts with its output piped to the log. A site session is cached in a static field between
 * launches, and every launch attempt, successful or not, consumes a pending server connect.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace IxteBex.Core;

/// <summary>Запуск игры по <see cref="LaunchTarget"/>: цепочка version json, classpath, аргументы, аккаунт, Java.</summary>
public static class LaunchService
{
    /// <summary>
    /// Cached site session shared across launches. It is reused while valid and for the same user,
    /// and replaced by a fresh login otherwise.
    /// </summary>
    private static AuthSession? _session;

    /// <summary>JVM-флаги, без которых NeoForge не стартует на современных Java.</summary>
    private static readonly string[] NeoForgeOpens =
    [
        "--add-opens=java.base/java.util.jar=ALL-UNNAMED",
        "--add-opens=java.base/java.lang.invoke=ALL-UNNAMED",
        "--add-exports=java.base/sun.security.util=ALL-UNNAMED",
        "--add-exports=jdk.naming.dns/com.sun.jndi.dns=java.naming",
    ];

    /// <summary>Запускает игру и возвращает её процесс; вывод и код выхода уходят в журнал.</summary>
    public static async Task<Process> LaunchAsync(LaunchTarget target, LauncherSettings settings, CancellationToken ct = default)
    {
        try
        {
            // With a loader json, its fields override the game's for id, Java version, main class
            // and legacy arguments, and its argument lists are appended after the game's.
            var loader = target.LoaderJsonPath != null ? JsonNode.Parse(await File.ReadAllTextAsync(target.LoaderJsonPath, ct))! : null;
            string baseId = (string?)loader?["inheritsFrom"] ?? target.McVersion;
            string gameJsonPath = Path.Combine(Constants.VersionsDir, baseId, baseId + ".json");
            // Only a missing json triggers an install, and an existing version is not re-verified
            // here.
            if (!File.Exists(gameJsonPath))
                await VersionInstaller.InstallAsync(baseId, null, LogService.Log, force: false, ct);
            var game = JsonNode.Parse(await File.ReadAllTextAsync(gameJsonPath, ct))!;

            // The loader's javaVersion wins over the game's. When neither json has one, Java 8 is
            // assumed.
            int major = (int?)(loader?["javaVersion"] ?? game["javaVersion"])?["majorVersion"] ?? 8;
            var java = JavaService.FindLocalJava(major)
                       ?? throw new Exception($"Не найдена Java {major}: она нужна для запуска Minecraft {target.McVersion}.");

            var (name, uuid, token, userType) = await AccountAsync(target, settings, ct);

            Directory.CreateDirectory(target.InstDir);
            string nativesDir = Path.Combine(target.InstDir, "natives");
            var classpath = await ClasspathAsync(loader, game, baseId, target.LoaderLibsRoot, nativesDir, ct);

            // The target's own address wins, and otherwise the one-shot pending address is used.
            // The finally block clears the pending address either way, so it cannot carry over
            // into a later launch.
            string? server = !string.IsNullOrWhiteSpace(target.ServerAddress) ? target.ServerAddress : PendingConnect.ServerAddress;
            var gameArgNodes = ArgNodes(game, "game").Concat(ArgNodes(loader, "game")).ToList();
            // Quick play is detected when any game-argument object's JSON mentions the feature
            // name. Only then does the feature flag turn on, letting rule-guarded arguments
            // through.
            bool quickPlay = gameArgNodes.Any(n => n is JsonObject o && o.ToJsonString().Contains("is_quick_play_multiplayer"));
            var features = new HashSet<string>();
            if (server != null && quickPlay) features.Add("is_quick_play_multiplayer");

            // Placeholders in arguments are replaced by these values. A name not in this table
            // stays in the argument literally.
            var vars = new Dictionary<string, string>
            {
                ["auth_player_name"] = name,
                ["auth_uuid"] = uuid,
                ["auth_access_token"] = token,
                ["auth_session"] = token,
                ["user_type"] = userType,
                ["user_properties"] = "{}",
                ["version_name"] = (string?)loader?["id"] ?? baseId,
                ["version_type"] = (string?)game["type"] ?? "release",
                ["game_directory"] = target.InstDir,
                ["assets_root"] = Constants.AssetsDir,
                ["game_assets"] = Constants.AssetsDir,
                ["assets_index_name"] = (string?)game["assetIndex"]?["id"] ?? (string?)game["assets"] ?? baseId,
                ["natives_directory"] = nativesDir,
                ["library_directory"] = target.LoaderLibsRoot ?? Constants.LibrariesDir,
                ["classpath_separator"] = Path.PathSeparator.ToString(),
                ["classpath"] = string.Join(Path.PathSeparator, classpath),
                ["launcher_name"] = "IxteBex",
                ["launcher_version"] = AppVersion.Current,
                ["quickPlayMultiplayer"] = server ?? "",
            };

            // Argument order is heap sizes, user JVM flags, json JVM arguments, NeoForge flags,
            // the main class, then game arguments. Jsons without arguments.jvm get a library-path
            // and -cp fallback instead of json JVM arguments. Target values override settings for
            // heap sizes and extra flags.
            var args = new List<string> { "-Xms" + (target.Xms ?? settings.Xms), "-Xmx" + (target.Xmx ?? settings.Xmx) };
            // Extra flags are split on whitespace, so "-Da=1  -Db=2" becomes two arguments, and a
            // null setting adds none.
            args.AddRange((target.ExtraJvmArgs ?? settings.ExtraJvmArgs ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (game["arguments"]?["jvm"] != null)
                args.AddRange(Expand(ArgNodes(game, "jvm").Concat(ArgNodes(loader, "jvm")), features, vars));
            else
                args.AddRange(["-Djava.library.path=" + nativesDir, "-cp", vars["classpath"]]);
            if (target.AddNeoForgeOpens) args.AddRange(NeoForgeOpens);
            args.Add((string?)loader?["mainClass"] ?? (string)game["mainClass"]!);

            // Older jsons carry one space-separated minecraftArguments string instead of an
            // arguments.game list. Its pieces are wrapped as JSON strings so the same expansion
            // applies to them.
            var legacy = (string?)loader?["minecraftArguments"] ?? (string?)game["minecraftArguments"];
            args.AddRange(legacy != null
                ? Expand(legacy.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => (JsonNode)a), features, vars)
                : Expand(gameArgNodes, features, vars));
            // Without quick play the server is passed as --server and --port, split at the last
            // colon. "host:25570" gives host and 25570, while "host" alone gets port 25565.
            if (server != null && !features.Contains("is_quick_play_multiplayer"))
            {
                int colon = server.LastIndexOf(':');
                args.AddRange(colon > 0 ? ["--server", server[..colon], "--port", server[(colon + 1)..]] : ["--server", server, "--port", "25565"]);
            }

            return Start(java, target, args);
        }
        finally
        {
            PendingConnect.Clear();
        }
    }

    /// <summary>Ник, UUID, токен и тип пользователя: сессия сайта для серверов, офлайн — для своих сборок.</summary>
    private static async Task<(string, string, string, string)> AccountAsync(LaunchTarget target, LauncherSettings settings, CancellationToken ct)
    {
        // Targets that need auth log in at the site with the active local account's stored
        // credentials. Other targets play offline with the active or configured name, token "0"
        // and a UUID derived from the name.
        if (target.RequiresAuth)
        {
            var active = LocalAccounts.Active ?? throw new Exception("Нет активного аккаунта: добавьте аккаунт, чтобы играть на сервере.");
            if (_session == null || !_session.IsValid || !string.Equals(_session.Username, active.Username, StringComparison.OrdinalIgnoreCase))
                _session = await AuthService.LoginAsync(active.Username, active.Password, ct);
            return (_session.Username, _session.Uuid, _session.AccessToken, "msa");
        }
        var name = LocalAccounts.ActiveUsername ?? settings.Username;
        return (name, OfflineUuid(name), "0", "legacy");
    }

    /// <summary>UUID офлайн-игрока: MD5 от «OfflinePlayer:ник», версия 3.</summary>
    private static string OfflineUuid(string name)
    {
        var h = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // Bytes 6 and 8 receive the version-3 and variant bits. The result is 32 lowercase hex
        // digits without dashes, and it is the same for the same name.
        h[6] = (byte)((h[6] & 0x0f) | 0x30);
        h[8] = (byte)((h[8] & 0x3f) | 0x80);
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    /// <summary>Библиотеки загрузчика, затем разрешённые библиотеки игры (без повторов), затем клиент.</summary>
    private static async Task<List<string>> ClasspathAsync(JsonNode? loader, JsonNode game, string baseId, string? libsRoot,
        string nativesDir, CancellationToken ct)
    {
        // Loader libraries come first. Each added library's key is recorded in taken, so a game
        // library with the same group and artifact, in any version, is skipped.
        var cp = new List<string>();
        var taken = new HashSet<string>();
        foreach (var lib in loader?["libraries"]?.AsArray() ?? new JsonArray())
        {
            if (lib == null || !VersionInstaller.RulesAllow(lib["rules"] as JsonArray)) continue;
            var art = lib["downloads"]?["artifact"];
            string rel = (string?)art?["path"] ?? VersionInstaller.MavenPath((string)lib["name"]!);
            // A loader library is looked up under the target's library root first, then in the
            // shared libraries folder.
            string? path = new[] { libsRoot, Constants.LibrariesDir }.Where(r => r != null)
                .Select(r => Path.Combine(r!, rel)).FirstOrDefault(File.Exists);
            if (path == null)
            {
                // For a missing library, a non-empty artifact url is used, or else the library's
                // repository url plus its maven path. With neither, the launch fails. The download
                // always lands in the shared libraries folder.
                string? url = (string?)art?["url"] is { Length: > 0 } u ? u : (string?)lib["url"] is { } m ? m.TrimEnd('/') + "/" + rel : null;
                path = Path.Combine(Constants.LibrariesDir, rel);
                await Downloader.DownloadAsync(url ?? throw new Exception("Библиотека загрузчика не найдена: " + lib["name"]), path, null, ct, Path.GetFileName(rel));
            }
            taken.Add(LibKey((string?)lib["name"]));
            cp.Add(path);
        }
        foreach (var lib in game["libraries"]?.AsArray() ?? new JsonArray())
        {
            if (lib == null || !VersionInstaller.RulesAllow(lib["rules"] as JsonArray)) continue;
            // Natives jars are unpacked on every launch into the target's natives folder, honoring
            // the library's exclude prefixes.
            if (VersionInstaller.NativesClassifier(lib) is { } cls && lib["downloads"]?["classifiers"]?[cls]?["path"] is { } nat)
                ExtractNatives(Path.Combine(Constants.LibrariesDir, (string)nat!), nativesDir, lib["extract"]?["exclude"]?.AsArray());
            // Game library artifacts are added by path under the shared folder, with no download
            // or existence check here.
            if (lib["downloads"]?["artifact"]?["path"] is { } p && taken.Add(LibKey((string?)lib["name"])))
                cp.Add(Path.Combine(Constants.LibrariesDir, (string)p!));
        }
        // The client jar goes last.
        cp.Add(Path.Combine(Constants.VersionsDir, baseId, baseId + ".jar"));
        return cp;
    }

    /// <summary>«group:artifact[:classifier]» без версии — одна и та же библиотека разных версий.</summary>
    private static string LibKey(string? name)
    {
        // "g:a:1.0" gives "g:a" and "g:a:1.0:natives" gives "g:a:natives". A name without colons
        // is returned as is, and null gives "".
        var p = (name ?? "").Split(':');
        return p.Length > 3 ? $"{p[0]}:{p[1]}:{p[3]}" : p.Length > 1 ? $"{p[0]}:{p[1]}" : name ?? "";
    }

    private static void ExtractNatives(string jar, string nativesDir, JsonArray? exclude)
    {
        Directory.CreateDirectory(nativesDir);
        using var zip = ZipFile.OpenRead(jar);
        foreach (var e in zip.Entries)
        {
            // Directory entries have an empty Name and are skipped, as are entries whose path
            // starts with an excluded prefix.
            if (e.Name.Length == 0 || exclude?.Any(x => e.FullName.StartsWith((string)x!, StringComparison.Ordinal)) == true) continue;
            var dest = Path.GetFullPath(Path.Combine(nativesDir, e.FullName));
            // An entry that resolves outside the natives folder, such as "../x.dll", is skipped
            // rather than written.
            if (!dest.StartsWith(Path.GetFullPath(nativesDir), StringComparison.Ordinal)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            e.ExtractToFile(dest, overwrite: true);
        }
    }

    /// <summary>
    /// Yields the non-null entries of arguments.&lt;kind&gt;, or nothing when the json, the
    /// arguments object or the list is absent.
    /// </summary>
    private static IEnumerable<JsonNode> ArgNodes(JsonNode? json, string kind) =>
        json?["arguments"]?[kind]?.AsArray().Where(n => n != null).Select(n => n!) ?? [];

    /// <summary>Аргументы version json: правила применяются, ${…} подставляются.</summary>
    private static IEnumerable<string> Expand(IEnumerable<JsonNode> nodes, ICollection<string> features, Dictionary<string, string> vars)
    {
        foreach (var node in nodes)
        {
            IEnumerable<JsonNode?> values;
            if (node is JsonObject o)
            {
                // An object entry applies only if its rules pass for the enabled features. Its
                // value may be one string or an array of strings.
                if (!VersionInstaller.RulesAllow(o["rules"] as JsonArray, features)) continue;
                values = o["value"] is JsonArray a ? a : [o["value"]];
            }
            else values = [node];
            foreach (var v in values)
            {
                var s = (string)v!;
                // Every variable is tried on every string, so "${auth_player_name}" becomes the
                // player name.
                foreach (var (k, val) in vars) s = s.Replace("${" + k + "}", val);
                yield return s;
            }
        }
    }

    private static Process Start(string java, LaunchTarget target, List<string> args)
    {
        // Arguments go through ArgumentList, so each one reaches the process as a single argument.
        // Stdout lines are logged as info and stderr lines as warnings.
        var psi = new ProcessStartInfo(java)
        {
            WorkingDirectory = target.InstDir,
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // EnableRaisingEvents is needed for Exited to fire. The handlers are attached before
        // Start, and line reading begins right after it.
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) LogService.Log("[Game] " + e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) LogService.Warn("[Game] " + e.Data); };
        proc.Exited += (_, _) => LogService.Log($"[Game] {target.DisplayName}: игра завершилась с кодом {proc.ExitCode}");
        LogService.Log($"[Launch] {target.DisplayName} (Minecraft {target.McVersion}), Java: {java}");
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }
}
