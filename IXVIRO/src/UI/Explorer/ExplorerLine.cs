/*
 * Builds one row of an explorer list for a transport line, with five label columns: name, route
 * through its cities, vehicle count, efficiency and quarter balance. Update advances any hover
 * arrows and refreshes the efficiency and balance labels, whose constructor text is only a
 * placeholder. FillCategories counts the row's vehicle types into filter category 1, and Matches
 * tests the row against a vehicle-count range in category 0 and the selected vehicle types in
 * category 1. Smaller orders rows by one column. Hovering draws arrows along every route leg plus
 * one per vehicle, and these are destroyed when the pointer leaves or the button closes.
 */
using System;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.UI;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using IXVIRO.GameWorld.Users;

namespace IXVIRO.UI.Explorer
{
    public class ExplorerLine : IExplorerItem
    {
        public Line Line { get; private set; }

        public bool Valid { get; set; }

        public bool Selected { get; set; }

        public Label[] Labels { get; private set; }

        public Button Main_control { get { return main_button; } }

        public bool Valid_default { get { return true; } }



        private Button main_button;

        private Grid main_grid;


        private Image alt;

        /// <summary>
        /// Quarter average of the line, refreshed on each Update and compared by Smaller for column
        /// 4.
        /// </summary>
        private long balance;

        /// <summary>
        /// Efficiency as a fraction; it stays 0 until the first Update, so sorting by column 3
        /// before then compares zeros.
        /// </summary>
        private float efficiency;



        /// <summary>
        /// One arrow per route leg and vehicle while hovered, null otherwise.
        /// </summary>
        private PathArrow[] paths;



        public ExplorerLine(Line line, GameScene scene)
        {
            Line = line;

            balance = Line.GetQuarterAverage();

            GetMainControl(scene);
            SetUpArrow(scene);
        }



        public void Update(GameScene scene, Company company)
        {
            if(paths != null)
            {
                for(int i = 0; i < paths.Length; i++)
                    paths[i].Update(scene.UI.Frame_time, scene, 1);
            }

            // The float divisor gives a fraction: a GetEfficiency of 85 becomes 0.85 for the
            // percent label.
            efficiency = Line.GetEfficiency() / 100f;

            balance = Line.GetQuarterAverage();
            Labels[3].Text = StrConversions.Percent(efficiency);
            Labels[4].Text = StrConversions.GetBalanceWithPlus(balance, scene.currency);
            // A zero balance counts as positive.
            if(balance < 0)
                Labels[4].Color = LabelPresets.Color_negative;
            else
                Labels[4].Color = LabelPresets.Color_positive;
        }

        public void SetSelected(bool selected)
        {
            // Only records the flag; unlike hub rows there is no highlight or toggle.
            Selected = selected;
        }

        public void FillCategories(FilterCategory[] categories) 
        {
            // Invalid rows add nothing to the counts.
            if(!Valid)
                return;

            // Items 0 to 3 of category 1 are road vehicles, trains, planes and ships; a line with
            // several types raises each matching count. categories needs at least two entries,
            // with four items in the second.
            if(Line.HasRoadVehicles())
                categories[1].Items[0].IncreaseCount();
            if(Line.HasTrains())
                categories[1].Items[1].IncreaseCount();
            if(Line.HasPlanes())
                categories[1].Items[2].IncreaseCount();
            if(Line.HasShips())
                categories[1].Items[3].IncreaseCount();
        }

        /// <summary>
        /// The vehicle count must fit the range in category 0. When any type in category 1 is
        /// selected, one matching type is enough: with trains and ships selected, a road-only line
        /// fails. With none selected, only the range applies.
        /// </summary>
        public bool Matches(FilterCategory[] categories, GameScene scene, Company company, CityUser city)
        {
            if(!categories[0].MinMaxFits(Line.Vehicles))
                return false;

            if(categories[1].HasSelected())
            {
                if(categories[1].Items[0].Selected && Line.HasRoadVehicles())
                    return true;
                
                if(categories[1].Items[1].Selected && Line.HasTrains())
                    return true;
                
                if(categories[1].Items[2].Selected && Line.HasPlanes())
                    return true;
                
                if(categories[1].Items[3].Selected && Line.HasShips())
                    return true;

                return false;
            }

            return true;
        }

        public void SetExplorer(object explorer) { }

        public void SetAlt(bool alt)
        {
            this.alt.Opacity = alt ? 0.05F : 0;
        }



        /// <summary>
        /// Returns whether this row sorts before item, after placing valid rows ahead of invalid
        /// ones. Ids 0 to 4 pick a column and Labels.Length plus the id (5 to 9) reverses it. Ties
        /// mostly fall back to more vehicles first, and that tiebreak is not reversed. Any other id
        /// returns false, and the cast throws for other row types.
        /// </summary>
        public bool Smaller(IExplorerItem item, int sort_id)
        {
            ExplorerLine a = (ExplorerLine)item;

            if(Valid != a.Valid)
                return Valid.CompareTo(a.Valid) > 0;



            if(sort_id == 0)
            {
                // Unnamed lines come before named ones and are ordered by ascending ID among
                // themselves. Named lines compare by the shown name text. Id 5 puts named lines
                // first and unnamed ones by descending ID.
                if(!Line.Has_name)
                {
                    if(a.Line.Has_name)
                        return true;

                    return Line.ID < a.Line.ID;
                }

                if(!a.Line.Has_name)
                    return false;

                int l = Labels[0].Text.CompareTo(a.Labels[0].Text);

                if(l == 0)
                    return Line.Vehicles > a.Line.Vehicles;


                return l < 0;
            }

            if(sort_id == Labels.Length + 0)
            {
                if(!Line.Has_name)
                {
                    if(a.Line.Has_name)
                        return false;

                    return Line.ID > a.Line.ID;
                }

                if(!a.Line.Has_name)
                    return true;

                int l = Labels[0].Text.CompareTo(a.Labels[0].Text);

                if(l == 0)
                    return Line.Vehicles > a.Line.Vehicles;


                return l > 0;
            }

            if(sort_id == 1)
            {
                // Compares the joined route text built by GetCurrentRoute.
                int l = Labels[1].Text.CompareTo(a.Labels[1].Text);

                if(l == 0)
                    return Line.Vehicles > a.Line.Vehicles;

                return l < 0;
            }

            if(sort_id == Labels.Length + 1)
            {
                int l = Labels[1].Text.CompareTo(a.Labels[1].Text);

                if(l == 0)
                    return Line.Vehicles > a.Line.Vehicles;

                return l > 0;
            }

            if(sort_id == 2)
            {
                // More vehicles first, with equal counts ordered by name ascending; id 7 reverses
                // both.
                int l = Line.Vehicles - a.Line.Vehicles;

                if(l == 0)
                    return Labels[0].Text.CompareTo(a.Labels[0].Text) < 0;

                return l > 0;
            }

            if(sort_id == Labels.Length + 2)
            {
                int l = Line.Vehicles - a.Line.Vehicles;

                if(l == 0)
                    return Labels[0].Text.CompareTo(a.Labels[0].Text) > 0;

                return l < 0;

            }

            if(sort_id == 3)
            {
                // Higher efficiency first: 0.9 against 0.75 gives a positive difference.
                float comp = efficiency - a.efficiency;

                if(comp == 0)
                    return Line.Vehicles > a.Line.Vehicles;

                return comp > 0;
            }

            if(sort_id == Labels.Length + 3)
            {
                float comp = efficiency - a.efficiency;

                if(comp == 0)
                    return Line.Vehicles > a.Line.Vehicles;

                return comp < 0;
            }



            if(sort_id == 4)
            {
                // Higher quarter balance first; id 9 puts the lowest first.
                long comp = balance - a.balance;

                if(comp == 0)
                    return Line.Vehicles > a.Line.Vehicles;

                return comp > 0;
            }

            if(sort_id == Labels.Length + 4)
            {
                long comp = balance - a.balance;

                if(comp == 0)
                    return Line.Vehicles > a.Line.Vehicles;

                return comp < 0;
            }


            return false;
        }

        /// <summary>
        /// Widens each entry to the label text width plus two margins, then forces the route column
        /// to 400 pixels whatever its text, matching the 400 given to the route container.
        /// </summary>
        public void GetSizes(int[] sizes)
        {
            for(int i = 0; i < sizes.Length; i++)
                sizes[i] = Math.Max((int)(Labels[i].GetSizeText.X + MainData.Margin_content * 2), sizes[i]);

            sizes[1] = 400;
        }

        public void SetSizes(int[] sizes)
        {
            // Unlike hub rows there is no toggle column, so sizes map to grid columns from 0. The
            // last entry is skipped, which leaves the balance column weight-sized.
            for(int i = 0; i < sizes.Length - 1; i++)
                main_grid.SetColumn(i, SizeType.Pixels, sizes[i]);
        }



        private void GetMainControl(GameScene scene)
        {
            Labels = new Label[5];

            int height = 32;
            // Unlike hub rows, mouse_pass is false here.
            main_button = ButtonPresets.Get(new ContentRectangle(0, 0, 0, height, 1), 
                scene.Engine, out ControlCollection controls, null, hover: MainData.Panel_button_hover, mouse_pass: false, 
                click_sound: MainData.Sound_button_03_press, hover_sound: MainData.Sound_button_03_hover);
            main_button.Opacity = 0;
            main_button.horizontal_alignment = HorizontalAlignment.Stretch;
            // The line balance tooltip appears once the pointer rests on the row.
            main_button.OnMouseStillTime += () => GetTooltip(scene);

            alt = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
            alt.Opacity = 0;
            controls.Transfer(alt);



            main_grid = new Grid(ContentRectangle.Stretched, Labels.Length, 1, SizeType.Weight);
            main_grid.OnFirstUpdate += () => main_grid.update_children = false;
            // Child updates stop after the first grid update, but this keeps calling OnUpdate of
            // main_grid[1] on every grid update.
            main_grid.OnUpdate += () => main_grid[1].OnUpdate.Invoke();
            controls.Transfer(main_grid);



            Label line = LabelPresets.GetDefault(Line.GetName(), scene.Engine);
            line.Margin_local = new FloatSpace(MainData.Margin_content);
            main_grid.Transfer(line, 0, 0, 1, 1);
            Labels[0] = line;

            Label route = LabelPresets.GetDefault(GetCurrentRoute(scene), scene.Engine);
            route.Margin_local = new FloatSpace(MainData.Margin_content);
            // The route label sits inside a 400-wide container, which is what goes into the grid;
            // Labels[1] keeps the inner label so sorting and sizing use the route text.
            IControl strech = LabelPresets.GetRadio(route, 400);
            strech.Mouse_visible = false;
            main_grid.Transfer(strech, 1, 0, 1, 1);
            Labels[1] = route;

            Label vehicles = LabelPresets.GetDefault(StrConversions.CleanNumber(Line.Vehicles), scene.Engine);
            vehicles.Margin_local = new FloatSpace(MainData.Margin_content);
            vehicles.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.Transfer(vehicles, 2, 0, 1, 1);
            Labels[2] = vehicles;

            // Placeholder text until the first Update writes the real percent.
            Label efficiency = LabelPresets.GetDefault("100%", scene.Engine);
            efficiency.Margin_local = new FloatSpace(MainData.Margin_content);
            efficiency.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.Transfer(efficiency, 3, 0, 1, 1);
            Labels[3] = efficiency;

            // Placeholder text until the first Update writes the balance.
            Label balance = LabelPresets.GetDefault("WWWWWWW", scene.Engine);
            balance.Margin_local = new FloatSpace(MainData.Margin_content);
            balance.horizontal_alignment = HorizontalAlignment.Right;
            main_grid.Transfer(balance, 4, 0, 1, 1);
            Labels[4] = balance;
        }

        private void GetTooltip(GameScene scene)
        {
            Floating.CityUI.GetLineBalance(main_button, Line, scene);
        }

        /// <summary>
        /// Joins city names with a right-arrow icon: cities A, B, C give "A &lt;!cicon_right&gt; B
        /// &lt;!cicon_right&gt; C". An empty city list gives "".
        /// </summary>
        private string GetCurrentRoute(GameScene scene)
        {
            string str = "";
            for(int i = 0; i < Line.Instructions.Cities.Length; i++)
            {
                if(i > 0)
                    str += " <!cicon_right> ";
                str += Line.Instructions.Cities[i].GetNameWithIcon(scene);
            }
            return str;
        }



        private void SetUpArrow(GameScene scene)
        {
            main_button.OnMouseEnter += () => 
            {
                if(paths != null)
                    return;

                CityUser[] cities = Line.Instructions.Cities;
                // A cyclic route needs one leg per city, including the one from the last city back
                // to the first. Other routes need each leg both ways. One arrow is added per
                // vehicle: 3 cities and 2 vehicles give 3 + 2 = 5 if cyclic, and (3 - 1) * 2 + 2 =
                // 6 if not.
                int n = Line.Instructions.Cyclic ? cities.Length : (cities.Length - 1) * 2;
                n += Line.Vehicles;

                int index = 0;

                paths = new PathArrow[n];
                if(Line.Instructions.Cyclic)
                {
                    for(int i = 0; i < cities.Length; i++)
                    {
                        NewRouteSettings settings = new NewRouteSettings(-1);
                        // The modulo turns the last leg into last city back to first.
                        paths[index] = new PathArrow(cities[i], cities[(i + 1) % cities.Length], settings, 
                            scene, null);
                        paths[index].color = LabelPresets.Color_main;
                        paths[index++].strength = 2;
                    }
                }
                else
                {
                    for(int i = 0; i < cities.Length - 1; i++)
                    {
                        NewRouteSettings settings = new NewRouteSettings(-1);
                        paths[index] = new PathArrow(cities[i], cities[i + 1], settings,
                            scene, null);
                        paths[index].color = LabelPresets.Color_main;
                        paths[index++].strength = 2;
                    }
                    // Return legs walk the cities backwards; unlike the outbound legs, only their
                    // colour is set.
                    for(int i = 0; i < cities.Length - 1; i++)
                    {
                        NewRouteSettings settings = new NewRouteSettings(-1);
                        int i0 = cities.Length - 1 - i;
                        paths[index] = new PathArrow(cities[i0], cities[i0 - 1], settings,
                            scene, null);
                        paths[index++].color = LabelPresets.Color_main;
                    }
                }

                // Reads one route per vehicle, so Line.Routes needs at least Line.Vehicles
                // entries.
                for(int i = 0; i < Line.Vehicles; i++)
                {
                    paths[index] = new PathArrow(Line.Routes[i].Vehicle, scene);
                    paths[index++].strength = 2;
                }
            };

            // Destroys every arrow and resets the array to null, so the next enter builds a new
            // set.
            main_button.OnMouseLeave += () => 
            { 
                if(paths != null)
                {
                    for(int i = 0; i < paths.Length; i++)
                        paths[i].Destroy(scene, true);
                }
                paths = null;
            };

            main_button.OnClose += () => 
            { 
                if(paths != null)
                {
                    for(int i = 0; i < paths.Length; i++)
                        paths[i].Destroy(scene, true);
                }
                paths = null;
            };
        }
    }
}
