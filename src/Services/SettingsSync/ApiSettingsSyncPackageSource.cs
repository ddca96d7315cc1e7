/*
 * Reports which plugins this device has installed and which plugins the signed-in account owns
 * online. Installed plugins come from the installed-package repository, reduced to one entry per
 * ID with its highest version. The library is read page by page through authenticated API calls,
 * and each package's display name is recorded along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvolia.Api.Clients;
using Galvolia.Api.Objects;
using NuGet.Versioning;

namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// Reports the installed plugins and the plugins of the signed-in account's library. The library is only
/// enumerated for the account that is signed in.
/// </summary>
internal sealed class ApiSettingsSyncPackageSource : ISettingsSyncPackageSource
{
    internal const int PageSize = 30;

    private readonly GalvoliaApiApplication _app;

    public ApiSettingsSyncPackageSource(GalvoliaApiApplication app)
    {
        _app = app;
    }

    public IReadOnlyList<SettingsSyncEnvironmentPackage>? GetInstalled()
    {
        var repository = _app.GetResource<InstalledPackageRepository>();
        // When the repository reports no complete profile list, null is returned instead of a
        // partial list.
        if (!repository.TryGetCompleteProfilePackages(out var profilePackages))
        {
            return null;
        }

        var packages = new List<SettingsSyncEnvironmentPackage>();
        // IDs are grouped without regard to case, and only the highest version in each group is
        // kept; for example, "Foo" 1.0.0 and "foo" 2.1.0 give one entry, "foo" at 2.1.0.
        packages.AddRange(profilePackages
            .GroupBy(package => package.Id, StringComparer.OrdinalIgnoreCase)
            .Select(versions => versions.MaxBy(package => package.Version)!)
            .Select(package => new SettingsSyncEnvironmentPackage(package.Id, package.Version.ToNormalizedString())));

        return packages.AsReadOnly();
    }

    public async Task<IReadOnlyCollection<string>> GetLibraryAsync(string accountId, CancellationToken cancellationToken)
    {
        var user = _app.AuthenticatedUser.Value;
        // A missing user, or a user other than the requested account, ends the call before any
        // request is sent.
        if (user == null || user.Profile.Id != accountId)
        {
            throw new SettingsSyncException(SettingsSyncErrorKind.SignedOut);
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var offset = 0;
        while (true)
        {
            var page = (await _app.SendAuthenticatedAsync(
                (_, token) => _app.Library.GetLibrary(offset, PageSize),
                cancellationToken,
                user).ConfigureAwait(false)).Value;
            var before = names.Count;
            foreach (var item in page)
            {
                names.Add(item.Package.Name);
                PackageDisplayNames.Default.Remember(item.Package.Name, item.Package.DisplayName);
            }

            // Full page means there may be more: continue while the window still yields new names. A short
            // page, or one that adds nothing unseen, is the end of the library.
            if (page.Length < PageSize || names.Count == before)
            {
                break;
            }

            // The offset moves by the number of items received, so pages of 30, 30 and 12 are read
            // at offsets 0, 30 and 60.
            offset += page.Length;
        }

        return names;
    }
}
