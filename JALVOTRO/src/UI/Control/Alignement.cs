/*
 * Enumerates horizontal and vertical alignment choices, each of which includes Stretch, and the
 * ways a size can be given: automatic, in pixels or by weight.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;

namespace JALVOTRO.UI.Control;
public enum HorizontalAlignment
{
Left, Center, Right, Stretch
}
public enum VerticalAlignment
{
Top, Center, Bottom, Stretch
}
public enum SizeType
{
Auto,
Pixels,
Weight
}
