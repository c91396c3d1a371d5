namespace EvviRio;

/// <summary>Which tabs the open-tab bound is allowed to close — pure, so
/// the rule is testable.</summary>
public static class TabLimit
{
    /// <summary>
    /// Min and Max are not enforced here; Evictions accepts any limit.
    /// </summary>
    public const int Min = 3;
    public const int Max = 50;
    public const int DefaultLimit = 10;

    /// <summary>Fired after the limit changes.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Internal so only this assembly can announce a changed limit.
    /// </summary>
    internal static void RaiseChanged() => Changed?.Invoke();

    public sealed record Tab(
        string Id,
        bool Agent,
        bool Current,
        bool Busy,
        DateTime LastActivity);

    /// <summary>Tab ids to close, oldest activity first: up to the count past
    /// <paramref name="limit"/> (never the focused, a busy, or the kept one).
    /// Only agent tabs are candidates. Idle ones (<see cref="IdleAfter"/>)
    /// go first; others only while the count stays above twice the limit,
    /// so lowering the cap never slams the window shut.</summary>
    public static List<string> Evictions(IEnumerable<Tab> tabs, int limit, DateTime now,
        string? keeping = null)
    {
        var list = tabs.Where(t => t.Agent).ToList();
        // Counts only agent tabs against the limit; non-agent tabs never count or close.
        var over = list.Count - limit;
        var picks = new List<string>();
        if (over <= 0) return picks;
        // Sorted oldest first; the focused, busy and kept tabs are never returned.
        var candidates = list
            .Where(t => !t.Current && !t.Busy && t.Id != keeping)
            .OrderBy(t => t.LastActivity)
            .ToList();
        foreach (var tab in candidates)
        {
            if (over <= 0) break;
            if (now - tab.LastActivity >= IdleAfter)
            {
                picks.Add(tab.Id);
                over--;
            }
        }
        // Hard cap at twice the limit: with limit 10, 25 agent tabs and 2 idle picks, 25 − 2 − 20
        // = 3 more active tabs are closed.
        var extras = list.Count - picks.Count - limit * 2;
        foreach (var tab in candidates)
        {
            if (extras <= 0) break;
            if (!picks.Contains(tab.Id))
            {
                picks.Add(tab.Id);
                extras--;
            }
        }
        return picks;
    }

    /// <summary>
    /// Tabs untouched for at least this long count as idle and are closed before active ones.
    /// </summary>
    public static readonly TimeSpan IdleAfter = TimeSpan.FromSeconds(120);
}
