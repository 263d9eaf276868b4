/*
 * Holds the launcher's 24×24 outline icons as path geometries, parsed once when the class is first
 * used. Five are public fields for direct use, and the rest are looked up by string key. The
 * dictionary reuses the Trash, Folder and Edit fields, so those keys return the very same
 * instances as the fields.
 */
using System.Collections.Generic;
using Avalonia.Media;

namespace IxteBex;

/// <summary>Контурные иконки 24×24 (обводятся стилями <c>icon</c>/<c>icon-sm</c>).</summary>
public static class Icons
{
    /// <summary>
    /// Close and Search have no dictionary key, so only these fields reach them.
    /// </summary>
    public static readonly Geometry Close = Geometry.Parse("M6,6 L18,18 M18,6 L6,18");
    public static readonly Geometry Edit = Geometry.Parse("M4,20 L4,16 L15,5 L19,9 L8,20 Z M13,7 L17,11");
    public static readonly Geometry Trash = Geometry.Parse("M4,7 L20,7 M9,7 L9,4 L15,4 L15,7 M6,7 L7,20 L17,20 L18,7 M10,11 L10,16 M14,11 L14,16");
    public static readonly Geometry Folder = Geometry.Parse("M3,6 L3,19 L21,19 L21,8 L11,8 L9,5 L3,5 Z");
    /// <summary>
    /// The circle's arc ends at 9.99,4, just short of its start, because an arc whose start and end
    /// points coincide draws nothing; Z then closes the tiny gap.
    /// </summary>
    public static readonly Geometry Search = Geometry.Parse("M10,4 A6,6 0 1 1 9.99,4 Z M14.5,14.5 L20,20");

    /// <summary>
    /// Keys use the default ordinal, case-sensitive comparer. An unknown key makes Get return a new
    /// empty StreamGeometry, so a missing icon draws nothing instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, Geometry> ByKey = new()
    {
        ["tab-mods"] = Geometry.Parse("M4,8 L12,4 L20,8 L20,16 L12,20 L4,16 Z M4,8 L12,12 L20,8 M12,12 L12,20"),
        ["tab-packs"] = Geometry.Parse("M4,4 L20,4 L20,20 L4,20 Z M4,15 L9,10 L14,15 L16,13 L20,17"),
        ["tab-shaders"] = Geometry.Parse("M12,3 L12,5 M12,19 L12,21 M3,12 L5,12 M19,12 L21,12 M8,12 A4,4 0 1 1 16,12 A4,4 0 1 1 8,12 Z"),
        ["tab-worlds"] = Geometry.Parse("M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M3,12 L21,12 M12,3 Q7,12 12,21 M12,3 Q17,12 12,21"),
        ["tab-servers"] = Geometry.Parse("M4,4 L20,4 L20,10 L4,10 Z M4,14 L20,14 L20,20 L4,20 Z M7,7 L8,7 M7,17 L8,17"),
        ["tab-shots"] = Geometry.Parse("M3,7 L7,7 L9,4 L15,4 L17,7 L21,7 L21,19 L3,19 Z M8,13 A4,4 0 1 1 16,13 A4,4 0 1 1 8,13 Z"),
        ["download"] = Geometry.Parse("M12,4 L12,16 M7,11 L12,16 L17,11 M4,20 L20,20"),
        ["refresh"] = Geometry.Parse("M20,12 A8,8 0 1 1 17.7,6.3 M20,4 L20,9 L15,9"),
        ["file-plus"] = Geometry.Parse("M6,3 L14,3 L19,8 L19,21 L6,21 Z M14,3 L14,8 L19,8 M12,11 L12,17 M9,14 L15,14"),
        ["upload"] = Geometry.Parse("M12,16 L12,4 M7,9 L12,4 L17,9 M4,20 L20,20"),
        ["file-down"] = Geometry.Parse("M6,3 L14,3 L19,8 L19,21 L6,21 Z M14,3 L14,8 L19,8 M12,11 L12,17 M9,14 L12,17 L15,14"),
        ["power"] = Geometry.Parse("M12,3 L12,12 M7,6 A7,7 0 1 0 17,6"),
        ["trash"] = Trash,
        ["folder"] = Folder,
        ["copy"] = Geometry.Parse("M8,8 L20,8 L20,20 L8,20 Z M4,16 L4,4 L16,4"),
        ["edit"] = Edit,
        ["plus"] = Geometry.Parse("M12,5 L12,19 M5,12 L19,12"),
        ["plug"] = Geometry.Parse("M9,3 L9,8 M15,3 L15,8 M6,8 L18,8 L18,12 A6,6 0 0 1 6,12 Z M12,18 L12,21"),
    };

    /// <summary>Иконка по ключу; неизвестный ключ — пустая геометрия.</summary>
    public static Geometry Get(string key) => ByKey.TryGetValue(key, out var g) ? g : new StreamGeometry();
}
