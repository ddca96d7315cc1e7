/*
 * What a job status means to the app, and the lookup from a status to that meaning.
 */
namespace Galvolia.Api.Services;

public enum AiJobStatusSemantics
{
    /// <summary>A status that no one registered.</summary>
    Unknown,
    Pending,
    Running,
    Finished
}

public interface IAiJobStatusResolver
{
    AiJobStatusSemantics Resolve(AiJobStatusId status);
}
