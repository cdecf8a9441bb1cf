using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

/// <summary>Renders a player's photo. The game has no standard control for that: its
/// screens copy the same template markup (<c>PersonPicture</c>), so each photo here is a
/// copy of that template as well.
///
/// Each photo binds once, through scratch nodes of its own that hold the player's person.
/// The copy is rendered at <see cref="RenderSize"/> (or the requested size if larger)
/// and scaled down to a square of the requested size inside a frame that clips it; an
/// image over the copy is where a picture can be shown. Photos are kept per player and
/// size, and a photo asked for again is handed back.</summary>
internal static partial class PlayerPhotos
{
    /// <summary>The size the copy is rendered at before it is scaled to the requested
    /// size.</summary>
    private const int RenderSize = 80;

    /// <summary>Each photo's scratch nodes have these names, one per possible parameter name.</summary>
    private static readonly string[] ParameterNames = ["person", "player", "p", "binding", "object", "staff"];

    /// <summary>Every photo we have handed out, bound or not, by player and size.</summary>
    private static readonly Dictionary<(long Uid, int Size), Photo> photos = [];

    private static bool toldSize;

    /// <summary>The game's photo markup, taken from its <c>PersonPicture</c> element.</summary>
    static VisualTreeAsset? template;

    /// <summary>Whether a failure has been logged already, so that only the first is.</summary>
    static bool failedOnce;

    /// <summary>Looks for the photo markup the game's copy of it is made from.</summary>
    public static void Learn()
    {
        // Once found, the template is kept; until then each call looks again, and photos made
        // meanwhile stay empty.
        if (template != null) { return; }
        try
        {
            var element = GameUi.Find("PersonPicture")?.TryCast<TemplateContainer>();
            if (element?.templateSource == null) { return; }

            template = element.templateSource;
            EasyTrainingTalksPlugin.Logger.LogInfo(
                $"[EasyTalk] photos: template {template.name}");
        }
        catch (System.Exception e)
        {
            EasyTrainingTalksPlugin.Logger.LogWarning(
                $"[EasyTalk] photos: {e.Message}");
        }
    }

    /// <summary>One person's photo: a size-by-size frame holding the bound copy of the
    /// game's photo markup and the image a picture is shown in.</summary>
    sealed class Photo
    {
        /// <summary>Scratch nodes, one per name above, holding the player's person.</summary>
        public readonly List<ulong> Nodes = [];
        public VisualElement? Frame;
        public BindingRoot? Root;
        public Image? Shown;
        public bool Bound, Looking;
        public nint Last;
    }

    /// <summary>The player's photo at the given size: a copy of the game's
    /// <c>PersonPicture</c> markup, bound to the player.</summary>
    public static VisualElement For(SquadPlayer player, TypedValue person, int size) =>
        For(player.Uid, person, size);

    /// <inheritdoc cref="For(SquadPlayer, TypedValue, int)"/>
    public static VisualElement For(long uid, TypedValue person, int size)
    {
        var key = (Uid: uid, Size: size);

        // A photo handed out before is taken out of wherever it sits and handed back.
        if (photos.TryGetValue(key, out var kept))
        {
            // The same frame is handed back, never a second one, so it is first detached from any
            // earlier parent and the caller can place it anew.
            kept.Frame!.RemoveFromHierarchy();
            return kept.Frame;
        }

        var photo = new Photo();
        var frame = new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            // The frame is a square of the requested size.
            style =
            {
                width = size,
                height = size,

                // A flexbox row shrinks what will not fit; the frame keeps its size.
                flexShrink = 0,

                // The scaled copy can be bigger than the frame; the frame clips it.
                overflow = Overflow.Hidden,
            },
        };
        photo.Frame = frame;
        // The photo is kept before the template and person are checked, so a frame returned empty
        // below is handed back as it is on later calls, with no second try.
        photos[key] = photo;

        // Such a photo has no nodes and is never bound, so Release has nothing to free for it.
        if (template == null || person is null) { return frame; }
        try
        {
            // One node for the photo, and one for each name the copy's markup could
            // give the person's parameter.
            var nodeName = $"EasyTalk.Pic.{uid}.{size}";
            // This node must stay first: the binding in the attach callback uses Nodes[0].
            photo.Nodes.Add(GameData.Hold(nodeName, person));
            foreach (var parameter in ParameterNames)
            {
                photo.Nodes.Add(GameData.Hold($"{nodeName}.{parameter}", person));
            }

            var root = new BindingRoot
            {
                pickingMode = PickingMode.Ignore,

                // The root that binds the copy: invisible, laid over the whole frame.
                style =
                {
                    opacity = 0f,
                    position = Position.Absolute,
                    left = 0,
                    top = 0,
                    right = 0,
                    bottom = 0,
                },
            };

            var copy = template.Instantiate();
            copy.pickingMode = PickingMode.Ignore;

            // Both picture size classes of the game's markup.
            copy.AddToClassList("person_picture_120px");
            copy.AddToClassList("person_picture_80px");

            // Rendered at RenderSize, or at the requested size if that is larger,
            // and scaled down to the requested size below.
            var rendered = System.Math.Max(RenderSize, size);
            // Absolute placement keeps the copy out of the frame's layout.
            copy.style.position = Position.Absolute;
            copy.style.left = 0;
            copy.style.top = 0;
            copy.style.width = rendered;
            copy.style.height = rendered;

            // Everything in the copy that is not inside a fitter grows to fill its parent.
            foreach (var inside in GameUi.Descendants(copy).Skip(1).ToList())
            {
                if (!InsideFitter(inside, copy)) { inside.style.flexGrow = 1; }
            }

            // For size 40 the copy renders at 80 and fit is 0.5; for size 120 it renders at 120
            // and fit is 1, so the copy is never scaled up.
            var fit = (float)size / rendered;
            // Scaling from the top-left corner keeps the scaled copy at the frame's origin, where
            // left and top put it.
            copy.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0, 0, 0f));
            copy.style.scale = new StyleScale(new Scale(new Vector3(fit, fit, 1)));
            root.Add(copy);
            frame.Add(root);
            photo.Root = root;

            // Where the picture goes, over the copy.
            var shown = new Image
            {
                pickingMode = PickingMode.Ignore,

                scaleMode = ScaleMode.ScaleToFit,

                // Laid over the whole frame.
                style =
                {
                    position = Position.Absolute,
                    left = 0,
                    top = 0,
                    right = 0,
                    bottom = 0,
                },
            };
            frame.Add(shown);
            photo.Shown = shown;

            // Binds the copy the first time the frame is attached to a panel, and looks
            // for the picture on every attach.
            frame.RegisterCallback<AttachToPanelEvent>(DelegateSupport.ConvertDelegate<EventCallback<AttachToPanelEvent>>(
                new System.Action<AttachToPanelEvent>(_ =>
                {
                    try
                    {
                        if (!photo.Bound)
                        {
                            // Set before binding so that a bind that throws is not tried again on
                            // the next attach.
                            photo.Bound = true;
                            var bound = new Key(photo.Nodes[0]);
                            root.Bind(ref bound);
                        }

                        // This runs on every attach, but LookForPicture starts nothing while a
                        // search for this photo is still marked as running.
                        LookForPicture(photo);
                    }
                    catch (System.Exception e) { FailOnce(e); }
                })));
        }
        catch (System.Exception e) { FailOnce(e); }
        return frame;
    }

    /// <summary>A search for a photo's picture, with how many checks it has made and how
    /// many in a row found the same.</summary>
    sealed partial class PictureSearch
    {
        public PlayerPhotos.Photo photo;
        public int checks, steady;

        /// <summary>Looks once at the bound copy and shows what picture it has. A picture the game's UI
        /// made is the photo itself and ends the search; any other, such as the blank face shown while
        /// the photo loads, is looked at again until it has stayed the same for a few checks, or the
        /// checks run out.</summary>
        public void Check()
        {
            try
            {
                checks++;
                // A photo taken off its panel stops looking; the next attach starts a new search.
                if (photo.Frame?.panel == null || photo.Root == null) { photo.Looking = false; return; }

                var (texture, sprite) = PictureOf(photo.Root);
                nint found = texture != null ? texture.Pointer : sprite != null ? sprite.Pointer : 0;
                steady = found != 0 && found == photo.Last ? steady + 1 : 0;
                photo.Last = found;
                if (texture != null) { photo.Shown!.image = texture; }
                else if (sprite != null) { photo.Shown!.sprite = sprite; }

                if (IsGameCopy(texture) || steady >= SteadyChecks || checks >= MostChecks)
                {
                    photo.Looking = false;
                    return;
                }
                GameData.After(CheckEvery, Check);
            }
            catch (System.Exception e)
            {
                photo.Looking = false;
                FailOnce(e);
            }
        }
    }

    /// <summary>How often a search looks, how many same answers in a row end it, and how many looks
    /// it makes at most: about six seconds.</summary>
    const float CheckEvery = 0.2f;
    const int SteadyChecks = 5;
    const int MostChecks = 30;

    /// <summary>Whether an element of the copy sits inside a fitter: an element of the markup, named
    /// a fitter by its type or a class, that sizes what it holds itself. Such an element is left to
    /// its size rather than made to grow.</summary>
    static bool InsideFitter(VisualElement element, VisualElement copy)
    {
        for (var node = element.hierarchy.parent; node != null && node.Pointer != copy.Pointer; node = node.hierarchy.parent)
        {
            if (node.GetIl2CppType().Name.Contains("Fitter", System.StringComparison.OrdinalIgnoreCase)
                || GameUi.Classes(node).Any(c => c.Contains("fitter", System.StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Starts looking for the photo's picture, unless a search is already running.</summary>
    private static void LookForPicture(Photo photo)
    {
        var search = new PictureSearch { photo = photo };
        // The flag is on the photo, not on the search, so at most one search runs per photo; a
        // search made here for a busy photo is simply dropped.
        if (search.photo.Looking) { return; }
        search.photo.Looking = true;
        search.checks = 0;
        search.steady = 0;
        // The first check is delayed rather than run now, while the frame has only just been
        // attached.
        GameData.After(0.1f, search.Check);
    }

    /// <summary>Whether the texture is one the game's UI made: its name starts with
    /// <c>"UI: "</c>.</summary>
    static bool IsGameCopy(Texture texture) =>
        texture != null && texture.name.StartsWith("UI: ", System.StringComparison.Ordinal);

    /// <summary>The first picture found in the element's tree: an image's texture or
    /// sprite, or else a background's texture, render texture or sprite. Returned as a
    /// texture or a sprite; both are null when there is none.</summary>
    internal static (Texture? Texture, Sprite? Sprite) PictureOf(VisualElement root)
    {
        foreach (var element in GameUi.Descendants(root))
        {
            var image = element.TryCast<Image>();
            // Elements are taken in the order Descendants gives, and the first with any picture
            // wins; on one element an image's texture beats its sprite, and both beat a
            // background.
            if (image?.image != null) { return (image.image, null); }
            if (image?.sprite != null) { return (null, image.sprite); }

            var background = element.resolvedStyle.backgroundImage;
            if (background.texture != null) { return (background.texture, null); }
            if (background.renderTexture != null) { return (background.renderTexture, null); }
            if (background.sprite != null) { return (null, background.sprite); }
        }
        return (null, null);
    }

    /// <summary>Unbinds the copies and releases their scratch nodes, so that none of them
    /// runs behind the next screen, and forgets every photo.</summary>
    public static void Release()
    {
        foreach (var photo in photos.Values)
        {
            // Only bound copies are unbound; an unbind that throws does not stop the nodes below
            // from being released.
            try { if (photo.Bound) { photo.Root?.Unbind(true); } }
            catch { /* the copy is gone already */ }
            foreach (var node in photo.Nodes) { GameData.Release(node); }
        }
        // After this, For builds fresh photos and nodes for every player and size.
        photos.Clear();
    }

    /// <summary>What the photos are doing, for a look at its workings without a debugger:
    /// the markup, how many photos there are, how many are bound and how many show a picture.</summary>
    public static string Describe()
    {
        // This counts an image's texture or a background texture only, so a photo showing only a
        // sprite or render texture is not counted here, though PictureOf would find it.
        var found = photos.Values.Count(photo => GameUi.Descendants(photo.Frame!)
            .Any(e => e.TryCast<Image>()?.image != null
                   || e.resolvedStyle.backgroundImage.texture != null));
        return $"template {(template == null ? "not found" : template.name)}, {photos.Count} photos, " +
               $"{photos.Values.Count(photo => photo.Bound)} bound, {found} with a picture";
    }

    /// <summary>Reports a failure from one of the callbacks above, the first one only.</summary>
    static void FailOnce(System.Exception e)
    {
        // Never reset, not even by Release, so at most one failure is logged per run.
        if (failedOnce) { return; }
        failedOnce = true;
        EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] photos: {e.GetType().Name}: {e.Message}");
    }
}
