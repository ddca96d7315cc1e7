/*
 * Keeps display names for packages, combining names given this session, names saved in a JSON file
 * and names from a package's nuspec. Answers given this session sit in memory and shadow the saved
 * ones. The file is loaded lazily and written only while the package counts as installed.
 * KeepInstalled writes an earlier answer once installation has happened. GetName falls back to the
 * nuspec title and then to the id itself. Both dictionaries are touched only under _gate, and
 * Changed is raised outside it.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Galvolia.Logging;
using NuGet.Packaging;
using NuGet.Versioning;

namespace Galvolia.Api.Services;

internal sealed class PackageDisplayNames
{
    private static readonly ILogger s_logger = Log.CreateLogger<PackageDisplayNames>();

    private string _filePath;
    private readonly Lock _gate;

    // Answers given this session; they take precedence over the saved ones.
    private readonly Dictionary<string, string?> _answered;
    /// <summary>
    /// Null until the first lookup loads the file; SaveIfInstalled replaces it with a fresh read
    /// each time it runs.
    /// </summary>
    private Dictionary<string, string>? _saved;

    public static PackageDisplayNames Default { get; } = new(Path.Combine(Helper.AppRoot, "packageDisplayNames.json"));

    public PackageDisplayNames(string filePath)
    {
        _filePath = filePath;
        _gate = new Lock();
        // Ids compare ignoring case, the same as in the dictionaries Load builds.
        _answered = new(StringComparer.OrdinalIgnoreCase);
    }

    public event Action? Changed;

    public string? Find(string packageId)
    {
        using Lock.Scope _ = _gate.EnterScope();
        return FindCore(packageId);
    }

    public string GetName(string packageId)
    {
        // The extracted package is read from disk only when no name was remembered; when nothing
        // is found, the id itself is returned.
        return Find(packageId) ?? FindTitle(ReadExtracted(packageId)) ?? packageId;
    }

    // Falls back to the display name in the package's nuspec.
    public string GetName(LocalPackage package)
    {
        return Find(package.Name) ?? FindTitle(package) ?? package.Name;
    }

    public void Remember(string packageId, string? displayName)
    {
        // Null or whitespace means no name, and surrounding spaces are dropped: "  Foo " becomes
        // "Foo".
        string? normalized = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();
        bool changed;
        using (_gate.EnterScope())
        {
            // Compared before storing, so changed reflects the name callers saw until now.
            changed = FindCore(packageId) != normalized;
            // A null answer is still stored, and it hides any saved name for the rest of the
            // session because FindCore finds the key.
            _answered[packageId] = normalized;
            // A package that is not installed keeps the answer in memory only; Changed is still
            // raised, as lookups return the new name.
            SaveIfInstalled(packageId, normalized);
        }

        if (changed)
        {
            // Raised after the lock is released, so handlers do not run while _gate is held.
            Changed?.Invoke();
        }
    }

    // Writes an answer given earlier this session to the file once the package is installed.
    public void KeepInstalled(string packageId)
    {
        using (_gate.EnterScope())
        {
            if (_answered.TryGetValue(packageId, out string? name))
            {
                SaveIfInstalled(packageId, name);
            }
        }
    }

    // Only packages of the plain package kind use the title from their nuspec.
    private static string? FindTitle(LocalPackage? package)
    {
        return package is not null && PackageKinds.GetPackageKind(package.Tags) == PackageKind.Package
            && !string.IsNullOrWhiteSpace(package.DisplayName)
                ? package.DisplayName
                : null;
    }

    private string? FindCore(string packageId)
    {
        // A stored null answer returns null without consulting the file.
        return _answered.TryGetValue(packageId, out string? name)
            ? name
            : (_saved ??= Load()).GetValueOrDefault(packageId);
    }

    // Saves nothing and returns false while the package is not installed.
    private bool SaveIfInstalled(string packageId, string? name)
    {
        if (!IsInstalled(packageId))
        {
            return false;
        }

        // Rereading just before writing means the write starts from what is on disk, not from an
        // older copy.
        Dictionary<string, string> saved = _saved = Load();
        // The file is rewritten only when the entry actually differs; a null name deletes the
        // entry.
        if (saved.GetValueOrDefault(packageId) != name)
        {
            if (name is null)
            {
                saved.Remove(packageId);
            }
            else
            {
                saved[packageId] = name;
            }

            Save(saved);
        }

        return true;
    }

    // A package counts as installed when its template or material directory exists, or when it has been
    // extracted. An extracted directory's name is the id, a dot, and a version, so an id that merely shares a
    // prefix with another does not match it.
    private static bool IsInstalled(string packageId)
    {
        return Directory.Exists(Path.Combine(GalvoliaEnvironment.GetTemplatesDirectoryPath(), packageId))
            || Directory.Exists(Path.Combine(GalvoliaEnvironment.GetMaterialsDirectoryPath(), packageId))
            || FindExtracted(packageId) is not null;
    }

    // Reads the package as it is on disk.
    private static LocalPackage? ReadExtracted(string packageId)
    {
        try
        {
            string? path = FindExtracted(packageId);
            if (path is null)
            {
                return null;
            }

            using var reader = new PackageFolderReader(path);
            return new LocalPackage(reader.NuspecReader);
        }
        catch (Exception e)
        {
            // Any failure is logged and treated as no package, so GetName falls back to the id.
            s_logger.LogDebug(e, "Could not read the extracted package {PackageId}.", packageId);
            return null;
        }
    }

    private static string? FindExtracted(string packageId)
    {
        try
        {
            // When several versions are extracted, the highest wins: for "Foo.1.0.0" and
            // "Foo.1.2.0", the result is "Foo.1.2.0". No match gives null.
            return Directory.Exists(Helper.InstallPath)
                ? Directory.EnumerateDirectories(Helper.InstallPath)
                    .Where(directory => IdOf(Path.GetFileName(directory)) is not null)
                    .MaxBy(directory => VersionOf(Path.GetFileName(directory)))
                : null;
        }
        // A directory that cannot be listed counts as holding no extracted package.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            s_logger.LogDebug(e, "Could not list the extracted packages.");
            return null;
        }

        string? IdOf(string folderName)
        {
            // For the id "Foo", the folder "Foo.Bar.1.0.0" leaves "Bar.1.0.0", which does not
            // parse as a version, so that folder is rejected.
            return folderName.StartsWith($"{packageId}.", StringComparison.OrdinalIgnoreCase)
                && NuGetVersion.TryParse(folderName[(packageId.Length + 1)..], out _)
                    ? packageId
                    : null;
        }

        NuGetVersion? VersionOf(string folderName)
        {
            // Only runs on folders IdOf accepted, where this parse succeeds.
            return NuGetVersion.TryParse(folderName[(packageId.Length + 1)..], out NuGetVersion? version)
                ? version
                : null;
        }
    }

    private Dictionary<string, string> Load()
    {
        var loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_filePath))
            {
                Dictionary<string, string>? stored = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(_filePath));
                if (stored is not null)
                {
                    foreach ((string id, string name) in stored)
                    {
                        // Blank names in the file are skipped, matching what Remember treats as no
                        // name.
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            loaded[id] = name;
                        }
                    }
                }
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A missing, malformed or unreadable file leaves the map empty rather than failing the
            // lookup.
            s_logger.LogDebug(e, "Could not read the saved package names.");
        }

        return loaded;
    }

    private void Save(Dictionary<string, string> names)
    {
        try
        {
            JsonHelper.JsonSave(
                JsonSerializer.SerializeToNode(names)!, _filePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            s_logger.LogDebug(e, "Could not save the package names.");
        }
    }
}
