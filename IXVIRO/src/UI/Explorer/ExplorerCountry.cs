/*
 * Shows one country as an explorer row with its flag icon and name, its visible city count and its
 * level in three grid columns. The constructor builds the controls and hooks mouse events that
 * draw a single path arrow to the country's first city while the row is hovered. Update steps that
 * arrow on each call but refreshes the level only when the session reports a new month. Smaller
 * orders rows by validity and then by the column chosen by sort_id.
 */
using System;
using System.Linq;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.Data;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using JALVOTRO.Utility;

namespace IXVIRO.UI.Explorer
{
    public class ExplorerCountry : IExplorerItem
    {
        Button main_button;

        Grid main_grid;

        Image alt;

        public Country Country { get; private set; }

        public bool Valid { get; set; }

        public bool Selected { get; set; }

        public Label[] Labels { get; private set; }

        /// <summary>
        /// level is cached for sorting and for the level label; name is the translated name plus
        /// any buff suffix, without the icon tag, and is what name sorting compares.
        /// </summary>
        int level = 0;
        string name;

        GameWorld.PathArrow path;

        public Button Main_control { get { return main_button; } }

        public bool Valid_default { get { return true; } }

        public ExplorerCountry(Country country, GameScene scene)
        {
            this.Country = country;

            GetMainControl(scene);
            SetUpArrow(scene);
        }

        public void Update(GameScene scene, Company company)
        {
            // The arrow steps on every call, but level and its label change only on a new month;
            // the city count label is written once at construction, while sorting reads
            // GetVisibleCities afresh.
            path?.Update(scene.UI.Frame_time, scene, 1.0f);

            if (scene.Session.New_month == false)
                return;

            level = Country.GetLevel();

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
            this.alt.Opacity = alt ? 0.05f : 0.0f;
        }

        /// <summary>
        /// Returns true when this row comes before item, which must be an ExplorerCountry or the
        /// cast throws. Valid rows come first; sort_id 0 to 2 select name, cities or level, adding
        /// Labels.Length (3) reverses the main key, and other ids return false.
        /// </summary>
        public bool Smaller(IExplorerItem item, int sort_id)
        {
            var country = (ExplorerCountry)item;

            if (Valid != country.Valid)
                return this.Valid.CompareTo(country.Valid) > 0;

            if (sort_id == 0)
            {
                return name.CompareTo(country.name) < 0;
            }
            if (sort_id - Labels.Length == 0)
            {
                return name.CompareTo(country.name) > 0;
            }

            // More visible cities first, then higher level, then name ascending. For sort_id 4
            // only the city count flips, so ties still fall to higher level and ascending name.
            if (sort_id == 1)
            {
                var comparison = Country.GetVisibleCities().CompareTo(country.Country.GetVisibleCities());

                if (comparison == 0)
                {
                    comparison = level.CompareTo(country.level);

                    if (comparison == 0)
                        return name.CompareTo(country.name) < 0;

                    return comparison > 0;
                }

                return comparison > 0;
            }
            if (sort_id - Labels.Length == 1)
            {
                var comparison = Country.GetVisibleCities().CompareTo(country.Country.GetVisibleCities());

                if (comparison == 0)
                {
                    comparison = level.CompareTo(country.level);

                    if (comparison == 0)
                        return name.CompareTo(country.name) < 0;

                    return comparison > 0;
                }

                return comparison < 0;
            }

            // Higher level first with name ascending on ties; sort_id 5 puts the lower level first
            // with name descending.
            if (sort_id == 2)
            {
                var comparison = level.CompareTo(country.level);

                if (comparison == 0)
                    return name.CompareTo(country.name) < 0;

                return comparison > 0;
            }
            if (sort_id - Labels.Length == 2)
            {
                var comparison = level.CompareTo(country.level);

                if (comparison == 0)
                    return name.CompareTo(country.name) > 0;

                return comparison < 0;
            }

            return false;
        }

        /// <summary>
        /// Grows each sizes entry to at least the label's text width plus two content margins,
        /// keeping the largest width seen across rows.
        /// </summary>
        public void GetSizes(int[] sizes)
        {
            for (int i = 0; i < sizes.Length; i++)
            {
                sizes[i] = Math.Max((int)(Labels[i].GetSizeText.X + MainData.Margin_content * 2), sizes[i]);
            }
        }

        /// <summary>
        /// The last column is left on the grid's weight sizing while the others get fixed pixel
        /// widths.
        /// </summary>
        public void SetSizes(int[] sizes)
        {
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
            main_button.OnMouseStillTime += () => { GetTooltip(scene); };

            alt = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            alt.Opacity = 0.0f;
            temp.Transfer(alt);

            main_grid = new Grid(ContentRectangle.Stretched, Labels.Length, 1, SizeType.Weight);
            main_grid.OnFirstUpdate += () => { main_grid.update_children = false; };
            temp.Transfer(main_grid);

            name = Country.Name.GetTranslation(Localization.Language);

            // The buff name is appended in a slightly darkened positive colour, so it becomes part
            // of name and of name sorting.
            if (Country.Buff != null)
                name += $" <!#{ColorUtility.GetHex(LabelPresets.Color_positive * 0.85f)}>({Country.Buff.Translated_name})";

            var label = LabelPresets.GetDefault(
                $"<!cicon_{Country.ISO3166_1}:28> " + name, scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            main_grid.Transfer(label, 0, 0, 1, 1);
            Labels[0] = label;
            // Countries with no visible cities in this scene are shown in the negative colour.
            if (Country.HasVisibleCities(scene) == false)
                label.Color = LabelPresets.Color_negative;

            label = LabelPresets.GetDefault(StrConversions.CleanNumber(Country.GetVisibleCities()), scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.horizontal_alignment = HorizontalAlignment.Left;
            main_grid.Transfer(label, 1, 0, 1, 1);
            Labels[1] = label;

            // Level is read here so the row can be sorted and labelled before any new month
            // arrives.
            level = Country.GetLevel();

            label = LabelPresets.GetDefault($"<!cicon_star> {StrConversions.CleanNumber(level)}", scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.horizontal_alignment = HorizontalAlignment.Left;
            main_grid.Transfer(label, 2, 0, 1, 1);
            Labels[2] = label;
        }

        void GetTooltip(GameScene scene)
        {

        }

        void SetUpArrow(GameScene scene)
        {
            // The null check keeps repeated enter events from creating a second arrow; leave and
            // close destroy it and reset path to null.
            main_button.OnMouseEnter += () =>
            {
                if (path != null)
                    return;

                path = new PathArrow(Country.GetFirstCity(), scene);
                path.strength = 2f;
            };

            main_button.OnMouseLeave += () =>
            {
                path?.Destroy(scene, true);
                path = null;
            };

            main_button.OnClose += () =>
            {
                path?.Destroy(scene, true);
                path = null;
            };
        }
    }
}
