/*
 * Counts, across repeated Observe calls, how long an enabled, unlinked client has had no window
 * and no page URLs, returning true once after Limit.
 */
namespace PritaZo.Core;

public sealed class StalledClientPolicy
{
    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(2);

    private DateTimeOffset? _since;

    public bool Observe(bool enabled, bool linked, IReadOnlyList<FiveMProcess> family,
        IReadOnlyList<string> nuiUrls, DateTimeOffset now)
    {
        var stalled = enabled && !linked
            && family.Any(item => FiveMRuntimeRules.IsClientProcess(item.Name))
            && !family.Any(item => item.HasWindow) && nuiUrls?.Count is null or 0;
        if (!stalled)
        {
            _since = null;
            return false;
        }

        // The first stalled call starts the clock; clearing it after reporting means a continuing
        // stall reports again only after another full Limit.
        _since ??= now;
        var stalledFor = now - _since;
        if (stalledFor < Limit) return false;
        _since = null;
        return true;
    }
}
