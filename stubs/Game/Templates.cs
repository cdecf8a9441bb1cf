// The stand-in game's own use of its preview card markup: where a screen shows a person's preview card, as the
// news' ranking does beside each player, the game copies the PlayerReportPreviewTooltip markup, binds it to the
// person and points its tooltip at the card's hover spot, so the card opens while the pointer is over that spot.
using SI.Bindable;
using SI.Core;
using UnityEngine.UIElements;

namespace StandInGame;

public sealed partial class Screens
{
    /// <summary>The game's preview card markup.</summary>
    VisualTreeAsset PreviewTemplate { get; }

    /// <summary>A person's preview card as a screen of the game shows it, bound under a node held for the screen.</summary>
    VisualElement PreviewCard(string node, TypedValue person)
    {
        var card = new BindingRoot();
        var copy = PreviewTemplate.Instantiate();
        card.Add(copy);
        var tip = copy.Q<Tooltip>();
        tip.Target = copy.Q(className: "object-preview-hover-hotspot");
        tip.OnChildrenCloned();
        var key = Hold(node, person);
        Hold(node + ".person", person);
        card.Bind(ref key);
        return card;
    }
}
