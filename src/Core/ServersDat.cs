/*
 * Reads and writes an instance's servers.dat, an uncompressed NBT file whose root holds a
 * "servers" list of compounds with name, ip, hidden and an optional icon. Load maps each compound
 * to a ServerEntry and skips items of any other type. Save rebuilds the whole file from the given
 * list. EnsureEntry loads for write, then either adds the server at the top or renames the entry
 * with the same address, and saves only when something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxteBex.Core;

public sealed class ServerEntry
{
    public string Name { get; set; } = "";
    public string Ip { get; set; } = "";
    public bool Hidden { get; set; }
    public string? IconBase64 { get; set; }
}

public static class ServersDat
{
    private const string ListName = "servers";

    public static List<ServerEntry> Load(string instanceDir, bool forWrite = false)
    {
        string path = Path.Combine(instanceDir, "servers.dat");
        // A missing or unreadable file gives an empty list. With forWrite an unreadable one
        // throws instead, so the caller does not save a list that would replace the user's.
        if (!File.Exists(path)) return new List<ServerEntry>();
        try
        {
            var root = Nbt.ReadUncompressedFile(path);
            var list = root.GetList(ListName);
            if (list == null) return new List<ServerEntry>();
            var servers = new List<ServerEntry>();
            foreach (var o in list.Items)
            {
                if (o is not NbtCompound c) continue;
                servers.Add(new ServerEntry
                {
                    Name = c.GetString("name") ?? "",
                    Ip = c.GetString("ip") ?? "",
                    Hidden = (c.GetByte("hidden") ?? 0) != 0,
                    IconBase64 = c.GetString("icon"),
                });
            }
            return servers;
        }
        catch (Exception e)
        {
            LogService.Log($"[ServersDat] Не удалось прочитать {path}: {e.Message}");
            if (forWrite) throw;
            return new List<ServerEntry>();
        }
    }

    public static void Save(string instanceDir, IReadOnlyList<ServerEntry> servers)
    {
        string path = Path.Combine(instanceDir, "servers.dat");
        var list = new NbtList { ElementType = Nbt.TAG_Compound };
        foreach (var s in servers)
        {
            var c = new NbtCompound();
            c.SetString("name", s.Name);
            c.SetString("ip", s.Ip);
            c.SetByte("hidden", (byte)(s.Hidden ? 1 : 0));
            // Blank icons are left out rather than written as empty strings.
            if (!string.IsNullOrWhiteSpace(s.IconBase64)) c.SetString("icon", s.IconBase64);
            list.Items.Add(c);
        }

        var root = new NbtCompound();
        root.SetList(ListName, list);

        // A write failure is logged and not rethrown.
        try { Nbt.WriteUncompressedFile(path, root); }
        catch (Exception e) { LogService.Log($"[ServersDat] Не удалось сохранить {path}: {e.Message}"); }
    }

    public static bool EnsureEntry(string instanceDir, string name, string ip)
    {
        if (string.IsNullOrWhiteSpace(ip)) return false;
        List<ServerEntry> servers;
        // An unreadable servers.dat is left as it is, and no entry is added.
        try { servers = Load(instanceDir, forWrite: true); } catch { return false; }
        // The address match ignores case, so an entry whose ip differs only in letter case counts
        // as the same server; the first match found is used.
        var existing = servers.FirstOrDefault(s => string.Equals(s.Ip, ip, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            // The entry is inserted at index 0, so a newly added server appears at the top of the
            // list.
            servers.Insert(0, new ServerEntry { Name = name, Ip = ip });
            Save(instanceDir, servers);
            LogService.Log($"[ServersDat] Добавлен сервер «{name}» ({ip})");
            return true;
        }
        // The name comparison is ordinal, so a change in letter case alone also renames the entry
        // and saves.
        if (!string.Equals(existing.Name, name, StringComparison.Ordinal))
        {
            existing.Name = name;
            Save(instanceDir, servers);
            LogService.Log($"[ServersDat] Сервер {ip} переименован в «{name}»");
            return true;
        }
        // Returns false when the entry already matches, and nothing is written.
        return false;
    }
}
