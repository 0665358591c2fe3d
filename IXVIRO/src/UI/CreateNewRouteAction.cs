/*
 * Runs a route-planning window over the game map, where the player picks cities, orders them,
 * chooses a vehicle and confirms, which queues purchase and route commands on the session. The
 * constructor fills route (a NewRouteSettings) from an edited vehicle, an edited line, given
 * settings or the saved draft in last_route, then builds the panel. Update is the per-frame step:
 * it handles hotkeys and drag reordering, and it rebuilds the list rows (route_ui), the map
 * markers (cities_ui) and the leg arrows (paths) whenever route.Cities no longer matches
 * cities_ui. GetHub decides which hub the route uses and feeds GetPrice, CanCreate and the create
 * chain Create → CreateSecondStep → DoCreate. Close saves or drops the draft, destroys markers and
 * arrows and sets finished, after which Update does nothing.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Explorer;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.UI
{
    /// <summary>
    /// The route planning window. It creates a new route, or changes the route of an existing
    /// vehicle (edit is a VehicleBaseUser) or a line (edit is a Line). It owns the map markers and
    /// path arrows and destroys them on Close.
    /// </summary>
    public class CreateNewRouteAction : IOverrideAction
    {
        /// <summary>
        /// One row of the route list, or one city marker on the map. Flag 1 marks the repeated
        /// first city of a cyclic route. For distance rows Flag holds the vehicle kind, To is the
        /// next city and Button is the buy road or rails button.
        /// </summary>
        private struct CityUI
        {
            /// <summary>
            /// Map anchor for a city marker, set only by GetCityUI and carried over by
            /// GenerateWorldCities. List rows leave it null. Close and GenerateWorldCities call
            /// Destroy on it for every entry of cities_ui, so each entry there must carry one.
            /// </summary>
            public UIUser ui_user;

            public byte Flag { get; private set; }
            public CityUser City { get; private set; }
            public CityUser To { get; private set; }
            public Button Button { get; private set; }
            public IControl Control { get; private set; }
            public Label Label_a { get; private set; }
            public Label Label_b { get; private set; }

            /// <summary>
            /// Label_b is passed only for distance rows, where Label_a shows the leg distance and
            /// Label_b the journey time. City rows and map markers pass a single label, and the
            /// flag default of 0 marks an ordinary city row.
            /// </summary>
            public CityUI(CityUser city, IControl control, Label label_a, Label label_b = null, byte flag = 0, CityUser to = null, Button button = null)
            {
                ui_user = null;
                City = city;
                Control = control;
                Label_a = label_a;
                Label_b = label_b;
                Flag = flag;
                To = to;
                Button = button;
            }
        }

        private static int Width_route_item => 200;
        private static int Height_route_item => 64;

        /// <summary>
        /// Panel width. GetButtons also compares the cyclic-toggle label against a third of it and
        /// sizes the error area to a third of it.
        /// </summary>
        private static int Width_base => 1000;
        /// <summary>
        /// Base panel height in UI units, before GetMainControl takes three button heights off on
        /// short screens.
        /// </summary>
        private static int Height => 520;

        public Hub Hub { get; private set; }
        public Button Button_add_city { get; private set; }
        /// <summary>
        /// Holds the most recent buy-road or buy-rails button made by GetRoadButton, whichever
        /// distance row it belongs to.
        /// </summary>
        public Button BUtton_buy_road { get; private set; }

        /// <summary>
        /// A serialized draft of the last unfinished new route. It is shared across windows and
        /// restored once by the next fresh window.
        /// </summary>
        public static byte[] last_route;
        private GameScene scene;

        /// <summary>
        /// Null for a new route, otherwise the VehicleBaseUser or Line whose route is being
        /// changed. Pricing, validation, labels and the create path all branch on its runtime type.
        /// </summary>
        private object edit;

        private Label label_distance;
        private Label label_time;
        private Label label_price;
        private IControl add_city;

        /// <summary>
        /// Negative distance from the top of the grabbed row to the cursor, in local list units.
        /// UpdateDrag adds it to the cursor's Y, so the row keeps the point where it was grabbed
        /// instead of snapping its top edge to the cursor.
        /// </summary>
        private float drag_offset;
        /// <summary>
        /// City whose row is being dragged, or null when no drag is running. The row's OnMousePress
        /// sets it, and FinishDrag or a route of fewer than two cities clears it.
        /// </summary>
        private CityUser drag_selected;

        private Panel main_panel;
        private Grid main_grid;

        /// <summary>
        /// Header container that holds the choose-vehicle button, an editing label or the chosen
        /// vehicle's button. vehicle_control is whichever of these is current, and it is closed
        /// before a replacement is added.
        /// </summary>
        private ControlCollection select_a_vehicle;
        private IControl vehicle_control;

        /// <summary>
        /// Set once by Close. After that Update, Clear and Close return at once.
        /// </summary>
        private bool finished;
        /// <summary>
        /// One-shot request set by the error tooltip and consumed by the choose-vehicle button's
        /// OnUpdate.
        /// </summary>
        private bool highlight_vehicle;

        /// <summary>
        /// The route being built. Clear replaces this object with a new one, so code reads it
        /// through the field each time instead of holding its own reference.
        /// </summary>
        private NewRouteSettings route;

        /// <summary>
        /// City where the route's hub is or would be built, chosen by GetHub. It is null when no
        /// route city has a player hub and none can host a new one, and CanCreate then refuses.
        /// </summary>
        private CityUser hub_city;

        /// <summary>
        /// Scrollable list that holds the route rows and the add-city button. GenerateRoute checks
        /// whether its first child is a Label to tell that the empty-route hint is showing.
        /// </summary>
        private ControlCollection route_collection;
        /// <summary>
        /// List rows in display order: city, distance, city, distance, …, and on a cyclic route a
        /// closing distance row plus the repeated first city. RepositionCities relies on city i
        /// sitting at index i * 2 and its leg at i * 2 + 1.
        /// </summary>
        private GrowArray<CityUI> route_ui;
        /// <summary>
        /// Map markers, one per route city in route order once GenerateWorldCities has run.
        /// CitiesSame compares route.Cities against it to detect any add, remove or reorder.
        /// </summary>
        private GrowArray<CityUI> cities_ui;

        /// <summary>
        /// Arrows drawn on the map for the route's legs. ValidatePaths rebuilds it, and it is null
        /// after Close.
        /// </summary>
        private PathArrow[] paths;

        /// <summary>
        /// Preview arrow shown while a buy-road or buy-rails tooltip is open. The tooltip builders
        /// destroy any earlier one before making a new one, so at most one exists.
        /// </summary>
        private PathArrow path_tooltip;

        public NewRouteSettings Settings => route;
        /// <summary>
        /// First route city, with null as the fallback when the route is empty.
        /// </summary>
        public CityUser City => route.Cities.TryGet(0, null);
        public IControl Button_select_vehicle => select_a_vehicle;

        /// <summary>
        /// Builds everything in a fixed order. Route settings come first, and GetMainControl must
        /// come next because GetStats, GetRoute and GetButtons transfer their controls into
        /// main_grid. GetStats creates the distance, time and price labels, so it must run before
        /// GetVehicle, which reaches GenerateWorldCities and writes those labels.
        /// </summary>
        public CreateNewRouteAction(GameScene scene, object edit = null, NewRouteSettings settings = null)
        {
            this.scene = scene;
            this.edit = edit;

            // Both lists start with room for 8 entries and grow as cities are added.
            cities_ui = new GrowArray<CityUI>(8);
            route_ui = new GrowArray<CityUI>(8);

            if (edit is VehicleBaseUser user)
            {
                route = new NewRouteSettings(user);
            }
            else if (edit is Line line)
            {
                // A line keeps route.vehicle at -1. Its vehicle entity is applied only briefly in
                // GetDistance and on copies in GetPath. The cities and cyclic flag are copied from
                // the line's instructions so EditRouteTheSame can compare against them later.
                route = new NewRouteSettings(-1);
                route.cyclic = line.Instructions.Cyclic;
                route.Cities.Add(line.Instructions.Cities);
            }
            else
            {
                // Given settings are used as the same object, not a copy, so changes made in this
                // window are visible through the caller's reference.
                route = settings ?? new NewRouteSettings(-1);
            }

            // Starts empty so ValidatePaths and GetPath can scan it before any arrow exists.
            paths = new PathArrow[0];

            // The saved draft is restored only when opening a fresh window. It is consumed on read
            // so it applies once.
            if (edit == null && settings == null && last_route != null)
            {
                ReadingStream stream = new ReadingStream(last_route);
                SavingHeader header = new SavingHeader(Main.Version_data, Main.Version_game, scene.Demo);
                // The header is read from the front of the buffer, and route.SetData then reads
                // the route body using that header, matching the layout SaveRoute writes.
                header.SetData(stream, scene.Engine.Data);
                route.SetData(header, stream, scene);
                last_route = null;
            }

            GetMainControl();
            GetStats();
            GetRoute();
            GetButtons();

            // A choose-vehicle prompt or edit label is shown when no vehicle is chosen or while
            // editing. Otherwise the chosen vehicle's button is shown.
            if (route.vehicle == -1 || edit != null)
            {
                GetSelectAVehicle();
            }
            else
            {
                GetVehicle();
            }

            // Brings the panel above other UI whenever it is pressed.
            main_panel.OnMouseActionPress += () =>
            {
                scene.UI.MoveToTop(main_panel);
            };

            // Draws arrows for the starting cities, which may come from the edited route, the
            // given settings or the restored draft.
            ValidatePaths();
        }
        /// <summary>
        /// Stores the current new route in last_route so the next fresh window can restore it.
        /// Close(true) calls it.
        /// </summary>
        public void SaveRoute()
        {
            if (edit == null)
            {
                // The draft is written twice: first the route body, then the header followed by
                // that body. The constructor reads the header first, so this order must match it.
                SavingStream stream = new SavingStream(16);
                SavingHeader header = new SavingHeader(Main.Version_data, Main.Version_game, scene.Demo);

                // The header object is passed in while the route body is written, and the header
                // itself is written separately into the second pass.
                route.GetData(header, stream);
                last_route = stream.GetBytes();
                // The stream is cleared and reused so that the header comes first and the saved
                // body bytes are appended after it.
                stream.Clear();

                header.GetData(stream);
                stream.AddBytes(last_route);

                last_route = stream.GetBytes();
            }
            else
            {
                // Editing a vehicle or line never leaves a draft for the next new-route window.
                last_route = null;
            }
        }

        /// <summary>
        /// Per-frame step. It handles hotkeys, then the drag state, then rebuilds or refreshes
        /// rows, markers and arrows, then the price colour and arrow animation, in that order.
        /// </summary>
        public void Update()
        {
            if (finished)
                return;

            // Puts the panel back into the UI if it was detached, for example after another UI
            // replaced the overlay.
            if (main_panel.Ui == null)
            {
                scene.UI.AddControl(main_panel);
            }

            // Hotkeys are ignored while Main.BlockInput reports input as blocked. Dragging,
            // rebuilding and arrow updates below still run.
            if (!Main.BlockInput())
            {
                // Select takes priority over Accept within the same frame.
                if (Hotkeys.SelectPressed(true))
                {
                    // Adds the city under the cursor on the map. TryAddCity ignores a hover that
                    // is not a city or a city already in the route.
                    TryAddCity();
                }
                else if (Hotkeys.AcceptPressed())
                {
                    Create();
                    // Returns right away because Create may have closed the window and cleared
                    // paths.
                    return;
                }
            }

            if (drag_selected != null)
            {
                // Dragging needs at least two cities. If the list shrinks mid-drag, the drag is
                // dropped.
                if (route.Cities.Count <= 1)
                {
                    drag_selected = null;
                }
                else if (Hotkeys.SelectPressed(true) || Hotkeys.SelectHolding(true))
                {
                    UpdateDrag();
                }
                else
                {
                    // Releasing Select ends the drag, and FinishDrag lays the list out in its new
                    // order.
                    FinishDrag();
                }
            }

            // A pending road or rail purchase can change path lengths, so distances are
            // recalculated and the paths rebuilt even when the city list is unchanged.
            if (!CitiesSame() || CommandsQueue.command_road)
            {
                route.InvalidateDistances();

                GenerateWorldCities();
                // Passing true also refreshes distance, time and colour on every distance row. The
                // else branch below only rewrites names, numbering and the total distance.
                RepositionCities(true);

                ValidatePaths();
            }
            else
            {
                RepositionCities(false);
                // Kept current every frame. The time label changes only on rebuilds and cyclic
                // toggles, and the price text is rewritten by CanCreate from the create button's
                // OnUpdate.
                label_distance.Text = StrConversions.GetDistance(GetDistance());
            }

            // Shows the positive colour when the price is affordable. For example, a price of 1200
            // against wealth of 1000 shows the negative colour. GetPrice also refreshes Hub and
            // hub_city through GetHub, unless the route is empty or the player uses cheats.
            label_price.Color = GetPrice() <= scene.Session.GetPlayer().Wealth ? LabelPresets.Color_positive : LabelPresets.Color_negative;

            // Animates each leg arrow with the frame time, at the strength ValidatePaths gave it.
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i].Update(scene.UI.Frame_time, scene, 1f);
            }

            // The buy-road preview arrow, if one exists, animates the same way.
            path_tooltip?.Update(scene.UI.Frame_time, scene, 1f);
        }
        /// <summary>
        /// Moves the dragged row with the cursor and reorders route.Cities when the row reaches
        /// another slot. A reorder makes CitiesSame false, so the same Update then rebuilds markers
        /// and rows. GenerateRoute animates every other row into place but leaves the dragged one
        /// where the cursor put it.
        /// </summary>
        private void UpdateDrag()
        {
            // The list's global rectangle gives its screen offset and zoom, which turn the
            // cursor's screen Y into local list units.
            ContentRectangle rect = route_collection.GetRectangleGlobal();

            float y = scene.Engine.Mouse.mouse_screen.Y;

            y -= rect.global.y;
            y /= rect.global.zoom;
            // Converts the mouse position to local coordinates and keeps it inside the list. Each
            // route item is a city row plus a distance row, both Size_button tall, so the slot is
            // y / (2 * Size_button). Example: y = 130 with a button size of 32 gives 130 / 64 +
            // 0.5 ≈ 2.5, so slot 2.
            y = Math.Clamp(y + drag_offset, 0f, route_collection.Size_local.Y - MainData.Size_button * 2);

            // route_ui alternates city row, distance row, so only the even entries are cities, and
            // i / 2 is the city index.
            for (int i = 0; i < route_ui.Count; i += 2)
            {
                if (route_ui[i].City == drag_selected)
                {
                    route_collection.MoveToTop(route_ui[i].Control);
                    // The row is brought to the top of route_collection and then placed at the
                    // clamped cursor Y.
                    route_ui[i].Control.Location_local = new Vector2(0, y);

                    int id = (int)(y / MainData.Size_button / 2 + 0.5f);

                    // Reorders the list while dragging. The rows themselves are only re-laid out
                    // by GenerateRoute in FinishDrag.
                    if (i / 2 != id && id >= 0 && id < route.Cities.Count)
                    {
                        // The city is taken out of its old index and added again at the slot the
                        // cursor points to, so the count does not change.
                        route.Cities.RemoveAt(i / 2);
                        route.Cities.Add(drag_selected, id);
                    }

                    break;
                }
            }
        }
        /// <summary>
        /// Clears drag_selected before GenerateRoute, so the dropped row is animated into its slot
        /// like any other row.
        /// </summary>
        private void FinishDrag()
        {
            drag_selected = null;

            GenerateRoute();
            RepositionCities(true);
        }
        /// <summary>
        /// Adds the hovered map city unless it is already on the route, so each city appears at
        /// most once. Markers and rows are rebuilt on the next Update, when CitiesSame fails.
        /// </summary>
        private void TryAddCity()
        {
            if (!(scene.Selection.Hover is CityUser city) || route.Cities.Contains(city)) return;

            route.Cities.Add(city);
            GetHub();

            ValidatePaths();
        }
        /// <summary>
        /// Removing a city can change which route city holds the hub, so GetHub runs before the
        /// arrows are rebuilt. Rows and markers follow on the next Update.
        /// </summary>
        private void TryRemoveCity(CityUser city)
        {
            route.Cities.Remove(city);
            GetHub();

            ValidatePaths();
        }
        /// <summary>
        /// Picks the hub the route will use. When a vehicle is edited, its own hub wins if any
        /// route city has it. Otherwise the first player hub with a free slot is taken. If every
        /// player hub is full, Hub falls back to the first one found, for an upgrade. If the player
        /// has no hub in any route city, hub_city is the first city where one can be built, and Hub
        /// stays null.
        /// </summary>
        private void GetHub()
        {
            hub_city = null;
            Hub = null;

            if (edit is VehicleBaseUser vehicle)
            {
                for (int i = 0; i < route.Cities.Count; i++)
                {
                    if (route.Cities[i].GetHub(scene.Session.Player) == vehicle.Hub)
                    {
                        Hub = vehicle.Hub;
                        hub_city = route.Cities[i];
                        return;
                    }
                }
            }

            // Cities are scanned in route order, so earlier cities win ties. For example, with
            // route [A, B], A's hub holding 10 of 10 vehicles and B's holding 3 of 10, the result
            // is Hub = B's hub and hub_city = B.
            for (int i = 0; i < route.Cities.Count; i++)
            {
                Hub hub = route.Cities[i].GetHub(scene.Session.Player);

                if (hub != null)
                {
                    // hub_city follows the hub that Hub takes: the first hub with a free slot, or
                    // the first full hub while no free one has been found.
                    if (Hub == null || hub.Vehicles.Count < hub.Max_vehicles)
                        hub_city = route.Cities[i];

                    if (hub.Vehicles.Count < hub.Max_vehicles)
                    {
                        Hub = hub;
                        return;
                    }

                    if (Hub == null)
                    {
                        Hub = hub;
                    }
                }
                else if (hub_city == null)
                {
                    if (route.Cities[i].CanBuildHub(scene.Session.GetPlayer()))
                    {
                        hub_city = route.Cities[i];
                    }
                }
            }
        }
        /// <summary>
        /// Moves the city one place toward the start. The loop starts at index 1, so the first city
        /// cannot move further back.
        /// </summary>
        private void TryMoveBack(CityUser city)
        {
            for (int i = 1; i < route.Cities.Count; i++)
            {
                if (route.Cities[i] == city)
                {
                    // Swaps the city with the one before it. The early return skips GetHub, which
                    // runs again later through GetPrice and RepositionCities.
                    route.Cities[i] = route.Cities[i - 1];
                    route.Cities[i - 1] = city;

                    return;
                }
            }

            GetHub();
        }
        /// <summary>
        /// Moves the city one place toward the end. The loop stops before the last index, so the
        /// last city cannot move further forward.
        /// </summary>
        private void TryMoveFront(CityUser city)
        {
            for (int i = 0; i < route.Cities.Count - 1; i++)
            {
                if (route.Cities[i] == city)
                {
                    // The swap keeps the count the same. CitiesSame then fails on the next Update,
                    // and the list, markers and arrows are rebuilt.
                    route.Cities[i] = route.Cities[i + 1];
                    route.Cities[i + 1] = city;

                    return;
                }
            }

            GetHub();
        }

        /// <summary>
        /// Builds the outer panel. A header row holds the vehicle area and three icon buttons, a
        /// spacer row follows, and the body panel holds main_grid, which GetStats, GetRoute and
        /// GetButtons fill.
        /// </summary>
        private void GetMainControl()
        {
            int height = Height;

            // On screens shorter than 1200 units, the panel loses three button heights.
            if (scene.UI.controls.Size_local.Y < 1200)
            {
                height -= 3 * MainData.Size_button;
            }

            main_panel = new Panel(new(0, 200, Width_base, height), MainData.Panel_general_back);
            main_panel.Effect = MainData.Shader_overlay_with_back.Effect;
            main_panel.horizontal_alignment = HorizontalAlignment.Center;
            main_panel.vertical_alignment = VerticalAlignment.Bottom;
            main_panel.use_multi_texture = true;

            // The panel opens by fading in while sliding up by Margin_content. It closes by fading
            // out and sliding back to the location captured here.
            main_panel.Opacity = 0;
            Animation animation = AnimationPresets.Opacity(1, 0.2f);
            animation.Add(AnimationPresets.Location(new Vector2(0, -MainData.Margin_content), 0.2f));
            main_panel.SetAnimation(animation);
            animation = AnimationPresets.Opacity(0, 0.2f);
            animation.Add(AnimationPresets.Location(main_panel.Location_local, 0.2f));
            main_panel.SetCloseAnimation(animation);

            // Three rows: the header at Size_button height, a margin spacer, and the body taking
            // the remaining weight.
            Grid content = new(ContentRectangle.Stretched, 1, 3, SizeType.Weight);
            content.Margin_local = new(MainData.Margin_content_items);
            content.SetRow(0, SizeType.Pixels, MainData.Size_button);
            content.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);

            main_panel.TransferContent(content);

            select_a_vehicle = new(ContentRectangle.Stretched);
            // The right-side margin leaves room for three icon buttons: close, copy and reverse.
            select_a_vehicle.Margin_local = new(0, 0, (MainData.Size_button + MainData.Margin_content_items) * 3, 0);
            content.Transfer(select_a_vehicle, 0, 0);

            ButtonItem close = ButtonPresets.IconClose(new(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_close, scene.Engine);
            close.Control.horizontal_alignment = HorizontalAlignment.Right;
            content.Transfer(close.Control, 0, 0);
            GeneralTooltips.AttachCloseAbove(close.Control, scene.Engine);

            close.Control.OnButtonPress += Close;

            // Each icon button is placed one button plus one margin further left than the one
            // before.
            int num = -MainData.Size_button - MainData.Margin_content_items;

            ButtonItem copy = ButtonPresets.IconGeneral(new(num, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_duplicate, scene.Engine);
            copy.Control.horizontal_alignment = HorizontalAlignment.Right;
            content.Transfer(copy.Control, 0, 0);
            copy.Control.OnMouseStillTime += () => { GetCopyTooltip(copy.Control); };

            copy.Control.OnButtonPress += CopyRoute;

            ButtonItem reverse = ButtonPresets.IconGeneral(new(num * 2, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_dir_updown, scene.Engine);
            reverse.Control.horizontal_alignment = HorizontalAlignment.Right;
            content.Transfer(reverse.Control, 0, 0);
            reverse.Control.OnMouseStillTime += () => { GetReverseTooltip(reverse.Control); };

            reverse.Control.OnButtonPress += ReverseRoute;

            Panel main = new(ContentRectangle.Stretched, MainData.Panel_general);
            main.use_multi_texture = true;

            content.Transfer(main, 0, 2);

            // Five rows: the route list (row 0, weighted), a spacer, the two-line stats strip,
            // another spacer and the button bar. The error area later spans rows 3 and 4.
            main_grid = new Grid(ContentRectangle.Stretched, 1, 5, SizeType.Weight);
            main_grid.Margin_local = new(MainData.Margin_content_items);
            main_grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
            main_grid.SetRow(2, SizeType.Pixels, MainData.Size_button * 2);
            main_grid.SetRow(3, SizeType.Pixels, MainData.Margin_content_items);
            main_grid.SetRow(4, SizeType.Pixels, MainData.Size_button);

            main.TransferContent(main_grid);
            scene.UI.AddControl(main_panel);

            // The close hotkey pressed over the panel clears the scene's override action instead
            // of calling Close directly.
            main_panel.OnMouseActionPress += delegate
            {
                if(Hotkeys.UIClosePressed())
                {
                    scene.SetOverrideAction(null);
                }
            };
        }

        private void GetCopyTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.Get("<!cicon_duplicate> " + Localization.GetGeneral("duplicate"), scene.Engine);
            tooltip.AddDescription(Localization.GetInfo("copy_route"));

            tooltip.AddToControlAbove(parent);
        }
        /// <summary>
        /// Hands the current settings to a CopyRouteAction, which becomes the scene's override
        /// action in place of this window.
        /// </summary>
        private void CopyRoute()
        {
            scene.SetOverrideAction(new CopyRouteAction(route, scene));
        }
        private void GetReverseTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.Get("<!cicon_dir_updown> " + Localization.GetInfrastructure("reverse_route"), scene.Engine);
            tooltip.AddDescription(Localization.GetInfo("reverse_route"));

            tooltip.AddToControlAbove(parent);
        }
        /// <summary>
        /// Reverses the city order in place. With two or more distinct cities the order differs, so
        /// the next Update rebuilds rows, markers and arrows.
        /// </summary>
        private void ReverseRoute()
        {
            route.Cities.Reverse();
        }

        /// <summary>
        /// Shows the chosen vehicle as a button in the header. Distances depend on the vehicle
        /// kind, so the markers and rows are rebuilt and the cached distances are dropped.
        /// </summary>
        private void GetVehicle()
        {
            vehicle_control?.CloseWithAnimation(true);

            Button button = ButtonPresets.GetBlue(ContentRectangle.Stretched, scene.Engine, out ControlCollection _c1);
            // The button's content is the four-column summary built by GetVehicleControl.
            _c1.Transfer(GetVehicleControl(route.vehicle));

            button.OnMouseStillTime += () => { GetVehicleTooltip(button); };
            // Pressing the chosen vehicle opens the vehicle explorer again so it can be changed.
            button.OnButtonPress += GenerateVehiclesSelection;

            select_a_vehicle.Transfer(button);
            vehicle_control = button;

            GenerateWorldCities();
            route.InvalidateDistances();

            RepositionCities(true);
        }
        /// <summary>
        /// Tooltip for the chosen vehicle. Nothing is shown when no vehicle entity resolves from
        /// route.vehicle.
        /// </summary>
        private void GetVehicleTooltip(IControl parent)
        {
            VehicleBaseEntity entity = GetVehicleEntity();

            if (entity == null)
                return;

            Country country = hub_city != null ? hub_city.City.GetCountry(scene) : null;
            // With no hub city, -10000 is passed as the loyalty adjustment. Otherwise the hub
            // city's X location is passed.
            int loyalty_adjust = hub_city == null ? -10000 : (int)hub_city.Location.X;

            GeneralTooltips.GetVehicle(entity, scene.Engine, 0, loyalty_adjust, country).AddToControlAbove(parent);
        }
        /// <summary>
        /// Opens the vehicle explorer above main_grid with this window's select and highlight
        /// callbacks, the "ve_buy" history key and the default kind mask of 15.
        /// </summary>
        private void GenerateVehiclesSelection()
        {
            GenerateVehiclesSelection(OnVehicleSelect, VehicleIsSelected, route, main_grid, scene, true, "ve_buy");
        }
        /// <summary>
        /// Shared vehicle explorer builder. flag is a bit mask of vehicle kinds tested against each
        /// kind's Vehicle_flag. price_adjust and replace are passed into every
        /// ExplorerVehicleEntity. The item list is handed over as a delegate for the explorer to
        /// call.
        /// </summary>
        public static void GenerateVehiclesSelection(Action<ExplorerVehicleEntity> on_select, Func<ExplorerVehicleEntity, bool> is_selected, NewRouteSettings route, IControl parent, GameScene scene, bool above, string history, byte flag = 15, long price_adjust = 0, VehicleBaseUser[] replace = null)
        {
            string[] headers = new string[]
            {
                Localization.GetGeneral("name"),
                Localization.GetCompany("company"),
                Localization.GetGeneral("capacity"),
                Localization.GetStats("speed"),
                Localization.GetGeneral("inventory"),
                Localization.GetGeneral("price")
            };

            // The caller's flag is limited to the vehicle kinds the scene settings allow.
            flag &= scene.Settings.Vehicles_flag;

            // The six headers line up with GetTooltip's categories 0 to 5: name, company,
            // capacity, speed, inventory and price.
            ExplorerUI<ExplorerVehicleEntity> explorer = new ExplorerUI<ExplorerVehicleEntity>(headers, on_select, is_selected, scene.UI, scene, 5, history, (p, c) => { GetTooltip(p, c, scene); }, GetFilterCategories(scene));

            if (route != null)
            {
                // The explorer is given the route's first city, or null for an empty route.
                // GetAllVehicles uses the same city for prices.
                explorer.city = route.Cities.TryGet(0, null);
            }

            explorer.AddItems(
                delegate
                {
                    return GetAllVehicles(route, scene, price_adjust, flag, replace);
                }
            );

            if (above)
            {
                explorer.AddToControlAbove(parent);
            }
            else
            {
                explorer.AddToControlAuto(parent);
            }
        }
        /// <summary>
        /// Five filters: a price range up to the most expensive allowed vehicle, a capacity range
        /// up to the largest, the four vehicle kinds, a show-locked switch and the list of vehicle
        /// companies.
        /// </summary>
        private static FilterCategory[] GetFilterCategories(GameScene scene)
        {
            FilterCategory[] categories = new FilterCategory[5];
            categories[0] =
                new FilterCategory(Localization.GetGeneral("price"), "price",
                    new FilterCategoryItem(Localization.GetGeneral("min"), 0),
                    new FilterCategoryItem(Localization.GetGeneral("max"), GetMaxPrice(scene))
                );
            categories[1] =
                new FilterCategory(Localization.GetGeneral("capacity"), "values",
                    new FilterCategoryItem(Localization.GetGeneral("min"), 0),
                    new FilterCategoryItem(Localization.GetGeneral("max"), GetMaxCapacity(scene))
                );
            categories[2] =
                new FilterCategory(Localization.GetGeneral("category"), "list",
                    new FilterCategoryItem(Localization.GetInfrastructure("road_vehicles")),
                    new FilterCategoryItem(Localization.GetInfrastructure("trains")),
                    new FilterCategoryItem(Localization.GetInfrastructure("planes")),
                    new FilterCategoryItem(Localization.GetInfrastructure("ships"))
                );
            categories[3] =
                new FilterCategory($"<!cicon_lock> {Localization.GetVehicle("locked")}", "list",
                    new FilterCategoryItem(Localization.GetVehicle("show_locked"))
                );
            categories[4] =
                new FilterCategory(Localization.GetCompany("company"), "list_sort",
                   GetCompanies()
                );

            return categories;
        }
        
        /// <summary>
        /// Highest base price among the vehicle kinds the settings allow, scaled by the session
        /// price adjustment. It is 0 when no kind is allowed.
        /// </summary>
        private static long GetMaxPrice(GameScene scene)
        {
            long max = 0;

            // Each kind is checked through its first entry only, so the table is assumed to be
            // non-empty.
            if (scene.Settings.VehicleIsValid(MainData.Road_vehicles[0]))
            {
                for (int i = 0; i < MainData.Road_vehicles.Length; i++)
                {
                    max = Math.Max(max, MainData.Road_vehicles[i].Price);
                }
            }

            if (scene.Settings.VehicleIsValid(MainData.Trains[0]))
            {
                for (int i = 0; i < MainData.Trains.Length; i++)
                {
                    max = Math.Max(max, MainData.Trains[i].Price);
                }
            }

            if (scene.Settings.VehicleIsValid(MainData.Planes[0]))
            {
                for (int i = 0; i < MainData.Planes.Length; i++)
                {
                    max = Math.Max(max, MainData.Planes[i].Price);
                }
            }

            if (scene.Settings.VehicleIsValid(MainData.Ships[0]))
            {
                for (int i = 0; i < MainData.Ships.Length; i++)
                {
                    max = Math.Max(max, MainData.Ships[i].Price);
                }
            }

            // Example: a top price of 500000 with a price adjust of 1.2 gives 600000.
            return (long)(max * scene.Session.GetPriceAdjust());
        }
        /// <summary>
        /// Same scan as GetMaxPrice but for capacity. Trains use Max_capacity instead of Capacity,
        /// and no price adjustment applies.
        /// </summary>
        private static int GetMaxCapacity(GameScene scene)
        {
            int max = 0;

            if (scene.Settings.VehicleIsValid(MainData.Road_vehicles[0]))
            {
                for (int i = 0; i < MainData.Road_vehicles.Length; i++)
                {
                    max = Math.Max(max, MainData.Road_vehicles[i].Capacity);
                }
            }

            if (scene.Settings.VehicleIsValid(MainData.Trains[0]))
            {
                for (int i = 0; i < MainData.Trains.Length; i++)
                {
                    max = Math.Max(max, MainData.Trains[i].Max_capacity);
                }
            }

            if (scene.Settings.VehicleIsValid(MainData.Planes[0]))
            {
                for (int i = 0; i < MainData.Planes.Length; i++)
                {
                    max = Math.Max(max, MainData.Planes[i].Capacity);
                }
            }

            if (scene.Settings.VehicleIsValid(MainData.Ships[0]))
            {
                for (int i = 0; i < MainData.Ships.Length; i++)
                {
                    max = Math.Max(max, MainData.Ships[i].Capacity);
                }
            }

            return max;
        }
        /// <summary>
        /// One filter item per vehicle company, in MainData order, labelled with its translated
        /// name.
        /// </summary>
        public static FilterCategoryItem[] GetCompanies()
        {
            FilterCategoryItem[] items = new FilterCategoryItem[MainData.Vehicle_companies.Length];

            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new(MainData.Vehicle_companies[i].Translated_name);
            }

            return items;
        }

        /// <summary>
        /// Tooltip for the explorer column given by category. A category outside 0 to 5 leaves
        /// tooltip null, and nothing is shown.
        /// </summary>
        private static void GetTooltip(IControl parent, int category, GameScene scene)
        {
            TooltipPreset tooltip = null;
            Company player = scene.Session.GetPlayer();

            switch (category)
            {
                case 0:
                    tooltip = GeneralTooltips.GetVehicles(scene.Engine);
                    break;
                case 1:
                    tooltip = TooltipPreset.Get(Localization.GetCompany("company"), scene.Engine);
                    tooltip.AddDescription(Localization.GetInfo("company_import"));
                    tooltip.AddSpace();
                    // Loyalty step and maximum are stored as whole percents and divided by 100
                    // before formatting. For example, a step of 5 is passed on as 0.05.
                    tooltip.AddDescription(Localization.GetInfo("company_loyalty").Replace("{percent}", StrConversions.Percent(MainData.Defaults.VC_Loyalty_step / 100f)).Replace("{max}", StrConversions.Percent(MainData.Defaults.VC_Max_loyalty / 100f)));
                    break;
                case 2:
                    tooltip = GeneralTooltips.GetCapacity(scene.Engine);
                    break;
                case 3:
                    tooltip = GeneralTooltips.GetTopSpeed(scene.Engine);
                    break;
                case 4:
                    tooltip = GeneralTooltips.GetInventory(scene.Engine);
                    break;
                case 5:
                    tooltip = TooltipPreset.Get(Localization.GetGeneral("price"), scene.Engine);
                    tooltip.AddDescription(Localization.GetInfo("vehicle_price"));
                    tooltip.AddSpace();
                    tooltip.AddDescription(Localization.GetInfo("company_loyalty").Replace("{percent}", StrConversions.Percent(MainData.Defaults.VC_Loyalty_step / 100f)).Replace("{max}", StrConversions.Percent(MainData.Defaults.VC_Max_loyalty / 100f)));
                    tooltip.AddSeparator();
                    tooltip.AddBoldLabel(Localization.GetCompany("global_modifiers"));

                    // Inflation is divided by 1000 and subsidies by 100. Subsidies are negated so
                    // they read as a reduction. For example, Inflation 25 becomes 0.025 and
                    // Subsidies 10 becomes -0.1.
                    tooltip.AddStatsLine("<!cl:inflation:" + Localization.GetGeneral("inflation") + ">", () => { return StrConversions.PercentChange(scene.Session.Inflation / 1000f); });
                    tooltip.AddStatsLine("<!cl:subsidies:" + Localization.GetGeneral("subsidies") + ">", () => { return StrConversions.PercentChange(-scene.Session.Subsidies / 100f); });

                    tooltip.AddSpace();
                    tooltip.AddDescription(Localization.GetInfo("modifiers"));
                    break;
            }

            if (tooltip != null)
            {
                tooltip.AddToControlBellow(parent);
            }
        }
        /// <summary>
        /// Marks in the explorer the entry whose entity matches the currently chosen vehicle.
        /// </summary>
        private bool VehicleIsSelected(ExplorerVehicleEntity item)
        {
            return item.Entity == route.GetVehicleEntity();
        }
        /// <summary>
        /// Four-column summary: the bold name, capacity (current out of maximum for trains), speed,
        /// and price for the route's first city. The price label recomputes on every OnUpdate, so
        /// it follows changes to the first city.
        /// </summary>
        private IControl GetVehicleControl(int id)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 4, 1, SizeType.Weight);

            Company player = scene.Session.GetPlayer();

            // GetVehicle, the only caller, runs once route.vehicle is set, so vehicle is expected
            // to resolve here.
            VehicleBaseEntity vehicle = NewRouteSettings.GetVehicleEntity(id);
            string name = vehicle.GetNameWithIcons();

            Label label = LabelPresets.GetBold(name, scene.Engine);
            label.Margin_local = new(MainData.Margin_content);

            grid.Transfer(label, 0, 0);

            name = vehicle is TrainEntity train ? StrConversions.OutOf(train.Capacity, train.Max_capacity) : StrConversions.CleanNumber(vehicle.Capacity);

            label = LabelPresets.GetDefault(name, scene.Engine);
            label.horizontal_alignment = HorizontalAlignment.Center;

            grid.Transfer(label, 1, 0);

            name = StrConversions.GetSpeed(vehicle.Speed);

            label = LabelPresets.GetDefault(name, scene.Engine);
            label.horizontal_alignment = HorizontalAlignment.Center;

            grid.Transfer(label, 2, 0);

            label = LabelPresets.GetDefault(StrConversions.GetBalance(vehicle.GetPrice(scene, player, route.Cities.TryGet(0, null)), scene.currency, false), scene.Engine);
            label.horizontal_alignment = HorizontalAlignment.Right;
            label.Margin_local = new(MainData.Margin_content);
            label.Color = LabelPresets.Color_positive;

            grid.Transfer(label, 3, 0);

            label.OnUpdate += delegate
            {
                label.Text = StrConversions.GetBalance(vehicle.GetPrice(scene, player, route.Cities.TryGet(0, null)), scene.currency, false);
            };

            return grid;
        }

        /// <summary>
        /// Fills the header with one of three controls: an editing label for a vehicle, an editing
        /// label for a line, or a pulsing choose-vehicle button for a new route. Clear also calls
        /// this, so a chosen-vehicle button is replaced by the prompt again.
        /// </summary>
        private void GetSelectAVehicle()
        {
            vehicle_control?.CloseWithAnimation(true);

            if (edit is VehicleBaseUser v)
            {
                string text = Localization.GetVehicle("editing_route");

                Label vehicle = LabelPresets.GetBold(text.Replace("{vehicle}", v.GetName()), scene.Engine);
                vehicle.vertical_alignment = VerticalAlignment.Stretch;
                vehicle.Mouse_visible = true;
                vehicle.Margin_local = new(MainData.Margin_content);
                vehicle.OnMouseStillTime += delegate
                {
                    GetVehicleTooltip(vehicle);
                };

                vehicle_control = vehicle;

                select_a_vehicle.Transfer(vehicle);
            }
            else if (edit is Line l)
            {
                string text = Localization.GetVehicle("editing_line");

                Label vehicle = LabelPresets.GetBold(text.Replace("{route}", l.GetName(true)), scene.Engine);
                vehicle.vertical_alignment = VerticalAlignment.Stretch;
                vehicle.Mouse_visible = true;
                vehicle.Margin_local = new(MainData.Margin_content);
                vehicle.OnMouseStillTime += delegate
                {
                    GetVehicleTooltip(vehicle);
                };

                vehicle_control = vehicle;

                select_a_vehicle.Transfer(vehicle);
            }
            else
            {
                string text = Localization.GetInfrastructure("route_select_vehicle");
                text += " <!cicon_road_vehicle> <!cicon_train> <!cicon_plane> <!cicon_ship>";

                ButtonItem button = ButtonPresets.TextBluePulse(ContentRectangle.Stretched, text, scene.Engine);
                button.Control.OnButtonPress += GenerateVehiclesSelection;

                select_a_vehicle.Transfer(button.Control);

                vehicle_control = button.Control;

                button.Label.horizontal_alignment = HorizontalAlignment.Left;
                button.Label.Margin_local = new(MainData.Margin_content);

                // The button's content collection is the target the cursor is sent to when
                // highlight_vehicle is set.
                ControlCollection _collection = button.Control.Content as ControlCollection;

                button.Control.OnUpdate += delegate
                {
                    if (!highlight_vehicle)
                        return;

                    highlight_vehicle = false;

                    ContentRectangle rect = _collection.GetRectangleGlobal();
                    Helpers.SendCursorToTarget(rect.global.Center, scene.Engine);
                };
            }
        }
        /// <summary>
        /// Lists every vehicle with loaded graphics for the kinds that are enabled in the settings
        /// and present in flag. The flag test looks only at each kind's first entry. The capacity
        /// is the sum of all four table lengths, which is the most that can be added.
        /// </summary>
        private static GrowArray<ExplorerVehicleEntity> GetAllVehicles(NewRouteSettings route, GameScene scene, long price_adjust, byte flag, VehicleBaseUser[] replace = null)
        {
            Company player = scene.Session.GetPlayer();
            GrowArray<ExplorerVehicleEntity> array = new GrowArray<ExplorerVehicleEntity>(MainData.Road_vehicles.Length + MainData.Trains.Length + MainData.Planes.Length + MainData.Ships.Length);
            CityUser city = route == null ? null : route.Cities.TryGet(0, null);

            if (scene.Settings.RoadVehicles() && (MainData.Road_vehicles[0].Vehicle_flag & flag) > 0)
            {
                for (int i = 0; i < MainData.Road_vehicles.Length; i++)
                {
                    // Entries without a graphics entity are skipped and never appear in the
                    // explorer.
                    if (MainData.Road_vehicles[i].Graphics.Entity == null)
                    {
                        continue;
                    }

                    array.Add(new ExplorerVehicleEntity(MainData.Road_vehicles[i], scene, player, city, price_adjust, 0, replace));
                }
            }

            if (scene.Settings.Trains() && (MainData.Trains[0].Vehicle_flag & flag) > 0)
            {
                for (int j = 0; j < MainData.Trains.Length; j++)
                {
                    if (MainData.Trains[j].Graphics.Entity == null)
                    {
                        continue;
                    }

                    array.Add(new ExplorerVehicleEntity(MainData.Trains[j], scene, player, city, price_adjust, 0, replace));
                }
            }

            // Only planes get the route's longest leg, presumably to check against their range.
            int max = route == null ? 0 : (int)route.GetLongestDistance();

            if (scene.Settings.Planes() && (MainData.Planes[0].Vehicle_flag & flag) > 0)
            {
                for (int k = 0; k < MainData.Planes.Length; k++)
                {
                    if (MainData.Planes[k].Graphics.Entity == null)
                    {
                        continue;
                    }

                    array.Add(new ExplorerVehicleEntity(MainData.Planes[k], scene, player, city, price_adjust, max, replace));
                }
            }

            if (scene.Settings.Ships() && (MainData.Ships[0].Vehicle_flag & flag) > 0)
            {
                for (int l = 0; l < MainData.Ships.Length; l++)
                {
                    if (MainData.Ships[l].Graphics.Entity == null)
                    {
                        continue;
                    }

                    array.Add(new ExplorerVehicleEntity(MainData.Ships[l], scene, player, city, price_adjust, 0, replace));
                }
            }

            return array;
        }
        /// <summary>
        /// Trains only. Returns an empty list when trains are not valid in the scene settings.
        /// </summary>
        private static GrowArray<ExplorerVehicleEntity> GetTrains(NewRouteSettings route, GameScene scene, long price_adjust, VehicleBaseUser[] replace = null)
        {
            if (!scene.Settings.VehicleIsValid(MainData.Trains[0]))
                return new(8);

            Company player = scene.Session.GetPlayer();
            GrowArray<ExplorerVehicleEntity> array = new GrowArray<ExplorerVehicleEntity>(MainData.Trains.Length);
            CityUser city = route == null ? null : route.Cities.TryGet(0, null);

            for (int i = 0; i < MainData.Trains.Length; i++)
            {
                if (MainData.Trains[i].Graphics.Entity == null)
                {
                    continue;
                }

                array.Add(new ExplorerVehicleEntity(MainData.Trains[i], scene, player, city, price_adjust, 0, replace));
            }

            return array;
        }
        /// <summary>
        /// Planes only, each given the route's longest leg as GetAllVehicles does. Returns an empty
        /// list when planes are not valid in the scene settings.
        /// </summary>
        private static GrowArray<ExplorerVehicleEntity> GetPlanes(NewRouteSettings route, GameScene scene, long price_adjust, VehicleBaseUser[] replace = null)
        {
            if (!scene.Settings.VehicleIsValid(MainData.Planes[0]))
                return new(8);

            Company player = scene.Session.GetPlayer();
            GrowArray<ExplorerVehicleEntity> array = new GrowArray<ExplorerVehicleEntity>(MainData.Planes.Length);
            int max = route == null ? 0 : (int)route.GetLongestDistance();
            CityUser city = route == null ? null : route.Cities.TryGet(0, null);

            for (int i = 0; i < MainData.Planes.Length; i++)
            {
                if (MainData.Planes[i].Graphics.Entity == null)
                {
                    continue;
                }

                array.Add(new ExplorerVehicleEntity(MainData.Planes[i], scene, player, city, price_adjust, max, replace));
            }

            return array;
        }
        /// <summary>
        /// Ships only. Returns an empty list when ships are not valid in the scene settings.
        /// </summary>
        private static GrowArray<ExplorerVehicleEntity> GetShips(NewRouteSettings route, GameScene scene, long price_adjust, VehicleBaseUser[] replace = null)
        {
            if (!scene.Settings.VehicleIsValid(MainData.Ships[0]))
                return new(8);

            Company player = scene.Session.GetPlayer();
            GrowArray<ExplorerVehicleEntity> array = new GrowArray<ExplorerVehicleEntity>(MainData.Ships.Length);
            CityUser city = route == null ? null : route.Cities.TryGet(0, null);

            for (int i = 0; i < MainData.Ships.Length; i++)
            {
                if (MainData.Ships[i].Graphics.Entity == null)
                {
                    continue;
                }

                array.Add(new ExplorerVehicleEntity(MainData.Ships[i], scene, player, city, price_adjust, 0, replace));
            }

            return array;
        }
        /// <summary>
        /// Road vehicles only. Returns an empty list when road vehicles are not valid in the scene
        /// settings.
        /// </summary>
        private static GrowArray<ExplorerVehicleEntity> GetRoadVehicles(NewRouteSettings route, GameScene scene, long price_adjust, VehicleBaseUser[] replace = null)
        {
            if (!scene.Settings.VehicleIsValid(MainData.Road_vehicles[0]))
                return new(8);

            Company player = scene.Session.GetPlayer();
            GrowArray<ExplorerVehicleEntity> array = new GrowArray<ExplorerVehicleEntity>(MainData.Road_vehicles.Length);
            CityUser city = route == null ? null : route.Cities.TryGet(0, null);

            for (int i = 0; i < MainData.Road_vehicles.Length; i++)
            {
                if (MainData.Road_vehicles[i].Graphics.Entity == null)
                {
                    continue;
                }

                array.Add(new ExplorerVehicleEntity(MainData.Road_vehicles[i], scene, player, city, price_adjust, 0, replace));
            }

            return array;
        }

        /// <summary>
        /// Decides whether a picked explorer entry may be used and shows a dialog for the blocking
        /// reason. Checks run in order: first an achievement lock, then a spending or region lock,
        /// which cheats bypass.
        /// </summary>
        public static bool VehicleIsValid(ExplorerVehicleEntity item, GameScene scene)
        {
            Company player = scene.Session.GetPlayer();

            // An unlocked achievement is required even when cheats are on.
            if (item.Entity.Achievement != null && !item.Entity.Achievement.Unlocked)
            {
                ConfirmUI.Get($"<!cicon_lock> {Localization.GetVehicle("locked")}", item.Entity.Achievement.Description, null, delegate { }, scene.Engine);
                return false;
            }

            // A locked entry is explained by the first matching cause: spending in the vehicle
            // kind, spending with the company, or, for road vehicles and trains, no hub in the
            // company's region. A locked entry that matches none of these returns false without a
            // dialog.
            if (item.Locked && !player.Cheats)
            {
                if (item.Entity.Spent_category > 0)
                {
                    // {req} is replaced before the kind-specific text is put in front, and {cur}
                    // is then replaced on the combined string.
                    string description = "<!brk><!brk>" + Localization.GetInfo("locked_spent");
                    description = description.Replace("{req}", StrConversions.GetBalance(item.Entity.Spent_category, scene.currency, false));

                    if (item.Entity is RoadVehicleEntity)
                    {
                        description = Localization.GetInfo("locked_road_vehicle") + description;
                        description = description.Replace("{cur}", StrConversions.GetBalance(player.Loyalty.Road_vehicles, scene.currency, false));
                    }
                    else if (item.Entity is TrainEntity)
                    {
                        description = Localization.GetInfo("locked_train") + description;
                        description = description.Replace("{cur}", StrConversions.GetBalance(player.Loyalty.Trains, scene.currency, false));
                    }
                    else if (item.Entity is PlaneEntity)
                    {
                        description = Localization.GetInfo("locked_plane") + description;
                        description = description.Replace("{cur}", StrConversions.GetBalance(player.Loyalty.Planes, scene.currency, false));
                    }
                    else if (item.Entity is ShipEntity)
                    {
                        description = Localization.GetInfo("locked_ship") + description;
                        description = description.Replace("{cur}", StrConversions.GetBalance(player.Loyalty.Ships, scene.currency, false));
                    }

                    ConfirmUI.Get($"<!cicon_lock> {Localization.GetVehicle("locked")}", description, null, delegate { }, scene.Engine);
                }
                else if (item.Entity.Spent_company > 0)
                {
                    VehicleCompanyEntity comp = item.Entity.Company.Entity;
                    string description = Localization.GetInfo("locked_company") + "<!brk><!brk>" + Localization.GetInfo("locked_spent");

                    description = description.Replace("{company}", $"<!cl:e.{comp.Name}:{comp.Translated_name}>");
                    description = description.Replace("{req}", StrConversions.GetBalance(item.Entity.Spent_company, scene.currency, false));
                    description = description.Replace("{cur}", StrConversions.GetBalance(player.Loyalty.GetSpent(comp), scene.currency, false));

                    ConfirmUI.Get($"<!cicon_lock> {Localization.GetVehicle("locked")}", description, null, delegate { }, scene.Engine);
                }
                else if (item.Entity is RoadVehicleEntity || item.Entity is TrainEntity)
                {
                    if (!item.Entity.HubIsInRegion(player, item.Longitude))
                    {
                        string description = Localization.GetVehicle("no_hub_longitude") + "<!brk><!brk>" + item.Entity.Company.Entity.GetRegionName();

                        ConfirmUI.Get($"<!cicon_lock> {Localization.GetVehicle("locked")}", description, null, delegate { }, scene.Engine);
                    }
                }

                return false;
            }

            return true;
        }
        /// <summary>
        /// Stores the picked vehicle as an id with a kind offset and shows it in the header. A pick
        /// rejected by VehicleIsValid leaves the previous choice unchanged.
        /// </summary>
        private void OnVehicleSelect(ExplorerVehicleEntity item)
        {
            if (!VehicleIsValid(item, scene))
            {
                return;
            }

            if (item.Entity is PlaneEntity)
            {
                // The vehicle kind is encoded in the id range. Planes keep their raw id, road
                // vehicles get 1000000 added, ships 2000000 and trains 3000000.
                // NewRouteSettings.GetVehicleEntity and GetDistanceUI both decode this, so these
                // offsets must stay in step with them.
                route.vehicle = item.Entity.ID;
            }
            else if (item.Entity is RoadVehicleEntity)
            {
                route.vehicle = item.Entity.ID + 1000000;
            }
            else if (item.Entity is ShipEntity)
            {
                route.vehicle = item.Entity.ID + 2000000;
            }
            else if (item.Entity is TrainEntity)
            {
                route.vehicle = item.Entity.ID + 3000000;
            }

            // GetVehicle rebuilds the markers and rows. That gives the distance rows the buy
            // buttons for the new kind, since GetDistanceUI reuses rows only when the kind
            // matches.
            GetVehicle();
            route.InvalidateDistances();
        }
        /// <summary>
        /// Index of the item whose Id equals route.vehicle, or -1 when none matches.
        /// </summary>
        private int GetCurrentVehicle(GrowArray<SimpleDropdownItem> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Id == route.vehicle)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Builds the stats strip: three bold headers over their values (distance, journey time,
        /// price) in columns 0, 2 and 4, with margin columns between. The value labels are kept in
        /// fields and rewritten by GenerateWorldCities, ToggleCyclic, Update and CanCreate.
        /// </summary>
        private void GetStats()
        {
            Panel stats = new(ContentRectangle.Stretched, MainData.Panel_empty);
            stats.Color = Color.Black * 0.1f;

            main_grid.Transfer(stats, 0, 2);

            Grid content = new Grid(ContentRectangle.Stretched, 5, 2, SizeType.Weight);
            content.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
            content.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);

            stats.TransferContent(content);

            Label distance = LabelPresets.GetBold(Localization.GetGeneral("distance"), scene.Engine);
            distance.horizontal_alignment = HorizontalAlignment.Center;
            content.Transfer(distance, 0, 0);

            label_distance = LabelPresets.GetDefault(StrConversions.GetDistance(GetDistance()), scene.Engine);
            label_distance.horizontal_alignment = HorizontalAlignment.Center;
            content.Transfer(label_distance, 0, 1);

            distance = LabelPresets.GetBold(Localization.GetGeneral("journey_time"), scene.Engine);
            distance.horizontal_alignment = HorizontalAlignment.Center;
            content.Transfer(distance, 2, 0);

            label_time = LabelPresets.GetDefault(GetTime(), scene.Engine);
            label_time.horizontal_alignment = HorizontalAlignment.Center;
            content.Transfer(label_time, 2, 1);

            distance = LabelPresets.GetBold(Localization.GetGeneral("price"), scene.Engine);
            distance.horizontal_alignment = HorizontalAlignment.Center;
            content.Transfer(distance, 4, 0);

            label_price = LabelPresets.GetDefault(StrConversions.GetBalance(GetPrice(), scene.currency, false), scene.Engine);
            label_price.horizontal_alignment = HorizontalAlignment.Center;
            content.Transfer(label_price, 4, 1);

            // The hover containers span both rows of the time and price columns, so hovering
            // either the header or the value opens the tooltip.
            ControlContainer journey = new ControlContainer(ContentRectangle.Stretched);
            journey.mouse_pass = false;

            content.Transfer(journey, 2, 0, 1, 2);

            ControlContainer price = new ControlContainer(ContentRectangle.Stretched);
            price.mouse_pass = false;

            content.Transfer(price, 4, 0, 1, 2);

            journey.OnMouseStillTime += () => { GetJourneyTooltip(journey); };
            price.OnMouseStillTime += () => { GetPriceTooltip(price); };
        }
        private void GetJourneyTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Localization.GetGeneral("journey_time"), scene.Engine);
            tooltip.AddDescription(Localization.GetInfo("journey_time"));

            tooltip.AddToControlAbove(parent);
        }
        /// <summary>
        /// Itemised price breakdown shown next to the total from GetPrice. It reads Hub and
        /// hub_city as last set and does not call GetHub itself.
        /// </summary>
        private void GetPriceTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.Get(Localization.GetGeneral("price"), scene.Engine);

            VehicleBaseUser user = edit as VehicleBaseUser;

            // A total line is added first with 0 and added again at the end with the sum, under
            // the same "total" key, presumably so it is updated in place.
            tooltip.AddPrice(0, scene.currency, Localization.GetGeneral("total"), 0, "total");

            VehicleBaseEntity vehicle = GetVehicleEntity();
            long total = 0;
            bool hub_price = false;

            Line line = edit as Line;

            if (line != null)
            {
                // A line with no player hub on its route needs a new hub with enough slots for all
                // its vehicles, so levels are added until the slots reach line.Vehicles.
                if (Hub == null && route.Cities.Count > 0)
                {
                    long price = (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust());

                    int left = MainData.Defaults.Hub_max_vehicles;
                    int lvl = 1;

                    // Each extra level adds Hub_max_vehicles slots. Example: with Hub_max_vehicles
                    // = 5 and a line of 12 vehicles, levels 1 and 2 are added, giving 5 → 10 → 15
                    // slots. These levels are priced at Hub_level_cost * 1 and Hub_level_cost * 2
                    // on top of Hub_price.
                    while (left < line.Vehicles)
                    {
                        price += (long)(MainData.Defaults.Hub_level_cost * lvl * scene.Session.GetPriceAdjust());
                        left += MainData.Defaults.Hub_max_vehicles;
                        lvl++;
                    }

                    tooltip.AddPrice(price, scene.currency, "<!cl:hub:" + Localization.GetCompany("hub") + ">", 1);
                    total += price;
                }
                else if (Hub != null)
                {
                    // Free slots counted as if the line's own vehicles were already released from
                    // this hub. Example: Max_vehicles 10, 9 in use, and 3 of the line's 4 vehicles
                    // based here gives 1 + 3 = 4 slots. That covers 4 vehicles, so no upgrade is
                    // charged.
                    int left = Hub.Max_vehicles - Hub.Vehicles.Count;

                    for (int i = 0; i < line.Vehicles; i++)
                    {
                        if (line.Routes[i].Vehicle.Hub == Hub)
                            left++;
                    }

                    long p = 0;
                    int lvl = Hub.Level;

                    while (left < line.Vehicles)
                    {
                        p += (long)(MainData.Defaults.Hub_level_cost * lvl * scene.Session.GetPriceAdjust());
                        left += MainData.Defaults.Hub_max_vehicles;
                        lvl++;
                    }

                    if (p > 0)
                    {
                        tooltip.AddPrice(p, scene.currency, "<!cl:hub:" + Localization.GetCompany("upgrade_hub") + ">", 1);
                    }

                    // p stays 0 when the freed slots are already enough, and then no upgrade line
                    // is shown.
                    total += p;
                }
            }
            else
            {
                // A new route or a vehicle edit with no usable hub pays for one hub. A full hub
                // costs one upgrade unless the edited vehicle already lives there.
                if (Hub == null && route.Cities.Count > 0)
                {
                    tooltip.AddPrice((long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust()), scene.currency, "<!cl:hub:" + Localization.GetCompany("hub") + ">", 1);
                    total += (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust());
                    hub_price = true;
                }
                else if (Hub != null && Hub.Full())
                {
                    if (user == null || user.Hub != Hub)
                    {
                        tooltip.AddPrice(Hub.GetNextLevelPrice(scene.Session), scene.currency, "<!cl:hub:" + Localization.GetCompany("upgrade_hub") + ">", 1);
                        total += Hub.GetNextLevelPrice(scene.Session);
                        hub_price = true;
                    }
                }
            }

            // The vehicle's own price lines appear only for a new purchase, not when an existing
            // vehicle is moved to a new route.
            if (vehicle != null && user == null)
            {
                ExplorerVehicleEntity.AppendPrice(tooltip, vehicle, route.Cities.TryGet(0, null), scene.Session.GetPlayer(), scene);
                total += vehicle.GetPrice(scene, scene.Session.GetPlayer(), route.Cities.TryGet(0, null));
            }

            // Inflation and subsidies are listed here only when no vehicle price is shown; when a
            // vehicle is shown, AppendPrice lists them.
            if (hub_price && vehicle == null)
            {
                if (scene.Session.Inflation != 0)
                {
                    tooltip.AddPricePercentage(scene.Session.Inflation / 1000f, "<!cl:inflation:" + Localization.GetGeneral("inflation") + ">", 1);
                }

                if (scene.Session.Subsidies != 0)
                {
                    tooltip.AddPricePercentage(-scene.Session.Subsidies / 100f, "<!cl:subsidies:" + Localization.GetGeneral("subsidies") + ">", 1);
                }
            }

            // Moving a vehicle charges its passenger refund unless its route is loading, plus any
            // import cost tied to hub_city.
            if (user != null)
            {
                if (!user.Route.Loading)
                {
                    tooltip.AddPrice(user.Passengers.GetNextTripPrice(user.Route), scene.currency, "<!cl:passengers:" + Localization.GetCity("passengers_refund") + ">", 1);
                    total += user.Passengers.GetNextTripPrice(user.Route);
                }

                // The import cost depends on the chosen hub city. With none, it counts as 0.
                long import = hub_city == null ? 0 : user.GetImportCost(hub_city, scene);

                if (import > 0)
                {
                    tooltip.AddPrice(import, scene.currency, "<!cl:import:" + Localization.GetGeneral("import") + ">", 1);
                    total += import;
                }
            }
            else
            {
                Line l = edit as Line;

                if (l != null && l.GetPassengersRefund() > 0)
                {
                    tooltip.AddPrice(l.GetPassengersRefund(), scene.currency, "<!cl:passengers:" + Localization.GetCity("passengers_refund") + ">", 1);
                    total += l.GetPassengersRefund();
                }
            }

            tooltip.AddPrice(total, scene.currency, Localization.GetGeneral("total"), 0, "total");
            tooltip.AddToControlAbove(parent);
        }
        private string GetTime()
        {
            return StrConversions.GetTime(route.GetJourneyTime());
        }
        /// <summary>
        /// Total cost checked against wealth: passenger refund and import for an edited vehicle,
        /// the refund for an edited line, the vehicle price for a new route, then the hub purchase
        /// or upgrades. For example, a new route with a vehicle priced 50000, no player hub on the
        /// route, Hub_price 100000 and a price adjust of 1 totals 150000.
        /// </summary>
        private long GetPrice()
        {
            // An empty route, or a player using cheats, always costs 0.
            if (route.Cities.Count == 0 || scene.Session.GetPlayer().Cheats)
                return 0;

            long total = 0;

            VehicleBaseUser user = edit as VehicleBaseUser;

            if (user != null)
            {
                if (!user.Route.Loading)
                {
                    total += user.Passengers.GetNextTripPrice(user.Route);
                }

                long import = hub_city == null ? 0 : user.GetImportCost(hub_city, scene);

                if (import > 0)
                {
                    total += import;
                }
            }
            else
            {
                Line l = edit as Line;

                if (l != null)
                {
                    total += l.GetPassengersRefund();
                }
            }

            // A vehicle is charged only for a brand-new route. Edits reuse vehicles that are
            // already owned.
            if (route.vehicle >= 0 && edit == null)
                total += route.GetVehicleEntity().GetPrice(scene, scene.Session.GetPlayer(), route.Cities.TryGet(0, null));

            // Refreshes Hub and hub_city before pricing. Cities may have been added, removed or
            // reordered since the last call, and the hub choice decides whether a hub purchase or
            // upgrade is charged.
            GetHub();

            Line line = edit as Line;

            if (line != null)
            {
                if (Hub == null && route.Cities.Count > 0)
                {
                    total += (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust());

                    int left = MainData.Defaults.Hub_max_vehicles;
                    int lvl = 1;

                    // Must match the upgrade loop in DoCreate, so the price shown is what the
                    // queued CommandUpgradeHub calls will buy.
                    while (left < line.Vehicles)
                    {
                        total += (long)(MainData.Defaults.Hub_level_cost * lvl * scene.Session.GetPriceAdjust());
                        left += MainData.Defaults.Hub_max_vehicles;
                        lvl++;
                    }
                }
                else if (Hub != null)
                {
                    // Same slot count as GetPriceTooltip and DoCreate, so the three agree on how
                    // many upgrades a line needs.
                    int left = Hub.Max_vehicles - Hub.Vehicles.Count;

                    for (int i = 0; i < line.Vehicles; i++)
                    {
                        if (line.Routes[i].Vehicle.Hub == Hub)
                            left++;
                    }

                    int lvl = Hub.Level;

                    while (left < line.Vehicles)
                    {
                        total += (long)(MainData.Defaults.Hub_level_cost * lvl * scene.Session.GetPriceAdjust());
                        left += MainData.Defaults.Hub_max_vehicles;
                        lvl++;
                    }
                }
            }
            else
            {
                if (Hub == null && route.Cities.Count > 0)
                {
                    total += (long)(MainData.Defaults.Hub_price * scene.Session.GetPriceAdjust());
                }
                else if (Hub != null && Hub.Full())
                {
                    if (user == null || user.Hub != Hub)
                    {
                        total += Hub.GetNextLevelPrice(scene.Session);
                    }
                }
            }

            return total;
        }

        /// <summary>
        /// Puts route_collection in a vertical scroll view in row 0 of main_grid. GenerateRoute
        /// sets the collection's height, and each size change marks the scroll view for
        /// re-measuring.
        /// </summary>
        private void GetRoute()
        {
            // Starts at zero size. GenerateRoute animates it to the summed row heights.
            route_collection = new ControlCollection(ContentRectangle.Zero);
            route_collection.horizontal_alignment = HorizontalAlignment.Stretch;

            IControl scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, route_collection, ContentPreset.GetScrollSettings());
            main_grid.Transfer(scroll, 0, 0);

            GenerateRoute();

            route_collection.OnSizeChange += delegate
            {
                scroll.dirty_size = true;
            };
        }
        /// <summary>
        /// Hint label for an empty route, placed one button height down. GenerateRoute checks
        /// whether the first child is a Label to know that this hint is showing.
        /// </summary>
        private void GetRouteInfo()
        {
            Label _label = LabelPresets.GetBold(Localization.GetInfrastructure("route_press_city"), scene.Engine);
            _label.horizontal_alignment = HorizontalAlignment.Center;
            _label.vertical_alignment = VerticalAlignment.Top;
            _label.Margin_local = new(MainData.Margin_content * 2);
            _label.Location_local = new(0, MainData.Size_button);

            _label.Opacity = 0;
            route_collection.Transfer(_label);

            _label.SetAnimation(AnimationPresets.Opacity(0.75f, 0.2f));
            _label.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
        }
        /// <summary>
        /// Creates the green add-city button that opens the city dropdown, closing any previous one
        /// first. GenerateRoute positions it under the last row.
        /// </summary>
        private void AddCityButton()
        {
            add_city?.CloseWithAnimation(true);

            IControl _add_city = ButtonPresets.TextGreenPulse(ContentRectangle.Zero, 
                "<!cicon_city> " + Localization.GetCity("add_city"), scene.Engine).Control;

            _add_city.horizontal_alignment = HorizontalAlignment.Center;
            _add_city.Size_local = new Vector2(MainData.Size_button * 8, MainData.Size_button);
            _add_city.Margin_local = new(MainData.Margin_content);
            add_city = _add_city;

            _add_city.Opacity = 0;

            _add_city.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            _add_city.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            (_add_city as Button).OnButtonPress += delegate
            {
                GetAllCities();
            };

            route_collection.Transfer(_add_city);
            Button_add_city = _add_city as Button;
        }
        /// <summary>
        /// Builds the add-city dropdown from every city with a level above 0. For the first pick,
        /// cities are ranked by level with the player's hub cities first, and cities whose first
        /// hub belongs to another company are disabled. For later picks, cities are ranked by
        /// travel demand with the cities already on the route.
        /// </summary>
        private void GetAllCities()
        {
            GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(scene.Cities.Count);
            ushort player = scene.Session.Player;

            for (int i = 0; i < scene.Cities.Count; i++)
            {
                CityUser user = scene.Cities[i].User;

                // Cities with level 0 or below are never offered.
                if (user.Level <= 0)
                {
                    continue;
                }

                string name = user.GetNameWithIcon(scene);

                // Cities already on the route stay listed but get an Id of -1.
                bool enabled = !route.Cities.Contains(scene.Cities[i].User);

                if (route.Cities.Count == 0)
                {
                    if (user.Hubs.Count > 0)
                    {
                        if (user.Hubs[0].Company == player)
                        {
                            name = "<!cicon_storage> " + name;
                        }
                        else if (route.Cities.Count == 0)
                        {
                            // The first city cannot be one whose first hub belongs to another
                            // company.
                            enabled = false;
                        }
                    }

                    SimpleDropdownItem item = new SimpleDropdownItem(enabled ? i : -1, name, false);
                    item.control = GetCityControl(i, name);
                    item.buffer = WeightFirst(i);

                    items.Add(item);
                }
                else
                {
                    SimpleDropdownItem item = new SimpleDropdownItem(enabled ? i : -1, name, false);
                    item.buffer = WeightNext(i);
                    item.control = GetCityControlNext(i, name, item.buffer);

                    items.Add(item);
                }
            }

            // CitySmaller compares buffer weights, so the list order follows WeightFirst or
            // WeightNext.
            items.Sort(CitySmaller);

            DropdownSettings _settings = new DropdownSettings(
                delegate
                {
                    return -1;
                },
                items,
                SelectCity
            );

            _settings.search = true;
            _settings.placement_invert = true;
            _settings.height = 400;

            // The dropdown opens from the add-city button and passes the picked item to
            // SelectCity.
            ButtonPresets.OpenDropdown(add_city, delegate { return _settings; }, scene.Engine);
        }
        /// <summary>
        /// Dropdown row for the first pick: the city name on the left and its star level on the
        /// right. The width is both text widths plus six content margins.
        /// </summary>
        private IControl GetCityControl(int i, string name)
        {
            CityUser user = scene.Cities[i].User;

            ControlCollection collection;
            IControl item = ButtonPresets.Get(ContentRectangle.Zero, scene.Engine, out collection, null, MainData.Panel_button_hover);

            item.horizontal_alignment = HorizontalAlignment.Stretch;

            Label _label = LabelPresets.GetBold(name, scene.Engine);
            _label.Margin_local = new(MainData.Margin_content);
            collection.Transfer(_label);

            Label _label2 = LabelPresets.GetBold("<!cicon_star> " + StrConversions.CleanNumber(user.Level), scene.Engine);
            _label2.horizontal_alignment = HorizontalAlignment.Right;
            _label2.Margin_local = new(MainData.Margin_content);

            collection.Transfer(_label2);

            item.Size_local = new(_label.GetSizeText.X + MainData.Margin_content * 6 + _label2.GetSizeText.X, MainData.Size_button);

            return item;
        }
        /// <summary>
        /// Dropdown row for later picks, showing the demand weight from WeightNext instead of the
        /// level.
        /// </summary>
        private IControl GetCityControlNext(int i, string name, int weight)
        {
            CityUser user = scene.Cities[i].User;

            ControlCollection collection;
            IControl item = ButtonPresets.Get(ContentRectangle.Zero, scene.Engine, out collection, null, MainData.Panel_button_hover);

            item.horizontal_alignment = HorizontalAlignment.Stretch;

            Label _label = LabelPresets.GetBold(name, scene.Engine);
            _label.Margin_local = new(MainData.Margin_content);
            collection.Transfer(_label);

            if (weight < 0)
            {
                weight = 0;
            }

            Label _label2 = LabelPresets.GetBold("<!cicon_star><!cicon_passenger> " + StrConversions.CleanNumber(weight), scene.Engine);
            _label2.horizontal_alignment = HorizontalAlignment.Right;
            _label2.Margin_local = new(MainData.Margin_content);

            collection.Transfer(_label2);

            item.Size_local = new(_label.GetSizeText.X + MainData.Margin_content * 6 + _label2.GetSizeText.X, MainData.Size_button);

            return item;
        }
        private bool CitySmaller(SimpleDropdownItem a, SimpleDropdownItem b)
        {
            return a.buffer > b.buffer;
        }

        /// <summary>
        /// Example: a level 7 city holding the player's hub weighs 10007, while a level 50 city
        /// without one weighs 50, so the hub city is listed first.
        /// </summary>
        private int WeightFirst(int id)
        {
            // A weight of -1 goes with a disabled item id.
            if (id == -1)
                return -1;

            CityUser user = scene.Cities[id].User;
            int weight = user.Level;

            if (user.Hubs.Count > 0 && user.Hubs[0].Company == scene.Session.Player)
            {
                // Cities with the player's own hub get 10000 added, so they sort first in the
                // first-city list.
                weight += 10000;
            }

            return weight;
        }
        /// <summary>
        /// Sums demand levels in both directions between the candidate and the route cities. For
        /// example, if the candidate lists route city A at level 3 and route city B lists the
        /// candidate at level 2, the weight is 5.
        /// </summary>
        private int WeightNext(int id)
        {
            if (id == -1)
                return -1;

            CityUser user = scene.Cities[id].User;
            int total = 0;

            for (int i = 0; i < user.Destinations.Items.Count; i++)
            {
                for (int j = 0; j < route.Cities.Count; j++)
                {
                    // The break stops at the first route city matching this destination, so each
                    // destination entry counts once.
                    if (user.Destinations.Items[i].Destination == route.Cities[j].City)
                    {
                        total += user.Destinations.Items[i].Level;
                        break;
                    }
                }
            }

            for (int i = 0; i < route.Cities.Count; i++)
            {
                for (int j = 0; j < route.Cities[i].Destinations.Items.Count; j++)
                {
                    if (route.Cities[i].Destinations.Items[j].Destination == user.City)
                    {
                        total += route.Cities[i].Destinations.Items[j].Level;
                        break;
                    }
                }
            }

            if (total == 0)
            {
                // A city with no travel demand to or from the route gets its level minus 10000.
                // That sorts it below every city with demand, and larger cities still come first
                // among them. The label clamps this negative value to 0.
                return user.Level - 10000;
            }

            return total;
        }

        /// <summary>
        /// Adds the picked city unless it is already on the route, then refreshes the hub and
        /// arrows as TryAddCity does.
        /// </summary>
        private void SelectCity(SimpleDropdownItem item)
        {
            CityUser user = scene.Cities[item.Id].User;

            if (route.Cities.Contains(user))
                return;

            route.Cities.Add(user);
            GetHub();

            ValidatePaths();
        }
        /// <summary>
        /// Builds the bottom bar with clear, toggle-cyclic and create buttons, plus a pulsing error
        /// icon beside it. The create button's OnUpdate sets the enabled state of all three buttons
        /// and the icon every frame.
        /// </summary>
        private void GetButtons()
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 5, 1, SizeType.Weight);
            grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
            grid.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);

            main_grid.Transfer(grid, 0, 4);

            ButtonItem clear = ButtonPresets.TextClose(ContentRectangle.Stretched, Localization.GetStats("clear"), scene.Engine);
            clear.Control.OnButtonPress += Clear;
            grid.Transfer(clear.Control, 0, 0);

            ButtonItem toggle = ButtonPresets.TextGeneral(ContentRectangle.Stretched, Localization.GetInfrastructure("toggle_cyclic"), scene.Engine);
            toggle.Control.OnButtonPress += ToggleCyclic;
            grid.Transfer(toggle.Control, 2, 0);
            toggle.Control.OnMouseStillTime += () => { GetCyclicTooltip(toggle.Control); };

            ButtonItem create = ButtonPresets.TextGreenOrCheat(ContentRectangle.Stretched,
                edit != null ? Localization.GetVehicle("confirm_edit") : Localization.GetGeneral("create"), scene);

            create.Control.OnButtonPress += Create;
            grid.Transfer(create.Control, 4, 0);

            // The cyclic toggle column widens when its label would not fit in a third of the
            // width.
            if (toggle.Label.GetSizeText.X >= Width_base / 3)
            {
                grid.SetColumn(2, SizeType.Pixels, toggle.Label.GetSizeText.X + MainData.Margin_content * 2);
            }

            if (edit == null)
            {
                create.Control.OnMouseStillTime += delegate
                {
                    TooltipPreset tooltip = TooltipPreset.Get(Localization.GetGeneral("create"), scene.Engine);

                    if (scene.Engine.Keys.control_type == ControlType.Keyboard)
                    {
                        string hold = Localization.GetVehicle("hold_to_build_multiple");
                        hold = hold.Replace("{key}", "<!ck:" + Localization.Input.GetString("key_ctrl") + ">");

                        tooltip.AddDescription(hold);
                    }

                    tooltip.AddToControlAbove(create.Control);

                };
            }

            // The error area covers the spacer and button rows at the right-hand third of
            // main_grid, and it takes the mouse only while the icon is showing.
            ControlContainer _error = new ControlContainer(new ContentRectangle(0, 0, Width_base / 3, MainData.Size_button * 1.5f));
            _error.horizontal_alignment = HorizontalAlignment.Right;
            _error.vertical_alignment = VerticalAlignment.Bottom;
            _error.Mouse_visible = false;
            main_grid.Transfer(_error, 0, 3, 1, 2);

            Image _icon = new Image(MainData.Icon_error);
            _icon.horizontal_alignment = HorizontalAlignment.Right;
            _icon.vertical_alignment = VerticalAlignment.Top;
            _icon.Margin_local = new(MainData.Margin_content / 2, 0);
            _error.TransferContent(_icon);

            // The icon fades to 0.25 opacity over one second and back to 1 over the next, on a
            // loop.
            Animation fading = AnimationPresets.Opacity(0.25f, 1f, Keyframe.EaseInOut);
            fading.Keyframes[0].AddKeyframe(new Keyframe(1f, Keyframe.EaseInOut), 1f);
            fading.loop = true;

            _icon.SetAnimation(fading);

            create.Control.OnUpdate += delegate
            {
                // Skips the work while the bar is not attached to the UI.
                if (create.Control.Ui == null)
                    return;

                clear.Control.Enabled = CanClear();
                // The cyclic toggle is enabled only with three or more cities.
                toggle.Control.Enabled = route.Cities.Count > 2;
                create.Control.Enabled = CanCreate();

                // The error icon is hidden for an unchanged vehicle edit, because an unchanged
                // route is the only reason the create button is off in that case.
                _error.Mouse_visible = !create.Control.Enabled && (!(edit is VehicleBaseUser) || !EditRouteTheSame());
                _icon.Color = _error.Mouse_visible ? Color.White : Color.Transparent;
            };

            _error.OnMouseStillTime += () => { GetErrorTooltip(_error); };
        }
        /// <summary>
        /// Lists the reasons the route cannot be created, from checks close to CanCreate's: hub
        /// ownership, a missing vehicle or inventory, an unchanged edit, legs without a path or out
        /// of range, too few cities, and price.
        /// </summary>
        private void GetErrorTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.Get("<!cicon_error>" + Localization.GetGeneral("problem"), scene.Engine);

            Country city = hub_city != null ? hub_city.City.GetCountry(scene) : null;

            // If hub_city's first hub belongs to another company, that is named as the problem.
            // Otherwise a general invalid-route line is shown.
            if (hub_city != null && hub_city.Hubs.Count > 0 && hub_city.Hubs[0].Company != scene.Session.Player)
            {
                tooltip.AddDescription(Localization.GetInfo("hub_does_not_belong").Replace("{city}", hub_city.GetNameWithIcon(scene)));
            }
            else
            {
                tooltip.AddDescription(Localization.GetInfrastructure("route_invalid"));
            }

            VehicleBaseEntity vehicle = GetVehicleEntity();

            if (vehicle == null && edit == null)
            {
                // Sets a one-shot flag. The select-vehicle button's OnUpdate then moves the cursor
                // onto itself and clears the flag.
                highlight_vehicle = true;

                tooltip.AddSeparator();
                tooltip.AddDescription(Localization.GetInfrastructure("route_no_vehicles"));
            }
            else if (vehicle != null && vehicle.GetInventory(scene.Session.GetPlayer(), city, scene) == 0)
            {
                tooltip.AddSeparator();
                tooltip.AddDescription(Localization.GetInfrastructure("no_inventory"));
            }

            if (edit != null && EditRouteTheSame())
            {
                tooltip.AddSeparator();
                tooltip.AddDescription(Localization.GetInfrastructure("route_same"));
            }

            Line line = edit as Line;

            if (line != null)
            {
                vehicle = line.GetEntity();
            }

            if (vehicle is PlaneEntity plane)
            {
                for (int i = 1; i < route.Cities.Count; i++)
                {
                    if (GameScene.GetDistance(route.Cities[i - 1], route.Cities[i]) > plane.Range)
                    {
                        tooltip.AddSeparator();
                        tooltip.AddDescription(Localization.GetInfrastructure("plane_too_far"));
                        break;
                    }
                }
            }
            else if (vehicle is RoadVehicleEntity)
            {
                for (int i = 1; i < route.Cities.Count; i++)
                {
                    if (GetDistance(route.Cities[i - 1], route.Cities[i]) == 0)
                    {
                        tooltip.AddSeparator();
                        tooltip.AddDescription(Localization.GetInfrastructure("no_road"));
                        break;
                    }
                }
            }
            else if (vehicle is TrainEntity)
            {
                for (int i = 1; i < route.Cities.Count; i++)
                {
                    if (GetDistance(route.Cities[i - 1], route.Cities[i]) == 0)
                    {
                        tooltip.AddSeparator();
                        tooltip.AddDescription(Localization.GetInfrastructure("no_rails"));
                        break;
                    }
                }
            }
            else if (vehicle is ShipEntity)
            {
                for (int i = 1; i < route.Cities.Count; i++)
                {
                    if (GetDistance(route.Cities[i - 1], route.Cities[i]) == 0)
                    {
                        tooltip.AddSeparator();
                        tooltip.AddDescription(Localization.GetInfrastructure("no_sea_path"));
                        break;
                    }
                }
            }

            if (route.Cities.Count < 2)
            {
                tooltip.AddSeparator();
                tooltip.AddDescription(Localization.GetInfrastructure("route_no_cities"));
                tooltip.AddSpace();
                tooltip.AddDescription(Localization.GetInfrastructure("route_press_city"));
            }

            // GetPrice here also refreshes Hub and hub_city.
            if (GetPrice() > scene.Session.GetPlayer().Wealth)
            {
                tooltip.AddSeparator();
                tooltip.AddDescription(Localization.GetInfrastructure("no_money"));
            }

            tooltip.AddToControlAbove(parent);
        }
        /// <summary>
        /// Shows whether the route is cyclic and keeps that line current while the tooltip stays
        /// open. _last captures the state when the tooltip is created.
        /// </summary>
        private void GetCyclicTooltip(IControl parent)
        {
            TooltipPreset _tooltip = TooltipPreset.Get(Localization.GetInfrastructure("toggle_cyclic"), scene.Engine);
            _tooltip.AddDescription(Localization.GetInfo("route_cyclic"));
            _tooltip.AddSeparator();
            _tooltip.AddStatsLine(Localization.GetVehicle("route"), Localization.GetInfrastructure(route.cyclic ? "route_cyclic_yes" : "route_cyclic_no"), false, 0, "cyclic");
            _tooltip.AddToControlAbove(parent);

            bool _last = route.cyclic;

            _tooltip.OnUpdate += delegate
            {
                // The cyclic line is rewritten only when the value changes, not every frame.
                if (_last == route.cyclic)
                    return;

                _last = route.cyclic;
                _tooltip.AddStatsLine(Localization.GetVehicle("route"), Localization.GetInfrastructure(route.cyclic ? "route_cyclic_yes" : "route_cyclic_no"), false, 0, "cyclic");
                _tooltip.UpdateContent();
            };
        }
        /// <summary>
        /// Clear is enabled when there is something to clear: cities, or a chosen vehicle.
        /// </summary>
        private bool CanClear()
        {
            return route.Cities.Count > 0 || route.vehicle != -1;
        }
        /// <summary>
        /// Runs every frame from the create button and again in Create. Checks run in this order:
        /// city count, hub availability, price and inventory, leg checks for the vehicle kind, and
        /// finally, for edits, whether anything changed.
        /// </summary>
        private bool CanCreate()
        {
            // A route needs at least two cities. An edited vehicle must also keep a vehicle id.
            if (route.Cities.Count < 2 || (route.vehicle == -1 && edit is VehicleBaseUser))
                return false;

            // Fails when no route city has a player hub and none can host a new one.
            if (Hub == null && hub_city == null)
                return false;

            Company player = scene.Session.GetPlayer();

            Country city = hub_city != null ? hub_city.City.GetCountry(scene) : null;
            VehicleBaseEntity vehicle = GetVehicleEntity();

            long price = GetPrice();
            // The price label is refreshed here, and this method runs every frame from the create
            // button's OnUpdate.
            label_price.Text = StrConversions.GetBalance(price, scene.currency, false);

            // The inventory check applies only to new routes. Edits reuse existing vehicles.
            // Cheats bypass it.
            if (price > player.Wealth || (edit == null && player.GetInventory(vehicle, city, scene) <= 0 && !player.Cheats))
            {
                return false;
            }

            Line line = edit as Line;

            // Leg checks for a line use the line's own vehicle kind, since route.vehicle stays -1
            // while a line is edited.
            if (line != null)
            {
                vehicle = line.GetEntity();
            }

            if (vehicle is PlaneEntity plane)
            {
                // Cheats skip the plane range limits but not the road, rail or sea path checks.
                if (player.Cheats)
                    return true;

                for (int i = 1; i < route.Cities.Count; i++)
                {
                    if (GameScene.GetDistance(route.Cities[i - 1], route.Cities[i]) > plane.Range)
                        return false;
                }

                // The closing leg of a cyclic route is range-checked only when there are 3 or more
                // cities. With 2 cities that leg is the same pair already checked in the loop.
                if (route.cyclic && route.Cities.Count > 2 && plane.Range < GameScene.GetDistance(route.Cities[0], route.Cities[route.Cities.Count - 1]))
                    return false;
            }
            else if (vehicle is RoadVehicleEntity)
            {
                // A leg distance of 0 means no path of this kind joins the two cities.
                for (int i = 1; i < route.Cities.Count; i++)
                {
                    if (GetDistance(route.Cities[i - 1], route.Cities[i]) == 0)
                        return false;
                }
            }
            else if (vehicle is TrainEntity)
            {
                for (int i = 1; i < route.Cities.Count; i++)
                {
                    if (GetDistance(route.Cities[i - 1], route.Cities[i]) == 0)
                        return false;
                }
            }
            else if (vehicle is ShipEntity)
            {
                for (int i = 1; i < route.Cities.Count; i++)
                {
                    if (GetDistance(route.Cities[i - 1], route.Cities[i]) == 0)
                        return false;
                }
            }

            if (edit != null)
            {
                return !EditRouteTheSame();
            }

            // A new route also needs a chosen vehicle.
            return vehicle != null;
        }
        /// <summary>
        /// True only while editing, when the cyclic flag and the city list in order both equal the
        /// original instructions. For example, original [A, B, C] against [A, C, B] returns false
        /// at index 1.
        /// </summary>
        private bool EditRouteTheSame()
        {
            Route original = null;

            if (edit is VehicleBaseUser v)
            {
                original = v.Route.Instructions;
            }
            else if (edit is Line l)
            {
                original = l.Instructions;
            }
            else
            {
                return false;
            }

            if (original.Cyclic != route.cyclic)
                return false;

            if (original.Cities.Length != route.Cities.Count)
                return false;

            for (int i = 0; i < route.Cities.Count; i++)
            {
                if (original.Cities[i] != route.Cities[i])
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Compares the route against the markers in cities_ui by identity and order. Any add,
        /// remove or reorder makes it false and triggers a rebuild in Update.
        /// </summary>
        private bool CitiesSame()
        {
            if (route.Cities.Count != cities_ui.Count)
                return false;

            for (int i = 0; i < route.Cities.Count; i++)
            {
                if (route.Cities[i] != cities_ui[i].City)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Brings the map markers in line with route.Cities. Markers for cities that stay are
        /// reused, the rest are created or destroyed, and then the list rows and the three stats
        /// labels are rebuilt.
        /// </summary>
        private void GenerateWorldCities()
        {
            GrowArray<CityUI> _old = cities_ui;
            cities_ui = new GrowArray<CityUI>(8);

            for (int i = 0; i < route.Cities.Count; i++)
            {
                // Find gives the index of the first marker for this city, or -1 when there is
                // none.
                int found = _old.Find(delegate (CityUI a)
                {
                    return a.City == route.Cities[i];
                });

                if (found == -1)
                {
                    cities_ui.Add(GetCityUI(route.Cities[i]));
                }
                else
                {
                    // Keeps the existing world marker and its ui_user. Markers for cities no
                    // longer in the route are destroyed below.
                    cities_ui.Add(new CityUI(route.Cities[i], _old[found].Control, _old[found].Label_a) { ui_user = _old[found].ui_user });
                    _old.RemoveAt(found);
                }
            }

            for (int i = 0; i < _old.Count; i++)
            {
                _old[i].ui_user.Destroy(scene);
            }

            GenerateRoute();

            label_distance.Text = StrConversions.GetDistance(GetDistance());
            label_time.Text = GetTime();
            label_price.Text = StrConversions.GetBalance(GetPrice(), scene.currency, false);
        }
        /// <summary>
        /// Lays out the list rows top to bottom from y_head = 0. Existing city rows are reused,
        /// missing rows are created and leftovers are closed. The add-city button then moves under
        /// the last row, and the list height animates to the total.
        /// </summary>
        private void GenerateRoute()
        {
            if (route.Cities.Count == 0)
            {
                // The empty state is already shown, so it is not rebuilt every frame.
                if (route_collection[0] is Label)
                    return;

                // An empty route shows only the hint and the add-city button, two button heights
                // tall.
                route_collection.Size_local = new Vector2(0, MainData.Size_button * 2);
                route_collection.ClearWithAnimation();
                // route_ui is emptied along with the rows cleared from the collection.
                route_ui.Clear();

                GetRouteInfo();
                AddCityButton();

                return;
            }

            // The hint label from the empty state closes once the first city is present.
            if (route_collection[0] is Label l)
            {
                l.CloseWithAnimation(true);
            }

            GrowArray<CityUI> _old = route_ui;
            route_ui = new GrowArray<CityUI>(8);
            int y_head = 0;

            for (int i = 0; i < route.Cities.Count; i++)
            {
                int found = _old.Find(delegate (CityUI a)
                {
                    // Matches only plain city rows. Flag 0 with To == null excludes the repeated
                    // first city at the end of a cyclic list and all distance rows.
                    return a.City == route.Cities[i] && a.Flag == 0 && a.To == null;
                });

                if (found == -1)
                {
                    route_ui.Add(GetRouteUI(route.Cities[i], y_head, false));
                }
                else
                {
                    // The row being dragged is already under the mouse, so it is not animated
                    // back.
                    if (drag_selected != _old[found].City)
                    {
                        _old[found].Control.SetAnimation(AnimationPresets.Location(new Vector2(0, y_head), 0.2f));
                    }

                    route_ui.Add(new CityUI(route.Cities[i], _old[found].Control, _old[found].Label_a));
                    _old.RemoveAt(found);
                }

                // y_head advances by each row's total height, so rows stack in order. For example,
                // with rows 32 tall, cities sit at 0, 64 and 128 and their distance rows at 32 and
                // 96.
                y_head += (int)route_ui.Last.Control.Size_local_total.Y;

                if (i < route.Cities.Count - 1)
                {
                    // Distance rows receive _old so a matching old row can hand over its buy
                    // button.
                    route_ui.Add(GetDistanceUI(route.Cities[i], route.Cities[i + 1], y_head, _old));
                    y_head += (int)route_ui.Last.Control.Size_local_total.Y;
                }
            }

            // A cyclic route shows its closing leg, then repeats the first city with Flag 1.
            if (route.cyclic && route.Cities.Count > 1)
            {
                route_ui.Add(GetDistanceUI(route.Cities.Last, route.Cities[0], y_head, _old));
                y_head += (int)route_ui.Last.Control.Size_local_total.Y;

                int found = _old.Find(delegate (CityUI a)
                {
                    return a.City == route.Cities[0] && a.Flag == 1 && a.To == null;
                });

                if (found == -1)
                {
                    route_ui.Add(GetRouteUI(route.Cities[0], y_head, true));
                }
                else
                {
                    _old[found].Control.SetAnimation(AnimationPresets.Location(new Vector2(0, y_head), 0.2f));
                    route_ui.Add(new CityUI(route.Cities[0], _old[found].Control, _old[found].Label_a, null, 1));
                    _old.RemoveAt(found);
                }

                y_head += (int)route_ui.Last.Control.Size_local_total.Y;
            }

            // Rows not reused, such as those of removed cities or of an old vehicle kind, fade
            // out.
            for (int i = 0; i < _old.Count; i++)
            {
                _old[i].Control.CloseWithAnimation(true);
            }

            if (add_city == null)
            {
                AddCityButton();
                add_city.Location_local = new Vector2(0, y_head);
            }
            else
            {
                add_city.SetAnimation(AnimationPresets.Location(new Vector2(0, y_head), 0.2f));
            }

            y_head += (int)add_city.Size_local_total.Y;

            // The list height animates to the sum of all rows plus the add-city button.
            route_collection.SetAnimation(AnimationPresets.Size(new Vector2(0, y_head), 0.2f));
        }

        /// <summary>
        /// Explains why a city's leg has no path, naming the missing road, rails or sea path for
        /// the chosen or line vehicle. It returns without a tooltip when the route has fewer than
        /// two cities, when the leg has a path, or when no vehicle is set.
        /// </summary>
        private void GetCityTooltip(IControl parent, CityUser city)
        {
            if (route.Cities.Count <= 1)
                return;

            TooltipPreset _tooltip = TooltipPreset.Get(Localization.GetGeneral("problem"), scene.Engine);
            VehicleBaseEntity vehicle = GetVehicleEntity();
            Line line = edit as Line;

            if (line != null)
            {
                vehicle = line.GetEntity();
            }

            for (int i = 0; i < route.Cities.Count; i++)
            {
                if (route.Cities[i] == city)
                {
                    CityUser to = null;

                    // A city's leg runs to the next city. On a non-cyclic route the last city's
                    // leg runs back to the previous one.
                    if (route.cyclic || i < route.Cities.Count - 1)
                        to = route.Cities[(i + 1) % route.Cities.Count];
                    else
                        to = route.Cities[route.Cities.Count - 2];

                    // Example: on an open route [A, B, C], A's leg is A→B and C's leg is C→B. On a
                    // cyclic route, C's leg is C→A.
                    if (GetDistance(city, to) != 0)
                        break;

                    if (vehicle == null)
                    {
                        return;
                    }

                    if (vehicle is RoadVehicleEntity)
                    {
                        _tooltip.AddDescription(Localization.GetInfrastructure("no_road"));
                    }
                    else if (vehicle is TrainEntity)
                    {
                        _tooltip.AddDescription(Localization.GetInfrastructure("no_rails"));
                    }
                    else if (vehicle is ShipEntity)
                    {
                        _tooltip.AddDescription(Localization.GetInfrastructure("no_sea_path"));
                    }

                    _tooltip.AddToControlAbove(parent);
                    break;
                }
            }
        }
        /// <summary>
        /// Builds one list row for a city: move-up and move-down buttons, the name and a remove
        /// button. For the repeated first city of a cyclic route (flag true) it shows only the
        /// name. Pressing the row starts a drag.
        /// </summary>
        private CityUI GetRouteUI(CityUser city, float y, bool flag)
        {
            // Created at y with stretched width and one button height. GenerateRoute later moves
            // it with location animations.
            Panel _panel = new Panel(new ContentRectangle(0, y, 0, MainData.Size_button), MainData.Panel_empty);
            _panel.horizontal_alignment = HorizontalAlignment.Stretch;
            _panel.Color = Color.Black * 0.15f;

            route_collection.Transfer(_panel);

            _panel.OnMouseEnter += delegate { PointerControl.Set(PointerControl.PointerType.Hand); };
            _panel.OnMouseLeave += delegate { PointerControl.Set(PointerControl.PointerType.Default); };

            _panel.OnMousePress += delegate
            {
                ContentRectangle rect = _panel.GetRectangleGlobal();

                float mouse_y = scene.Engine.Mouse.mouse_screen.Y;

                mouse_y -= rect.global.y;
                mouse_y /= rect.global.zoom;

                // The grab point inside the row is stored so the row does not jump under the
                // cursor when a drag starts.
                drag_offset = -mouse_y;
                drag_selected = city;
            };

            _panel.Opacity = 0;
            _panel.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            _panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            _panel.OnMouseStillTime += () => { GetCityTooltip(_panel, city); };

            // Seven columns: up, gap, down, gap, the weighted name, gap, remove.
            Grid _grid = new Grid(ContentRectangle.Stretched, 7, 1, SizeType.Weight);
            _grid.Margin_local = new(MainData.Margin_content_items, 0, MainData.Margin_content, 0);
            _grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
            _grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
            _grid.SetColumn(2, SizeType.Pixels, MainData.Size_button);
            _grid.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
            _grid.SetColumn(5, SizeType.Pixels, MainData.Margin_content_items);
            _grid.SetColumn(6, SizeType.Pixels, MainData.Size_button);

            _panel.TransferContent(_grid);

            if (!flag)
            {
                Button _move_up = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_up, scene.Engine).Control;
                // The move buttons start disabled. The panel's OnUpdate enables them from the
                // row's position in the list.
                _move_up.Enabled = false;
                _grid.Transfer(_move_up, 0, 0);

                _move_up.OnButtonPress += delegate
                {
                    TryMoveBack(city);
                };

                _move_up.OnMouseStillTime += delegate
                {
                    TooltipPreset.Get(Localization.GetHotkeys("Navigation_Up"), scene.Engine).AddToControlAbove(_move_up);
                };

                Button _move_down = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_down, scene.Engine).Control;
                _move_down.Enabled = false; 
                _grid.Transfer(_move_down, 2, 0);

                _move_down.OnButtonPress += delegate
                {
                    TryMoveFront(city);
                };

                _move_down.OnMouseStillTime += delegate
                {
                    TooltipPreset.Get(Localization.GetHotkeys("Navigation_Down"), scene.Engine).AddToControlAbove(_move_down);
                };

                Button _remove = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_close, scene.Engine).Control;
                _grid.Transfer(_remove, _grid.Columns_count - 1, 0);
                _remove.OnMouseStillTime += () => { GetRemoveTooltip(_remove); };

                _remove.OnButtonPress += delegate
                {
                    TryRemoveCity(city);
                };

                _panel.OnUpdate += delegate
                {
                    if (route.Cities.Count <= 1)
                    {
                        _move_down.Enabled = false;
                        _move_up.Enabled = false;
                        return;
                    }

                    _move_up.Enabled = city != route.Cities[0];
                    _move_down.Enabled = city != route.Cities.Last;
                };
            }

            // The label starts empty. RepositionCities writes the numbered name with the hub and
            // error icons.
            Label name = LabelPresets.GetBold("", scene.Engine);
            _grid.Transfer(name, 4, 0);

            return new CityUI(city, _panel, name, null, (byte)(flag ? 1 : 0));
        }
        private void GetRemoveTooltip(IControl parent)
        {
            TooltipPreset.Get(Localization.GetGeneral("remove"), scene.Engine).AddToControlRight(parent);
        }
        private CityUI GetDistanceUI(CityUser a, CityUser b, float y, GrowArray<CityUI> _old)
        {
            // Recovers the vehicle kind from the id offsets set in OnVehicleSelect. Example: a
            // road vehicle with entity id 12 is stored as 1000012, and (1000012 + 1) / 1000000 =
            // 1. A plane id stays below 1000000, so it gives 0, and an unset vehicle of -1 gives
            // (−1 + 1) / 1000000 = 0. Ships give 2 and trains give 3. Distance rows are reused
            // only when this kind matches, so changing the vehicle kind rebuilds every road
            // button.
            byte flag = (byte)((Settings.vehicle + 1) / 1000000);
            // A default CityUI has a null Control and Button, which means no matching old row was
            // found.
            CityUI old = new CityUI();

            for (int i = 0; i < _old.Count; i++)
            {
                if (_old[i].City == a)
                {
                    if (_old[i].To == b)
                    {
                        if (flag == _old[i].Flag)
                        {
                            old = _old[i];
                            break;
                        }
                    }
                }
            }

            // A new grid is made every time. From a matching old row only the buy button is
            // carried over, and a match skips the fade-in. The old row stays in _old, so
            // GenerateRoute closes its grid afterwards.
            Grid _grid = new Grid(new ContentRectangle(0, y, 0, MainData.Size_button), 4, 1, SizeType.Weight);
            _grid.horizontal_alignment = HorizontalAlignment.Stretch;
            _grid.Margin_local = new(MainData.Margin_content_items, 0, MainData.Margin_content, 0);

            route_collection.Transfer(_grid);

            if (old.Control == null)
            {
                _grid.Opacity = 0;
                _grid.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                _grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            }

            // Column 0 is as wide as the up, gap and down columns of a city row, so the arrow icon
            // lines up under the move buttons. The distance text is four buttons wide, and the
            // time and the buy button share the last column.
            _grid.SetColumn(0, SizeType.Pixels, MainData.Size_button * 2 + MainData.Margin_content_items);
            _grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
            _grid.SetColumn(2, SizeType.Pixels, MainData.Size_button * 4);

            Label label_distance = LabelPresets.GetDefault("", scene.Engine);
            label_distance.Opacity = 0.75f;

            _grid.Transfer(label_distance, 2, 0);

            Label label_time = LabelPresets.GetDefault("", scene.Engine);
            label_time.Opacity = 0.75f;

            _grid.Transfer(label_time, 3, 0);

            Button button_road = old.Button;

            // A reused distance row keeps its buy button only while some segment is still
            // unbought.
            if (old.Button != null)
            {
                if (RoadExists(a, b))
                {
                    button_road = null;
                }
                else
                {
                    button_road.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
                }
            }
            else if (old.Button == null)
            {
                button_road = GetRoadButton(a, b);
            }

            if (button_road != null)
            {
                _grid.Transfer(button_road, 3, 0);
            }

            // The arrow points one way on a cyclic route and both ways on an open one. OnUpdate
            // keeps it in step when cyclic is toggled.
            Image _icon = new Image(route.cyclic ? MainData.Icon_dir_down : MainData.Icon_dir_updown);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            _grid.Transfer(_icon, 0, 0);

            _icon.OnUpdate += delegate
            {
                _icon.Graphics = route.cyclic ? MainData.Icon_dir_down : MainData.Icon_dir_updown;
            };

            return new CityUI(a, _grid, label_distance, label_time, flag, b, button_road);
        }
        /// <summary>
        /// GetDistanceUI uses this to drop a carried-over buy button once every segment of its path
        /// has been bought.
        /// </summary>
        private bool RoadExists(CityUser a, CityUser b)
        {
            VehicleBaseEntity vehicle = GetVehicleEntity();

            if (edit is Line l)
            {
                vehicle = l.GetEntity();
            }

            if (vehicle is RoadVehicleEntity)
            {
                // Returns true for planes, ships and no vehicle, because only road and rail
                // segments can be bought.
                RoadRoute _path = RoadPathSearch.GetRoute(a, b, false);

                for (int i = 0; i < _path.Road.Length; i++)
                {
                    if (!_path.Road[i].bought)
                    {
                        return false;
                    }
                }
            }
            else if (vehicle is TrainEntity)
            {
                RoadRoute _path = RoadPathSearch.GetRails(a, b, false);

                for (int i = 0; i < _path.Road.Length; i++)
                {
                    if (!_path.Road[i].bought)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Returns a buy button when any segment of the road or rail path between a and b is
        /// unbought, or null otherwise. The command it queues receives the whole path.
        /// </summary>
        private Button GetRoadButton(CityUser a, CityUser b)
        {
            // The button fades in while moving 32 units to the left, then eases back to its place.
            Animation appearing = AnimationPresets.Opacity(1f, 0.2f);
            appearing.Add(AnimationPresets.Location(new Vector2(-32f, 0), 0.2f, Keyframe.EaseOut));
            appearing.Keyframes[1].AddKeyframe(new Keyframe(new Vector2(0, 0), Keyframe.EaseIn), 0.2f);

            VehicleBaseEntity vehicle = GetVehicleEntity();

            if (edit is Line l)
            {
                vehicle = l.GetEntity();
            }

            if (vehicle is RoadVehicleEntity)
            {
                RoadRoute _path = RoadPathSearch.GetRoute(a, b, false);

                for (int i = 0; i < _path.Road.Length; i++)
                {
                    if (!_path.Road[i].bought)
                    {
                        ButtonItem _button = ButtonPresets.TextGreen(ContentRectangle.Zero, Localization.GetInfrastructure("build_road"), scene.Engine);
                        _button.Control.horizontal_alignment = HorizontalAlignment.Right;
                        _button.Control.vertical_alignment = VerticalAlignment.Stretch;
                        // The width fits the label text plus two content margins.
                        _button.Control.Size_local = new(_button.Label.GetSizeText.X + MainData.Margin_content * 2);

                        _button.Control.Opacity = 0;
                        _button.Control.SetAnimation(appearing);

                        BUtton_buy_road = _button.Control;

                        _button.Control.OnButtonPress += delegate
                        {
                            // The price is checked again when clicked, because wealth may have
                            // changed since the button appeared.
                            long p = _path.GetPrice(MainData.Defaults.Road_price, true, scene.Session);

                            if (p <= scene.Session.GetPlayer().Wealth || scene.Session.GetPlayer().Cheats)
                            {
                                scene.Session.Commands.Add(new CommandBuyRoad(scene.Session.Player, _path, true));
                                MainData.Sound_buy.Play();
                            }
                            else
                            {
                                MainData.Sound_error.Play();
                            }
                        };

                        // Hovering shows the price and a preview arrow, and leaving the button
                        // removes that preview.
                        _button.Control.OnMouseStillTime += () => { GetRoadTooltip(_button.Control, _path); };

                        _button.Control.OnMouseLeave += delegate
                        {
                            if (path_tooltip == null)
                                return;

                            path_tooltip.Destroy(scene, true);
                            path_tooltip = null;
                        };

                        return _button.Control;
                    }
                }
            }
            else if (vehicle is TrainEntity)
            {
                RoadRoute _path = RoadPathSearch.GetRails(a, b, false);

                for (int i = 0; i < _path.Road.Length; i++)
                {
                    if (!_path.Road[i].bought)
                    {
                        ButtonItem _button = ButtonPresets.TextGreen(ContentRectangle.Zero, Localization.GetInfrastructure("build_rails"), scene.Engine);
                        _button.Control.horizontal_alignment = HorizontalAlignment.Right;
                        _button.Control.vertical_alignment = VerticalAlignment.Stretch;
                        _button.Control.Size_local = new(_button.Label.GetSizeText.X + MainData.Margin_content * 2);

                        _button.Control.Opacity = 0;
                        _button.Control.SetAnimation(appearing);

                        BUtton_buy_road = _button.Control;

                        _button.Control.OnButtonPress += delegate
                        {
                            // Rails pass false where roads pass true, both in GetPrice and in
                            // CommandBuyRoad.
                            long p = _path.GetPrice(MainData.Defaults.Rails_price, false, scene.Session);

                            if (p <= scene.Session.GetPlayer().Wealth || scene.Session.GetPlayer().Cheats)
                            {
                                scene.Session.Commands.Add(new CommandBuyRoad(scene.Session.Player, _path, false));
                                MainData.Sound_buy.Play();
                            }
                            else
                            {
                                MainData.Sound_error.Play();
                            }
                        };

                        _button.Control.OnMouseStillTime += () => { GetRailsTooltip(_button.Control, _path); };

                        _button.Control.OnMouseLeave += delegate
                        {
                            if (path_tooltip == null)
                                return;

                            path_tooltip.Destroy(scene, true);
                            path_tooltip = null;
                        };

                        return _button.Control;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Compares the current distance between the path's end cities with the distance after
        /// buying, and prices the purchase. When a current path exists, it previews the new path on
        /// the map.
        /// </summary>
        private void GetRoadTooltip(IControl parent, RoadRoute route)
        {
            int old = RoadPathSearch.GetRoute(route.Road[0].City.User, route.Road[route.Road.Length - 1].City.User, true).Distance;

            // An existing distance of 0 means there is no usable path yet, so the tooltip shows
            // only the new distance and no arrow comparing old and new paths.
            bool _what_u_want = old == 0;

            TooltipPreset _tooltip = TooltipPreset.Get(Localization.GetInfrastructure("build_road"), scene.Engine, false, MainData.Icon_new_road);
            _tooltip.player_wealth = () => { return scene.Session.GetPlayer().Wealth; };

            if (_what_u_want)
            {
                _tooltip.AddDescription(Localization.GetInfo("build_road_invalid"));

                _tooltip.AddBoldLabel(Localization.GetGeneral("distance"));
                _tooltip.AddStatsLine(Localization.GetInfrastructure("new_distance"), StrConversions.GetKm(route.Distance));
            }
            else
            {
                _tooltip.AddDescription(Localization.GetInfo("build_road_invest"));

                _tooltip.AddBoldLabel(Localization.GetGeneral("distance"));
                _tooltip.AddStatsLine(Localization.GetInfrastructure("current_distance"), StrConversions.GetKm(old));
                _tooltip.AddStatsLine(Localization.GetInfrastructure("new_distance"), StrConversions.GetKm(route.Distance), true);

                path_tooltip?.Destroy(scene);
                // A preview arrow along the road that could be bought. Any previous preview is
                // destroyed first so only one exists, and OnMouseLeave on the button removes it.
                path_tooltip = new PathArrow(route.Road[0].City.User, route.Road[route.Road.Length - 1].City.User, new NewRouteSettings(this.route.vehicle), scene);
                path_tooltip.search_for_new = true;
                path_tooltip.color = LabelPresets.Color_stats;
                path_tooltip.ForceRecalculate(scene);
            }

            // The total comes first, then the base cost of the roads, then the session's price
            // adjustments.
            _tooltip.AddPrice(route.GetPrice(MainData.Defaults.Road_price, true, scene.Session), scene.currency);
            _tooltip.AddPrice(route.GetPriceBase(MainData.Defaults.Road_price, true, scene), scene.currency, "<!cl:roads:" + Localization.GetInfrastructure("roads") + ">", 1);
            ExplorerVehicleEntity.AppendPriceAdjust(_tooltip, scene);

            _tooltip.AddToControlAbove(parent);
        }
        /// <summary>
        /// Rail version of GetRoadTooltip, using Rails_price and the false road flag.
        /// </summary>
        private void GetRailsTooltip(IControl parent, RoadRoute route)
        {
            int old = RoadPathSearch.GetRails(route.Road[0].City.User, route.Road[route.Road.Length - 1].City.User, true).Distance;

            bool _what_u_want = old == 0;

            TooltipPreset _tooltip = TooltipPreset.Get(Localization.GetInfrastructure("build_rails"), scene.Engine, false, MainData.Icon_new_road);
            _tooltip.player_wealth = () => { return scene.Session.GetPlayer().Wealth; };

            if (_what_u_want)
            {
                _tooltip.AddDescription(Localization.GetInfo("build_rails_invalid"));

                _tooltip.AddBoldLabel(Localization.GetGeneral("distance"));
                _tooltip.AddStatsLine(Localization.GetInfrastructure("new_distance"), StrConversions.GetKm(route.Distance));
            }
            else
            {
                _tooltip.AddDescription(Localization.GetInfo("build_rails_invest"));

                _tooltip.AddBoldLabel(Localization.GetGeneral("distance"));
                _tooltip.AddStatsLine(Localization.GetInfrastructure("current_distance"), StrConversions.GetKm(old));
                _tooltip.AddStatsLine(Localization.GetInfrastructure("new_distance"), StrConversions.GetKm(route.Distance), true);

                path_tooltip?.Destroy(scene);
                path_tooltip = new PathArrow(route.Road[0].City.User, route.Road[route.Road.Length - 1].City.User, new NewRouteSettings(this.route.vehicle), scene);
                path_tooltip.search_for_new = true;
                path_tooltip.ForceRecalculate(scene);
                path_tooltip.color = LabelPresets.Color_stats;
            }

            _tooltip.AddPrice(route.GetPrice(MainData.Defaults.Rails_price, false, scene.Session), scene.currency);
            _tooltip.AddPrice(route.GetPriceBase(MainData.Defaults.Rails_price, false, scene), scene.currency, "<!cl:railroads:" + Localization.GetGeneral("railroads") + ">", 1);
            ExplorerVehicleEntity.AppendPriceAdjust(_tooltip, scene);

            _tooltip.AddToControlAbove(parent);
        }

        /// <summary>
        /// Rewrites the text of markers and list rows from route.Cities: the number, the hub icon,
        /// and an error icon for a leg without a path. When full is set, it also writes each
        /// distance row's distance, time and colour. It expects cities_ui and route_ui to match
        /// route.Cities already, as they do after GenerateWorldCities.
        /// </summary>
        private void RepositionCities(bool full)
        {
            GetHub();

            VehicleBaseEntity vehicle = GetVehicleEntity();

            if (edit is Line l)
            {
                vehicle = l.GetEntity();
            }

            for (int i = 0; i < cities_ui.Count; i++)
            {
                // Markers show only the position number, for example "3." for the third city.
                cities_ui[i].Label_a.Text = StrConversions.CleanNumber(i + 1) + ".";

                string text = route.Cities[i].GetNameWithIcon(scene);

                if (route.Cities[i] == hub_city)
                {
                    text = "<!cicon_storage> " + text;
                }

                // Example: the hub city second in the route with a missing outgoing leg reads as
                // the error icon, "2. ", the storage icon, then the name.
                text = StrConversions.CleanNumber(i + 1) + ". " + text;
                
                if (route.Cities.Count > 1)
                {
                    // The error icon marks a city whose outgoing leg has no path: the next city,
                    // or the first one for the last city of a cyclic route.
                    if ((i < cities_ui.Count - 1 && GetDistance(route.Cities[i], route.Cities[i + 1]) == 0) || (i == cities_ui.Count - 1 && route.cyclic && GetDistance(route.Cities[i], route.Cities[0]) == 0))
                    {
                        text = "<!cicon_error>" + text;
                    }
                }

                // City rows sit at even indices of route_ui. Distance row i*2+1 holds the leg from
                // city i to city i+1.
                route_ui[i * 2].Label_a.Text = text;

                if (full)
                {
                    // The last city has a following distance row only on a cyclic route. That row
                    // exists when route_ui holds more than two entries per city.
                    if (i < cities_ui.Count - 1 || (route.cyclic && route_ui.Count > cities_ui.Count * 2))
                    {
                        CityUser next = route.Cities[(i + 1) % route.Cities.Count];

                        double dis = GetDistance(route.Cities[i], next);
                        route_ui[i * 2 + 1].Label_a.Text = StrConversions.GetDistance(dis);
                        route_ui[i * 2 + 1].Label_b.Text = StrConversions.GetTime(route.GetJourneyTime(route.Cities[i], next));

                        // A leg turns the negative colour when it has no path or exceeds a plane's
                        // range, for example a 900 leg for a plane with range 800.
                        if (dis == 0 || (vehicle is PlaneEntity plane && plane.Range < dis))
                        {
                            route_ui[i * 2 + 1].Label_a.Color = LabelPresets.Color_negative;
                        }
                        else
                        {
                            route_ui[i * 2 + 1].Label_a.Color = LabelPresets.Color_main;
                        }
                    }
                }
            }

            if (route.cyclic && route_ui.Count * 2 > cities_ui.Count)
            {
                // The repeated first city at the end of a cyclic list reads as number 1.
                route_ui.Last.Label_a.Text = StrConversions.CleanNumber(1) + ". " + route.Cities[0].GetNameWithIcon(scene);
            }
        }
        private double GetDistance()
        {
            if (edit is Line line)
            {
                // While a line is edited, route.vehicle stays -1. The line's entity is set only
                // for the length of this measurement and then reset, so CanClear, GetPrice and the
                // vehicle checks keep treating the route as having no chosen vehicle.
                route.SetVehicleEntity(line.GetEntity());
                double d = route.GetDistance();
                route.vehicle = -1;
                return d;
            }

            return route.GetDistance();
        }
        private double GetDistance(CityUser a, CityUser b)
        {
            if (edit is Line line)
            {
                // Same temporary swap as GetDistance(): the line's vehicle decides whether the
                // path is by road, rail, air or sea, and route.vehicle is put back to -1
                // afterwards.
                route.SetVehicleEntity(line.GetEntity());
                double d = route.GetDistance(a, b);
                route.vehicle = -1;
                return d;
            }

            return route.GetDistance(a, b);
        }

        /// <summary>
        /// Builds a map marker: a panel with the position label and a remove button above a locate
        /// icon, tied to the city's world position and height through a UIUser.
        /// </summary>
        private CityUI GetCityUI(CityUser city)
        {
            // Example: Size_button 32 and Margin_content_items 4 give a marker 76 wide and 40
            // tall.
            int width = MainData.Size_button * 2 + MainData.Margin_content_items * 3;
            int height = MainData.Size_button + MainData.Margin_content_items * 2;

            ControlCollection cont = new ControlCollection(new(0, 0, width, height));
            cont.horizontal_alignment = HorizontalAlignment.Center;
            cont.vertical_alignment = VerticalAlignment.Center;
            // The marker is lifted by its own height so that it sits above the city's location.
            cont.Location_local = new(0, -height);

            Image location = new Image(MainData.Icon_locate);
            location.horizontal_alignment = HorizontalAlignment.Center;
            location.vertical_alignment = VerticalAlignment.Center;
            location.Location_local = new(0, height / 2f);

            cont.Transfer(location);

            Panel _panel = new Panel(new(0, 0, width, height), MainData.Panel_general);
            _panel.use_multi_texture = true;

            cont.Transfer(_panel);

            Grid _grid = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.Weight);
            _grid.Margin_local = new(MainData.Margin_content_items);

            _panel.TransferContent(_grid);
            _grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);

            Label _label = LabelPresets.GetBold("", scene.Engine);
            _label.horizontal_alignment = HorizontalAlignment.Center;

            _grid.Transfer(_label, 0, 0);

            Button _remove = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_close, scene.Engine).Control;
            _remove.OnButtonPress += delegate
            {
                TryRemoveCity(city);
            };

            _grid.Transfer(_remove, 2, 0);

            UIUser ui_user = new UIUser(cont, city.Location, city.City.Height, scene);

            return new CityUI(city, cont, _label) { ui_user = ui_user };
        }

        /// <summary>
        /// Switches between a cyclic route and an out-and-back route.
        /// </summary>
        private void ToggleCyclic()
        {
            route.cyclic = !route.cyclic;

            label_distance.Text = StrConversions.GetDistance(GetDistance());
            label_time.Text = GetTime();

            // Switching cyclic adds or removes the closing leg, so the rows, the world markers and
            // the paths are all rebuilt.
            GenerateWorldCities();
            RepositionCities(true);

            ValidatePaths();
        }
        /// <summary>
        /// Entry point for the create button and the Accept hotkey. It refreshes the hub and
        /// validates, warns when no city on the route wants to travel to another, then continues to
        /// CreateSecondStep.
        /// </summary>
        private void Create()
        {
            GetHub();
            // Ctrl is read now, before any confirm dialog, so releasing the key while the dialog
            // is open does not change the result.
            bool ctrl = edit == null && scene.Engine.Keys.Ctrl;

            if (!CanCreate())
            {
                MainData.Sound_error.Play();
                return;
            }

            if (ThereNoAreTravelers())
            {
                ConfirmUI.Get(Localization.GetInfrastructure("create_a_route"), Localization.GetInfo("no_travelers"), () => { },
                    () => { CreateSecondStep(ctrl); }, scene.Engine);

                // A usage counter is sent each time a route with no travellers reaches the
                // warning, whether or not the player goes ahead.
                Main.Connection.SendCounter("bad_route", 1);
            }
            else
            {
                CreateSecondStep(ctrl);
            }
        }
        /// <summary>
        /// Returns true only when no city in the route wants to travel to any other city in it. An
        /// empty or single-city route also returns true.
        /// </summary>
        private bool ThereNoAreTravelers()
        {
            for (int i = 0; i < route.Cities.Count; i++)
            {
                // Both directions of every pair are checked.
                for (int j = 0; j < route.Cities.Count; j++)
                {
                    if (i != j)
                    {
                        if (route.Cities[i].WantsToTravel(route.Cities[j]))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
        private void CreateSecondStep(bool ctrl)
        {
            // Asks for confirmation before buying a new hub only when the player already owns hubs
            // and Hub_price is above 10000000.
            if (Hub == null && scene.Session.GetPlayer().Hubs > 0 && MainData.Defaults.Hub_price > 10000000)
            {
                // The dialog names hub_city and shows GetPrice as the amount to be paid.
                ConfirmUI.Get(Localization.GetInfrastructure("create_a_route"), Localization.GetInfo("create_a_route_with_hub").Replace("{city}", hub_city.GetNameWithIcon(scene)), () => { },
                    () => { DoCreate(ctrl); }, scene.Engine, null, null, GetPrice());
            }
            else
            {
                DoCreate(ctrl);
            }
        }
        /// <summary>
        /// Queues the commands that carry out the route. For a line: the hub purchase or upgrades,
        /// one CommandChangeRoute per vehicle, then the new instructions. Otherwise: a hub purchase
        /// or one upgrade, then either CommandChangeRoute for the edited vehicle or
        /// CommandNewRoute.
        /// </summary>
        private void DoCreate(bool ctrl)
        {
            // Re-checked here because the confirm dialogs run later, and the route or the player's
            // hubs may have changed in between.
            if (Hub == null && hub_city == null)
            {
                MainData.Sound_error.Play();
                return;
            }

            Line line = edit as Line;

            if (line != null)
            {
                if (Hub == null && route.Cities.Count > 0)
                {
                    // The hub purchase is queued before the upgrades, which name the same city.
                    scene.Session.Commands.Add(new CommandBuyHub(scene.Session.GetPlayer().ID, hub_city.City.City_id, false, false));

                    int left = MainData.Defaults.Hub_max_vehicles;
                    int lvl = 1;

                    while (left < line.Vehicles)
                    {
                        scene.Session.Commands.Add(new CommandUpgradeHub(scene.Session.GetPlayer().ID, hub_city.City.City_id, (ushort)lvl));

                        left += MainData.Defaults.Hub_max_vehicles;
                        lvl++;
                    }
                }
                else if (Hub != null)
                {
                    int left = Hub.Max_vehicles - Hub.Vehicles.Count;

                    for (int i = 0; i < line.Vehicles; i++)
                    {
                        if (line.Routes[i].Vehicle.Hub == Hub)
                            left++;
                    }

                    int lvl = Hub.Level;

                    while (left < line.Vehicles)
                    {
                        // lvl starts at Hub.Level here, so the requested level is Hub.Level + lvl.
                        // Example: a hub at level 2 asks for level 4 first, then level 5. GetPrice
                        // charges the same loop as Hub_level_cost * lvl, starting from lvl =
                        // Hub.Level.
                        scene.Session.Commands.Add(new CommandUpgradeHub(scene.Session.GetPlayer().ID, hub_city.City.City_id, (ushort)(Hub.Level + lvl)));

                        left += MainData.Defaults.Hub_max_vehicles;
                        lvl++;
                    }
                }

                VehicleBaseUser[] vehicles = line.GetVehicles();

                // Walks the vehicles from last to first. RemoveVehicle changes the line while the
                // loop runs, and going backwards keeps the remaining indices valid.
                for (int i = line.Vehicles - 1; i >= 0; i--)
                {
                    VehicleBaseUser vehicle = vehicles[i];

                    // Each vehicle leaves the line before its route change is queued.
                    line.RemoveVehicle(vehicle);

                    // Every vehicle is given the same route settings object and the same hub_city.
                    scene.Session.Commands.Add(new CommandChangeRoute(scene.Session.GetPlayer().ID, route, vehicle, hub_city));
                }

                // The line's instructions are replaced only after every vehicle has been given its
                // CommandChangeRoute.
                line.ChangeInstructions(new Route(route));

                Close(false);
            }
            else
            {
                VehicleBaseUser v = edit as VehicleBaseUser;

                if (Hub == null)
                {
                    scene.Session.Commands.Add(new CommandBuyHub(scene.Session.GetPlayer().ID, hub_city.City.City_id, false, false));
                }
                else if (Hub.Full())
                {
                    if (v == null || v.Hub != Hub)
                    {
                        // The upgrade is skipped when the edited vehicle already belongs to this
                        // full hub, because moving it within the same hub needs no extra slot.
                        scene.Session.Commands.Add(new CommandUpgradeHub(scene.Session.GetPlayer().ID, hub_city.City.City_id, true));
                    }
                }

                MainData.Sound_buy.Play();

                if (v != null)
                {
                    scene.Session.Commands.Add(new CommandChangeRoute(scene.Session.GetPlayer().ID, route, v, hub_city));
                    Close(false);
                }
                else
                {
                    scene.Session.Commands.Add(new CommandNewRoute(scene.Session.GetPlayer().ID, route, true));

                    // With Ctrl held while creating, the window stays open so more vehicles can be
                    // bought on the same route.
                    if (!ctrl)
                    {
                        Close(false);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves route.vehicle to an entity. Line edits keep -1 here, so callers that need the
        /// line's vehicle use line.GetEntity instead.
        /// </summary>
        private VehicleBaseEntity GetVehicleEntity()
        {
            return NewRouteSettings.GetVehicleEntity(route.vehicle);
        }

        /// <summary>
        /// Resets the window to an empty route. When cities were present, CitiesSame fails on the
        /// next Update, which rebuilds markers, rows and arrows.
        /// </summary>
        public void Clear()
        {
            if (finished)
                return;

            // Starts from an empty route. An edited vehicle keeps its own entity as the selected
            // vehicle.
            route = new NewRouteSettings(-1);

            if (edit is VehicleBaseUser v)
            {
                route.SetVehicleEntity(v.Entity_base);
            }

            // The header goes back to the choose-vehicle prompt or the editing label.
            GetSelectAVehicle();

            ValidatePaths();
        }
        /// <summary>
        /// The close button comes here, so closing this way keeps the draft.
        /// </summary>
        public void Close()
        {
            Close(true);
        }
        /// <summary>
        /// Ends the window once: it stores or drops the draft, closes the panel, destroys markers,
        /// leg arrows and any preview, and sets finished so later calls do nothing.
        /// </summary>
        public void Close(bool save)
        {
            if (finished)
                return;

            // Closing without saving drops any stored draft, so a route that was just created is
            // not offered again.
            if (save)
            {
                SaveRoute();
            }
            else
            {
                last_route = null;
            }

            main_panel.CloseWithAnimation(true);
            // The panel stops taking mouse input while its close animation plays.
            main_panel.Mouse_visible = false;
            finished = true;

            for (int i = 0; i < cities_ui.Count; i++)
            {
                cities_ui[i].ui_user.Destroy(scene);
            }

            cities_ui.Clear();

            for (int i = 0; i < paths.Length; i++)
            {
                paths[i].Destroy(scene, true);
            }

            // paths becomes null after closing. ValidatePaths and GetPath both handle a null
            // array.
            paths = null;

            path_tooltip?.Destroy(scene, true);
            path_tooltip = null;
        }
        /// <summary>
        /// Reports whether Close has run.
        /// </summary>
        public bool Finished()
        {
            return finished;
        }

        /// <summary>
        /// Rebuilds the leg arrows to match route.Cities, reusing arrows whose endpoints still
        /// match and destroying the rest. For example, open route [A, B, C] gives four arrows A→B,
        /// B→C, C→B, B→A, and the cyclic form gives A→B, B→C, C→A.
        /// </summary>
        private void ValidatePaths()
        {
            if (route.Cities.Count < 2)
            {
                // paths may be null after Close, so a fresh empty array is made.
                if (paths == null)
                    paths = new PathArrow[0];
                else
                {
                    if (paths.Length == 0)
                        return;

                    for (int i = 0; i < paths.Length; i++)
                    {
                        paths[i].Destroy(scene, true);
                    }

                    paths = new PathArrow[0];
                }

                return;
            }

            PathArrow[] _new;

            if (route.cyclic)
            {
                _new = new PathArrow[route.Cities.Count];

                for (int i = 0; i < _new.Length; i++)
                {
                    // A cyclic route draws one arrow per leg, including last to first. An open
                    // route draws each leg both ways, and the return legs are at half strength.
                    _new[i] = GetPath(route.Cities[i], route.Cities[(i + 1) % route.Cities.Count]);
                }
            }
            else
            {
                _new = new PathArrow[route.Cities.Count * 2 - 2];
                int j = 0;

                for (int i = 0; i < route.Cities.Count - 1; i++)
                {
                    _new[j++] = GetPath(route.Cities[i], route.Cities[i + 1]);
                }

                for (int i = route.Cities.Count - 1; i > 0; i--)
                {
                    _new[j] = GetPath(route.Cities[i], route.Cities[i - 1]);
                    // Example: a reused return arrow ends at strength 1 and a new one at 2.
                    _new[j++].strength *= 0.5f;
                }
            }

            if (paths != null)
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    if (paths[i] != null)
                    {
                        paths[i].Destroy(scene, true);
                    }
                }
            }

            paths = _new;
        }
        /// <summary>
        /// Returns an arrow from a to b, taking it out of paths when one there already matches.
        /// </summary>
        private PathArrow GetPath(CityUser a, CityUser b)
        {
            PathArrow p;

            if (paths != null)
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    if (paths[i] != null && paths[i].From == a && paths[i].To == b)
                    {
                        PathArrow _p = paths[i];
                        // Arrows that are reused are taken out of the old array, so the cleanup in
                        // ValidatePaths destroys only the ones left over.
                        paths[i] = null;

                        // For a line, a pending road purchase drops the arrow's cached distances
                        // here, since its settings are a copy that Update's InvalidateDistances on
                        // route does not reach.
                        if (edit is Line && CommandsQueue.command_road)
                        {
                            _p.route.InvalidateDistances();
                        }

                        // A reused arrow is set to strength 2 and a new one to 4. The return legs
                        // of an open route halve whichever value they get.
                        _p.strength = 2f;
                        return _p;
                    }
                }
            }

            if (edit is Line line)
            {
                // For a line, each arrow uses a copy of the settings carrying the line's vehicle,
                // so route.vehicle itself stays -1.
                NewRouteSettings settings = route.Copy();
                settings.SetVehicleEntity(line.GetEntity());
                p = new PathArrow(a, b, settings, scene);
            }
            else
            {
                // Other arrows are given route itself rather than a copy.
                p = new PathArrow(a, b, route, scene);
            }

            p.strength = 4f;

            return p;
        }
    }
}
