/*
 * Builds one row of the city browser: the constructor makes a button holding a faint
 * alternating-row image and a three-column grid of labels, and stores the name, translated country
 * and level as plain values. The browser sorts rows with Smaller on those stored values, sizes
 * columns through GetSizes then SetSizes, and calls Update, which rewrites the level label only at
 * a new month.
 */
using System;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.Data;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI.Explorer
{
    /// <summary>
    /// One browser row per city, with three columns: name, country and level.
    /// </summary>
    public class ExplorerCity : IExplorerItem
    {
        Button main_button;

        Grid main_grid;

        Image alt;

        public CityUser City { get; private set; }

        public bool Valid { get; set; }

        public bool Selected { get; set; }

        public Label[] Labels { get; private set; }

        /// <summary>
        /// Copies of the city's values taken when the row is built; Smaller compares these rather
        /// than the live CityUser, so a sort matches what the labels show.
        /// </summary>
        int level = 0;
        string name;
        string country;

        public Button Main_control { get { return main_button; } }

        public bool Valid_default { get { return true; } }

        public ExplorerCity(CityUser city, GameScene scene)
        {
            this.City = city;

            GetMainControl(scene);
        }

        /// <summary>
        /// The level only changes when a new month starts, so it is refreshed only then.
        /// </summary>
        public void Update(GameScene scene, Company company)
        {
            if (scene.Session.New_month == false)
                return;

            // Stored before the label is rewritten, so the next sort by level uses the value the
            // row displays.
            level = City.Level;

            Labels[2].Text = $"<!cicon_star> {StrConversions.CleanNumber(level)}";
        }

        public void SetSelected(bool selected)
        {
            this.Selected = selected;
        }

        public void SetExplorer(object explorer)
        {

        }

        public void SetAlt(bool alt)
        {
            // A faint tint marks alternate rows; zero hides it.
            this.alt.Opacity = alt ? 0.05f : 0.0f;
        }

        /// <summary>
        /// The ids work as in ExplorerCountry: 0 to 2 select a column, and Labels.Length plus the
        /// column reverses it. Valid rows always come first; ties fall to the name.
        /// </summary>
        public bool Smaller(IExplorerItem item, int sort_id)
        {
            var city = (ExplorerCity)item;

            // A valid row comes first in either direction: true.CompareTo(false) is positive, so
            // this row is smaller only when it is the valid one.
            if (Valid != city.Valid)
                return this.Valid.CompareTo(city.Valid) > 0;

            // Ids at or past the column count mean reversed order, e.g. sort_id 5 with three
            // labels sorts column 2 reversed.
            bool reverse = sort_id >= Labels.Length;
            int comparison;

            switch (reverse ? sort_id - Labels.Length : sort_id)
            {
                case 1: comparison = country.CompareTo(city.country); break;
                // Arguments are swapped so higher levels come first in normal order; a level-4
                // city is smaller than a level-2 one.
                case 2: comparison = city.level.CompareTo(level); break;
                // Column 0 and any unknown id leave the order to the name tiebreak below.
                default: comparison = 0; break;
            }

            if (comparison == 0)
                comparison = name.CompareTo(city.name);

            // Reversal flips the name tiebreak too, so tied rows then run from Z to A.
            return reverse ? comparison > 0 : comparison < 0;
        }

        public void GetSizes(int[] sizes)
        {
            for (int i = 0; i < sizes.Length; i++)
            {
                // Each column only grows, to the widest text seen across rows plus a margin on
                // both sides; sizes must not be longer than Labels.
                sizes[i] = Math.Max((int)(Labels[i].GetSizeText.X + MainData.Margin_content * 2), sizes[i]);
            }
        }

        public void SetSizes(int[] sizes)
        {
            // The last column is skipped, so it keeps the weight sizing set in GetMainControl.
            for (int i = 0; i < sizes.Length - 1; i++)
            {
                main_grid.SetColumn(i, SizeType.Pixels, sizes[i]);
            }
        }

        public void FillCategories(FilterCategory[] categories)
        {

        }

        public bool Matches(FilterCategory[] categories, GameScene scene, Company company, CityUser city)
        {
            return true;
        }

        void GetMainControl(GameScene scene)
        {
            Labels = new Label[3];
            int height = 32;

            ControlCollection temp;

            main_button = ButtonPresets.Get(new ContentRectangle(0, 0, 0, height, 1.0f),
                scene.Engine, out temp, null,
                MainData.Panel_button_hover, false, MainData.Sound_button_03_press, MainData.Sound_button_03_hover);
            main_button.Opacity = 0.0f;
            main_button.horizontal_alignment = HorizontalAlignment.Stretch;

            alt = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            alt.Opacity = 0.0f;
            temp.Transfer(alt);

            main_grid = new Grid(ContentRectangle.Stretched, Labels.Length, 1, SizeType.Weight);
            // Children are updated on the grid's first update only; later updates skip them.
            main_grid.OnFirstUpdate += () => { main_grid.update_children = false; };
            temp.Transfer(main_grid);

            name = City.Name;
            Country _country = City.City.GetCountry(scene);
            // Translated once with the current language; Update does not refresh it.
            country = _country.Name.GetTranslation(Localization.Language);
            level = City.Level;

            var label = LabelPresets.GetDefault(name, scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            main_grid.Transfer(label, 0, 0, 1, 1);
            Labels[0] = label;

            label = LabelPresets.GetDefault($"<!cicon_{_country.ISO3166_1}:28> " + country, scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.horizontal_alignment = HorizontalAlignment.Left;
            main_grid.Transfer(label, 1, 0, 1, 1);
            Labels[1] = label;

            label = LabelPresets.GetDefault($"<!cicon_star> {StrConversions.CleanNumber(level)}", scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.horizontal_alignment = HorizontalAlignment.Left;
            main_grid.Transfer(label, 2, 0, 1, 1);
            Labels[2] = label;
        }
    }
}
