/*
 * Draws the background grid of a stats chart as a sprite. It draws evenly spaced vertical divider
 * bars, plus a horizontal band at the value zero when both bounds from GraphSettings are nonzero.
 * Get wraps it in a stretched, tinted Image. That Image calls Draw, which queues the zero band and
 * then the dividers into the batch layer and flushes it at once. UV, texture and size all come
 * from the shared empty-panel sprite.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI.Stats
{
    public class ChartGrid : ISpriteUI, INamedData
    {
        private GraphSettings settings;

        public string Name => "ChartLine";
        private GameSprite Graphics => MainData.Panel_empty;
        public VectorRectangle UV => Graphics.UV;
        JALVOTRO.Drawing.TextureData ISpriteUI.Atlas => ((ISpriteUI)Graphics).Atlas;
        public IGameTexture Texture => Graphics.Texture;
        int ISpriteUI.Width => Graphics.Width;
        int ISpriteUI.Height => Graphics.Height;

        public ChartGrid(GraphSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// The margin matches the one ChartLine.GetSingle gives its line image, so the grid and the
        /// line are laid out in the same rectangle.
        /// </summary>
        public static IControl Get(GraphSettings settings, Color color)
        {
            var bar = new Image(ContentRectangle.Stretched, new ChartGrid(settings));
            bar.Margin_local = new PriraVio.Utility.FloatSpace(0, settings.gradient + settings.line_thickness);
            bar.Color = color;

            return bar;
        }

        /// <summary>
        /// Draw and Clear flush the queued quads straight away, so the grid is rendered before
        /// anything queued later. The effect seen on entry is then put back.
        /// </summary>
        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            var old_effect = layer.effect;

            DrawMiddle(layer, destination, color);
            DrawBack(layer, destination, color);

            layer.Draw();
            layer.Clear();

            layer.effect = old_effect;
        }

        public void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {
        }

        public void EndLoad(GameEngineData data)
        {
        }

        private void DrawBack(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color)
        {
            // A steps_vertical of zero or below falls back to steps. Large counts are divided by
            // ten while they stay above 1024 and divisible by ten, so 20000 becomes 2000 and then
            // 200.
            int steps = settings.steps_vertical <= 0 ? settings.steps : settings.steps_vertical;
            while (steps > 1024 && steps % 10 == 0) steps /= 10;

            // Each interior divider, i from 1 to steps - 1, gets one four-vertex quad; the outer
            // edges at 0 and steps get no divider.
            var vertecies = new VertexPositionColorTexture[(steps - 1) * 4];

            for (int i = 1; i < steps; i++)
            {
                // Each bar is centred on the fraction i/steps of the width. With width 400, steps
                // 4, thickness 2 and i = 1, it spans from x1 + 99 to x1 + 101.
                var bar_x1 = 1f / steps * i * destination.Width + destination.x1 - settings.line_thickness / 2f;
                var bar_x2 = bar_x1 + settings.line_thickness;
                float bar_y1 = destination.y1;
                float bar_y2 = destination.y2;

                int pos = (i - 1) * 4;
                // Dividers use the tint at half strength, and UVs come from the shared sprite.
                ChartLine.FillColors(vertecies, pos, color * 0.5f);
                ChartLine.FillUvs(vertecies, pos, UV);
                vertecies[pos].Position = new Vector3(bar_x1, bar_y1, 0);
                vertecies[pos + 1].Position = new Vector3(bar_x2, bar_y1, 0);
                vertecies[pos + 2].Position = new Vector3(bar_x1, bar_y2, 0);
                vertecies[pos + 3].Position = new Vector3(bar_x2, bar_y2, 0);
            }

            layer.Add(Texture.GetDrawTexture(GameEngine.Last), vertecies);
        }

        private void DrawMiddle(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color)
        {
            var max = settings.GetMax();
            var min = settings.GetMin();

            // The zero band is skipped whenever either bound is exactly zero.
            if (min == 0 || max == 0) return;

            var height = max - min;
            // Since height - max equals -min, this is the screen y of the value zero, raised by
            // the line thickness. With max 100, min -50 and Height 300, the offset is 300 / 150 *
            // 50 = 100, so the band spans y2 - 100 ± thickness.
            destination.y1 = destination.y2 - (destination.Height / height * (height - max)) - settings.line_thickness;
            destination.y2 = destination.y1 + settings.line_thickness * 2;

            MainData.Panel_empty.Draw(layer, destination, color, 1);
        }
    }
}
