/*
 * Wraps the hosted Git repository endpoints behind locally validated calls. The repository and
 * token methods check their arguments first: IDs must be non-empty GUIDs, sent in "D" form, names
 * go through IsValidRepositoryName, and token name and scope are checked too. Each then passes
 * SendAsync a delegate that takes an authorization value and a cancellation token. Most delegates
 * call the Refit client at _app.GitRepositories, while the thumbnail ones build raw requests on
 * _app.HttpClient. MapError turns a failed status, plus for 409 the server's JSON "message" field,
 * into a HostedGitApiException carrying a HostedGitError and localized text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Galvolia.Api.Clients;
using Galvolia.Api.Objects;
using Galvolia.Language;
using Refit;

namespace Galvolia.Api.Services;

public sealed partial class HostedGitRepositoryService : IGalvoliaApiResource
{
    /// <summary>
    /// Shared limit for repository names, token names and the generated desktop token name.
    /// </summary>
    private const int MaxNameLength = 80;
    /// <summary>
    /// 1 MiB (1,048,576 bytes), enforced both when rejecting uploads and when capping downloads.
    /// </summary>
    public const int MaxThumbnailBytes = 1024 * 1024;
    private readonly GalvoliaApiApplication _app;

    internal TimeSpan ThumbnailDownloadTimeout { get; set; } = TimeSpan.FromSeconds(15);

    internal HostedGitRepositoryService(GalvoliaApiApplication app)
    {
        _app = app;
    }

    /// <summary>
    /// Length is checked on the untrimmed string, so "  a  " passes here and ValidateName later
    /// trims it to "a". Null fails the pattern, whitespace-only strings are rejected, and so is any
    /// control character or either slash.
    /// </summary>
    public static bool IsValidRepositoryName(string name)
    {
        return name is { Length: > 0 and <= MaxNameLength } &&
               !string.IsNullOrWhiteSpace(name) &&
               !name.Any(c => char.IsControl(c) || c is '/' or '\\');
    }

    public static string CreateDesktopTokenName() => CreateDesktopTokenName(Environment.MachineName);

    internal static string CreateDesktopTokenName(string machineName)
    {
        // Control characters are dropped before trimming, so a name made only of them ends up
        // empty.
        string safeName = new string(machineName.Where(c => !char.IsControl(c)).ToArray()).Trim();
        const string prefix = "Galvolia Desktop (";
        // The prefix "Galvolia Desktop (" is 15 characters and one more is reserved for the closing
        // parenthesis, so 80 - 15 - 1 = 64 and the result never exceeds MaxNameLength.
        int available = MaxNameLength - prefix.Length - 1;
        if (safeName.Length > available)
        {
            // If character 64 is a high surrogate, cutting there would split a surrogate pair, so
            // only 63 characters are kept.
            int length = char.IsHighSurrogate(safeName[available - 1]) ? available - 1 : available;
            safeName = safeName[..length];
        }

        // An empty machine name falls back to the bare label with no parentheses.
        return safeName.Length == 0 ? "Galvolia Desktop" : prefix + safeName + ")";
    }

    public async Task<IReadOnlyList<GitRepositorySummary>> ListAsync(CancellationToken cancellationToken = default, AuthenticatedUser? expectedUser = null)
    {
        // collection: true is the flag that, in MapError, reports a 404 as Unavailable instead of
        // NotFound.
        GitRepositoryListResponse response = await SendAsync(_app.GitRepositories.List, cancellationToken, expectedUser, collection: true).ConfigureAwait(false);
        return response.Repositories;
    }

    public Task<GitRepositorySummary> CreateAsync(
        string name,
        Guid creationId,
        AuthenticatedUser expectedUser,
        CancellationToken cancellationToken = default)
    {
        // Unlike the list and get calls, creation requires an expected user, and its profile ID is
        // also sent in the request body.
        ArgumentNullException.ThrowIfNull(expectedUser);
        // The creation ID must be a non-empty GUID, and the name is sent trimmed.
        CreateGitRepositoryRequest request = new(ValidateName(name), ValidateId(creationId), expectedUser.Profile.Id);
        return SendAsync(
            (auth, token) => _app.GitRepositories.Create(auth, request, token),
            cancellationToken, expectedUser, collection: true);
    }

    public Task<GitRepositorySummary> GetAsync(
        Guid repositoryId,
        CancellationToken cancellationToken = default,
        AuthenticatedUser? expectedUser = null)
    {
        string id = ValidateId(repositoryId);
        return SendAsync((auth, token) => _app.GitRepositories.Get(auth, id, token), cancellationToken, expectedUser);
    }

    public Task<GitRepositorySummary> RenameAsync(Guid repositoryId, string name, CancellationToken cancellationToken = default)
    {
        string id = ValidateId(repositoryId);
        RenameGitRepositoryRequest request = new(ValidateName(name));
        // No expected user is passed, so no account check is requested for renames.
        return SendAsync((auth, token) => _app.GitRepositories.Rename(auth, id, request, token), cancellationToken);
    }

    public Task DeleteAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        // Forwards a null expected user to the overload below.
        return DeleteAsync(repositoryId, cancellationToken, expectedUser: null);
    }

    public Task DeleteAsync(Guid repositoryId, CancellationToken cancellationToken, AuthenticatedUser expectedUser)
    {
        string id = ValidateId(repositoryId);
        return SendAsync((auth, token) => _app.GitRepositories.Delete(auth, id, token), cancellationToken, expectedUser);
    }

    public Task<GitRepositorySummary> UploadThumbnailAsync(
        Guid repositoryId,
        ReadOnlyMemory<byte> pngBytes,
        AuthenticatedUser expectedUser,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expectedUser);
        string id = ValidateId(repositoryId);
        // Only the byte count is checked here, not the PNG format; an empty payload or more than
        // 1,048,576 bytes is rejected.
        if (pngBytes.IsEmpty || pngBytes.Length > MaxThumbnailBytes)
            throw new ArgumentException("Thumbnail must be a non-empty PNG up to 1 MiB.", nameof(pngBytes));
        // Copied once, so every run of Send builds its content from the same array.
        byte[] payload = pngBytes.ToArray();
        // A new HttpRequestMessage is created on each run because a request message cannot be sent
        // twice.
        async Task<GitRepositorySummary> Send(string auth, CancellationToken token)
        {
            using HttpRequestMessage request = new(HttpMethod.Put, $"/api/v3/repos/{id}/thumbnail");
            // TryAddWithoutValidation passes the authorization value through unparsed.
            request.Headers.TryAddWithoutValidation("Authorization", auth);
            ByteArrayContent content = new(payload);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            request.Content = content;
            using HttpResponseMessage response = await _app.HttpClient
                .SendAsync(request, token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                // collection: false keeps a 404 as NotFound for a single repository.
                throw MapError(response.StatusCode, body, collection: false);
            }

            GitRepositorySummary? summary = await response.Content.ReadFromJsonAsync<GitRepositorySummary>(token).ConfigureAwait(false);
            // A success response whose JSON body is null is still reported as RequestFailed,
            // carrying the success status code.
            return summary ?? throw new HostedGitApiException(
                HostedGitError.RequestFailed,
                Strings.HostedGit_RequestFailed,
                response.StatusCode);
        }

        return SendAsync(Send, cancellationToken, expectedUser);
    }

    public async Task<byte[]?> DownloadThumbnailAsync(
        Guid repositoryId,
        CancellationToken cancellationToken = default,
        AuthenticatedUser? expectedUser = null)
    {
        string id = ValidateId(repositoryId);
        async Task<byte[]?> Send(string auth, CancellationToken token)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, $"/api/v3/repos/{id}/thumbnail");
            request.Headers.TryAddWithoutValidation("Authorization", auth);
            using HttpResponseMessage response = await _app.HttpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            // A missing thumbnail is a normal outcome and yields null rather than an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                throw MapError(response.StatusCode, body, collection: false);
            }

            // A declared length over the cap returns null without reading the body.
            if (response.Content.Headers.ContentLength is > MaxThumbnailBytes)
                return null;
            // Stream + cap rather than ReadAsByteArrayAsync so an oversized body
            // is never buffered whole.
            await using Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // Preallocates only when the declared length is known and within 1..MaxThumbnailBytes;
            // otherwise the stream grows as needed.
            int initialCapacity = response.Content.Headers.ContentLength is > 0 and <= MaxThumbnailBytes
                ? (int)response.Content.Headers.ContentLength.Value
                : 0;
            using MemoryStream destination = new(initialCapacity);
            byte[] buffer = new byte[16 * 1024];
            int total = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0)
                    break;
                total += read;
                // The cap is inclusive: 64 reads of 16 KiB total exactly 1,048,576 bytes and
                // succeed, while one more byte returns null before anything is written.
                if (total > MaxThumbnailBytes)
                    return null;
                destination.Write(buffer, 0, read);
            }

            // An empty body is treated like no thumbnail.
            return total > 0 ? destination.ToArray() : null;
        }

        return await SendAsync(Send, cancellationToken, expectedUser, nonRetryable: true).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GitAccessTokenSummary>> ListTokensAsync(Guid repositoryId, CancellationToken cancellationToken = default)
    {
        string id = ValidateId(repositoryId);
        GitAccessTokenListResponse response = await SendAsync(
            (auth, token) => _app.GitRepositories.ListTokens(auth, id, token),
            cancellationToken).ConfigureAwait(false);
        return response.Tokens;
    }

    public Task<CreatedGitAccessToken> CreateTokenAsync(
        Guid repositoryId,
        CreateGitAccessTokenRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        string id = ValidateId(repositoryId);
        // The token name is checked before trimming. Whitespace-only names and control characters
        // are rejected, but slashes are allowed, unlike repository names.
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > MaxNameLength ||
            request.Name.Any(char.IsControl))
        {
            throw new ArgumentException(Strings.HostedGit_InvalidTokenName, nameof(request));
        }

        // Scope must be exactly "read" or "write"; the match is case-sensitive.
        if (request.Scope is not ("read" or "write"))
            throw new ArgumentException(Strings.HostedGit_InvalidTokenScope, nameof(request));
        return SendAsync(
            (auth, token) => _app.GitRepositories.CreateToken(auth, id, request with { Name = request.Name.Trim() }, token),
            cancellationToken);
    }

    public Task RevokeTokenAsync(Guid repositoryId, Guid tokenId, CancellationToken cancellationToken = default)
    {
        // Both GUIDs are validated and formatted before any request is made.
        return RevokeTokenAsync(ValidateId(repositoryId), ValidateId(tokenId), cancellationToken);
    }

    private Task RevokeTokenAsync(
        string repositoryId,
        string tokenId,
        CancellationToken cancellationToken,
        AuthenticatedUser? expectedUser = null)
    {
        return SendAsync(
            (auth, token) => _app.GitRepositories.RevokeToken(auth, repositoryId, tokenId, token),
            cancellationToken,
            expectedUser);
    }

    private void EnsureExpectedUser(AuthenticatedUser? expectedUser)
    {
        // Comparison is by reference, so a distinct AuthenticatedUser instance with equal data
        // still counts as a changed account; a null expectedUser skips the check.
        if (expectedUser is not null && !ReferenceEquals(expectedUser, _app.AuthenticatedUser.Value))
        {
            throw new HostedGitApiException(HostedGitError.AccountChanged, Strings.HostedGit_AccountChanged);
        }
    }

    private static HostedGitApiException MapError(ApiException exception, bool collection)
        => MapError(exception.StatusCode, exception.Content, collection);

    /// <summary>
    /// 401 maps to AuthenticationRequired, 503 to Unavailable, 404 depends on the collection flag,
    /// and 409 is refined by the server message. Any other status becomes RequestFailed.
    /// </summary>
    private static HostedGitApiException MapError(HttpStatusCode statusCode, string? content, bool collection) => statusCode switch
    {
        HttpStatusCode.Unauthorized => new(HostedGitError.AuthenticationRequired, Strings.HostedGit_AuthenticationRequired, statusCode),
        HttpStatusCode.ServiceUnavailable => new(HostedGitError.Unavailable, Strings.HostedGit_Unavailable, statusCode),
        HttpStatusCode.NotFound => collection
            ? new(HostedGitError.Unavailable, Strings.HostedGit_Unavailable, statusCode)
            : new(HostedGitError.NotFound, Strings.HostedGit_NotFound, statusCode),
        HttpStatusCode.Conflict => ReadApiMessage(content) switch
        {
            "Repository limit reached" => new(HostedGitError.RepositoryLimit, Strings.HostedGit_RepositoryLimit, statusCode),
            "Access token limit reached" => new(HostedGitError.TokenLimit, Strings.HostedGit_TokenLimit, statusCode),
            "The authenticated account changed; retry with the original account" => new(HostedGitError.AccountChanged, Strings.HostedGit_AccountChanged, statusCode),
            _ => new(HostedGitError.Conflict, Strings.HostedGit_Conflict, statusCode),
        },
        _ => new(HostedGitError.RequestFailed, Strings.HostedGit_RequestFailed, statusCode),
    };

    /// <summary>
    /// Returns the "message" string only when the body is a JSON object with a string property of
    /// that name. Empty, malformed or differently shaped content gives null, so MapError uses its
    /// default branch.
    /// </summary>
    private static string? ReadApiMessage(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(content);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("message", out JsonElement message) &&
                   message.ValueKind == JsonValueKind.String
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ValidateName(string name)
    {
        if (!IsValidRepositoryName(name))
            throw new ArgumentException(Strings.HostedGit_InvalidRepositoryName, nameof(name));
        // The name is validated untrimmed and then returned trimmed, so length limits apply to the
        // raw input.
        return name.Trim();
    }

    private static string ValidateId(Guid id)
    {
        // The empty GUID is rejected, and the same message is used even when the ID is a token ID.
        if (id == Guid.Empty)
            throw new ArgumentException(Strings.HostedGit_InvalidRepositoryId, nameof(id));
        // "D" format gives the 36-character hyphenated form used in request paths.
        return id.ToString("D");
    }
}
