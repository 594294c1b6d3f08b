// Stand-in for the game's ZInput: only what Cartografo calls. Pointer, buttons and wheel come from UnityEngine.Input.
// Host controls: GamepadActive, TouchActive, JoyRightStickY.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    public static bool GamepadActive, TouchActive;
    public static float JoyRightStickY;

    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);

    public static bool IsGamepadActive() => GamepadActive;
    public static bool IsExclusiveGamepadActive() => GamepadActive && !TouchActive;
    public static bool IsTouchActive() => TouchActive;
    public static float GetJoyRightStickY() => GamepadActive ? JoyRightStickY : 0f;

    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Internal_GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}
