namespace Galvolia.Api.Services;

// What a hosted Git failure was, carried by HostedGitApiException.
public enum HostedGitError
{
    AccountChanged,
    AuthenticationRequired,
    Unavailable,
    NotFound,
    RepositoryLimit,
    TokenLimit,
    Conflict,
    RequestFailed
}
