/*
 * Shared JSON options: the writing options indent output and the reading options ignore
 * property-name case, and both handle enums by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dorrenex.nuke.releasecreator.Constants;

public static class SerializerContants
{
    /// <summary>
    /// Used when writing the result bag file.
    /// </summary>
    public static readonly JsonSerializerOptions SERIALIZER_OPTIONS = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static readonly JsonSerializerOptions DESERIALIZER_OPTIONS = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
