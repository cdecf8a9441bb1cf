// A stand-in for the game's translation manager: the language the game shows its texts in, which the stand-in
// game sets from its world file.
namespace SI.Translation;

public static class TranslationManager
{
    public static string CurrentLanguage { get; set; }
}
