// A stand-in for the engine's input system: the mouse's and the keyboard's buttons, each telling whether it went
// down or up in this frame. The start presses and releases them between frames; that takes effect in the next
// frame (the one Time.Advance begins next), as the engine reads its input at the start of a frame.
namespace UnityEngine.InputSystem;

public class ButtonControl
{
    readonly ButtonControl also;
    int pressedIn = -1, releasedIn = -1;

    internal ButtonControl(ButtonControl also = null) => this.also = also;

    public bool wasPressedThisFrame => pressedIn == Time.frameCount;

    public bool wasReleasedThisFrame => releasedIn == Time.frameCount;

    /// <summary>Puts the button down in the next frame.</summary>
    public void Press()
    {
        pressedIn = Time.frameCount + 1;
        also?.Press();
    }

    /// <summary>Lets the button up in the next frame.</summary>
    public void Release()
    {
        releasedIn = Time.frameCount + 1;
        also?.Release();
    }
}

public class Mouse
{
    public static Mouse current { get; } = new();

    public ButtonControl leftButton { get; } = new();

    public ButtonControl rightButton { get; } = new();
}

public class Keyboard
{
    public Keyboard() => escapeKey = new(anyKey);

    public static Keyboard current { get; } = new();

    /// <summary>Goes down and up with every key.</summary>
    public ButtonControl anyKey { get; } = new();

    public ButtonControl escapeKey { get; }
}
