/*
 * Draws a frame of four thin strips in the cheat colour around the edges of the screen, at half
 * opacity. The constructor builds the collection and adds it to the given UI handler at once.
 * `Closed` becomes true once the collection has left the UI, either through `Close` or through
 * anything else that removes it.
 */
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Steamworks;
using Microsoft.Xna.Framework.Audio;
using PriraVio.Utility;
using JALVOTRO.UI.Utility;

namespace IXVIRO.UI
{
    public class CheatsUI
    {
        /// <summary>
        /// True once the collection has been detached from the UI. `Close` animates first, so this
        /// can stay false until the close animation has finished.
        /// </summary>
        public bool Closed => main_collection.Ui == null;

        private readonly Session Session;
        private ControlCollection main_collection;

        public CheatsUI(UIHandler ui, GameScene scene)
        {
            Session = scene.Session;

            GetMainControl();
            ui.AddControl(main_collection);
        }

        public void Close()
        {
            main_collection.CloseWithAnimation(true);
        }

        private void GetMainControl()
        {
            main_collection = new ControlCollection(ContentRectangle.Stretched);
            // Opacity is set on the whole collection, so all four strips are drawn at half
            // strength.
            main_collection.Opacity = 0.5f;

            // Each strip is a 2x2 panel stretched along one axis. This one stretches vertically
            // and keeps the default horizontal alignment.
            Image image = new Image(new ContentRectangle(0, 0, 2, 2), MainData.Panel_empty);
            image.vertical_alignment = VerticalAlignment.Stretch;
            image.Color = LabelPresets.Color_cheat;
            main_collection.Transfer(image);

            image = new Image(new ContentRectangle(0, 0, 2, 2), MainData.Panel_empty);
            image.horizontal_alignment = HorizontalAlignment.Right;
            image.vertical_alignment = VerticalAlignment.Stretch;
            image.Color = LabelPresets.Color_cheat;
            main_collection.Transfer(image);

            // Stretched horizontally with the default vertical alignment, forming one horizontal
            // edge. The last strip does the same at the bottom.
            image = new Image(new ContentRectangle(0, 0, 2, 2), MainData.Panel_empty);
            image.horizontal_alignment = HorizontalAlignment.Stretch;
            image.Color = LabelPresets.Color_cheat;
            main_collection.Transfer(image);

            image = new Image(new ContentRectangle(0, 0, 2, 2), MainData.Panel_empty);
            image.horizontal_alignment = HorizontalAlignment.Stretch;
            image.vertical_alignment = VerticalAlignment.Bottom;
            image.Color = LabelPresets.Color_cheat;
            main_collection.Transfer(image);
        }
    }
}
