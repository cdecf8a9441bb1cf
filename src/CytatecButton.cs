using System;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Core;
using FM.UI;

namespace EasyTrainingTalks;

// A button next to the "Top Players in the World" headline, styled like the game's own
// buttons and placed by coordinates, with no Harmony.
internal static class CytatecButton
{
    /// <summary>
    /// Read once at type load. When the product name contains " 26", Tick does nothing for the
    /// whole session.
    /// </summary>
    private static readonly bool Fm27 = !Application.productName.Contains(" 26");

    private const float Height = 28f;
    private const float Gap = 12f;

    private static VisualElement? button;
    private static VisualElement? block;
    private static VisualElement? headline;
    private static Rect placedFor;
    private static string? placedText;
    private static float nextScan, nextCheck;
    private static string? lastReport;

    public static void Tick()
    {
        if (!Fm27) return;
        try
        {
            if (!ScreenWatch.Looking) return;
            if (Time.unscaledTime >= nextCheck)
            {
                // Cheap checks run every 0.1 s, and the tree scan below runs only every 0.5 s.
                nextCheck = Time.unscaledTime + 0.1f;
                // Dropped once it is detached or its block or headline stops being shown, so the
                // next scan can mount a fresh one.
                if (button != null && (button.panel == null || !GameUi.IsShown(block) || !GameUi.IsShown(headline)))
                    Remove();
                if (button != null) Place();
            }
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            EasyTalkWindow.NoteFloatingLayer();
            if (button != null) return;

            var found = TrainingScreenButton.FindShown(CytatecGame.BlockName);
            var title = found == null ? null : found.Q(CytatecGame.HeadlineName);
            // A window after a window can leave the dismissed copy non-null yet hidden,
            // with the live one nested inside it.
            if (title != null && !GameUi.IsShown(title))
                title = GameUi.Descendants(found!).FirstOrDefault(e => e.name == CytatecGame.HeadlineName && GameUi.IsShown(e));
            // The button goes into the headline's parent, so its absolute left and top share the
            // space of the headline's layout rect.
            if (title?.hierarchy.parent != null) Mount(found!, title);
        }
        catch (Exception e)
        {
            // Report drops repeats, so an exception thrown on every tick is logged once.
            Report("CYTATEC button: " + e.GetType().Name + ": " + e.Message);
        }
    }

    private static void Mount(VisualElement found, VisualElement title)
    {
        var t = Texts.Current;
        var model = GameUi.Find(null, "buttons-button-base-default");
        var textModel = TrainingScreenButton.TextModelOf(model);
        var button = TrainingScreenButton.ToolbarButton(model, Height, () => CytatecWindowFlow.Open(found));
        button.name = "easytalk-cytatec";
        button.tooltip = t.CytatecButtonTooltip;
        button.style.position = Position.Absolute;
        var icon = ButtonIcons.Talk(16f, Color.white);
        icon.style.marginRight = 8f;
        button.Add(icon);
        // The label takes the text model's classes, so it reads as the same button.
        var label = new Label(t.Button) { pickingMode = PickingMode.Ignore };
        if (textModel != null)
        {
            label.ClearClassList();
            foreach (var from in GameUi.Classes(textModel)) label.AddToClassList(from);
        }
        label.style.whiteSpace = WhiteSpace.NoWrap;
        label.style.color = Color.white;
        button.Add(label);
        title.hierarchy.parent!.hierarchy.Add(button);
        CytatecButton.button = button;
        CytatecButton.block = found;
        headline = title;
        // Null never equals the headline text, which is at least "", so the first Place always
        // positions.
        placedText = null;
        Place();
        Report("CYTATEC button placed after " + GameUi.Describe(title) + ", styled like " + (model == null ? "nothing (own style)" : GameUi.Describe(model)));
    }

    private static void Place()
    {
        var text = GameUi.TextOf(headline!) ?? "";
        var rect = headline!.layout;
        // Skipped before layout resolves, and when neither the rect nor the text has changed since
        // the last placement.
        if (float.IsNaN(rect.width) || rect == placedFor && text == placedText) return;
        placedFor = rect;
        placedText = text;
        // Measured, not rect.width + Gap: the headline stretches the width of its line, so
        // that reservation pushed the button a full block to the right of the title.
        // Clamped to the headline's own width so the button stays on its line.
        button!.style.left = rect.x + Math.Min(TextWidth(headline!, text), rect.width) + Gap;
        // Centred on the headline: a rect 40 high at y 10 gives top 16.
        button.style.top = rect.y + (rect.height - Height) / 2;
    }

    private static float TextWidth(VisualElement title, string text)
    {
        var textElement = title.TryCast<TextElement>();
        if (textElement == null) return title.layout.width;
        try
        {
            return textElement.MeasureTextSize(text, 0f,
                VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
        }
        catch (Exception) { return title.layout.width; }
    }

    internal static void Remove()
    {
        button?.RemoveFromHierarchy();
        headline = null;
        block = null;
        button = null;
    }

    private static void Report(string text)
    {
        if (text != lastReport) EasyTrainingTalksPlugin.Logger.LogInfo("[EasyTalk] " + (lastReport = text));
    }
}
