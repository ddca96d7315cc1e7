/*
 * Provides the three standard job outcome identifiers, each created once and shared by every read.
 */
namespace Galvolia.Api.Services;

public static class AiJobOutcomes
{
    public static AiJobOutcomeId Succeeded { get; } = new("succeeded");

    public static AiJobOutcomeId Failed { get; } = new("failed");

    public static AiJobOutcomeId Canceled { get; } = new("canceled");
}
