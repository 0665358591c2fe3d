/*
 * Shows one texture or sprite atlas at a time in a zoomable, scrollable preview, with a row below
 * it holding a selection dropdown and two icon buttons. The selection lives in `current`, where
 * values under 10000000 are texture indices and values of 10000000 or more are atlas indices
 * offset by 10000000. The dropdown, the IconClose button and the per-update disposal check all end
 * in ReloadAtlas, which rebuilds the preview sprite from `current`. The constructor must build
 * main_grid first, because the other builders transfer controls into it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;

namespace IXVIRO.UI
{
    public class AtlasUI
    {
        GameEngine engine;

        Grid main_grid;

        Image preview;

        //0-n - texture, +10000000 - atlas
        int current;

        public AtlasUI(UIHandler ui, GameScene scene)
        {
            engine = scene.Engine;

            // Starts on the "vehicle_atlas" entry, so atlas ID 2 gives current = 10000002.
            current = engine.Data.GetAtlasID("vehicle_atlas") + 10000000;

            GetMainControl();
            GetControls();
            GetPreview();

            // Each update rebuilds the sprite if the texture it draws has been disposed, so the
            // preview never keeps a dead texture.
            main_grid.OnUpdate += () =>
            {
                if (preview.Graphics.Atlas.Texture_safe.IsDisposed)
                {
                    ReloadAtlas();
                }
            };

            ui.AddControl(main_grid);
        }

        void GetMainControl()
        {
            // One column and three rows: row 0 keeps weight sizing and takes the leftover height
            // for the preview, row 1 is spacing and row 2 holds the buttons.
            main_grid = new Grid(new ContentRectangle(0, -100, 600, 600), 1, 3, SizeType.Weight);
            main_grid.vertical_alignment = VerticalAlignment.Center;
            main_grid.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);

            main_grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
            main_grid.SetRow(2, SizeType.Pixels, MainData.Size_button);
        }

        void GetPreview()
        {
            preview = new Image(MainData.Panel_empty);
            preview.Mouse_visible = true;

            // The scroll container, not the image, goes into the grid, so a zoomed image larger
            // than the cell can be scrolled.
            IControl _scroll = ScrollPreset.Get(ContentRectangle.Stretched, preview, ContentPreset.GetScrollSettings(), null);

            main_grid.Transfer(_scroll, 0, 0, 1, 1);

            //zoom
            preview.OnMouseActionScroll += () =>
            {
                // Zoom changes in proportion to its current value: at zoom 1 a scroll value of 120
                // gives 1 + 120/1000 = 1.12, and the result is then clamped to 0.1–10.
                float zoom = preview.Zoom_local + preview.Zoom_local * preview.Ui.Mouse.Scroll_value / 1000;
                if (zoom < 0.1f)
                {
                    zoom = 0.1f;
                }
                else if (zoom > 10f)
                {
                    zoom = 10f;
                }

                preview.Zoom_local = zoom;

                // The scroll container must recompute its content extent after the zoom changes.
                _scroll.UpdateSize();
            };

            ReloadAtlas();
        }

        void GetControls()
        {
            // Column 0 takes the leftover width for the dropdown, columns 1 and 3 are gaps, and
            // columns 2 and 4 are button-sized.
            Grid grid = new Grid(ContentRectangle.Stretched, 5, 1, SizeType.Weight);

            grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
            grid.SetColumn(2, SizeType.Pixels, MainData.Size_button);
            grid.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
            grid.SetColumn(4, SizeType.Pixels, MainData.Size_button);
            main_grid.Transfer(grid, 0, 2, 1, 1);

            Button dropdown = ButtonPresets.DropdownA(ContentRectangle.Stretched, GetDropdown, engine);
            grid.Transfer(dropdown, 0, 0, 1, 1);

            ButtonItem locate_button = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_locate, engine);
            grid.Transfer(locate_button.Control, 2, 0, 1, 1);
            locate_button.Control.OnButtonPress += () =>
            {
                preview.Zoom_local = 1;
            };

            ButtonItem close_button = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_close, engine);
            grid.Transfer(close_button.Control, 4, 0, 1, 1);
            close_button.Control.OnButtonPress += () =>
            {
                // For an atlas, the atlas reloads itself before the sprite is rebuilt; a plain
                // texture only gets its sprite rebuilt.
                if (current >= 10000000)
                {
                    engine.Data.GetAtlas(current - 10000000).Reload(engine);
                }

                ReloadAtlas();
            };
        }

        DropdownSettings GetDropdown()
        {
            // Item IDs use the same encoding as `current`, so a chosen item's ID can be stored
            // directly.
            var items = new GrowArray<SimpleDropdownItem>(8);

            //list the textures
            for (int i = 0; i < engine.Data.Textures; i++)
            {
                IGameTexture texture = engine.Data.GetTexture(i);
                items.Add(new SimpleDropdownItem(i, $"{texture.Name} {texture.Width}x{texture.Height}"));
            }

            //list the atlases
            for (int i = 0; i < engine.Data.Atlases; i++)
            {
                SpriteAtlas atlas = engine.Data.GetAtlas(i);
                items.Add(new SimpleDropdownItem(i + 10000000, $"a - {atlas.Name} {atlas.Width}x{atlas.Height}"));
            }

            // GetCurrent lets the dropdown read the selection, and OnItemSelected writes it back.
            var output = new DropdownSettings(GetCurrent, items, OnItemSelected)
            {
                placement_invert = true,
                on_sides = false,
            };
            output.Sort();
            return output;
        }

        int GetCurrent()
        {
            return current;
        }

        void OnItemSelected(SimpleDropdownItem item)
        {
            current = item.Id;
            ReloadAtlas();
        }

        void ReloadAtlas()
        {
            DrawTexture texture;

            if (current >= 10000000)
            {
                texture = engine.Data.GetAtlas(current - 10000000).Draw_texture;
            }
            else
            {
                texture = engine.Data.GetTexture(current).GetDrawTexture(engine);
            }

            GameSprite sprite = new GameSprite(texture);

            preview.Graphics = sprite;
            // Sizing the image to the sprite's pixel size makes the scroll area match the selected
            // texture's dimensions.
            preview.Size_local = new Vector2(sprite.Width, sprite.Height);
        }
    }
}
