// Stand-in for the game's ZInput: named buttons ("Attack", "Inventory", "Hotbar1"...) bound to
// keyboard keys. A button is down while its key is held (UnityEngine.Input) or while the driver
// holds it by name; ResetButtonStatus clears a button for the rest of the frame, so later readers
// in that frame see it neither held nor pressed.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    /// <summary>The state of one named button.</summary>
    public class ButtonDef
    {
        public string m_name;
        public string m_key;
        public bool m_gamepad;
        public int m_heldFrom = int.MaxValue;
        public int m_releasedAt = int.MaxValue;
        public int m_resetFrame = -1;
    }

    public static ZInput instance { get; private set; }

    private readonly Dictionary<string, ButtonDef> m_buttonDefs = new Dictionary<string, ButtonDef>();

    public ZInput()
    {
        // The game's default bindings: the key is looked up by name in UnityEngine.KeyCode.
        Bind("Attack", "Mouse0");
        Bind("SecondaryAttack", "Mouse2");
        Bind("Block", "Mouse1");
        Bind("Use", "E");
        Bind("Hide", "R");
        Bind("Jump", "Space");
        Bind("Crouch", "LeftControl");
        Bind("Run", "LeftShift");
        Bind("AltPlace", "LeftShift");
        Bind("Sit", "X");
        Bind("Inventory", "Tab");
        Bind("Map", "M");
        Bind("Chat", "Return");
        Bind("Escape", "Escape");
        Bind("BuildMenu", "Mouse1");
        Bind("Forward", "W");
        Bind("Backward", "S");
        Bind("Left", "A");
        Bind("Right", "D");
        Bind("AutoRun", "Q");
        for (int i = 1; i <= 8; i++)
        {
            Bind("Hotbar" + i, "Alpha" + i);
            Bind("Hotbar" + i + "Alt", "Keypad" + i);
        }
        foreach (string name in new[] { "JoyAltKeys", "JoyPlace", "JoySit", "JoyHotbarLeft", "JoyHotbarRight", "JoyHotbarUse",
                     "JoyUse", "JoyAttack", "JoyBlock", "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyMap", "JoyInventory" })
            Bind(name, null, true);
    }

    public static void Initialize()
    {
        if (instance == null)
            instance = new ZInput();
    }

    /// <summary>Driver: drops the input system (and every button state).</summary>
    public static void Shutdown() => instance = null;

    private void Bind(string name, string key, bool gamepad = false) =>
        m_buttonDefs[name] = new ButtonDef { m_name = name, m_key = key, m_gamepad = gamepad };

    private static ButtonDef Def(string name, bool create)
    {
        if (instance == null || name == null)
            return null;
        if (!instance.m_buttonDefs.TryGetValue(name, out ButtonDef def) && create)
            instance.Bind(name, null, name.StartsWith("Joy", StringComparison.Ordinal));
        return instance.m_buttonDefs.TryGetValue(name, out def) ? def : null;
    }

    private static bool Key(ButtonDef def, out KeyCode key)
    {
        key = default;
        return def.m_key != null && Enum.TryParse(def.m_key, false, out key) && Enum.IsDefined(typeof(KeyCode), key);
    }

    private static bool Cleared(ButtonDef def) => def.m_resetFrame == Time.frameCount;

    private static bool DriverHeld(ButtonDef def) => def.m_heldFrom <= Time.frameCount && Time.frameCount < def.m_releasedAt;

    public static bool GetButton(string name)
    {
        ButtonDef def = Def(name, false);
        if (def == null || Cleared(def))
            return false;
        return DriverHeld(def) || Key(def, out KeyCode key) && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        ButtonDef def = Def(name, false);
        if (def == null || Cleared(def))
            return false;
        return def.m_heldFrom == Time.frameCount || Key(def, out KeyCode key) && Input.GetKeyDown(key);
    }

    /// <summary>Clears the button for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name)
    {
        ButtonDef def = Def(name, false);
        if (def != null)
            def.m_resetFrame = Time.frameCount;
    }

    /// <summary>Driver: the button goes down on the next frame and stays down until released.</summary>
    public static void HoldButton(string name)
    {
        ButtonDef def = Def(name, true);
        if (def == null)
            return;
        def.m_heldFrom = Time.frameCount + 1;
        def.m_releasedAt = int.MaxValue;
    }

    /// <summary>Driver: a held button comes up on the next frame.</summary>
    public static void ReleaseButton(string name)
    {
        ButtonDef def = Def(name, true);
        if (def != null && def.m_heldFrom <= Time.frameCount + 1)
            def.m_releasedAt = Time.frameCount + 1;
    }

    /// <summary>Driver: the button is pressed on the next frame and released on the one after.</summary>
    public static void PressButton(string name)
    {
        ButtonDef def = Def(name, true);
        if (def == null)
            return;
        def.m_heldFrom = Time.frameCount + 1;
        def.m_releasedAt = Time.frameCount + 2;
    }
}
