/*
 * Names the two input kinds, keyboard and gamepad.
 */
namespace JALVOTRO.Engine;

public enum ControlType
{
Keyboard, Gamepad
}
