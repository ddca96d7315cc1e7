/*
 * Tests sign-in against the stub server. They cover a full sign-in whose tokens are then used by
 * the library client. They check that a refused access token is renewed once and that the user is
 * signed out when the refresh token is also refused. They also check that the token endpoint
 * rejects a mismatched code verifier and a DPoP proof made for another URI.
 */
using System.Net;
using System.Net.Http.Json;
using System.Web;
using Galvolia.Api;
using Galvolia.Api.Clients;
using Refit;

namespace Galvolia.Tests;

public class SignInTests
{
    [Fact]
    public async Task SignsInAndCallsTheLibraryWithTheBoundToken()
    {
        using var app = await StubServer.SignInAsync("bob");

        Assert.Equal("bob", app.AuthenticatedUser.Value!.Profile.Id);
        var listed = await app.SendAuthenticatedAsync(async (_, _) =>
        {
            await app.Library.AcquirePackage(new AcquirePackageRequest { Name = "galvolia.shapes" });
            return await app.Library.GetLibrary(0, 30);
        }, CancellationToken.None);
        // The package is the single library entry, named as the library lists it rather than as it
        // was requested.
        Assert.Equal("Galvolia.Shapes", Assert.Single(listed.Value).Package.Name);
    }

    [Fact]
    public async Task RenewsARefusedTokenOnceAndSignsOutWhenTheRefreshIsRefused()
    {
        using var app = await StubServer.SignInAsync();
        var user = app.AuthenticatedUser.Value!;
        AuthResponse first = user.Authentication;
        // Expiring the token makes the server refuse the first call.
        StubServer.Store.Expire(first.Token);

        await app.SendAuthenticatedAsync((_, _) => app.Library.GetLibrary(0, 30), CancellationToken.None);
        // The call still succeeded, and the stored token changed, so the refusal led to a renewal
        // and a retry.
        Assert.NotEqual(first.Token, user.Authentication.Token);

        StubServer.Store.Expire(user.Authentication.Token);
        // Removing the refresh token makes the next renewal fail as well.
        StubServer.Store.RefreshTokens.TryRemove(user.Authentication.RefreshToken, out _);
        var refused = await Assert.ThrowsAsync<ApiException>(() =>
            app.SendAuthenticatedAsync((_, _) => app.Library.GetLibrary(0, 30), CancellationToken.None));
        Assert.Equal(ApiErrorCode.InvalidRefreshToken, (await refused.GetContentAsAsync<ApiErrorResponse>())!.ErrorCode);
        // The failed refresh surfaces as the API error and clears the signed-in user.
        Assert.Null(app.AuthenticatedUser.Value);
    }

    [Fact]
    public async Task RefusesAWrongVerifierAndAProofForAnotherUri()
    {
        using var app = new GalvoliaApiApplication();
        var authorization = NativeOAuthClient.CreateAuthorization(StubServer.Url, GalvoliaApiApplication.RedirectUri);
        // The authorization code is read from the query of the redirect the stub answers with.
        string code = HttpUtility.ParseQueryString((await StubServer.FollowAsync(authorization.Url, "carol", default)).Query)["code"]!;

        // Only the verifier is replaced, so it no longer matches the authorization the code was
        // issued for.
        var wrongVerifier = authorization with { Verifier = NativeProofKey.Encode(new byte[32]) };
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            NativeOAuthClient.ExchangeAsync(app.HttpClient, wrongVerifier, code, default));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        // The same form, proven for another URI of the same server, is refused too.
        using var transport = new HttpClient();
        // The request is built by hand with the correct verifier, so only the DPoP proof can cause
        // the refusal.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{StubServer.Url}/api/auth/oauth2/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["client_id"] = NativeOAuthClient.ClientId, ["code"] = code,
                ["redirect_uri"] = authorization.RedirectUri, ["code_verifier"] = authorization.Verifier
            })
        };
        // The proof is signed for the library URI, not for the token endpoint it is sent to.
        request.Headers.Add("DPoP", NativeProofKey.Sign(authorization.PrivateKey, HttpMethod.Post, new Uri($"{StubServer.Url}/api/v3/library")));
        using var response = await transport.SendAsync(request);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("invalid_dpop_proof", (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["error"]);

        // The code is still good for the right verifier and proof, and the profile is carol's.
        var tokens = await NativeOAuthClient.ExchangeAsync(app.HttpClient, authorization, code, default);
        Assert.Equal("carol", (await NativeOAuthClient.GetProfileAsync(app.HttpClient, tokens, default)).Id);
    }
}
