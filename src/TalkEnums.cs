namespace EasyTrainingTalks;

/// What a player is told after training, or why he is told nothing. The four talks come in the order the
/// window lists them; the rest are not talks.
internal enum TalkKind
{
    /// No talk: no rating, or nothing past the cutoffs.
    None,
    PraiseDevelopment,
    PraiseRating,
    CriticiseRating,
    CriticiseDevelopment,
    /// The game no longer offers him a talk.
    AlreadyTalked,
    /// His training report was not read, so the development cannot be weighed.
    NoReport,
}

/// How a player took a talk that was done; None when it is not known.
internal enum TalkReaction
{
    None,
    Accepted,
    Disagreed,
    TurnedDown,
    Indifferent,
    Upset,
}

/// Why a talk was not done; None for one that was.
internal enum TalkProblem
{
    None,
    /// The game offers no such conversation with the player.
    NotOffered,
    /// The conversation did not open.
    DidNotOpen,
    /// The opening answer of the talk was not among the options.
    AnswerNotOffered,
    /// The conversation went away before it ended.
    Vanished,
    /// It went on past the steps allowed.
    DidNotEnd,
    /// The player replied in a way no reply is chosen for.
    UnknownAnswer,
    /// An exception; the details are in the log.
    Error,
}
