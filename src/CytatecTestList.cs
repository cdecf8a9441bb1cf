using System.Collections.Generic;
using System.Linq;
using FM.UI;
using SI.Bindable;
using SI.Core;
using UnityEngine;

namespace EasyTrainingTalks;

/**
 * The young crowd of an CYTATEC table read on demand for the open test (F11): the top of the pool
 * by CP. The candidates go through the same read as a table, and the uid carried through is the
 * one taken from the table.
 */
internal static class CytatecTestList
{
    private const int Candidates = 400;   // how deep down the pool to look
    private const int Listed = 50;        // how many actually go on

    public static void Build(System.Action<CytatecReader.Reading> done)
    {
        var top = System.Threading.Tasks.Task.Run(() => CpReader.TopByCpFromGame(Candidates));
        GameData.When(() => top.IsCompleted, 20f, () =>
        {
            // A faulted or cancelled ranking counts as nothing found.
            var found = top.IsCompletedSuccessfully ? top.Result : null;
            if (found == null || found.Count == 0) { done(null); return; }

            // Rank is 1-based.
            var ids = found.Select((p, i) => (TypedValue.Create(new PersonReference(p.Item1)), i + 1)).ToList();
            // Both maps are keyed by Item2, which must be unique among the candidates, because
            // ToDictionary throws on a duplicate key.
            var cps = found.ToDictionary(p => p.Item2, p => p.Item4);
            var cas = found.ToDictionary(p => p.Item2, p => p.Item3);
            CytatecReader.ReadPeople(ids, "CYTATEC (F11)", reading =>
            {
                if (reading == null) { done(null); return; }

                // Players whose table uid is not among the candidates' Item2 are counted here and
                // left out of the picks.
                var otherUid = reading.Players.Count(p => !cps.ContainsKey(p.Uid));
                var picks = CytatecRules.TestList(
                    reading.Players.Where(p => cps.ContainsKey(p.Uid)).ToList(), cas, Listed);
                EasyTrainingTalksPlugin.Logger.LogInfo(
                    $"[EasyTalk] CYTATEC F11: {found.Count} candidates by CP, {reading.Players.Count} read, "
                    + $"{otherUid} with another uid than the table's, "
                    + $"{picks.Count} young ones listed");
                // The reading is refilled in place, so done receives only the picks.
                reading.Players.Clear();
                reading.Players.AddRange(picks);
                done(reading);
            }, cps);
        });
    }
}
