/*
 * Registers the plugin with BepInEx, starts the updater, binds the settings and adds a
 * MonoBehaviour whose Update drives every subsystem's Tick in a fixed order each frame. The
 * development hooks and the rule self-check are installed only when the probe's switch file exists
 * at load time.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FMActionLink.Updater;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace EasyTrainingTalks;

[BepInPlugin(Guid, "Easy Training Talks", Version)]
public class EasyTrainingTalksPlugin : BasePlugin
{
    public const string Guid = "fm.easytrainingtalks";
    const string Fm26Version = "1.1.0";
    const string Fm27Version = "2.5.0";
    /// <summary>
    /// Version takes the FM27 value, and both the updater and the load log report it.
    /// </summary>
    public const string Version = Fm27Version;
    const string CatalogId = "EasyTalks.FM27";

    internal static BepInEx.Logging.ManualLogSource Logger;

    public override void Load()
    {
        // The static copy of the plugin's log lets the static classes in the program write to the
        // same source.
        Logger = Log;

        PluginAutoUpdater.Start(CatalogId, Version, Log);
        Settings.Bind(Config);
        if (File.Exists(Probe.SwitchFile)) StartDevelopmentTools();

        // Il2CppInterop must register the injected type before AddComponent can create it, so
        // these two calls stay in this order.
        ClassInjector.RegisterTypeInIl2Cpp<Ticker>();
        AddComponent<Ticker>();
        Log.LogInfo($"[EasyTalk] {Version} loaded");
    }

    // Runs only when the researcher's switch file is present.
    internal static void StartDevelopmentTools()
    {
        var harmony = new HarmonyLib.Harmony(Guid);
        // Each hook class is patched on its own, so a hook that fails only logs a warning and the
        // remaining hooks are still applied.
        foreach (var hook in new[] { typeof(InteropEventHook), typeof(ModalConversationHook), typeof(TryModalConversationHook), typeof(NewsActionHook), typeof(NewsActionDataHook), typeof(HandleActionHook), typeof(PanelWithParametersHook), typeof(DynamicCardHook), typeof(SpeakToDialogHook), typeof(PanelOpenHook) })
        {
            try { harmony.PatchAll(hook); }
            catch (Exception e) { Logger.LogWarning($"[EasyTalk] hook {hook.Name} not set: {e.Message}"); }
        }

        // An empty problem list logs a single success line, and each problem is logged as an
        // error.
        var problems = TalkRules.SelfCheck();
        if (problems.Count == 0) Logger.LogInfo("[EasyTalk] self-check ok");
        foreach (var problem in problems) Logger.LogError($"[EasyTalk] self-check: {problem}");
    }
}

/// <summary>
/// Per-frame work: one tick, one pass.
/// </summary>
public class Ticker : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor.
    /// </summary>
    public Ticker(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// The subsystems tick in this order, once per call.
    /// </summary>
    public static void Step()
    {
        ScreenWatch.Tick();
        GameData.Tick();
        TrainingScreenButton.Tick();
        CytatecButton.Tick();
        EasyTalkWindow.Tick();
        Probe.Tick();
    }

    void Update() => Step();
}
