/*
 * Maps job status identifiers to their meaning through a fixed table built once in the
 * constructor. Lookups ignore case.
 */
namespace Galvolia.Api.Services;

public sealed class AiJobStatusMap : IAiJobStatusResolver
{
    private readonly Dictionary<string, AiJobStatusSemantics> _statuses;

    public AiJobStatusMap(IEnumerable<KeyValuePair<AiJobStatusId, AiJobStatusSemantics>> statuses)
    {
        ArgumentNullException.ThrowIfNull(statuses);

        // Because keys ignore case, "Running" and "running" collide, and the constructor rejects
        // the second one as a duplicate.
        _statuses = new Dictionary<string, AiJobStatusSemantics>(
            StringComparer.OrdinalIgnoreCase);
        foreach ((AiJobStatusId status, AiJobStatusSemantics semantics) in statuses)
        {
            if (!_statuses.TryAdd(status.Value, semantics))
            {
                throw new ArgumentException(
                    $"Job status '{status}' is registered more than once.",
                    nameof(statuses));
            }
        }
    }

    public AiJobStatusSemantics Resolve(AiJobStatusId status)
    {
        // A status that was never registered resolves to Unknown instead of throwing.
        return _statuses.TryGetValue(status.Value, out AiJobStatusSemantics semantics)
            ? semantics
            : AiJobStatusSemantics.Unknown;
    }
}
