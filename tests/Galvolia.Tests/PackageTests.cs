/*
 * Tests package handling: the check of a package's assemblies against the host's API, the range of
 * app versions a package supports, remembered display names, and the lock on a package file.
 * Compile uses Roslyn to build small assemblies that stand in for an older host, a newer host and
 * plugins. Those assemblies let the API check see a real missing method. Every file the tests
 * write goes under _root, a new temporary folder.
 */
using System.Xml.Linq;
using Galvolia.Api.Services;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using NuGet.Packaging;
using NuGet.Versioning;

namespace Galvolia.Tests;

public class PackageTests
{
    private readonly string _root = Directory.CreateTempSubdirectory("galvolia-packages-").FullName;

    /// <summary>
    /// The nuspec always has version 1.0.0, the same version the cache keys below are built with.
    /// </summary>
    private static LocalPackage Package(string id, string? title = null) => new(new NuspecReader(XDocument.Parse(
        $"<package><metadata><id>{id}</id><version>1.0.0</version>{(title is null ? "" : $"<title>{title}</title>")}</metadata></package>")));

    /// <summary>Compiles <paramref name="code"/> into <paramref name="folder"/>/<paramref name="name"/>.dll.</summary>
    private string Compile(string folder, string name, string code, params string[] references)
    {
        // Every assembly of the running runtime is referenced, plus any extra paths, so that a
        // plugin can compile against a chosen HostLib.
        IEnumerable<MetadataReference> platform = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator).Concat(references).Select(path => MetadataReference.CreateFromFile(path));
        // Each assembly gets its own folder, so the two HostLib builds do not overwrite each
        // other.
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, folder)).FullName, name + ".dll");
        var emitted = CSharpCompilation.Create(name, [CSharpSyntaxTree.ParseText(code)], platform,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(path);
        // A failed build fails the test, with the compiler diagnostics as the message.
        Assert.True(emitted.Success, string.Join("\n", emitted.Diagnostics));
        return path;
    }

    [Fact]
    public void RefusesAPackageThatCallsAnApiTheHostLacksAndRemembersOneThatPasses()
    {
        string host = Compile("host", "HostLib", "public static class Api { public static int Old() => 1; }");
        // The built HostLib adds New, which the host copy lacks, so a plugin can be built against
        // an API that is not there at run time.
        string built = Compile("built", "HostLib", "public static class Api { public static int Old() => 1; public static int New() => 2; }");
        string usesNew = Compile("new", "UsesNew", "public static class Plugin { public static int Run() => Api.New(); }", built);
        string usesOld = Compile("old", "UsesOld", "public static class Plugin { public static int Run() => Api.Old(); }", built);
        Dictionary<string, string> hosts = PackageCompatibility.HostAssemblies(["UsesNew", "UsesOld"]);
        // The HostLib entry is set to the older copy, so the check runs against an API without
        // New.
        hosts["HostLib"] = host;
        var cache = new PackageApiCheckCache(Path.Combine(_root, "packageApiChecks.json"));
        var compatibility = new PackageCompatibility(cache);

        // Expects exactly one problem, a missing method whose name contains New.
        var refused = Assert.Throws<PackageApiMismatchException>(() =>
            compatibility.EnsureCompatible(Package("Uses.New"), [usesNew], () => hosts));
        PackageApiProblem problem = Assert.Single(refused.Problems);
        Assert.Equal(PackageApiProblemKind.MissingMethod, problem.Kind);
        Assert.Contains("New", problem.Api);
        // The refused package has no pass recorded under a key made from its version, its
        // assemblies, the host map and the app version.
        Assert.False(cache.HasPassed("Uses.New", PackageApiCheckCache.CreateKey("1.0.0", [usesNew], hosts, GalvoliaApplication.Version)));

        // Does not throw, and the pass is recorded under the matching key.
        compatibility.EnsureCompatible(Package("Uses.Old"), [usesOld], () => hosts);
        Assert.True(cache.HasPassed("Uses.Old", PackageApiCheckCache.CreateKey("1.0.0", [usesOld], hosts, GalvoliaApplication.Version)));
    }

    [Fact]
    public void AVersionRangeHoldsItsLowerBoundButNotItsUpperOne()
    {
        // The range is half-open: 1.0.0 is inside it and 2.0.0 is not. Text that is not a range is
        // treated as supporting any version.
        Assert.True(PackageCompatibility.SupportsGalvoliaVersion("[1.0.0, 2.0.0)", NuGetVersion.Parse("1.0.0")));
        Assert.False(PackageCompatibility.SupportsGalvoliaVersion("[1.0.0, 2.0.0)", NuGetVersion.Parse("2.0.0")));
        Assert.True(PackageCompatibility.SupportsGalvoliaVersion("not a range", NuGetVersion.Parse("2.0.0")));
    }

    [Fact]
    public void ARememberedNameIsSavedOnceThePackageIsInstalled()
    {
        // The variable is set for the whole process, so it stays set for tests that run after this
        // one.
        Environment.SetEnvironmentVariable("GALVOLIA_APP_ROOT", _root);
        string file = Path.Combine(_root, "packageDisplayNames.json");
        var names = new PackageDisplayNames(file);
        int changes = 0;
        names.Changed += () => changes++;
        // The name is trimmed and Changed fires once. A lookup by the package id ignores case.
        names.Remember("Acme.Shapes", "  Shapes ");
        Assert.Equal(1, changes);
        Assert.Equal("Shapes", names.GetName(Package("acme.shapes")));
        // Not installed yet: the name is kept for this session only.
        Assert.Null(new PackageDisplayNames(file).Find("Acme.Shapes"));

        // A folder named id.version is created in the install path, so the package counts as
        // installed and KeepInstalled writes the name to the file.
        Directory.CreateDirectory(Path.Combine(Helper.InstallPath, "Acme.Shapes.1.0.0"));
        names.KeepInstalled("Acme.Shapes");
        Assert.Equal("Shapes", new PackageDisplayNames(file).Find("ACME.SHAPES"));
        // A package with no remembered name falls back to its nuspec title.
        Assert.Equal("Circle Tools", names.GetName(Package("Acme.Circles", "Circle Tools")));
    }

    [Fact]
    public async Task AHeldPackageFileLockKeepsASecondTakerWaitingUntilReleased()
    {
        string path = Path.Combine(_root, "locks", "package.lock");
        FileStream held = PackageFileLock.Acquire(path);
        // The second taker must stay pending while the first stream is held.
        Task<FileStream> waiting = PackageFileLock.AcquireAsync(path, CancellationToken.None);
        await Task.Delay(200);
        Assert.False(waiting.IsCompleted);

        held.Dispose();
        using FileStream taken = await waiting.WaitAsync(TimeSpan.FromSeconds(10));
        // With the lock now held by taken, a third attempt is cancelled after 100 ms.
        // ThrowsAnyAsync also accepts TaskCanceledException.
        using var cancel = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PackageFileLock.AcquireAsync(path, cancel.Token));
    }
}
