/*
 * A package as its nuspec describes it. TargetVersion is the lowest Galvolia version of its
 * dependency on the Galvolia package, the version it was built against; null without one.
 */
using NuGet.Packaging;

namespace Galvolia.Api.Services;

internal sealed class LocalPackage(NuspecReader nuspec)
{
    internal const string GalvoliaPackageId = "Galvolia";

    public string Name { get; } = nuspec.GetId();

    public string Version { get; } = nuspec.GetVersion().ToNormalizedString();

    public string? TargetVersion { get; } = nuspec.GetDependencyGroups()
        .SelectMany(group => group.Packages)
        .FirstOrDefault(dependency => dependency.Id.Equals(GalvoliaPackageId, StringComparison.OrdinalIgnoreCase))
        ?.VersionRange.MinVersion?.ToNormalizedString();

    public string? Tags { get; } = nuspec.GetTags();

    public string? DisplayName { get; } = nuspec.GetTitle();
}
