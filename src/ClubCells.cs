using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace EasyTrainingTalks;

/// <summary>
/// The club cells of the game's own list: the badges it shows beside a club's name. They are learned from the
/// block the window was opened from, found by the club names it shows, and drawn again in the window's rows and
/// cards at the size asked. What was learned is freed with the window.
/// </summary>
internal static class ClubCells
{
    /// <summary>
    /// The pictures beside each club's name, by the name, in the order the block shows them.
    /// </summary>
    private static readonly Dictionary<string, List<(Texture Texture, Sprite Sprite)>> learned = new();

    /// <summary>
    /// Learns the badges the block shows beside the given clubs' names and gives how many clubs this call
    /// learned, so a second try tells whether anything came since. A club learned already is not looked for
    /// again, and a null block learns nothing.
    /// </summary>
    public static int Learn(VisualElement block, IEnumerable<string> clubs)
    {
        if (block == null) return 0;
        var wanted = clubs.Where(club => !string.IsNullOrEmpty(club) && !learned.ContainsKey(club)).ToHashSet();
        var count = 0;
        try
        {
            foreach (var element in GameUi.Descendants(block))
            {
                if (wanted.Count == 0) break;
                // The name may carry the game's link markers, as the club names read from the data do not.
                var name = SquadReader.ReadableName(GameUi.TextOf(element));
                var cell = element.hierarchy.parent;
                if (!wanted.Contains(name) || cell == null) continue;
                // The badges are the name's siblings that show a picture; a name shown without any is
                // passed over, so another place of the same name can still give them.
                var pictures = GameUi.Children(cell).Where(child => child.Pointer != element.Pointer)
                    .Select(PlayerPhotos.PictureOf)
                    .Where(picture => picture.Texture != null || picture.Sprite != null).ToList();
                if (pictures.Count == 0) continue;
                learned[name] = pictures;
                wanted.Remove(name);
                count++;
            }
        }
        catch (Exception e)
        {
            EasyTrainingTalksPlugin.Logger.LogWarning($"[EasyTalk] club cells: {e.Message}");
        }
        return count;
    }

    /// <summary>
    /// A new row of the club's badges, each a square of the given size, or null when none were learned for
    /// it. A new one every time, since several players of one club are shown at once.
    /// </summary>
    public static VisualElement For(string club, float size)
    {
        if (club == null || !learned.TryGetValue(club, out var pictures)) return null;
        var badges = new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0 },
        };
        var first = true;
        foreach (var (texture, sprite) in pictures)
        {
            var badge = new Image
            {
                pickingMode = PickingMode.Ignore,
                scaleMode = ScaleMode.ScaleToFit,
                style = { width = size, height = size, flexShrink = 0, marginLeft = first ? 0 : 2 },
            };
            if (texture != null) badge.image = texture;
            else badge.sprite = sprite;
            badges.Add(badge);
            first = false;
        }
        return badges;
    }

    /// <summary>
    /// Forgets every club learned; the next window learns them again from its own block.
    /// </summary>
    public static void Release() => learned.Clear();
}
