/*
 * Persists named results as entries of one JSON object in a file, so a target can store a value
 * and a later target or run can read it. Every call reads the whole file again and every write
 * rewrites it. A missing file reads as an empty object.
 */
using dorrenex.nuke.releasecreator.Constants;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dorrenex.nuke.releasecreator.Repository;

public interface IResultBagRepository
{
    void AddOrReplaceResult<T>(string key, T value);
    T GetResult<T>(string key);
    string GetResult(string key);
    T GetResultOrDefault<T>(string key, T defaultValue);
}

/// <summary>
/// Keeps results in a JSON object in one file, one entry a key, so they pass between targets and
/// between runs.
/// </summary>
public class ResultBagRepository : IResultBagRepository
{
    private readonly string filePath;

    public ResultBagRepository(string filePath)
    {
        this.filePath = filePath;
    }

    public void AddOrReplaceResult<T>(string key, T value)
    {
        JsonObject results = ReadResults();
        // Storing under an existing key drops the old value and keeps all other entries.
        results[key] = JsonSerializer.SerializeToNode(value);
        File.WriteAllText(filePath, results.ToJsonString(SerializerContants.SERIALIZER_OPTIONS));
    }

    public T GetResult<T>(string key)
    {
        // A key that is absent, or stored as JSON null, throws an exception naming both the key
        // and the file path.
        JsonNode result = ReadResults()[key] ?? throw new KeyNotFoundException($"no result stored under the key \"{key}\" in {filePath}");
        return result.Deserialize<T>(SerializerContants.DESERIALIZER_OPTIONS);
    }

    public string GetResult(string key) => GetResult<string>(key);

    public T GetResultOrDefault<T>(string key, T defaultValue)
    {
        JsonNode result = ReadResults()[key];
        // Absent or null entries give defaultValue instead of throwing.
        return result == null ? defaultValue : result.Deserialize<T>(SerializerContants.DESERIALIZER_OPTIONS);
    }

    /// <summary>
    /// AsObject throws if the file's root is not a JSON object.
    /// </summary>
    private JsonObject ReadResults() => File.Exists(filePath) ? JsonNode.Parse(File.ReadAllText(filePath)).AsObject() : new JsonObject();
}
