/*
 * Builds and caches preview cards from the game's PlayerReportPreviewTooltip template. Learn finds
 * the template among the loaded assets, resolves nested templates the asset cannot resolve itself,
 * and records how the news block's Tooltip places its target. For then instantiates a card per uid
 * and place, holds its data nodes through GameData under a scope of its own, points unset Tooltip
 * targets the way the news did, and binds the card when it first reaches a panel. Release bumps
 * the generation, unbinds every root, releases the held nodes and empties the cache, while the
 * template and the learned target stay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

/// <summary>
/// The small preview card from the player report. The template is loaded
/// from the already loaded game assets and bound to its own report scope, so the bindings do not move
/// the EasyTalk window's scope.
/// </summary>
internal static class PlayerPreview
{
    static readonly string[] ParameterNames = ["binding", "person", "player"];

    /// <summary>
    /// A card is built once per (uid, place) and handed out again until Release.
    /// </summary>
    static readonly Dictionary<(long Uid, string Place), VisualElement> kept = new();
    /// <summary>
    /// Node handles from GameData.Hold, released together in Release.
    /// </summary>
    static readonly List<ulong> nodes = new();
    static readonly List<BindingRoot> roots = new();

    /// <summary>
    /// Incremented by Release, so Team callbacks of earlier cards see a changed value and hold
    /// nothing.
    /// </summary>
    static int generation;
    /// <summary>
    /// Never reset, so only the first card bound since load logs the full report.
    /// </summary>
    static bool told;
    /// <summary>
    /// Null until a news block has been read; otherwise "self", "parent", "hotspot", "other" or
    /// "none".
    /// </summary>
    static string newsTarget;
    const string HoverSpot = "object-preview-hover-hotspot";
    public const float IconWidth = 16f;

    /// <summary>
    /// Loads the preview template from the loaded assets and, once, reads from the news block
    /// where its Tooltip's target sits.
    /// </summary>
    public static void Learn(VisualElement block = null)
    {
        const string previewTemplateName = "PlayerReportPreviewTooltip";
        try
        {
            // The scan runs only while no template is set, so a Learn call that found nothing
            // scans the loaded assets again next time.
            if (template == null)
            {
                var started = System.Diagnostics.Stopwatch.StartNew();
                foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.Of<VisualTreeAsset>()))
                {
                    if (asset.name != previewTemplateName) continue;
                    template = asset.TryCast<VisualTreeAsset>();
                    break;
                }

                EasyTrainingTalksPlugin.Logger.LogInfo(template == null
                    ? $"[EasyTalk] no {previewTemplateName} among the loaded assets ({started.ElapsedMilliseconds} ms): no preview"
                    : $"[EasyTalk] preview template {template.name}, from the loaded assets ({started.ElapsedMilliseconds} ms)");
                // A missing nested template drops the whole template, which leaves Ready false and
                // makes For return null.
                if (template != null && !ResolveNested(template, 0)) template = null;
            }

            // Once a result is stored it sticks; a null block, or a block without a matching card,
            // leaves the field null for a later call.
            newsTarget ??= block != null ? NewsTarget(block) : null;
        }
        catch (Exception e)
        {
            EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC preview: {e.Message}");
        }
    }

    static VisualTreeAsset template;

    /// <summary>
    /// Nested templates the asset does not resolve on its own, taken from the already loaded assets
    /// and cloned into each instance after Instantiate.
    /// </summary>
    static readonly Dictionary<string, VisualTreeAsset> nestedByAlias = new();

    static bool ResolveNested(VisualTreeAsset asset, int depth)
    {
        var usings = asset.m_Usings;
        // Assets reached below depth 3 are accepted without their usings being checked.
        if (usings == null || depth > 3) return true;
        var aliases = new List<string>();
        // The aliases are copied into a managed list before any lookups are made.
        for (int i = 0; i < usings.Count; i++) aliases.Add(usings[i].alias);
        foreach (var alias in aliases)
        {
            if (asset.ResolveTemplate(alias) != null) continue;
            VisualTreeAsset nested = null;
            foreach (var candidate in Resources.FindObjectsOfTypeAll(Il2CppType.Of<VisualTreeAsset>()))
            {
                if (candidate.name != alias) continue;
                nested = candidate.TryCast<VisualTreeAsset>();
                break;
            }
            // The nested asset's own usings are resolved first, and a failure at any level rejects
            // the whole template.
            if (nested == null || !ResolveNested(nested, depth + 1))
            {
                EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] preview: {asset.name} uses {alias}, not among the loaded assets: no preview");
                return false;
            }

            nestedByAlias[alias] = nested;
            EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] preview: {asset.name} uses {alias}, cloned from the loaded asset after each Instantiate");
        }
        return true;
    }

    static void FillNested(VisualElement tree)
    {
        if (nestedByAlias.Count == 0) return;
        // The containers are collected into a list first because the loop clears and refills them.
        foreach (var container in tree.Descendants().Skip(1).Select(e => e.TryCast<TemplateContainer>()).Where(c => c != null).ToList())
        {
            // Containers that already have a source, or that have no id, are left as they are.
            if (container.templateSource != null || container.templateId == null) continue;
            if (!nestedByAlias.TryGetValue(container.templateId, out var nested)) continue;
            container.Clear();
            nested.CloneTree(container);
            // The freshly cloned subtree may hold further unresolved containers of its own.
            FillNested(container);
        }
    }

    static string NewsTarget(VisualElement block)
    {
        // Only the first Tooltip of the first matching card is read, because the loop returns on
        // it.
        foreach (var card in block.Descendants().Where(e => e.TryCast<TemplateContainer>()?.templateSource?.name == "PlayerReportPreviewTooltip"))
        {
            foreach (var element in card.Descendants())
            {
                var tip = element.TryCast<Tooltip>();
                if (tip == null) continue;
                var target = tip.Target;
                var spot = tip.m_manipulator?.TryCast<Manipulator>()?.target;
                // The explicit Target wins over the manipulator's hover element when both are set.
                var relation = Relation(tip, target ?? spot);
                EasyTrainingTalksPlugin.Logger.LogInfo($"[EasyTalk] CYTATEC preview: the news' Tooltip {GameUi.Describe(tip)}, target {(target == null ? "none" : GameUi.Describe(target))}, hover on {(spot == null ? "none" : GameUi.Describe(spot))} ({relation})");
                return relation;
            }
        }
        return null;
    }

    /// <summary>
    /// Where the target sits relative to the Tooltip: itself, its parent, the hover hotspot or elsewhere.
    /// </summary>
    static string Relation(VisualElement tip, VisualElement target)
    {
        if (target == null) return "none";
        // For example, a target that is the Tooltip's parent gives "parent", and a non-parent
        // carrying the hover-hotspot class gives "hotspot".
        if (target.Pointer == tip.Pointer) return "self";
        var up = tip.hierarchy.parent;
        if (target.Pointer != up?.Pointer) return GameUi.Classes(target).Contains(HoverSpot) ? "hotspot" : "other";
        return "parent";
    }

    /// <summary>
    /// The element the Tooltip targets, as the news' Tooltip did; by default the player hotspot.
    /// </summary>
    static VisualElement Related(Tooltip tip, VisualElement hotspot) => newsTarget switch
    {
        "self" => tip,
        "parent" => tip.hierarchy.parent ?? tip,
        _ => hotspot ?? tip.hierarchy.parent ?? tip,
    };

    public static bool Ready => template != null;

    /// <summary>
    /// The preview card for a player, one per uid and place, kept and reused. The card is bound
    /// to its own scope once it is attached to a panel.
    /// </summary>
    public static VisualElement For(long uid, TypedValue person, string place)
    {
        // A cached card is detached from its old parent and returned without checking the template
        // or the person again.
        if (kept.TryGetValue((uid, place), out var kept0))
        {
            kept0.RemoveFromHierarchy();
            return kept0;
        }

        if (template == null || person == null) return null;

        try
        {
            // For uid 42 and place "team" the scope is "EasyTalk.Prev.42.team", and ".binding",
            // ".person" and ".player" under it all hold the same person.
            var scope = $"EasyTalk.Prev.{uid}.{place}";
            // the report reads the team's colors from its reportcontextteam, so this card too
            var scopeNode = GameData.Hold(scope, person);
            nodes.Add(scopeNode);
            foreach (var parameter in ParameterNames) nodes.Add(GameData.Hold($"{scope}.{parameter}", person));
            // The generation is captured so that a Team value arriving after Release adds no node.
            var window = generation;
            GameData.Watch($"{scope}.Team", team =>
            {
                if (window == generation) nodes.Add(GameData.Hold($"{scope}.reportcontextteam", team));
            }, 3f);
            var root = new BindingRoot();
            roots.Add(root);
            root.style.flexShrink = 0; // the parent team window's flexbox squeezed the icon away
            root.style.alignSelf = Align.Center;
            var instance = template.Instantiate();
            FillNested(instance);
            root.Add(instance);
            var tips = new List<Tooltip>();
            foreach (var element in instance.Descendants().ToList())
            {
                var tip = element.TryCast<Tooltip>();
                if (tip == null) continue;
                tips.Add(tip);
                // OnChildrenCloned is called on each Tooltip found in the instance, and a failure
                // there only logs a warning.
                try { tip.OnChildrenCloned(); }
                catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC preview: {e.Message}"); }
            }

            VisualElement hotspot = instance.Descendants().FirstOrDefault(element => GameUi.Classes(element).Contains(HoverSpot));
            // Only Tooltips without a target are changed, and none are changed when the news
            // Tooltip had no target.
            foreach (var tip in tips) if (tip.Target == null && newsTarget != "none") tip.Target = Related(tip, hotspot);

            root.RegisterCallback<PointerEnterEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(new Action<PointerEnterEvent>(_ =>
            {
                EasyTalkWindow.KeepUnderTooltips();
                // the report's cards paint in their own pass after the window's hover
                GameData.After(0.3f, EasyTalkWindow.KeepUnderTooltips);
                GameData.After(1f, EasyTalkWindow.KeepUnderTooltips);
            })), TrickleDown.NoTrickleDown);
            // Cached cards are attached again each time they are reused, so this flag makes the
            // binding happen on the first attach only.
            var bound = false;
            // Report fills any manipulator target that is still empty, and logs only when tell is
            // true.
            void Report(bool tell)
            {
                try
                {
                    foreach (var tip in tips)
                    {
                        if (tip.m_manipulator?.TryCast<Manipulator>() is { } manipulator && manipulator.target == null) manipulator.target = Related(tip, hotspot);
                    }
                    if (!tell) return;
                    var tip0 = tips.FirstOrDefault();
                    var target0 = tip0?.m_manipulator?.TryCast<Manipulator>()?.target;
                    EasyTrainingTalksPlugin.Logger.LogInfo(tip0 == null
                        ? "[EasyTalk] CYTATEC preview: no Tooltip in the template"
                        : $"[EasyTalk] CYTATEC preview: {tips.Count} Tooltip, target {(tip0.Target == null ? "none" : GameUi.Describe(tip0.Target))}, "
                        + $"hover {(tip0.m_manipulator == null ? "none" : tip0.m_manipulator.GetIl2CppType().Name + (target0 == null ? " on nothing" : $" on {GameUi.Describe(target0)}"))} "
                        + $"(news: {newsTarget ?? "not seen"})");
                }
                catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC preview: {e.Message}"); }
            }

            root.RegisterCallback<AttachToPanelEvent>(DelegateSupport.ConvertDelegate<EventCallback<AttachToPanelEvent>>(new Action<AttachToPanelEvent>(_ =>
            {
                if (bound) return;
                bound = true;
                try
                {
                    var key = new Key(scopeNode);
                    root.Bind(ref key);
                }
                catch (Exception e) { EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC preview: {e.Message}"); }
                // The report runs once right away and again after half a second.
                Report(false);
                var tellOnce = !told;
                told = true;
                GameData.After(0.5f, () => Report(tellOnce)); // the cards resolve after the binding pass
            })), TrickleDown.NoTrickleDown);
            // The card is cached only after it has been fully built, so a failure returns null and
            // the next call tries again.
            kept[(uid, place)] = root;
            return root;
        }
        catch (Exception e)
        {
            // Nodes held before the failure stay in the list and are released by the next Release.
            EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] CYTATEC preview: {e.Message}");
            return null;
        }
    }

    public static void Release()
    {
        // The generation is bumped first, so pending Team callbacks are stale before any node is
        // released.
        generation++;
        // Unbind errors are swallowed so that every root is still tried.
        foreach (var root in roots) { try { root.Unbind(true); } catch { } }
        roots.Clear();
        foreach (var node in nodes) GameData.Release(node);
        nodes.Clear();
        kept.Clear();
    }
}
