// Stand-in for the game's ZInput: buttons and keys the host presses, each down for the next frame
// (Host.Step), buttons it holds, a wheel turn for the next frame, and whether a gamepad drives.
using System.Collections.Generic;
using UnityEngine;

public static partial class ZInput
{
    private static readonly Dictionary<string, int> Pressed = new();
    private static readonly Dictionary<KeyCode, int> Keys = new();
    private static readonly HashSet<string> Held = new();
    private static float _wheel;
    private static int _wheelFrame = -1;

    /// <summary>Whether the host plays with a gamepad.</summary>
    public static bool GamepadActive;
    public static bool NonClassicFunctionality;

    /// <summary>The button goes down in the next frame.</summary>
    public static void Press(string button) => Pressed[button] = Time.frameCount + 1;
    public static void PressKey(KeyCode key) => Keys[key] = Time.frameCount + 1;
    public static void Hold(string button, bool down) { if (down) Held.Add(button); else Held.Remove(button); }
    public static void Scroll(float delta) { _wheel = delta; _wheelFrame = Time.frameCount + 1; }

    public static bool GetButtonDown(string name) => Pressed.TryGetValue(name, out int f) && f == Time.frameCount;
    public static bool GetButton(string name) => Held.Contains(name) || GetButtonDown(name);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Keys.TryGetValue(key, out int f) && f == Time.frameCount;
    public static float GetMouseScrollWheel() => _wheelFrame == Time.frameCount ? _wheel : 0f;
    public static bool IsGamepadActive() => GamepadActive;
    public static bool IsNonClassicFunctionality() => NonClassicFunctionality;
}
