// Stand-in for Easy Save 3 (global ES3 class): written from the plug-in's calls; not Easy Save's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using ES3Internal;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class ES3SerializableAttribute : Attribute
{
}

public static class ES3
{
    // host side
    public static string SaveDirectory { get; set; } = "./saves";

    private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Relative paths resolve against SaveDirectory here; Easy Save resolves them against Unity's
    /// persistent data path.
    /// </summary>
    private static string PathOf(string filePath) => Path.Combine(SaveDirectory, filePath);

    private static JsonObject ReadFile(string filePath)
    {
        string path = PathOf(filePath);
        if (!File.Exists(path)) return null;
        string text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        return JsonNode.Parse(text) as JsonObject ?? throw new FormatException($"{path} does not hold a JSON object");
    }

    private static void WriteFile(string filePath, JsonObject root)
    {
        string path = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        var text = new StringBuilder("{\n");
        int index = 0;
        foreach (KeyValuePair<string, JsonNode> pair in root)
        {
            text.Append("  ").Append(JsonSerializer.Serialize(pair.Key, Plain)).Append(": ").Append(pair.Value?.ToJsonString(Plain) ?? "null");
            text.Append(++index < root.Count ? ",\n" : "\n");
        }
        text.Append("}\n");
        File.WriteAllText(path, text.ToString());
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        JsonObject root = ReadFile(filePath) ?? new JsonObject();
        Type type = value?.GetType() ?? typeof(T);
        root[key] = new JsonObject
        {
            ["__type"] = type.ToString(),
            ["value"] = Serializer.Write(value, type)
        };
        WriteFile(filePath, root);
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        JsonObject root = ReadFile(filePath);
        if (root == null || !root.TryGetPropertyValue(key, out JsonNode entry)) return defaultValue;
        return Read<T>(entry);
    }

    public static T Load<T>(string key, string filePath)
    {
        JsonObject root = ReadFile(filePath) ?? throw new FileNotFoundException($"no save file {PathOf(filePath)}");
        if (!root.TryGetPropertyValue(key, out JsonNode entry)) throw new KeyNotFoundException($"{filePath} holds no {key}");
        return Read<T>(entry);
    }

    public static bool KeyExists(string key, string filePath)
    {
        JsonObject root = ReadFile(filePath);
        return root != null && root.ContainsKey(key);
    }

    private static T Read<T>(JsonNode entry)
    {
        Type type = typeof(T);
        if (entry is JsonObject wrapper && wrapper.TryGetPropertyValue("value", out JsonNode value))
        {
            Type stored = Serializer.FindType((string)wrapper["__type"]);
            if (stored != null && stored != type && type.IsAssignableFrom(stored) && !stored.IsPrimitive) type = stored;
            return (T)Serializer.Read(value, type);
        }
        return (T)Serializer.Read(entry, type);
    }
}
