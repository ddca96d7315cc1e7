/*
 * Saves and restores JSON files. A save writes a temporary file beside the target and moves it over,
 * so readers never see half a file; a missing file restores as null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvolia;

internal static class JsonHelper
{
    private static readonly JsonSerializerOptions s_indented = new() { WriteIndented = true };

    public static void JsonSave(JsonNode node, string fileName)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName))!);
        string temporary = $"{fileName}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temporary, node.ToJsonString(s_indented));
        File.Move(temporary, fileName, overwrite: true);
    }

    public static JsonNode? JsonRestore(string fileName) =>
        File.Exists(fileName) ? JsonNode.Parse(File.ReadAllText(fileName)) : null;
}
