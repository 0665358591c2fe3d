/*
 * Shows one company as a selectable row in an explorer list, with its logo and name, its value and
 * its current month balance in three grid columns. The constructor builds the button, grid and
 * labels, then hooks mouse events that draw one path arrow per hub while the pointer is over the
 * row. Update steps those arrows and rewrites the value and balance labels on every call. Smaller
 * orders rows by validity, then bankruptcy, then the column chosen by sort_id, using the cached
 * value and profit.
 */
using System;
using System.Linq;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using JALVOTRO;
using JALVOTRO.Utility;

namespace IXVIRO.UI.Explorer
{
    public class ExplorerCompany : IExplorerItem
    {
        Button main_button;

        Grid main_grid;

        /// <summary>
        /// Full-row background image whose opacity SetAlt switches between 0.05 and 0, giving
        /// alternate rows a faint shade.
        /// </summary>
        Image alt;

        public Company Company { get; private set; }

        public bool Valid { get; set; }

        public bool Selected { get; set; }

        public Label[] Labels { get; private set; }

        /// <summary>
        /// Cached results of Company.GetValue and GetCurrentMonthBalance; Smaller sorts on these
        /// copies, so they change only when the constructor or Update runs.
        /// </summary>
        long value = 0;
        long profit = 0;

        /// <summary>
        /// One arrow per company hub, existing only while the pointer is over the row and null
        /// otherwise.
        /// </summary>
        GameWorld.PathArrow[] paths;

        public Button Main_control { get { return main_button; } }

        public bool Valid_default { get { return true; } }

        public ExplorerCompany(Company company, GameScene scene)
        {
            this.Company = company;

            // GetMainControl must run first, because SetUpArrow subscribes to events on the button
            // it creates.
            GetMainControl(scene);
            SetUpArrow(scene);

            // Seeded here so a list can be sorted before the first Update call.
            value = Company.GetValue(scene);
            profit = Company.GetCurrentMonthBalance();
        }

        public void Update(GameScene scene, Company company)
        {
            // paths is null unless the pointer is on the row; each arrow is stepped with the frame
            // time.
            if (paths != null)
            {
                for (int i = 0; i < paths.Length; i++)
                    paths[i].Update(scene.UI.Frame_time, scene, 1.0f);
            }

            var currency = scene.currency;

            value = Company.GetValue(scene);

            profit = Company.GetCurrentMonthBalance();

            // Both labels are rewritten on every call, and the balance turns the negative colour
            // only when profit is below zero, so a zero balance shows as positive.
            Labels[1].Text = StrConversions.GetBalance(value, currency);
            Labels[2].Text = StrConversions.GetBalanceWithPlus(profit, currency);

            if (profit < 0)
                Labels[2].Color = LabelPresets.Color_negative;
            else
                Labels[2].Color = LabelPresets.Color_positive;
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
        /// Returns true when this row should come before item; item must be an ExplorerCompany or
        /// the cast throws. Valid rows precede invalid ones, and solvent companies precede bankrupt
        /// ones, before sort_id is looked at. sort_id 0 to 2 pick the name, value or profit column,
        /// adding Labels.Length (3, giving 3 to 5) reverses that column, and any other id returns
        /// false.
        /// </summary>
        public bool Smaller(IExplorerItem item, int sort_id)
        {
            var company = (ExplorerCompany)item;

            if (Valid != company.Valid)
                return this.Valid.CompareTo(company.Valid) > 0;

            if (Company.Bankrupt == false && company.Company.Bankrupt == true)
                return true;
            if (Company.Bankrupt == true && company.Company.Bankrupt == false)
                return false;

            // Name ascending compares the whole label text, including any appended share suffix;
            // ties put the higher value first, and the reversed case keeps that same tie-break.
            if (sort_id == 0)
            {
                var comparison = Labels[0].Text.CompareTo(company.Labels[0].Text);

                if (comparison == 0)
                    return value.CompareTo(company.value) > 0;

                return comparison < 0;
            }
            if (sort_id - Labels.Length == 0)
            {
                var comparison = Labels[0].Text.CompareTo(company.Labels[0].Text);

                if (comparison == 0)
                    return value.CompareTo(company.value) > 0;

                return comparison > 0;
            }

            // Larger value comes first, e.g. 500 before 200, with name ascending on ties; sort_id
            // 4 puts the smaller value first and breaks ties by name descending.
            if (sort_id == 1)
            {
                var comparison = value.CompareTo(company.value);

                if (comparison == 0)
                    return Labels[0].Text.CompareTo(company.Labels[0].Text) < 0;

                return comparison > 0;
            }
            if (sort_id - Labels.Length == 1)
            {
                var comparison = value.CompareTo(company.value);

                if (comparison == 0)
                    return Labels[0].Text.CompareTo(company.Labels[0].Text) > 0;

                return comparison < 0;
            }

            // Same pattern as value, on the month's balance: sort_id 2 puts 1200 before -300, and
            // sort_id 5 puts -300 first.
            if (sort_id == 2)
            {
                var comparison = profit.CompareTo(company.profit);

                if (comparison == 0)
                    return Labels[0].Text.CompareTo(company.Labels[0].Text) < 0;

                return comparison > 0;
            }
            if (sort_id - Labels.Length == 2)
            {
                var comparison = profit.CompareTo(company.profit);

                if (comparison == 0)
                    return Labels[0].Text.CompareTo(company.Labels[0].Text) > 0;

                return comparison < 0;
            }

            return false;
        }

        /// <summary>
        /// Widens each entry of sizes to at least its label's text width plus six content margins,
        /// so calling this on every row leaves sizes holding the widest cell of each column; sizes
        /// must not be longer than Labels.
        /// </summary>
        public void GetSizes(int[] sizes)
        {
            for (int i = 0; i < sizes.Length; i++)
            {
                sizes[i] = Math.Max((int)(Labels[i].GetSizeText.X + MainData.Margin_content * 6), sizes[i]);
            }
        }

        /// <summary>
        /// Fixes every column but the last to a pixel width; the last keeps the weight sizing the
        /// grid was created with.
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
            // The button itself is invisible; the hover panel passed to ButtonPresets and the alt
            // image provide the visible background.
            main_button.Opacity = 0.0f;
            main_button.horizontal_alignment = HorizontalAlignment.Stretch;
            main_button.OnMouseStillTime += () => { GetTooltip(scene); };

            alt = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            alt.Opacity = 0.0f;
            temp.Transfer(alt);

            main_grid = new Grid(ContentRectangle.Stretched, Labels.Length, 1, SizeType.Weight);
            main_grid.OnFirstUpdate += () => { main_grid.update_children = false; };
            temp.Transfer(main_grid);

            // Back and front logo images are stacked in the same first cell as the name, tinted
            // with the company's secondary and main colours.
            var logo = new Image(MainData.Logos_back[Company.Info.Logo]);
            logo.vertical_alignment = VerticalAlignment.Top;
            logo.Color = Company.Color_secondary;
            logo.Zoom_local = 0.2f;
            main_grid.Transfer(logo, 0, 0, 1, 1);

            var logo_front = new Image(MainData.Logos_front[Company.Info.Logo]);
            logo_front.vertical_alignment = VerticalAlignment.Top;
            logo_front.Color = Company.Color_main;
            logo_front.Zoom_local = 0.2f;
            main_grid.Transfer(logo_front, 0, 0, 1, 1);

            var label = LabelPresets.GetDefault(Company.Info.Name, scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content * 3);
            main_grid.Transfer(label, 0, 0, 1, 1);
            Labels[0] = label;

            // Bankrupt companies get the negative colour; otherwise the player's own company gets
            // the positive colour and others keep the default.
            if (Company.Bankrupt == true)
                label.Color = LabelPresets.Color_negative;
            else
                if (Company.ID == scene.Session.Player)
                label.Color = LabelPresets.Color_positive;

            // For companies other than the player's, a share held by the player above zero is
            // appended to the name as a percentage in the positive colour.
            if (Company != scene.Session.GetPlayer())
            {
                float shares = Company.Shares.GetOwnedBy(scene.Session.GetPlayer());

                if (shares > 0.0f)
                    label.Text += $" <!#{ColorUtility.GetHex(LabelPresets.Color_positive)}>({StrConversions.Percent(shares)})";
            }

            // This placeholder text stays until the first Update writes the formatted value, and
            // likewise for the balance label below.
            label = LabelPresets.GetDefault("WWWWWWWW", scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.horizontal_alignment = HorizontalAlignment.Right;
            main_grid.Transfer(label, 1, 0, 1, 1);
            Labels[1] = label;

            label = LabelPresets.GetDefault("WWWWWWW", scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            label.horizontal_alignment = HorizontalAlignment.Right;
            main_grid.Transfer(label, 2, 0, 1, 1);
            Labels[2] = label;
        }

        void GetTooltip(GameScene scene)
        {
            GeneralTooltips.GetCompanyValue(scene.Engine, Company).AddToControlRight(main_button);
        }

        void SetUpArrow(GameScene scene)
        {
            // The null check stops repeated enter events from stacking a second set of arrows;
            // each arrow targets the user of the city holding that hub.
            main_button.OnMouseEnter += () =>
            {
                if (paths != null)
                    return;

                paths = new PathArrow[Company.Hubs];

                for (int i = 0; i < Company.Hubs; i++)
                {
                    paths[i] = new PathArrow(scene.Cities[Company.GetHub(i).City].User, scene);
                    paths[i].strength = 2f;
                }
            };

            // Leave and close both destroy the arrows and reset paths, so the next enter rebuilds
            // them.
            main_button.OnMouseLeave += () =>
            {
                if (paths != null)
                    for (int i = 0; i < paths.Length; i++)
                        paths[i].Destroy(scene, true);
                paths = null;
            };

            main_button.OnClose += () =>
            {
                if (paths != null)
                    for (int i = 0; i < paths.Length; i++)
                        paths[i].Destroy(scene, true);
                paths = null;
            };
        }
    }
}
