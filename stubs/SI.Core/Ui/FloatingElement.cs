// A stand-in for the game's floating layer: the element over a screen that the game draws tooltips and
// other floating content into. The stand-in game puts one on each screen it builds.
using UnityEngine.UIElements;

namespace SI.UI;

public class FloatingElement : VisualElement
{
    public FloatingElement() => name = "FloatingElement";

    /// <summary>The element floating content goes into.</summary>
    public VisualElement Root => this;
}
