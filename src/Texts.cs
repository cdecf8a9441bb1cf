/*
 * Loads the plugin's on-screen texts for the game's current language, and formats counts and
 * ratings in that language. Current reads the game's language and looks it up in an index of
 * language names to file names, built once. It then copies the English defaults and lays the
 * chosen file's key = value lines over them, after the lines of that file's Base chain. Each value
 * is checked against the placeholders of the English text: rejected or doubtful lines are only
 * logged as warnings. The result is cached until the game's language string changes. CheckFiles
 * runs the same loading on the built-in files, adds plural-rule and language-mapping cases, and
 * returns whatever fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SI.Bindable;
using SI.Translation;

namespace EasyTrainingTalks
{
    // Every text shown on the screen, and which file each language reads them from.
    //
    // The game's current language picks the file whose GameLanguages line lists it;
    // a file in the plugin's lang folder goes before a built-in one of the same name:
    //   EasyTrainingTalks/lang/french.txt
    //   GameLanguages = French
    //   TableTalk = Parler
    // Whatever a file leaves out stays in English, and a file can name another
    // one as its Base.
    //
    // {0} stands for a name or a number. A text that cannot be filled in with
    // the values of the English one is left out.
    //
    // Language names are compared by their letters and digits only.
    internal sealed class Texts
    {
        /// <summary>
        /// Each public string field is a text key: a file line whose key equals the field name sets
        /// it, found by reflection in Set with a case-sensitive match, so renaming a field makes
        /// every file line that uses the old name be reported as unknown.
        /// </summary>
        public string Button;
        public string ButtonTooltip;
        public string SettingsTooltip;
        public string Reading;
        public string NoSquad;
        public string CrumbSquad;
        public string CrumbTraining;
        public string Title;
        public string PraiseDevelopment;
        public string PraiseRating;
        public string CriticiseRating;
        public string CriticiseDevelopment;
        public string AlreadyTalked;
        public string NoTalk;
        public string Cancel;
        public string Close;
        public string Stop;
        public string Save;
        public string SettingsButton;
        public string TalkOne;
        /// <summary>
        /// The Few forms have no English text and stay null unless a file sets them; Count then
        /// falls back to the Many form, and Set checks a Few text against the Many text's
        /// placeholders.
        /// </summary>
        public string TalkFew;
        public string TalkMany;
        public string ConfirmOne;
        public string ConfirmFew;
        public string ConfirmMany;
        public string DoneOne;
        public string DoneFew;
        public string DoneMany;
        public string StoppedOne;
        public string StoppedFew;
        public string StoppedMany;
        /// <summary>
        /// Takes two values: a translation that uses {2} is rejected and stays English, while one
        /// that drops {0} or {1} is kept but reported.
        /// </summary>
        public string PlayersRead;
        public string Duration;
        public string CurrentCutoffs;
        public string CutPraiseRating;
        public string CutCriticiseRating;
        public string CutPraiseDevelopment;
        public string CutCriticiseDevelopment;
        public string CutFrom;
        public string CutUpTo;
        public string CutRising;
        public string CutFalling;
        public string Nobody;
        public string NoTalkHint;
        public string AndMore;
        public string TeamsLabel;
        public string AllTeams;
        public string TeamsCard;
        public string TeamsHint;
        public string SquadCard;
        public string SquadOf;
        public string SquadLoaned;
        public string SquadInjured;
        public string SquadHint;
        public string HelpTitle;
        public string HelpDevelopment;
        public string LeftOutHint;
        public string SwitchHint;
        public string LeftOutLegend;
        public string LeftOutCount;
        public string Out;
        public string DetailRising;
        public string DetailFalling;
        public string NoChanges;
        public string NoReport;
        public string DevelopmentLine;
        public string DevelopmentOff;
        public string RatingOff;
        public string Off;
        public string CutoffsOf;
        public string SameAsMain;
        public string UseMainCutoffs;
        public string TableName;
        public string TableTeam;
        public string TableTalk;
        public string TableDevelopment;
        public string TableRating;
        public string NoTalks;
        public string ShortDevelopment;
        public string ShortRating;
        public string ShortTraining;
        public string TalkingTo;
        public string OfTotal;
        public string PraiseDone;
        public string CriticismDone;
        public string InQueue;
        public string UpNext;
        public string LastTalk;
        public string TimeLeft;
        public string Stopping;
        public string Result;
        public string NotDone;
        public string NotStarted;
        public string NoneFeminine;
        public string TableReaction;
        public string Accepted;
        public string Disagreed;
        public string TurnedDown;
        public string Indifferent;
        public string Upset;
        public string LastSummary;
        public string Back;
        public string UsedCutoffs;
        public string RestartShort;
        public string UpdateInstalled;
        public string CytatecButtonTooltip;
        public string CytatecCrumbPortal;
        public string CytatecCrumbNews;
        public string CytatecTitle;
        public string CytatecPotential;
        public string CytatecGems;
        public string CytatecListTitle;
        public string CytatecListHint;
        public string CytatecGemHint;
        public string CytatecSelectAll;
        public string CytatecClearAll;
        public string CytatecColRank;
        public string CytatecColPlayer;
        public string CytatecColAge;
        public string CytatecColCp;
        public string CytatecAge;
        public string CytatecRank;
        public string CytatecGemRank;
        public string CytatecPerWeek;
        public string CytatecScouted;
        public string CytatecOwnClub;
        public string CytatecScoutButton;
        public string CytatecNoPotential;
        public string CytatecReading;
        public string CytatecNoList;
        public string CytatecSending;
        public string CytatecSummaryTitle;
        public string CytatecSent;
        public string CytatecAlready;
        public string CytatecRefused;
        public string CytatecNoReason;
        public string CytatecNothingOffered;
        public string CytatecScoutWaiting;
        public string CytatecListAllButton;
        public string CytatecShortlist;
        public string CytatecNoShortlist;
        public string CytatecDefaultShortlist;
        public string CytatecSkipped;
        public string CytatecShortlistedFor;
        public string CytatecShortlistMissed;
        public string CytatecFree;
        public string CytatecColCost;
        public string CytatecSkipSwitch;
        public string CytatecBusy;
        public string SettingsTitle;
        public string SplitCard;
        public string WithTheseCutoffs;
        public string InCriticismBand;
        public string InBetween;
        public string InPraiseBand;
        public string RatingCard;
        public string DevelopmentCard;
        public string PraiseFromLabel;
        public string CriticiseUpToLabel;
        public string RatingUnit;
        public string RisesLabel;
        public string FallsLabel;
        public string RisesUnit;
        public string FallsUnit;
        public string SettingsNote;
        public string ZeroTurnsOff;
        public string NotOffered;
        public string DidNotOpen;
        public string AnswerNotOffered;
        public string Vanished;
        public string DidNotEnd;
        public string UnknownAnswer;
        public string Error;

        /// <summary>
        /// Embedded language files are resources that start with this prefix and end in .txt, and
        /// the part between them is the file name used everywhere else; for example, the prefix
        /// followed by "de.txt" gives "de".
        /// </summary>
        private const string ResourcePrefix = "EasyTrainingTalks.lang.";
        /// <summary>
        /// These keys configure the file rather than set a text: Set skips the first two and
        /// handles the third itself.
        /// </summary>
        private const string GameLanguagesKey = "GameLanguages";
        private const string BaseKey = "Base";
        private const string DecimalKey = "DecimalSeparator";

        // Built once, on the first language asked for.
        private static Dictionary<string, string> fileByLanguage;
        /// <summary>
        /// Cache of the last built texts and the game language string they were built for.
        /// </summary>
        private static string shownLanguage;
        private static Texts shown;

        /// <summary>
        /// The language is read again on every access, so a caller reading Current after a language
        /// switch gets the new texts, while an instance kept from before keeps the old ones.
        /// </summary>
        public static Texts Current
        {
            get
            {
                string language = null;
                try
                {
                    language = TranslationManager.CurrentLanguage;
                }
                catch
                {
                    // Read before FM has set its languages up; English until it has.
                }
                // A null language equals a null shownLanguage, so reads made before the game has a
                // language keep the English texts cached by the first read; the first non-null
                // language differs and triggers a load.
                if (shown != null && language == shownLanguage)
                    return shown;

                // Problems are gathered during the load and logged after the line naming the
                // language and the chosen file, so warnings appear only when a language is loaded
                // again, not on every read.
                var problems = new List<string>();
                string file = null;
                try
                {
                    file = FileFor(language);
                    shown = file == null ? English : Load(file, problems);
                }
                catch (Exception ex)
                {
                    // Any failure while finding or loading a file falls back to English, and file
                    // is cleared so that the log line below says English rather than the file that
                    // failed.
                    problems.Add((file ?? language) + " could not be read, English used: " + ex.GetType().Name + ": " + ex.Message);
                    shown = English;
                    file = null;
                }
                // Recorded even after a failure, so a broken file is not retried on every read; it
                // is retried only after the language changes.
                shownLanguage = language;
                EasyTrainingTalksPlugin.Logger.LogInfo("[EasyTalk] game language \"" + language + "\": texts " + (file ?? "English"));
                foreach (string problem in problems) EasyTrainingTalksPlugin.Logger.LogWarning("[EasyTalk] texts: " + problem);
                return shown;
            }
        }

        // The file for a game language: the one listing the name's letters, else
        // the longest name one of the files' names starts with (a locale under a
        // broad one), else English.
        private static string FileFor(string language)
        {
            // For example, "English (UK)" becomes "englishuk" and "spanish_latin_america" becomes
            // "spanishlatinamerica".
            string name = Letters(language);
            // A null or empty language, or one made only of punctuation, gives English without
            // building the index.
            if (name.Length == 0) return null;
            // The index's problems are discarded here and reported only by CheckFiles. Because the
            // index is built once per process, a .txt file added to the lang folder later is not
            // seen, though edits to files already indexed are read at the next load.
            if (fileByLanguage == null)
                fileByLanguage = Index(new List<string>());
            if (fileByLanguage.TryGetValue(name, out string file))
                return file;
            // Prefix fallback: "spanishargentina", if no file lists it, goes to the file that
            // claims "spanish". Among several matching prefixes the longest wins, so
            // "spanishlatin" would beat "spanish". With no match the result is null, which means
            // English.
            return fileByLanguage
                .Where(pair => name.StartsWith(pair.Key, StringComparison.Ordinal))
                .OrderByDescending(pair => pair.Key.Length)
                .Select(pair => pair.Value)
                .FirstOrDefault();
        }

        // Every language name (letters only) mapped to its file.
        private static Dictionary<string, string> Index(List<string> problems)
        {
            var index = new Dictionary<string, string>();
            // Built-in names come first and the lang folder's names after, so when two different
            // files claim a name the lang folder's claim is the one kept. Distinct drops a
            // lang-folder file that has a built-in's name, because Read already serves that name
            // from the folder.
            foreach (string file in BuiltInFiles().Concat(OwnFiles()).Distinct())
            {
                // Only the last GameLanguages line counts. A file without one gets "", claims no
                // language, and can be reached only as another file's Base.
                string listed = Lines(file).LastOrDefault(line => line.Item1 == GameLanguagesKey).Item2 ?? "";
                foreach (string name in listed.Split(','))
                {
                    string letters = Letters(name);
                    if (letters.Length == 0) continue;
                    // A file that lists the same name twice is not reported; a different earlier
                    // owner is reported and then replaced.
                    if (index.TryGetValue(letters, out string owner) && owner != file)
                        problems.Add(file + " and " + owner + " both claim \"" + name.Trim() + "\"");
                    index[letters] = file;
                }
            }
            return index;
        }

        // The file's texts, on a copy of the English ones.
        private static Texts Load(string file, List<string> problems)
        {
            // MemberwiseClone copies each field, so every key the file leaves out keeps its
            // English value. The shared NumberFormatInfo is never changed in place, only replaced
            // by Set, so English's separator stays as it is.
            var texts = (Texts)English.MemberwiseClone();
            Apply(texts, file, problems, 0);
            return texts;
        }

        /// <summary>
        /// The Base file is applied before the file's own lines, so the file overrides its base.
        /// Calls deeper than 3 stop, which gives a chain of at most four files and ends a loop (A
        /// names B as its Base, B names A) instead of recursing without end.
        /// </summary>
        private static void Apply(Texts texts, string file, List<string> problems, int depth)
        {
            var lines = Lines(file);
            // Only the last Base line counts. Its name goes through Read's name check, and a base
            // that cannot be read gives no lines and changes nothing.
            string base_ = lines.LastOrDefault(line => line.Item1 == BaseKey).Item2;
            if (base_ != null && depth < 3) Apply(texts, base_, problems, depth + 1);
            // Lines are applied in file order, so a key given twice ends with its last accepted
            // value; a later rejected line leaves the earlier value in place.
            foreach (var line in lines) Set(texts, file, line.Item1, line.Item2, problems);
        }

        private static void Set(Texts texts, string file, string key, string value, List<string> problems)
        {
            if (key == GameLanguagesKey || key == BaseKey) return;
            // The separator is taken whole, even if it has several characters; an empty one is
            // reported and leaves Numbers as it was.
            if (key == DecimalKey)
            {
                if (value.Length == 0) { problems.Add(file + ": " + DecimalKey + " is empty"); return; }
                texts.Numbers = new NumberFormatInfo { NumberDecimalSeparator = value };
                return;
            }
            // Only public instance fields match, so a file can also set Plurals ("Plurals =
            // polish"), which has no English text and passes the checks. Numbers is refused
            // because it is not a string.
            FieldInfo field = typeof(Texts).GetField(key, BindingFlags.Public | BindingFlags.Instance);
            if (field?.FieldType != typeof(string)) { problems.Add(file + ": no text called " + key); return; }
            string english = EnglishOf(key);
            // Fits rejects a text that string.Format cannot fill with as many values as the
            // English one takes, for example {1} where English has only {0}, or a stray brace. The
            // subset check below keeps a text that drops an English value, but reports it.
            if (!Fits(value, english)) { problems.Add(file + ": " + key + " cannot be filled in: " + value); return; }
            if (!Indexes(english).IsSubsetOf(Indexes(value))) problems.Add(file + ": " + key + " leaves out a value: " + value);
            field.SetValue(texts, value);
        }

        // The English text of a key; a "Few" form, which English does not have,
        // is checked against its "Many" one
        private static string EnglishOf(string key)
            => (string)typeof(Texts).GetField(key)?.GetValue(English)
               ?? (string)typeof(Texts).GetField(key.Replace("Few", "Many"))?.GetValue(English)
               ?? "";

        /// <summary>
        /// Collects the distinct numbers that follow an opening brace: "{0} of {1}" gives
        /// {"0","1"}, and "{0:N}" still gives "0".
        /// </summary>
        private static HashSet<string> Indexes(string text)
            => Placeholder.Matches(text).Select(match => match.Groups[1].Value).ToHashSet();

        // Whether the text can be filled in with as many values as the English one takes
        private static bool Fits(string text, string english)
        {
            // places is the highest English index plus one: "{0} of {1}" gives 2, so the text is
            // formatted with the values 0 and 1. An English text without placeholders gives 0 and
            // no values, so any placeholder in the translation fails.
            int places = Indexes(english).Select(index => int.Parse(index) + 1).DefaultIfEmpty(0).Max();
            // string.Format throws FormatException for an index past the values given or for
            // unbalanced braces; either way the text counts as not fitting.
            try { string.Format(text, Enumerable.Range(0, places).Cast<object>().ToArray()); return true; }
            catch (FormatException) { return false; }
        }

        private static List<(string, string)> Lines(string file)
        {
            var lines = new List<(string, string)>();
            // Splitting on '\n' and then trimming removes a trailing '\r', so files with Windows
            // line endings read the same.
            foreach (string raw in Read(file).Split('\n'))
            {
                string line = raw.Trim();
                int cut = line.IndexOf('=');
                // Skipped: blank lines, lines starting with '#', and lines with no '=' or with '='
                // as the first character (no key).
                if (line.Length == 0 || line[0] == '#' || cut <= 0) continue;
                // The split is at the first '=', so a value may itself contain '='. Both sides are
                // trimmed, so a text cannot keep leading or trailing spaces.
                lines.Add((line.Substring(0, cut).Trim(), line.Substring(cut + 1).Trim()));
            }
            return lines;
        }

        // The file's text: the one in the plugin's lang folder over the built-in
        // one, empty when there is none. File names are only digits, letters, dashes.
        private static string Read(string file)
        {
            // Names come from the index and from Base lines; a null name, or one with dots,
            // slashes, spaces or other characters, reads as empty.
            if (!Regex.IsMatch(file ?? "", @"^[A-Za-z0-9-]+$")) return "";
            try
            {
                // A lang-folder file wins over the built-in resource of the same name.
                string own = Path.Combine(OwnFolder, file + ".txt");
                if (File.Exists(own)) return File.ReadAllText(own);
                using Stream stream = typeof(Texts).Assembly.GetManifestResourceStream(ResourcePrefix + file + ".txt");
                // A resource that does not exist gives a null stream and an empty text.
                return stream == null ? "" : new StreamReader(stream).ReadToEnd();
            }
            catch { return ""; }
        }

        private static string OwnFolder => Path.Combine(
            Path.GetDirectoryName(typeof(Texts).Assembly.Location) ?? "",
            "lang");

        /// <summary>
        /// Strips the prefix and the four characters of ".txt" from each matching resource name.
        /// </summary>
        private static IEnumerable<string> BuiltInFiles()
            => typeof(Texts).Assembly.GetManifestResourceNames()
                .Where(name => name.StartsWith(ResourcePrefix) && name.EndsWith(".txt"))
                .Select(name => name.Substring(ResourcePrefix.Length, name.Length - 4 - ResourcePrefix.Length));

        /// <summary>
        /// A missing folder or an I/O error gives no own files, so only the built-in ones are used.
        /// Names are not filtered here; one that Read's check refuses reads as empty and so claims
        /// no language.
        /// </summary>
        private static List<string> OwnFiles()
        {
            try
            {
                return Directory.Exists(OwnFolder)
                    ? Directory.GetFiles(OwnFolder, "*.txt").Select(Path.GetFileNameWithoutExtension).ToList()
                    : new List<string>();
            }
            catch { return new List<string>(); }
        }

        // A name or code reduced to its lower-case letters and digits
        private static string Letters(string text)
            => new string((text ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        // Checks the plugin's own filing: every built-in language file lists names
        // and can be filled in, the plural rules pick the right forms, and
        // languages map to the expected files. Empty when it all holds.
        public static List<string> CheckFiles()
        {
            // Problems are collected in order: duplicate claims, per-file loading problems, plural
            // cases, file count, language mapping and the separator cases.
            var problems = new List<string>();
            // Builds a bare Texts with only Plurals set and compares which of "one", "few" and
            // "many" Count picks; these have no placeholders, so formatting leaves them unchanged.
            void Plural(string rule, int n, string expected)
            {
                string got = new Texts { Plurals = rule }.Count(n, "one", "few", "many");
                if (got != expected) problems.Add("plural " + rule + " " + n + ": " + got + ", expected " + expected);
            }

            // Run only for its duplicate-claim problems; the returned index is dropped, and the
            // cached fileByLanguage stays as it was.
            Index(problems);
            // Only the built-in files are checked here; files in the lang folder are not.
            foreach (string file in BuiltInFiles())
            {
                if (Lines(file).All(line => line.Item1 != GameLanguagesKey)) problems.Add(file + ": no GameLanguages");
                // Loaded only to collect problems: unknown keys, texts that cannot be filled in,
                // values left out, and unreadable Base files.
                Load(file, problems);
            }
            // Russian: 21 ends in 1 and is not 11, so it takes the one form; 12 ends in 2 but lies
            // in 12–14, so it takes many; 0 takes many.
            Plural("russian", 1, "one"); Plural("russian", 2, "few"); Plural("russian", 5, "many");
            Plural("russian", 11, "many"); Plural("russian", 12, "many"); Plural("russian", 21, "one");
            Plural("russian", 22, "few"); Plural("russian", 25, "many"); Plural("russian", 0, "many");
            // Polish: only exactly 1 is singular, so 21 takes many, while 22 takes few.
            Plural("polish", 1, "one"); Plural("polish", 2, "few"); Plural("polish", 5, "many");
            Plural("polish", 12, "many"); Plural("polish", 21, "many"); Plural("polish", 22, "few");
            Plural("polish", 0, "many");
            // French puts 0 with the singular; an empty rule uses the English one, where only 1 is
            // singular.
            Plural("french", 0, "one"); Plural("french", 2, "many"); Plural("", 0, "many"); Plural("", 1, "one");
            if (BuiltInFiles().Count() < 19) problems.Add("only " + BuiltInFiles().Count() + " built-in languages");
            foreach (var case_ in new[] { ("english", null), ("English (UK)", null),
                ("english_us", "en-US"), ("portuguese", "pt-PT"), ("spanish", "es"),
                ("spanish_latin_america", "es-419"), ("spanish_argentina", "es"), ("german", "de"),
                ("chinese_simplified", "zh-Hans"), ("japanese", "ja") })
            {
                // These expectations use the same cached index as Current, so they depend on the
                // built-in files' GameLanguages lines and also on any files in the lang folder.
                if (FileFor(case_.Item1) != case_.Item2) problems.Add("language \"" + case_.Item1 + "\": " + (FileFor(case_.Item1) ?? "English") + ", expected " + (case_.Item2 ?? "English"));
            }

            // An empty DecimalSeparator is left out, and a comma is read
            var blankTexts = (Texts)English.MemberwiseClone();
            var blankProblems = new List<string>();
            // An empty separator must leave Numbers as the same instance English has, which the
            // clone shares, and must add exactly one problem.
            Set(blankTexts, "blank", DecimalKey, "", blankProblems);
            if (!ReferenceEquals(blankTexts.Numbers, English.Numbers) || blankProblems.Count != 1)
                problems.Add("an empty DecimalSeparator must leave the separator as it was, with one problem");
            // The same texts then take a comma, which must become the decimal separator.
            Set(blankTexts, "blank", DecimalKey, ",", blankProblems);
            if (blankTexts.Numbers.NumberDecimalSeparator != ",") problems.Add("DecimalSeparator = , must be read");
            return problems;
        }

        // The language's plural rule: which form a number takes
        public string Plurals = "";

        // The decimal point, when the language writes one as a comma: ratings and
        // percentages are shown in it
        public NumberFormatInfo Numbers = NumberFormatInfo.InvariantInfo;

        /// <summary>
        /// Picks a form by the plural rule, then puts n into {0}. Russian, n = 22: ones 2, tens 22,
        /// so withFew and the few form; n = 112: tens 12, so many; n = 101: ones 1, tens 1, so the
        /// one form.
        /// </summary>
        public string Count(int n, string one, string few, string many)
        {
            // For a negative n both remainders are negative, so withFew is false and the few form
            // is never chosen.
            int ones = n % 10, tens = n % 100;
            bool withFew = ones >= 2 && ones <= 4 && (tens < 12 || tens > 14);
            string text = Plurals switch
            {
                // 0 takes the singular under French's rule
                "french" => n <= 1 ? one : many,
                "russian" => ones == 1 && tens != 11 ? one : withFew ? few : many,
                "polish" => n == 1 ? one : withFew ? few : many,
                _ => n == 1 ? one : many,
            };
            // A chosen form that is null or empty, such as a Few form a file does not set, falls
            // back to the many form.
            return string.Format(string.IsNullOrEmpty(text) ? many : text, n);
        }

        /// <summary>
        /// The number of talks in the language's plural form, with the number filled in.
        /// </summary>
        public string Talks(int n) => Count(n, TalkOne, TalkFew, TalkMany);

        // The heading of what a player's talk is, by its kind
        public string Section(TalkKind kind) => kind switch
        {
            TalkKind.PraiseDevelopment => PraiseDevelopment,
            TalkKind.PraiseRating => PraiseRating,
            TalkKind.CriticiseRating => CriticiseRating,
            TalkKind.CriticiseDevelopment => CriticiseDevelopment,
            TalkKind.AlreadyTalked => AlreadyTalked,
            TalkKind.NoReport => NoReport,
            _ => NoTalk,
        };

        // The talk itself in as few words as the table has room for
        public string ShortKind(TalkKind kind) => kind switch
        {
            TalkKind.PraiseRating => ShortRating,
            TalkKind.CriticiseRating => ShortTraining,
            _ => ShortDevelopment,
        };

        /// <summary>
        /// A reaction not listed gives an empty string rather than a fallback text.
        /// </summary>
        public string Reaction(TalkReaction reaction) => reaction switch
        {
            TalkReaction.Accepted => Accepted,
            TalkReaction.Disagreed => Disagreed,
            TalkReaction.TurnedDown => TurnedDown,
            TalkReaction.Indifferent => Indifferent,
            TalkReaction.Upset => Upset,
            _ => "",
        };

        /// <summary>
        /// A problem kind not listed gives an empty string.
        /// </summary>
        public string Problem(TalkProblem problem) => problem switch
        {
            TalkProblem.NotOffered => NotOffered,
            TalkProblem.DidNotOpen => DidNotOpen,
            TalkProblem.AnswerNotOffered => AnswerNotOffered,
            TalkProblem.Vanished => Vanished,
            TalkProblem.DidNotEnd => DidNotEnd,
            TalkProblem.UnknownAnswer => UnknownAnswer,
            TalkProblem.Error => Error,
            _ => "",
        };

        // A rating with two decimals in the language's decimal separator
        public string Rating(double? rating) => (rating?.ToString("0.00", Numbers)) ?? "–";

        /// <summary>
        /// The defaults shown where a file leaves a key out, and the reference for each key's
        /// placeholders. A key without an English text here is checked against "" (Few keys against
        /// their Many text), so it accepts no placeholders.
        /// </summary>
        private static readonly Texts English = new Texts
        {
            Button = "Easy Talk",
            ButtonTooltip = "Praise and criticise the squad's training",
            SettingsTooltip = "Easy Talk settings",
            Reading = "Reading the squad…",
            NoSquad = "Could not read the squad on this screen.",
            CrumbSquad = "Squad",
            CrumbTraining = "Training",
            Title = "Easy Talk",
            PraiseDevelopment = "Praise development",
            PraiseRating = "Praise rating",
            CriticiseRating = "Criticise training",
            CriticiseDevelopment = "Criticise development",
            AlreadyTalked = "Already talked",
            NoTalk = "No talk",
            Cancel = "Cancel",
            Close = "Close",
            Stop = "Stop",
            Save = "Save",
            SettingsButton = "Settings",
            TalkOne = "{0} talk",
            TalkMany = "{0} talks",
            ConfirmOne = "Confirm {0} talk",
            ConfirmMany = "Confirm {0} talks",
            DoneOne = "{0} talk done",
            DoneMany = "{0} talks done",
            StoppedOne = "Stopped: {0} talk was not started.",
            StoppedMany = "Stopped: {0} talks were not started.",
            PlayersRead = "{0} players · {1} in this batch",
            Duration = "Takes {0} to {1} s.",
            CurrentCutoffs = "Current cutoffs",
            CutPraiseRating = "Praise rating",
            CutCriticiseRating = "Criticise rating",
            CutPraiseDevelopment = "Praise development",
            CutCriticiseDevelopment = "Criticise development",
            // "from 13.06", "up to 12.47", "3+ rising", "2+ falling"
            CutFrom = "from {0}",
            CutUpTo = "up to {0}",
            CutRising = "{0}+ rising",
            CutFalling = "{0}+ falling",
            Nobody = "Nobody.",
            NoTalkHint = "No talk applies with the current settings.",
            AndMore = "and {0} more",
            TeamsLabel = "Teams",
            AllTeams = "All",
            TeamsCard = "Teams",
            TeamsHint = "The club teams the talks go to.",
            SquadCard = "Squad",
            SquadOf = "{0} of {1}",
            SquadLoaned = "On loan: {0}",
            SquadInjured = "Injured: {0}",
            SquadHint = "Players on loan or injured do not train: no talk for them.",
            HelpTitle = "How development is counted",
            HelpDevelopment = "Development comes from the training progress report (about the last two months): the attributes it lists as rising and falling. The arrows on the game's player preview mark something else, small changes that do not move the number yet, so the two may disagree. The player takes the talk by the report: in a test, a player criticised by the report agreed, despite his arrows pointing up.",
            LeftOutHint = "Click a row to leave it out of the batch · hover to see the development",
            SwitchHint = "click the talk to switch it",
            LeftOutLegend = "Left out",
            LeftOutCount = "{0} left out",
            Out = "out",
            DetailRising = "Rising",
            DetailFalling = "Falling",
            NoChanges = "No attribute changed in the training report.",
            NoReport = "Training report not read",
            DevelopmentLine = "development: {0} · {1}",
            DevelopmentOff = "development: off",
            RatingOff = "rating: off",
            Off = "off",
            CutoffsOf = "Cutoffs of",
            SameAsMain = "uses the first team's",
            UseMainCutoffs = "Use the first team's",
            TableName = "Name",
            TableTeam = "Team",
            TableTalk = "Talk",
            TableDevelopment = "Dev.",
            TableRating = "Rating",
            NoTalks = "Nobody to talk to with the current cutoffs and teams.",
            ShortDevelopment = "Development",
            ShortRating = "Rating",
            ShortTraining = "Training",
            TalkingTo = "Talking to",
            // "47 of 50": how far the batch has run
            OfTotal = "of {0}",
            PraiseDone = "Praise done",
            CriticismDone = "Criticism done",
            InQueue = "In queue",
            UpNext = "Up next",
            LastTalk = "This is the last talk.",
            TimeLeft = "About {0} s left.",
            Stopping = "Stopping after this talk…",
            Result = "Result",
            // The talks not reached when the batch stopped
            NotDone = "Not completed",
            NotStarted = "Not started",
            NoneFeminine = "None.",
            TableReaction = "Reaction",
            Accepted = "Accepted",
            Disagreed = "Disagreed",
            TurnedDown = "Turned down",
            Indifferent = "No reaction",
            Upset = "Displeased",
            LastSummary = "See the last summary",
            Back = "Back",
            UsedCutoffs = "Cutoffs used",
            RestartShort = "Restart the game",
            UpdateInstalled = "Version {0} installed: restart the game to use it.",
            CytatecButtonTooltip = "Send scouts to the CYTATEC list's best players",
            CytatecCrumbPortal = "Portal",
            CytatecCrumbNews = "News",
            CytatecTitle = "Watch the best of the CYTATEC",
            CytatecPotential = "PA",
            CytatecGems = "Gems",
            CytatecListTitle = "The {0} on the list",
            CytatecListHint = "CYTATEC order · click to tick · hover: player preview",
            CytatecGemHint = "gem: a much higher PA than its CYTATEC place",
            CytatecSelectAll = "Select all",
            CytatecClearAll = "Clear all",
            CytatecColRank = "#",
            CytatecColPlayer = "Player",
            CytatecColAge = "Age",
            CytatecColCp = "PA",
            CytatecAge = "{0} years",
            CytatecRank = "CYTATEC #{0}",
            CytatecGemRank = "Gem · CYTATEC #{0}",
            CytatecPerWeek = "/wk",
            CytatecScouted = "already scouted",
            CytatecOwnClub = "{0} greyed out: already at your club.",
            CytatecScoutButton = "Scout {0}",
            CytatecNoPotential = "PA unavailable in this game version: top 5 as on the CYTATEC list.",
            CytatecReading = "Reading the list…",
            CytatecNoList = "Could not read the CYTATEC list on this screen.",
            CytatecSending = "Sending scouts… {0} of {1}",
            CytatecSummaryTitle = "Scouts sent",
            CytatecSent = "Sent",
            CytatecAlready = "Already being scouted",
            CytatecRefused = "Refused by the game",
            CytatecNoReason = "no reason given",
            CytatecNothingOffered = "the game offered no way to scout this player",
            CytatecScoutWaiting = "Scouting stays off until it is checked in the game.",
            CytatecListAllButton = "Add all to shortlist",
            CytatecShortlist = "Also add to shortlist",
            CytatecNoShortlist = "no shortlist found",
            CytatecDefaultShortlist = "Shortlist",
            CytatecSkipped = "Not sent (cost)",
            CytatecSkipSwitch = "Skip those that cost",
            CytatecBusy = "scouting",
            CytatecFree = "free",
            CytatecColCost = "Cost",
            CytatecShortlistedFor = "{0} added to the shortlist \"{1}\" · {2}",
            CytatecShortlistMissed = "{0} could not be added",
            SettingsTitle = "Easy Talk settings",
            SplitCard = "How the cutoffs split the squad",
            WithTheseCutoffs = "With these cutoffs: {0}",
            InCriticismBand = "In the criticism band",
            InBetween = "In between",
            InPraiseBand = "In the praise band",
            RatingCard = "Rating",
            DevelopmentCard = "Development",
            PraiseFromLabel = "Praise from",
            CriticiseUpToLabel = "Criticise up to",
            RatingUnit = "average training rating",
            RisesLabel = "Praise with at least",
            FallsLabel = "Criticise with at least",
            RisesUnit = "rising attributes",
            FallsUnit = "falling attributes",
            SettingsNote = "Development counts when more attributes rise than fall (or the other way, for criticism). When the rating and development both count, the one further past its own cutoff wins. Between the cutoffs, or with the rating switched off, development decides: praise or criticism.",
            ZeroTurnsOff = "0 = this talk is off",
            // Why a player's talk did not happen
            NotOffered = "the talk is not available",
            DidNotOpen = "the talk did not open",
            AnswerNotOffered = "the expected answer was not offered",
            Vanished = "the talk vanished",
            DidNotEnd = "the talk did not end",
            // A reply the game worded in a way the plugin does not know yet
            UnknownAnswer = "the player replied in a way the plugin does not know",
            Error = "error (details in LogOutput.log)",
        };

        // Placeholders: {0}, {1}…
        private static readonly Regex Placeholder = new Regex(@"\{(\d+)");
    }
}
