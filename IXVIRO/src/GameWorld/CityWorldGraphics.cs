/*
 * Draws cities on the world map as height-placed sprites, text labels and stat lines, and records
 * hit rectangles so the pointer can pick them. Each public Draw overload turns a
 * longitude/latitude location plus a longitude offset into Mercator map coordinates and terrain
 * height. It then hands that position to the private helpers in a fixed order. Every helper scales
 * and fades its output by layers.Zoom and returns early past its own zoom cutoff. The dot and name
 * helpers push entries into layers.Collisions, dots on layer 1 and names on layer -1. InSnow picks
 * an alternate tint for cities in snowy latitudes.
 */
using System;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Engine;
using PriraVio.Utility;
using VPCT = Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture;

namespace IXVIRO.GameWorld
{
    public static class CityWorldGraphics
    {
        /// <summary>
        /// Returns whether a city counts as snowy. The height and longitude-wave factors stay
        /// positive for non-negative heights, and the result is only tested against zero. So the
        /// outcome mostly hinges on posY &lt; 0.22 * snow_coverage. With snow_coverage 1, that
        /// means latitudes above 90 - 0.22 * 180 = 50.4 degrees north, and southern latitudes never
        /// qualify.
        /// </summary>
        public static bool InSnow(DVector location, float height, float snow_coverage)
        {
            // Maps longitude -180..180 to 0..1; for example, longitude 0 gives 0.5.
            float posX = (float)(location.X + 180m) / 360f;
            // Maps latitude to 0 at the north pole and 1 at the south pole; for example, latitude
            // 90 gives 0 and latitude -90 gives 1.
            float posY = (float)(-location.Y + 90m) / 180f;
            return Math.Clamp(
                (float)Math.Pow(
                    Math.Max(0.22f * snow_coverage - posY, 0f)
                        * (1f
                            + (float)Math.Max(Math.Sin(Math.Min(((posX + 0.2f) % 1f) * 3.14f * 4f, 3.14f)), 0d) * 0.7f
                            + (float)Math.Max(Math.Sin(Math.Min(((posX + 0.5f) % 1f) * 3.14f * 4f, 3.14f)), 0d) * 0.5f
                            + (float)Math.Max(Math.Sin(Math.Min(((posX + 0.8f) % 1f) * 3.14f * 4f, 3.14f)), 0d) * 0.6f
                            + (float)Math.Max(Math.Sin(Math.Min(((posX + 0.6f) % 1f) * 3.14f * 4f, 3.14f)), 0d) * -0.15f
                            ) * (30f * (height / 255f * 0.5f + 0.5f))
                    , 3f + snow_coverage * 3f)
                , 0f, 1f) > 0f;
        }

        /// <summary>
        /// The offset is added to the longitude in degrees before projection, so the same city can
        /// be drawn at a shifted map position. Dot, name and bottom info are drawn in that order,
        /// and the inverted-name shift below is applied only after the dot has used the unshifted
        /// position.
        /// </summary>
        public static void Draw(CityUser city, int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            // Draw city
            Coordinates coordinates = new Coordinates((float)city.Location.Y, (float)city.Location.X + offset);
            // X comes from longitude and Y from the Mercator projection of latitude, the same map
            // space that the discover, dot and name helpers offset from.
            Vector2 position = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
            float height = WorldMap.GetHeight(city.City.Height);

            // Hover is evaluated once and shared, so the dot, name and bottom info all highlight
            // together.
            bool hover = city.Hover(layers.Scene);
            // When a WorldEditAction is active on a tab other than 0, collision is false, and
            // neither the dot nor the name registers a hit rectangle.
            bool collision = layers.Scene.Action is not WorldEditAction action || action.Tab == 0;

            // Snowy cities get a fixed teal tint instead of the main label color; DrawDot and
            // DrawName may still override it depending on the map view.
            Color color = InSnow(city.Location, city.City.Height, layers.Scene.Map.Snow_coverage) ? new Color(60, 184, 189) : LabelPresets.Color_main;

            // Draw city discover
            if (city.Timer > 0)
                DrawDiscover(city, height, position, layers, engine);

            // Draw city dot
            DrawDot(hover, city, collision, height, position, color, layers, engine);

            // Draw city name
            if (city.City.Draw_inverted)
            {
                // Draw_inverted cities move the name and bottom info by a fixed map offset. Below
                // zoom 5 the offset shrinks linearly; at zoom 2.5 it becomes (0.05, 0.125).
                Vector2 shadow = new Vector2(0.1f, 0.25f);
                if (layers.Zoom < 5f)
                    shadow = shadow * layers.Zoom / 5f;
                position += shadow;
            }
            DrawName(hover, city, collision, height, position, color, layers, engine);

            // Bottom info (level, fulfilment, hub) is hidden while editing the world.
            if (layers.Scene.Action is not WorldEditAction)
                DrawBottomInfo(hover, city, height, position, color, layers, engine);
        }

        /// <summary>
        /// Draws a discovery countdown ring under the city. A full ring of 30 wedge quads in
        /// Color_negative is drawn first. Then a slightly smaller black ring is laid on top,
        /// covering only the fraction given by progress, so it sweeps around as Timer grows toward
        /// Discover_timer_city.
        /// </summary>
        private static void DrawDiscover(CityUser city, float height, Vector2 offset, ThreadDrawLayer layers, GameEngine engine)
        {
            DrawSpriteCollection<VPCT, DrawTexture> draw = layers.CitiesBellow();

            // The white settings panel's texture supplies the ring's texels: its UV rectangle with
            // the horizontal inner borders cut off.
            GamePanel panel = MainData.Panel_settings_white as GamePanel;
            VPCT[] vertices = new VPCT[4];

            // Inner.x1 and Inner.x2 are scaled by the texture's texel width and added to UV.x1,
            // turning the panel's inner column bounds into texture coordinates.
            float steps = panel.Texture.Texel.X;
            vertices[0].TextureCoordinate = new Vector2(panel.UV.x1 + panel.Inner.x1 * steps, panel.UV.y1);
            vertices[1].TextureCoordinate = new Vector2(panel.UV.x1 + panel.Inner.x2 * steps, panel.UV.y1);
            vertices[2].TextureCoordinate = new Vector2(panel.UV.x1 + panel.Inner.x1 * steps, panel.UV.y2);
            vertices[3].TextureCoordinate = new Vector2(panel.UV.x1 + panel.Inner.x2 * steps, panel.UV.y2);

            // Progress is capped at 1. For example, Timer 30 with a 60 limit gives 0.5, so the red
            // ring's brightness factor is 0.5 + 0.25 = 0.75.
            float progress = Math.Min((float)city.Timer / MainData.Defaults.Discover_timer_city, 1f);
            vertices[0].Color = LabelPresets.Color_negative * (0.5f + progress * 0.5f);
            vertices[1].Color = LabelPresets.Color_negative * (0.5f + progress * 0.5f);
            vertices[2].Color = LabelPresets.Color_negative * (0.5f + progress * 0.5f);
            vertices[3].Color = LabelPresets.Color_negative * (0.5f + progress * 0.5f);

            // The radius is 1% of zoom with a floor of 0.2. It then ramps in over the first 10% of
            // progress and gains progress * 0.1. For example, zoom 50 and progress 0.05 give 0.5 *
            // 0.25 + 0.005 = 0.13.
            float size = layers.Zoom * 0.01f;
            if (size < 0.2f) size = 0.2f;
            size = size * Math.Min(progress * progress * 100f, 1f) + progress * 0.1f;
            // Below zoom 8 the ring shrinks linearly with zoom, matching how the dot and labels
            // shrink when zoomed far out.
            if (layers.Zoom < 8f) size = size * layers.Zoom / 8f;

            // Thirty segments, each covering 12 degrees of the circle.
            int count = 30;
            for (int i = 0; i < count; i++)
            {
                // The same four vertices are rewritten for each segment before being added, so
                // only positions change between quads while UVs and colors stay fixed.
                MorphAround(vertices, (float)i / count, (float)(i + 1) / count, height, offset, size);
                draw.Add(panel.Texture.GetDrawTexture(engine), vertices);
            }

            // The second pass is a black ring at 90% radius whose opacity rises from 0.2 to 0.8
            // with progress.
            size *= 0.9f;
            vertices[0].Color = Color.Black * (0.2f + progress * 0.6f);
            vertices[1].Color = Color.Black * (0.2f + progress * 0.6f);
            vertices[2].Color = Color.Black * (0.2f + progress * 0.6f);
            vertices[3].Color = Color.Black * (0.2f + progress * 0.6f);
            for (int i = 0; i < count; i++)
            {
                float from = (float)i / count;
                float to = (float)(i + 1) / count;
                // The segment that would pass progress is clamped to end exactly at progress, and
                // the loop stops. For example, with progress 0.5, segments 0 to 14 cover half the
                // circle, and segment 15 is clamped to from = to = 0.5. At progress 1 every
                // segment is drawn, because to never exceeds 1.
                if (to > progress)
                {
                    to = progress;

                    MorphAround(vertices, from, to, height, offset, size);
                    draw.Add(panel.Texture.GetDrawTexture(engine), vertices);
                    break;
                }

                MorphAround(vertices, from, to, height, offset, size);
                draw.Add(panel.Texture.GetDrawTexture(engine), vertices);
            }
        }
        /// <summary>
        /// Builds one wedge quad between two turn fractions. Vertices 0 and 1 lie on the outer
        /// radius, lifted 0.1 above the terrain height. Vertices 2 and 3 lie at 10% of the radius
        /// at the terrain height, so each quad spans from near the center to the rim.
        /// </summary>
        private static void MorphAround(VPCT[] vertices, float from, float to, float height, Vector2 offset, float size)
        {
            Vector2 coords = GetAngled(from) * size;
            vertices[0].Position = new Vector3(offset.X + coords.X, offset.Y + coords.Y, height + 0.1f);
            vertices[2].Position = new Vector3(offset.X + coords.X * 0.1f, offset.Y + coords.Y * 0.1f, height);
            coords = GetAngled(to) * size;
            vertices[1].Position = new Vector3(offset.X + coords.X, offset.Y + coords.Y, height + 0.1f);
            vertices[3].Position = new Vector3(offset.X + coords.X * 0.1f, offset.Y + coords.Y * 0.1f, height);
        }
        /// <summary>
        /// Converts a fraction of a full turn to a direction. The fraction is scaled to degrees and
        /// shifted by 221 degrees. Returning (cos - sin, sin + cos) rotates that direction a
        /// further 45 degrees and lengthens it by √2. So fraction 0 points at 266 degrees, and the
        /// ring radius is √2 times size.
        /// </summary>
        private static Vector2 GetAngled(float angle)
        {
            angle = MathHelper.ToRadians(angle * 360f + 221f);
            float x = (float)Math.Cos(angle);
            float y = (float)Math.Sin(angle);
            return new(x - y, y + x);
        }

        /// <summary>
        /// Draws the city icon and registers its hit rectangle. Nothing is drawn above zoom 150.
        /// </summary>
        private static void DrawDot(bool hover, CityUser city, bool collision, float height, Vector2 offset, Color color, ThreadDrawLayer layers, GameEngine engine)
        {
            if (layers.Zoom > 150)
                return;

            DrawSpriteCollection<VPCT, DrawTexture> draw = layers.Cities();

            // Capitals get 0.15 and other cities 0.08; non-important cities are reduced to 80%.
            // For example, a non-important city at zoom 2 gets 0.08 * 0.8 * 2 / 5 = 0.0256.
            float size = city.City.Capital ? 0.15f : 0.08f;
            if (!city.Important)
                size *= 0.8f;
            if (layers.Zoom < 5)
                size = size * layers.Zoom / 5f;

            // Set color by view
            if (layers.Scene.Map.view == 1)
            {
                // ushort.MaxValue means no dominating company; otherwise Dominated indexes
                // Session.Companies. Cities held by other companies are dimmed by the map's
                // competitors factor.
                if (city.Trust.Dominated != ushort.MaxValue)
                {
                    color = layers.Scene.Session.Companies[city.Trust.Dominated].Color_main;
                    if (city.Trust.Dominated != layers.Scene.Session.Player)
                        color *= layers.Scene.Map.competitors;
                }
                else
                    color *= 0.5f;
            }
            else if (city.Hubs.Count > 0)
            {
                // Outside view 1, a city holding the player's hub is tinted negative when the hub
                // is full and positive otherwise.
                Hub hub = city.GetHub(layers.Scene.Session.Player);
                if (hub != null)
                    color = hub.Full() ? LabelPresets.Color_negative * 0.85f : LabelPresets.Color_positive * 0.85f;
            }
            if (!hover)
                color *= 0.85f;

            // Sprite diverges from name
            if (layers.Zoom > 15)
            {
                // Above zoom 15 the icon fades slowly while growing quickly, so it separates from
                // the fading name. At zoom 35 the color is multiplied by 0.9 and the size by 2.
                color *= 1f - ((layers.Zoom - 15f) / 200f);
                size *= 1f + ((layers.Zoom - 15f) / 20f);
            }

            // Draw
            VectorRectangle rect = new VectorRectangle(size);
            rect.Offset(offset.X, offset.Y);
            // Important cities use the plane icon and others the ship icon; capitals always use
            // the train icon.
            JALVOTRO.Engine.GameSprite sprite = city.Important ? MainData.Icon_plane_b.Upscale : MainData.Icon_ship_b.Upscale;
            if (city.City.Capital)
                sprite = MainData.Icon_train_b.Upscale;
            if (hover)
            {
                // An expanded black copy drawn at terrain height acts as a shadow. The colored
                // icon and the cogwheel are lifted by small height steps so they stack above it,
                // and hover raises both the lift and the shadow opacity.
                sprite.DrawHeight(draw, rect.Copy().Expand(0.5f * size), Color.Black * 0.75f, height);
                sprite.DrawHeight(draw, rect, color, height + 0.02f);
                if (city.Hubs.Count > 0)
                {
                    MainData.Icon_cogwheel.Upscale.DrawHeight(draw, rect, Color.Black * 0.5f, height + 0.02f);
                    MainData.Icon_cogwheel.Upscale.DrawHeight(draw, rect, color, height + 0.04f);
                }
            }
            else
            {
                sprite.DrawHeight(draw, rect.Copy().Expand(0.5f * size), Color.Black * 0.25f, height);
                sprite.DrawHeight(draw, rect, color, height);
                if (city.Hubs.Count > 0)
                {
                    MainData.Icon_cogwheel.Upscale.DrawHeight(draw, rect, Color.Black * 0.5f, height);
                    MainData.Icon_cogwheel.Upscale.DrawHeight(draw, rect, color, height + 0.02f);
                }
            }
            // The icon is still drawn when collision is false; only hit registration is skipped.
            if (!collision)
                return;

            // Gather GUI collisions
            rect = new VectorRectangle(size);
            // The hit rectangle is centered on the 3D point projected to the screen and mapped
            // back with ToWorld2D, not on the raw map offset. The camera point takes height as its
            // second component and the map Y as its third.
            Vector2 center = layers.Camera.ToScreen2D(new Vector3(offset.X, height, offset.Y));
            center = layers.Camera.ToWorld2D(center);
            rect.Offset(center.X, center.Y);
            // Expand changes the rectangle in place. A hovered city grows by 0.05 before the
            // common 0.1, which makes it slightly easier to keep hovering.
            if (hover) rect.Expand(0.05f);

            // Dots register on layer 1 and names on layer -1.
            layers.Collisions.GetNext().Set(city, rect.Expand(0.1f), 1);
        }
        /// <summary>
        /// Draws the city name with inline icon tags and registers its hit rectangle. Nothing is
        /// drawn above zoom 25.
        /// </summary>
        private static void DrawName(bool hover, CityUser city, bool collision, float height, Vector2 offset, Color color, ThreadDrawLayer layers, GameEngine engine)
        {
            if (layers.Zoom > 25f)
                return;

            DrawSpriteCollection<VPCT, DrawTexture> draw = layers.Text();
            FreeFontSystem font = MainData.Font_world_text.Get(engine);

            // While copying a route or creating a road, names are dimmed and register no hit
            // rectangle, leaving only dots clickable.
            bool add_collides = true;
            if (layers.Scene.Selection.IsSelected(city))
                color = Color.Lerp(color, LabelPresets.Color_positive, 0.5f);
            float size = city.City.Capital ? 0.002f : 0.0015f;
            if (!city.Important)
                size *= 0.8f;
            if (layers.Zoom < 5)
                size = size * layers.Zoom / 5f;

            string text = city.Name;

            // Set color by view
            if (layers.Scene.Action is CopyRouteAction or CreateNewRoadAction)
            {
                color *= 0.5f;
                add_collides = false;
            }
            else if (layers.Scene.Map.view == 1)
            {
                if (city.Trust.Dominated != ushort.MaxValue)
                {
                    color = layers.Scene.Session.Companies[city.Trust.Dominated].Color_main;
                    if (city.Trust.Dominated != layers.Scene.Session.Player)
                        color *= layers.Scene.Map.competitors;
                }
                else
                    color *= 0.5f;
                // View 1 prefixes the name with a country icon tag built from the country's ISO
                // 3166-1 code.
                text = $"<!cicon_{city.City.GetCountry(layers.Scene).ISO3166_1}:48>" + text;
            }
            else if (layers.Scene.Map.view > 0)
                color *= 0.5f;
            // The unhovered dimming applies only when no view or selection rule has already
            // changed the color.
            if (!hover && color == LabelPresets.Color_main)
                color *= 0.85f;

            // Add important
            offset.Y -= 133.333333f * size;
            // Important names fade from zoom 15 to 25; others fade from zoom 8 to 14 and are also
            // reduced to 80%. Multiplying a Color scales alpha too, and names with alpha of 10 or
            // below are skipped. For example, a non-important name at zoom 11 has its color
            // multiplied by 0.5 * 0.8 = 0.4.
            if (city.Important)
            {
                if (layers.Zoom > 15) color *= 1f - ((layers.Zoom - 15f) / 10f);
                if (color.A <= 10) return;
            }
            else
            {
                if (layers.Zoom > 8) color *= 1f - ((layers.Zoom - 8f) / 6f);
                color *= 0.8f;
                if (color.A <= 10) return;
            }

            // Add company controlled
            if((layers.Scene.Map.view == 1 || layers.Scene.Info_mode) && city.Trust.Dominated != ushort.MaxValue)
            {
                // The name carries a tag for the dominating company. If the first hub belongs to a
                // different company, an error icon and that company's tag follow. Undominated
                // capitals get a country icon instead.
                text += $"<!cc_{city.Trust.Dominated}:128>";
                if (city.Hubs.Count > 0 && city.Hubs[0].Company != city.Trust.Dominated)
                    text += $"<!cicon_error_x2:128><!cc_{city.Hubs[0].Company}:128>";
            } 
            else if (city.City.Capital)
                text += $"<!cicon_country_x2:48>";

            // Draw
            if (hover)
            {
                // Draw seaport icon
                if (city.Sea != null)
                {
                    // Icon placement scales with font size. At size 0.0015 the port icon is 0.09
                    // wide and sits 0.06 left of and 0.036 below the name position.
                    VectorRectangle rect = new VectorRectangle(size * 60f);
                    rect.Offset(offset.X - 0.1f * size * 400, offset.Y + 0.06f * size * 400);
                    MainData.Icon_port.Upscale.DrawHeight(layers.Cities(), rect, Color.Black * 0.5f, height);
                    MainData.Icon_port.Upscale.DrawHeight(layers.Cities(), rect, color, height + 0.04f);
                }

                // Draw indirect connections error
                if (city.Accepts_indirect > 20)
                {
                    VectorRectangle rect = new VectorRectangle(size * 60f);
                    rect.Offset(offset.X - 0.025f * size * 400, offset.Y + 0.06f * size * 400);
                    // The error icon pulses between 0.5 and 1.0 opacity, driven by total played
                    // time at 4 radians per second.
                    float pulse = 0.75f + (float)Math.Sin(engine.Metrics.Time_played.TotalSeconds * 4) * 0.25f;
                    MainData.Icon_error.Upscale.DrawHeight(layers.Cities(), rect, Color.Black * 0.5f * pulse, height);
                    MainData.Icon_error.Upscale.DrawHeight(layers.Cities(), rect, Color.White * pulse, height + 0.04f);
                }

                //Draw shadow effect
                font.DrawString(draw, text, offset, Color.Black * 0.3f, size, true, true, height);

                // Draw string
                font.DrawString(draw, text, offset, color, size, true, true, height + 0.05f);
            }
            else
            {
                // Draw seaport icon
                if (city.Sea != null)
                {
                    VectorRectangle rect = new VectorRectangle(size * 60f);
                    rect.Offset(offset.X - 0.1f * size * 400, offset.Y + 0.06f * size * 400);
                    MainData.Icon_port.Upscale.DrawHeight(layers.Cities(), rect, color, height);
                }

                // Draw indirect connections error
                if (city.Accepts_indirect > 20)
                {
                    VectorRectangle rect = new VectorRectangle(size * 60f);
                    rect.Offset(offset.X - 0.025f * size * 400, offset.Y + 0.06f * size * 400);
                    float pulse = 0.75f + (float)Math.Sin(engine.Metrics.Time_played.TotalSeconds * 4) * 0.25f;
                    MainData.Icon_error.Upscale.DrawHeight(layers.Cities(), rect, Color.White * pulse, height);
                }

                // Draw string
                font.DrawString(draw, text, offset, color, size, true, true, height);
            }

            // Gather GUI collisions
            if (!collision)
                return;

            // Only city.Name is measured, so tag icons are not part of the hit rectangle. The
            // rectangle is offset by half the measured size from the projected point, and its
            // bottom edge is extended by 0.1.
            Vector2 str_size = font.MeasureString(city.Name, size, true, true);
            VectorRectangle rect_size = new VectorRectangle(str_size.X, str_size.Y);
            Vector2 center = layers.Camera.ToScreen2D(new Vector3(offset.X, height, offset.Y));
            center = layers.Camera.ToWorld2D(center);
            rect_size.Offset(center.X + str_size.X / 2f, center.Y + str_size.Y / 2f);
            rect_size.y2 += 0.1f;
            if (hover) rect_size.Expand(0.05f);
            // Return to the early exit above: when collision is false, it also skips the
            // blur-shadow panel after this line, which is sized from this measurement and faded
            // with the name's alpha.
            if (add_collides) layers.Collisions.GetNext().Set(city, rect_size.Expand(0.1f), -1);

            // Draw blur shadow
            MainData.Panel_blur_shadow.DrawHeight(layers.CitiesAO(), new VectorRectangle(offset.X - 0.5f, offset.Y - 0.2f, offset.X + str_size.X + 0.5f, offset.Y + 0.4f), Color.Black * (color.A / 255f) * 0.8f, height);
        }
        /// <summary>
        /// Draws the level star and number below the name. When hovered, or in info mode, it also
        /// draws the fulfilment percentages and the player's hub vehicle count. Nothing is drawn
        /// above zoom 25, and fading uses the same zoom thresholds as DrawName.
        /// </summary>
        private static void DrawBottomInfo(bool hover, CityUser city, float height, Vector2 offset, Color color, ThreadDrawLayer layers, GameEngine engine)
        {
            if (layers.Zoom > 25f)
                return;

            DrawSpriteCollection<VPCT, DrawTexture> draw = layers.Text();
            FreeFontSystem font = MainData.Font_default.Get(engine);

            // Highlighted cities show their bottom line in the positive color, before any view
            // dimming.
            Color bottom_color = city.Highlight ? LabelPresets.Color_positive : color;
            float size = city.City.Capital ? 0.003f : 0.0025f;
            if (!city.Important)
                size *= 0.8f;
            if (layers.Zoom < 5)
                size = size * layers.Zoom / 5f;
            

            // Set color by view
            if (layers.Scene.Map.view > 0 || layers.Scene.Action is CopyRouteAction or CreateNewRoadAction)
                bottom_color *= 0.5f;
            
            if (!hover)
                bottom_color *= 0.85f;

            // Add important
            offset.X += 33.333332f * size;
            // The line is placed 33.33 * size right of and 16.67 * size above the city position.
            // At size 0.0025 that is 0.083 right and 0.042 up.
            offset.Y -= 16.666666f * size;
            if (city.Important)
            {
                // Returns when the faded alpha is 10 or less, so the stats disappear together with
                // the name at the same zoom levels.
                if (layers.Zoom > 15) bottom_color *= 1f - ((layers.Zoom - 15f) / 10f);
                if (bottom_color.A <= 10) return;
            }
            else
            {
                if (layers.Zoom > 8) bottom_color *= 1f - ((layers.Zoom - 8f) / 6f);
                bottom_color *= 0.8f;
                if (bottom_color.A <= 10) return;
            }

            // Draw
            string level = $"{city.Level}";

            // The star is a square of 20 * size, placed 13.33 * size below the line, and the level
            // text starts 16.67 * size to its right.
            VectorRectangle rect = new VectorRectangle(size * 20f);
            rect.Offset(offset.X, offset.Y + 13.333333f * size);
            offset.X += 16.666666f * size;
            if (hover)
            {
                MainData.Icon_star.Upscale.DrawHeight(layers.Cities(), rect, Color.Black * 0.5f, height);
                MainData.Icon_star.Upscale.DrawHeight(layers.Cities(), rect, bottom_color, height + 0.03f);

                //Draw shadow effect
                font.DrawString(draw, level, offset, Color.Black * 0.5f, size, true, true, height);

                // Draw string
                font.DrawString(draw, level, offset, bottom_color, size, true, true, height + 0.03f);

                // Draw fullfilment
                rect.Offset(0.2f, 0);
                // Fulfilment shows this month and last month, 33.33 * size further right than the
                // level.
                offset.X += 33.333332f * size;
                string fullfilment = StrConversions.Percent(city.GetFullfilment()) + " (" + StrConversions.Percent(city.GetFullfilmentLastMonth()) + ")";

                //Draw shadow effect
                font.DrawString(draw, fullfilment, offset, Color.Black * 0.3f, size, true, true, height);

                // The positive color is scaled by bottom_color's alpha so the extra text fades at
                // the same zoom rate.
                font.DrawString(draw, fullfilment, offset, LabelPresets.Color_positive * (bottom_color.A / 255f), size, true, true, height + 0.05f);

                // Draw hub stats
                Hub hub = city.GetHub(layers.Scene.Session.Player);
                if(hub != null)
                {
                    string hub_state = Localization.GetCompany("hub") + " (" + StrConversions.OutOf(hub.Vehicles.Count, hub.Max_vehicles) + ")";
                    // The hub line moves back 83.33 * size and down 33.33 * size, which puts it 50
                    // * size left of the level text on a second row.
                    offset.X -= 83.333336f * size;
                    offset.Y += 33.333332f * size;

                    //Draw shadow effect
                    font.DrawString(draw, hub_state, offset, Color.Black * 0.3f, size, true, true, height);

                    font.DrawString(draw, hub_state, offset, LabelPresets.Color_positive * (bottom_color.A / 255f), size, true, true, height + 0.05f);
                }
            }
            else
            {
                MainData.Icon_star.Upscale.DrawHeight(layers.Cities(), rect, bottom_color, height);
                font.DrawString(draw, level, offset, bottom_color, size, true, true, height);

                // Unhovered cities show fulfilment and hub stats only in info mode.
                if (layers.Scene.Info_mode)
                {
                    rect.Offset(66.666664f * size, 0f);
                    offset.X += 33.333332f * size;
                    string fullfilment = StrConversions.Percent(city.GetFullfilment()) + " (" + StrConversions.Percent(city.GetFullfilmentLastMonth()) + ")";
                    font.DrawString(draw, fullfilment, offset, LabelPresets.Color_positive * (bottom_color.A / 255f), size, true, true, height);

                    // Draw hub stats
                    Hub hub = city.GetHub(layers.Scene.Session.Player);
                    if (hub != null)
                    {
                        string hub_state = Localization.GetCompany("hub") + " (" + StrConversions.OutOf(hub.Vehicles.Count, hub.Max_vehicles) + ")";
                        offset.X -= 83.333336f * size;
                        offset.Y += 33.333332f * size;
                        font.DrawString(draw, hub_state, offset, LabelPresets.Color_positive * (bottom_color.A / 255f), size, true, true, height);
                    }
                }
            }
        }

        // == Removed City User ==========
        public static void Draw(RemovedCityUser city, int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            // Draw city
            Coordinates coordinates = new Coordinates((float)city.Location.Y, (float)city.Location.X + offset);
            // Uses the same longitude offset and Mercator projection as live cities, with the
            // height taken from the removed record.
            Vector2 position = new Vector2((float)coordinates.GetPositionX(), (float)coordinates.GetPositionYMercator());
            float height = WorldMap.GetHeight(city.Height);

            // Removed cities always use Color_negative, skip the snow tint, discovery ring and
            // bottom info, and register hit rectangles regardless of edit action.
            bool hover = city.Hover(layers.Scene);

            // Draw city dot
            DrawDot(hover, city, height, position, LabelPresets.Color_negative, layers, engine);

            // Draw city name
            DrawName(hover, city, height, position, LabelPresets.Color_negative, layers, engine);
        }

        /// <summary>
        /// Draws a fixed 0.08 close icon with the same zoom shrink, divergence and shadow rules as
        /// the live city dot. It always registers a layer-1 hit rectangle.
        /// </summary>
        private static void DrawDot(bool hover, RemovedCityUser city, float height, Vector2 offset, Color color, ThreadDrawLayer layers, GameEngine engine)
        {
            if (layers.Zoom > 150)
                return;

            DrawSpriteCollection<VPCT, DrawTexture> draw = layers.Cities();

            float size = 0.08f;
            if (layers.Zoom < 5)
                size = size * layers.Zoom / 5f;

            if (!hover)
                color *= 0.85f;

            // Sprite diverges from name
            if (layers.Zoom > 15)
            {
                color *= 1f - ((layers.Zoom - 15f) / 200f);
                size *= 1f + ((layers.Zoom - 15f) / 20f);
            }

            // Draw
            VectorRectangle rect = new VectorRectangle(size);
            rect.Offset(offset.X, offset.Y);
            JALVOTRO.Engine.GameSprite sprite = MainData.Icon_close.Upscale;
            if (hover)
            {
                sprite.DrawHeight(draw, rect.Copy().Expand(0.5f * size), Color.Black * 0.75f, height);
                sprite.DrawHeight(draw, rect, color, height + 0.02f);
            }
            else
            {
                sprite.DrawHeight(draw, rect.Copy().Expand(0.5f * size), Color.Black * 0.25f, height);
                sprite.DrawHeight(draw, rect, color, height);
            }

            // Gather GUI collisions
            rect = new VectorRectangle(size);
            Vector2 center = layers.Camera.ToScreen2D(new Vector3(offset.X, height, offset.Y));
            center = layers.Camera.ToWorld2D(center);
            rect.Offset(center.X, center.Y);
            if (hover) rect.Expand(0.05f);

            layers.Collisions.GetNext().Set(city, rect.Expand(0.1f), 1);
        }
        /// <summary>
        /// Draws the removed city's name at the smaller size 0.001, using the same fade and
        /// collision rules as a non-important live city.
        /// </summary>
        private static void DrawName(bool hover, RemovedCityUser city, float height, Vector2 offset, Color color, ThreadDrawLayer layers, GameEngine engine)
        {
            if (layers.Zoom > 25f)
                return;

            DrawSpriteCollection<VPCT, DrawTexture> draw = layers.Text();
            FreeFontSystem font = MainData.Font_world_text.Get(engine);

            bool add_collides = true;
            if (layers.Scene.Selection.IsSelected(city))
                color = Color.Lerp(color, LabelPresets.Color_positive, 0.5f);
            float size = 0.001f;
            if (layers.Zoom < 5)
                size = size * layers.Zoom / 5f;

            string text = city.Name;

            // Add important
            offset.Y -= 133.333333f * size;
            // For example, at zoom 12 the color is multiplied by (1 - 4 / 6) * 0.8 ≈ 0.27.
            if (layers.Zoom > 8) color *= 1f - ((layers.Zoom - 8f) / 6f);
            color *= 0.8f;
            if (color.A <= 10) return;

            // Draw
            if (hover)
            {
                //Draw shadow effect
                font.DrawString(draw, text, offset, Color.Black * 0.3f, size, true, true, height);

                // Draw string
                font.DrawString(draw, text, offset, color, size, true, true, height + 0.05f);
            }
            else
            {
                // Draw string
                font.DrawString(draw, text, offset, color, size, true, true, height);
            }

            // Gather GUI collisions
            Vector2 str_size = font.MeasureString(city.Name, size, true, true);
            // Builds the same layer -1 hit rectangle as for live city names, measured from the
            // name only.
            VectorRectangle rect_size = new VectorRectangle(str_size.X, str_size.Y);
            Vector2 center = layers.Camera.ToScreen2D(new Vector3(offset.X, height, offset.Y));
            center = layers.Camera.ToWorld2D(center);
            rect_size.Offset(center.X + str_size.X / 2f, center.Y + str_size.Y / 2f);
            rect_size.y2 += 0.1f;
            if (hover) rect_size.Expand(0.05f);
            if (add_collides) layers.Collisions.GetNext().Set(city, rect_size.Expand(0.1f), -1);

            // Draw blur shadow
            MainData.Panel_blur_shadow.DrawHeight(layers.CitiesAO(), new VectorRectangle(offset.X - 0.5f, offset.Y - 0.2f, offset.X + str_size.X + 0.5f, offset.Y + 0.4f), Color.Black * (color.A / 255f) * 0.8f, height);
        }
    }
}
