// Stand-in for the Unity engine's KeyCode: the letters, digits and function keys a user may bind,
// and the other keys the add-ons and the game's default bindings use.
namespace UnityEngine
{
    public enum KeyCode
    {
        None, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, LeftControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2,
    }
}
