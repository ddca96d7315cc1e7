/*
 * The packages installed in the current profile, as the application last listed them. Until the
 * application has handed in a complete list, none is reported.
 */
using System.Diagnostics.CodeAnalysis;

using NuGet.Packaging.Core;

namespace Galvolia.Api.Objects;

internal sealed class InstalledPackageRepository : IGalvoliaApiResource
{
    private volatile IReadOnlyList<PackageIdentity>? _profilePackages;

    public void SetProfilePackages(IEnumerable<PackageIdentity> packages) => _profilePackages = [.. packages];

    public bool TryGetCompleteProfilePackages([NotNullWhen(true)] out IReadOnlyList<PackageIdentity>? packages)
    {
        packages = _profilePackages;
        return packages is not null;
    }
}
