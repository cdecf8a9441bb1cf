using System;
using System.Collections.Generic;
using System.Linq;
using FM.UI;
using SI.Bindable;
using SI.Core;

namespace EasyTrainingTalks;

/// <summary>
/// The code behind talking to the squad: which of the offered replies to make, how the player
/// took a talk, and sending the chosen reply through the game's own SpeakTo event.
/// </summary>
static class Talks
{
    public const uint PraiseAction = 1800548932;

    public const uint CriticiseAction = 544892514;

    public const long PraiseRating = 1750, PraiseDevelopment = 1751;

    public const long CriticiseRating = 1250, CriticiseDevelopment = 1251;

    public const long Agree = 1699;

    public const long AgreeToDisagree = 1320;

    public const long ProposeTarget = 1686;

    /// <summary>The mild endings, taken in this order where the game offers them.</summary>
    public static readonly long[] MildReplies = new[] { Agree, AgreeToDisagree, 1700L, 1805L, 1300L };

    /// <summary>Replies that are never chosen when no mild ending is offered.</summary>
    public static readonly long[] NeverChosen = { ProposeTarget, 1310, 1311, 1314, 1702, 1703, 1741, PraiseRating, PraiseDevelopment, CriticiseRating, CriticiseDevelopment };

    /// <summary>Which of the offered replies to make: the first mild ending the game gives,
    /// and otherwise the lowest offered reply that is not in <see cref="NeverChosen"/>, or null.</summary>
    public static long? ChooseReply(IReadOnlyCollection<long> offered)
    {
        // The order of MildReplies sets the priority, so with both 1805 and Agree offered, Agree
        // is chosen.
        foreach (long mild in MildReplies)
        {
            if (offered.Contains(mild))
            {
                return mild;
            }
        }
        // This filter applies only when no mild ending is offered. Offered {1310, 1750, 1400}
        // gives 1400; an empty or fully excluded set gives null.
        var rest = offered.Where(v => Array.IndexOf(NeverChosen, v) < 0).ToList();
        return rest.Count == 0 ? null : rest.Min();
    }

    /// <summary>
    /// Order matters: 1805 outranks any disagreeing reply, and disagreeing outranks Agree, so a set
    /// holding both 1300 and Agree counts as Disagreed. Mood is read only when no replies came back
    /// at all.
    /// </summary>
    public static TalkReaction Reaction(TalkKind kind, IReadOnlyCollection<long> replies, int? mood = null)
    {
        if (replies.Contains(1805))
        {
            return TalkReaction.TurnedDown;
        }
        if (replies.Any(reply => reply == 1300 || reply == AgreeToDisagree || reply == 1700))
        {
            return TalkReaction.Disagreed;
        }
        // An empty reply set counts as Accepted for praise without looking at mood.
        if (replies.Contains(Agree) || (replies.Count == 0 && TalkRules.IsPraise(kind)))
        {
            return TalkReaction.Accepted;
        }
        if (replies.Count > 0)
        {
            return TalkReaction.None;
        }
        // Mood 5 is matched before the range test, so 1 to 4 is Upset and 6 or more Accepted; mood
        // 3 gives Upset, mood 7 Accepted.
        return mood switch
        {
            null or <= 0 => TalkReaction.None,
            5 => TalkReaction.Indifferent,
            < 6 => TalkReaction.Upset,
            _ => TalkReaction.Accepted,
        };
    }

    /// <summary>
    /// The action with the given id, looked up in the four action lists in order, or null.
    /// </summary>
    public static SI.Core.Record FindAction(SI.Core.Record actions, uint actionId)
    {
        // The first match wins, so an id present in two lists is taken from the earlier list.
        foreach (string list in new[] { "OptionalActions", "RequiredActions", "AdviceActions", "ExitActions" })
        {
            foreach (SI.Core.Record wrapper in GameData.Records(GameData.Field(actions, list)))
            {
                // An entry either carries its own ActionId or wraps the real action under
                // "Action"; both shapes are accepted.
                SI.Core.Record record = GameData.Field(wrapper, "ActionId") is null ? GameData.AsRecord(GameData.Field(wrapper, "Action")) : wrapper;
                if (GameData.Number(GameData.Field(record, "ActionId")) == actionId)
                {
                    return record;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A copy of the action data entry that carries ConversationInteractionTopic, or null.
    /// </summary>
    public static TypedValue ConversationOf(SI.Core.Record action)
    {
        SI.Core.Record data = GameData.AsRecord(GameData.Field(action, "ActionData"));
        if (data is null)
        {
            return null;
        }
        var rows = data.GetEnumerator();
        while (rows.MoveNext())
        {
            var row = rows.Current;
            if (GameData.Field(GameData.AsRecord(row.Value), "ConversationInteractionTopic") is not null)
            {
                return TypedValue.CreateCopyFrom(row.Value);
            }
        }
        return null;
    }

    /// <summary>
    /// The replies in the conversation's own AllActions, its headers replaced by their submenus.
    /// </summary>
    public static IEnumerable<SI.Core.Record> Answers(SI.Core.Record npcWithActions)
    {
        foreach (SI.Core.Record entry in GameData.Records(GameData.Field(GameData.AsRecord(GameData.Field(npcWithActions, "Actions")), "AllActions")))
        {
            if (!GameData.IsTrue(GameData.Field(entry, "IsHeader")))
            {
                yield return entry;
                // A header itself is never yielded, only its submenu replies, and only one level
                // of nesting is opened.
                continue;
            }
            foreach (SI.Core.Record reply in GameData.Records(GameData.Field(entry, "SubmenuActionsList")))
            {
                yield return reply;
            }
        }
    }

    /// <summary>The offered reply whose value is the given one.</summary>
    public static SI.Core.Record AnswerWithValue(SI.Core.Record npcWithActions, long value)
    {
        foreach (SI.Core.Record reply in Answers(npcWithActions))
        {
            if (GameData.Number(GameData.Field(reply, "ActionResponseValue")) == value)
            {
                return reply;
            }
        }
        return null;
    }

    /// <summary>The way out - the exit button among the exit actions.</summary>
    public static SI.Core.Record Exit(SI.Core.Record npcWithActions)
    {
        foreach (SI.Core.Record reply in GameData.Records(GameData.Field(GameData.AsRecord(GameData.Field(npcWithActions, "Actions")), "ExitActions")))
        {
            if (GameData.IsTrue(GameData.Field(reply, "IsExitButton")))
            {
                return reply;
            }
        }
        return null;
    }

    /// <summary>
    /// Sends a reply: every field the game's own action carries is copied into the event, which is
    /// posted through the game's event subsystem.
    /// <paramref name="inspect"/> is called before the event is posted.
    /// </summary>
    public static void Send(SpeakToReference speakTo, PersonReference npc, SI.Core.Record action, Action<SpeakToActionEvent> inspect = null)
    {
        var request = EventBase<SpeakToActionEvent>.GetPooled();
        request.NPC = npc;
        request.SpeakTo = speakTo;
        // Missing fields fall back to 0 for the unsigned ids and to -1 for the signed ones below.
        request.Event = (uint)(GameData.Number(GameData.Field(action, "Event")) ?? 0);
        request.RejectConfirmationEvent = (uint)(GameData.Number(GameData.Field(action, "RejectConfirmationEvent")) ?? 0);
        TypedValue value = GameData.Field(action, "ActionResponseValue");
        request.ResponseValue = value is null ? null : TypedValue.CreateCopyFrom(value);
        request.ResponseId = (int)(GameData.Number(GameData.Field(action, "ActionResponseId")) ?? -1);
        request.ActionId = (uint)(GameData.Number(GameData.Field(action, "ActionId")) ?? 0);
        request.ActionData = GameData.Field(action, "ActionData")?.Get()?.TryCast<DynamicReference>();
        request.ActionProps = GameData.Field(action, "ActionProps")?.Get()?.TryCast<DynamicReference>();
        // ResponseActionId is filled from the NewsAction field.
        request.ResponseActionId = (int)(GameData.Number(GameData.Field(action, "NewsAction")) ?? -1);
        request.ResponseActionDataReferences = GameData.AsList(GameData.Field(action, "ActionDataReferences"));
        request.DynamicCardId = (int)(GameData.Number(GameData.Field(action, "DynamicCardId")) ?? -1);
        request.IsExitButton = GameData.IsTrue(GameData.Field(action, "IsExitButton"));
        request.IsContinueMatchFlowButton = GameData.IsTrue(GameData.Field(action, "IsContinueMatchFlowButton"));
        request.ConfirmationStrings = GameData.Field(action, "ConfirmationDialogData")?.Get()?.TryCast<DynamicReference>();
        request.OkStrings = GameData.Field(action, "OKDialogData")?.Get()?.TryCast<DynamicReference>();
        // This runs on the same request object that is posted next, so any field it changes is
        // sent as changed.
        inspect?.Invoke(request);
        GameSubsystems.Get<EventSubsystem>().SendEvent(request);
    }
}
