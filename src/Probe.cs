/*
 * Runs a file-driven debugging console for the plugin. Tick is called each frame; it checks the
 * switch file every five seconds and, while that file exists, subscribes once to game events and
 * polls the command file twice a second, passing each non-blank line that does not start with # to
 * Run. Most commands ask GameData to watch or hold data paths, then read what the watchers caught
 * in callbacks scheduled with GameData.After, so their output appears a few seconds later. Static
 * state links the commands: untimed selection holds, recorded talk and outgoing events, the last
 * window's items, the CYTATEC uids and the last answered CYTATEC action. All output goes through
 * Say.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.Interop;
using UnityEngine;
using UnityEngine.UIElements;
using FM.GamePlugin;
using FM.UI;
using Il2CppInterop.Runtime;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;

namespace EasyTrainingTalks;

/// <summary>
/// A debugging console, switched off unless BepInEx\easytalk_console.on exists. Commands are read
/// one a line from BepInEx\easytalk_console.txt, which is then deleted; the output goes to the log
/// and to BepInEx\easytalk_console_out.txt.
/// </summary>
internal static class Probe
{
    /// <summary>
    /// Caps how many events one rec window may log. OnEventFromGame and OnInteropEvent both count
    /// toward it, so Recording turns false after 400 events even if time remains.
    /// </summary>
    const int MaxLoggedPerRecording = 400;

    /// <summary>
    /// Nodes held with no timeout through HoldNode. Select releases every one of them before it
    /// makes a new selection; timed holds never land here.
    /// </summary>
    static readonly List<ulong> selectionNodes = new List<ulong>();
    /// <summary>
    /// Refreshed from the switch file by Tick at most every five seconds. Event handlers and the
    /// public properties check it, so logging stops once the file is gone.
    /// </summary>
    static bool enabled;
    /// <summary>
    /// Set once Listen has obtained the event subsystem and is never reset, so handlers are
    /// registered at most once per run, even if the switch file is toggled.
    /// </summary>
    static bool listening;
    /// <summary>
    /// Unscaled time of the next switch-file check.
    /// </summary>
    static float nextSwitchCheck;
    /// <summary>
    /// Unscaled time of the next command-file poll; polls are half a second apart.
    /// </summary>
    static float nextCheck;
    /// <summary>
    /// End of the current rec window. It starts at zero, so nothing is recorded before the first
    /// rec command.
    /// </summary>
    static float recordUntil;
    /// <summary>
    /// Events logged in the current rec window; rec resets it to zero.
    /// </summary>
    static int loggedThisRecording;

    /// <summary>
    /// Clones of every talk event seen while enabled, whether or not a rec window is open. Entries
    /// are never removed.
    /// </summary>
    static readonly List<SpeakToActionEvent> talks = new List<SpeakToActionEvent>();

    /// <summary>
    /// Copies of the list items from the most recent OnWindow call that carried a list; win INDEX
    /// holds one of them.
    /// </summary>
    static readonly List<TypedValue> windowItems = new List<TypedValue>();
    /// <summary>
    /// Outgoing interop events recorded during rec windows; resend takes the index that was printed
    /// when each one was added.
    /// </summary>
    static readonly List<(uint Id, InteropReference? Target, TypedValue? Value)> gameEvents =
        new List<(uint, InteropReference?, TypedValue?)>();
    /// <summary>
    /// Keeps a managed reference to each delegate converted in Register for the rest of the
    /// process.
    /// </summary>
    static readonly List<Il2CppSystem.Object> keepAlive = new List<Il2CppSystem.Object>();
    /// <summary>
    /// Fields read for each player by the players command, as a label and a path relative to the
    /// player's scope. The label is the row key used when printing.
    /// </summary>
    static readonly (string Label, string Path)[] PlayerFields =
    {
        ("uid", "P.UniqueId"),
        ("rating", "P.PlayerTraining.TrainingRating"),
        ("talkNpcs", "P.ProgressReportSpeakTo.Actions.NpcCount"),
    };
    /// <summary>
    /// Progress report fields. players starts watching these only after a second, once the role has
    /// been read and held back as RoleMask.
    /// </summary>
    static readonly (string Label, string Path)[] ReportFields =
    {
        ("up", "P.PlayerTraining.ProgressReport.IncreasedAttributes"),
        ("down", "P.PlayerTraining.ProgressReport.DecreasedAttributes"),
        ("progression", "P.PlayerTraining.ProgressReport.AbilityProgression"),
        ("report", "P.PlayerTraining.ProgressReport.Available"),
    };
    /// <summary>
    /// Path of the player's new training role. Its value is held under the same scope as RoleMask.
    /// </summary>
    const string RoleOfPlayer = "P.PlayerTraining.TrainingPosition.NewRole";

    /// <summary>
    /// Result of the last nxgnact: the action id, the value read from G.Action and the answered
    /// item records. nxgndo reads it, and nxgnact resets it to default before it starts.
    /// </summary>
    static (uint Id, TypedValue? Reference, List<Record>? Answered) cytatecAction;

    /// <summary>
    /// Command file, read and then deleted by Tick.
    /// </summary>
    static string InFile => Path.Combine(BepInEx.Paths.BepInExRootPath, "easytalk_console.txt");
    /// <summary>
    /// Output file; Say appends every message to it.
    /// </summary>
    static string OutFile => Path.Combine(BepInEx.Paths.BepInExRootPath, "easytalk_console_out.txt");
    /// <summary>
    /// Switch file. While it exists the console is enabled.
    /// </summary>
    public static string SwitchFile => Path.Combine(BepInEx.Paths.BepInExRootPath, "easytalk_console.on");
    /// <summary>
    /// Both conditions must hold. For example, rec 60 at time 100 records until time 160 or until
    /// 400 events have been logged, whichever comes first.
    /// </summary>
    static bool Recording => Time.unscaledTime < recordUntil && loggedThisRecording < MaxLoggedPerRecording;
    public static bool Enabled => enabled;

    /// <summary>
    /// Writes to the plugin log and appends a timestamped line to the output file. File errors are
    /// swallowed, so a failed write never interrupts a command.
    /// </summary>
    static void Say(string text)
    {
        EasyTrainingTalksPlugin.Logger.LogInfo("[EasyTalk] " + text);

        try
        {
            // The timestamp is local time with milliseconds, such as 14:03:22.517.
            File.AppendAllText(OutFile, $"{DateTime.Now:HH:mm:ss.fff} {text}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>Called every frame; does nothing unless the file switch is there.</summary>
    public static void Tick()
    {
        // Unscaled time keeps the polling intervals running while game time is paused or scaled.
        float now = Time.unscaledTime;

        if (now >= nextSwitchCheck)
        {
            // Checking the file system only every five seconds keeps the per-frame cost low, so
            // creating or removing the switch file takes effect within five seconds.
            nextSwitchCheck = now + 5f;
            enabled = File.Exists(SwitchFile);
        }

        if (!enabled)
            return;

        // Listen is tried again on every frame until it has obtained the event subsystem.
        if (!listening)
            Listen();

        if (now < nextCheck)
            return;

        // The next poll comes half a second from now, whether or not a command file is present.
        nextCheck = now + 0.5f;

        if (!File.Exists(InFile))
            return;

        string[] lines;

        // Deleting the file right after reading it means each command runs only once. If reading
        // or deleting throws, nothing runs and the file is read again on a later poll.
        try
        {
            lines = File.ReadAllLines(InFile);
            File.Delete(InFile);
        }
        catch
        {
            return;
        }

        // Lines are trimmed, and blank lines and lines starting with # are skipped, so the file
        // can carry notes.
        foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
        {
            Say("> " + line);

            // Each line runs in its own try, so a line that fails is reported and the lines after
            // it still run. A missing argument throws IndexOutOfRangeException, and a bad number
            // throws FormatException.
            try
            {
                Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception error)
            {
                Say("error: " + error.GetType().Name + ": " + error.Message);
            }
        }
    }

    /// <summary>
    /// Dispatches on the first word; the other words are read by position. Tick splits with
    /// RemoveEmptyEntries after skipping blank lines, so parts always has at least one element, and
    /// a missing argument throws and is reported by Tick.
    /// </summary>
    static void Run(string[] parts)
    {
        switch (parts[0])
        {
            case "rec":
                // With no number, or one that does not parse, recording lasts 180 seconds. For
                // example, rec 30 at unscaled time 500 sets recordUntil to 530. Resetting the
                // counter gives each window its own 400-event budget.
                recordUntil = Time.unscaledTime + (parts.Length > 1 && float.TryParse(parts[1], out float seconds) ? seconds : 180f);
                loggedThisRecording = 0;
                Say($"recording for {recordUntil - Time.unscaledTime:0} s");
                break;

            case "props":
                Props(parts[1]);
                break;

            case "fields":
                Fields(parts[1]);
                break;

            case "num":
                // num PATH N holds an int at PATH through GameData directly, not through HoldNode,
                // so the node is not added to selectionNodes and select does not release it.
                GameData.Hold(parts[1], TypedValue.Create(int.Parse(parts[2])), 0f);
                Say("  " + parts[1] + " = " + parts[2]);
                break;

            case "players":
                Players();
                break;

            case "select":
                // select UID parses a long and searches the full squad list.
                Select(long.Parse(parts[1]));
                break;

            case "get":
                // get PATH [SELECTOR]; the selector is optional.
                Get(parts[1], parts.Length > 2 ? parts[2] : null);
                break;

            case "hold":
                // hold PATH FROMPATH [SELECTOR] reads FROMPATH and holds the selected value at
                // PATH.
                HoldCommand(parts[1], parts[2], parts.Length > 3 ? parts[3] : null);
                break;

            case "session":
                Session(uint.Parse(parts[1]));
                break;

            case "act":
                Act(parts[1], parts[2]);
                break;

            case "talk":
                Talk(uint.Parse(parts[1]), parts[2]);
                break;

            case "hide":
                // Only "hide on" turns hiding on. "hide" alone, or any other second word, turns it
                // off.
                hideCards = parts.Length > 1 && parts[1] == "on";
                Say("  cards " + (hideCards ? "kept closed" : "shown"));
                break;

            case "resend":
                // resend INDEX FROM TO swaps the id value FROM for TO in the recorded target. With
                // fewer than four words, from is null and no swap happens, so "resend 2 5" ignores
                // the 5.
                Resend(int.Parse(parts[1]), parts.Length > 3 ? int.Parse(parts[2]) : null, parts.Length > 3 ? int.Parse(parts[3]) : 0);
                break;

            case "selfcheck":
                SelfCheck();
                break;

            case "plan":
                Plan();
                break;

            case "run":
                // run UID UID ... parses every uid into a set, so repeated uids count once.
                RunPlayers(parts.Skip(1).Select(long.Parse).ToHashSet());
                break;

            case "ui":
                // The remaining words are joined with single spaces, so multi-word texts can be
                // searched. Runs of spaces in the command line collapse to one.
                Ui(string.Join(' ', parts.Skip(1)));
                break;

            case "uifind":
                UiFind(parts[1]);
                break;

            case "win":
                WindowItem(parts[1], int.Parse(parts[2]));
                break;

            case "picinfo":
                PicInfo();
                break;

            case "sections":
                Sections(int.Parse(parts[1]), int.Parse(parts[2]));
                break;

            case "cytatec":
                Cytatec();
                break;

            case "nxgnact":
                // Any second word other than "all" acts on the first player only.
                CytatecAct(uint.Parse(parts[1]), parts.Length > 2 && parts[2] == "all");
                break;

            case "nxgncp":
                CytatecCp();
                break;

            case "nxgnread":
                CytatecRead();
                break;

            case "nxgndo":
                // nxgndo INDEX [CHILD]; the child index is optional.
                CytatecDo(int.Parse(parts[1]), parts.Length > 2 ? int.Parse(parts[2]) : null);
                break;

            case "nxgnopen":
                CytatecWindowFlow.OpenTest();
                Say("  F11's window asked");
                break;

            case "nxgnclose":
                EasyTalkWindow.Close();
                Say("  window closed");
                break;

            case "nxgnlayers":
                Say("  " + EasyTalkWindow.DescribeLayers());
                break;

            case "nxgnprev":
                CytatecPrev();
                break;

            // An unrecognised first word is reported; nothing else happens.
            default:
                Say("unknown command");
                break;
        }
    }

    /// <summary>
    /// If the subsystem lookup throws or gives null, Listen returns without setting listening, so
    /// Tick tries again on the next frame. listening is set before registering, so a registration
    /// failure is reported once and not retried.
    /// </summary>
    static void Listen()
    {
        EventSubsystem events;

        try
        {
            events = GameSubsystems.Get<EventSubsystem>();
        }
        catch
        {
            return;
        }

        if (events == null)
            return;

        listening = true;

        try
        {
            Register<SpeakToActionEvent>(events, OnTalk);
            Register<EventFromPlugin>(events, OnEventFromGame);
            Say("listening to talk events");
        }
        catch (Exception error)
        {
            // Reflection's Invoke wraps exceptions in TargetInvocationException, so the inner
            // exception's message is preferred when there is one.
            Say("not listening to talk events: " + error.GetType().Name + ": " + (error.InnerException ?? error).Message);
        }
    }

    /// <summary>
    /// Registers a managed callback for an Il2Cpp event type through reflection. It takes the first
    /// generic Register method on EventSubsystem, closes it over T, converts the callback with
    /// Il2CppInterop's DelegateSupport.ConvertDelegate and invokes the method.
    /// </summary>
    static void Register<T>(EventSubsystem events, Action<T> callback) where T : Il2CppSystem.Object
    {
        MethodInfo register = typeof(EventSubsystem).GetMethods()
            .First(m => m.Name == "Register" && m.IsGenericMethodDefinition)
            .MakeGenericMethod(typeof(T));

        ParameterInfo[] parameters = register.GetParameters();

        // The delegate type comes from Register's last parameter, so the conversion matches
        // whatever delegate type that method expects.
        Il2CppSystem.Object il2cpp = (Il2CppSystem.Object)typeof(DelegateSupport).GetMethods()
            .First(m => m.Name == "ConvertDelegate").MakeGenericMethod(parameters[^1].ParameterType).Invoke(null, new object[] { callback })!;
        keepAlive.Add(il2cpp);

        // When Register has two parameters, the subsystem is passed as the first argument as well
        // as the invocation target; with one parameter, only the delegate is passed.
        register.Invoke(events, parameters.Length == 2 ? new object[] { events, il2cpp } : new object[] { il2cpp });
    }

    /// <summary>
    /// Stores and logs every talk event while enabled. Unlike the other handlers, it ignores the
    /// rec window and the cap.
    /// </summary>
    static void OnTalk(SpeakToActionEvent e)
    {
        if (!enabled)
            return;

        try
        {
            // A clone, cast back to the event type, is stored instead of e itself. If the clone or
            // the cast gives null, nothing is added, but the event is still described.
            if (e.Clone()?.TryCast<SpeakToActionEvent>() is { } copy)
                talks.Add(copy);

            Say($"talk {talks.Count - 1}: {Describe(e)}");
        }
        catch (Exception error)
        {
            Say("talk: " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Logs incoming plugin events only during a rec window, and each one counts toward the cap.
    /// </summary>
    static void OnEventFromGame(EventFromPlugin e)
    {
        if (!enabled || !Recording)
            return;

        loggedThisRecording++;

        try
        {
            Say($"from game: id {e.ID}, value {Describe(e.Value)}");
        }
        catch (Exception error)
        {
            Say("from game: " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Public hook for outgoing interop events. The whole body is inside the try, so an error here
    /// is logged instead of being thrown to the caller.
    /// </summary>
    public static void OnInteropEvent(uint id, InteropReference? target, TypedValue? data)
    {
        try
        {
            if (!enabled || !Recording)
                return;

            loggedThisRecording++;

            // Data is stored through TypedValue.CreateCopyFrom and the target as given. resend
            // later reads both by the index printed next.
            gameEvents.Add((id, target, data == null ? null : TypedValue.CreateCopyFrom(data)));
            Say($"to game {gameEvents.Count - 1}: id {id}, to {Ref(target)}, data {Describe(data)}");
        }
        catch (Exception error)
        {
            Say("to game: " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Lists the property fields of up to 60 types in the four named assemblies whose names contain
    /// the filter, ignoring case and sorted by name. Each type reports its fields through a public
    /// static GetPropertiesInternal, and context names are appended to each field.
    /// </summary>
    static void Props(string filter)
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name is "FM.UI" or "SI.Bindable" or "SI.Interop" or "SI.Core");

        int counted = 0;

        foreach (Type type in assemblies.SelectMany(TypesOf).Where(t => t.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.Name))
        {
            MethodInfo? propertiesOf = type.GetMethod("GetPropertiesInternal", BindingFlags.Public | BindingFlags.Static);

            // The counter advances only for types that have the method. After 60 the loop keeps
            // going but skips every remaining type.
            if (propertiesOf == null || counted++ >= 60)
                continue;

            // The game method fills a list passed in to it, so an Il2Cpp list is created for it.
            var list = new Il2CppGeneric.List<PropertyID>();
            propertiesOf.Invoke(null, new object[] { list });

            MethodInfo? contextsOf = type.GetMethod("GetContextsInternal", BindingFlags.Public | BindingFlags.Static);

            // Each entry is a field name plus any bracketed contexts, such as Name[a,b], sorted
            // alphabetically.
            var names = Enumerable.Range(0, list.Count)
                .Select(i => GameData.FieldName(list[i].id) + ContextNames(contextsOf, list[i].id)).OrderBy(n => n);

            Say($"  {type.Name} ({list.Count}): {string.Join(", ", names)}");
        }
    }

    /// <summary>
    /// Searches the property names of every type in the four assemblies with a regex, prints the
    /// types that have matches and stops after 300 such types.
    /// </summary>
    static void Fields(string pattern)
    {
        // The pattern is a .NET regex matched without case. An invalid pattern throws
        // ArgumentException, which Tick reports.
        var find = new Regex(pattern, RegexOptions.IgnoreCase);

        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name is "FM.UI" or "SI.Bindable" or "SI.Interop" or "SI.Core");

        int listed = 0;

        foreach (Type type in assemblies.SelectMany(TypesOf).OrderBy(t => t.Name))
        {
            MethodInfo? propertiesOf = type.GetMethod("GetPropertiesInternal", BindingFlags.Public | BindingFlags.Static);

            if (propertiesOf == null)
                continue;

            var list = new Il2CppGeneric.List<PropertyID>();

            // Unlike props, a type whose method throws is skipped and the search goes on.
            try
            {
                propertiesOf.Invoke(null, new object[] { list });
            }
            catch
            {
                continue;
            }

            MethodInfo? contextsOf = type.GetMethod("GetContextsInternal", BindingFlags.Public | BindingFlags.Static);

            var hits = Enumerable.Range(0, list.Count)
                .Select(i => GameData.FieldName(list[i].id) + ContextNames(contextsOf, list[i].id))
                .Where(name => find.IsMatch(name)).OrderBy(n => n).ToList();

            if (hits.Count == 0)
                continue;

            Say("  " + type.Name + ": " + string.Join(", ", hits));

            // Only types that had matches count toward the limit of 300.
            if (++listed >= 300)
            {
                Say("  (stopped at 300 types)");
                return;
            }
        }

        Say($"  fields done: {listed} types");
    }

    /// <summary>
    /// When some types fail to load, GetTypes throws ReflectionTypeLoadException. Its Types array
    /// holds null for those types; they are dropped so the rest can still be searched.
    /// </summary>
    static IEnumerable<Type> TypesOf(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException error)
        {
            return error.Types.Where(t => t != null)!;
        }
    }

    /// <summary>
    /// Reads up to 40 training players in three timed stages. First it holds each player's scope
    /// and watches the role and basic fields; after one second it holds the role as RoleMask and
    /// watches the report fields; after four seconds it prints one row per player. Values land in
    /// per-player dictionaries filled by watcher callbacks, so a field that never arrives prints as
    /// "-".
    /// </summary>
    static void Players()
    {
        WithSquad("Human.Team.PlayersAvailableForTraining", (players, coach, human, team) =>
        {
            Say($"  {players.Count} players, judge {(coach == null ? "missing" : "ok")}");

            var rows = new List<Dictionary<string, TypedValue>>();

            for (int i = 0; i < players.Count && i < 40; i++)
            {
                var row = new Dictionary<string, TypedValue> { ["ref"] = players[i] };
                rows.Add(row);

                // Scopes run from EasyTalk.Q.S0 to EasyTalk.Q.S39. They are held for 9 seconds,
                // longer than the print at 4 seconds.
                string scope = "EasyTalk.Q.S" + i;
                HoldScope(scope, players[i], coach, human, team, 9f);

                // The role is watched for only 2 seconds because it is needed by the one-second
                // stage.
                GameData.Watch(scope + "." + RoleOfPlayer, v => row["role"] = v, 2f);

                foreach ((string label, string path) in PlayerFields)
                    GameData.Watch(scope + "." + path, v => row[label] = v, 8f);
            }

            GameData.After(1f, () =>
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    string scope = "EasyTalk.Q.S" + i;

                    // The role is held as RoleMask only if it arrived within the first second.
                    if (row.TryGetValue("role", out TypedValue? role))
                        HoldNode(scope + ".RoleMask", role, 8f);

                    foreach ((string label, string path) in ReportFields)
                        GameData.Watch(scope + "." + path, v => row[label] = v, 6f);
                }
            });

            GameData.After(4f, () =>
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];

                    // Looks up a captured value and shortens it, or gives "-" when the value is
                    // missing.
                    string Of(string key) => row.TryGetValue(key, out TypedValue? v) ? Short(v) : "-";

                    // The index is padded to 2 and the uid to 10; the rating is left-aligned in 5.
                    Say($"  {i,2} {Of("uid"),10} rating {Of("rating"),-5} talk npcs {Of("talkNpcs")} role {Of("role")} " +
                        $"progression {Of("progression")} report {Of("report")} up {Attributes(row, "up")} down {Attributes(row, "down")}");
                }
            });
        });
    }

    /// <summary>
    /// Formats an attribute list as its count, then a Name and PropertyValue pair for each record.
    /// For example, two records give "2: Passing 12, Pace 15". A missing or non-list value gives
    /// "-".
    /// </summary>
    static string Attributes(Dictionary<string, TypedValue> row, string key)
    {
        if (!row.TryGetValue(key, out TypedValue? value) || value == null)
            return "-";

        Il2CppGeneric.List<TypedValue>? list = value.Get()?.TryCast<Il2CppGeneric.List<TypedValue>>();

        if (list == null)
            return "-";

        var parts = Enumerable.Range(0, list.Count)
            .Select(i => list[i].Get()?.TryCast<Record>())
            .Select(item => Clipped(GameData.Field(item, "Name")?.AsString()) + " " + GameData.Field(item, "PropertyValue")?.AsString());

        return $"{list.Count}: {string.Join(", ", parts)}";
    }

    /// <summary>
    /// null becomes "?", and text longer than 60 characters is cut to its last 30. A 75-character
    /// name keeps characters 45 to 74.
    /// </summary>
    static string Clipped(string? text)
    {
        return text is null ? "?" : text.Length > 60 ? text[^30..] : text;
    }

    /// <summary>
    /// Finds the squad player with the given unique id and holds them, with the coach, the human
    /// and the team, under EasyTalk.Sel.
    /// </summary>
    static void Select(long uid)
    {
        // Releases the untimed holds of the previous selection and of earlier hold or win
        // commands.
        foreach (ulong node in selectionNodes)
            GameData.Release(node);

        selectionNodes.Clear();

        // Uses the full squad list, not just the players available for training.
        WithSquad("Human.Team.Players", (players, coach, human, team) =>
        {
            var ids = new Dictionary<int, long>();

            for (int i = 0; i < players.Count; i++)
            {
                // A per-iteration copy of i, because a closure over the loop variable would see
                // its final value.
                int index = i;
                string scope = "EasyTalk.Find.P" + i;
                // Each player is held for 4 seconds under EasyTalk.Find.P{i} so that its UniqueId
                // can be read through a path.
                HoldNode(scope, players[i], 4f);

                GameData.Watch(scope + ".UniqueId", v =>
                {
                    if (GameData.Number(v) is { } id)
                        ids[index] = id;
                }, 3f);
            }

            GameData.After(1.5f, () =>
            {
                // The cast to int? makes FirstOrDefault return null when no uid matches, instead
                // of 0, which is also a valid index.
                var match = ids.Where(p => p.Value == uid).Select(p => (int?)p.Key).FirstOrDefault();

                if (match is null)
                {
                    Say($"  {uid} is not in the squad ({ids.Count} of {players.Count} read)");
                    return;
                }

                // Held with seconds 0, so every node made goes into selectionNodes and stays until
                // the next select.
                HoldScope("EasyTalk.Sel", players[match.Value], coach, human, team, 0f);

                TypedValue? role = null;
                // The role is read from the scope just held, so this watch can only start after
                // that hold.
                GameData.Watch("EasyTalk.Sel." + RoleOfPlayer, v => role = v, 2f);

                GameData.After(1f, () =>
                {
                    // RoleMask is held only if the role arrived within a second.
                    if (role != null)
                        HoldNode("EasyTalk.Sel.RoleMask", role);

                    Say($"  selected {uid}, ref {Short(players[match.Value])}, role {Short(role)}: " +
                        "EasyTalk.Sel.P, .team, .judge, .RoleMask, .Human");
                });
            });
        });
    }

    /// <summary>
    /// Finds the conversation behind an action of the selected player's NPC and holds it as
    /// EasyTalk.Sel.potentialconversation.
    /// </summary>
    static void Session(uint actionId)
    {
        // Depends on an earlier select, because it reads under EasyTalk.Sel.P.
        TypedValue? npcWithActions = null;
        GameData.Watch("EasyTalk.Sel.P.ProgressReportSpeakTo.Actions.PrimaryNpcWithActions", v => npcWithActions = v, 4f);

        GameData.After(1.5f, () =>
        {
            // AsRecord is applied twice: once to the NPC-with-actions value and once to its
            // Actions field.
            Record? all = GameData.AsRecord(GameData.Field(GameData.AsRecord(npcWithActions), "Actions"));
            TypedValue? chosen = Talks.ConversationOf(Talks.FindAction(all, actionId));

            if (chosen == null)
            {
                Say($"  action {actionId} not offered, or it holds no conversation record");
                return;
            }

            Say("  potential conversation " + Describe(chosen));
            // The conversation is held with no timeout. The session's SpeakTo is then printed by
            // Get, about two seconds later.
            HoldNode("EasyTalk.Sel.potentialconversation", chosen);
            Get("EasyTalk.Sel.P.ConversationEditSession.SpeakTo", null);
        });
    }

    /// <summary>
    /// Holds the player under three names, .P, .selectedobject and .Person, plus the coach as
    /// .judge, the human and the team when each is present, and returns the .P node. With seconds
    /// 0, every node made is added to selectionNodes through HoldNode.
    /// </summary>
    static ulong HoldScope(string scope, TypedValue? player, TypedValue? coach, TypedValue? human, TypedValue? team, float seconds)
    {
        ulong node = HoldNode(scope + ".P", player, seconds);
        HoldNode(scope + ".selectedobject", player, seconds);
        HoldNode(scope + ".Person", player, seconds);

        if (coach != null) HoldNode(scope + ".judge", coach, seconds);
        if (human != null) HoldNode(scope + ".Human", human, seconds);
        if (team != null) HoldNode(scope + ".team", team, seconds);

        return node;
    }

    /// <summary>
    /// Watches a list path plus the coach, the human and the team for 4 seconds. After one second
    /// it passes copies of the list items to then. If the list has not arrived by then, it says so
    /// and then is not called.
    /// </summary>
    static void WithSquad(string listPath, Action<List<TypedValue>, TypedValue?, TypedValue?, TypedValue?> then)
    {
        TypedValue? squad = null;
        TypedValue? coach = null;
        TypedValue? human = null;
        TypedValue? team = null;

        GameData.Watch(listPath, v => squad = v, 4f);
        GameData.Watch("Human.Team.AssistantManagerOrBestCoach", v => coach = v, 4f);
        GameData.Watch("Human", v => human = v, 4f);
        GameData.Watch("Human.Team", v => team = v, 4f);

        GameData.After(1f, () =>
        {
            Il2CppGeneric.List<TypedValue>? list = squad?.Get()?.TryCast<Il2CppGeneric.List<TypedValue>>();

            if (list == null)
            {
                Say("  no list at " + listPath);
                return;
            }

            // The judge passed on is the coach when the application's product name contains " 26",
            // and the human otherwise. The human and the team are passed separately either way.
            TypedValue? judge = Application.productName.Contains(" 26") ? coach : human;

            // Items go through TypedValue.CreateCopyFrom before being handed to the callback.
            then(Enumerable.Range(0, list.Count).Select(i => TypedValue.CreateCopyFrom(list[i])).ToList(), judge, human, team);
        });
    }

    /// <summary>
    /// Watches a path for 3 seconds. After 2 seconds it applies the optional selector to the last
    /// value, prints the result and, if the result is a list, prints its first 40 items.
    /// </summary>
    static void Get(string path, string? selector)
    {
        TypedValue? last = null;
        GameData.Watch(path, v => last = v, 3f);

        GameData.After(2f, () =>
        {
            TypedValue? value = GameData.Navigate(last, selector);

            if (value == null)
            {
                // Tells apart a path that gave no value from a selector that found nothing in a
                // value.
                Say(last == null ? "  no value" : "  nothing at " + selector);
                return;
            }

            Say("  " + Describe(value));

            Il2CppGeneric.List<TypedValue>? list = value.Get()?.TryCast<Il2CppGeneric.List<TypedValue>>();

            for (int i = 0; list != null && i < list.Count && i < 40; i++)
                Say($"  [{i}] {Describe(list[i])}");
        });
    }

    /// <summary>Sends the option picked by a selector from the NPC actions at a speak-to path.</summary>
    static void Act(string path, string selector)
    {
        TypedValue? speakTo = null;
        TypedValue? npcWithActions = null;

        GameData.Watch(path, v => speakTo = v, 4f);
        GameData.Watch(path + ".Actions.PrimaryNpcWithActions", v => npcWithActions = v, 4f);

        GameData.After(1.5f, () =>
        {
            SpeakToReference? target = speakTo?.Get()?.TryCast<SpeakToReference>();

            PersonReference? npc = GameData.Field(npcWithActions?.Get()?.TryCast<Record>(), "NPC")?.Get()?.TryCast<PersonReference>();

            // The selector picks the option from the NPC-with-actions record itself.
            Record? option = GameData.Navigate(npcWithActions, selector)?.Get()?.TryCast<Record>();

            // Printed before the check, so a failed lookup shows which of the three parts is
            // missing.
            Say($"  speak-to {Ref(target)}, npc {Ref(npc)}, option \"{GameData.Field(option, "ActionTitle")?.AsString()}\"");

            // Sends only when the target, the NPC and the option were all found.
            if (target is null || npc is null || option is null)
                return;

            Talks.Send(target, npc, option, e => Say("  sending " + Describe(e)));
        });
    }

    /// <summary>
    /// The value is held with no timeout, so the next select releases it.
    /// </summary>
    static void HoldCommand(string path, string fromPath, string? selector)
    {
        TypedValue? last = null;
        GameData.Watch(fromPath, v => last = v, 3f);

        GameData.After(1.5f, () =>
        {
            TypedValue? value = GameData.Navigate(last, selector);

            if (value == null)
            {
                Say("  no value");
                return;
            }

            HoldNode(path, value);
            Say("  " + path + " = " + Describe(value));
        });
    }

    /// <summary>
    /// Like Act, but looks the action up by id in the Actions field through Talks.FindAction, and
    /// reports "not offered" when it is absent.
    /// </summary>
    static void Talk(uint actionId, string path)
    {
        TypedValue? speakTo = null;
        TypedValue? npcWithActions = null;

        GameData.Watch(path, v => speakTo = v, 4f);
        GameData.Watch(path + ".Actions.PrimaryNpcWithActions", v => npcWithActions = v, 4f);

        GameData.After(1.5f, () =>
        {
            SpeakToReference? target = speakTo?.Get()?.TryCast<SpeakToReference>();
            Record? npcRecord = npcWithActions?.Get()?.TryCast<Record>();
            PersonReference? npc = GameData.Field(npcRecord, "NPC")?.Get()?.TryCast<PersonReference>();
            Record? action = Talks.FindAction(GameData.AsRecord(GameData.Field(npcRecord, "Actions")), actionId);

            Say($"  speak-to {Ref(target)}, npc {Ref(npc)}, action {(action is null ? "not offered" : DescribeObject(action))}");

            if (target is null || npc is null || action is null)
                return;

            Talks.Send(target, npc, action, e => Say("  sending " + Describe(e)));
        });
    }

    /// <summary>
    /// Set by the hide command.
    /// </summary>
    static bool hideCards;

    /// <summary>
    /// True only while the console is enabled, so removing the switch file stops hiding within five
    /// seconds without "hide off".
    /// </summary>
    public static bool HideCards => enabled && hideCards;

    /// <summary>
    /// Hook for window content. It logs the value with its speak-to reference, searching the value
    /// for one when none is given. If the value is a list, it replaces windowItems with copies of
    /// the items and prints each item.
    /// </summary>
    public static void OnWindow(string where, SpeakToReference? speakTo, TypedValue? value)
    {
        if (!enabled)
            return;

        try
        {
            speakTo ??= FindSpeakTo(value);

            string text = value == null ? "" : Describe(value);
            // Long descriptions are cut; a 1000-character description prints its first 700
            // characters followed by "...".
            Say($"window {where}: {(speakTo == null ? "" : Ref(speakTo) + " ")}{(text.Length > 700 ? text[..700] + "..." : text)}");

            Il2CppGeneric.List<TypedValue>? items = value is { IsNull: false } ? value.Get()?.TryCast<Il2CppGeneric.List<TypedValue>>() : null;

            if (items == null)
                return;

            // windowItems is cleared only when a list arrives, so a window without a list keeps
            // the items from before.
            windowItems.Clear();

            for (int i = 0; i < items.Count; i++)
            {
                windowItems.Add(TypedValue.CreateCopyFrom(items[i]));
                Say($"  [{i}] {Describe(items[i])}");
            }
        }
        catch (Exception error)
        {
            Say($"window {where}: {error.GetType().Name}: {error.Message}");
        }
    }

    // ── control panel action list ──

    static void Sections(int from, int to)
    {
        if (from > to)
        {
            Say("  sections done");
            return;
        }

        // The section number is held for 6 seconds, long enough for this section's reads.
        GameData.Hold("EasyTalk.Sel.ActionsSection", TypedValue.Create(from), 6f);

        TypedValue? actions = null;
        GameData.Watch("EasyTalk.Sel.P.ControlPanelActions", v => actions = v, 2f);

        GameData.After(1f, () =>
        {
            Il2CppGeneric.List<TypedValue>? list = actions is { IsNull: false } ? actions.Get()?.TryCast<Il2CppGeneric.List<TypedValue>>() : null;
            Say($"  section {from}: {(list == null ? "no value" : $"list of {list.Count}")}");

            int count = Math.Min(list?.Count ?? 0, 30);

            for (int i = 0; i < count; i++)
            {
                // For example, section 3, item 0 is held as EasyTalk.CP3.I0 for 4 seconds.
                string ip = "EasyTalk.CP" + from + ".I" + i;
                GameData.Hold(ip, TypedValue.CreateCopyFrom(list![i]), 4f);

                TypedValue? id = null;
                TypedValue? data = null;

                GameData.Watch(ip + ".ActionID", v => id = v, 2f);
                GameData.Watch(ip + ".ActionDataReferences", v => data = v, 2f);

                // A per-iteration copy of i for the delayed print.
                int index = i;

                GameData.After(0.8f, () =>
                {
                    Say($"    [{index}] action {Describe(id)}");

                    Il2CppGeneric.List<TypedValue>? refs = data is { IsNull: false } ? data.Get()?.TryCast<Il2CppGeneric.List<TypedValue>>() : null;

                    for (int j = 0; refs != null && j < refs.Count; j++)
                        Say($"      ref {j}: {Describe(refs[j])}");
                });
            }

            // The next section waits 1.2 s when items were held, so the prints scheduled at 0.8 s
            // come first. With no items it waits only 0.1 s.
            GameData.After(count > 0 ? 1.2f : 0.1f, () => Sections(from + 1, to));
        });
    }

    /// <summary>
    /// Holds a kept window item with no timeout; it fails only when the index is outside the items
    /// kept.
    /// </summary>
    static void WindowItem(string path, int index)
    {
        if (index < 0 || index >= windowItems.Count)
        {
            Say($"  no item {index} ({windowItems.Count} kept)");
            return;
        }

        HoldNode(path, windowItems[index]);
        Say("  " + path + " = " + Describe(windowItems[index]));
    }

    /// <summary>
    /// Searches the value itself first, then list items recursively in order, then a record's
    /// direct fields only, without going into nested records. Returns the first reference found, or
    /// null.
    /// </summary>
    static SpeakToReference? FindSpeakTo(TypedValue? value)
    {
        Il2CppSystem.Object? o = value is { IsNull: false } ? value.Get() : null;

        if (o is null)
            return null;

        if (o.TryCast<SpeakToReference>() is { } direct)
            return direct;

        if (o.TryCast<Il2CppGeneric.List<TypedValue>>() is { } list)
            foreach (TypedValue child in list)
                if (FindSpeakTo(child) is { } found)
                    return found;

        if (o.TryCast<Record>() is { } record)
            foreach (var pair in record)
                if (pair.Value?.IsNull == false && pair.Value.Get()?.TryCast<SpeakToReference>() is { } inside)
                    return inside;

        return null;
    }

    /// <summary>Sends a recorded event again, optionally with one id value of its target replaced.</summary>
    static void Resend(int index, int? from, int to)
    {
        if (index < 0 || index >= gameEvents.Count)
        {
            Say("  no such recorded event");
            return;
        }

        var (id, target, value) = gameEvents[index];

        // Runs only when both a replacement and a target exist. Every pair whose value equals from
        // is rewritten; for example, a target [1:42 2:7] with resend 0 42 99 becomes [1:99 2:7].
        if (from is not null && target is not null)
        {
            var ids = new Il2CppGeneric.List<InteropReference.Pair>();

            for (int i = 0; i < target.m_id.Count; i++)
                ids.Add(new InteropReference.Pair(target.m_id[i].ID, target.m_id[i].Value == from ? to : target.m_id[i].Value));

            // The game builds the new reference from the id pairs, and can refuse.
            if (!InteropUtils.TryCreateReference(ids, out var reference))
            {
                Say("  the game made no reference from those ids");
                return;
            }

            target = reference.TryCast<InteropReference>();
        }

        Say($"  sending event {id} to {Ref(target)} with {Describe(value)}");
        // Sends with the recorded id and data, which were stored when the event was recorded.
        GameSubsystems.Get<GameInteropSubsystem>().SendEvent(id, target, value);
    }

    /// <summary>
    /// Wraps GameData.Hold. Holds with seconds 0 or less are recorded in selectionNodes, so the
    /// next select releases them; timed holds are not tracked.
    /// </summary>
    static ulong HoldNode(string path, TypedValue? value, float seconds = 0f)
    {
        ulong node = GameData.Hold(path, value, seconds);

        if (seconds <= 0f)
            selectionNodes.Add(node);

        return node;
    }

    /// <summary>
    /// Returns bracketed context names for one property, such as "[a,b]". It returns empty text
    /// when the type has no GetContextsInternal or no contexts apply, and "[?]" when the call
    /// throws. A context whose lookup fails or has no name falls back to its numeric id.
    /// </summary>
    static string ContextNames(MethodInfo? contextsOf, uint property)
    {
        if (contextsOf == null)
            return "";

        var contexts = new Il2CppGeneric.List<ContextID>();

        try
        {
            contextsOf.Invoke(null, new object[] { property, contexts });
        }
        catch
        {
            return "[?]";
        }

        if (contexts.Count == 0)
            return "";

        var names = Enumerable.Range(0, contexts.Count).Select(i =>
        {
            try
            {
                return ContextIdentifierSet.Instance.GetInfo(contexts[i])?.Name ?? contexts[i].id.ToString();
            }
            catch
            {
                return contexts[i].id.ToString();
            }
        });

        return "[" + string.Join(",", names) + "]";
    }

    /// <summary>
    /// Prints the template name of the PersonPicture element, the binding details of its first 60
    /// descendants and of up to 16 ancestors, and then the plugin's own photo state.
    /// </summary>
    static void PicInfo()
    {
        VisualElement? image = GameUi.Find("PersonPicture");

        if (image == null)
            Say("  no PersonPicture on screen");
        else
        {
            Say("  template " + image.TryCast<TemplateContainer>()?.templateSource?.name);

            foreach (VisualElement element in GameUi.Descendants(image).Take(60))
                SayBinding(element, "in");

            VisualElement? up = image.hierarchy.parent;

            for (int i = 1; up != null && i <= 16; i++, up = up.hierarchy.parent)
                SayBinding(up, $"up {i}");
        }

        // Printed whether or not a picture was found.
        Say("  ours: " + PlayerPhotos.Describe());
    }

    /// <summary>
    /// Prints every binding role the element has: expected parameters, remappings, root parameters
    /// and reference variables. One element can match several casts, so several kinds of line can
    /// print for it.
    /// </summary>
    static void SayBinding(VisualElement element, string where)
    {
        string name = GameUi.Describe(element);
        BindingExpect? expect = element.TryCast<BindingExpect>();

        for (int i = 0; expect?.Parameters != null && i < expect.Parameters.Count; i++)
            Say($"  {where} {name}: expects \"{expect.Parameters[i].name}\" (optional {expect.Parameters[i].isOptional})");

        BindingRemapper? map = element.TryCast<BindingRemapper>();

        for (int i = 0; map?.Mappings != null && i < map.Mappings.Count; i++)
            Say($"  {where} {name}: maps \"{map.Mappings[i].from}\" -> \"{map.Mappings[i].to.Path}\"");

        BindingRoot? root = element.TryCast<BindingRoot>();

        for (int i = 0; root?.Parameters != null && i < root.Parameters.Count; i++)
            Say($"  {where} {name}: root parameter \"{root.Parameters[i].name}\"");

        BindingVariables? vars = element.TryCast<BindingVariables>();
        // Variables are reached with managed reflection: through an m_core property when there is
        // one, otherwise on the element itself, then ReferenceVariables through its getter, with
        // Count and the Item indexer also read reflectively.
        object? core = vars?.GetType().GetProperty("m_core")?.GetValue(vars) ?? vars;
        object? list = core?.GetType().GetProperty("ReferenceVariables")?.GetGetMethod()?.Invoke(core, null);
        int count = list == null ? 0 : (int)list.GetType().GetProperty("Count")!.GetValue(list)!;

        for (int i = 0; i < count; i++)
        {
            object? variable = list!.GetType().GetProperty("Item")!.GetValue(list, new object[] { i });
            Say($"  {where} {name}: variable \"{variable?.GetType().GetProperty("Name")?.GetValue(variable)}\"");
        }
    }

    /// <summary>
    /// Finds the CYTATEC news block on screen and prints its headline and the primary button's
    /// colour. It then collects up to 12 nonzero binding root keys above the block, nearest first,
    /// and watches TopPlayers.Players under each. After 2 seconds it holds the list from the first
    /// root that answered, each item and the first player. Two seconds after that it prints rank,
    /// name and uid per item and refills cytatecUids.
    /// </summary>
    static void Cytatec()
    {
        VisualElement? block = GameUi.Find("BindingExpect_TopPlayersInTheWorldBlock");

        if (block == null || !GameUi.IsShown(block))
        {
            Say("  no CYTATEC news on screen");
            return;
        }

        VisualElement? headline = GameUi.Descendants(block).FirstOrDefault(e => e.name == "newsHeadlineText");
        Say("  headline \"" + (headline == null ? "(none)" : GameUi.TextOf(headline)) + "\"");

        VisualElement? primary = GameUi.Find(null, "buttons-button-primary-default");
        if (primary != null)
            Say($"  primary button {Hex(primary.resolvedStyle.backgroundColor)} ({GameUi.Describe(primary)})");

        var roots = new List<ulong>();

        // Walks up from the block's parent, so roots are ordered nearest first, and stops after
        // 12.
        for (VisualElement? up = block.hierarchy.parent; up != null && roots.Count < 12; up = up.hierarchy.parent)
        {
            BindingRoot? root = up.TryCast<BindingRoot>();

            // Roots with a zero key are skipped.
            if (root != null && root.Key.m_key != 0)
                roots.Add(root.Key.m_key);
        }

        Say($"  {roots.Count} roots above the block");

        var tops = new TypedValue?[roots.Count];

        for (int i = 0; i < roots.Count; i++)
        {
            int level = i;
            // A per-iteration level index lets each watcher fill its own slot.
            GameData.WatchUnder(roots[i], "TopPlayers.Players", v => tops[level] = v, 3f);
        }

        GameData.After(2f, () =>
        {
            // The nearest root that gave a list wins; it is printed as a 1-based position.
            int found = Array.FindIndex(tops, v => GameData.AsList(v) != null);

            if (found < 0)
            {
                Say("  no root gave TopPlayers.Players");
                return;
            }

            Il2CppGeneric.List<TypedValue> list = GameData.AsList(tops[found])!;
            Say($"  root {found + 1} of {roots.Count} gave the list: {list.Count} items");

            HoldNode("EasyTalk.Cytatec.All", tops[found]);

            // Parallel arrays indexed like the list, filled by the watchers below.
            var ranks = new TypedValue?[list.Count];
            var names = new TypedValue?[list.Count];
            var uids = new TypedValue?[list.Count];

            for (int i = 0; i < list.Count; i++)
            {
                int index = i;
                string item = "EasyTalk.Cytatec.I" + i;
                HoldNode(item, TypedValue.CreateCopyFrom(list[i]));

                GameData.Watch(item + ".Ranking", v => ranks[index] = v, 3f);
                GameData.Watch(item + ".Player.Name", v => names[index] = v, 3f);
                GameData.Watch(item + ".Player.UniqueId", v => uids[index] = v, 3f);

                // Only the first item's player is held as EasyTalk.Cytatec.P, which nxgnact uses
                // unless given "all".
                if (i == 0)
                    GameData.Watch(item + ".Player", v => HoldNode("EasyTalk.Cytatec.P", v), 3f);
            }

            GameData.After(2f, () =>
            {
                // Refilled only with uids that read as numbers, so positions in cytatecUids can
                // differ from item indexes when some uids are missing.
                cytatecUids.Clear();

                for (int i = 0; i < list.Count; i++)
                {
                    Say($"  [{i}] rank {ranks[i]?.AsString() ?? "?"} · {SquadReader.ReadableName(names[i]?.AsString())} · uid {uids[i]?.AsString() ?? "?"}");

                    if (GameData.Number(uids[i]) is { } uid)
                        cytatecUids.Add(uid);
                }

                Say("  held: EasyTalk.Cytatec.All (the list), EasyTalk.Cytatec.P (the first player), " +
                    "EasyTalk.Cytatec.I{n} (each item)");
            });
        });
    }

    /// <summary>
    /// Uids from the last cytatec command; nxgncp reads them.
    /// </summary>
    static readonly List<long> cytatecUids = new List<long>();

    /// <summary>
    /// Watches either the held list or the first player, plus Game and Human. Once ready, it holds
    /// them with the action id under EasyTalk.Cytatec.A. Two seconds later it reads .G.Action.Items
    /// and .G.Action and stores them in cytatecAction for nxgndo.
    /// </summary>
    static void CytatecAct(uint id, bool all)
    {
        cytatecAction = default;

        TypedValue? records = null;
        TypedValue? game = null;
        TypedValue? human = null;

        GameData.Watch(all ? "EasyTalk.Cytatec.All" : "EasyTalk.Cytatec.P", v => records = v, 3f);
        GameData.Watch("Game", v => game = v, 3f);
        GameData.Watch("Human", v => human = v, 3f);

        // GameData.When is given the condition that all three values have arrived, and a value of
        // 2.
        GameData.When(() => records != null && game != null && human != null, 2f, () =>
        {
            // The callback checks again, and stops only when the records or the game are missing;
            // a missing human is held as is.
            if (records == null || game == null)
            {
                Say("  run cytatec first: nothing held");
                return;
            }

            string scope = "EasyTalk.Cytatec.A";
            HoldNode(scope + ".Records", records);
            HoldNode(scope + ".Human", human);
            // The action id is held as an int.
            HoldNode(scope + ".ID", TypedValue.Create((int)id));
            HoldNode(scope + ".G", game);

            TypedValue? items = null;
            GameData.Watch(scope + ".G.Action.Items", v => items = v, 3f);

            TypedValue? reference = null;
            GameData.Watch(scope + ".G.Action", v => reference = v, 3f);

            GameData.After(2f, () =>
            {
                var answered = GameData.Records(items).ToList();
                cytatecAction = (id, reference, answered);

                Say($"  action {id} on {(all ? "the whole list" : "the first player")}: " +
                    $"{(items == null ? "no answer" : $"{answered.Count} items")}, " +
                    $"reference {DescribeObject(reference?.Get())}");

                for (int i = 0; i < answered.Count; i++)
                {
                    // Each answered item's ChildList records are printed under it as item.child.
                    var children = GameData.Records(GameData.Field(answered[i], "ChildList")).ToList();

                    Say($"  [{i}] \"{GameData.Field(answered[i], "Text")?.AsString()}\" disabled " +
                        $"{GameData.Field(answered[i], "Disabled")?.AsString() ?? "?"}: " +
                        $"{DescribeObject(answered[i])}");

                    for (int j = 0; j < children.Count; j++)
                        Say($"      [{i}.{j}] \"{GameData.Field(children[j], "Text")?.AsString()}\": " +
                            $"{DescribeObject(children[j])}");
                }

                Say("  nxgndo INDEX [CHILD] runs one of them as the game's click does");
            });
        });
    }

    static void CytatecDo(int index, int? child)
    {
        // Covers both cases: no nxgnact has run yet, and an index outside the answered items.
        if (cytatecAction.Answered == null || index < 0 || index >= cytatecAction.Answered.Count)
        {
            Say("  run nxgnact first (or no such item)");
            return;
        }

        Record item = cytatecAction.Answered[index];

        if (child.HasValue)
        {
            var children = GameData.Records(GameData.Field(item, "ChildList")).ToList();

            if (child.Value < 0 || child.Value >= children.Count)
            {
                Say("  no such child");
                return;
            }

            // With a child index, the child record replaces the item that is run.
            item = children[child.Value];
        }

        (ScoutOutcome Outcome, string Reason) ran = CytatecScout.Run(cytatecAction.Id, cytatecAction.Reference!, item);
        Say($"  \"{GameData.Field(item, "Text")?.AsString()}\": {ran.Outcome} {ran.Reason}");
    }

    static void CytatecCp()
    {
        if (cytatecUids.Count == 0)
        {
            Say("  run cytatec first");
            return;
        }

        // Times the read with Stopwatch ticks. ms is ticks × 1000 / Frequency, so 30,000 ticks at
        // 10,000,000 Hz is 3 ms.
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        Dictionary<long, int>? cp = CpReader.ReadFromGame(cytatecUids);
        double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

        if (cp == null)
        {
            Say($"  no CP: game version {CpReader.VersionName() ?? "unknown"} ({ms:0} ms)");
            return;
        }

        Say($"  CP of {cp.Count} of {cytatecUids.Count} players, version {CpReader.VersionName()}, {ms:0} ms");

        // Every uid is printed, and uids with no CP read show "not found".
        foreach (long uid in cytatecUids)
            Say($"  uid {uid}: {(cp.TryGetValue(uid, out int value) ? value.ToString() : "not found")}");
    }

    /// <summary>
    /// Reads the on-screen CYTATEC block through CytatecReader. The time printed runs until the
    /// reader's callback, so it includes any waiting the reader does.
    /// </summary>
    static void CytatecRead()
    {
        VisualElement? block = GameUi.Find("BindingExpect_TopPlayersInTheWorldBlock");

        if (block == null || !GameUi.IsShown(block))
        {
            Say("  no CYTATEC news on screen");
            return;
        }

        long started = System.Diagnostics.Stopwatch.GetTimestamp();

        CytatecReader.Read(block, reading =>
        {
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

            if (reading == null)
            {
                Say($"  nothing read ({ms:0} ms)");
                return;
            }

            Say($"  {reading.Players.Count} players in {ms:0} ms, CP {(reading.CpKnown ? "known" : "unknown")}, " +
                $"headline \"{reading.Headline}\"");

            foreach (CytatecPlayer p in reading.Players)
                Say($"  {p.Rank} · {p.Uid} · {p.Name} · {p.Age} · {p.Club ?? "—"} · CP {p.Cp?.ToString() ?? "?"} · " +
                    $"own {p.OwnClub} · " +
                    $"knowledge {p.Knowledge?.ToString() ?? "?"} · value {p.Value ?? "—"} · wage {p.Wage ?? "—"}");

            // Top five and gems are chosen by CytatecRules from the same reading, with CpKnown
            // passed on.
            Say("  top five: " + string.Join(", ", CytatecRules.TopFive(reading.Players, reading.CpKnown).Select(p => p.Name)));
            Say("  gems: " + string.Join(", ", reading.Players.Where(p => CytatecRules.IsGem(p, reading.Players, reading.CpKnown)).Select(p => p.Name)));
        });
    }

    /// <summary>
    /// Looks in the news block and in the plugin's window for a PlayerReportPreviewTooltip
    /// template. For every element in it, it prints the picking mode, display and opacity, plus
    /// target, hover, visibility and key for tooltips.
    /// </summary>
    static void CytatecPrev()
    {
        foreach ((string label, VisualElement? root) in new[] { ("news", GameUi.Find("BindingExpect_TopPlayersInTheWorldBlock")), ("window", GameUi.Find("easytalk-window")) })
        {
            VisualElement? preview = root == null ? null : GameUi.Descendants(root).FirstOrDefault(e => e.TryCast<TemplateContainer>()?.templateSource?.name == "PlayerReportPreviewTooltip");

            if (preview == null)
            {
                Say($"  {label}: no preview on screen");
                continue;
            }

            foreach (VisualElement element in GameUi.Descendants(preview))
            {
                Tooltip? tooltip = element.TryCast<Tooltip>();

                string own = $"  {label}: {GameUi.Describe(element)} picking {element.pickingMode} " +
                    $"display {element.resolvedStyle.display} opacity {element.resolvedStyle.opacity}";

                Say(own + (tooltip != null
                    ? $" | TOOLTIP target {(tooltip.Target == null ? "none" : GameUi.Describe(tooltip.Target))}, " +
                      $"hover {(tooltip.m_manipulator == null ? "off" : "on")}, visible {tooltip.IsVisible}, " +
                      $"key {tooltip.Key.m_key}"
                    : ""));
            }
        }
    }

    /// <summary>
    /// Colour channels from 0 to 1 become two-digit uppercase hex, and alpha is dropped. For
    /// example, r 1, g 0.5, b 0 gives #FF8000, because Math.Round(127.5) rounds to the even 128.
    /// </summary>
    static string Hex(Color color)
    {
        return $"#{(int)Math.Round(color.r * 255):X2}{(int)Math.Round(color.g * 255):X2}{(int)Math.Round(color.b * 255):X2}";
    }

    /// <summary>
    /// Runs TalkRules' own checks and prints each failure on its own line.
    /// </summary>
    static void SelfCheck()
    {
        List<string> failures = TalkRules.SelfCheck();
        Say(failures.Count == 0 ? "  self-check ok" : $"  self-check: {failures.Count} failures");

        foreach (string failure in failures)
            Say("  " + failure);
    }

    /// <summary>
    /// Prints the current settings, reads the squad, decides a TalkKind for each player with
    /// TalkRules.Decide and prints one row per player. The reading and the plan are then passed to
    /// the optional then.
    /// </summary>
    static void Plan(Action<SquadReader.Reading, List<(SquadPlayer, TalkKind)>>? then = null)
    {
        TalkSettings settings = Settings.Current;

        Say($"  praise from {settings.PraiseFrom}, criticise up to {settings.CriticiseUpTo}, " +
            $"rises {settings.RisesForPraise}, falls {settings.FallsForCriticism}, " +
            $"rating talks {settings.RatingTalks}, development {settings.Development}");

        float started = Time.unscaledTime;

        SquadReader.Read(reading =>
        {
            if (reading is null)
            {
                Say("  no squad to read");
                return;
            }

            // Read time is in unscaled seconds, measured from before the read started.
            Say($"  read {reading.Players.Count} players in {Time.unscaledTime - started:0.00} s");

            var plan = reading.Players.Select(p => (Player: p, Kind: TalkRules.Decide(p, settings))).ToList();

            foreach ((SquadPlayer player, TalkKind kind) in plan)
                Say($"  {player.Uid,10} {player.Team?.ShortName,-7} {player.Name,-24} " +
                    $"{player.Rating,5:0.00} up {player.Rises,2} down {player.Falls,2} " +
                    $"can talk {player.CanTalk,-5} {kind}");

            then?.Invoke(reading, plan.Select(p => (p.Player, p.Kind)).ToList());
        });
    }

    /// <summary>
    /// Narrows the plan to the given uids and starts TalkRunner on them.
    /// </summary>
    static void RunPlayers(HashSet<long> uids)
    {
        Plan((reading, plan) =>
        {
            var selected = plan.Where(p => uids.Contains(p.Item1.Uid)).ToList();
            // Only entries whose kind IsTalk are counted in this message, but every selected entry
            // is passed to TalkRunner.
            Say($"  running {selected.Count(c => TalkRules.IsTalk(c.Item2))} talks");

            float started = Time.unscaledTime;

            // Reports each outcome with its running count, then the total done once all have
            // finished.
            TalkRunner.Start(reading, selected,
                (outcome, done, total) => Say($"  {done}/{total} {outcome.Player.Name}: {outcome.Kind}, " +
                    $"{(outcome.Done ? "done" : "NOT done: " + outcome.Problem)}, reply \"{outcome.Reply}\""),
                outcomes => Say($"  finished: {outcomes.Count(o => o.Done)} of {outcomes.Count} done " +
                    $"in {Time.unscaledTime - started:0.0} s"));
        });
    }

    /// <summary>
    /// Finds elements whose text equals the given text, ignoring case, and stops after 3. For each
    /// match it prints up to 8 ancestors and the first 14 children of each ancestor.
    /// </summary>
    static void Ui(string text)
    {
        int found = 0;

        foreach (VisualElement root in GameUi.Roots())
        {
            foreach (VisualElement element in GameUi.Descendants(root))
            {
                // return leaves both loops at once, so the "not on screen" check is never reached
                // after a match.
                if (found >= 3)
                    return;

                if (!string.Equals(GameUi.TextOf(element), text, StringComparison.OrdinalIgnoreCase))
                    continue;

                found++;
                Say($"  found {GameUi.Describe(element)}, shown {GameUi.IsShown(element)}");

                VisualElement up = element;

                for (int i = 1; i <= 8 && up.hierarchy.parent != null; i++)
                {
                    up = up.hierarchy.parent;
                    Say($"  up {i}: {GameUi.Describe(up)}");

                    foreach (VisualElement child in GameUi.Children(up).Take(14))
                        Say("      - " + GameUi.Describe(child));
                }
            }
        }

        if (found == 0)
            Say("  not on screen");
    }

    /// <summary>
    /// Lists up to 15 shown elements whose name or Il2Cpp type name contains the text, ignoring
    /// case, with their position and up to 30 ancestors.
    /// </summary>
    static void UiFind(string part)
    {
        int found = 0;

        foreach (VisualElement root in GameUi.Roots())
        {
            foreach (VisualElement element in GameUi.Descendants(root))
            {
                if (found >= 15)
                    return;

                // A null name counts as empty, so the type name alone can match.
                if (!(element.name ?? "").Contains(part, StringComparison.OrdinalIgnoreCase) &&
                    !element.GetIl2CppType().Name.Contains(part, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!GameUi.IsShown(element))
                    continue;

                found++;

                var path = new List<string>();

                for (VisualElement? up = element.hierarchy.parent; up != null && path.Count < 30; up = up.hierarchy.parent)
                    path.Add(string.IsNullOrEmpty(up.name) ? up.GetIl2CppType().Name : "#" + up.name);

                // Position is the element's world bound, rounded to whole units.
                Say($"  {GameUi.Describe(element)} @{element.worldBound.x:0},{element.worldBound.y:0}");
                Say("      in " + string.Join(" < ", path));
            }
        }

        if (found == 0)
            Say("  nothing shown");
    }

    /// <summary>
    /// Puts every field of a talk event on one line. "data refs" shows -1 when the reference list
    /// is null.
    /// </summary>
    static string Describe(SpeakToActionEvent e)
    {
        return $"action {e.ActionId}, event {e.Event}, npc {Ref(e.NPC)}, speak-to {Ref(e.SpeakTo)}, " +
            $"response id {e.ResponseId} value {Describe(e.ResponseValue)} " +
            $"action {e.ResponseActionId} data refs {e.ResponseActionDataReferences?.Count ?? -1}, " +
            $"card {e.DynamicCardId}, exit {e.IsExitButton}, continue {e.IsContinueMatchFlowButton}, " +
            $"quick {e.LaunchedFromQuickAction}, dropdown {e.LaunchedFromDropdown}, confirm {e.RequiresConfirmation}, " +
            $"reject event {e.RejectConfirmationEvent}, induction {e.IsInductionSpeakTo}, panel {e.PanelAttached}, " +
            $"action data {DescribeObject(e.ActionData)}, action props {DescribeObject(e.ActionProps)}, " +
            $"confirmation {DescribeObject(e.ConfirmationStrings)}, ok {DescribeObject(e.OkStrings)}";
    }

    /// <summary>
    /// Gives "(no data)" for a missing value and "(null) [type]" for a null one. Otherwise it uses
    /// the record, list or reference form from DescribeObject, or falls back to the value's text
    /// plus its type name. Exceptions become "? Name".
    /// </summary>
    static string Describe(TypedValue? value, int depth = 0)
    {
        if (value == null)
            return "(no data)";

        try
        {
            if (value.IsNull)
                return "(null) [" + value.DataType?.Name + "]";

            return DescribeObject(value.Get(), depth) ?? value.AsString() + " [" + value.DataType?.Name + "]";
        }
        catch (Exception error)
        {
            return "? " + error.GetType().Name;
        }
    }

    /// <summary>
    /// Returns null for anything that is not a record, list or reference, so callers fall back to
    /// their own text.
    /// </summary>
    static string? DescribeObject(Il2CppSystem.Object? value, int depth = 0)
    {
        if (value is null)
            return null;

        // Records expand their fields until depth 2. In a record inside a record inside a record,
        // the innermost prints as "record of N".
        if (value.TryCast<Record>() is { } record)
            return depth >= 2 ? $"record of {record.Count}" :
                "{" + string.Join(", ", RecordFields(record).Select(f => f.Name + "=" + Describe(f.Value, depth + 1))) + "}";

        // Lists show only their length.
        if (value.TryCast<Il2CppGeneric.List<TypedValue>>() is { } list)
            return $"list of {list.Count}";

        if (value.TryCast<InteropReference>() is { } reference)
            return Ref(reference);

        return null;
    }

    /// <summary>
    /// Field names are resolved through GameData and sorted alphabetically.
    /// </summary>
    static IEnumerable<(string Name, TypedValue Value)> RecordFields(Record record)
    {
        var fields = new List<(string Name, TypedValue Value)>();

        foreach (var pair in record)
            fields.Add((GameData.FieldName(pair.Key), pair.Value));

        return fields.OrderBy(f => f.Name);
    }

    /// <summary>
    /// Formats a reference as its type name and its ID:Value pairs, such as X[1:42 2:7]. A failure
    /// partway appends "? Name" after the pairs already written.
    /// </summary>
    static string Ref(InteropReference? reference)
    {
        if (reference is null)
            return "none";

        string text = reference.GetIl2CppType().Name + "[";

        try
        {
            for (int i = 0; i < reference.m_id.Count; i++)
                text += (i > 0 ? " " : "") + reference.m_id[i].ID + ":" + reference.m_id[i].Value;
        }
        catch (Exception error)
        {
            text += "? " + error.GetType().Name;
        }

        return text + "]";
    }

    /// <summary>
    /// Gives "-" for a missing value and "null" for a null one, a list's count, a reference's Ref
    /// form, or otherwise the value's text cut to 22 characters.
    /// </summary>
    static string Short(TypedValue? value)
    {
        if (value == null) return "-";

        try
        {
            if (value.IsNull) return "null";

            Il2CppSystem.Object? o = value.Get();

            Il2CppGeneric.List<TypedValue>? list = o?.TryCast<Il2CppGeneric.List<TypedValue>>();

            if (list != null)
                return list.Count.ToString();

            InteropReference? reference = o?.TryCast<InteropReference>();

            if (reference != null)
                return Ref(reference);

            string text = value.AsString() ?? "";
            return text.Length > 22 ? text[..22] : text;
        }
        catch
        {
            // Any exception while reading gives "?".
            return "?";
        }
    }
}
