using System;
using System.Reflection;
using BepInEx.Logging;
using SI.Bindable;
using SI.Core;

namespace EasyTrainingTalks;

// Works only in FM27; in FM26 this does nothing. Instead of reading the game's screens all the time,
// the plugin follows the game's own panel events: when a panel is ready, closes, or comes back on top,
// and when a mouse button comes up or a key goes down, it reads for a few seconds, in case what came
// with the change is not ready yet. When the events cannot be followed, the plugin reads on a poll,
// as it always did.
static partial class ScreenWatch
{
    // the plugin reads this many seconds more after the game's panel events, and after a click
    private const float LookFor = 4f;

    // until when the last panel event or click keeps the plugin reading
    private static float lookUntil;

    // when the hooking is next tried
    private static float nextHook;

    // the panel manager the events are hooked to; 0: not hooked to it yet
    private static IntPtr hookedTo;

    // the events could not be hooked: the plugin goes back to reading on a poll
    private static bool failed;

    // the three handlers, kept so the same ones are put on the events each time
    private static PanelManager.PanelReadyDelegate onReady;
    private static PanelManager.PanelClosedDelegate onClosed;

    // a panel that is on top again after the one over it closed
    private static PanelManager.NewHighestPanelAfterClosingDelegate onUncovered;

    // how many times the game's panels changed
    public static int PanelChanges
    {
        get;
        private set;
    }

    // set when a panel changes or on a click; 0 if none yet
    public static float LastActivity
    {
        get;
        private set;
    }

    // FM26 has none of these events to follow
    private static readonly bool Fm27 = !UnityEngine.Application.productName.Contains(" 26");

    // whether the plugin should read the screens: always when the events are not followed, otherwise
    // for LookFor seconds after a panel change or a click
    public static bool Looking
    {
        get
        {
            // Not hooked: the plugin reads every time it is asked, the same as reading on a poll.
            if (!Hooked)
            {
                return true;
            }

            // Unscaled time, so a paused or sped-up game neither shortens nor stretches the four
            // seconds.
            return UnityEngine.Time.unscaledTime < lookUntil;
        }
    }

    // whether the handlers are on a panel manager's events; false before the first hook, when the
    // hooking failed, and always on the older game version
    public static bool Hooked => hookedTo != IntPtr.Zero;

    public static void Tick()
    {
        if (!Fm27 || failed)
        {
            return;
        }

        float now = UnityEngine.Time.unscaledTime;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        // Checked before the hook retry below, so a click counts even in the frames between tries.
        // Only a mouse button coming up or a key going down starts the window; a button held down
        // does not keep it open.
        if ((mouse != null && (mouse.leftButton.wasReleasedThisFrame || mouse.rightButton.wasReleasedThisFrame))
            || (UnityEngine.InputSystem.Keyboard.current?.anyKey.wasPressedThisFrame ?? false))
        {
            lookUntil = now + LookFor;
            LastActivity = now;
        }

        if (now < nextHook)
        {
            return;
        }

        // Tried again every 2 seconds, so a panel manager created later, or a new one replacing
        // the old, still gets hooked.
        nextHook = now + 2f;
        Hook();
    }

    private static void Hook()
    {
        try
        {
            if (!ManualSingleton<PanelManager>.Exists())
            {
                return;
            }

            PanelManager manager = ManualSingleton<PanelManager>.Instance;
            // A new manager has another pointer, so the handlers go on it as well; the same
            // manager is never hooked twice.
            if (manager == null || manager.Pointer == hookedTo)
            {
                return; // not created yet, or already hooked to this one
            }

            // only when the three events are there under the names this version's code uses
            if (!PanelEventsMatch())
            {
                // Warned once. With failed set, Tick returns at once from now on and no hook is
                // tried again.
                if (!failed)
                {
                    failed = true;
                    hookedTo = IntPtr.Zero;
                    EasyTrainingTalksPlugin.Logger.LogWarning("[EasyTalk] screens: the game's panel events not followed (their names do not match this version's code)");
                }

                return;
            }

            onReady ??= new Action<Panel>(_ => Changed());
            onClosed ??= new Action<PanelID, uint>((_, _) => Changed());
            onUncovered ??= new Action<Panel>(_ => Changed());

            manager.OnPanelReady += onReady;
            manager.OnPanelClosed += onClosed;
            manager.OnNewHighestPanelAfterClosing += onUncovered;
            hookedTo = manager.Pointer;
            // Reads for the first seconds after hooking, since panels may have opened before the
            // handlers were on.
            Changed();
            EasyTrainingTalksPlugin.Logger.LogInfo("[EasyTalk] screens: looking only after the game's panels change or a click");
        }
        catch (Exception e)
        {
            // Any error while hooking stops all further tries, the same as names that do not
            // match.
            failed = true;
            hookedTo = IntPtr.Zero;
            EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] screens: the game's panel events not followed ({e.GetType().Name}: {e.Message})");
        }
    }

    // whether the panel manager has the three events under these names; a game built otherwise has
    // them under other names
    private static bool PanelEventsMatch()
    {
        return new[] { "OnPanelReady", "OnPanelClosed", "OnNewHighestPanelAfterClosing" }
            .All(name => typeof(PanelManager).GetMember(name, BindingFlags.Public | BindingFlags.Instance).Length > 0);
    }

    private static void Changed()
    {
        PanelChanges++;
        LastActivity = UnityEngine.Time.unscaledTime;
        // An event at 100.0 s keeps the plugin reading until 104.0 s; a later event moves that on.
        lookUntil = LastActivity + LookFor;
    }
}
