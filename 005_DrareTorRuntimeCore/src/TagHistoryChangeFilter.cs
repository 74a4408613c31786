/*
 * Decides whether a tag sample differs from the last one recorded for its tag, so that only
 * changes in display value, quality or error are persisted. A compare-and-swap retry loop over a
 * concurrent dictionary keeps the state for each tag consistent across threads without locking.
 */
using System.Collections.Concurrent;

namespace DrareTor.Runtime.Core;

public sealed class TagHistoryChangeFilter
{
    private readonly ConcurrentDictionary<string, Fingerprint> _lastValues = new(StringComparer.Ordinal);

    public bool ShouldPersist(TagSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        // A null error becomes empty, so null and empty errors count as the same.
        var fingerprint = new Fingerprint(sample.DisplayValue, sample.Quality, sample.Error ?? string.Empty);
        while (true)
        {
            if (!_lastValues.TryGetValue(sample.TagId, out var previous))
            {
                if (_lastValues.TryAdd(sample.TagId, fingerprint))
                {
                    return true;
                }

                // Another thread added this tag first, so loop again and compare against its
                // value.
                continue;
            }

            if (previous == fingerprint)
            {
                return false;
            }

            // This fails if another thread changed the entry after it was read, and the loop then
            // retries.
            if (_lastValues.TryUpdate(sample.TagId, fingerprint, previous))
            {
                return true;
            }
        }
    }

    private sealed record Fingerprint(string DisplayValue, TagQuality Quality, string Error);
}
