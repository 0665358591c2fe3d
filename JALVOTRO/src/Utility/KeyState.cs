/*
 * Key states. Their order differs from MouseState, so the integer values of the two enums do not
 * match.
 */
namespace JALVOTRO.Utility;

public enum KeyState
{
Up, Released, Pressed, Holding
}
