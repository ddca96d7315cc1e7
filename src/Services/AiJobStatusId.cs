/*
 * Wraps a job status identifier that is normalized on construction. A default instance reports an
 * empty Value instead of null.
 */
namespace Galvolia.Api.Services;

public readonly record struct AiJobStatusId
{
    private readonly string? _value;

    public AiJobStatusId(string value)
    {
        _value = AiIdentifier.Normalize(value, nameof(value));
    }

    public string Value => _value ?? string.Empty;

    public override string ToString() => Value;
}
