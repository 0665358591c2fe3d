/*
 * Pairs a vehicle's main sprite with a mask sprite named with an "_m" suffix, and draws both as
 * one quad lying flat in the X-Z plane at a given height. Each vertex carries two colours plus the
 * UV coordinates of both sprites. Loading checks, unloading and usage marks apply to both textures
 * together.
 */
using System;
using JALVOTRO.Engine;
using Microsoft.Xna.Framework;
using JALVOTRO.Drawing;
using PriraVio.Utility;

namespace IXVIRO.Data
{
    public class VehicleGraphicsSprite
    {
        public GameSprite Main { get; private set; }
        public GameSprite Mask { get; private set; }

        /// <summary>
        /// Looks up sprites the engine data already holds. Both must exist as GameSprite, because
        /// the next lines use them without a null check.
        /// </summary>
        public VehicleGraphicsSprite(string name, GameEngine engine)
        {
            Main = engine.Data.GetSprite(name) as GameSprite;
            Mask = engine.Data.GetSprite(name + "_m") as GameSprite;
            Main.Block_gather = true;
            Mask.Block_gather = true;
        }

        public VehicleGraphicsSprite(string name, string path, string atlas, int offsets_id, Vector2[] offsets, GameEngine engine, bool preload = false)
        {
            Main = new GameSprite(name, path, atlas, offsets[offsets_id], engine, preload);
            // The mask file path is the main path with ".png" replaced by "_m.png", so "bus.png"
            // gives "bus_m.png". Both sprites use the same offset, taken from offsets[offsets_id].
            Mask = new GameSprite(name + "_m", path.Replace(".png", "_m.png"), atlas, offsets[offsets_id], engine, preload);
            Main.Block_gather = true;
            Mask.Block_gather = true;
        }

        public void Unload()
        {
            (Main.Texture as AtlasSpriteTexture).TryUnload();
            (Mask.Texture as AtlasSpriteTexture).TryUnload();
        }

        public void SetOffsets(int id, Vector2[] offsets)
        {
            Main.SetOffset(offsets[id]);
            Mask.SetOffset(offsets[id]);
        }

        public bool Loaded()
        {
            // Reports loaded only when both textures are loaded; both textures must be
            // AtlasSpriteTexture.
            return (Main.Texture as AtlasSpriteTexture).Loaded && (Mask.Texture as AtlasSpriteTexture).Loaded;
        }

        public void MarkUsage()
        {
            (Main.Texture as AtlasSpriteTexture).usage += 100;
            (Mask.Texture as AtlasSpriteTexture).usage += 100;
        }

        public virtual void DrawCenter(DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture> layer, Vector2 position, Color color_a, Color color_b, float opacity, float scale, float height = 0)
        {
            // When scale or opacity is zero or below, nothing is drawn and no drawer is taken from
            // the layer.
            if (scale <= 0 || opacity <= 0)
            {
		        return;
	        }
			DrawSpriteSettings<VertexPosition2Color2Texture, DrawTexture> drawer = layer.GetNext();
            VectorRectangle area = new VectorRectangle(Main.Width, Main.Height);
            area *= scale;
            // The sprite offset is scaled with the sprite. The colours are multiplied by opacity,
            // which scales alpha too, so an opacity of 0.5 halves every channel.
            position += Main.Offset * scale;
            color_a *= opacity;
            color_b *= opacity;
            // With no direction offset, the rectangle is simply moved to the position. Otherwise
            // each corner is rotated about the position and then moved there, and the sprite
            // offset added above is not rotated.
            if (Data.Entities.VehicleGraphicsEntity.direction_offset == 0)
            {
                area.Offset(position.X, position.Y);
                drawer.vert_lt = new VertexPosition2Color2Texture(new Vector3(area.x1, height, area.y1), color_a, color_b, new Vector2(Main.UV.x1, Main.UV.y1), new Vector2(Mask.UV.x1, Mask.UV.y1));
                drawer.vert_rt = new VertexPosition2Color2Texture(new Vector3(area.x2, height, area.y1), color_a, color_b, new Vector2(Main.UV.x2, Main.UV.y1), new Vector2(Mask.UV.x2, Mask.UV.y1));
                drawer.vert_lb = new VertexPosition2Color2Texture(new Vector3(area.x1, height, area.y2), color_a, color_b, new Vector2(Main.UV.x1, Main.UV.y2), new Vector2(Mask.UV.x1, Mask.UV.y2));
                drawer.vert_rb = new VertexPosition2Color2Texture(new Vector3(area.x2, height, area.y2), color_a, color_b, new Vector2(Main.UV.x2, Main.UV.y2), new Vector2(Mask.UV.x2, Mask.UV.y2));
            }
            else
            {
                drawer.vert_lt = new VertexPosition2Color2Texture(Get(new Vector3(area.x1, height, area.y1), position), color_a, color_b, new Vector2(Main.UV.x1, Main.UV.y1), new Vector2(Mask.UV.x1, Mask.UV.y1));
                drawer.vert_rt = new VertexPosition2Color2Texture(Get(new Vector3(area.x2, height, area.y1), position), color_a, color_b, new Vector2(Main.UV.x2, Main.UV.y1), new Vector2(Mask.UV.x2, Mask.UV.y1));
                drawer.vert_lb = new VertexPosition2Color2Texture(Get(new Vector3(area.x1, height, area.y2), position), color_a, color_b, new Vector2(Main.UV.x1, Main.UV.y2), new Vector2(Mask.UV.x1, Mask.UV.y2));
                drawer.vert_rb = new VertexPosition2Color2Texture(Get(new Vector3(area.x2, height, area.y2), position), color_a, color_b, new Vector2(Main.UV.x2, Main.UV.y2), new Vector2(Mask.UV.x2, Mask.UV.y2));
            }
			drawer.texture = Main.Texture.GetDrawTexture(GameEngine.Last);
		}

        private Vector3 Get(Vector3 pos, Vector2 offset)
        {
            // Rotates about the vertical Y axis by direction_offset degrees, then adds the offset
            // in X and Z. At 90 degrees, cos is 0 and sin is 1, so a corner at (2, 0, 0) moves to
            // (0, 0, -2) before the position is added.
            float rotation_angle = MathHelper.ToRadians(Data.Entities.VehicleGraphicsEntity.direction_offset);
            pos = new Vector3(
                pos.X * MathF.Cos(rotation_angle) + pos.Z * MathF.Sin(rotation_angle),
                pos.Y,
                pos.Z * MathF.Cos(rotation_angle) - pos.X * MathF.Sin(rotation_angle));
            pos.X += offset.X;
            pos.Z += offset.Y;
            return pos;
        }
    }
}
