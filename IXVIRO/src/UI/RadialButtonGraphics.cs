/*
 * Draws a button image as a ring sector, split into quads that each cover 1/steps of a turn, and
 * narrows the button's hit test to that sector. GetAngled turns a fraction of a turn into a
 * direction, and MorphAround uses it to place one quad's corners. Both working Draw overloads loop
 * over the steps. Collides reads the mouse angle with the same convention: fraction 0 is straight
 * up and the fraction rises clockwise on a y-down screen.
 */
using System;
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using Xna = Microsoft.Xna.Framework.Graphics;

namespace IXVIRO.UI
{
    public class RadialButtonGraphics : ISpriteUI, INamedData
    {
        public GamePanel graphics;
        public int steps;
        /// <summary>
        /// from and to are fractions of a full turn; they bound both the drawn sector and, in
        /// Collides, the clickable angle.
        /// </summary>
        public float from;
        public float to;
        public string Name => "RadialButton";
        public VectorRectangle UV => graphics.UV;
        TextureData ISpriteUI.Atlas => ((ISpriteUI)graphics).Atlas;
        public IGameTexture Texture => graphics.Texture;
        int ISpriteUI.Width => graphics.Width;
        int ISpriteUI.Height => graphics.Height;
        public RadialButtonGraphics(GamePanel graphics, int steps, float from, float to)
        {
            this.graphics = graphics;
            this.steps = steps;
            this.from = from;
            this.to = to;
        }
        /// <summary>
        /// Anything that is not a radial button passes, and so does a radial button whose sector
        /// spans the whole ring; only partial sectors filter by angle, and the mouse's distance
        /// from the center is not checked.
        /// </summary>
        public static bool Collides(IControl control)
        {
            if(control is not Button button)
                return true;
            if(button.Graphics is not RadialButtonGraphics radial || (radial.from <= 0f && radial.to >= 1f))
                return true;
            VectorRectangle rect = control.GetRectangleGlobal().CollisionRectangle;
            Vector2 mouse = new(control.Ui.Mouse.Position.X - (rect.x1 + rect.Width / 2), control.Ui.Mouse.Position.Y - (rect.y1 + rect.Height / 2));
            // Maps atan2's −π..π range to 0..1 and shifts zero to straight up: a mouse directly
            // above gives −π/2, then −0.25 + 1.25 = 1, and 1 % 1 = 0; to the right gives 0.25,
            // below 0.5 and left 0.75.
            double progress = (Math.Atan2(mouse.Y, mouse.X) / Math.PI / 2 + 0.5 + 0.75) % 1;
            return progress >= radial.from && progress <= radial.to;
        }
        /// <summary>
        /// Queues one quad per step, then draws and clears the layer, so anything already queued on
        /// that layer is flushed too.
        /// </summary>
        public void Draw(DrawBatchLayer<Xna.VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            Xna.VertexPositionColorTexture[] vertices = new Xna.VertexPositionColorTexture[4];
            // Every quad samples the same horizontal span, Inner's x1 and x2 scaled by the
            // texture's Texel.X and offset from UV.x1, over the full UV height.
            float progress_x = Texture.Texel.X;
            vertices[0].TextureCoordinate = new(UV.x1 + graphics.Inner.x1 * progress_x, UV.y1);
            vertices[1].TextureCoordinate = new(UV.x1 + graphics.Inner.x2 * progress_x, UV.y1);
            vertices[2].TextureCoordinate = new(UV.x1 + graphics.Inner.x1 * progress_x, UV.y2);
            vertices[3].TextureCoordinate = new(UV.x1 + graphics.Inner.x2 * progress_x, UV.y2);
            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;
            Vector2 offset = new(destination.x1 + destination.Width / 2, destination.y1 + destination.Height / 2);
            // Both bounds truncate to whole steps: with steps 32, from 0.25 and to 0.5 the loop
            // draws i = 8 to 15, which is eight quads; a sector narrower than one step draws
            // nothing.
            for(int i = (int)(from * steps), k = (int)(to * steps); i < k; i++) {
                MorphAround(vertices, i / (float)steps, (i + 1) / (float)steps, offset, destination.Height / 2);
                layer.Add(Texture.GetDrawTexture(GameEngine.Last), vertices);
            }
            layer.Draw();
            layer.Clear();
        }
        public void Draw(DrawSpriteCollection<Xna.VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
        }
        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {
            VertexPositionColor2Texture[] vertices = new VertexPositionColor2Texture[4];
            float progress_x = Texture.Texel.X;
            vertices[0].TextureCoordinateA = new(UV.x1 + graphics.Inner.x1 * progress_x, UV.y1);
            vertices[1].TextureCoordinateA = new(UV.x1 + graphics.Inner.x2 * progress_x, UV.y1);
            vertices[2].TextureCoordinateA = new(UV.x1 + graphics.Inner.x1 * progress_x, UV.y2);
            vertices[3].TextureCoordinateA = new(UV.x1 + graphics.Inner.x2 * progress_x, UV.y2);
            // Pairs the main texture with the panel's Overlay; unlike the overload above, this one
            // leaves the layer unflushed.
            DrawMultiTexture texture = new(Texture.GetDrawTexture(GameEngine.Last).Texture, graphics.Overlay.GetDrawTexture(GameEngine.Last).Texture);
            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;
            Vector2 center = new(destination.x1 + destination.Width / 2, destination.y1 + destination.Height / 2);
            for(int i = (int)(from * steps), k = (int)(to * steps); i < k; i++) {
                MorphAround(vertices, i / (float)steps, (i + 1) / (float)steps, center, destination.Height / 2);
                // The overlay coordinate is the vertex's screen position plus offset, so the
                // overlay is sampled in screen space rather than stretched over each quad.
                vertices[0].TextureCoordinateB = new Vector2(vertices[0].Position.X, vertices[0].Position.Y) + offset;
                vertices[1].TextureCoordinateB = new Vector2(vertices[1].Position.X, vertices[1].Position.Y) + offset;
                vertices[2].TextureCoordinateB = new Vector2(vertices[2].Position.X, vertices[2].Position.Y) + offset;
                vertices[3].TextureCoordinateB = new Vector2(vertices[3].Position.X, vertices[3].Position.Y) + offset;
                layer.Add(texture, vertices);
            }
        }
        /// <summary>
        /// Vertices 0 and 1 lie on the outer radius at the start and end angles, and 2 and 3 at 20%
        /// of that radius, so each quad is one slice of a ring.
        /// </summary>
        static void MorphAround(Xna.VertexPositionColorTexture[] vertices, float from, float to, Vector2 offset, float size)
        {
            Vector2 point = GetAngled(from) * size;
            vertices[0].Position = new(offset.X + point.X, offset.Y + point.Y, 0);
            vertices[2].Position = new(offset.X + point.X * 0.2f, offset.Y + point.Y * 0.2f, 0);
            point = GetAngled(to) * size;
            vertices[1].Position = new(offset.X + point.X, offset.Y + point.Y, 0);
            vertices[3].Position = new(offset.X + point.X * 0.2f, offset.Y + point.Y * 0.2f, 0);
        }
        static void MorphAround(VertexPositionColor2Texture[] vertices, float from, float to, Vector2 offset, float size)
        {
            Vector2 point = GetAngled(from) * size;
            vertices[0].Position = new(offset.X + point.X, offset.Y + point.Y, 0);
            vertices[2].Position = new(offset.X + point.X * 0.2f, offset.Y + point.Y * 0.2f, 0);
            point = GetAngled(to) * size;
            vertices[1].Position = new(offset.X + point.X, offset.Y + point.Y, 0);
            vertices[3].Position = new(offset.X + point.X * 0.2f, offset.Y + point.Y * 0.2f, 0);
        }
        static Vector2 GetAngled(float angle)
        {
            // sin and cos hold swapped values, so the vector is (cos a − sin a, sin a + cos a),
            // which points at a + 45°: fraction 0 gives 270°, or (0, −1), which is up on a y-down
            // screen; 0.25 gives 360°, or (1, 0), which is right.
            angle = MathHelper.ToRadians(angle * 360 + 225);
            float sin = (float)Math.Cos(angle);
            float cos = (float)Math.Sin(angle);
            return Vector2.Normalize(new(sin - cos, cos + sin));
        }
        public void EndLoad(GameEngineData data) { }
    }
}
