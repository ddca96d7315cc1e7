using Galvolia.Api.Clients;

namespace Galvolia.Api;

/// <summary>
/// The signed-in account: its profile, and its tokens, which are replaced when they are renewed.
/// </summary>
internal sealed class AuthenticatedUser(ProfileResponse profile, AuthResponse authentication)
{
    public ProfileResponse Profile { get; } = profile;

    public AuthResponse Authentication { get; set; } = authentication;
}

internal sealed record AuthenticatedApiResult<T>(T Value, AuthenticatedUser User);
