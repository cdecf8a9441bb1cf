// The stand-in game's training talks, the squad's side: a player the game has no progress report for, and the older
// version's way to the talks, a player's progress-report speak-to (X.P.ProgressReportSpeakTo), which offers the talks
// about his training as the coach held as X.judge judged it, until he has been talked to.
using SI.Core;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;

namespace StandInGame;

public partial class World
{
    public partial class Player
    {
        /// <summary>Whether the game has a progress report on his training this week.</summary>
        public bool Report { get; set; } = true;
    }
}

public sealed partial class Records
{
    /// <summary>The progress-report speak-to of each player, by his unique id.</summary>
    readonly Dictionary<int, int> reports = new();

    /// <summary>The fields of the squad's side of the talks; called with the conversations' own.</summary>
    void AddTraining()
    {
        data.Compute("ProgressReportSpeakTo", ReportSpeakTo);
    }

    /// <summary>X.P.ProgressReportSpeakTo: a speak-to about the player's training, there only when the person held as
    /// X.judge is the coach of the player's team.</summary>
    TypedValue ReportSpeakTo(TypedValue owner, Func<string, TypedValue> held)
    {
        if (Uid(owner) is not { } uid || world.Players.FirstOrDefault(p => p.Uid == uid) is not { } player
            || world.Teams.FirstOrDefault(t => t.Type == player.Team)?.Coach is not { } coach || Uid(held("judge")) != coach.Uid)
            return null;
        if (!reports.TryGetValue(uid, out var id))
            speakTos[reports[uid] = id = ++lastSpeakTo] = () => ReportRecord(player);
        return SpeakTo(id);
    }

    /// <summary>What a progress-report speak-to leads to: the player with the talks offered among his optional actions
    /// (each wrapped as the game wraps them), none once he has been talked to, and the way out.</summary>
    Record ReportRecord(World.Player player)
    {
        var talks = player.Talked ? [] : new[] { PraiseAction, CriticiseAction }
            .Select(action => Value(Make(("Action", (Talk(player.Uid, action)["Items"].Get() as Il2CppGeneric.List<TypedValue>)[0]))));
        var npc = Make(("NPC", Person(player.Uid)), ("Actions", Value(Make(("OptionalActions", List(talks)),
            ("RequiredActions", List([])), ("AdviceActions", List([])), ("ExitActions", List([Value(Exit())]))))));
        return Make(("Actions", Value(Make(("NpcCount", Value(1)), ("PrimaryNpcWithActions", Value(npc))))));
    }
}
