using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace JALVOTRO.UI.Utility
{
    /// <summary>
    /// A static class that handles pointer graphics
    /// </summary>
    public static class PointerControl
    {
        /// <summary>
        /// Set by Initialiaze. Set and Reset use it, so they require it first.
        /// </summary>
        public static Game main_game;

        private static ISpriteUI[] pointers;
        private static ISpriteUI[] pointers_secondary;
        private static PointerType current;
        private static bool use_graphics;

        /// <summary>
        /// Should graphic visible pointers be used? If this is true the actual os pointer will be hidden and a new graphic will be hovered by the mouse
        /// </summary>
        public static bool Use_graphics
        {
            get => use_graphics;
            set
            {
                if (use_graphics == value) return;
                use_graphics = value;
                // Switching the mode re-applies the current pointer, so the OS cursor is hidden or
                // shown at once.
                Reset();
            }
        }

        /// <summary>
        /// Sets the game this handler uses for the mouse manipulation.
        /// The game is mandatory so without a game its not possible to change something about the pointer
        /// </summary>
        /// <param name="main_game"></param>
        public static void Initialiaze(Game main_game)
        {
            PointerControl.main_game = main_game;
            // The slot arrays are created only once, with one slot per PointerType. A repeat call
            // only swaps the game and keeps the registered sprites.
            if (pointers != null) return;
            pointers = new ISpriteUI[typeof(PointerType).GetEnumValues().Length];
            pointers_secondary = new ISpriteUI[pointers.Length];
            use_graphics = false;
        }

        public static void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, float zoom, Color color, Color color_secondary)
        {
            // Nothing is drawn for a pointer type without a sprite, because the OS cursor is shown
            // instead.
            if (!Use_graphics || pointers[(int)current] == null) return;
            var sprite = pointers[(int)current];
            var rec = new VectorRectangle(0, 0, sprite.Width * zoom, sprite.Height * zoom);
            rec.Offset(position.X, position.Y);
            // A GameSprite offset moves the image so its hotspot lines up with the pointer
            // position.
            if (sprite is GameSprite gs) rec.Offset(gs.Offset.X, gs.Offset.Y);
            pointers[(int)current].Draw(layer, rec, color, 1f);
            // The secondary layer is drawn over the same rectangle and is optional per type.
            pointers_secondary[(int)current]?.Draw(layer, rec, color_secondary, 1f);
        }

        public static void Reset()
        {
            Set(current);
        }

        private static void SetDefault()
        {
            Set(PointerType.Default);
        }

        /// <summary>
        /// Sets the pointer with the type to visualize
        /// </summary>
        /// <param name="pointer_type"></param>
        public static void Set(PointerType pointer_type)
        {
            // The type is stored even if applying it fails, so Reset can retry it later.
            current = pointer_type;
            // Check whether to use the graphics
            if (pointers[(int)current] != null && Use_graphics)
            {
                main_game.IsMouseVisible = false;
                return;
            }
            main_game.IsMouseVisible = true;

            // SetCursor can throw where cursor changes are not supported. The pointer then stays
            // as it was.
            try
            {
                Microsoft.Xna.Framework.Input.Mouse.SetCursor(GetCursor(current));
            }
            catch
            {
                // Unsupported
            }
        }

        /// <summary>
        /// Sets the graphics int he given slot, with not null entry indicating use and null to indicate no use
        /// </summary>
        public static void SetGraphics(PointerType pointer_type, ISpriteUI sprite)
        {
            // Changing sprites does not re-apply the pointer. Call Reset for it to take effect
            // now.
            pointers[(int)pointer_type] = sprite;
        }

        /// <summary>
        /// Sets the second graphics layer. This layer is drawn with the secondary color on top of the normal sprite
        /// </summary>
        public static void SetSecondaryGraphics(PointerType pointer_type, ISpriteUI sprite)
        {
            pointers_secondary[(int)pointer_type] = sprite;
        }

        /// <summary>
        /// Gets the cursor from the pointer type
        /// </summary>
        private static MouseCursor GetCursor(PointerType pointer_type)
        {
            switch (pointer_type)
            {
                case PointerType.Default:
                    return MouseCursor.Arrow;
                case PointerType.Text:
                    return MouseCursor.IBeam;
                case PointerType.No:
                    return MouseCursor.No;
                case PointerType.Load:
                    return MouseCursor.Wait;
                case PointerType.LoadBackground:
                    return MouseCursor.WaitArrow;
                case PointerType.Hand:
                    return MouseCursor.Hand;
                // Any type without a system cursor falls back to the arrow.
                default:
                    return MouseCursor.Arrow;
            }
        }

        public enum PointerType
        {
            Default, Text, No, Load, LoadBackground, Hand
        }
    }
}
