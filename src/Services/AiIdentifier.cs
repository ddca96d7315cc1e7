/*
 * Normalizes the identifiers of job statuses and outcomes: surrounding spaces are dropped, and a
 * null, empty or blank identifier is refused.
 */
namespace Galvolia.Api.Services;

internal static class AiIdentifier
{
    public static string Normalize(string value, string paramName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, paramName);
        return value.Trim();
    }
}
