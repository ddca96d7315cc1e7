/*
 * Decides whether a package may be loaded on the running Galvolia version. SupportsGalvoliaVersion tests
 * a declared version range against the running version. EnsureCompatible skips packages built for
 * exactly the running version. Otherwise it builds a cache key, asks PackageApiCheckCache whether
 * that key already passed, and runs PackageApiChecker only on a miss. It throws
 * PackageApiMismatchException on problems and saves the pass otherwise. HostAssemblies supplies
 * the map of host assembly names to paths that the checker and key are built from.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Galvolia.Logging;
using NuGet.Packaging;
using NuGet.Versioning;

namespace Galvolia.Api.Services;

// Whether a package may be loaded at all: whether the Galvolia versions it was built against include the one
// running, and whether every type and member it references in the host still exists on that version.
internal sealed class PackageCompatibility
{
    /// <summary>
    /// Read before, and written after, each full check in EnsureCompatible.
    /// </summary>
    private PackageApiCheckCache cache;

    public PackageCompatibility(PackageApiCheckCache cache)
    {
        this.cache = cache;
    }

    // Whether the range of Galvolia versions a package declares includes the one it is running on.
    // A range that does not parse passes.
    internal static bool SupportsCurrentGalvoliaVersion(string? target)
    {
        return SupportsGalvoliaVersion(target, host: null);
    }

    /// <summary>
    /// A null host means the running version is parsed instead; if that does not parse either, the
    /// check passes. Example: "[1.0.0, 2.0.0)" is satisfied by 1.5.0 but not by 2.0.0.
    /// </summary>
    internal static bool SupportsGalvoliaVersion(string? target, NuGetVersion? host)
    {
        if (target is not null && VersionRange.TryParse(target, out VersionRange range))
        {
            if (host is not null || NuGetVersion.TryParse(GalvoliaApplication.Version, out host))
            {
                return range.Satisfies(host);
            }
        }

        return true;
    }

    // A package built for exactly the running version needs no check. Otherwise a check that passed
    // is remembered for the package's version, its assemblies, the host's assemblies and the running version.
    public void EnsureCompatible(LocalPackage package,
        IReadOnlyCollection<string> assemblies, Func<IReadOnlyDictionary<string, string>> hostAssemblies)
    {
        // If either version fails to parse, this falls through to the full check rather than
        // skipping it.
        if (NuGetVersion.TryParse(package.TargetVersion, out NuGetVersion? target)
            && NuGetVersion.TryParse(GalvoliaApplication.Version, out NuGetVersion? host)
            && target == host)
        {
            return;
        }

        // The map is built only past the shortcut, so a package targeting exactly the running
        // version never pays for it.
        IReadOnlyDictionary<string, string> hosts = hostAssemblies();
        string key = PackageApiCheckCache.CreateKey(package.Version, assemblies, hosts, GalvoliaApplication.Version);
        if (cache.HasPassed(package.Name, key))
        {
            return;
        }

        IReadOnlyList<PackageApiProblem> problems = PackageApiChecker.Check(assemblies, hosts);
        if (problems.Count > 0)
        {
            // Thrown before SavePass, so a failing package is not cached and is checked again next
            // time.
            throw new PackageApiMismatchException(package, problems);
        }

        cache.SavePass(package.Name, key);
    }

    // Excludes whatever the package itself ships, so that a package shipping an assembly with the same name as one
    // Galvolia already has does not test the host's copy of it instead of its own.
    public static Dictionary<string, string> HostAssemblies(IEnumerable<string> packageAssemblyNames)
    {
        var assemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // When the runtime gives no list, the empty string yields an empty map.
        string platform = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "";
        foreach (string path in platform.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // TryAdd keeps the first path for a name; later paths with the same name, compared
            // ignoring case, are dropped.
            assemblies.TryAdd(Path.GetFileNameWithoutExtension(path), path);
        }

        foreach (string name in packageAssemblyNames)
        {
            // Removal uses the map's ignore-case comparer, so "Foo" also removes "foo".
            assemblies.Remove(name);
        }

        return assemblies;
    }
}

internal sealed partial class PackageApiMismatchException : Exception
{
    public LocalPackage Package { get; }

    public IReadOnlyList<PackageApiProblem> Problems { get; }

    // Lists every API the package uses that the running version lacks.
    private static string Describe(LocalPackage package, IReadOnlyList<PackageApiProblem> problems)
    {
        var message = new System.Text.StringBuilder(
            $"{package.Name} {package.Version} was built for Galvolia {package.TargetVersion ?? "an unknown version"} " +
            $"and uses APIs that Galvolia {GalvoliaApplication.Version} does not have:");
        foreach (PackageApiProblem problem in problems)
        {
            // Each problem goes on its own indented line after the heading sentence.
            message.Append($"{Environment.NewLine}  {problem.Kind}: {problem.Api} ({problem.Assembly})");
        }

        return message.ToString();
    }
}
