/*
 * Keeps a small list of remembered local accounts in memory behind one lock and stores them in
 * accounts.json, where passwords are written only in encrypted form. Initialize must run first: it
 * loads the file once, may import a name and password from the settings object, normalizes the
 * list and copies the active name back into that settings object. Until then the settings
 * reference is null, so changes are not copied to settings. Every change follows the same order:
 * edit the list, set the active name, copy it to settings, then save the whole list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxteBex.Core;

/// <summary>Локальный аккаунт лаунчера.</summary>
public sealed class LocalAccount
{
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    /// <summary>
    /// Plain password, kept only in memory and never serialized; filled by LoadLocked and encrypted
    /// into PasswordEnc by SaveLocked.
    /// </summary>
    [JsonIgnore] public string Password { get; set; } = "";
    /// <summary>Пароль в accounts.json лежит зашифрованным; старое поле "password" - только для чтения.</summary>
    [JsonPropertyName("password_enc")] public string PasswordEnc { get; set; } = "";
    /// <summary>
    /// Read from the old "password" key. SaveLocked sets it to null before writing, so the key is
    /// never written back.
    /// </summary>
    [JsonPropertyName("password"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string LegacyPassword { get; set; }
}

public sealed class LocalAccountsFile
{
    /// <summary>
    /// Username of the active account, matched case-insensitively; it may name no stored account,
    /// which NormalizeLocked then replaces.
    /// </summary>
    [JsonPropertyName("active")] public string Active { get; set; }
    [JsonPropertyName("accounts")] public List<LocalAccount> Accounts { get; set; } = new();
}

/// <summary>
/// Запоминаемые на компьютере локальные аккаунты (до 5).
/// Хранилище: accounts.json в Constants.LauncherDir; имя активного аккаунта зеркалится в LauncherSettings.
/// </summary>
public static class LocalAccounts
{
    /// <summary>
    /// NormalizeLocked trims the list to this size, and AddOrUpdate refuses a new name once the
    /// list is full.
    /// </summary>
    public const int MaxAccounts = 5;

    private static readonly object Lock = new();
    private static readonly List<LocalAccount> Items = new();
    /// <summary>
    /// Active username. It is null when the list is empty or when none has been chosen.
    /// </summary>
    private static string _active;
    /// <summary>
    /// Set once, so that only the first Initialize reads the file; later calls only attach the new
    /// settings object.
    /// </summary>
    private static bool _loaded;
    private static LauncherSettings _settings;

    private static string StorePath => Path.Combine(Constants.LauncherDir, "accounts.json");

    public static void Initialize(LauncherSettings settings)
    {
        lock (Lock)
        {
            _settings = settings;
            if (_loaded)
            {
                NormalizeLocked();
                ApplyToSettingsLocked();
                return;
            }
            _loaded = true;

            // Read before the import below, because the import only runs when the file gave no
            // accounts.
            bool intact = LoadLocked();

            // Imports the account from settings when the store is empty. The default name "Player"
            // and an empty password are not imported.
            if (Items.Count == 0 && IsRealUsername(settings.Username) && !string.IsNullOrWhiteSpace(settings.Password))
            {
                Items.Add(new LocalAccount { Username = settings.Username.Trim(), Password = settings.Password });
                _active = settings.Username.Trim();
            }
            NormalizeLocked();
            ApplyToSettingsLocked();
            // Saving right after loading rewrites legacy plaintext passwords in encrypted form. A
            // store that did not load whole is left as it is, so no account or password is lost.
            if (intact) SaveLocked();
        }
    }

    public static IReadOnlyList<LocalAccount> All
    {
        // Returns a copy, so callers can enumerate it while other threads change the list.
        get { lock (Lock) return Items.ToList(); }
    }

    public static string ActiveUsername
    {
        get { lock (Lock) return _active; }
    }

    public static bool HasActive
    {
        get { lock (Lock) return ActiveLocked() != null; }
    }

    public static LocalAccount Active
    {
        get { lock (Lock) return ActiveLocked(); }
    }

    public static string ActivePassword
    {
        // Gives an empty string, not null, when there is no active account.
        get { lock (Lock) return ActiveLocked()?.Password ?? ""; }
    }

    public static void AddOrUpdate(string username, string password)
    {
        username = username.Trim();
        lock (Lock)
        {
            // Matching ignores case, so "steve" updates an existing "Steve" and the stored
            // spelling is kept.
            var existing = Items.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                // The limit only blocks new names; updating an existing account works even when
                // the list is full.
                if (Items.Count >= MaxAccounts)
                    throw new InvalidOperationException($"В лаунчере можно хранить не больше {MaxAccounts} аккаунтов.");
                existing = new LocalAccount { Username = username };
                Items.Add(existing);
            }
            existing.Password = password;
            _active = existing.Username;
            ApplyToSettingsLocked();
            SaveLocked();
        }
    }

    public static bool Remove(string username)
    {
        lock (Lock)
        {
            var existing = Items.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
            if (existing == null) return false;
            Items.Remove(existing);
            // When the removed account was active, the first remaining account becomes active. If
            // none is left, the active name becomes null and settings get "Player".
            if (string.Equals(_active, existing.Username, StringComparison.OrdinalIgnoreCase))
                _active = Items.FirstOrDefault()?.Username;
            ApplyToSettingsLocked();
            SaveLocked();
            return true;
        }
    }

    /// <summary>Сделать аккаунт активным без смены пароля.</summary>
    public static void SetActive(string username)
    {
        lock (Lock)
        {
            var a = Items.FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
            if (a == null) return;
            _active = a.Username;
            ApplyToSettingsLocked();
            SaveLocked();
        }
    }

    public static void UpdatePassword(string username, string password)
    {
        lock (Lock)
        {
            var a = Items.FirstOrDefault(x => string.Equals(x.Username, username, StringComparison.OrdinalIgnoreCase));
            if (a == null) return;
            a.Password = password;
            // Called even though the name is unchanged, so that a password still held in settings
            // is cleared there.
            ApplyToSettingsLocked();
            SaveLocked();
        }
    }

    /// <summary>
    /// Returns null when _active is null or names no stored account.
    /// </summary>
    private static LocalAccount ActiveLocked() =>
        Items.FirstOrDefault(a => string.Equals(a.Username, _active, StringComparison.OrdinalIgnoreCase));

    private static void NormalizeLocked()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Items.RemoveAll(a =>
        {
            a.Username = (a.Username ?? "").Trim();
            // Drops blank names and later case-insensitive duplicates. For " Steve ", "steve" and
            // "", only "Steve" is kept.
            if (a.Username.Length == 0 || !seen.Add(a.Username)) return true;
            a.Password ??= "";
            return false;
        });
        // Keeps the first five. With 7 entries, RemoveRange(5, 2) drops the last two.
        if (Items.Count > MaxAccounts) Items.RemoveRange(MaxAccounts, Items.Count - MaxAccounts);
        if (ActiveLocked() == null) _active = Items.FirstOrDefault()?.Username;
    }

    /// <summary>Имя актуального аккаунта продублировать в LauncherSettings, пароль там не хранится.</summary>
    private static void ApplyToSettingsLocked()
    {
        if (_settings == null) return;
        var user = ActiveLocked()?.Username ?? "Player";
        // Skips the settings write when nothing would change, so repeated calls do not save
        // settings each time.
        if (string.Equals(_settings.Username, user, StringComparison.Ordinal)
            && string.IsNullOrEmpty(_settings.Password)) return;
        _settings.Username = user;
        _settings.Password = "";
        SettingsService.Save(_settings);
    }

    /// <summary>Имя по умолчанию "Player" - в список аккаунтов не попадает.</summary>
    private static bool IsRealUsername(string name)
        => !string.IsNullOrWhiteSpace(name) && !name.Trim().Equals("Player", StringComparison.OrdinalIgnoreCase);

    /// <summary>false — файл не прочитался или пароль не расшифровался.</summary>
    private static bool LoadLocked()
    {
        // Clears the list first, so a missing file gives an empty list.
        Items.Clear();
        _active = null;
        bool intact = true;
        try
        {
            // A missing file counts as intact, so Initialize still saves any account imported from
            // settings.
            if (!File.Exists(StorePath)) return true;
            var file = JsonSerializer.Deserialize<LocalAccountsFile>(File.ReadAllText(StorePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (file?.Accounts != null)
            {
                Items.AddRange(file.Accounts);
                foreach (var a in file.Accounts)
                {
                    if (!string.IsNullOrEmpty(a.PasswordEnc))
                    {
                        // A password that cannot be decrypted becomes empty, and the account is
                        // kept together with its encrypted password, which SaveLocked writes back.
                        var plain = SecretStore.Unprotect(a.PasswordEnc);
                        a.Password = plain ?? "";
                        if (plain == null)
                        {
                            LogService.Warn($"[Accounts] Не удалось расшифровать пароль {a.Username}");
                            intact = false;
                            continue;
                        }
                    }
                    else if (a.LegacyPassword != null)
                    {
                        // Старый формат: пароль в открытом виде - подхватываем, следующее сохранение зашифрует
                        a.Password = a.LegacyPassword;
                        a.LegacyPassword = null;
                    }
                    // After a successful decrypt or a legacy read, the encrypted form is cleared,
                    // so SaveLocked encrypts again from Password.
                    a.PasswordEnc = "";
                }
            }
            // Taken as stored; NormalizeLocked later replaces it when it names no account.
            _active = file?.Active;
        }
        catch (Exception ex)
        {
            LogService.Warn($"[Accounts] Не удалось прочитать accounts.json: {ex.Message}");
            // A read or parse error returns false, so Initialize does not overwrite the file.
            return false;
        }
        return intact;
    }

    private static void SaveLocked()
    {
        try
        {
            Directory.CreateDirectory(Constants.LauncherDir);
            foreach (var a in Items)
            {
                // Every save re-encrypts every known password from plaintext; one that did not
                // decrypt keeps its stored form.
                if (a.Password.Length > 0 || a.PasswordEnc.Length == 0) a.PasswordEnc = SecretStore.Protect(a.Password);
                a.LegacyPassword = null;
            }
            // The file refers to the live list, so the serialized content is exactly what is in
            // memory.
            var file = new LocalAccountsFile { Accounts = Items, Active = _active };
            var json = JsonSerializer.Serialize(file, Json.Indented);
            File.WriteAllText(StorePath, json);
            if (!OperatingSystem.IsWindows())
            {
                // On Unix-like systems, limits the file to owner read and write; if setting the
                // mode fails, the save still counts as done.
                try { File.SetUnixFileMode(StorePath, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch {}
            }
        }
        catch (Exception ex)
        {
            LogService.Warn($"[Accounts] Не удалось сохранить accounts.json: {ex.Message}");
        }
    }
}
