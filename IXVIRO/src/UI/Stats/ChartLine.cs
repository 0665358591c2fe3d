/*
 * Draws a line chart of a GraphSettings series, with an optional shaded area, and shows a tooltip
 * and a vertical marker for the sample under the mouse. GetSingle stacks a black panel, a
 * ChartGrid behind, and an Image that holds the ChartLine. The panel's OnUpdate drives Update,
 * which reads the mouse, works out last_id, and opens, refreshes or closes the tooltip. Draw reads
 * the bounds once, queues fill, line and marker quads, and flushes the layer. Samples are plotted
 * in reverse, so get(steps) sits at the left edge and get(0) at the right. The static helpers fill
 * four-vertex quads ordered top-left, top-right, bottom-left, bottom-right, and ChartGrid uses
 * them as well.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.UI.Stats
{
    public class ChartLine : ISpriteUI, INamedData
    {
        private bool fill;
        private GraphSettings settings;

        /// <summary>
        /// Holds the open tooltip, or null after the mouse leaves; Draw draws the marker only while
        /// this tooltip is attached to a UI.
        /// </summary>
        private TooltipPreset tooltip;
        /// <summary>
        /// Holds the sample index under the mouse. Update writes it and DrawInteract reads it to
        /// place the marker.
        /// </summary>
        private int last_id;

        public string Name => "ChartLine";
        private GameSprite Graphics => MainData.Panel_empty;
        public VectorRectangle UV => Graphics.UV;
        JALVOTRO.Drawing.TextureData ISpriteUI.Atlas => ((ISpriteUI)Graphics).Atlas;
        public IGameTexture Texture => Graphics.Texture;
        int ISpriteUI.Width => Graphics.Width;
        int ISpriteUI.Height => Graphics.Height;

        public ChartLine(GraphSettings settings, bool fill)
        {
            this.settings = settings;
            this.fill = fill;
        }

        /// <summary>
        /// When the control has no UI or the mouse is over another control, any open tooltip is
        /// closed with its animation and dropped.
        /// </summary>
        private void Update(IControl main_control)
        {
            if (main_control.Ui == null || main_control.Ui.Mouse.Control != main_control)
            {
                if (tooltip != null)
                {
                    tooltip.Main_control.CloseWithAnimation(true);
                    tooltip = null;
                }

                return;
            }

            var mouse_pos = main_control.Ui.Mouse.Position;
            var rect = main_control.GetRectangleGlobal().global;

            // The mouse's fraction across the control is rounded to the nearest sample and counted
            // from the right. With steps 10 and rel_x 0.34, (int)3.9 = 3, so last_id is 7, which
            // matches the reversed plotting in Draw.
            var rel_x = (mouse_pos.X - rect.x) / rect.width;
            last_id = settings.steps - (int)(rel_x * settings.steps + 0.5f);

            GetTooltip(main_control);
            if (tooltip == null) return;

            // A caller-supplied update_tooltip hook fills the tooltip; without one, the header
            // just shows the raw sample value.
            if (settings.update_tooltip != null)
                settings.update_tooltip(tooltip, settings, last_id);
            else
                tooltip.Header.Text = settings.get(last_id).ToString();
            tooltip.UpdateContent();

            // The tooltip is placed below the middle of the chart control.
            ControlPlacement.MoveBellowMiddleControl(main_control, tooltip.Main_control);
        }

        public static IControl GetSingle(GraphSettings settings, bool fill, Color color)
        {
            // Children are drawn in transfer order, so the grid at 15% white lies under the line
            // image.
            var bar = new Panel(ContentRectangle.Stretched, MainData.Panel_button_black);

            var panel = new ControlCollection(ContentRectangle.Stretched);
            bar.TransferContent(panel);
            panel.Transfer(ChartGrid.Get(settings, Color.White * 0.15f));

            ChartLine _chart = new ChartLine(settings, fill);
            var chart = new Image(ContentRectangle.Stretched, _chart);
            // Uses the same margin as ChartGrid.Get so the line lines up with the grid.
            chart.Margin_local = new PriraVio.Utility.FloatSpace(0, settings.gradient + settings.line_thickness);
            chart.Color = color;
            panel.Transfer(chart);

            // The closure holds both the panel and the chart, so Update runs whenever the panel
            // raises OnUpdate.
            bar.OnUpdate += () => _chart.Update(bar);

            return bar;
        }

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            var old_effect = layer.effect;

            var max = settings.GetMax();
            var min = settings.GetMin();

            // The shaded area is queued before the line so the line sits on top.
            if(fill)
                DrawFill(layer, destination, color, max, min);

            DrawLine(layer, destination, color, zoom, max, min);

            // The marker is drawn in the main label colour, not the tint, and only while the
            // tooltip is attached to a UI.
            if (tooltip != null && tooltip.Main_control.Ui != null)
                DrawInteract(layer, destination, LabelPresets.Color_main, zoom, max, min);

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

        private void GetTooltip(IControl parent)
        {
            // An attached tooltip is reused. Otherwise a new one is created and attached to the
            // parent control.
            if (tooltip != null && tooltip.Main_control.Ui != null) return;
            tooltip = TooltipPreset.Get("test", GameEngine.Last, false);
            tooltip.AddToControlAutoVertical(parent);
        }

        /// <summary>
        /// Each step gets a quad between the curve and the screen y of zero. A step whose values
        /// change sign is split at the interpolated zero crossing into two pieces.
        /// </summary>
        private void DrawFill(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float max, float min)
        {
            var vertecies = new VertexPositionColorTexture[4];
            FillUvs(vertecies, 0);

            var height = max - min;
            // max_abs scales brightness by the magnitude of each value.
            var max_abs = Math.Max(max, Math.Abs(min));

            for (int i = 0; i < settings.steps; i++)
            {
                var x1 = 1f / settings.steps * i;
                var x2 = 1f / settings.steps * (i + 1);

                var y1_v = settings.get(settings.steps - i);
                var y2_v = settings.get(settings.steps - 1 - i);

                var y1 = destination.y2 - (destination.Height / height * (y1_v - min));
                var y2 = destination.y2 - (destination.Height / height * (y2_v - min));

                // Brightness is 0.4, plus up to 0.3 for magnitude, plus up to 0.3 for distance to
                // the right. With max_abs 100, a value of 50 and x1 0.5, the factor is 0.4 + 0.15
                // + 0.15 = 0.7.
                Color color_1 = color * (0.4f + 0.3f / max_abs * Math.Abs(y1_v) + x1 * 0.3f);
                Color color_2 = color * (0.4f + 0.3f / max_abs * Math.Abs(y2_v) + x2 * 0.3f);
                Color color_bottom = color * (0.4f + x1 * 0.3f);

                x1 = x1 * destination.Width + destination.x1;
                x2 = x2 * destination.Width + destination.x1;
                // base_y is the screen y of the value zero.
                var base_y = destination.y2 - destination.Height / height * (-min);
                // For values at or above zero, the top row follows the curve and the bottom row
                // lies on the zero line.
                if (y1_v >= 0 && y2_v >= 0)
                {
                    vertecies[0].Position = new Vector3(x1, y1, 0);
                    vertecies[1].Position = new Vector3(x2, y2, 0);
                    vertecies[2].Position = new Vector3(x1, base_y, 0);
                    vertecies[3].Position = new Vector3(x2, base_y, 0);
                    vertecies[0].Color = color_1;
                    vertecies[1].Color = color_2;
                    vertecies[2].Color = color_bottom;
                    vertecies[3].Color = color_bottom;
                }
                else if (y1_v <= 0 && y2_v <= 0)
                {
                    // For values at or below zero, the curve lies under the zero line, so the zero
                    // line becomes the top row.
                    vertecies[0].Position = new Vector3(x1, base_y, 0);
                    vertecies[1].Position = new Vector3(x2, base_y, 0);
                    vertecies[2].Position = new Vector3(x1, y1, 0);
                    vertecies[3].Position = new Vector3(x2, y2, 0);
                    vertecies[0].Color = color_bottom;
                    vertecies[1].Color = color_bottom;
                    vertecies[2].Color = color_1;
                    vertecies[3].Color = color_2;
                }
                else if (y1_v <= 0 && y2_v >= 0)
                {
                    // This is the x where the straight segment reaches zero. With x2 - x1 = 10,
                    // y1_v = -20 and y2_v = 60, spread = 10 / 80 * 20 = 2.5.
                    var spread = (x2 - x1) / (y2_v - y1_v) * -y1_v;
                    var split = spread + x1;
                    vertecies[0].Position = new Vector3(split, base_y, 0);
                    vertecies[1].Position = new Vector3(x1, y1, 0);
                    vertecies[2].Position = new Vector3(split, base_y, 0);
                    vertecies[3].Position = new Vector3(x1, base_y, 0);
                    vertecies[0].Color = color_bottom;
                    vertecies[1].Color = color_bottom;
                    vertecies[2].Color = color_1;
                    vertecies[3].Color = color_2;

                    // The first piece is queued here; the second is queued by the Add after the
                    // branches.
                    layer.Add(Texture.GetDrawTexture(GameEngine.Last), vertecies);

                    vertecies[0].Position = new Vector3(split, base_y, 0);
                    vertecies[1].Position = new Vector3(x2, y2, 0);
                    vertecies[2].Position = new Vector3(split, base_y, 0);
                    vertecies[3].Position = new Vector3(x2, base_y, 0);
                    vertecies[0].Color = color_1;
                    vertecies[1].Color = color_2;
                    vertecies[2].Color = color_bottom;
                    vertecies[3].Color = color_bottom;
                }
                else if (y1_v >= 0 && y2_v <= 0)
                {
                    var spread = (x2 - x1) / (y1_v - y2_v) * y1_v;
                    var split = spread + x1;
                    vertecies[0].Position = new Vector3(x1, y1, 0);
                    vertecies[1].Position = new Vector3(split, base_y, 0);
                    vertecies[2].Position = new Vector3(x1, base_y, 0);
                    vertecies[3].Position = new Vector3(split, base_y, 0);
                    vertecies[0].Color = color_1;
                    vertecies[1].Color = color_2;
                    vertecies[2].Color = color_bottom;
                    vertecies[3].Color = color_bottom;

                    layer.Add(Texture.GetDrawTexture(GameEngine.Last), vertecies);

                    vertecies[0].Position = new Vector3(split, base_y, 0);
                    vertecies[1].Position = new Vector3(x2, base_y, 0);
                    vertecies[2].Position = new Vector3(split, base_y, 0);
                    vertecies[3].Position = new Vector3(x2, y2, 0);
                    vertecies[0].Color = color_bottom;
                    vertecies[1].Color = color_bottom;
                    vertecies[2].Color = color_1;
                    vertecies[3].Color = color_2;
                }

                // Each step is queued here once, or a second time when its sign changed.
                layer.Add(Texture.GetDrawTexture(GameEngine.Last), vertecies);
            }
        }

        /// <summary>
        /// Builds three quads: a solid bar 2 × thickness wide over the full height, and a band on
        /// each side that fades out to transparent.
        /// </summary>
        private void DrawInteract(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom, float max, float min)
        {
            var vertecies = new VertexPositionColorTexture[12];
            FillUvs(vertecies, 0);
            FillUvs(vertecies, 4);
            FillUvs(vertecies, 8);

            var thickness = settings.line_thickness * zoom;
            var gradient = settings.gradient * zoom;

            // This undoes the mapping in Update: last_id 7 of 10 steps lands at 3/10 of the width.
            var x = destination.Width / settings.steps * (settings.steps - last_id) + destination.x1;

            FillFadeColors(vertecies, 0, color * 0.25f, color * 0.25f, color, color);
            FillFadeColors(vertecies, 4, color * 0.25f, color, Color.Transparent, Color.Transparent);
            FillFadeColors(vertecies, 8, Color.Transparent, Color.Transparent, color * 0.25f, color);

            vertecies[0].Position = new Vector3(x - thickness, destination.y1, 0);
            vertecies[1].Position = new Vector3(x + thickness, destination.y1, 0);
            vertecies[2].Position = new Vector3(x - thickness, destination.y2, 0);
            vertecies[3].Position = new Vector3(x + thickness, destination.y2, 0);

            vertecies[6].Position = new Vector3(x - thickness - gradient, destination.y1, 0);
            vertecies[4].Position = new Vector3(x - thickness, destination.y1, 0);
            vertecies[7].Position = new Vector3(x - thickness - gradient, destination.y2, 0);
            vertecies[5].Position = new Vector3(x - thickness, destination.y2, 0);

            vertecies[10].Position = new Vector3(x + thickness, destination.y1, 0);
            vertecies[8].Position = new Vector3(x + thickness + gradient, destination.y1, 0);
            vertecies[11].Position = new Vector3(x + thickness, destination.y2, 0);
            vertecies[9].Position = new Vector3(x + thickness + gradient, destination.y2, 0);

            layer.Add(Texture.GetDrawTexture(GameEngine.Last), vertecies);
        }

        /// <summary>
        /// Each step draws a body quad of width thickness along one side of the segment. Glow bands
        /// of width gradient run along its other side and beyond the far edge of the body, each
        /// fading to transparent at its outer edge.
        /// </summary>
        private void DrawLine(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom, float max, float min)
        {
            var vertecies = new VertexPositionColorTexture[12];
            FillUvs(vertecies, 0);
            FillUvs(vertecies, 4);
            FillUvs(vertecies, 8);

            var thickness = settings.line_thickness * zoom;
            var gradient = settings.gradient * zoom;

            // t_prev is the offset direction at the left end of the current segment, and it starts
            // as (0, 1).
            Vector3 t_prev = new Vector3(0, 1, 0);
            var height = max - min;
            for (int i = 0; i < settings.steps; i++)
            {
                var x1 = destination.Width / settings.steps * i + destination.x1;
                var x2 = destination.Width / settings.steps * (i + 1) + destination.x1;

                // y1 and y2 are the left and right samples of this step, mapped from [min, max]
                // onto the rectangle's height.
                var y1 = destination.y2 - (destination.Height / height * (settings.get(settings.steps - i) - min));
                var y2 = destination.y2 - (destination.Height / height * (settings.get(settings.steps - 1 - i) - min));

                // y_prev is the sample to the right of x2, used to find the next segment's
                // direction; the last step reuses y1.
                var y_prev = i < settings.steps - 1 ? destination.y2 - (destination.Height / height * (settings.get(settings.steps - 2 - i) - min)) : y1;

                Color color_begin = color;
                Color color_end = color;
                // Each end is coloured by the sign of its own sample and keeps the alpha of the
                // tint.
                if (settings.get(settings.steps - 1 - i) < 0) color_begin = LabelPresets.Color_negative * (color.A / 255f);
                else color_begin = LabelPresets.Color_positive * (color.A / 255f);
                if (settings.get(settings.steps - i) < 0) color_end = LabelPresets.Color_negative * (color.A / 255f);
                else color_end = LabelPresets.Color_positive * (color.A / 255f);

                // The left column takes the left sample's colour and the right column takes the
                // right sample's colour.
                FillFadeColors(vertecies, 0, color_end, color_begin);
                FillFadeColors(vertecies, 4, Color.Transparent, Color.Transparent, color_end, color_begin);
                FillFadeColors(vertecies, 8, color_end, color_begin, Color.Transparent, Color.Transparent);

                // Rotating the unit direction (dx, dy) to (-dy, dx) gives the segment's normal.
                Vector3 t_current = new Vector3(x2 - x1, y2 - y1, 0);
                t_current.Normalize();
                t_current = new Vector3(-t_current.Y, t_current.X, 0);
                Vector3 t_next = new Vector3(x2 - x1, y_prev - y2, 0);
                t_next.Normalize();
                t_next = new Vector3(-t_next.Y, t_next.X, 0);

                // The normalised sum of this normal and the next one is used at x2. It becomes
                // t_prev for the next segment, so neighbouring segments share the same edge points
                // at the joint.
                t_current = GetCornerVector(t_current, t_next);

                // Vertices 0-3 form the body, 4-7 the glow on the side opposite the body, and 8-11
                // the glow beyond the body's outer edge.
                vertecies[0].Position = new Vector3(x1, y1, 0);
                vertecies[1].Position = new Vector3(x2, y2, 0);
                vertecies[2].Position = new Vector3(x1, y1, 0) + t_prev * thickness;
                vertecies[3].Position = new Vector3(x2, y2, 0) + t_current * thickness;
                vertecies[4].Position = new Vector3(x1, y1, 0) - t_prev * gradient;
                vertecies[5].Position = new Vector3(x2, y2, 0) - t_current * gradient;

                vertecies[6].Position = new Vector3(x1, y1, 0);
                vertecies[7].Position = new Vector3(x2, y2, 0);
                vertecies[8].Position = new Vector3(x1, y1, 0) + t_prev * thickness;
                vertecies[9].Position = new Vector3(x2, y2, 0) + t_current * thickness;
                vertecies[10].Position = new Vector3(x1, y1, 0) + t_prev * (thickness + gradient);
                vertecies[11].Position = new Vector3(x2, y2, 0) + t_current * (thickness + gradient);

                t_prev = t_current;

                layer.Add(Texture.GetDrawTexture(GameEngine.Last), vertecies);
            }
        }

        /// <summary>
        /// The normalised sum of two unit normals points along the bisector of the corner between
        /// them.
        /// </summary>
        private Vector3 GetCornerVector(Vector3 a, Vector3 b)
        {
            var t = Vector3.Normalize(a + b);

            return t;
        }

        private void FillUvs(VertexPositionColorTexture[] vertices, int pos)
        {
            FillUvs(vertices, pos, UV);
        }

        /// <summary>
        /// Writes the sprite's UV corners in the shared quad order: pos top-left, pos+1 top-right,
        /// pos+2 bottom-left, pos+3 bottom-right.
        /// </summary>
        public static void FillUvs(VertexPositionColorTexture[] vertices, int pos, VectorRectangle UV)
        {
            vertices[pos].TextureCoordinate = new Vector2(UV.x1, UV.y1);
            vertices[pos + 1].TextureCoordinate = new Vector2(UV.x2, UV.y1);
            vertices[pos + 2].TextureCoordinate = new Vector2(UV.x1, UV.y2);
            vertices[pos + 3].TextureCoordinate = new Vector2(UV.x2, UV.y2);
        }

        /// <summary>
        /// Gives all four vertices of the quad at pos one colour.
        /// </summary>
        public static void FillColors(VertexPositionColorTexture[] vertices, int pos, Color color)
        {
            ref var t_1 = ref vertices[pos];
            ref var t_2 = ref vertices[pos + 1];
            ref var b_1 = ref vertices[pos + 2];
            ref var b_2 = ref vertices[pos + 3];

            t_1.Color = t_2.Color = b_1.Color = b_2.Color = color;
        }

        /// <summary>
        /// Colours the left column (pos and pos+2) with color_a and the right column (pos+1 and
        /// pos+3) with color_b, giving a horizontal fade.
        /// </summary>
        public static void FillFadeColors(VertexPositionColorTexture[] vertices, int pos, Color color_a, Color color_b)
        {
            ref var a_t = ref vertices[pos];
            ref var a_b = ref vertices[pos + 2];
            a_t.Color = a_b.Color = color_a;

            ref var a_c = ref vertices[pos + 1];
            ref var a_o = ref vertices[pos + 3];
            a_c.Color = a_o.Color = color_b;
        }

        /// <summary>
        /// Sets the four corners in quad order, from top-left to bottom-right.
        /// </summary>
        public static void FillFadeColors(VertexPositionColorTexture[] vertices, int pos, Color color_a, Color color_b, Color color_c, Color color_d)
        {
            vertices[pos].Color = color_a;
            vertices[pos + 1].Color = color_b;
            vertices[pos + 2].Color = color_c;
            vertices[pos + 3].Color = color_d;
        }

        /// <summary>
        /// Colours the top row (pos and pos+1) and the bottom row (pos+2 and pos+3), giving a
        /// vertical fade.
        /// </summary>
        public static void FillColors(VertexPositionColorTexture[] vertices, int pos, Color color_top, Color color_bottom)
        {
            ref var t_1 = ref vertices[pos];
            ref var t_2 = ref vertices[pos + 1];
            t_1.Color = t_2.Color = color_top;

            ref var b_1 = ref vertices[pos + 2];
            ref var b_2 = ref vertices[pos + 3];
            b_1.Color = b_2.Color = color_bottom;
        }
    }
}
