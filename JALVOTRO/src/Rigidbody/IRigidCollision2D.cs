/*
 * Contract for a 2D collision shape that draws into a batch layer at a position, using a sprite,
 * camera, angle and zoom.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;

namespace JALVOTRO.Rigidbody;

public interface IRigidCollision2D
{
void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, GameSprite sprite, ICamera camera, float angle, float zoom);
}
