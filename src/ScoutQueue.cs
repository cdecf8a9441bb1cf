using System;

namespace EasyTrainingTalks;

/// <summary>
/// The batch engine behind the scouting actions: N steps run back to back, each starting only
/// once the previous one has reported its outcome. UI-agnostic: the caller supplies the clock
/// and the per-item step; this owns the control flow.
/// </summary>
static class ScoutQueue
{
    /// <returns>A stop function: flags only — the current step finishes, no further step starts.</returns>
    public static Action Run(int count, Action<int, Action<ScoutOutcome, string>> step,
        Action<int, ScoutOutcome, string> each, Action done, Action<Action> schedule)
    {
        var next = 0;
        var stopping = false;
        var ended = false;
        // done runs at most once, and anything it throws is swallowed.
        void End() { if (ended) return; ended = true; try { done(); } catch { } }
        void Next()
        {
            // Stop is only checked here, before a step starts. A count of 0 ends at once.
            if (stopping || next >= count) { End(); return; }
            var at = next++;
            var reported = false;
            try
            {
                step(at, (outcome, reason) =>
                {
                    // Only the first report counts, whether it comes from the callback or from a
                    // throw.
                    if (reported) return;
                    reported = true;
                    // Because it is scheduled first, a throwing each cannot stall the queue.
                    schedule(Next);      // the next step is scheduled before each's report
                    try { each(at, outcome, reason); } catch { }
                });
            }
            catch (Exception e)
            {
                // A throw after the step already reported is ignored. Otherwise it counts as an
                // Error outcome and the queue moves on.
                if (!reported) { reported = true; schedule(Next); try { each(at, ScoutOutcome.Error, $"{e.GetType().Name}: {e.Message}"); } catch { } }
            }
        }
        schedule(Next);
        return () => stopping = true;
    }
}

/// What came of one player in a scouting run. Skipped, Refused and Error all count as not sent.
internal enum ScoutOutcome
{
    Sent,
    /// He is already being scouted, or was sent a scout earlier this session.
    AlreadyScouting,
    /// His scouting costs, and costly players are skipped.
    Skipped,
    /// The game declined, usually with its own reason.
    Refused,
    Error,
}
