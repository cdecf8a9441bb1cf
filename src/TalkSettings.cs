namespace EasyTrainingTalks;

/// Cutoffs for training talks: the rating to praise from, the rating to criticise up to, the attribute rises
/// and falls needed, and whether rating and development talks are on.
internal readonly record struct TalkSettings(double PraiseFrom, double CriticiseUpTo,
    int RisesForPraise, int FallsForCriticism, bool RatingTalks = true, bool Development = true);
