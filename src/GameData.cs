using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using UnityEngine;

namespace EasyTrainingTalks;

// FM's own record tree: reading fields, watching and holding values, and delayed actions
// driven from the UI pump.

internal static class GameData
{
    public const string Own = "EasyTalk.";
    public static BindingSubsystem DataSystem => GameSubsystems.Get<BindingSubsystem>();

    // Delayed actions and watches are timed by wall-clock seconds, checked on every tick.
    private static readonly List<(SI.Bindable.Bindings.Key node, SI.Bindable.Bindings.ValueChangedCallback cb, float drop)> watches = new();
    private static readonly List<(SI.Bindable.Bindings.Key node, float release)> timedNodes = new();
    /// <summary>
    /// Everything here is timed by unscaled time and must be called once per frame; nothing fires
    /// between calls.
    /// </summary>
    public static void Tick()
    {
        // Timers already due run in one batch rather than one per frame.
        if (timers.Count > 0)
        {
            var now = Time.unscaledTime;
            // Due actions are gathered before any of them runs. An action that schedules more work
            // with After, including After(0), goes into timers and waits for the next tick, so one
            // tick cannot loop.
            List<Action> due = null;
            // Walking backwards keeps RemoveAt from shifting entries not yet checked, and it
            // leaves due in reverse order of registration.
            for (var i = timers.Count - 1; i >= 0; i--)
                if (now >= timers[i].dueAt)
                {
                    (due ??= new List<Action>()).Add(timers[i].act);
                    timers.RemoveAt(i);
                }
            // In the order they were registered, so when delays end together the later action
            // sees work the earlier one created.
            for (var i = (due?.Count ?? 0) - 1; i >= 0; i--) try { due![i](); }
                catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] {e.GetType().Name}: {e.Message}"); }
        }
        // A watch runs out on its timer: it is unbound, and its callback forgotten a little later.
        for (var i = watches.Count - 1; i >= 0; i--)
        {
            var watch = watches[i];
            // A watch marked by Unwatch has a drop time of 0, so it passes this test on the next
            // tick.
            if (Time.unscaledTime <= watch.drop) continue;
            watches.RemoveAt(i);
            try
            {
                var k = watch.node; DataSystem?.Unbind(ref k, watch.cb);
                After(5f, () => NativeBindings.Forget(watch.cb));
            }
            catch { }
        }

        // A held value is released on the first tick after its time has passed, not at the exact
        // moment.
        for (var i = timedNodes.Count - 1; i >= 0; i--)
            if (Time.unscaledTime > timedNodes[i].release)
            {
                var key = timedNodes[i].node.m_key;
                timedNodes.RemoveAt(i);
                Release(key);
            }
    }

    /// <summary>
    /// A watch is dropped after seconds (4 by default) even if it never fired. Keep the returned
    /// callback to pass to Unwatch.
    /// </summary>
    public static SI.Bindable.Bindings.ValueChangedCallback Watch(string path, Action<TypedValue> onValue, float seconds = 4f)
    {
        var cb = Copying(path, onValue);
        watches.Add((new SI.Bindable.Bindings.Key(NativeBindings.Bind(DataSystem, path, cb)), cb, Time.unscaledTime + seconds));
        return cb;
    }

    // Binds relative to a root node rather than by a full path.
    public static SI.Bindable.Bindings.ValueChangedCallback WatchUnder(ulong root, string relativePath, Action<TypedValue> onValue, float seconds = 4f)
    {
        var cb = Copying(relativePath, onValue);
        watches.Add((new SI.Bindable.Bindings.Key(NativeBindings.Bind(DataSystem, root, relativePath, cb)), cb, Time.unscaledTime + seconds));
        return cb;
    }

    /// <summary>
    /// onValue only ever gets a copy of the value. Null and IsNull values are dropped without
    /// calling it, and its exceptions are logged with the path, not rethrown.
    /// </summary>
    private static SI.Bindable.Bindings.ValueChangedCallback Copying(string path, Action<TypedValue> onValue) =>
        (SI.Bindable.Bindings.ValueChangedCallback)new Action<SI.Bindable.Bindings.Key, TypedValue>((_, value) =>
        {
            try { if (value != null && !value.IsNull) onValue(TypedValue.CreateCopyFrom(value)); }
            catch (Exception e)
            {
                EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] {path}: {e.GetType().Name}: {e.Message}");
            }
        });

    /// <summary>
    /// Marks a watch as due, so the next tick unbinds it.
    /// </summary>
    public static void Unwatch(SI.Bindable.Bindings.ValueChangedCallback watch)
    {
        // Every entry with this callback is marked, not only the first.
        for (var i = 0; i < watches.Count; i++)
            if (watches[i].cb == watch) watches[i] = (watches[i].node, watches[i].cb, 0f);
    }

    /// <summary>
    /// Calls <paramref name="then"/> once <paramref name="ready"/> holds, or once
    /// <paramref name="timeoutSeconds"/> have passed, checking on every tick. A check that
    /// throws counts as not ready.
    /// </summary>
    public static void When(Func<bool> ready, float timeoutSeconds, Action then)
    {
        // then runs exactly once, and never within this call. The first check waits for the next
        // tick, so with a timeout of 0 then still runs a tick later, whatever ready returns.
        var giveUpAt = Time.unscaledTime + timeoutSeconds;
        void Step()
        {
            bool ok;
            try { ok = ready(); }
            catch (Exception) { ok = false; }
            if (ok || Time.unscaledTime >= giveUpAt) then();
            else After(0f, Step);
        }
        After(0f, Step);
    }

    /// <summary>
    /// When does <paramref name="arrived"/> stop growing. Polled rather than bound.
    /// </summary>
    public static void Settle(Func<int> arrived, int total, float quiet, float cap, Action then)
    {
        var start = Time.unscaledTime;
        var lastChange = start;
        // Starting at -1 makes the first read count as a change, so the quiet period begins at the
        // first poll. A read that throws repeats the last count and counts as no change.
        var last = -1;
        void Step()
        {
            int n;
            try { n = arrived(); } catch (Exception) { n = last; }
            var now = Time.unscaledTime;
            if (n != last) { last = n; lastChange = now; }
            // Done once all have arrived, the count has held still long enough, or the cap is reached.
            if (n >= total || now - lastChange >= quiet || now - start >= cap) then();
            else After(0.05f, Step);
        }
        After(0f, Step);
    }

    /// <summary>Writes a value at a path and, when <paramref name="seconds"/> is positive,
    /// releases it again after that long.</summary>
    public static ulong Hold(string path, TypedValue value, float seconds = 0f)
    {
        var node = new SI.Bindable.Bindings.Key(NativeBindings.Set(DataSystem, path, value));
        // With seconds at 0 or below, the value stays until Release or ReleaseEarly removes it.
        if (seconds > 0f) timedNodes.Add((node, Time.unscaledTime + seconds));
        return node.m_key;
    }

    public static void Release(ulong node)
    {
        try { var key = new SI.Bindable.Bindings.Key(node); DataSystem?.Remove(ref key); }
        catch { }
    }

    /// <summary>Releases a held value at once rather than leaving it to its timer.</summary>
    public static void ReleaseEarly(ulong node)
    {
        // The timer entry is dropped first, so Tick does not release this node a second time
        // later.
        var timed = timedNodes.FindIndex(t => t.node.m_key == node);
        if (timed >= 0) timedNodes.RemoveAt(timed);
        Release(node);
    }

    /// <summary>Runs the action on the first tick after <paramref name="seconds"/> have passed.</summary>
    public static void After(float seconds, Action act) => timers.Add((Time.unscaledTime + seconds, act));
    private static readonly List<(float dueAt, Action act)> timers = new();
    private static readonly Dictionary<uint, string> fieldNames = new();

    public static string FieldName(uint id)
    {
        if (fieldNames.TryGetValue(id, out var name)) return name;
        try { name = IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo>.Instance.GetInfo(new PropertyID(id))?.Name; }
        catch { }
        // Misses are cached too. An id with no known name is stored as its decimal text, so id
        // 1234 becomes "1234", and Field must be given that text to find it.
        return fieldNames[id] = string.IsNullOrEmpty(name) ? id.ToString() : name;
    }

    public static TypedValue Field(Record record, string name)
    {
        // This scans every field, ignoring case, and returns the first match. A null record or a
        // missing field gives null.
        if (record == null) return null;
        var e = record.GetEnumerator();
        while (e.MoveNext())
            if (string.Equals(FieldName(e.Current.Key), name, StringComparison.OrdinalIgnoreCase))
                return e.Current.Value;
        return null;
    }

    public static Record AsRecord(TypedValue value) =>
        value == null || value.IsNull ? null : value.Get()?.TryCast<Record>();

    public static Il2CppSystem.Collections.Generic.List<TypedValue> AsList(TypedValue value) =>
        value == null || value.IsNull ? null : value.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();

    public static IEnumerable<Record> Records(TypedValue list)
    {
        var items = AsList(list);
        for (var i = 0; items != null && i < items.Count; i++)
            if (AsRecord(items[i]) is { } record) yield return record;
    }

    // AsNumber throws on the null TypedValue FM sends for a list with no rows, so guard first.
    public static long? Number(TypedValue value) =>
        value == null || value.IsNull ? null : long.TryParse(value.AsString() ?? "", out var n) ? n : null;

    // Reads a decimal written with either a comma or a point.
    public static double? Decimal(TypedValue value)
    {
        if (value == null || value.IsNull) return null;
        // "3,5" reads as 3.5, but "1,234.5" becomes "1.234.5", which fails to parse and gives
        // null.
        return double.TryParse((value.AsString() ?? "").Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    // Booleans arrive as text.
    public static bool IsTrue(TypedValue value) => value?.AsString() == "True";

    // Walks a payload by a dotted path: each segment indexes through a list first and falls
    // back to a field name otherwise.
    public static TypedValue Navigate(TypedValue value, string selector)
    {
        if (string.IsNullOrEmpty(selector)) return value;
        foreach (var segment in selector.Split('.'))
        {
            var obj = value != null && !value.IsNull ? value.Get() : null;
            var list = obj?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
            // In "rows.0.name", "0" indexes the list. A segment that is not a number, or is out of
            // range, ends the walk with null.
            if (list != null)
                value = int.TryParse(segment, out var i) && i >= 0 && i < list.Count ? list[i] : null;
            else
                value = Field(obj?.TryCast<Record>(), segment);
            if (value == null) return null;
        }
        return value;
    }
}
