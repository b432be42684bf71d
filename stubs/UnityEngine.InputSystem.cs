// Stand-in for Unity's Input System (UnityEngine.InputSystem): the mouse that the stand-in game
// moves and presses when the player clicks.
namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; internal set; }

        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Vector2Control
    {
        internal Vector2 Value;

        public Vector2 ReadValue()
        {
            return Value;
        }
    }
}
