/*
 * Mouse buttons as combinable bit flags, plus the press states of a button.
 */
using System;

namespace JALVOTRO.UI;

/// <summary>
/// The values are distinct powers of two, so Left | Right is 5 and None means no button is set.
/// </summary>
[Flags]
public enum MouseButton : byte
{
None = 0, Left = 1, Middle = 2, Right = 4
}

public enum MouseState
{
Up, Pressed, Holding, Released
}
