/*
 * The app's connection to the account/API service. The base URL is the GALVOLIA_API_URL setting.
 * Every request goes through NativeProofHandler, which signs it with the device key; the typed
 * clients are the checked-in Refit proxies over the same HttpClient. Signing in runs the OAuth code
 * flow with PKCE and sets AuthenticatedUser; SendAuthenticatedAsync runs a call inside the user's
 * authentication scope and renews the tokens once when the service refuses them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Web;
using Galvolia.Api.Clients;
using Refit;

namespace Galvolia.Api;

internal sealed class GalvoliaApiApplication : IDisposable
{
    internal const string BaseUrlSetting = "GALVOLIA_API_URL";
    internal const string RedirectUri = "galvolia://auth/callback";

    public static RefitSettings RefitSettings { get; } =
        new(new SystemTextJsonContentSerializer(new JsonSerializerOptions(JsonSerializerDefaults.Web)));

    // The cached settings copies belong to the service they came from.
    internal static string SettingsSyncServerKey => new Uri(ReadBaseUrl()).GetLeftPart(UriPartial.Authority);

    private readonly BehaviorSubject<AuthenticatedUser?> _user = new(null);
    private readonly ConcurrentDictionary<Type, IGalvoliaApiResource> _resources = new();
    private readonly SemaphoreSlim _renewGate = new(1, 1);
    private readonly HttpClient _transport = new(new SocketsHttpHandler { AllowAutoRedirect = false });

    public GalvoliaApiApplication()
    {
        BaseUrl = ReadBaseUrl();
        AuthenticatedUser = new(_user);
        HttpClient = new HttpClient(new NativeProofHandler(_transport, () => _user.Value?.Authentication, new Uri(BaseUrl)))
        {
            BaseAddress = new Uri(BaseUrl)
        };
        Account = RestService.For<IAccountClient>(HttpClient, RefitSettings);
        App = RestService.For<IAppClient>(HttpClient, RefitSettings);
        Discover = RestService.For<IDiscoverClient>(HttpClient, RefitSettings);
        Files = RestService.For<IFilesClient>(HttpClient, RefitSettings);
        Library = RestService.For<ILibraryClient>(HttpClient, RefitSettings);
        Packages = RestService.For<IPackagesClient>(HttpClient, RefitSettings);
        Releases = RestService.For<IReleasesClient>(HttpClient, RefitSettings);
        Users = RestService.For<IUsersClient>(HttpClient, RefitSettings);
    }

    public string BaseUrl { get; }
    public HttpClient HttpClient { get; }
    public IAccountClient Account { get; }
    public IAppClient App { get; }
    public IDiscoverClient Discover { get; }
    public IFilesClient Files { get; }
    public ILibraryClient Library { get; }
    public IPackagesClient Packages { get; }
    public IReleasesClient Releases { get; }
    public IUsersClient Users { get; }

    /// <summary>
    /// Null while signed out; each sign-in emits a new user.
    /// </summary>
    public SynchronizedReadOnlyReactiveProperty<AuthenticatedUser?> AuthenticatedUser { get; }

    /// <summary>
    /// The browser step is the caller's: it opens the authorize URL and returns the redirect URL
    /// that carries the code and the state.
    /// </summary>
    public async Task<AuthenticatedUser> SignInAsync(Func<Uri, CancellationToken, Task<Uri>> browser, CancellationToken ct)
    {
        NativeAuthorization authorization = NativeOAuthClient.CreateAuthorization(BaseUrl, RedirectUri);
        Uri redirect = await browser(authorization.Url, ct).ConfigureAwait(false);
        var query = HttpUtility.ParseQueryString(redirect.Query);
        if (query["state"] != authorization.State || query["code"] is not { Length: > 0 } code)
        {
            throw new InvalidOperationException($"Sign-in was not completed: {query["error"] ?? "the answer does not match"}.");
        }
        AuthResponse authentication = await NativeOAuthClient.ExchangeAsync(HttpClient, authorization, code, ct).ConfigureAwait(false);
        ProfileResponse profile = await NativeOAuthClient.GetProfileAsync(HttpClient, authentication, ct).ConfigureAwait(false);
        var user = new AuthenticatedUser(profile, authentication);
        _user.OnNext(user);
        return user;
    }

    public void SignOut() => _user.OnNext(null);

    /// <summary>
    /// Throws InvalidOperationException when nobody is signed in, or when expectedUser is given
    /// and another account is signed in.
    /// </summary>
    public async Task<AuthenticatedApiResult<T>> SendAuthenticatedAsync<T>(
        Func<AuthenticatedUser, CancellationToken, Task<T>> send,
        CancellationToken ct,
        AuthenticatedUser? expectedUser = null)
    {
        AuthenticatedUser user = _user.Value ?? throw new InvalidOperationException("No account is signed in.");
        if (expectedUser is not null && expectedUser.Profile.Id != user.Profile.Id)
        {
            throw new InvalidOperationException("Another account is signed in.");
        }
        for (bool renewed = false; ; renewed = true)
        {
            AuthResponse authentication = user.Authentication;
            try
            {
                using (NativeProofHandler.EnterAuthenticationScope(authentication))
                {
                    return new(await send(user, ct).ConfigureAwait(false), user);
                }
            }
            catch (Exception exception) when (!renewed && IsUnauthorized(exception))
            {
                await RenewAsync(user, authentication, ct).ConfigureAwait(false);
            }
        }
    }

    public T GetResource<T>() where T : class, IGalvoliaApiResource, new() =>
        (T)_resources.GetOrAdd(typeof(T), _ => new T());

    public void Dispose()
    {
        foreach (IDisposable resource in _resources.Values.OfType<IDisposable>())
            resource.Dispose();
        AuthenticatedUser.Dispose();
        HttpClient.Dispose();
        _transport.Dispose();
    }

    private static string ReadBaseUrl() =>
        Environment.GetEnvironmentVariable(BaseUrlSetting)?.TrimEnd('/') is { Length: > 0 } url
            ? url
            : throw new InvalidOperationException($"Set {BaseUrlSetting} to the account service's URL.");

    private static bool IsUnauthorized(Exception exception) =>
        exception is ApiException { StatusCode: HttpStatusCode.Unauthorized }
            or HttpRequestException { StatusCode: HttpStatusCode.Unauthorized };

    // Concurrent calls refused with the same tokens renew them once; a refused refresh token
    // signs the account out.
    private async Task RenewAsync(AuthenticatedUser user, AuthResponse refused, CancellationToken ct)
    {
        await _renewGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (user.Authentication == refused)
            {
                user.Authentication = await NativeOAuthClient.RefreshAsync(HttpClient, refused, ct).ConfigureAwait(false);
            }
        }
        catch (ApiException)
        {
            if (_user.Value == user) SignOut();
            throw;
        }
        finally
        {
            _renewGate.Release();
        }
    }
}
