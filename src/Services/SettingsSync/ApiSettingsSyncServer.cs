/*
 * The account's settings sync documents on the service, reached through the application's
 * authenticated client as the given user. Each request names the device and the client version.
 * Failures become SettingsSyncException: no answer is Offline, a refused session SignedOut, 409
 * Conflict, 413 TooLarge and any other error ServerError; a document that is not there reads as
 * null and deletes as done.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed class ApiSettingsSyncServer(GalvoliaApiApplication app, AuthenticatedUser user, string deviceName, string clientVersion)
    : ISettingsSyncServer
{
    private const string Route = "api/v3/settings-sync/documents";

    public async Task<IReadOnlyList<SettingsSyncDocumentInfo>> ListAsync(CancellationToken cancellationToken) =>
        await SendAsync(HttpMethod.Get, Route, null, null, async (response, token) =>
            (IReadOnlyList<SettingsSyncDocumentInfo>?)await response.Content
                .ReadFromJsonAsync<SettingsSyncDocumentInfo[]>(token).ConfigureAwait(false)
            ?? [], cancellationToken).ConfigureAwait(false);

    public Task<SettingsSyncRemoteDocument?> GetAsync(string name, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, DocumentRoute(name), null, name, (response, token) =>
            response.StatusCode == HttpStatusCode.NotFound
                ? Task.FromResult<SettingsSyncRemoteDocument?>(null)
                : response.Content.ReadFromJsonAsync<SettingsSyncRemoteDocument>(token),
            cancellationToken);

    public async Task<long> PutAsync(string name, long? baseRevision, JsonObject content, CancellationToken cancellationToken)
    {
        JsonObject body = new() { ["baseRevision"] = baseRevision, ["content"] = content.DeepClone() };
        JsonObject? answer = await SendAsync(HttpMethod.Put, DocumentRoute(name), body, name, (response, token) =>
            response.Content.ReadFromJsonAsync<JsonObject>(token), cancellationToken).ConfigureAwait(false);
        return answer?["revision"]?.GetValue<long>() ?? throw new SettingsSyncException(SettingsSyncErrorKind.ServerError, name);
    }

    public Task DeleteAsync(string name, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Delete, DocumentRoute(name), null, name, (_, _) => Task.FromResult(true), cancellationToken);

    // Each segment of a part's name, such as "pkg/a", is escaped on its own.
    private static string DocumentRoute(string name) =>
        Route + "/" + string.Join('/', name.Split('/').Select(Uri.EscapeDataString));

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string route,
        JsonObject? body,
        string? document,
        Func<HttpResponseMessage, CancellationToken, Task<T>> read,
        CancellationToken cancellationToken)
    {
        try
        {
            return (await app.SendAuthenticatedAsync(async (_, token) =>
            {
                using HttpRequestMessage request = new(method, route) { Content = body is null ? null : JsonContent.Create(body) };
                request.Headers.Add("X-Galvolia-Device", deviceName);
                request.Headers.Add("X-Galvolia-Version", clientVersion);
                using HttpResponseMessage response = await app.HttpClient.SendAsync(request, token).ConfigureAwait(false);
                // A refused token is thrown as it is, so that the application renews it once.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    response.EnsureSuccessStatusCode();
                if (response.StatusCode == HttpStatusCode.Conflict)
                    throw new SettingsSyncException(SettingsSyncErrorKind.Conflict, document);
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                    throw new SettingsSyncException(SettingsSyncErrorKind.TooLarge, document);
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
                    throw new SettingsSyncException(SettingsSyncErrorKind.ServerError, document);
                return await read(response, token).ConfigureAwait(false);
            }, cancellationToken, user).ConfigureAwait(false)).Value;
        }
        catch (HttpRequestException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized)
        {
            throw new SettingsSyncException(SettingsSyncErrorKind.SignedOut, document, exception);
        }
        catch (HttpRequestException exception)
        {
            throw new SettingsSyncException(SettingsSyncErrorKind.Offline, document, exception);
        }
        catch (InvalidOperationException exception)
        {
            // Nobody, or another account, is signed in.
            throw new SettingsSyncException(SettingsSyncErrorKind.SignedOut, document, exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new SettingsSyncException(SettingsSyncErrorKind.ServerError, document, exception);
        }
    }
}
