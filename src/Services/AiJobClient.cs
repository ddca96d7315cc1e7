/*
 * Reads the user's AI job history from the server, either as one page of jobs at a cursor or as a
 * single job found by its idempotency key. Both methods follow the same path. Each links the
 * caller's token through the application, opens a client activity and sends an authenticated
 * request. It then maps the response to models and converts Refit API errors into exceptions,
 * using the activity.
 */
using System.Collections.Immutable;
using Galvolia.Api.Clients;

namespace Galvolia.Api.Services;

internal sealed class AiJobClient(GalvoliaApiApplication application) : IAiJobClient, IGalvoliaApiResource
{
    public async Task<AiJobPage> GetPageAsync(
        AiJobPageRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // This source is disposed when the method exits, and the request runs on its token rather
        // than the caller's token directly.
        using var lifetimeCancellation = application.CreateLifetimeLinkedTokenSource(cancellationToken);
        using var activity = application.ActivitySource.StartActivity(
            "AiJobClient.GetPage",
            System.Diagnostics.ActivityKind.Client);

        try
        {
            AuthenticatedApiResult<AiJobHistoryPageResponse> response = await application
                .SendAuthenticatedAsync<AiJobHistoryPageResponse>(
                    (authorization, token) => application.Ai.GetJobs(
                        authorization,
                        request.Cursor,
                        request.Limit,
                        token),
                    lifetimeCancellation.Token)
                .ConfigureAwait(false);
            // A missing job list gives an empty page instead of a null-reference failure.
            AiJob[] jobs = (response.Value.Jobs ?? [])
                .Select(AiModelMapper.ToModel)
                .ToArray();
            // Blank or whitespace cursors become null, so a caller can stop paging when the
            // returned cursor is null.
            string? next = string.IsNullOrWhiteSpace(response.Value.NextCursor)
                ? null
                : response.Value.NextCursor;

            return new AiJobPage(jobs.ToImmutableArray(), next);
        }
        catch (Refit.ApiException exception)
        {
            // Only Refit API errors are converted, and cancellation and all other exceptions
            // propagate unchanged.
            throw await AiErrorConverter.ConvertAsync(exception, activity).ConfigureAwait(false);
        }
    }

    public async Task<AiJob> GetByIdempotencyKeyAsync(
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // The validator allows an absent key, but this lookup needs one, so a null result becomes
        // an ArgumentException.
        string key = AiRequestLimits.ValidateOptionalIdempotencyKey(idempotencyKey, nameof(idempotencyKey))
                     ?? throw new ArgumentException(
                         "An idempotency key is required.",
                         nameof(idempotencyKey));
        using var lifetimeCancellation = application.CreateLifetimeLinkedTokenSource(cancellationToken);
        using var activity = application.ActivitySource.StartActivity(
            "AiJobClient.GetByIdempotencyKey",
            System.Diagnostics.ActivityKind.Client);

        try
        {
            AuthenticatedApiResult<AiJobHistoryResponse> response = await application
                .SendAuthenticatedAsync<AiJobHistoryResponse>(
                    (authorization, token) => application.Ai.GetJobByIdempotencyKey(
                        authorization,
                        key,
                        token),
                    lifetimeCancellation.Token)
                .ConfigureAwait(false);
            return AiModelMapper.ToModel(response.Value);
        }
        catch (Refit.ApiException exception)
        {
            throw await AiErrorConverter.ConvertAsync(exception, activity).ConfigureAwait(false);
        }
    }
}
