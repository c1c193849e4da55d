// Stand-in for the Unity engine's KeyCode: the keys the add-ons and the game's default bindings use.
namespace UnityEngine
{
    public enum KeyCode
    {
        None, Tab, Return, Escape, Space,
        A, C, D, E, M, P, Q, R, S, W, X, Z,
        Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8,
        Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8,
        LeftShift, LeftControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2,
    }
}
