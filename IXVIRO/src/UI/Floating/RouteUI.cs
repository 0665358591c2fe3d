/*
 * Shows one company line in a floating panel, with its header, company block, performance chart
 * and labels, the ordered list of route stops, and a list of vehicles with selection and bulk
 * actions. Construct builds the panel once and hooks Update to Main_control.OnUpdate, which runs
 * each frame: it moves the route arrows, refreshes the labels, keeps the vehicle rows in step with
 * Line.Routes, and replaces the whole panel when the route's cities or cyclic flag change. The
 * selected vehicles live in `selected` and are saved to UIHistory after each change, so a rebuilt
 * panel restores them. Buying runs from the buy button through OnVehicleSelect, CreateNewVehicle
 * and GetHub (for hub cost), and ends in DoCreateNewVehicle queuing session commands. GetData and
 * SetData write and read the company and line ids that the stream constructor uses.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Explorer;
using IXVIRO.UI.Stats;
using JALVOTRO;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.UI.Utility;
using KeyState = JALVOTRO.Utility.KeyState;

namespace IXVIRO.UI.Floating
{
    /// <summary>
    /// Floating panel bound to one Line of one Company; every section reads Line live, so the
    /// numbers follow the simulation without rebuilding.
    /// </summary>
    public class RouteUI : IFloatUI
    {
            public GameScene Scene { get; private set; }
            public Company Company { get; private set; }
            public Line Line { get; private set; }

            /// <summary>
            /// Taken from the shared counter BaseVehicleUI.color_shift, which each construction
            /// increments, so panels opened one after another use different entries of
            /// MainData.Random_colors for their arrows.
            /// </summary>
            private byte color;
            /// <summary>
            /// Both labels are created in GetPerformance and rewritten each frame by Update.
            /// </summary>
            private Label label_balance;
            private Label label_efficiency;
            /// <summary>
            /// Inner list of vehicle rows inside a vertical scroll; RepopulateVehicles sets its
            /// height to the sum of its rows.
            /// </summary>
            private ControlCollection vehicles;
            /// <summary>
            /// Cyclic flag as it was when the panel was built; RouteChanged compares it to the live
            /// flag to decide whether to rebuild.
            /// </summary>
            private bool cyclic;

        /// <summary>
        /// Scene, Company and Line must be set before Construct, because every section built there
        /// reads them. Passing sound = false skips the route manager sound.
        /// </summary>
        public RouteUI(Line line, Company company, GameScene scene, bool sound = true) : base(null, scene)
        {
            color = BaseVehicleUI.color_shift++;
            Scene = scene;
            Company = company;
            Line = line;
            cyclic = Line.Instructions.Cyclic;
            Construct();

            if (sound) MainData.Sound_route_manager.Play(1f);
        }
            /// <summary>
            /// Restores a panel from data written by GetData. SetData must run before cyclic and
            /// Construct are set up, since both read Line.
            /// </summary>
            public RouteUI(ReadingStream stream, GameScene scene) : base(null, scene)
            {
                color = BaseVehicleUI.color_shift++;
                Scene = scene;
                SetData(stream, scene);
                cyclic = Line.Instructions.Cyclic;
                Construct();
            }

            /// <summary>
            /// Passed as the last argument of AddHeader in Construct.
            /// </summary>
            private string GetName() => Line.GetEmptyName();

            /// <summary>
            /// Vehicle rows in the same order as Line.Routes. It starts empty, so the first
            /// UpdateVehicles sees a count mismatch and builds every row.
            /// </summary>
            private VehicleItem[] items;

            /// <summary>
            /// Per-frame handler. It stops early while the panel is closing or has no UI, because
            /// the rebuild branch below removes and re-adds panels through Scene.Selection.
            /// </summary>
            private void Update()
            {
                if (Main_control.Closing || Main_control.Ui == null) return;

                // Each route arrow is advanced by the frame time.
                for(int i = 0; i < path.Length; i ++)
                {
                    path[i].Update(Scene.UI.Frame_time, Scene);
                }

                // When the session reports changed company info, the header text is set again and
                // the company block is re-added.
                if(Scene.Session.Commands.company_info_changed)
                {
                    Label_header.Text = Line.GetName(true);
                    GetCompany();
                }
                // The stop list and arrows are built only once, so a route edit is handled by
                // replacing this panel with a new one for the same Line. The new floater whose
                // User matches this one's User then takes this panel's pinned state. The method
                // returns at once because this instance's controls have just been removed.
                if(RouteChanged())
                {
                    Scene.Selection.RemoveUI(Main_control);
                    Scene.Selection.AddUI(new RouteUI(Line, Company, Scene));
                    for (int i = 0; i < Scene.Selection.Floaters.Count; i++) if (Scene.Selection.Floaters[i].User == User)
                        {
                            Scene.Selection.Floaters[i].SetPinned(Pinned);
                            break;
                        }
                    return;
                }

                // Ctrl+A toggles the selection, but only on the player's own line and only when
                // the line has at least one vehicle, matching the Enabled rule of the toggle
                // button.
                if(Scene.Engine.Keys.GetKey(Keys.A, KeyState.Pressed) && Scene.Engine.Keys.Ctrl && Line.Vehicles > 0 && Company == Scene.Session.GetPlayer())
                {
                    ToggleSelection();
                }

                // A negative quarter average is coloured with the negative preset and zero or more
                // with the positive one. Efficiency is divided by 100 as a float before
                // formatting, so a stored 8500 becomes 85f.
                long balance = Line.GetQuarterAverage();
                label_balance.Text = balance.GetBalanceWithPlus(Scene.currency);
                label_balance.Color = balance < 0L? LabelPresets.Color_negative : LabelPresets.Color_positive;
                label_efficiency.Text = (Line.GetQuarterAverageEfficiency() / 100f).Percent();

                // Runs last so the rows match Line.Routes after any changes made this frame.
                UpdateVehicles();
            }
            /// <summary>
            /// Returns true when the stop count, the cyclic flag or any stop at the same position
            /// differs from the `route` snapshot taken in GetRoute. Example: snapshot A,B,C against
            /// live A,C,B fails at index 1.
            /// </summary>
            private bool RouteChanged()
            {
                if(route.Length != Line.Instructions.Cities.Length || cyclic != Line.Instructions.Cyclic)
                {
                    return true;
                }
                for(int i = 0; i < route.Length; i ++)
                {
                    if (route[i] != Line.Instructions.Cities[i]) return true;
                }
                return false;
            }

            /// <summary>
            /// Restores the selection from the value SaveSelected wrote. An empty string selects
            /// nothing, "all" selects the vehicle of every route, and otherwise the value is a
            /// dot-separated list of route indices, so "0.2" selects the vehicles of Routes[0] and
            /// Routes[2]. Indices outside the current Routes range are skipped, so a line that lost
            /// vehicles since the save does not throw.
            /// </summary>
            private void LoadSelected()
            {
                string selected = UIHistory.Get<string>(GetSelectedHisyory(), "");
                if(selected == "")
                {
                    return;
                }
                else if (selected == "all")
                {
                    for (int i = 0; i < Line.Routes.Count; i++)
                    {
                        this.selected.Add(Line.Routes[i].Vehicle);
                    }
                }
                else
                {
                    // SaveSelected writes only integers joined by '.', which is what int.Parse
                    // below expects.
                    string[] selections = selected.Split('.');
                    for (int i = 0; i < selections.Length; i++)
                    {
                        int index = int.Parse(selections[i]);
                        if (index >= 0 && index < Line.Routes.Count)
                        {
                            this.selected.Add(Line.Routes[index].Vehicle);
                        }
                    }
                }
            }

            /// <summary>
            /// The order of steps matters. `selected` must exist and be loaded before GetVehicles,
            /// because the vehicle rows read it for their initial toggle state. Update is hooked
            /// only after all sections exist, since it writes to label_balance, label_efficiency
            /// and `route`.
            /// </summary>
            private void Construct()
            {
                items = new VehicleItem[0];
                selected = new GrowArray<VehicleBaseUser>(8);
                LoadSelected();

                // The rename callback Line.SetName is passed only when the line belongs to the
                // player; for others null is passed.
                AddHeader(() => Line.GetName(true), null, Company == Scene.Session.GetPlayer() ? Line.SetName : null, GetName);

                    GetCompany();
                    GetPerformance();
                    GetRouteEdit();
                    GetRoute();
                EndBack();

                GetVehicles();

                this.Finalize(600);

                Main_control.OnUpdate += Update;
                // The arrows are built after the controls, and OnClose destroys them, because they
                // are created with Scene rather than added to this panel's controls.
                GetNewPath();
                Main_control.OnClose += () => 
                {
                    for (int i = 0; i < path.Length; i++)
                    {
                        path[i].Destroy(Scene, true);
                    }
                };
            }
            /// <summary>
            /// Arrows drawn on the map along the route, rebuilt by GetNewPath.
            /// </summary>
            private PathArrow[] path;
            /// <summary>
            /// Destroys any earlier arrows, then builds new ones. A cyclic route gets one arrow per
            /// city, with the last wrapping to the first: A,B,C gives A→B, B→C, C→A. A non-cyclic
            /// route gets (n−1) forward and (n−1) backward arrows: A,B,C gives length 4, with A→B,
            /// B→C in slots 0 and 1 and C→B, B→A in slots 2 and 3. A single non-cyclic city gives
            /// no arrows.
            /// </summary>
            private void GetNewPath()
            {
                if (path != null)
                {
                    for (int i = 0; i < path.Length; i++)
                    {
                        path[i].Destroy(Scene, true);
                    }
                }
                CityUser[] cities = Line.Instructions.Cities;
                int length = Line.Instructions.Cyclic ? cities.Length : (cities.Length - 1) * 2;

                path = new PathArrow[length];

                if (Line.Instructions.Cyclic)
                {
                    for (int i = 0; i < path.Length; i++)
                    {
                        NewRouteSettings _route_settings = new NewRouteSettings(-1);
                        path[i] = new PathArrow(cities[i], cities[(i + 1) % cities.Length], _route_settings, Scene, null);
                        // Each arrow of this panel shares one colour, chosen as (color + 1) modulo
                        // the palette length.
                        path[i].color = MainData.Random_colors[(color + 1) % MainData.Random_colors.Length];
                        path[i].strength = 2f;
                    }
                }
                else
                {
                    for(int i = 0; i < cities.Length - 1; i ++)
                    {
                        NewRouteSettings _route_settings = new NewRouteSettings(-1);
                        path[i] = new PathArrow(cities[i], cities[i + 1], _route_settings, Scene, null);
                        path[i].color = MainData.Random_colors[(color + 1) % MainData.Random_colors.Length];
                        path[i].strength = 2f;
                    }
                    for (int i = 0; i < cities.Length - 1; i++)
                    {
                        NewRouteSettings _route_settings = new NewRouteSettings(-1);
                        // Walks backwards from the last city. With three cities, i = 0 gives index
                        // 2 and places C→B in slot 2, and i = 1 gives index 1 and places B→A in
                        // slot 3.
                        int index = cities.Length - 1 - i;
                        path[i + cities.Length - 1] = new PathArrow(cities[index], cities[index - 1], _route_settings, Scene, null);
                        path[i + cities.Length - 1].color = MainData.Random_colors[(color + 1) % MainData.Random_colors.Length];
                    }
                }
            }

            /// <summary>
            /// Adds the company block under the key "company"; Update calls it again when company
            /// info changes.
            /// </summary>
            private void GetCompany()
            {
                AddControl(BaseVehicleUI.GetCompany(Company, Scene), "company");
            }
            /// <summary>
            /// Builds a one-column, five-row weight grid whose height is three button heights plus
            /// two item margins. Rows 1 and 3 are fixed at the item margin. Row 0 holds the hover
            /// container and both labels, the chart spans rows 1 to 4, and the coloured background
            /// panel fills row 4.
            /// </summary>
            private void GetPerformance()
            {
                int size = MainData.Size_button * 3 + MainData.Margin_content_items * 2;
                Grid _grid_performance = new Grid(new ContentRectangle(0f, 0f, 0f, size, 1f), 1, 5, SizeType.Weight);
                _grid_performance.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
                AddControl(_grid_performance, "perf");

                _grid_performance.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
                _grid_performance.SetRow(3, SizeType.Pixels, MainData.Margin_content_items);

                Panel _panel_graph = new Panel(ContentRectangle.Stretched, MainData.Panel_company_back_bottom);
                _panel_graph.Margin_local = new FloatSpace(-MainData.Margin_content + MainData.Margin_content_items + 2, 0f);
                _panel_graph.Color = Company.Color_secondary;
                _panel_graph.use_multi_texture = true;
                // Rows_count − 4 gives a span of one row, so the panel covers only row 4, behind
                // the bottom of the chart.
                _grid_performance.Transfer(_panel_graph, 0, 4, _grid_performance.Columns_count, _grid_performance.Rows_count - 4);

                ControlContainer _container_performance = new ControlContainer(ContentRectangle.Stretched);
                _container_performance.mouse_pass = false;
                _grid_performance.Transfer(_container_performance, 0, 0, 1, 1);

                // The performance tooltip is built fresh each time the mouse rests on the top row.
                _container_performance.OnMouseStillTime += () => GetPerformanceTooltip(_container_performance);

                label_balance = LabelPresets.GetBold("", Scene.Engine);
                label_balance.horizontal_alignment = HorizontalAlignment.Right;
                label_balance.Margin_local = new FloatSpace(MainData.Margin_content);
                // Both labels share cell (0,0): balance is right-aligned, and efficiency keeps the
                // default alignment.
                _grid_performance.Transfer(label_balance, 0, 0, 1, 1);

                label_efficiency = LabelPresets.GetBold("", Scene.Engine);
                label_efficiency.Margin_local = new FloatSpace(MainData.Margin_content);
                _grid_performance.Transfer(label_efficiency, 0, 0, 1, 1);

                // The chart takes its values from GetValue and fills its hover tooltip through
                // UpdateGraphTooltip.
                IControl chart = ChartLine.GetSingle(new GraphSettings(GetValue, 12, -1, -1, 2, 2f)
                {
                    update_tooltip = UpdateGraphTooltip
                }, true, Company.GetGridColor());

                _grid_performance.Transfer(chart, 0, 1, 1, 4);
                chart.Margin_local = new FloatSpace(MainData.Margin_content);
            }
            /// <summary>
            /// The hovered point id is used directly as the month offset, the same way offset 1 is
            /// labelled last month in GetPerformanceTooltip. The efficiency and passenger lines are
            /// delegates over _date, so they read Line whenever the tooltip calls them.
            /// </summary>
            private void UpdateGraphTooltip(TooltipPreset tooltip, GraphSettings settings, int id)
            {
                DateOffset _date = new DateOffset(Scene.Session);
                _date.month_offset = id;

                tooltip.Header.Text = settings.get(id).GetBalance(Scene.currency);
                tooltip.AddStatsLine(Localization.GetGeneral("time_date"), _date.ToString(), false, 0, "date");
                tooltip.AddSeparator("sep");
                tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), delegate () { return (Line.GetEfficiency(_date) / 100f).Percent(); }, false, 0, "eff");
                tooltip.AddStatsLine(Localization.GetGeneral("passengers"), delegate () { return Line.GetThroughput(_date).CleanNumber(); }, false, 0, "pax");
            }
            /// <summary>
            /// Balance of the line at the given step offset, as the chart requests it.
            /// </summary>
            private long GetValue(int step)
            {
                return Line.GetBalanceOffset(step);
            }
            /// <summary>
            /// Builds three blocks of balance, efficiency and passengers: the quarter average, the
            /// current month, and the month with offset 1. Every value is a delegate, so it reads
            /// Line when the tooltip calls it rather than when the tooltip is built.
            /// </summary>
            private void GetPerformanceTooltip(IControl parent)
            {
                TooltipPreset _tooltip = TooltipPreset.Get(Localization.GetVehicle("performance"), Scene.Engine);

                _tooltip.AddDescription(Localization.GetInfo("balance_quarter"));
                _tooltip.AddStatsLine(Localization.GetGeneral("balance"), delegate () { return Line.GetQuarterAverage().GetBalanceWithPlus(Scene.currency); }, false);
                _tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), delegate () { return (Line.GetQuarterAverageEfficiency() / 100f).Percent(); }, false);
                _tooltip.AddStatsLine(Localization.GetGeneral("passengers"), delegate () { return Line.GetQuarterAverageThroughput().CleanNumber(); }, false);

                _tooltip.AddSeparator();

                _tooltip.AddBoldLabel(Localization.GetVehicle("this_month"));
                _tooltip.AddStatsLine(Localization.GetGeneral("balance"), delegate () { return Line.GetBalance().GetBalanceWithPlus(Scene.currency); }, false);
                _tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), delegate () { return (Line.GetEfficiency() / 100f).Percent(); }, false);
                _tooltip.AddStatsLine(Localization.GetGeneral("passengers"), delegate () { return Line.GetThroughput().CleanNumber(); }, false);

                _tooltip.AddSeparator();

                DateOffset _offset = new DateOffset(Scene.Session);
                _offset.month_offset = 1;
                _tooltip.AddBoldLabel(Localization.GetVehicle("last_month"));
                _tooltip.AddStatsLine(Localization.GetGeneral("balance"), delegate () { return Line.GetBalance(_offset).GetBalanceWithPlus(Scene.currency); }, false);
                _tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), delegate () { return (Line.GetEfficiency(_offset) / 100f).Percent(); }, false);
                _tooltip.AddStatsLine(Localization.GetGeneral("passengers"), delegate () { return Line.GetThroughput(_offset).CleanNumber(); }, false);
                _tooltip.AddToControlAuto(parent);
            }

            /// <summary>
            /// The edit button exists only on the player's own lines.
            /// </summary>
            private void GetRouteEdit()
            {
                if (Company != Scene.Session.GetPlayer()) return;

                Button _edit = ButtonPresets.TextBlack(new ContentRectangle(0f, 0f, 0f, MainData.Size_button, 1f),
                    Localization.GetVehicle("edit_route"), Scene.Engine).Control;
                _edit.horizontal_alignment = HorizontalAlignment.Center;
                _edit.Margin_local = new FloatSpace(MainData.Size_button * 2, MainData.Margin_content_items);
                AddControl(_edit, "edit");
                _edit.OnButtonPress += Edit;
            }
            /// <summary>
            /// Hands control to a route-editing action for this Line. When the edit changes the
            /// cities or cyclic flag, RouteChanged in Update replaces the panel.
            /// </summary>
            private void Edit()
            {
                CreateNewRouteAction action = new CreateNewRouteAction(Scene, Line, null);
                Scene.SetOverrideAction(action);
            }

            /// <summary>
            /// Snapshot of Instructions.Cities compared by RouteChanged.
            /// </summary>
            private CityUser[] route;
            /// <summary>
            /// Height is one button per city, plus n−2 more for a non-cyclic route. For example, 4
            /// non-cyclic cities give 6 button heights. The cap is the UI height minus 1200,
            /// clamped to the range 200 to 600: a 2000 tall UI gives 800, cut to 600, and 1300
            /// gives 100, raised to 200. The list keeps its full height; only when that exceeds the
            /// cap is it wrapped in a vertical scroll of the capped height.
            /// </summary>
            private void GetRoute()
            {
                this.route = Line.Instructions.Cities;
                int size = MainData.Size_button * Line.Instructions.Cities.Length;
                if(!Line.Instructions.Cyclic)
                {
                    size += MainData.Size_button * (Line.Instructions.Cities.Length - 2);
                }

                int max_size = size;
                int max_float = (int)(Scene.UI.controls.Size_local.Y - 1200f);
                if (max_float > 600) max_float = 600;
                else if (max_float < 200) max_float = 200;
                if (size > max_float)
                {
                    size = max_float;
                }

                ControlCollection route = new ControlCollection(new ContentRectangle(0f, 0f, 0f, max_size, 1f));
                route.horizontal_alignment = HorizontalAlignment.Center;
                PopulateRoute(route);


                if (max_size == size)
                {
                    route.Margin_local = new FloatSpace(MainData.Margin_content, 0f);
                    AddControl(route, "route");
                }
                else
                {
                    IControl scroll = ScrollPreset.GetVertical(new ContentRectangle(0f, 0f, 0f, size, 1f), route, ContentPreset.GetScrollSettings());
                    scroll.horizontal_alignment = HorizontalAlignment.Center;
                    scroll.Margin_local = new FloatSpace(MainData.Margin_content, 0f);
                    AddControl(scroll, "route");
                }
            }
            /// <summary>
            /// Adds a row for the cycle's starting position, then moves and adds rows until Current
            /// is back at 0. The loop therefore ends only when RouteCycle returns to index 0.
            /// </summary>
            private void PopulateRoute(ControlCollection route)
            {
                RouteCycle cycle = new RouteCycle();
                float y = 0f;
                GetRouteControl(route, cycle, ref y);

                cycle.Move(Line.Instructions);

                while(cycle.Current != 0)
                {
                    GetRouteControl(route, cycle, ref y);
                    cycle.Move(Line.Instructions);
                }
            }
            /// <summary>
            /// Stacks one button per visit at y and advances y by the button's total height. The
            /// number label is Current + 1, so a city visited twice shows the same number both
            /// times. The first press makes the city the tracked target; a press while it is
            /// already tracked selects it.
            /// </summary>
            private void GetRouteControl(ControlCollection route, RouteCycle cycle, ref float y)
            {
                CityUser _city = Line.Instructions.Cities[cycle.Current];
                Button _button = ButtonPresets.GetBlack(new ContentRectangle(0f, y, 0f, MainData.Size_button, 1f), Scene.Engine, out ControlCollection _back);
                _button.horizontal_alignment = HorizontalAlignment.Center;
                y += _button.Size_local_total.Y;
                route.Transfer(_button);
                _button.OnMouseStillTime += () => GeneralTooltips.GetCity(Scene.Engine, _city)
                    .AddToControlAuto(_button);
                _button.OnButtonPress += () =>
                {
                    if (Scene.tracking == _city)
                        _city.Select(Scene, true);
                    else Scene.tracking = _city;
                };

                Grid _grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Weight);
                _grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
                _back.Transfer(_grid);

                Label _line = LabelPresets.GetBold(StrConversions.CleanNumber(cycle.Current + 1) + ".", Scene.Engine);
                _line.horizontal_alignment = HorizontalAlignment.Left;
                _grid.Transfer(_line, 0, 0, 1, 1);

                Label _text = LabelPresets.GetBold(_city.GetNameWithIcon(Scene), Scene.Engine);
                _grid.Transfer(_text, 1, 0, 1, 1);
            }

            /// <summary>
            /// Called from Construct and again from ToggleSelection. Resetting items to empty makes
            /// the next UpdateVehicles rebuild every row into the new `vehicles` collection. The
            /// grid has three rows: action buttons, a margin, and the scrolling list. The grid
            /// fades in and fades out when closed.
            /// </summary>
            private void GetVehicles()
            {
                items = new VehicleItem[0];
                int size = MainData.Size_button * 6 + MainData.Margin_content_items * 4;
                Grid _grid = new Grid(new ContentRectangle(0f, 0f, 0f, size, 1f), 1, 3, SizeType.Weight);
                _grid.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content_items, MainData.Margin_content_items, MainData.Margin_content_items);
                _grid.Opacity = 0f;

                AddControl(_grid, "vehicles");

                _grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);

                _grid.SetAnimation(AnimationPresets.Opacity(1f, 0.3f));
                _grid.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.3f));

                vehicles = new ControlCollection(ContentRectangle.Zero);
                vehicles.horizontal_alignment = HorizontalAlignment.Center;
                IControl scrollbar = ScrollPreset.GetVertical(ContentRectangle.Stretched, vehicles, ContentPreset.GetScrollSettings());
                _grid.Transfer(scrollbar, 0, 2, 1, 1);

                // For other companies the button row is set to zero height and no actions are
                // created.
                if (Company != Scene.Session.GetPlayer())
                {
                    _grid.SetRow(0, SizeType.Pixels, 0f);
                    return;
                }

                _grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
                // Nine columns: toggle at 0, buy at 2, which takes the remaining weight, replace
                // at 4, duplicate at 6 and sell at 8. The odd columns are fixed margins.
                Grid _grid_buttons_top = new Grid(ContentRectangle.Stretched, 9, 1, SizeType.Weight);
                _grid_buttons_top.Margin_local = new FloatSpace(0f, 0f, MainData.Margin_content, 0f);
                _grid.Transfer(_grid_buttons_top, 0, 0, 1, 1);

                _grid_buttons_top.SetColumn(0, SizeType.Pixels, MainData.Size_button);
                _grid_buttons_top.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
                _grid_buttons_top.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
                _grid_buttons_top.SetColumn(4, SizeType.Pixels, MainData.Size_button);
                _grid_buttons_top.SetColumn(5, SizeType.Pixels, MainData.Margin_content_items);
                _grid_buttons_top.SetColumn(6, SizeType.Pixels, MainData.Size_button);
                _grid_buttons_top.SetColumn(7, SizeType.Pixels, MainData.Margin_content_items);
                _grid_buttons_top.SetColumn(8, SizeType.Pixels, MainData.Size_button);
                Button _select = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_toggle, Scene.Engine).Control;
                _grid_buttons_top.Transfer(_select, 0, 0, 1, 1);
                _select.OnMouseStillTime += () => GetToggleSelectionTooltip(_select);
                _select.OnButtonPress += ToggleSelection;

                Button _buy = ButtonPresets.TextBlue(ContentRectangle.Stretched, Localization.GetVehicle("buy_a_vehicle"), Scene.Engine).Control;
                _grid_buttons_top.Transfer(_buy, 2, 0, 1, 1);
                // Price starts at zero, so only the hub cost that GetHub adds is passed to the
                // selection list. The picked vehicle is handled by OnVehicleSelect.
                _buy.OnButtonPress += () => 
                {
                    NewRouteSettings _settings = GetNewRouteSettings();
                    long price = 0L;
                    CityUser hub_city;
                    GetHub(_settings, ref price, out hub_city);

                    CreateNewRouteAction.GenerateVehiclesSelection(OnVehicleSelect, VehicleIsSelected,
                        _settings, Main_control, Scene, false, "ve_buy_" + Line.Vehicle_type.ToString(),
                        InfoUI.GetFlagFromType(Line.Vehicle_type), price);
                };

                Button _duplicate = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_duplicate, Scene.Engine).Control;
                _grid_buttons_top.Transfer(_duplicate, 6, 0, 1, 1);
                _duplicate.OnMouseStillTime += () => BaseVehicleUI.GetDuplicateTooltip(_duplicate, Line.GetVehicles(), Scene, selected);
                // After duplicating, nested controls such as the tooltip are cleared and the
                // selection is emptied and saved.
                _duplicate.OnButtonPress += () =>
                {
                    BaseVehicleUI.Duplicate(Line.GetVehicles(), Scene, selected);
                    _duplicate.Ui.ClearNestedControls();
                    ClearSelection();
                };

                Button _replace = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_replace, Scene.Engine).Control;
                _grid_buttons_top.Transfer(_replace, 4, 0, 1, 1);
                // ClearSelection is passed as the callback of the upgrade dialog.
                _replace.OnButtonPress += () =>
                {
                    _replace.Ui.ClearNestedControls();
                    UpgradeUI.Get(Main_control, selected.ToArray(), Scene, ClearSelection);
                };

                Button _sell = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_trash, Scene.Engine).Control;
                _grid_buttons_top.Transfer(_sell, 8, 0, 1, 1);
                _sell.OnMouseStillTime += () => BaseVehicleUI.GetSellTooltip(_sell, Line.GetVehicles(), Scene, selected);
                // The selection is not cleared here. Once the row count changes,
                // RepopulateVehicles runs ValidateSelection, which drops vehicles that are
                // destroyed or no longer on the line.
                _sell.OnButtonPress += () =>
                {
                    BaseVehicleUI.SellVehicles(Line.GetVehicles(), Scene, selected);
                };

                // Each frame, the toggle is enabled only when the line has vehicles, and the bulk
                // actions only when there is also a selection.
                _grid_buttons_top.OnUpdate += delegate ()
                {
                    _select.Enabled = Line.Vehicles > 0;
                    _duplicate.Enabled = _replace.Enabled = _sell.Enabled = Line.Vehicles > 0 && selected.Count > 0;
                };
            }
            /// <summary>
            /// Rows are not rebuilt here. Each row's OnUpdate sees the empty selection and turns
            /// its toggle off. SaveSelected then removes the history key.
            /// </summary>
            private void ClearSelection()
            {
                selected.Clear();
                SaveSelected();
            }
            private void GetToggleSelectionTooltip(IControl parent)
            {
                TooltipPreset _tooltip = TooltipPreset.Get(Localization.GetVehicle("select_deselect"), Scene.Engine);
                _tooltip.AddToControlAbove(parent);
            }
            /// <summary>
            /// If nothing is selected, every route's vehicle is selected; otherwise the selection
            /// is emptied. GetVehicles rebuilds the rows so each toggle shows the new state before
            /// it is saved.
            /// </summary>
            private void ToggleSelection()
            {
                if(selected.Count == 0)
                {
                    for(int i = 0; i < Line.Routes.Count; i ++)
                    {
                        selected.Add(Line.Routes[i].Vehicle);
                    }
                }
                else
                {
                    selected.Clear();
                }
                GetVehicles();
                SaveSelected();
            }
            private string GetSelectedHisyory()
            {
                return Company.ID.ToString() + "_" + Line.ID.ToString() + "_s";
            }
            /// <summary>
            /// An empty selection removes the key. A selection as large as Routes or larger is
            /// stored as "all". Otherwise the position of each selected vehicle's Route in
            /// Line.Routes is joined with '.', in selection order, so "2.0" is possible. Vehicles
            /// whose route is not found are left out.
            /// </summary>
            private void SaveSelected()
            {
                if (selected.Count == 0)
                {
                    UIHistory.Remove(GetSelectedHisyory());
                    return;
                }
                if (selected.Count >= Line.Routes.Count)
                {
                    UIHistory.Add(GetSelectedHisyory(), "all");
                    return;
                }

                string result = "";
                for (int i = 0; i < selected.Count; i++)
                {
                    int index = Line.Routes.Find(a => a == selected[i].Route);
                    if (index != -1)
                    {
                        if (result.Length > 0)
                            result += ".";
                        result += index.ToString();
                    }
                }
                UIHistory.Add(GetSelectedHisyory(), result);
            }
            /// <summary>
            /// Walks backwards so RemoveAt does not shift entries that are still to be checked.
            /// </summary>
            private void ValidateSelection()
            {
                for(int i = selected.Count - 1; i >= 0; i --)
                {
                    if(selected[i].Destroyed || !Line.Routes.Contains(selected[i].Route))
                    {
                        selected.RemoveAt(i);
                    }
                }
            }
            /// <summary>
            /// New settings holding the line's cities and cyclic flag, used both for the buy list
            /// and for the route that is created.
            /// </summary>
            private NewRouteSettings GetNewRouteSettings()
            {
                NewRouteSettings settings = new NewRouteSettings(0);
                settings.Cities.Add(Line.Instructions.Cities);
                settings.cyclic = Line.Instructions.Cyclic;

                return settings;
            }
            /// <summary>
            /// True when the item's vehicle type differs from the line's Vehicle_type.
            /// </summary>
            private bool VehicleIsSelected(ExplorerVehicleEntity item)
            {
                return Line.Vehicle_type != Line.GetVehicleType(item.Entity);
            }            
            /// <summary>
            /// The item must pass VehicleIsValid, and the company must have at least one in
            /// inventory. The vehicle id is then encoded by kind: a plane keeps its ID, and road,
            /// ship and train vehicles add 1000000, 2000000 and 3000000, so train ID 12 becomes
            /// 3000012. Other entity kinds leave settings.vehicle as constructed.
            /// </summary>
            private void OnVehicleSelect(ExplorerVehicleEntity item)
            {
                if (!CreateNewRouteAction.VehicleIsValid(item, Scene)) return;

                if (Company.GetInventory(item.Entity, item.Country, Scene) <= 0)
                {
                    VehicleBaseUser.GetDuplicateError(Scene, "");
                    return;
                }

                NewRouteSettings settings = GetNewRouteSettings();

                if (item.Entity is PlaneEntity)
                {
                    settings.vehicle = item.Entity.ID;
                }
                else if (item.Entity is RoadVehicleEntity)
                {
                    settings.vehicle = item.Entity.ID + 1000000;
                }
                else if (item.Entity is ShipEntity)
                {
                    settings.vehicle = item.Entity.ID + 2000000;
                }
                else if (item.Entity is TrainEntity)
                {
                    settings.vehicle = item.Entity.ID + 3000000;
                }

                CreateNewVehicle(settings);
            }
            /// <summary>
            /// Scans the route cities for a player hub. The first hub with a free slot wins and
            /// ends the scan; otherwise the first hub found is kept. Example: A has no hub, B is at
            /// capacity and C has room. Then hub_city goes A, B, C, and hub ends as C with no price
            /// added. Without C, hub stays B, and if B.Full() is true the next-level price is
            /// added. With no hub anywhere, the default hub price scaled by the session price
            /// adjust is added. Price is by ref, so the caller's running total grows.
            /// </summary>
            private Hub GetHub(NewRouteSettings route, ref long price, out CityUser hub_city)
            {
                Hub hub = null;

                hub_city = null;
                for (int i = 0; i < route.Cities.Count; i++)
                {
                    Hub _hub = route.Cities[i].GetHub(Scene.Session.Player);

                    if (_hub != null)
                    {
                        // hub_city follows the hub that is kept. It falls
                        // back to the first city only when no hub is found at all.
                        if (hub == null || _hub.Vehicles.Count < _hub.Max_vehicles)
                            hub_city = route.Cities[i];
                        if (_hub.Vehicles.Count < _hub.Max_vehicles)
                        {
                            hub = _hub;
                            break;
                        }
                        else
                        {
                            if (hub == null)
                            {
                                hub = _hub;
                            }
                        }
                    }
                    else
                    {
                        if (hub_city == null)
                        {
                            hub_city = route.Cities[i];
                        }
                    }
                }

                if (hub == null)
                {
                    price += (long)(MainData.Defaults.Hub_price * Scene.Session.GetPriceAdjust());
                }
                else if (hub.Full())
                {
                    price += hub.GetNextLevelPrice(Scene.Session);
                }
                return hub;
            }
            /// <summary>
            /// Total price is the vehicle's price at the first city plus the hub cost. If it
            /// exceeds the player's wealth and cheats are off, an error dialog and sound end the
            /// call. With no hub on the route and at least one hub owned elsewhere, the player
            /// confirms first, and confirming proceeds with a null hub so a hub is bought in
            /// hub_city. With no hubs owned at all, the purchase goes ahead without asking.
            /// </summary>
            private void CreateNewVehicle(NewRouteSettings route)
            {
                long price = route.GetVehicleEntity().GetPrice(Scene, Scene.Session.GetPlayer(), route.Cities[0]);
                Hub hub = GetHub(route, ref price, out CityUser hub_city);
                if(price > Scene.Session.GetPlayer().Wealth && !Company.Cheats)
                {
                    ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null,
                        null, delegate () { }, Scene.Engine, null, null, price, null);
                    MainData.Sound_error.Play(1f);
                    return;
                }

                if(hub == null && Scene.Session.GetPlayer().Hubs > 0)
                {
                    ConfirmUI.Get(Localization.GetInfrastructure("create_a_route"), Localization.GetInfo("create_a_route_with_hub").Replace("{city}", route.Cities[0].GetNameWithIcon(Scene)), 
                        delegate () {  },
                        delegate ()
                        {
                            DoCreateNewVehicle(route, null, hub_city);
                        }, Scene.Engine, null, null, price, null);
                    return;
                }
                DoCreateNewVehicle(route, hub, hub_city);
            }
            /// <summary>
            /// Returns with an error sound when there is neither a hub nor a city to place one. The
            /// hub purchase or upgrade command is queued before the route command.
            /// </summary>
            private void DoCreateNewVehicle(NewRouteSettings route, Hub hub, CityUser hub_city)
            {
                if(hub == null && hub_city == null)
                {
                    MainData.Sound_error.Play(1f);
                    return;
                }
                if (hub == null)
                {
                    Scene.Session.Commands.Add(new CommandBuyHub(Scene.Session.GetPlayer().ID, hub_city.City.City_id, false, false));
                }
                else if (hub.Full())
                {
                    Scene.Session.Commands.Add(new CommandUpgradeHub(Scene.Session.GetPlayer().ID, hub_city.City.City_id, true));
                }

                MainData.Sound_buy.Play(1f);
                Scene.Session.Commands.Add(new CommandNewRoute(Scene.Session.GetPlayer().ID, route, true, null));
            }


            /// <summary>
            /// Rebuilds the rows when their count differs from Line.Vehicles or when any row's
            /// vehicle differs from the vehicle of the route at the same index.
            /// </summary>
            private void UpdateVehicles()
            {
                if (items.Length != Line.Vehicles)
                {
                    RepopulateVehicles();
                    return;
                }
                for(int i = 0; i < Line.Routes.Count; i++)
                {
                    if(items[i].Vehicle != Line.Routes[i].Vehicle)
                    {
                        RepopulateVehicles();
                        return;
                    }
                }
            }
            /// <summary>
            /// Prunes the selection first, so rows are built against valid vehicles. Get moves
            /// reusable rows out of the old items array by nulling their slots; any rows still left
            /// there belong to vehicles that are gone and are closed with animation. Rows are then
            /// stacked by height: new rows, still at zero opacity, are placed directly at their y
            /// and fade in, while reused rows animate to their new y. The list height is set to the
            /// total, and the grandparent is marked dirty so its size is recomputed.
            /// </summary>
            private void RepopulateVehicles()
            {
                ValidateSelection();
                VehicleItem[] _items = new VehicleItem[Line.Vehicles];
                for (int i = 0; i < Line.Vehicles; i++)
                {
                    _items[i] = Get(Line.Routes[i].Vehicle);
                }

                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i] != null)
                    {
                        items[i].Control.CloseWithAnimation(true);
                    }
                }

                items = _items;
                int y = 0;
                for (int i = 0; i < items.Length; i++)
                {
                    if (items[i].Control.Opacity == 0f)
                    {
                        items[i].Control.Location_local = new Vector2(0, y);
                    }

                    Animation ani = AnimationPresets.Opacity(1f, 0.2f);
                    ani.Add(AnimationPresets.Location(new Vector2(0, y), 0.2f));
                    items[i].Control.SetAnimation(ani);
                    y += (int)items[i].Control.Size_local_total.Y;
                }
                vehicles.Size_local = new Vector2(0f, y);
                vehicles.Parent.Parent.dirty_size = true;
            }
            /// <summary>
            /// Vehicles chosen for bulk actions; saved through SaveSelected and restored by
            /// LoadSelected.
            /// </summary>
            GrowArray<VehicleBaseUser> selected;
            /// <summary>
            /// Returns the existing row for the vehicle if there is one, nulling its slot so it is
            /// neither reused twice nor closed afterwards. Otherwise it builds a new row, starting
            /// fully transparent for RepopulateVehicles to fade in.
            /// </summary>
            private VehicleItem Get(VehicleBaseUser vehicle)
            {
                for(int i = 0; i < items.Length; i ++)
                {
                    if (items[i] != null && items[i].Vehicle == vehicle)
                    {
                        VehicleItem ved = items[i];
                        items[i] = null;
                        return ved;
                    }
                }

                // Three columns: toggle, margin, and the main button. Both of the first two are
                // zero width for other companies. The selection highlight image sits under all
                // columns.
                Grid _grid = new Grid(new ContentRectangle(0f, 0f, 0f, MainData.Size_button, 1f), 3, 1, SizeType.Weight);
                _grid.horizontal_alignment = HorizontalAlignment.Center;
                _grid.Margin_local = new FloatSpace(0f, MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items);
                _grid.Opacity = 0f;
                vehicles.Transfer(_grid);

                Image _selection = new Image(ContentRectangle.Stretched, MainData.Panel_gradient_left);
                _selection.Margin_local = new FloatSpace(0f, 0f);
                _selection.Opacity = 0f;
                _selection.Color = LabelPresets.Color_main;
                _grid.Transfer(_selection, 0, 0, _grid.Columns_count, _grid.Rows_count);

                _grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);

                if (Company != Scene.Session.GetPlayer())
                {
                    _grid.SetColumn(0, SizeType.Pixels, 0f);
                    _grid.SetColumn(1, SizeType.Pixels, 0f);
                }
                else
                {
                    _grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
                    _grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
                }

                Button _button = ButtonPresets.GetBlack(ContentRectangle.Stretched, Scene.Engine, out ControlCollection back);
                _grid.Transfer(_button, 2, 0, 1, 1);
                // Pressing a row selects the vehicle and makes it the tracked target.
                _button.OnButtonPress += () =>
                {
                    vehicle.Select(Scene);
                    Scene.tracking = vehicle;
                };

                _button.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
                _button.OnMouseStillTime += () => HubUI.GetVehicleTooltip(vehicle, _grid, Scene);

                Label _label = LabelPresets.GetBold(vehicle.GetName(), Scene.Engine);
                _label.Margin_local = new FloatSpace(MainData.Margin_content);
                back.Transfer(_label);

                // The placeholder text is replaced on the first update below.
                Label _balance = LabelPresets.GetBold("5", Scene.Engine);
                _balance.horizontal_alignment = HorizontalAlignment.Right;
                _balance.Margin_local = new FloatSpace(MainData.Margin_content);
                _balance.Opacity = 0.5f;
                back.Transfer(_balance);

                // Each frame, shows the vehicle's quarter-average balance, coloured negative below
                // zero.
                _balance.OnUpdate += () =>
                {
                    long balance = vehicle.Balance.GetQuarterAverage();
                    if (balance < 0L)
                    {
                        _balance.Color = LabelPresets.Color_negative;
                    }
                    else
                    {
                        _balance.Color = LabelPresets.Color_positive;
                    }
                    _balance.Text = balance.GetBalance(Scene.currency);
                };

                // Rows of other companies get no toggle.
                if(Company != Scene.Session.GetPlayer())
                {
                    return new VehicleItem(_grid, vehicle);
                }

                ButtonItem _select = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_toggle_off, Scene.Engine);
                _grid.Transfer(_select.Control, 0, 0, 1, 1);

                // A restored or already selected vehicle starts with the highlight and the on
                // icon.
                if(selected.Contains(vehicle))
                {
                    _selection.Opacity = 1f;
                    _select.Icon.Graphics = MainData.Icon_toggle_on;
                }

                // Turns the toggle off when the selection is emptied elsewhere, as by
                // ClearSelection, without rebuilding the row.
                _select.Control.OnUpdate += delegate ()
                {
                    if (selected.Count == 0 && _select.Icon.Graphics == MainData.Icon_toggle_on)
                    {
                        _select.Icon.Graphics = MainData.Icon_toggle_off;
                        _selection.SetAnimation(AnimationPresets.Opacity(0f, 0.2f, Keyframe.EaseIn));
                    }
                };
                // Adds or removes the vehicle, animates the highlight, and saves the selection
                // after each press.
                _select.Control.OnButtonPress += delegate ()
                {
                    if (selected.Contains(vehicle))
                    {
                        selected.Remove(vehicle);
                        _select.Icon.Graphics = MainData.Icon_toggle_off;
                        _selection.SetAnimation(AnimationPresets.Opacity(0f, 0.2f, Keyframe.EaseIn));
                    }
                    else
                    {
                        selected.Add(vehicle);
                        _select.Icon.Graphics = MainData.Icon_toggle_on;
                        _selection.SetAnimation(AnimationPresets.Opacity(1f, 0.2f, Keyframe.EaseOut));
                    }
                    SaveSelected();
                };

                return new VehicleItem(_grid, vehicle);
            }

            /// <summary>
            /// Pairs a row control with its vehicle so UpdateVehicles can compare by vehicle and
            /// Get can reuse rows.
            /// </summary>
            public class VehicleItem
            {
                public VehicleItem(IControl control, VehicleBaseUser vehicle)
                {
                    Control = control;
                    Vehicle = vehicle;
                }
                public IControl Control { get; }
                public VehicleBaseUser Vehicle { get; }
            }

            /// <summary>
            /// Writes the company ID and then the Line ID; SetData reads them back in the same
            /// order.
            /// </summary>
            public void GetData(SavingStream stream)
            {
                stream += Company.ID;
                stream += Line.ID;
            }
            /// <summary>
            /// Reads the company as a ushort index into Companies, then an int used as an index
            /// into the company's Lines. An index outside that list falls back to Lines[0].
            /// </summary>
            private void SetData(ReadingStream stream, GameScene scene)
            {
                Company = scene.Session.Companies[(ushort)stream];
                int id = (int)stream;
                if (id < Company.Line_manager.Lines.Count)
                    Line = Company.Line_manager.Lines[id];
                else Line = Company.Line_manager.Lines[0];
            }
        }
}
