// Stand-in for Unity's Input System: action callback contexts and the keyboard's function keys.
namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        public readonly struct CallbackContext
        {
            public bool performed { get; }
            public CallbackContext(bool performed) { this.performed = performed; }
        }
    }

    public sealed class KeyControl
    {
        int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        /// <summary>The key goes down during the next frame.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; } = new();
        public readonly KeyControl f8Key = new(), f9Key = new(), f10Key = new();
    }
}
