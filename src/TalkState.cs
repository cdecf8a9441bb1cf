namespace EasyTrainingTalks;

/// The speech of a talk and its options.
internal readonly record struct TalkState(string Speech, string Options);
