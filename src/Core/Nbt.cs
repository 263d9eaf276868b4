/*
 * Reads and writes NBT trees: tagged binary data made of compounds, lists, big-endian numbers,
 * arrays and length-prefixed strings. Reading opens the file, checks that the root tag is a
 * compound, then ReadCompound loops over type, name and payload, with ReadPayload recursing into
 * lists and compounds. Writing mirrors this path: TypeIdOf picks the tag id from the stored CLR
 * type and WritePayload emits the bytes. Tag values are held as boxed byte, short, int, long,
 * float, double, byte[], string, NbtList, NbtCompound, int[] or long[].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxteBex.Core;

public sealed class NbtList
{
    /// <summary>
    /// Tag id written once before the item count; ReadList uses it to decode every item.
    /// </summary>
    public byte ElementType { get; set; }
    public List<object?> Items { get; } = new();
}

public sealed class NbtCompound
{
    public Dictionary<string, object?> Tags { get; } = new();

    /// <summary>
    /// Returns null when the key is missing or the value is not a string.
    /// </summary>
    public string? GetString(string key) => Tags.TryGetValue(key, out var v) && v is string s ? s : null;
    /// <summary>
    /// Matches only a value boxed as byte, so a short or int stored under the key yields null.
    /// </summary>
    public byte? GetByte(string key) => Tags.TryGetValue(key, out var v) && v is byte b ? b : null;
    public NbtList? GetList(string key) => Tags.TryGetValue(key, out var v) ? v as NbtList : null;

    /// <summary>
    /// The Set methods overwrite any existing value under the same key.
    /// </summary>
    public void SetString(string key, string value) => Tags[key] = value;
    public void SetByte(string key, byte value) => Tags[key] = value;
    public void SetList(string key, NbtList list) => Tags[key] = list;
}

/// <summary>
/// Minimal NBT reader/writer for uncompressed big-endian (Java edition) files.
/// Supports all standard tag types.
/// </summary>
public static class Nbt
{
    private const byte TAG_End = 0;
    private const byte TAG_Byte = 1;
    private const byte TAG_Short = 2;
    private const byte TAG_Int = 3;
    private const byte TAG_Long = 4;
    private const byte TAG_Float = 5;
    private const byte TAG_Double = 6;
    private const byte TAG_ByteArray = 7;
    private const byte TAG_String = 8;
    private const byte TAG_List = 9;
    internal const byte TAG_Compound = 10;
    private const byte TAG_IntArray = 11;
    private const byte TAG_LongArray = 12;

    public static NbtCompound ReadUncompressedFile(string path)
    {
        using var fs = File.OpenRead(path);
        using var br = new BinaryReader(fs, Encoding.UTF8);
        return ReadRoot(br);
    }

    /// <summary>Запись через .tmp, затем Move.</summary>
    public static void WriteUncompressedFile(string path, NbtCompound root)
    {
        // Data goes to a sibling .tmp file first, so if WriteRoot throws, the existing file at
        // path is left as it was.
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        using (var bw = new BinaryWriter(fs, new UTF8Encoding(false)))
        {
            WriteRoot(bw, root);
        }

        // File.Move without an overwrite flag throws when the destination exists, so the old file
        // is removed first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    private static NbtCompound ReadRoot(BinaryReader br)
    {
        byte rootType = br.ReadByte();
        if (rootType != TAG_Compound) throw new Exception("Корневой тег не compound");
        // The root name is dropped, so a read followed by a write always saves an empty root name.
        ReadString(br); // имя корневого тега (игнорируем)
        return ReadCompound(br);
    }

    private static void WriteRoot(BinaryWriter bw, NbtCompound root)
    {
        bw.Write(TAG_Compound);
        WriteString(bw, "");
        WriteCompound(bw, root);
    }

    // ---------------- Read ----------------

    private static NbtCompound ReadCompound(BinaryReader br)
    {
        var comp = new NbtCompound();
        while (true)
        {
            byte type = br.ReadByte();
            // A TAG_End byte ends the compound and carries no name or payload.
            if (type == TAG_End) break;
            string name = ReadString(br);
            object? value = ReadPayload(br, type);
            // A duplicate name replaces the earlier value.
            comp.Tags[name] = value;
        }
        return comp;
    }

    private static NbtList ReadList(BinaryReader br)
    {
        byte elemType = br.ReadByte();
        // The count is signed; a negative count leaves the loop unrun and the list empty.
        int count = ReadIntBE(br);
        var list = new NbtList { ElementType = elemType };
        for (int i = 0; i < count; i++)
            list.Items.Add(ReadPayload(br, elemType));
        return list;
    }

    /// <summary>
    /// The tag id picks the boxed type returned; an unknown id throws.
    /// </summary>
    private static object? ReadPayload(BinaryReader br, byte type)
    {
        return type switch
        {
            TAG_Byte => br.ReadByte(),
            TAG_Short => ReadShortBE(br),
            TAG_Int => ReadIntBE(br),
            TAG_Long => ReadLongBE(br),
            TAG_Float => ReadFloatBE(br),
            TAG_Double => ReadDoubleBE(br),
            TAG_ByteArray => ReadBytes(br, ReadIntBE(br)),
            TAG_String => ReadString(br),
            TAG_List => ReadList(br),
            TAG_Compound => ReadCompound(br),
            TAG_IntArray => ReadIntArray(br),
            TAG_LongArray => ReadLongArray(br),
            _ => throw new Exception($"Неизвестный NBT-тег: {type}")
        };
    }

    private static string ReadString(BinaryReader br)
    {
        // The length prefix is an unsigned 16-bit value, 0 to 65535 bytes.
        int len = ReadUShortBE(br);
        var bytes = br.ReadBytes(len);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// The left operand is read first, so it becomes the high byte; for bytes FF FE the int 0xFFFE
    /// is cast to short -2.
    /// </summary>
    private static short ReadShortBE(BinaryReader br) => (short)((br.ReadByte() << 8) | br.ReadByte());
    private static int ReadUShortBE(BinaryReader br) => (br.ReadByte() << 8) | br.ReadByte();
    private static int ReadIntBE(BinaryReader br)
    {
        // At end of stream ReadBytes returns a shorter array, so the indexing below throws.
        var b = br.ReadBytes(4);
        // For bytes 00 00 01 02 this gives 258.
        return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
    }
    private static long ReadLongBE(BinaryReader br)
    {
        var b = br.ReadBytes(8);
        long v = 0;
        // Each step shifts earlier bytes up and appends the next, so b[0] ends as the most
        // significant byte.
        for (int i = 0; i < 8; i++) v = (v << 8) | b[i];
        return v;
    }
    private static float ReadFloatBE(BinaryReader br)
    {
        var b = br.ReadBytes(4);
        // Reversing turns the file's big-endian order into the little-endian order BitConverter
        // uses on little-endian machines.
        Array.Reverse(b);
        return BitConverter.ToSingle(b, 0);
    }
    private static double ReadDoubleBE(BinaryReader br)
    {
        var b = br.ReadBytes(8);
        Array.Reverse(b);
        return BitConverter.ToDouble(b, 0);
    }
    private static byte[] ReadBytes(BinaryReader br, int n) => br.ReadBytes(n);
    private static int[] ReadIntArray(BinaryReader br)
    {
        int n = ReadIntBE(br);
        // A negative length from the file makes this array creation throw OverflowException.
        var arr = new int[n];
        for (int i = 0; i < n; i++) arr[i] = ReadIntBE(br);
        return arr;
    }
    private static long[] ReadLongArray(BinaryReader br)
    {
        int n = ReadIntBE(br);
        var arr = new long[n];
        for (int i = 0; i < n; i++) arr[i] = ReadLongBE(br);
        return arr;
    }

    // ---------------- Write ----------------

    private static void WriteCompound(BinaryWriter bw, NbtCompound c)
    {
        // Entries are written in the dictionary's enumeration order.
        foreach (var (name, value) in c.Tags)
        {
            byte type = TypeIdOf(value);
            // Null values and unsupported types map to TAG_End and are skipped, so they are left
            // out of the file.
            if (type == TAG_End) continue;
            bw.Write(type);
            WriteString(bw, name);
            WritePayload(bw, value);
        }
        // Terminator that ReadCompound stops on.
        bw.Write(TAG_End);
    }

    private static void WriteList(BinaryWriter bw, NbtList list)
    {
        bw.Write(list.ElementType);
        WriteIntBE(bw, list.Items.Count);
        // Items go through WritePayload directly, so a null item writes nothing and an unsupported
        // one throws.
        foreach (var item in list.Items) WritePayload(bw, item);
    }

    private static void WritePayload(BinaryWriter bw, object? value)
    {
        if (value is null) return;
        switch (value)
        {
            case byte v: bw.Write(v); break;
            case short v: WriteShortBE(bw, v); break;
            case int v: WriteIntBE(bw, v); break;
            case long v: WriteLongBE(bw, v); break;
            case float v:
                // BitConverter yields machine byte order; reversing gives big-endian on
                // little-endian hosts, matching ReadFloatBE.
                var fb = BitConverter.GetBytes(v);
                Array.Reverse(fb);
                bw.Write(fb);
                break;
            case double v:
                var db = BitConverter.GetBytes(v);
                Array.Reverse(db);
                bw.Write(db);
                break;
            case byte[] v:
                WriteIntBE(bw, v.Length);
                bw.Write(v);
                break;
            case string v: WriteString(bw, v); break;
            case NbtList v: WriteList(bw, v); break;
            case NbtCompound v: WriteCompound(bw, v); break;
            case int[] v:
                WriteIntBE(bw, v.Length);
                foreach (var x in v) WriteIntBE(bw, x);
                break;
            case long[] v:
                WriteIntBE(bw, v.Length);
                foreach (var x in v) WriteLongBE(bw, x);
                break;
            default:
                throw new Exception($"Неизвестный NBT тип: {value.GetType()}");
        }
    }

    /// <summary>
    /// Ids mirror ReadPayload; any other type, null included, gives TAG_End, which WriteCompound
    /// treats as skip.
    /// </summary>
    private static byte TypeIdOf(object? value) => value switch
    {
        byte _ => TAG_Byte,
        short _ => TAG_Short,
        int _ => TAG_Int,
        long _ => TAG_Long,
        float _ => TAG_Float,
        double _ => TAG_Double,
        byte[] _ => TAG_ByteArray,
        string _ => TAG_String,
        NbtList _ => TAG_List,
        NbtCompound _ => TAG_Compound,
        int[] _ => TAG_IntArray,
        long[] _ => TAG_LongArray,
        _ => TAG_End
    };

    private static void WriteString(BinaryWriter bw, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        // The limit matches the unsigned 16-bit length prefix that ReadString reads.
        if (bytes.Length > ushort.MaxValue) throw new Exception("NBT-строка слишком длинная");
        // For a 300-byte string the prefix is 0x01 then 0x2C.
        bw.Write((byte)((bytes.Length >> 8) & 0xFF));
        bw.Write((byte)(bytes.Length & 0xFF));
        bw.Write(bytes);
    }

    /// <summary>
    /// Shifting a negative short keeps the sign bits and the mask trims them, so -2 is written as
    /// FF FE.
    /// </summary>
    private static void WriteShortBE(BinaryWriter bw, short v)  { bw.Write((byte)((v >> 8) & 0xFF)); bw.Write((byte)(v & 0xFF)); }
    private static void WriteIntBE(BinaryWriter bw, int v)
    {
        bw.Write((byte)((v >> 24) & 0xFF));
        bw.Write((byte)((v >> 16) & 0xFF));
        bw.Write((byte)((v >> 8) & 0xFF));
        bw.Write((byte)(v & 0xFF));
    }
    private static void WriteLongBE(BinaryWriter bw, long v)
    {
        // i starts at 7, so the most significant byte is written first.
        for (int i = 7; i >= 0; i--) bw.Write((byte)((v >> (i * 8)) & 0xFF));
    }
}
