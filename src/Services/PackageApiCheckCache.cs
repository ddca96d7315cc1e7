/*
 * Remembers, in a JSON file, the packages whose API check passed: one key per package name. The key
 * hashes the package version, the package's assemblies and the host's (name, size and time of each
 * file) and the running Galvolia version, so any change among them makes the package be checked
 * again. A file that cannot be read counts as no pass.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Galvolia.Logging;
using Microsoft.Extensions.Logging;

namespace Galvolia.Api.Services;

internal sealed class PackageApiCheckCache(string filePath)
{
    private static readonly ILogger s_logger = Log.CreateLogger<PackageApiCheckCache>();
    private readonly Lock _gate = new();

    public static string CreateKey(string packageVersion, IReadOnlyCollection<string> assemblies,
        IReadOnlyDictionary<string, string> hostAssemblies, string galvoliaVersion)
    {
        var text = new StringBuilder().AppendLine(packageVersion).AppendLine(galvoliaVersion);
        foreach (string path in assemblies.Order(StringComparer.Ordinal)) text.AppendLine(Describe(Path.GetFileName(path), path));
        foreach ((string name, string path) in hostAssemblies.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)) text.AppendLine(Describe(name, path));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));

        static string Describe(string name, string path)
        {
            var file = new FileInfo(path);
            return file.Exists ? $"{name}|{file.Length}|{file.LastWriteTimeUtc.Ticks}" : $"{name}|missing";
        }
    }

    public bool HasPassed(string packageName, string key)
    {
        using Lock.Scope _ = _gate.EnterScope();
        return Load()[packageName]?.GetValue<string>() == key;
    }

    public void SavePass(string packageName, string key)
    {
        using Lock.Scope _ = _gate.EnterScope();
        JsonObject passes = Load();
        passes[packageName] = key;
        try
        {
            JsonHelper.JsonSave(passes, filePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            s_logger.LogDebug(e, "Could not save the API check passes.");
        }
    }

    private JsonObject Load()
    {
        try
        {
            return JsonHelper.JsonRestore(filePath) as JsonObject ?? new JsonObject();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            s_logger.LogDebug(e, "Could not read the API check passes.");
            return new JsonObject();
        }
    }
}
