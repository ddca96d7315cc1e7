/*
 * Tests small service helpers. These cover composing candidates in two phases with rejection and
 * retry, and resolving AI job statuses. They also cover a change notifier that completes when it
 * is disposed, and a reactive property that replays its latest value.
 */
using System.Reactive.Subjects;
using Galvolia.Api;
using Galvolia.Api.Services;

namespace Galvolia.Tests;

public class ServiceTests
{
    [Fact]
    public void ComposesAgainAfterRejectingTheCandidateThatFailedInTheLatestPhase()
    {
        // Counts calls to the state factory, so it counts each fresh round of composing.
        int round = 0;
        var rejected = new Dictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);

        // Per the asserts, round 1 sees A fail in phase 0 and B fail in phase 1. Only B, whose
        // failure is in the later phase, is rejected. Round 2 then applies A and C in both phases,
        // in order.
        List<string> state = TwoPhaseComposition.Compose<string, string, List<string>>(
            ["A", "B", "C"], static candidate => candidate, rejected,
            () => { round++; return []; },
            (applied, candidate, phase) =>
            {
                // A fails only in the first round, in phase 0; B always fails in phase 1.
                if (candidate == "A" && phase == 0 && round == 1 || candidate == "B" && phase == 1)
                    throw new InvalidOperationException(candidate);
                applied.Add($"{candidate}{phase}");
                return applied;
            });

        Assert.Equal(["A0", "C0", "A1", "C1"], state);
        Assert.Equal(["B"], rejected.Keys);
        Assert.Equal(2, round);
    }

    [Fact]
    public void ResolvesJobStatusesIgnoringCaseAndNotifiesChangesUntilDisposed()
    {
        // Per the asserts, ids are trimmed and matched ignoring case, and an unmapped id resolves
        // to Unknown. Two ids that differ only in case throw ArgumentException.
        var map = new AiJobStatusMap([
            new(new AiJobStatusId(" running "), AiJobStatusSemantics.Running),
            new(new AiJobStatusId(AiJobOutcomes.Succeeded.Value), AiJobStatusSemantics.Finished)]);
        Assert.Equal(AiJobStatusSemantics.Running, map.Resolve(new AiJobStatusId("RUNNING")));
        Assert.Equal(AiJobStatusSemantics.Finished, map.Resolve(new AiJobStatusId("succeeded")));
        Assert.Equal(AiJobStatusSemantics.Unknown, map.Resolve(new AiJobStatusId("paused")));
        Assert.Throws<ArgumentException>(() => new AiJobStatusMap([
            new(new AiJobStatusId("Running"), AiJobStatusSemantics.Running),
            new(new AiJobStatusId("running"), AiJobStatusSemantics.Pending)]));

        var notifier = new AiJobChangeNotifier();
        int changes = 0;
        bool completed = false;
        notifier.Changes.Subscribe(_ => changes++, () => completed = true);
        notifier.Notify();
        // Dispose completes the stream, so the Notify after it raises no change and the count
        // stays at 1.
        notifier.Dispose();
        notifier.Notify();
        Assert.Equal(1, changes);
        Assert.True(completed);
    }

    [Fact]
    public void ASynchronizedPropertyReplaysItsLatestValueAndCompletesOnceDisposed()
    {
        var source = new Subject<int>();
        var property = new SynchronizedReadOnlyReactiveProperty<int>(source);
        List<string> raised = [];
        // Records the property name only when the sender is the property itself.
        property.PropertyChanged += (sender, args) => raised.Add(ReferenceEquals(sender, property) ? args.PropertyName! : "other sender");
        source.OnNext(1);
        source.OnNext(2);

        List<int> seen = [];
        // A late subscriber gets only the latest value, 2, at once.
        property.Subscribe(seen.Add);
        Assert.Equal(2, property.Value);
        Assert.Equal([2], seen);
        Assert.Contains(nameof(property.Value), raised);

        property.Dispose();
        bool completed = false;
        // After Dispose, a new subscriber is completed at once.
        property.Subscribe(_ => { }, () => completed = true);
        Assert.True(completed);
    }
}
