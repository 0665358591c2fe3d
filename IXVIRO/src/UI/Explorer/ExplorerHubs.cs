/*
 * Builds one row of an explorer list for a hub city and keeps it current. The row is a button
 * holding a stripe image, a selection highlight and an eight-column grid: a selection toggle, a
 * spacer, and six labels for city name, hub level, passengers, vehicle count, manager goal and
 * quarter balance. Update refreshes the passenger, vehicle and balance labels and advances the
 * hover arrow. Smaller orders rows by one column, GetSizes and SetSizes share column widths across
 * rows, and the toggle reports to the explorer given through SetExplorer. Hovering shows a path
 * arrow that is removed when the pointer leaves or the button closes.
 */
using System;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI.Explorer
{
    public class ExplorerHubs : IExplorerItem
    {
        public CityUser City { get; private set; }

        public Hub Hub { get; private set; }

        /// <summary>
        /// Set from outside; Smaller puts valid rows ahead of invalid ones before any column is
        /// compared.
        /// </summary>
        public bool Valid { get; set; }

        public bool Selected { get; set; }

        public Label[] Labels { get; private set; }

        public Button Main_control { get { return main_button; } }

        /// <summary>
        /// Rows of this type start out valid.
        /// </summary>
        public bool Valid_default { get { return true; } }



        private ExplorerUI<ExplorerHubs> explorer;

        private Button main_button;

        private Grid main_grid;

        private Image alt;

        private Image selection;

        private Image selection_icon;

        /// <summary>
        /// Cached quarter average of the hub, used as the usual tiebreaker in Smaller and shown in
        /// the last label.
        /// </summary>
        private long balance;

        /// <summary>
        /// Null except while the pointer is over the row.
        /// </summary>
        private PathArrow path;



        public ExplorerHubs(CityUser city, Hub hub, GameScene scene)
        {
            City = city;
            Hub = hub;

            // Set here so Smaller has a tiebreaker before the first Update call.
            balance = Hub.GetQuarterAverage();

            // GetMainControl must run first because SetUpArrow subscribes to events of
            // main_button, which it creates.
            GetMainControl(scene);
            SetUpArrow(scene);
        }



        public void Update(GameScene scene, Company company)
        {
            // Only exists while hovered, hence the null-conditional call.
            path?.Update(scene.UI.Frame_time, scene, 1);

            // Read fresh on every call rather than cached; Smaller also reads these values
            // directly for column 2.
            int total = City.GetTotalIndirect();
            int max = City.GetMaxIndirect();

            Labels[2].Text = StrConversions.OutOf(total, max) + " <!cicon_passenger>";
            // Over capacity is coloured negative: a total of 120 with a max of 100 turns the label
            // negative, while 100 of 100 keeps the main colour.
            Labels[2].Color = total > max ? LabelPresets.Color_negative : LabelPresets.Color_main;

            Labels[3].Text = StrConversions.OutOf(Hub.Vehicles.Count, Hub.Max_vehicles);

            balance = Hub.GetQuarterAverage();
            Labels[5].Text = StrConversions.GetBalanceWithPlus(balance, scene.currency);
            // A zero balance counts as positive.
            Labels[5].Color = balance >= 0L ? LabelPresets.Color_positive : LabelPresets.Color_negative;
        }

        public void SetSelected(bool selected)
        {
            // Returning early avoids restarting the fade animation when the state does not change.
            if(Selected == selected)
                return;

            Selected = selected;
            // Only the icon and highlight change here; adding to or removing from the explorer's
            // selection happens in the toggle button handler.
            if(Selected)
            {
                selection_icon.Graphics = MainData.Icon_toggle_on;
                // Fades the highlight to 0.4 opacity with ease-out; deselecting fades it back to 0
                // with ease-in.
                selection.SetAnimation(AnimationPresets.Opacity(0.4f, 0.2f, Keyframe.EaseOut));
            }
            else
            {
                selection_icon.Graphics = MainData.Icon_toggle_off;
                selection.SetAnimation(AnimationPresets.Opacity(0f, 0.2f, Keyframe.EaseIn));
            }
        }

        public void SetExplorer(object explorer)
        {
            // The as cast leaves the field null for any object that is not an
            // ExplorerUI<ExplorerHubs>, and the toggle handler uses the field without a null
            // check, so this must be called with that type before the toggle is pressed.
            this.explorer = explorer as ExplorerUI<ExplorerHubs>;
        }

        public void SetAlt(bool alt)
        {
            // Alternate rows get a faint 5% stripe.
            this.alt.Opacity = alt ? 0.05F : 0;
        }



        /// <summary>
        /// Returns whether this row sorts before item. Ids 0 to 5 pick a label column, and
        /// Labels.Length plus the same id (6 to 11) reverses it. Equal values fall back to the
        /// higher balance first, except the reversed goal column, which puts the lower balance
        /// first, and the balance columns, which fall back to city name. Any other id returns
        /// false. The cast throws if item is a different row type.
        /// </summary>
        public bool Smaller(IExplorerItem item, int sort_id)
        {
            ExplorerHubs a = (ExplorerHubs)item;

            if(Valid != a.Valid)
                return Valid.CompareTo(a.Valid) > 0;



            // Name ascending: "Alpha" against "Beta" gives l < 0, so Alpha comes first; id 6
            // reverses this.
            if(sort_id == 0)
            {
                int l = City.Name.CompareTo(a.City.Name);

                if(l == 0)
                    return balance > a.balance;

                return l < 0;
            }

            if(sort_id == Labels.Length + 0) {
                int l = City.Name.CompareTo(a.City.Name);

                if(l == 0)
                    return balance > a.balance;

                return l > 0;
            }


            // Higher level first; id 7 puts lower levels first.
            if(sort_id == 1)
            {
                int l = Hub.Level.CompareTo(a.Hub.Level);

                if(l == 0)
                    return balance > a.balance;

                return l > 0;
            }

            if(sort_id == Labels.Length + 1)
            {
                int l = Hub.Level.CompareTo(a.Hub.Level);

                if(l == 0)
                    return balance > a.balance;

                return l < 0;
            }



            if(sort_id == 2)
            {
                // Compares fill ratios, so the fuller city comes first: 50 of 100 (0.5) against 30
                // of 40 (0.75) gives -0.25, so this row does not come first. A city whose
                // GetMaxIndirect is 0 makes the decimal division throw DivideByZeroException.
                decimal l = (decimal)City.GetTotalIndirect() / City.GetMaxIndirect() - (decimal)a.City.GetTotalIndirect() / a.City.GetMaxIndirect();

                if(l == decimal.Zero)
                    return balance > a.balance;

                return l > decimal.Zero;
            }

            if(sort_id == Labels.Length + 2)
            {
                decimal l = (decimal)City.GetTotalIndirect() / City.GetMaxIndirect() - (decimal)a.City.GetTotalIndirect() / a.City.GetMaxIndirect();

                if(l == decimal.Zero)
                    return balance > a.balance;

                return l < decimal.Zero;
            }



            // More vehicles first; id 9 puts fewer first.
            if(sort_id == 3)
            {
                int l = Hub.Vehicles.Count.CompareTo(a.Hub.Vehicles.Count);

                if(l == 0)
                    return balance > a.balance;

                return l > 0;
            }

            if(sort_id == Labels.Length + 3)
            {
                int l = Hub.Vehicles.Count.CompareTo(a.Hub.Vehicles.Count);

                if(l == 0)
                    return balance > a.balance;

                return l < 0;
            }



            if(sort_id == 4)
            {
                // Compares the goal text as shown, which is fixed when the row is built.
                int l = Labels[4].Text.CompareTo(a.Labels[4].Text);

                if(l == 0)
                    return balance > a.balance;

                return l > 0;
            }

            if(sort_id == Labels.Length + 4)
            {
                int l = Labels[4].Text.CompareTo(a.Labels[4].Text);

                if(l == 0)
                    return balance < a.balance;

                return l < 0;
            }



            if(sort_id == 5)
            {
                // Higher balance first, with ties ordered by city name ascending; id 11 reverses
                // both.
                int l = balance.CompareTo(a.balance);

                if(l == 0)
                    return City.Name.CompareTo(a.City.Name) < 0;

                return l > 0;
            }

            if(sort_id == Labels.Length + 5)
            {
                int l = balance.CompareTo(a.balance);

                if(l == 0)
                    return City.Name.CompareTo(a.City.Name) > 0;

                return l < 0;
            }


            return false;
        }

        /// <summary>
        /// Widens each entry to this row's label text width plus a content margin on each side,
        /// keeping any larger width already there. sizes may not be longer than the six labels.
        /// </summary>
        public void GetSizes(int[] sizes)
        {
            for(int i = 0; i < sizes.Length; i++)
                sizes[i] = Math.Max((int)(Labels[i].GetSizeText.X + MainData.Margin_content * 2), sizes[i]);
        }

        public void SetSizes(int[] sizes)
        {
            // The last entry is skipped, so the balance column keeps weight sizing and fills the
            // remaining width. Grid columns 0 and 1 are the toggle and spacer, so sizes[0] sets
            // column 2, the city name.
            for(int i = 0; i < sizes.Length - 1; i++)
                main_grid.SetColumn(i + 2, SizeType.Pixels, sizes[i]);
        }

        /// <summary>
        /// Hub rows provide no filter counts, and every row passes any filter.
        /// </summary>
        public void FillCategories(FilterCategory[] categories) { }

        public bool Matches(FilterCategory[] categories, GameScene scene, Company company, CityUser city) { return true; }



        private void GetMainControl(GameScene scene)
        {
            // The label indices match the sort ids used by Smaller.
            Labels = new Label[6];

            int height = 32;
            main_button = ButtonPresets.Get(new ContentRectangle(0, 0, 0, height, 1), 
                scene.Engine, out ControlCollection controls, null, hover: MainData.Panel_button_hover, mouse_pass: true, 
                click_sound: MainData.Sound_button_03_press, hover_sound: MainData.Sound_button_03_hover);
            // The button's own panel is hidden; the hover panel and the children provide the
            // visuals.
            main_button.Opacity = 0;
            main_button.horizontal_alignment = HorizontalAlignment.Stretch;
            // The hub tooltip appears once the pointer rests on the row.
            main_button.OnMouseStillTime += () => GetTooltip(scene);
            
            alt = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            alt.Opacity = 0;
            controls.Transfer(alt);

            selection = new Image(ContentRectangle.Stretched, MainData.Panel_gradient_left);
            selection.Margin_local = new FloatSpace(0, 0);
            // Selected is still false while the row is being built, so the highlight starts
            // hidden.
            selection.Opacity = Selected ? 1 : 0;
            selection.Color = LabelPresets.Color_main;
            controls.Transfer(selection);



            // Two more columns than labels: column 0 holds the toggle and column 1 is a spacer
            // before the six label columns.
            main_grid = new Grid(ContentRectangle.Stretched, Labels.Length + 2, 1, SizeType.Weight);
            // After its first update the grid stops updating its children.
            main_grid.OnFirstUpdate += () => main_grid.update_children = false;
            controls.Transfer(main_grid);

            main_grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
            main_grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);



            ButtonItem selection_button = ButtonPresets.IconBlack(new ContentRectangle(0, 0, MainData.Size_button, height, 1), 
                Selected ? MainData.Icon_toggle_on : MainData.Icon_toggle_off, scene.Engine);
            controls.Transfer(selection_button.Control);
            selection_icon = selection_button.Icon;
            // Flips the selection, then keeps the explorer's selected set in step; explorer must
            // already be set through SetExplorer.
            selection_button.Control.OnButtonPress += () => 
            {
                SetSelected(!Selected);
                if(Selected)
                    explorer.AddSelected(this);
                else
                    explorer.RemoveSelected(this);
            };


            Label city = LabelPresets.GetDefault(City.GetNameWithIcon(scene), scene.Engine);
            city.Margin_local = new FloatSpace(MainData.Margin_content);
            main_grid.Transfer(city, 2, 0, 1, 1);
            Labels[0] = city;

            Label level = LabelPresets.GetDefault("<!cicon_star> " + StrConversions.CleanNumber(Hub.Level), scene.Engine);
            level.Margin_local = new FloatSpace(MainData.Margin_content);
            level.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.Transfer(level, 3, 0, 1, 1);
            Labels[1] = level;

            Label passengers = LabelPresets.GetDefault(
                StrConversions.OutOf(City.GetTotalIndirect(), City.GetMaxIndirect()) + " <!cicon_passenger>", scene.Engine);
            passengers.Margin_local = new FloatSpace(MainData.Margin_content);
            passengers.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.Transfer(passengers, 4, 0, 1, 1);
            Labels[2] = passengers;

            Label vehicles = LabelPresets.GetDefault(StrConversions.OutOf(Hub.Vehicles.Count, Hub.Max_vehicles), scene.Engine);
            vehicles.Margin_local = new FloatSpace(MainData.Margin_content);
            vehicles.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.Transfer(vehicles, 5, 0, 1, 1);
            Labels[3] = vehicles;

            // The goal is computed once here, so Update does not refresh it.
            Label goal = LabelPresets.GetDefault(GetGoal(), scene.Engine);
            goal.Margin_local = new FloatSpace(MainData.Margin_content);
            goal.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.Transfer(goal, 6, 0, 1, 1);
            Labels[4] = goal;

            CurrencyEntity currency = scene.currency;
            // Starts from GetBalance; the first Update replaces it with the quarter average.
            Label balance = LabelPresets.GetDefault(StrConversions.GetBalanceWithPlus(Hub.GetBalance(), currency), scene.Engine);
            balance.Margin_local = new FloatSpace(MainData.Margin_content);
            balance.horizontal_alignment = HorizontalAlignment.Right;
            main_grid.Transfer(balance, 7, 0, 1, 1);
            Labels[5] = balance;
        }

        /// <summary>
        /// No manager gives the general "none" text. A manager limited to managing gives
        /// "maintain_routes", and any other manager gives "expand_city".
        /// </summary>
        private string GetGoal()
        {
            if(Hub.Manager == null)
                return Localization.GetGeneral("none");

            if(Hub.Manager.Only_manage)
                return Localization.GetCompany("maintain_routes");

            return Localization.GetCompany("expand_city");
        }

        private void GetTooltip(GameScene scene)
        {
            GeneralTooltips.GetHub(scene.Engine).AddToControlRight(main_button);
        }



        /// <summary>
        /// Enter creates the arrow once for the hub's city. Leave and close both destroy it and
        /// reset it to null, so the next enter builds a new one.
        /// </summary>
        private void SetUpArrow(GameScene scene)
        {
            main_button.OnMouseEnter += () => 
            {
                if(path != null)
                    return;

                // Hub.City is used as an index into scene.Cities.
                path = new PathArrow(scene.Cities[Hub.City].User, scene);
                path.strength = 2;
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

        /// <summary>
        /// Rows for hubs with the same City value hash alike; Equals is not overridden, so equality
        /// stays by reference.
        /// </summary>
        public override int GetHashCode()
        {
            return Hub.City;
        }
    }
}
