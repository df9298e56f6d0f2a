/*
 * Declares two rebindable inputs, Devour and Throw, each with a keyboard key and a gamepad button.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;
public class LevelDownInput : LcInputActions
{
    [InputAction(KeyboardControl.V, Name = "Devour", GamepadControl = GamepadControl.ButtonWest)]
    public InputAction DevourKey { get; set; }

    [InputAction(KeyboardControl.T, Name = "Throw", GamepadControl = GamepadControl.ButtonNorth)]
    public InputAction ThrowKey { get; set; }
}
