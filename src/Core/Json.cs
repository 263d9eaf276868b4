/*
 * Shared serializer options. Both match property names case-insensitively, and Indented also
 * pretty-prints output.
 */
using System.Text.Json;

namespace IxteBex.Core;

/// <summary>Общие настройки сериализации.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
}
