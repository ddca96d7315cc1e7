/*
 * Composes a state from candidates over two phases and keeps restarting from a fresh state. After
 * each failed round it adds one failing candidate to the caller's rejected dictionary, until a
 * round completes without failures. The rejected dictionary is shared with the caller and grows
 * across calls.
 */
namespace Galvolia.Api.Services;

/// <summary>
/// Builds a state by applying every candidate in two phases. When candidates fail, the first one
/// that failed in the latest phase is rejected and the whole composition starts over, until a
/// composition finishes without any failure.
/// </summary>
internal static class TwoPhaseComposition
{
    private const int PhaseCount = 2;

    public static TState Compose<TCandidate, TKey, TState>(
        IReadOnlyList<TCandidate> candidates,
        Func<TCandidate, TKey> getKey,
        Dictionary<TKey, Exception> rejected,
        Func<TState> createState,
        Func<TState, TCandidate, int, TState> applyPhase)
    {
        while (true)
        {
            TState state = createState();
            // Failures use the rejected dictionary's comparer so that keys are matched the same
            // way in both dictionaries.
            Dictionary<TKey, (Exception Error, int Phase)> failures = new(rejected.Comparer);

            for (int phase = 0; phase < PhaseCount; phase++)
            {
                foreach (TCandidate candidate in candidates)
                {
                    TKey key = getKey(candidate);
                    // A candidate that failed in phase 0 is skipped in phase 1 of the same round;
                    // duplicate keys are applied only while no entry with that key has failed.
                    if (rejected.ContainsKey(key) || failures.ContainsKey(key))
                    {
                        continue;
                    }

                    try
                    {
                        state = applyPhase(state, candidate, phase);
                    }
                    catch (Exception ex)
                    {
                        failures.Add(key, (ex, phase));
                    }
                }
            }

            if (failures.Count == 0)
            {
                return state;
            }

            // The culprit comes from the highest phase that failed. For example, if A fails in
            // phase 0 and B fails in phase 1, B is rejected and A is tried again in the next
            // round.
            int latestFailedPhase = failures.Values.Max(failure => failure.Phase);
            KeyValuePair<TKey, (Exception Error, int Phase)> culprit =
                failures.First(failure => failure.Value.Phase == latestFailedPhase);
            // The culprit's key was never in rejected, because rejected keys are skipped, so every
            // restart rejects a new key and the loop runs at most one round more than there are
            // distinct keys.
            rejected.TryAdd(culprit.Key, culprit.Value.Error);
        }
    }
}
