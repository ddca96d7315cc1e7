/*
 * STAND-IN for the account service's settings sync documents: each account keeps named JSON
 * documents in memory, each with a revision that grows on every write. A write names the revision
 * it was based on and is refused with 409 when the document has moved on since (or was deleted),
 * and with 413 when the content is over the size cap.
 */
using System.Text.Json.Nodes;

namespace Galvolia.ApiStub;

public static class SettingsSyncRoutes
{
    public const int MaxContentBytes = 256 * 1024;

    public sealed record Document(long Revision, JsonObject Content);

    private const string Route = "/api/v3/settings-sync/documents";
    private static long _lastRevision;

    public static void Map(WebApplication app)
    {
        app.MapGet(Route, (HttpContext context) => WithDocuments(context, documents =>
            Results.Json(documents.Select(pair => new { name = pair.Key, revision = pair.Value.Revision }).ToArray())));

        app.MapGet(Route + "/{**name}", (HttpContext context, string name) => WithDocuments(context, documents =>
            documents.TryGetValue(name, out var document)
                ? Results.Json(new { revision = document.Revision, content = document.Content })
                : Results.NotFound()));

        app.MapPut(Route + "/{**name}", async (HttpContext context, string name) =>
        {
            JsonObject? body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            if (body?["content"] is not JsonObject content) return Results.BadRequest();
            if (content.ToJsonString().Length > MaxContentBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            long? baseRevision = body["baseRevision"]?.GetValue<long>();
            return WithDocuments(context, documents =>
            {
                long? current = documents.TryGetValue(name, out var document) ? document.Revision : null;
                if (current != baseRevision) return Results.Conflict(new { revision = current });
                long revision = Interlocked.Increment(ref _lastRevision);
                documents[name] = new Document(revision, (JsonObject)content.DeepClone());
                return Results.Json(new { revision });
            });
        });

        app.MapDelete(Route + "/{**name}", (HttpContext context, string name) =>
            WithDocuments(context, documents => documents.Remove(name) ? Results.NoContent() : Results.NotFound()));
    }

    private static IResult WithDocuments(HttpContext context, Func<Dictionary<string, Document>, IResult> answer)
    {
        if (StubAuth.Authenticate(context) is not { } account) return Results.Unauthorized();
        var documents = context.RequestServices.GetRequiredService<StubStore>().SettingsDocuments(account);
        lock (documents)
        {
            return answer(documents);
        }
    }
}
