/*
 * The settings file that export writes and import reads: one JSON object with a format marker and
 * version, the header of the install that wrote it, and one part per document under "documents".
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

internal static class SettingsSyncExportFile
{
    private const string Format = "galvolia-settings";
    private const int Version = 1;
    /// <summary>
    /// Upper bound in bytes that ReadBoundedAsync accepts: 4 * 1024 * 1024 = 4,194,304, and a
    /// stream of exactly this length is still read.
    /// </summary>
    internal const int MaxBytes = 4 * 1024 * 1024;

    private static readonly JsonSerializerOptions s_options = new(JsonSerializerDefaults.Web);

    public static byte[] Write(SettingsSyncFileHeader header, IEnumerable<KeyValuePair<string, JsonObject>> parts)
    {
        JsonObject documents = [];
        // A later part whose name is already used replaces the earlier one. Each part is cloned
        // because a JSON node can belong to only one parent, and the caller's objects must stay
        // unattached.
        foreach ((string name, JsonObject part) in parts)
            documents[name] = part.DeepClone();
        JsonObject file = new()
        {
            ["format"] = Format,
            ["version"] = Version,
            ["header"] = JsonSerializer.SerializeToNode(header, s_options),
            ["documents"] = documents,
        };
        return JsonSerializer.SerializeToUtf8Bytes(file, s_options);
    }

    /// <exception cref="SettingsSyncFileException">The bytes are no settings file this build can read.</exception>
    public static (SettingsSyncFileHeader Header, JsonObject Documents) Read(byte[] content)
    {
        JsonObject file;
        try
        {
            // Valid JSON that is not an object, such as an array or a bare number, is refused the
            // same way as text that does not parse.
            file = JsonNode.Parse(content) as JsonObject
                ?? throw new SettingsSyncFileException("This is not a settings file.", SettingsSyncFileError.NotSettingsFile);
        }
        catch (JsonException exception)
        {
            throw new SettingsSyncFileException("This is not a settings file.", SettingsSyncFileError.NotSettingsFile, exception);
        }

        // The kind is checked first so that GetValue<string> is only called on a string.
        if (file["format"]?.GetValueKind() != JsonValueKind.String || file["format"]!.GetValue<string>() != Format)
            throw new SettingsSyncFileException("This is not a settings file.", SettingsSyncFileError.NotSettingsFile);
        // The version must read as an int, so a value such as 1.5 or the string "1" counts as
        // malformed.
        if (file["version"] is not JsonValue version || !version.TryGetValue(out int number))
            throw new SettingsSyncFileException("The settings file has no version.", SettingsSyncFileError.Malformed);
        // Versions up to the current one are accepted, and a file marked 2 is refused as newer.
        if (number > Version)
            throw new SettingsSyncFileException("The settings file was written by a newer version.", SettingsSyncFileError.NewerFormat);

        try
        {
            SettingsSyncFileHeader? header = file["header"]?.Deserialize<SettingsSyncFileHeader>(s_options);
            // A header without EnvironmentId or Os, or documents that are not an object, is
            // malformed. The documents object is returned still attached to the parsed file.
            if (header?.EnvironmentId is null || header.Os is null || file["documents"] is not JsonObject documents)
                throw new SettingsSyncFileException("The settings file is incomplete.", SettingsSyncFileError.Malformed);
            return (header, documents);
        }
        catch (JsonException exception)
        {
            throw new SettingsSyncFileException("The settings file cannot be read.", SettingsSyncFileError.Malformed, exception);
        }
    }

    /// <exception cref="SettingsSyncFileException">TooLarge when the stream holds more than <see cref="MaxBytes"/>.</exception>
    public static async Task<byte[]> ReadBoundedAsync(Stream stream, CancellationToken cancellationToken)
    {
        using MemoryStream buffer = new();
        byte[] chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never grows past MaxBytes: with 4,194,300
            // bytes held, a read of 10 throws. The stream is not disposed here.
            if (buffer.Length + read > MaxBytes)
                throw new SettingsSyncFileException("The settings file is too large.", SettingsSyncFileError.TooLarge);
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
