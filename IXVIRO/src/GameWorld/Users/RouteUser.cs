/*
 * Marks one point of a route on the map with a path icon whose color shows its state. Callers
 * place it with Move, which also moves it between chunks, and remove it with Destroy; it cannot be
 * selected and never reports itself as destroyed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld.Commands;
using IXVIRO.UI;
using IXVIRO.UI.Floating;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld.Users
{
    public class RouteUser : IUser, IStaticUser
    {
        /// <summary>
        /// Opacity and size factor from 0 to 1, set by Move.
        /// </summary>
        public float fade;
        /// <summary>
        /// 1 draws the negative color, 2 the positive color, and any other value the main color.
        /// </summary>
        public byte invalid;
        public byte color_override;

        public DVector Location { get; private set; }
        public float Height { get; private set; }

        public UserTypes Type => UserTypes.RouteUser;
        public int Type_id => 0;

        public bool Destroyed => false;

        public RouteUser(GameScene scene)
        {
            scene.Chunks.AddUser(this);
        }

        public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            if (!layers.Scene.show_ui) return;
            var palettes = layers.Route();

            Coordinates co = new Coordinates((double)Location.Y, (double)Location.X + offset);

            Vector2 pos = new Vector2((float)co.GetPositionX(),
                                        (float)co.GetPositionYMercator());
            // The icon grows with camera height so it stays visible as the camera rises, and it is
            // capped at 0.3.
            float size = 0.004f * fade * layers.Camera.Position.Y;
            if (size > 0.3)
                size = 0.3f;
            VectorRectangle bb = new VectorRectangle(size * 4);
            bb.Offset(pos.X, pos.Y);
            Color c = invalid == 1 ? LabelPresets.Color_negative : LabelPresets.Color_main;
            if (invalid == 2) c = LabelPresets.Color_positive;
            if (color_override > 0)
            {
                // A nonzero override cycles through the random palette: 1 picks the first entry,
                // and values past the palette's length wrap around.
                c = MainData.Random_colors[(color_override - 1) % MainData.Random_colors.Length];
            }
            MainData.Icon_path.Upscale.Draw(palettes, bb, c * fade, Height, 1f);
        }

        public void Select(GameScene scene) { }

        public void Destroy(GameScene scene)
        {
            scene.Chunks.RemoveUser(this);
        }

        public void Move(DVector location, float height, float fade, GameScene scene)
        {
            // The chunk index is updated before the stored Location changes.
            scene.Chunks.MoveUser(this, location);
            Location = location;
            Height = height;
            this.fade = fade;
        }
    }
}
