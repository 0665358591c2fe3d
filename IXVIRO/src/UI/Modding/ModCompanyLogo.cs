/*
 * Edits a company logo definition whose "front" and "back" child groups hold image paths that pair
 * up by index. Construction builds one grid row for each index present in both groups, then an add
 * button. Each row shows the back and front images, each with a button to pick a new file, an
 * overlay of both in a third column, and a trash button. Adding and removing entries save the
 * definition, set ModsUI.reload_ui and rebuild every row through Edit.CreateControls, so the
 * indices captured by each row match the current lists. Picking an image saves the change and
 * updates only that row's image.
 */
using Steamworks;
using IXVIRO.Data;
using IXVIRO.UI.MainMenu;
using JALVOTRO;
using JALVOTRO.Drawing;
using JALVOTRO.UI.Control;
using PriraVio.DefReader;
using System;
using System.Linq;

namespace IXVIRO.UI.Modding
{
    public class ModCompanyLogo : ModEditTools
    {
        /// <summary>
        /// Loaded from engine data by the definition name; the `as` cast leaves it null when no
        /// entry of that type is loaded.
        /// </summary>
        private Data.Entities.CompanyLogoEntity existing;

        private ModCompanyLogo(ModDefineEdit edit, DefValueArray definition) : base(edit, definition)
        {
            existing = edit.Engine.Data.GetLoadData(definition.Name) as Data.Entities.CompanyLogoEntity;
            CreateControls();

            // Runs after CreateControls, which has already created both groups through
            // GetOrAddChild; each group is then flagged as allowed to repeat.
            Definition.GetOrAddChild("front").mark_can_repeat = true;
            Definition.GetOrAddChild("back").mark_can_repeat = true;
        }

        /// <summary>
        /// The new instance is not kept, because its constructor already adds its rows to edit
        /// through Edit.AddControl.
        /// </summary>
        public static void Add(ModDefineEdit edit, DefValueArray definition)
        {
            new ModCompanyLogo(edit, definition);
        }

        private void CreateControls()
        {
            var backGroup = Definition.GetOrAddChild("back");
            var frontGroup = Definition.GetOrAddChild("front");

            // Rows stop at the shorter group, so an unpaired entry gets no row; for example, 3
            // front and 2 back entries give rows 0 and 1.
            for (int i = 0; i < frontGroup.Children.Count && i < backGroup.Children.Count; i++)
            {
                AddControl(i, backGroup, frontGroup);
            }

            AddButton(Localization.GetGeneral("add"), AddNewItem);
        }

        private void AddNewItem()
        {
            // Both groups get a placeholder named "-" so they stay the same length;
            // GetImage(string) finds no such file and shows MainData.Icon_close until an image is
            // picked.
            Definition.GetOrAddChild("front").Children.Add(new DefValueArray("", 0, "-", null));
            Definition.GetOrAddChild("back").Children.Add(new DefValueArray("", 0, "-", null));
            Edit.Save();
            ModsUI.reload_ui = true;
            Edit.CreateControls();
        }

        private void AddControl(int id, DefValueArray back, DefValueArray front)
        {
            int SquareSize = 266;
            // One row of three cells, each 266 pixels high: back, front, and an overlay of both.
            Grid grid = new Grid(new ContentRectangle(0, 0, 800, SquareSize, 1f), 3, 1);
            grid.horizontal_alignment = HorizontalAlignment.Center;
            grid.Margin_local = new(MainData.Margin_content * Edit.Outlines, 0);

            var panel = new Panel(ContentRectangle.Stretched, MainData.Panel_button_black);
            panel.use_multi_texture = true;
            // The background panel spans all three columns.
            grid.Transfer(panel, 0, 0, 3, 1);

            grid.Transfer(GetImage(id, back, SquareSize), 0, 0);
            grid.Transfer(GetImage(id, front, SquareSize), 1, 0);

            grid.Transfer(GetImage(id, back, SquareSize, false), 2, 0);
            // The front image is added last, over the back image in the same cell, so the last
            // grid item is the front image and only it is tinted red.
            grid.Transfer(GetImage(id, front, SquareSize, false), 2, 0);
            grid[grid.Items_count-1].Color = Microsoft.Xna.Framework.Color.Red;

            var button = ButtonPresets.IconClose(new(0, 0, MainData.Size_button, MainData.Size_button, 1f), MainData.Icon_trash, Edit.Engine, null).Control;
            button.horizontal_alignment = HorizontalAlignment.Center;
            button.vertical_alignment = VerticalAlignment.Bottom;
            button.Margin_local = new(MainData.Margin_content);

            grid.Transfer(button, 2, 0);
            // Removes the same index from both groups and rebuilds every row, because the ids
            // captured by the other rows' handlers would otherwise point at shifted entries.
            button.OnButtonPress += () => {
                front.Children.RemoveAt(id);
                back.Children.RemoveAt(id);
                Edit.Save();
                ModsUI.reload_ui = true;
                Edit.CreateControls();
            };

            Edit.AddControl(grid);
        }

        /// <summary>
        /// With controls false this returns a bare image; otherwise the image is wrapped together
        /// with a select button that opens a file picker.
        /// </summary>
        private IControl GetImage(int id, DefValueArray definition, int height, bool controls = true)
        {
            Image _image = new Image(GetImage(definition.Children[id].Name));
            _image.horizontal_alignment = HorizontalAlignment.Center;
            _image.vertical_alignment = VerticalAlignment.Center;
            _image.ZoomFit(height);
            // Re-reads the path on every update so the image follows edits to the definition; the
            // bounds check covers a row whose entry was removed before the rows are rebuilt.
            _image.OnUpdate += () =>
            {
                if (id >= definition.Children.Count)
                    return;

                _image.Graphics = GetImage(definition.Children[id].Name);
            };

            if (!controls)
                return _image;

            ControlCollection ret = new ControlCollection(ContentRectangle.Stretched);
            ret.Transfer(_image);

            Button _button = ButtonPresets.IconGreen(new(0, 0, MainData.Size_button, MainData.Size_button, 1f), MainData.Icon_select, Edit.Engine,null).Control;
            _button.horizontal_alignment = HorizontalAlignment.Center;
            _button.vertical_alignment = VerticalAlignment.Bottom;
            _button.Margin_local = new(MainData.Margin_content);

            ret.Transfer(_button);

            _button.OnMouseStillTime += () =>
            {
                TooltipPreset.Get(Localization.GetMods("change_image"), Edit.Engine, false).AddToControlAbove(_button);
            };

            _button.OnButtonPress += () =>
            {
                var file = Edit.OpenImageSearch();
                if (file == null)
                    return;
                if (!System.IO.File.Exists(file))
                    return;
                // Only names ending in lowercase ".jpg" or ".png" pass, so "logo.PNG" is ignored.
                if (!(file.EndsWith(".jpg") || file.EndsWith(".png")))
                    return;

                SetImage(id,definition,file);
                _image.Graphics = GetImage(definition.Children[id].Name);
                // The size is reset to the new graphic's own size before ZoomFit, so the fit
                // starts from the new image and not from the old one's dimensions.
                _image.Size_local = new(_image.Graphics.Width, _image.Graphics.Height);
                _image.ZoomFit(height);
            };

            return ret;
        }

        private void SetImage(int id, DefValueArray definition, string path)
        {
            // A file already under the mod header path stays in place and is stored relative to
            // that path; for example, header "C:/mods/x/" and file "C:/mods/x/img/a.png" give
            // "img/a.png".
            if (path.Contains(Edit.Header.Path))
            {
                definition.Children[id].Name = path.Replace(Edit.Header.Path, "");
                Edit.Save();
                return;
            }

            // Any other file is resized to 128×128 and saved next to the definition file as
            // "<definition>_<front|back>_<index>_<unique>.png". For example, logo "acme", back,
            // index 2 gives "acme_back_2_<unique>.png". Each choice writes a new file.
            var temp = new TextureData(path).ResizePreciseDispose(128, 128);
            path = $"{System.IO.Path.GetDirectoryName(Definition.File)}{System.IO.Path.DirectorySeparatorChar}{Definition.Name}_{definition.Name}_{id.ToString()}_{Guid.NewGuid().ToString("N")}.png";
            temp.SavePng(path);

            // Creates a sprite for the new file in "main_atlas"; the object is not kept, so only
            // what its constructor does matters.
            new JALVOTRO.Engine.GameSprite(path, path, "main_atlas", Microsoft.Xna.Framework.Vector2.Zero, Edit.Engine, false, true);

            // Stored relative to the header path, as in the first branch, so GetImage(string) can
            // prefix Edit.Header.Path again.
            definition.Children[id].Name = path.Replace(Edit.Header.Path, "");
            ModsUI.reload_ui = true;
            Edit.Save();
        }

        /// <summary>
        /// Returns MainData.Icon_close for a null name or a missing file and otherwise loads the
        /// image from the header. Both slash kinds become the platform separator, so "img\a.png"
        /// becomes "img/a.png" where the separator is '/'.
        /// </summary>
        private JALVOTRO.UI.ISpriteUI GetImage(string name)
        {
            if (name == null)
                return MainData.Icon_close;
            string _image = name.Replace('\\', System.IO.Path.DirectorySeparatorChar).Replace('/', System.IO.Path.DirectorySeparatorChar);
            if (!System.IO.File.Exists(Edit.Header.Path + _image))
                return MainData.Icon_close;
            return Edit.Header.TryGetImage(_image, Edit.Engine);
        }
    }
}
