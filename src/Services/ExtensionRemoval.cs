/*
 * Records the removal of a set of extensions and what must finish before it is complete. The
 * constructor copies the list, seals the removal through ExtensionRegistrationLifetimes to get a
 * drain record, and merges any provider lease tasks into one task. DrainAsync wraps DrainCoreAsync
 * in a ValueTask. The two exception types tie an observer's failure to the removal it was
 * reporting.
 */
using Galvolia.Extensibility;

namespace Galvolia.Api.Services;

/// <summary>
/// Pairs the removed extensions with the tasks that must finish before their removal is complete.
/// </summary>
internal sealed class ExtensionRemovalDrain
{
    private readonly IReadOnlyList<Task> _drains;

    public ExtensionRemovalDrain(
        IReadOnlyList<Extension> extensions,
        IReadOnlyList<Task> drains)
    {
        _drains = drains;
        Extensions = extensions;
    }

    public IReadOnlyList<Extension> Extensions { get; }
}

/// <summary>Represents the removal of a set of extensions.</summary>
internal sealed partial class ExtensionRemoval
{
    private readonly ExtensionRemovalDrain _drain;
    private readonly Task _providerLeaseDrain;

    public ExtensionRemoval(
        IReadOnlyList<Extension> extensions,
        IReadOnlyList<Task>? providerLeaseDrains = null)
    {
        ArgumentNullException.ThrowIfNull(extensions);

        // Copying into a new array means later changes to the caller's list cannot change what is
        // sealed or exposed.
        Extension[] captured = [.. extensions];
        _drain = ExtensionRegistrationLifetimes.SealRemoval(captured);
        // A null or empty list gives a completed task, so waiting on provider leases ends at once.
        _providerLeaseDrain = providerLeaseDrains is { Count: > 0 }
            ? Task.WhenAll(providerLeaseDrains)
            : Task.CompletedTask;
        Extensions = captured;
    }

    internal IReadOnlyList<Extension> Extensions { get; }

    internal ValueTask DrainAsync()
    {
        return new(DrainCoreAsync());
    }
}

internal sealed class ExtensionRemovalNotificationException : Exception
{
    public ExtensionRemovalNotificationException(ExtensionRemoval removal, Exception innerException)
        : base("An extension removal observer failed.", innerException)
    {
        Removal = removal ?? throw new ArgumentNullException(nameof(removal));
    }

    public ExtensionRemoval Removal { get; }
}

internal sealed class ExtensionRegistrationNotificationException : Exception
{
    public ExtensionRegistrationNotificationException(ExtensionRemoval removal, Exception innerException)
        : base("An extension registration observer failed.", innerException)
    {
        Removal = removal ?? throw new ArgumentNullException(nameof(removal));
    }

    public ExtensionRemoval Removal { get; }
}
