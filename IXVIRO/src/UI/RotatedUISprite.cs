/*
 * Draws a sprite rotated by angle degrees about the top-left corner of the destination rectangle.
 * Each working overload builds the four corners of a Width×Height box centred on Offset and scales
 * them by zoom. It then rotates the corners, moves them to destination's x1 and y1, and passes
 * them to the sprite's own four-corner Draw.
 */
using System;
using Microsoft.Xna.Framework;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using PriraVio.Utility;
using Xna = Microsoft.Xna.Framework.Graphics;

namespace IXVIRO.UI
{
    public class RotatedUISprite : ISpriteUI, INamedData
    {
        public GameSprite Sprite { get; private set; }
        public Vector2 Offset { get; private set; }
        /// <summary>
        /// Rotation in degrees; Rotate converts it to radians on every call.
        /// </summary>
        public float angle;
        public string Name => Sprite.Name;
        public TextureData Atlas => ((ISpriteUI)Sprite).Atlas;
        public int Width => Sprite.Width;
        public int Height => Sprite.Height;
        public VectorRectangle UV => Sprite.UV;
        public IGameTexture Texture => Sprite.Texture;
        public RotatedUISprite(GameSprite sprite, Vector2 offset)
        {
            Sprite = sprite;
            Offset = offset;
        }
        public void EndLoad(GameEngineData data) { }
        public void Draw(DrawSpriteCollection<Xna.VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            // Offset moves the sprite's centre away from the pivot before rotation and is scaled
            // by zoom along with the corners, so a nonzero Offset swings the sprite around the
            // pivot.
            Vector2 left_top = new((-Width / 2 + Offset.X) * zoom, (-Height / 2 + Offset.Y) * zoom);
            Vector2 right_top = new((Width / 2 + Offset.X) * zoom, (-Height / 2 + Offset.Y) * zoom);
            Vector2 left_bottom = new((-Width / 2 + Offset.X) * zoom, (Height / 2 + Offset.Y) * zoom);
            Vector2 right_bottom = new((Width / 2 + Offset.X) * zoom, (Height / 2 + Offset.Y) * zoom);
            left_top = Rotate(left_top);
            right_top = Rotate(right_top);
            left_bottom = Rotate(left_bottom);
            right_bottom = Rotate(right_bottom);
            // Only x1 and y1 are used; the size of destination does not affect the drawn size.
            Vector2 position = new(destination.x1, destination.y1);
            Sprite.Draw(layer, left_top + position, right_top + position, left_bottom + position, right_bottom + position, color, zoom);
        }
        public void Draw(DrawBatchLayer<Xna.VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            Vector2 left_top = new((-Width / 2 + Offset.X) * zoom, (-Height / 2 + Offset.Y) * zoom);
            Vector2 right_top = new((Width / 2 + Offset.X) * zoom, (-Height / 2 + Offset.Y) * zoom);
            Vector2 left_bottom = new((-Width / 2 + Offset.X) * zoom, (Height / 2 + Offset.Y) * zoom);
            Vector2 right_bottom = new((Width / 2 + Offset.X) * zoom, (Height / 2 + Offset.Y) * zoom);
            left_top = Rotate(left_top);
            right_top = Rotate(right_top);
            left_bottom = Rotate(left_bottom);
            right_bottom = Rotate(right_bottom);
            Vector2 position = new(destination.x1, destination.y1);
            Sprite.Draw(layer, left_top + position, right_top + position, left_bottom + position, right_bottom + position, color, zoom);
        }
        Vector2 Rotate(Vector2 point)
        {
            // Despite its name this holds radians. With angle 90, the point (1, 0) becomes (0,
            // −1), which on a y-down screen turns right into up.
            float angle_deg = angle * MathF.PI / 180;
            return new(point.X * MathF.Cos(angle_deg) + point.Y * MathF.Sin(angle_deg), point.Y * MathF.Cos(angle_deg) - point.X * MathF.Sin(angle_deg));
        }
        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {
        }
    }
}
