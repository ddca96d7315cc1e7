/*
 * The REST routes of the account/API service, one Refit interface per area. The checked-in proxies
 * under Refit/Implementation implement these; the application builds them with RestService.For.
 * None carries a token: NativeProofHandler adds it from the authentication scope.
 */
using Refit;

namespace Galvolia.Api.Clients;

/// <summary>
/// Exchange and Refresh both answer with the token response; Refit throws ApiException on a
/// non-success status, and SendAuthenticatedAsync checks that exception for a 401.
/// </summary>
internal interface IAccountClient
{
    [Get("/api/v3/account/storage")]
    Task<StorageUsageResponse> GetStorageUsage();

    [Post("/api/v3/auth/uri")]
    Task<CreateAuthUriResponse> CreateAuthUri([Body] CreateAuthUriRequest request);

    [Post("/api/v3/auth/refresh")]
    Task<AuthResponse> Refresh([Body] RefreshTokenRequest request);

    [Post("/api/v3/auth/exchange")]
    Task<AuthResponse> Exchange([Body] ExchangeRequest request);
}

internal interface IAppClient
{
    /// <summary>
    /// Parameters that the route template does not name, such as version here, are sent by Refit as
    /// query string values.
    /// </summary>
    [Get("/api/v3/app/updates/check")]
    Task<CheckForUpdatesResponse> CheckForUpdates(string version);

    /// <summary>
    /// version fills the route, and type, os, arch, standalone and prerelease go into the query
    /// string.
    /// </summary>
    [Get("/api/v3/app/updates/{version}")]
    Task<AppUpdateResponse> GetUpdate(string version, string type, string os, string arch, string standalone, string prerelease);
}

internal interface IDiscoverClient
{
    /// <summary>
    /// start and count page the results, for example start 0 and count 30 for the first thirty.
    /// </summary>
    [Get("/api/v3/discover/search")]
    Task<SimplePackageResponse[]> Search(string query, int start, int count);

    [Get("/api/v3/discover/featured")]
    Task<SimplePackageResponse[]> GetFeatured(int start, int count);
}

internal interface IFilesClient
{
    [Get("/api/v3/files/{id}")]
    Task<FileResponse> GetFile(string id);
}

internal interface ILibraryClient
{
    /// <summary>
    /// The POST and GET share one route; the POST body names the package to add.
    /// </summary>
    [Post("/api/v3/library")]
    Task<AcquirePackageResponse> AcquirePackage([Body] AcquirePackageRequest request);

    [Get("/api/v3/library")]
    Task<AcquirePackageResponse[]> GetLibrary(int start, int count);

    /// <summary>
    /// DeleteLibraryPackage returns no body, and a failure shows only as an exception.
    /// </summary>
    [Delete("/api/v3/library/{name}")]
    Task DeleteLibraryPackage(string name);
}

internal interface IPackagesClient
{
    [Get("/api/v3/packages/{name}")]
    Task<PackageResponse> GetPackage(string name);
}

internal interface IReleasesClient
{
    [Get("/api/v3/packages/{name}/releases")]
    Task<ReleaseResponse[]> GetReleases(string name, int start, int count);

    [Get("/api/v3/packages/{name}/releases/{version}")]
    Task<ReleaseResponse> GetRelease(string name, string version);
}

internal interface IUsersClient
{
    [Get("/api/v3/users/{name}")]
    Task<ProfileResponse> GetUser(string name);

    /// <summary>
    /// users/{name} looks up any account, while user returns the caller's own profile.
    /// </summary>
    [Get("/api/v3/user")]
    Task<ProfileResponse> GetSelf();

    [Get("/api/v3/users/{name}/packages")]
    Task<SimplePackageResponse[]> GetUserPackages(string name, int start, int count);
}
