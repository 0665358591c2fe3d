/*
 * Builds and refreshes a floating panel for one vehicle. The panel has a header, a company button,
 * a performance chart, owner-only action buttons, a route section with a progress bar and a stop
 * list, and a passenger list grouped by origin and destination. The constructor adds these
 * sections in a fixed order, then hooks Update to the panel's per-frame event. Update then keeps
 * the route arrows, labels, stop rows and passenger rows in step with the vehicle. The path arrow
 * array is shared by Update, GetNewPath, the close handler and the passenger tooltip, which dims
 * and restores it. Static helpers price, confirm and queue sell and duplicate commands for one
 * vehicle or an array of vehicles; the instance SellVehicle, GetSellTooltip and
 * GetDuplicateTooltip pass this panel's vehicle to them.
 */
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Explorer;
using IXVIRO.UI.Stats;
using JALVOTRO.UI;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.UI.Floating
{
    /// <summary>
    /// Panel for a single vehicle. The vehicle and scene are handed to the base constructor, and
    /// Main_control, Scene, AddControl and Finalize are used here as inherited members. Per-frame
    /// work runs only while Update stays subscribed to Main_control.OnUpdate.
    /// </summary>
    public class BaseVehicleUI : IFloatUI
    {
        /// <summary>
        /// The vehicle shown by this panel. It is set once in the constructor and read by every
        /// section builder and update routine.
        /// </summary>
        public VehicleBaseUser Vehicle { get; private set; }
        /// <summary>
        /// Shared counter that hands each new panel a different colour slot. The constructor reads
        /// it and post-increments it. Being a byte, it returns to 0 after 255 in C#'s default
        /// unchecked arithmetic.
        /// </summary>
        public static byte color_shift;
        /// <summary>
        /// This panel's colour slot, taken from color_shift at construction. GetNewPath uses it as
        /// (color + 1) modulo the length of MainData.Random_colors, so with slot 3 and eight
        /// colours every arrow gets colour index 4.
        /// </summary>
        private byte color;
        /// <summary>
        /// Map arrows for the route legs. A cyclic route has one arrow per city. A back-and-forth
        /// route has (cities - 1) * 2 arrows: the outbound legs first, then the return legs in
        /// reverse order. GetCurrentPath indexes into this layout.
        /// </summary>
        private PathArrow[] path;
        /// <summary>
        /// Shows the quarterly average balance. Update rewrites its text and colour every frame.
        /// </summary>
        private JALVOTRO.UI.Control.Label label_balance;
        /// <summary>
        /// Shows the quarterly average efficiency. Update rewrites it every frame.
        /// </summary>
        private JALVOTRO.UI.Control.Label label_efficiency;
        /// <summary>
        /// Parent collection for the stop rows built by GetRouteItem. GetRoute places it either
        /// directly in the route grid or inside a vertical scroll.
        /// </summary>
        private JALVOTRO.UI.Control.ControlCollection route;
        /// <summary>
        /// Stop rows currently on screen. An empty array makes RouteChanged return false, so the
        /// first UpdateRoute builds rows instead of reopening the panel. GetRouteItem overwrites
        /// reused slots with a default RouteItem so that UpdateRoute does not close them.
        /// </summary>
        private RouteItem[] route_items;
        /// <summary>
        /// Parent collection for the passenger group rows. UpdatePassengers sets its height to the
        /// sum of the row heights.
        /// </summary>
        private JALVOTRO.UI.Control.ControlCollection passengers;
        /// <summary>
        /// Passenger group rows from the last frame. GetPassengersItem nulls out any slot it
        /// reuses, so UpdatePassengers only closes the groups that disappeared.
        /// </summary>
        private PassengersItem[] passenger_items;
        public BaseVehicleUI(VehicleBaseUser vehicle, GameScene scene) : base(vehicle, scene)
        {
            this.Vehicle = vehicle;
            // Start with empty arrays rather than null, because UpdateRoute, RouteChanged and
            // UpdatePassengers read Length and loop over these arrays on the first frame.
            this.route_items = new RouteItem[0];
            this.passenger_items = new PassengersItem[0];
            // Take the next colour slot and advance the shared counter for the next panel.
            this.color = color_shift++;
            // The header's rename callback is passed only when the vehicle belongs to the local
            // player; other companies' vehicles get null and so cannot be renamed here.
            this.AddHeader(vehicle.GetName, null, vehicle.Company == Scene.Session.Player ? vehicle.SetName : null, this.GetName);
            this.GetCompany();
            // Creates label_balance and label_efficiency, which Update writes to. It must run
            // before the first Update call.
            this.GetPerformance();
            // Owner-only controls: edit route, locate line, replace, hub, duplicate and sell.
            // Vehicles of other companies skip this section entirely.
            if (vehicle.Company == scene.Session.Player)
            {
                this.GetControls();
            }
            // Creates the route collection that UpdateRoute fills.
            this.GetRoute();
            this.EndBack();
            // Creates the passengers collection that UpdatePassengers fills. Like the other
            // builders, it must run before Finalize and before the first Update.
            this.GetCargo();
            this.Finalize(600);
            // From here on, Update runs once per UI frame while this panel exists.
            this.Main_control.OnUpdate += Update;
            // Arrows are scene objects outside the panel, so they are destroyed explicitly when
            // the panel closes. Otherwise they would stay on the map.
            this.Main_control.OnClose += () =>
            {
                for (int i = 0; i < this.path.Length; i++)
                {
                    this.path[i].Destroy(scene, true);
                }
            };
            // Builds the first set of arrows after the panel is finalised. Update later rebuilds
            // them only when PathTheSame reports that the route differs.
            this.GetNewPath();
            // The open sound is suppressed while a saved world is loading, so restoring many
            // panels at once stays silent.
            if (!WorldSaving.loading) vehicle.Entity_base.Sound_open.Play();
        }
        /// <summary>
        /// Returns the custom name when one is set. Otherwise it falls back to the vehicle type's
        /// translated name.
        /// </summary>
        private string GetName()
        {
            if (Vehicle.name == null) return Vehicle.Entity_base.Translated_name;
            return Vehicle.name;
        }
        /// <summary>
        /// Per-frame refresh. It fades the arrows while the panel closes, reacts to company
        /// changes, rebuilds the arrows when the route changes, highlights the current leg, and
        /// refreshes the labels, stop rows and passenger rows.
        /// </summary>
        private void Update()
        {
            // While closing or detached from a UI, each arrow's strength is multiplied by the
            // panel opacity every frame. The arrows therefore fade out with the panel, and none of
            // the later steps run, since they need Main_control.Ui.
            if (this.Main_control.Closing || this.Main_control.Ui == null)
            {
                for (int i = 0; i < path.Length; i++)
                {
                    this.path[i].strength *= this.Main_control.Opacity;
                }
                return;
            }
            // When company info has changed, the header text is refreshed and the company and
            // performance sections are rebuilt under their "company" and "perf" keys, so a new
            // name, colour or logo shows up.
            if (this.Scene.Session.Commands.company_info_changed)
            {
                this.Label_header.Text = this.Vehicle.GetName();
                this.GetCompany();
                this.GetPerformance();
            }
            // The arrows are compared leg by leg with the current route instructions and rebuilt
            // only on a mismatch. This avoids recreating scene objects every frame.
            if (this.PathTheSame() == false)
            {
                this.GetNewPath();
            }
            int current = this.GetCurrentPath();
            // Non-current arrows are animated and capped at strength 0.75 when visible. An arrow
            // at 0 stays at 0, which lets GetPassengersTooltip keep the route hidden while its own
            // arrows are shown.
            for (int i = 0; i < path.Length; i++)
            {
                if (current != i)
                {
                    path[i].Update(Main_control.Ui.Frame_time, Scene);
                    if (path[i].strength > 0) path[i].strength = 0.75f;
                }
            }
            // The current leg is highlighted at strength 5 unless a nested UI is open or a scene
            // action is active, in which case it is dimmed to the same 0.75 as the other legs.
            if (this.Scene.UI.Nested_count > 0 || this.Scene.Action != null)
            {
                this.path[current].strength = 0.75f;
            }
            else
            {
                this.path[current].strength = 5;
            }
            // The current arrow receives the travel progress. While loading, 1 is passed, so the
            // whole leg is drawn as completed.
            this.path[current].Update(Main_control.Ui.Frame_time, Scene, this.Vehicle.Route.Loading ? 1 : (float)this.Vehicle.Route.Progress);
            long balance = this.Vehicle.Balance.GetQuarterAverage();
            // A negative average is coloured with the negative preset and zero or above with the
            // positive one. For example, -120 is drawn in the negative colour.
            this.label_balance.Text = balance.GetBalanceWithPlus(this.Scene.currency);
            this.label_balance.Color = balance < 0 ? LabelPresets.Color_negative : LabelPresets.Color_positive;
            // The efficiency value is divided by 100 before formatting as a percentage, so a
            // stored 75 is passed to Percent as 0.75f.
            this.label_efficiency.Text = (this.Vehicle.Efficiency.GetQuarterAverage() / 100f).Percent();
            this.UpdateRoute();
            this.UpdatePassengers();
        }
        /// <summary>
        /// Maps the route cycle to an index into path. Cyclic routes use Cycle.Current directly,
        /// because arrow i leaves city i. For a back-and-forth route, the result is the arrow
        /// leaving the Current city in the direction implied by Last. With four cities, Current 2
        /// and Last 1 give arrow 2 (city 2 to 3). Current 2 and Last 3 give 3 + 3 - 2 = 4, the
        /// return arrow from city 2 to city 1. Current 0 always gives arrow 0.
        /// </summary>
        private int GetCurrentPath()
        {
            if (Vehicle.Route.Instructions.Cyclic) return Vehicle.Route.Cycle.Current;
            if (Vehicle.Route.Cycle.Current > Vehicle.Route.Cycle.Last || Vehicle.Route.Cycle.Current == 0) return Vehicle.Route.Cycle.Current;
            return Vehicle.Route.Instructions.Cities.Length - 1 + Vehicle.Route.Instructions.Cities.Length - 1 - Vehicle.Route.Cycle.Current;
        }
        /// <summary>
        /// Returns false at the first difference in arrow count or in any arrow's From or To city
        /// against the current instructions. Both cities of each leg are compared by equality.
        /// </summary>
        private bool PathTheSame()
        {
            var r = this.Vehicle.Route.Instructions.Cities;
            if (this.Vehicle.Route.Instructions.Cyclic)
            {
                // Cyclic layout: one arrow per city, and arrow i runs from city i to city (i + 1)
                // modulo the count, so the last arrow closes the loop back to city 0.
                if (this.path.Length != r.Length) return false;
                for (int i = 0; i < this.path.Length; i++)
                {
                    if (this.path[i].From != r[i] || this.path[i].To != r[(i + 1) % r.Length]) return false;
                }
            }
            else
            {
                // Back-and-forth layout: the first cities - 1 arrows go forward, and the next
                // cities - 1 go from the last city back toward the first. The second loop checks
                // those return arrows at offset cities - 1.
                if (this.path.Length != (r.Length - 1) * 2) return false;
                for (int i = 0; i < r.Length - 1; i++)
                {
                    if (this.path[i].From != r[i] || this.path[i].To != r[i + 1]) return false;
                }
                for (int i = 0; i < r.Length - 1; i++)
                {
                    int index = r.Length - 1 - i;
                    if (this.path[i + r.Length - 1].From != r[index] || this.path[i + r.Length - 1].To != r[index - 1]) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Destroys the existing arrows, then builds a new array matching the current instructions
        /// in the layout that PathTheSame and GetCurrentPath expect. Every arrow gets its own
        /// NewRouteSettings and the same colour derived from this panel's slot.
        /// </summary>
        private void GetNewPath()
        {
            if (this.path != null)
            {
                for (int i = 0; i < this.path.Length; i++)
                {
                    this.path[i].Destroy(Scene, true);
                }
            }
            var arr = this.Vehicle.Route.Instructions.Cities;
            // With no city array there is nothing to draw, so no new arrows are created.
            if (arr == null) return;
            int length;
            if (this.Vehicle.Route.Instructions.Cyclic) length = arr.Length;
            else length = (arr.Length - 1) * 2;
            this.path = new PathArrow[length];
            if (this.Vehicle.Route.Instructions.Cyclic)
            {
                for (int i = 0; i < path.Length; i++)
                {
                    var settings = new NewRouteSettings(Vehicle);
                    path[i] = new PathArrow(arr[i], arr[(i + 1) % arr.Length], settings, Scene, Vehicle);
                    path[i].color = MainData.Random_colors[(color + 1) % MainData.Random_colors.Length];
                }
            }
            else
            {
                for (int i = 0; i < arr.Length - 1; i++)
                {
                    var settings = new NewRouteSettings(Vehicle);
                    path[i] = new PathArrow(arr[i], arr[i + 1], settings, Scene, Vehicle);
                    path[i].color = MainData.Random_colors[(color + 1) % MainData.Random_colors.Length];
                }
                for (int i = 0; i < arr.Length - 1; i++)
                {
                    var settings = new NewRouteSettings(Vehicle);
                    // Return leg i starts at city count - 1 - i. With four cities, i = 0 gives 3
                    // to 2, i = 1 gives 2 to 1, and i = 2 gives 1 to 0.
                    int index = arr.Length - 1 - i;
                    path[i + arr.Length - 1] = new PathArrow(arr[index], arr[index - 1], settings, Scene, Vehicle);
                    path[i + arr.Length - 1].color = MainData.Random_colors[(color + 1) % MainData.Random_colors.Length];
                }
            }
        }
        /// <summary>
        /// Rebuilds the passenger rows every frame. Passenger records are grouped by start and
        /// destination city and their People are summed into each row's count. Rows are then reused
        /// or created, sorted, and slid into a vertical stack.
        /// </summary>
        private void UpdatePassengers()
        {
            var list = new GrowArray<PassengersItem>(8);
            for (int i = 0; i < this.Vehicle.Passengers.Items.Count; i++)
            {
                // GetPassengersItem returns the same row for every record with the same city pair,
                // and the record's People is added to it. Two records from A to B with 3 and 5
                // people give one row counting 8.
                GetPassengersItem(list, this.Vehicle.Passengers.Items[i].Start.User, this.Vehicle.Passengers.Items[i].Destination.User).count += this.Vehicle.Passengers.Items[i].People;
            }
            // Rows are ordered with a.count > b.count as the comparison.
            list.Sort((a, b) =>
            {
                return a.count > b.count;
            });
            // Rows reused this frame were set to null in passenger_items by GetPassengersItem, so
            // this loop closes only rows whose city pair no longer has passengers.
            for (int i = 0; i < this.passenger_items.Length; i++)
            {
                if (this.passenger_items[i] != null)
                {
                    this.passenger_items[i].Control.CloseWithAnimation();
                }
            }
            this.passenger_items = list.ToArrayOrSelf();
            float y = 0;
            for (int i = 0; i < this.passenger_items.Length; i++)
            {
                // A brand-new row (no animation, opacity 0) is snapped straight to its slot, so it
                // only fades in rather than sliding from the top.
                if (this.passenger_items[i].Control.Current_animation == null && this.passenger_items[i].Control.Opacity == 0)
                {
                    this.passenger_items[i].Control.Location_local = new Microsoft.Xna.Framework.Vector2(0, y);
                }
                // Rows not already animating are given a 0.2 s fade-to-full and a move to their
                // slot whenever their opacity or Y position is off. Rows already in place are left
                // alone.
                if (this.passenger_items[i].Control.Current_animation == null)
                {
                    if (this.passenger_items[i].Control.Opacity != 1 || this.passenger_items[i].Control.Location_local.Y != y)
                    {
                        var animation = AnimationPresets.Opacity(1, 0.2f);
                        animation.Add(AnimationPresets.Location(new Microsoft.Xna.Framework.Vector2(0, y), 0.2f));
                        this.passenger_items[i].Control.SetAnimation(animation);
                    }
                }
                // Y accumulates each row's total height, including margins. For example, rows 40
                // and 40 high with a margin of 4 end at a stack height of about 88.
                y += this.passenger_items[i].Control.Size_local_total.Y;
            }
            this.passengers.Size_local = new Microsoft.Xna.Framework.Vector2(0, y);
        }
        /// <summary>
        /// Finds or makes the row for one city pair. It first searches rows already collected this
        /// frame, then rows from the last frame, and otherwise builds a new grid. A reused old row
        /// has its count reset to 0 so the caller can re-sum it. Its old slot is set to null so it
        /// is not closed.
        /// </summary>
        private PassengersItem GetPassengersItem(GrowArray<PassengersItem> items, CityUser from, CityUser to)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].From == from && items[i].To == to) return items[i];
            }
            for (int i = 0; i < this.passenger_items.Length; i++)
            {
                if (this.passenger_items[i] != null && this.passenger_items[i].From == from && this.passenger_items[i].To == to)
                {
                    var item = this.passenger_items[i];
                    item.count = 0;
                    this.passenger_items[i] = null;
                    items.Add(item);
                    return item;
                }
            }
            // The new row is two button heights tall: column 0 holds the from and to names on two
            // rows, and column 1, fixed at two buttons wide, holds the icon and count.
            var grid = new JALVOTRO.UI.Control.Grid(new JALVOTRO.UI.Control.ContentRectangle(0, 0, 0, MainData.Size_button * 2, 1), 2, 2);
            grid.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Stretch;
            grid.Margin_local = new PriraVio.Utility.FloatSpace(0, MainData.Margin_content_items);
            grid.SetColumn(1, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button * 2);
            // New rows start invisible. UpdatePassengers detects opacity 0 to place them directly
            // and then fades them in.
            grid.Opacity = 0;
            passengers.Transfer(grid);
            var _p = new PassengersItem(grid, from, to);
            items.Add(_p);
            grid.mouse_pass = false;
            grid.Mouse_visible = true;
            // Hovering the row opens a tooltip that also draws this group's travel paths on the
            // map.
            grid.OnMouseStillTime += () =>
            {
                this.GetPassengersTooltip(grid, _p);
            };

            // CloseWithAnimation in UpdatePassengers uses this 0.2 s fade-out.
            grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            var panel_back = new JALVOTRO.UI.Control.Panel(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Panel_general_inv);
            panel_back.Mouse_visible = false;
            panel_back.use_multi_texture = true;
            grid.Transfer(panel_back, 0, 0, 2, 2);

            var icon = new JALVOTRO.UI.Control.Image(MainData.Icon_passenger.Upscale);
            icon.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            icon.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Center;
            icon.Opacity = 0.25f;
            grid.Transfer(icon, 1, 0, 1, 2);

            var count = LabelPresets.GetBold(string.Empty, Scene.Engine, LabelPresets.Color_stats);
            count.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            grid.Transfer(count, 1, 0, 1, 2);
            // The count label re-reads the shared PassengersItem every frame, so the per-frame
            // re-summing in UpdatePassengers shows up without replacing the label.
            count.OnUpdate += () =>
            {
                count.Text = StrConversions.CleanNumber(_p.count);
            };

            var label = LabelPresets.GetBold(from.GetNameWithIcon(Scene), Scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(label, 0, 0, 1, 1);

            label = LabelPresets.GetBold(to.GetNameWithIcon(Scene), Scene.Engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            grid.Transfer(label, 0, 1, 1, 1);

            // The outline image spans column 0 across both rows, framing the origin and
            // destination names together.
            var img = new JALVOTRO.UI.Control.Image(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Panel_passengers_outline);
            grid.Transfer(img, 0, 0, 1, 2);

            return _p;
        }
        /// <summary>
        /// Reports a change only when rows already exist and their count differs from the new one.
        /// The empty first state returns false so that the rows get built normally.
        /// </summary>
        private bool RouteChanged(int items)
        {
            if (this.route_items.Length == 0) return false;
            if (items != route_items.Length) return true;
            return false;
        }
        /// <summary>
        /// Keeps the upcoming stop list in step with the route. If the stop count changed, the
        /// panel is reopened with the same pinned state. Otherwise the stops ahead are listed by
        /// stepping a route cycle forward, and the rows are reused or created and then stacked with
        /// animation.
        /// </summary>
        private void UpdateRoute()
        {
            // Stops listed: cities - 1 for a cyclic route, and (cities - 1) + (cities - 2) for a
            // back-and-forth route. With four cities that is 3 and 5, which matches the row space
            // GetRoute reserves.
            int items = Vehicle.Route.Instructions.Cities.Length - 1;
            if (!Vehicle.Route.Instructions.Cyclic) items += Vehicle.Route.Instructions.Cities.Length - 2;
            // A different stop count means the section's fixed height is wrong. This panel is
            // removed, the vehicle is selected again, and the pinned flag is copied onto the
            // floater whose User matches this one.
            if (this.RouteChanged(items))
            {
                this.route_items = new RouteItem[0];
                Scene.Selection.RemoveUI(this.Main_control);
                Vehicle.Select(Scene);
                for (int i = 0; i < Scene.Selection.Floaters.Count; i++)
                {
                    if (Scene.Selection.Floaters[i].User == this.User)
                    {
                        Scene.Selection.Floaters[i].SetPinned(this.Pinned);
                        break;
                    }
                }
                return;
            }
            var item_arr = new RouteItem[items];
            var cycle = this.Vehicle.Route.Cycle;
            // While travelling, the cycle is advanced one extra step before the loop, so the list
            // begins one stop further along than it does while loading at a city.
            if (this.Vehicle.Route.Loading == false)
            {
                cycle.Move(Vehicle.Route.Instructions);
            }
            for (int i = 0; i < item_arr.Length; i++)
            {
                // Each step moves the cycle once and makes a row for the city at Cycle.Current.
                // Each row also stores the cycle state so that GetRouteItem can match it next
                // frame.
                cycle.Move(Vehicle.Route.Instructions);
                item_arr[i] = GetRouteItem(Vehicle.Route.Instructions.Cities[cycle.Current], cycle);
            }
            // Reused rows were replaced with a default RouteItem, whose Control is null, so only
            // rows no longer in the list are closed here.
            for (int i = 0; i < this.route_items.Length; i++)
            {
                if (this.route_items[i].Control != null)
                {
                    this.route_items[i].Control.CloseWithAnimation();
                }
            }
            this.route_items = item_arr;
            int position_y = 0;
            for (int i = 0; i < route_items.Length; i++)
            {
                // Rows still at opacity 0 (new ones) are snapped to their slot before animating,
                // so they fade in place rather than sliding.
                if (this.route_items[i].Control.Opacity == 0)
                {
                    this.route_items[i].Control.Location_local = new Microsoft.Xna.Framework.Vector2(0, position_y);
                }
                var animation = AnimationPresets.Opacity(1, 0.2f);
                animation.Add(AnimationPresets.Location(new Microsoft.Xna.Framework.Vector2(0, position_y), 0.2f));
                if (this.route_items[i].Control.Current_animation == null)
                {
                    if (this.route_items[i].Control.Opacity != 1 || this.route_items[i].Control.Location_local.Y != position_y)
                    {
                        this.route_items[i].Control.SetAnimation(animation);
                    }
                }
                // Positions are whole pixels here: each row's total height is truncated to int
                // before it is added.
                position_y += (int)this.route_items[i].Control.Size_local_total.Y;
            }
        }
        /// <summary>
        /// Reuses last frame's row whose stored cycle has the same Current and Last. Matching on
        /// both lets the same city appear in separate rows when it is visited in different
        /// directions. The slot is then cleared with a default RouteItem. If no row matches, a new
        /// row is built.
        /// </summary>
        private RouteItem GetRouteItem(CityUser city, RouteCycle cycle)
        {
            for (int i = 0; i < this.route_items.Length; i++)
            {
                if (this.route_items[i].Cycle.Current == cycle.Current)
                {
                    if (this.route_items[i].Cycle.Last == cycle.Last)
                    {
                        var item = this.route_items[i];
                        this.route_items[i] = new RouteItem();
                        return item;
                    }
                }
            }

            // Column 0 is fixed at one button width and nothing is placed in it, so the stop
            // button in column 1 is indented by that width.
            JALVOTRO.UI.Control.Grid grid = new JALVOTRO.UI.Control.Grid(new JALVOTRO.UI.Control.ContentRectangle(0, 0, 0, MainData.Size_button, 1), 2, 1);
            grid.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Stretch;
            grid.SetColumn(0, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            this.route.Transfer(grid);
            
            // Starts invisible so that UpdateRoute snaps it into place and fades it in. The close
            // animation is the matching 0.2 s fade-out.
            grid.Opacity = 0;
            grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            var button = ButtonPresets.GetBlack(JALVOTRO.UI.Control.ContentRectangle.Stretched, Scene.Engine, out JALVOTRO.UI.Control.ControlCollection buttonCollection);
            grid.Transfer(button, 1, 0, 1, 1);
            button.OnMouseStillTime += () =>
            {
                GeneralTooltips.GetCity(Scene.Engine, city).AddToControlAuto(button);
            };
            // The first press makes the camera track the city. Pressing again while that city is
            // tracked selects it instead.
            button.OnButtonPress += () =>
            {
                if (Scene.tracking == city)
                {
                    city.Select(Scene, true);
                }
                else
                {
                    this.Scene.tracking = city;
                }
            };

            var grid_b = new JALVOTRO.UI.Control.Grid(JALVOTRO.UI.Control.ContentRectangle.Stretched, 2, 1);
            grid_b.SetColumn(0, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            buttonCollection.Transfer(grid_b);

            // The stop number is 1-based: Cycle.Current 0 is shown as "1.".
            var id = LabelPresets.GetBold(StrConversions.CleanNumber(cycle.Current + 1) + ".", this.Scene.Engine);
            id.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            grid_b.Transfer(id, 0, 0, 1, 1);

            var label = LabelPresets.GetBold(city.GetNameWithIcon(Scene), this.Scene.Engine);
            grid_b.Transfer(label, 1, 0, 1, 1);

            return new RouteItem(grid, city, cycle);
        }
        /// <summary>
        /// Builds the owner's action bar as an 11-column grid. Even columns 2 to 10 hold square
        /// buttons one button wide, odd columns 1 to 9 are fixed gaps, and column 0 is the only
        /// column not given a pixel width, which is where the edit-route dropdown goes.
        /// </summary>
        private void GetControls()
        {
            var grid = new JALVOTRO.UI.Control.Grid(new JALVOTRO.UI.Control.ContentRectangle(0, 0, 0, MainData.Size_button, 1), 11, 1);
            grid.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            grid.SetColumn(1, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);
            grid.SetColumn(2, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            grid.SetColumn(3, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);
            grid.SetColumn(4, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            grid.SetColumn(5, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);
            grid.SetColumn(6, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            grid.SetColumn(7, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);
            grid.SetColumn(8, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            grid.SetColumn(9, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);
            grid.SetColumn(10, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            // The dropdown takes GetEditRouteOptions as a callback, so the option list is built
            // when it is opened.
            var edit = ButtonPresets.DropdownBlack(JALVOTRO.UI.Control.ContentRectangle.Stretched, GetEditRouteOptions, Scene.Engine);
            grid.Transfer(edit, 0, 0, 1, 1);
            var locate = ButtonPresets.IconGeneral(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Icon_locate, Scene.Engine).Control;
            locate.Enabled = Vehicle.Company == Scene.Session.Player;
            grid.Transfer(locate, 2, 0, 1, 1);
            locate.OnMouseStillTime += () =>
            {
                GeneralTooltips.GetRoute(Scene.Engine).AddToControlAutoVertical(locate);
            };
            locate.OnButtonPress += OpenRoute;
            var replace = ButtonPresets.IconGeneral(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Icon_replace, Scene.Engine).Control;
            grid.Transfer(replace, 4, 0, 1, 1);
            // The replace button opens the upgrade UI anchored to this panel's main control.
            replace.OnButtonPress += () =>
            {
                GetUpgrade(this.Main_control);
            };

            var hub = ButtonPresets.IconGeneral(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Icon_storage, Scene.Engine).Control;
            hub.Enabled = Vehicle.Company == Scene.Session.Player;
            grid.Transfer(hub, 6, 0, 1, 1);
            hub.OnMouseStillTime += () =>
            {
                GeneralTooltips.GetHub(Scene.Engine).AddToControlAutoVertical(hub);
            };
            hub.OnButtonPress += OpenHub;
            // Duplicate shows a cost tooltip on hover and, on press, asks the vehicle to duplicate
            // itself.
            var dup = ButtonPresets.IconGeneral(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Icon_duplicate, Scene.Engine).Control;
            dup.Enabled = Vehicle.Company == Scene.Session.Player;
            grid.Transfer(dup, 8, 0, 1, 1);
            dup.OnMouseStillTime += () =>
            {
                this.GetDuplicateTooltip(dup);
            };
            dup.OnButtonPress += () =>
            {
                this.Duplicate(dup);
            };

            var sell = ButtonPresets.IconClose(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Icon_trash, Scene.Engine).Control;
            sell.Enabled = Vehicle.Company == Scene.Session.Player;
            grid.Transfer(sell, 10, 0, 1, 1);
            sell.OnMouseStillTime += () =>
            {
                this.GetSellTooltip(sell);
            };
            // Sale needs confirmation. The amount passed is the negated value after the session
            // price adjustment: a value of 1000 with an adjustment of 0.8 is shown as -800.
            sell.OnButtonPress += () =>
            {
                ConfirmUI.Get(Localization.GetVehicle("sell_vehicle").Replace("{vehicle}", this.Vehicle.GetName()), null, () => { }, SellVehicle, this.Scene.Engine, null, null, -(long)(this.Vehicle.GetValue() * this.Scene.Session.GetPriceAdjust()));
            };
            this.AddControl(grid, "controls");
        }
        /// <summary>
        /// Two entries: id 0 opens the route editor, and id 1 (marked extends) opens a submenu of
        /// the player's lines. OnEditSelect branches on these ids.
        /// </summary>
        private DropdownSettings GetEditRouteOptions()
        {
            var data = new GrowArray<SimpleDropdownItem>(8);
            data.Add(new SimpleDropdownItem(0, Localization.GetVehicle("edit_route"), false));
            data.Add(new SimpleDropdownItem(1, Localization.GetVehicle("change_route"), false) { extends = true });
            return new DropdownSettings(Localization.GetVehicle("edit_route"), data, OnEditSelect);
        }
        /// <summary>
        /// Id 0 starts route editing. Any other id opens the line list, but only if the player has
        /// at least one line; otherwise the error sound plays.
        /// </summary>
        private void OnEditSelect(SimpleDropdownItem item)
        {
            if (item.Id == 0)
            {
                this.Edit();
            }
            else if (Scene.Session.GetPlayer().Line_manager.Lines.Count > 0)
            {
                OpenChangeRouteOptions(item.control);
            }
            else
            {
                MainData.Sound_error.Play();
            }
        }
        /// <summary>
        /// Lists only the player's lines whose vehicle type matches this vehicle. Each item's Id is
        /// the line's index in the full Lines list, not in the filtered list, so ChangeRoute and
        /// GetItemTooltip can index Lines directly. The line whose Instructions equal the vehicle's
        /// is preselected; if none match, index 0 is used.
        /// </summary>
        private void OpenChangeRouteOptions(JALVOTRO.UI.Control.IControl parent)
        {
            var items = new GrowArray<SimpleDropdownItem>(8);
            int current = 0;
            byte vehicle_type = Line.GetVehicleType(Vehicle);
            var lines = Scene.Session.GetPlayer().Line_manager.Lines;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Vehicle_type == vehicle_type)
                {
                    if (Vehicle.Route.Instructions == lines[i].Instructions)
                    {
                        current = i;
                    }
                    var item = new SimpleDropdownItem(i, lines[i].GetName(true), false);
                    item.tooltip = GetItemTooltip;
                    items.Add(item);
                }
            }
            var settings = new DropdownSettings(() => current, items, ChangeRoute);
            settings.Sort();
            settings.search = true;
            settings.on_sides = true;
            ButtonPresets.OpenDropdown(parent, () => settings, Scene.Engine);
        }
        /// <summary>
        /// Hover tooltip for one line in the change-route list. If the player has no hub for the
        /// line, a warning is shown. Otherwise it shows the total cost with indented parts: the
        /// passenger refund for the next trip, any import cost, and the hub upgrade when the hub is
        /// full.
        /// </summary>
        private void GetItemTooltip(SimpleDropdownItem item)
        {
            var _tooltip = TooltipPreset.Get(Localization.GetVehicle("change_route"), Scene.Engine);
            _tooltip.player_wealth = () =>
            {
                return Scene.Session.GetPlayer().Wealth;
            };
            var hub = Scene.Session.GetPlayer().Line_manager.Lines[item.Id].GetHubForVehicle(Scene.Session.Player);
            if (hub == null)
            {
                _tooltip.AddBoldLabel(Localization.GetCompany("no_hub")).Color = LabelPresets.Color_negative;
            }
            else
            {
                // The upgrade and import parts are computed once when the tooltip opens. The
                // refund is recomputed on every redraw because it changes as passengers board.
                long price = hub.Full() ? hub.GetNextLevelPrice(Scene.Session) : 0;
                long import_price = Vehicle.GetImportCost(Scene.Cities[hub.City].User, Scene);
                price += import_price;
                var route = Vehicle.Route;
                _tooltip.AddPrice(() =>
                {
                    // Example: upgrade 1000, import 200 and a refund of 50 while travelling give a
                    // total of 1250. While loading, the refund term is 0.
                    return price + (route.Loading ? 0 : Vehicle.Passengers.GetNextTripPrice(route));
                }, Scene.currency);

                _tooltip.AddPrice(() =>
                {
                    return route.Loading ? 0 : Vehicle.Passengers.GetNextTripPrice(route);
                }, Scene.currency, $"<!cl:passengers:{Localization.GetCity("passengers_refund")}>", 1);
                if (import_price > 0)
                {
                    _tooltip.AddPrice(import_price, Scene.currency, $"<!cl:import:{Localization.GetGeneral("import")}>", 1);
                }
                if (hub.Full())
                {
                    _tooltip.AddPrice(hub.GetNextLevelPrice(Scene.Session), Scene.currency, $"<!cl:hub:{Localization.GetCompany("upgrade_hub")}>", 1);
                    ExplorerVehicleEntity.AppendPriceAdjust(_tooltip, Scene);
                }
            }
            _tooltip.AddToControlAuto(item.control);
        }
        /// <summary>
        /// Applies a line's route to this vehicle. It finds the player's hub for the line, adds up
        /// the hub upgrade (if the hub is full), the next-trip refund (if travelling) and the
        /// import cost, and checks the total against the player's wealth. Only then does it queue
        /// the commands.
        /// </summary>
        private void ChangeRoute(SimpleDropdownItem item)
        {
            // Closes the dropdown and any other nested controls before acting, whatever the
            // outcome.
            Scene.UI.ClearNestedControls();
            var line = Scene.Session.GetPlayer().Line_manager.Lines[item.Id];
            var hub = line.GetHubForVehicle(Scene.Session.Player);
            if (hub == null)
            {
                MainData.Sound_error.Play();
                return;
            }
            long upgrade_price = hub.Full() ? hub.GetNextLevelPrice(Scene.Session) : 0;
            if (Vehicle.Route.Loading == false)
            {
                upgrade_price += Vehicle.Passengers.GetNextTripPrice(Vehicle.Route);
            }
            long import_price = Vehicle.GetImportCost(Scene.Cities[hub.City].User, Scene);
            upgrade_price += import_price;
            var settings = new NewRouteSettings(Vehicle);
            settings.cyclic = line.Instructions.Cyclic;
            // The settings start from the vehicle's own, but the city list and the cyclic flag are
            // replaced with the chosen line's.
            settings.Cities.Clear();
            settings.Cities.Add(line.Instructions.Cities);
            // If the total exceeds current wealth, a confirmation-style notice shows the amount
            // and nothing is queued.
            if (upgrade_price > Scene.Session.GetPlayer().Wealth)
            {
                ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, Scene.Engine, null, null, upgrade_price);
                MainData.Sound_error.Play();
                return;
            }
            // The hub upgrade is queued before the route change when the hub is full.
            if (hub.Full())
            {
                Scene.Session.Commands.Add(new GameWorld.Commands.CommandUpgradeHub(Scene.Session.Player, hub.City, true));
            }
            Scene.Session.Commands.Add(new GameWorld.Commands.CommandChangeRoute(Scene.Session.Player, settings, Vehicle, Scene.Cities[hub.City].User));
            MainData.Sound_buy.Play();
        }
        /// <summary>
        /// Opens the route panel for the line this vehicle belongs to in its own company. Nothing
        /// happens if the vehicle has no line or that line's panel is already selected.
        /// </summary>
        private void OpenRoute()
        {
            var line = this.Scene.Session.Companies[Vehicle.Company].Line_manager.GetLine(Vehicle);
            if (line != null && Scene.Selection.IsSelected(line) == false)
            {
                Scene.Selection.AddUI(new RouteUI(line, Scene.Session.Companies[Vehicle.Company], Scene, true));
            }
        }
        /// <summary>
        /// Opens the hub panel for the vehicle's hub, after clearing nested controls such as
        /// tooltips. If that hub is already selected, nothing happens.
        /// </summary>
        private void OpenHub()
        {
            var hub = Vehicle.Hub;
            if (Scene.Selection.IsSelected(hub) == false)
            {
                this.Main_control.Ui.ClearNestedControls();
                Scene.Selection.AddUI(new HubUI(Scene.Cities[hub.City].User, hub, Scene, true));
            }
        }
        /// <summary>
        /// Hands control to a route-editing action for this vehicle. The scene uses it in place of
        /// its current action.
        /// </summary>
        private void Edit()
        {
            var action = new CreateNewRouteAction(Scene, Vehicle);
            Scene.SetOverrideAction(action);
        }
        private void GetUpgrade(JALVOTRO.UI.Control.IControl parent)
        {
            UpgradeUI.Get(parent, Vehicle, Scene);
        }
        private void SellVehicle()
        {
            BaseVehicleUI.SellVehicle(Vehicle, Scene);
        }
        /// <summary>
        /// Plays the sale sound, removes the vehicle's panel from the selection, and queues a sell
        /// command. The sale itself happens when the session processes the command.
        /// </summary>
        public static void SellVehicle(VehicleBaseUser vehicle, GameScene scene)
        {
            MainData.Sound_sell.Play();
            scene.Selection.RemoveUI(vehicle);
            scene.Session.Commands.Add(new GameWorld.Commands.CommandSell(vehicle));
        }
        /// <summary>
        /// Same as the single-vehicle sale, but the sound plays once for the whole batch, while
        /// each vehicle gets its own panel removal and sell command.
        /// </summary>
        public static void SellVehicle(VehicleBaseUser[] vehicles, GameScene scene)
        {
            MainData.Sound_sell.Play();
            for (int i = 0; i < vehicles.Length; i++)
            {
                scene.Selection.RemoveUI(vehicles[i]);
                scene.Session.Commands.Add(new GameWorld.Commands.CommandSell(vehicles[i]));
            }
        }
        private void GetSellTooltip(JALVOTRO.UI.Control.IControl parent)
        {
            BaseVehicleUI.GetSellTooltip(parent, Vehicle, Scene);
        }
        /// <summary>
        /// Sale tooltip for one vehicle. The headline is the adjusted value. Below it, at indent 1,
        /// is the vehicle's list price, followed by a depreciation percentage when age is under 120
        /// and the price-adjust line.
        /// </summary>
        public static void GetSellTooltip(JALVOTRO.UI.Control.IControl parent, GameWorld.Users.VehicleBaseUser vehicle, GameScene scene)
        {
            var _tooltip = TooltipPreset.Get("<!cicon_trash> " + Localization.GetGeneral("sell"), scene.Engine);
            long price = (long)(vehicle.GetValue() * scene.Session.GetPriceAdjust());
            _tooltip.AddPrice(price, scene.currency);
            _tooltip.AddPrice(vehicle.Entity_base.Price, scene.currency, Localization.GetInfrastructure("vehicle"), 1);
            int age = vehicle.GetValueAge();
            // Depreciation is age / 120 - 1: age 0 shows -100%, age 60 shows -50%, and from 120
            // onward the line is omitted.
            if (age < 120)
            {
                _tooltip.AddPricePercentage(age / 120f - 1f, Localization.GetGeneral("depreciation"), 2);
            }
            ExplorerVehicleEntity.AppendPriceAdjust(_tooltip, scene);
            _tooltip.AddToControlAutoVertical(parent);
        }
        /// <summary>
        /// Asks for confirmation before selling. The selection is used only when it holds some but
        /// not all of the listed vehicles: 3 of 10 sells those 3, while 0 or 10 of 10 sells all 10
        /// under the "sell all" wording.
        /// </summary>
        public static void SellVehicles(GrowArray<ExplorerVehicleUser> vehicles, GameScene scene, GrowArray<ExplorerVehicleUser> selected = null)
        {
            bool use_selected = selected != null && selected.Count > 0 && selected.Count < vehicles.Count;
            // The array is built now, so the confirmation sells exactly these vehicles even if the
            // lists change before confirming.
            var _vehicles = use_selected ? GetArray(selected) : GetArray(vehicles);
            ConfirmUI.Get(Localization.GetVehicle(use_selected ? "sell_selected_vehicles" : "sell_all_vehicle"), null, () => { }, () => SellVehicle(_vehicles, scene), scene.Engine, null, null, -(GetPrice(_vehicles, scene)));
        }
        /// <summary>
        /// Unwraps explorer entries to their vehicles, keeping the order. An empty list gives an
        /// empty array.
        /// </summary>
        public static VehicleBaseUser[] GetArray(GrowArray<ExplorerVehicleUser> items)
        {
            var result = new VehicleBaseUser[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                result[i] = items[i].User;
            }
            return result;
        }
        /// <summary>
        /// Array form of SellVehicles with the same rule for choosing between the selection and the
        /// full list. The confirmation shows the negated adjusted total.
        /// </summary>
        public static void SellVehicles(GameWorld.Users.VehicleBaseUser[] vehicles, GameScene scene, GrowArray<GameWorld.Users.VehicleBaseUser> selected)
        {
            bool use_selected = selected != null && selected.Count > 0 && selected.Count < vehicles.Length;
            if (use_selected) vehicles = selected.ToArray();
            ConfirmUI.Get(Localization.GetVehicle(use_selected ? "sell_selected_vehicles" : "sell_all_vehicle"), null, () => { }, () => SellVehicle(vehicles, scene), scene.Engine, null, null, -(GetPrice(vehicles, scene)));
        }
        /// <summary>
        /// The explorer selection is converted and passed as the full vehicle list, so the tooltip
        /// uses the "sell all" wording and lists every converted vehicle.
        /// </summary>
        public static void GetSellTooltip(JALVOTRO.UI.Control.IControl parent, GrowArray<ExplorerVehicleUser> selected, GameScene scene)
        {
            BaseVehicleUI.GetSellTooltip(parent, GetArray(selected), scene);
        }
        /// <summary>
        /// Tooltip for a multi-vehicle sale. The headline total is adjusted. Each vehicle then gets
        /// an indented line with its list price, plus its own depreciation line when younger than
        /// 120. The some-but-not-all rule decides whether the selection or the full array is used.
        /// </summary>
        public static void GetSellTooltip(JALVOTRO.UI.Control.IControl parent, GameWorld.Users.VehicleBaseUser[] vehicles, GameScene scene, GrowArray<GameWorld.Users.VehicleBaseUser> selected = null)
        {
            string text = "<!cicon_trash> ";
            bool use_selected = selected != null && selected.Count > 0 && selected.Count < vehicles.Length;
            if (use_selected) text += Localization.GetGeneral("sell_selected");
            else text += Localization.GetGeneral("sell_all");
            var _tooltip = TooltipPreset.Get(text, scene.Engine);

            long price = use_selected ? GetPrice(selected, scene) : GetPrice(vehicles, scene);
            _tooltip.AddPrice(price, scene.currency);
            if (use_selected)
            {
                for (int i = 0; i < selected.Count; i++)
                {
                    _tooltip.AddPrice(selected[i].Entity_base.Price, scene.currency, selected[i].GetName(), 1);
                    int age = selected[i].GetValueAge();
                    if (age < 120)
                    {
                        _tooltip.AddPricePercentage(age / 120f - 1f, Localization.GetGeneral("depreciation"), 2);
                    }
                }
            }
            else
            {
                for (int i = 0; i < vehicles.Length; i++)
                {
                    _tooltip.AddPrice(vehicles[i].Entity_base.Price, scene.currency, vehicles[i].GetName(), 1);
                    int age = vehicles[i].GetValueAge();
                    if (age < 120)
                    {
                        _tooltip.AddPricePercentage(age / 120f - 1f, Localization.GetGeneral("depreciation"), 2);
                    }
                }
            }
            ExplorerVehicleEntity.AppendPriceAdjust(_tooltip, scene);
            _tooltip.AddToControlAutoVertical(parent);
        }
        /// <summary>
        /// Sums the raw values and applies the price adjustment once to the total, truncating to
        /// long. Values 1000 and 500 with an adjustment of 1.1 give 1650.
        /// </summary>
        private static long GetPrice(GrowArray<GameWorld.Users.VehicleBaseUser> vehicles, GameScene scene)
        {
            long price = 0;
            for (int i = 0; i < vehicles.Count; i++)
            {
                price += vehicles[i].GetValue();
            }
            return (long)(price * scene.Session.GetPriceAdjust());
        }
        /// <summary>
        /// Array overload of the same sum-then-adjust calculation.
        /// </summary>
        private static long GetPrice(GameWorld.Users.VehicleBaseUser[] vehicles, GameScene scene)
        {
            long price = 0;
            for (int i = 0; i < vehicles.Length; i++)
            {
                price += vehicles[i].GetValue();
            }
            return (long)(price * scene.Session.GetPriceAdjust());
        }
        /// <summary>
        /// Asks the vehicle to duplicate itself, then removes the nested controls opened from the
        /// duplicate button, such as its tooltip. The ?. skips that step when the panel has no UI.
        /// </summary>
        private void Duplicate(JALVOTRO.UI.Control.IControl parent)
        {
            Vehicle.Duplicate(Scene);
            Main_control.Ui?.RemoveNestedControlsByParent(parent);
        }
        private void GetDuplicateTooltip(JALVOTRO.UI.Control.IControl parent)
        {
            BaseVehicleUI.GetDuplicateTooltip(parent, new GameWorld.Users.VehicleBaseUser[] { Vehicle }, Scene);
        }
        /// <summary>
        /// Converts explorer entries and duplicates all of them, with no selection filtering.
        /// </summary>
        public static void Duplicate(GrowArray<ExplorerVehicleUser> vehicles, GameScene scene)
        {
            Duplicate(GetArray(vehicles), scene);
        }
        /// <summary>
        /// Uses the selection when it holds some but not all vehicles. Otherwise it duplicates the
        /// whole array.
        /// </summary>
        public static void Duplicate(GameWorld.Users.VehicleBaseUser[] vehicles, GameScene scene, GrowArray<GameWorld.Users.VehicleBaseUser> selected = null)
        {
            if (selected != null && selected.Count > 0 && selected.Count < vehicles.Length)
            {
                Duplicate(selected.ToArray(), scene);
                return;
            }
            Duplicate(vehicles, scene);
        }
        /// <summary>
        /// Queues new copies of each vehicle. The vehicles are counted per type, each type's count
        /// is charged to the hub of its first vehicle, and hub levels are bought where free slots
        /// fall short. Counts are capped by the inventory in the hub's country, and each copy's
        /// price is added while checking against company wealth. The company is taken from
        /// vehicles[0], so the array must be non-empty.
        /// </summary>
        public static void Duplicate(GameWorld.Users.VehicleBaseUser[] vehicles, GameScene scene)
        {
            long price = 0;
            var company = scene.Session.Companies[vehicles[0].Company];
            var vehicle_data_count = new GrowArray<ItemCount<GameWorld.Users.VehicleBaseUser>>(8);
            // Groups by vehicle type. The first vehicle of each type becomes the representative
            // and the count grows for every further one. Three buses and one tram give [bus ×3,
            // tram ×1].
            for (int i = 0; i < vehicles.Length; i++)
            {
                var _v = vehicles[i];
                var index = vehicle_data_count.Find(a => a.Item.Entity_base == _v.Entity_base);
                if (index == -1)
                {
                    vehicle_data_count.Add(new ItemCount<GameWorld.Users.VehicleBaseUser>(_v, 1));
                }
                else
                {
                    vehicle_data_count.Items[index].count++;
                }
            }
            var hubs_counts = new GrowArray<ItemCount<GameWorld.Hub>>(8);
            // Groups the type counts by hub. Because only each representative's hub is used, every
            // copy of a type is charged to that one hub.
            for (int i = 0; i < vehicle_data_count.Count; i++)
            {
                var _v = vehicle_data_count[i].Item;
                var index = hubs_counts.Find(a => a.Item == _v.Hub);
                if (index == -1)
                {
                    hubs_counts.Add(new ItemCount<GameWorld.Hub>(_v.Hub, vehicle_data_count[i].count));
                }
                else
                {
                    hubs_counts.Items[index].count += vehicle_data_count[i].count;
                }
            }
            for (int i = 0; i < hubs_counts.Count; i++)
            {
                // Free slots are the hub's slot array length minus its vehicle count. A hub with
                // 10 slots and 8 vehicles has 2 free.
                int avail = hubs_counts[i].Item.Vehicles.Items.Length - hubs_counts[i].Item.Vehicles.Count;
                if (avail < hubs_counts[i].count)
                {
                    hubs_counts.Items[i].count -= avail;
                    // Levels needed are the shortfall divided by Hub_max_vehicles, plus one. With
                    // 2 free, 7 wanted and a maximum of 5, the shortfall is 5, giving 5 / 5 + 1 =
                    // 2 levels.
                    int new_levels = hubs_counts.Items[i].count / MainData.Defaults.Hub_max_vehicles + 1;
                    for (int j = 0; j < new_levels; j++)
                    {
                        // The cost of level j is Hub_level_cost × (Level + j) × price adjust, and
                        // it is added to the running price. The method stops with a no-money
                        // notice as soon as the running price exceeds the company's wealth.
                        price += (long)(MainData.Defaults.Hub_level_cost * (hubs_counts[i].Item.Level + j) * scene.Session.GetPriceAdjust());
                        if (price > company.Wealth)
                        {
                            ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, scene.Engine);
                            MainData.Sound_error.Play();
                            return;
                        }
                        // The level number passed is Level + j + new_levels: from level 3 with 2
                        // new levels, j = 0 passes 5 and j = 1 passes 6.
                        scene.Session.Commands.Add(new GameWorld.Commands.CommandUpgradeHub(vehicles[0].Company, hubs_counts[i].Item.City, (ushort)(hubs_counts[i].Item.Level + j + new_levels)));
                    }
                }
            }

            for (int i = 0; i < vehicle_data_count.Count; i++)
            {
                // Caps each type's copies at the inventory available in its hub's country. With 5
                // wanted and 2 in stock, only 2 are bought.
                int inventory = company.GetInventory(vehicle_data_count[i].Item.Entity_base, scene.Cities[vehicle_data_count[i].Item.Hub.City].GetCountry(scene), scene);
                if (inventory < vehicle_data_count[i].count)
                {
                    vehicle_data_count.Items[i].count = inventory;
                }
            }

            for (int i = 0; i < vehicle_data_count.Count; i++)
            {
                // Each copy adds its price (which includes the hub city) to the running total,
                // which already holds the hub upgrades. If the total passes wealth, the method
                // stops. Each affordable copy queues a new-route command built from the
                // representative's settings.
                for (int j = 0; j < vehicle_data_count[i].count; j++)
                {
                    price += vehicle_data_count[i].Item.Entity_base.GetPrice(scene, company, scene.Cities[vehicle_data_count[i].Item.Hub.City].User);
                    if (price > company.Wealth)
                    {
                        ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, scene.Engine);
                        MainData.Sound_error.Play();
                        return;
                    }
                    var city = new NewRouteSettings(vehicle_data_count[i].Item);
                    var command = new GameWorld.Commands.CommandNewRoute(company.ID, city, true);
                    scene.Session.Commands.Add(command);
                }
            }
            // The purchase sound plays only when every copy was affordable.
            MainData.Sound_buy.Play();
        }
        /// <summary>
        /// Converts explorer entries and builds the duplicate tooltip for all of them.
        /// </summary>
        public static void GetDuplicateTooltip(JALVOTRO.UI.Control.IControl parent, GrowArray<ExplorerVehicleUser> vehicles, GameScene scene)
        {
            BaseVehicleUI.GetDuplicateTooltip(parent, GetArray(vehicles), scene);
        }
        /// <summary>
        /// Same some-but-not-all selection rule as Duplicate, applied to the tooltip.
        /// </summary>
        public static void GetDuplicateTooltip(JALVOTRO.UI.Control.IControl parent, GameWorld.Users.VehicleBaseUser[] vehicles, GameScene scene, GrowArray<GameWorld.Users.VehicleBaseUser> selected = null)
        {
            if (selected != null && selected.Count > 0 && selected.Count < vehicles.Length)
            {
                GetDuplicateTooltip(parent, selected.ToArray(), scene);
                return;
            }
            GetDuplicateTooltip(parent, vehicles, scene);
        }
        /// <summary>
        /// Cost tooltip for duplicating vehicles. It adds up each vehicle's price at its hub city,
        /// counts copies per hub and adds the hub upgrade levels needed, using the same formula as
        /// Duplicate. The total line is added first as 0 and again at the end with the final sum,
        /// both under the "total_price" tag.
        /// </summary>
        public static void GetDuplicateTooltip(JALVOTRO.UI.Control.IControl parent, GameWorld.Users.VehicleBaseUser[] vehicles, GameScene scene)
        {
            var _tooltip = TooltipPreset.Get("<!cicon_duplicate> " + Localization.GetGeneral("duplicate"), scene.Engine);
            _tooltip.player_wealth = () =>
            {
                return scene.Session.GetPlayer().Wealth;
            };
            _tooltip.AddDescription(Localization.GetInfo("duplicate_vehicle"));
            long price = 0;
            _tooltip.AddPrice(price, scene.currency, null, 0, "total_price");
            var hubs = new GrowArray<ItemCount<GameWorld.Hub>>(8);
            for (int i = 0; i < vehicles.Length; i++)
            {
                var _v = vehicles[i];
                var country = scene.Cities[_v.Hub.City].GetCountry(scene);
                // Maximum stock is the type's base inventory plus the player's loyalty additions.
                // When the hub's country is the maker's country and has a Local_stock buff, this
                // is scaled by 1 + Percent, so 10 with 0.2 becomes 12.
                int inventory = _v.Entity_base.Inventory + scene.Session.GetPlayer().Loyalty.GetAdditions(_v.Entity_base);
                if (country == _v.Entity_base.Company.Entity.Country.Item)
                {
                    var buff = country.Buff;
                    if (buff != null && buff.Buff == CountryBuff.BuffType.Local_stock)
                    {
                        inventory = (int)(inventory * (1 + buff.Percent));
                    }
                }
                // The stock line is shown only for a single vehicle outside Discover mode. It
                // reads available out of maximum and turns negative-coloured at 0 or below.
                if (scene.Settings.Game_mode != GameMode.Discover && vehicles.Length == 1)
                {
                    _tooltip.AddSeparator();
                    var label = _tooltip.AddStatsLine(Localization.GetGeneral("inventory"), StrConversions.OutOf(_v.Entity_base.GetInventory(scene.Session.GetPlayer(), country, scene), inventory));
                    if (_v.Entity_base.GetInventory(scene.Session.GetPlayer(), country, scene) <= 0)
                    {
                        label.Color = LabelPresets.Color_negative;
                    }
                }
                var player = scene.Session.GetPlayer();
                price += _v.Entity_base.GetPrice(scene, player, scene.Cities[_v.Hub.City].User);

                // Unlike Duplicate, hubs are counted here per vehicle, using each vehicle's own
                // hub.
                int index = hubs.Find(a => a.Item == _v.Hub);
                if (index == -1)
                {
                    hubs.Add(new ItemCount<GameWorld.Hub>(_v.Hub, 1));
                }
                else
                {
                    hubs.Items[index].count++;
                }
                ExplorerVehicleEntity.AppendPriceNoAdjust(_tooltip, _v.Entity_base, scene.Cities[_v.Hub.City].User, player, scene);
            }
            long upgrade = 0;
            for (int i = 0; i < hubs.Count; i++)
            {
                // Same shortfall and level formula as Duplicate, only summed for display. No
                // commands are queued and no wealth check is made.
                int avail = hubs[i].Item.Vehicles.Items.Length - hubs[i].Item.Vehicles.Count;
                if (avail < hubs[i].count)
                {
                    hubs.Items[i].count -= avail;
                    int new_levels = hubs.Items[i].count / MainData.Defaults.Hub_max_vehicles + 1;
                    for (int j = 0; j < new_levels; j++)
                    {
                        upgrade += (long)(MainData.Defaults.Hub_level_cost * (hubs[i].Item.Level + j) * scene.Session.GetPriceAdjust());
                    }
                }
            }
            if (upgrade > 0)
            {
                _tooltip.AddPrice(upgrade, scene.currency, Localization.GetCompany("upgrade_hub"), 1);
                price += upgrade;
            }
            _tooltip.AddPrice(price, scene.currency, null, 0, "total_price");
            ExplorerVehicleEntity.AppendPriceAdjust(_tooltip, scene);
            _tooltip.AddToControlAuto(parent);
        }
        /// <summary>
        /// Adds the company button to this panel under the "company" key.
        /// </summary>
        private void GetCompany()
        {
            this.AddControl(GetCompany(Vehicle.GetCompany(Scene), Scene), "company");
        }
        /// <summary>
        /// Builds a company button: the background is tinted with the main colour, the name is
        /// centred, and a two-layer logo sits to the left of the name. Hover shows company stats,
        /// and a press opens the company panel unless it is already selected.
        /// </summary>
        public static JALVOTRO.UI.Control.IControl GetCompany(GameWorld.Company company, GameScene scene)
        {
            var btn = ButtonPresets.Get(new JALVOTRO.UI.Control.ContentRectangle(0, 0, 0, MainData.Size_button, 1), scene.Engine, out JALVOTRO.UI.Control.ControlCollection collection, MainData.Panel_company_back, MainData.Panel_company_back, false);
            btn.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Stretch;
            btn.Margin_local = new FloatSpace(MainData.Margin_content_items, 0, MainData.Margin_content_items, MainData.Margin_content_items);
            btn.Color = company.Color_main;
            btn.OnMouseStillTime += () =>
            {
                GetCompanyTooltip(btn, company, scene);
            };
            btn.OnButtonPress += () =>
            {
                if (scene.Selection.IsSelected(company) == false)
                {
                    scene.Selection.AddUI(new CompanyUI(company, scene));
                }
            };
            var name = LabelPresets.GetText(company.Info.Name, scene.Engine, LabelPresets.Color_main, 400);
            name.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            name.Font = MainData.Font_bold.Get(scene.Engine);
            name.custom = JALVOTRO.UI.Control.LongText.Custom.Center_alignment;
            collection.Transfer(name);

            var pos = name.GetSizeText;

            var logo_back = new JALVOTRO.UI.Control.Image(MainData.Logos_back[company.Info.Logo]);
            logo_back.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            logo_back.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Center;
            logo_back.Zoom_local = 0.3f;
            // The logo is placed left of the centred name by half the text width, half the scaled
            // logo width and a margin. With text 200, logo 100, zoom 0.3 and margin 8, that is
            // -100 - 15 - 8 = -123.
            logo_back.Location = new Microsoft.Xna.Framework.Vector2(-pos.X * 0.5f - logo_back.Size_local.X / 2 * logo_back.Zoom_local - MainData.Margin_content, 0);
            logo_back.Color = company.Color_secondary;
            collection.Transfer(logo_back);

            var logo_front = new JALVOTRO.UI.Control.Image(MainData.Logos_front[company.Info.Logo]);
            logo_front.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            logo_front.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Center;
            logo_front.Zoom_local = logo_back.Zoom_local;
            // The front layer copies the back layer's zoom and position so the two tint layers
            // line up exactly.
            logo_front.Location_local = logo_back.Location_local;
            logo_front.Color = company.Color_main;
            collection.Transfer(logo_front);
            // The button is sized to the measured text plus a margin on each side in both
            // directions.
            btn.Size_local = pos + new Microsoft.Xna.Framework.Vector2(MainData.Margin_content * 2);
            return btn;
        }
        /// <summary>
        /// Company tooltip whose value and current-month balance lines are lambdas, so they stay
        /// current while it is open.
        /// </summary>
        private static void GetCompanyTooltip(JALVOTRO.UI.Control.IControl parent, GameWorld.Company company, GameScene scene)
        {
            var _tooltip = TooltipPreset.Get(company.Info.Name, scene.Engine);
            _tooltip.AddDescription(Localization.GetInfo("company"));
            _tooltip.AddSeparator();
            _tooltip.AddStatsLine($"<!cl:company_value_{company.ID}:{Localization.GetCompany("company_value")}>", () =>
            {
                return company.GetValue(scene).GetBalance(scene.currency);
            });

            _tooltip.AddStatsLine(Localization.GetGeneral("balance"), () =>
            {
                return company.Balance.GetCurrentMonth().GetBalance(scene.currency);
            });

            _tooltip.AddToControlAuto(parent);
        }
        /// <summary>
        /// Builds the performance section as a 3×5 grid. Column 0 is square, showing the vehicle
        /// sprite across all rows. Column 2 holds the balance and efficiency labels in row 0 and
        /// the balance chart in rows 1 to 4. Column 1 and rows 1 and 3 are fixed gaps.
        /// </summary>
        private void GetPerformance()
        {
            // Three buttons plus two gaps, which is also used as the width of column 0 to make the
            // sprite cell square.
            int height = MainData.Size_button * 3 + MainData.Margin_content_items * 2;
            var grid = new JALVOTRO.UI.Control.Grid(new JALVOTRO.UI.Control.ContentRectangle(0, 0, 0, height, 1), 3, 5);
            grid.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            this.AddControl(grid, "perf");
            grid.SetColumn(0, JALVOTRO.UI.Control.SizeType.Pixels, height);
            grid.SetColumn(1, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);
            grid.SetRow(1, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);
            grid.SetRow(3, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);

            var company = Vehicle.GetCompany(Scene);

            var panel = new JALVOTRO.UI.Control.Panel(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Panel_company_back_bottom);
            panel.Margin_local = new PriraVio.Utility.FloatSpace(-MainData.Margin_content + MainData.Margin_content_items + 2, 0);
            panel.Color = company.Color_secondary;
            panel.use_multi_texture = true;
            // The company-coloured backing panel covers rows 4 to the end across every column;
            // with five rows that is just the last row.
            grid.Transfer(panel, 0, 4, grid.Columns_count, grid.Rows_count - 4);

            // The sprite cell is filled only when the vehicle type has graphics; otherwise column
            // 0 stays empty.
            if (this.Vehicle.Entity_base.Graphics.Entity != null)
            {
                var _veh = Vehicle.Entity_base.Graphics.Entity.Icon;
                var vehicle_back = new JALVOTRO.UI.Control.Panel(new VehicleSprite(_veh, Scene.Session.Companies[Vehicle.Company].Info));
                vehicle_back.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
                vehicle_back.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Center;
                grid.Transfer(vehicle_back, 0, 0, 1, 5);
                vehicle_back.OnMouseStillTime += () =>
                {
                    GeneralTooltips.GetVehicle(Vehicle.Entity_base, Scene.Engine, 0, -10000).AddToControlAuto(vehicle_back);
                };
            }

            // An invisible container in the labels' cell receives hover, so the whole cell opens
            // the performance tooltip.
            var container_performance = new JALVOTRO.UI.Control.ControlContainer(JALVOTRO.UI.Control.ContentRectangle.Stretched);
            container_performance.mouse_pass = false;
            grid.Transfer(container_performance, 2, 0, 1, 1);
            container_performance.OnMouseStillTime += () =>
            {
                GetPerformanceTooltip(container_performance);
            };

            this.label_balance = LabelPresets.GetBold(string.Empty, Scene.Engine);
            this.label_balance.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Right;
            this.label_balance.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            // The balance label and the efficiency label share one cell, right- and left-aligned
            // respectively.
            grid.Transfer(this.label_balance, 2, 0, 1, 1);

            this.label_efficiency = LabelPresets.GetBold(string.Empty, Scene.Engine);
            this.label_efficiency.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            grid.Transfer(this.label_efficiency, 2, 0, 1, 1);

            // The chart reads its points through GetValue and fills its hover tooltip through
            // UpdateGraphTooltip.
            var chart = ChartLine.GetSingle(new GraphSettings(GetValue, 12, -1, -1, 2, 2f, 0)
            {
                update_tooltip = UpdateGraphTooltip
            }, true, company.GetGridColor());
            grid.Transfer(chart, 2, 1, 1, 4);
            chart.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
        }
        /// <summary>
        /// Fills the chart's hover tooltip for point id. The id is used as a month offset for the
        /// date, and the header shows that point's balance. Efficiency (divided by 100) and
        /// passenger lines are read for the same month.
        /// </summary>
        private void UpdateGraphTooltip(TooltipPreset tooltip, GraphSettings settings, int id)
        {
            var data_date = new DateOffset(Scene.Session);
            data_date.month_offset = id;
            tooltip.Header.Text = settings.get(id).GetBalance(Scene.currency);
            tooltip.AddStatsLine(Localization.GetGeneral("time_date"), data_date.ToString(), tag: "date");
            tooltip.AddSeparator(tag: "sep");
            tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () =>
            {
                return (Vehicle.Efficiency.Get(data_date) / 100f).Percent();
            }, tag: "eff");
            tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () =>
            {
                return Vehicle.Throughput.Get(data_date).CleanNumber();
            }, tag: "pax");
        }
        /// <summary>
        /// Chart data source. Steps older than the vehicle's age return 0, so a vehicle aged 3
        /// shows 0 at step 5. Other steps return the balance at that offset.
        /// </summary>
        private long GetValue(int step)
        {
            if (step > Vehicle.Age) return 0;
            return Vehicle.Balance.GetOffset(step);
        }
        /// <summary>
        /// Performance tooltip in three groups (quarter average, this month, last month), each with
        /// balance, efficiency and passengers. All lines are lambdas and refresh while the tooltip
        /// is shown.
        /// </summary>
        private void GetPerformanceTooltip(JALVOTRO.UI.Control.IControl parent)
        {
            var _tooltip = TooltipPreset.Get(Localization.GetVehicle("performance"), Scene.Engine);
            _tooltip.AddDescription(Localization.GetInfo("balance_quarter"));
            _tooltip.AddStatsLine(Localization.GetGeneral("balance"), () =>
            {
                return Vehicle.Balance.GetQuarterAverage().GetBalanceWithPlus(Scene.currency);
            });
            _tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () =>
            {
                return (Vehicle.Efficiency.GetQuarterAverage() / 100f).Percent();
            });
            _tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () =>
            {
                return Vehicle.Throughput.GetQuarterAverage().CleanNumber();
            });

            _tooltip.AddSeparator();
            _tooltip.AddBoldLabel(Localization.GetVehicle("this_month"));
            _tooltip.AddStatsLine(Localization.GetGeneral("balance"), () =>
            {
                return Vehicle.Balance.GetCurrentMonth().GetBalanceWithPlus(Scene.currency);
            });
            _tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () =>
            {
                return (Vehicle.Efficiency.GetCurrentMonth() / 100f).Percent();
            });
            _tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () =>
            {
                return Vehicle.Throughput.GetCurrentMonth().CleanNumber();
            });

            _tooltip.AddSeparator();
            _tooltip.AddBoldLabel(Localization.GetVehicle("last_month"));
            _tooltip.AddStatsLine(Localization.GetGeneral("balance"), () =>
            {
                return Vehicle.Balance.GetLastMonth().GetBalanceWithPlus(Scene.currency);
            });
            _tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () =>
            {
                return (Vehicle.Efficiency.GetLastMonth() / 100f).Percent();
            });
            _tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () =>
            {
                return Vehicle.Throughput.GetLastMonth().CleanNumber();
            });
            _tooltip.AddToControlAuto(parent);
        }
        /// <summary>
        /// Builds the route section. Row 0 is a progress bar with the action text and percentage,
        /// row 1 is a button for the current or next stop, row 2 is a gap, and row 3 holds the
        /// upcoming stop list, scrolled when the section would be too tall.
        /// </summary>
        private void GetRoute()
        {
            // The height covers two header rows, the gap and one row per listed stop. Cyclic:
            // (cities + 1) buttons; back-and-forth: another cities - 2. Four cities give 5 or 7
            // button heights plus the gap, matching UpdateRoute's 3 or 5 stops plus 2.
            int height = MainData.Size_button * (Vehicle.Route.Instructions.Cities.Length + 1) + MainData.Margin_content_items;
            if (Vehicle.Route.Instructions.Cyclic == false)
            {
                height += MainData.Size_button * (Vehicle.Route.Instructions.Cities.Length - 2);
            }
            int raw_height = height;
            // The section may be at most the UI height minus 1200, clamped to 200 to 600. A
            // 1500-high UI allows 300; a 2000-high UI is capped at 600.
            int max = (int)(this.Scene.UI.controls.Size_local.Y - 1200);
            if (max > 600)
            {
                max = 600;
            }
            else if (max < 200)
            {
                max = 200;
            }
            if (height > max)
            {
                height = max;
            }
            var grid = new JALVOTRO.UI.Control.Grid(new JALVOTRO.UI.Control.ContentRectangle(0, 0, 0, height, 1), 1, 4);
            grid.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
            grid.mouse_pass = false;
            this.AddControl(grid, "route");
            grid.SetRow(0, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            grid.SetRow(1, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            grid.SetRow(2, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);


            var panel_p = new JALVOTRO.UI.Control.Panel(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Panel_progress_back);
            panel_p.use_multi_texture = true;
            panel_p.Mouse_visible = false;
            grid.Transfer(panel_p, 0, 0, 1, 1);
            var label = LabelPresets.GetDefault(GetAction(), Scene.Engine);
            label.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            grid.Transfer(label, 0, 0, 1, 1);
            var label2 = LabelPresets.GetBold(string.Empty, Scene.Engine);
            label2.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Right;
            label2.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            grid.Transfer(label2, 0, 0, 1, 1);

            // Fill bar: its width follows progress, and it contains a clipped copy of the labels
            // in the secondary colour. Text over the filled part is drawn in that colour, while
            // the rest shows the plain labels underneath.
            var panel_p2 = new JALVOTRO.UI.Control.Panel(JALVOTRO.UI.Control.ContentRectangle.Zero, MainData.Panel_progress);
            panel_p2.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Stretch;
            panel_p2.use_multi_texture = true;
            panel_p2.Opacity = 0;
            panel_p2.Mouse_visible = false;
            grid.Transfer(panel_p2, 0, 0, 1, 1);

            var container = new JALVOTRO.UI.Control.ControlContainer(JALVOTRO.UI.Control.ContentRectangle.Stretched);
            container.Use_scissors = true;
            panel_p2.TransferContent(container);

            var controls = new JALVOTRO.UI.Control.ControlCollection(JALVOTRO.UI.Control.ContentRectangle.Stretched);
            container.TransferContent(controls);
            var label_b = LabelPresets.GetDefault(GetAction(), Scene.Engine, LabelPresets.Color_secondary);
            label_b.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            controls.Transfer(label_b);

            var label2_b = LabelPresets.GetBold(string.Empty, Scene.Engine, LabelPresets.Color_secondary);
            label2_b.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            controls.Transfer(label2_b);

            var current = ButtonPresets.GetBlack(JALVOTRO.UI.Control.ContentRectangle.Stretched, Scene.Engine, out JALVOTRO.UI.Control.ControlCollection current_collection);
            grid.Transfer(current, 0, 1, 1, 1);
            current.OnMouseStillTime += () =>
            {
                // The stop shown is the current city while loading and the destination while
                // travelling. The hover tooltip and the press handler make the same choice.
                GeneralTooltips.GetCity(Scene.Engine, Vehicle.Route.Loading ? Vehicle.Route.Current : Vehicle.Route.Destination).AddToControlAuto(current);
            };
            // Same press behaviour as the stop rows: track the city first, select it on a second
            // press.
            current.OnButtonPress += () =>
            {
                var city = Vehicle.Route.Loading ? Vehicle.Route.Current : Vehicle.Route.Destination;
                if (this.Scene.tracking == city)
                {
                    city.Select(Scene, true);
                }
                else
                {
                    this.Scene.tracking = city;
                }
            };
            var current_grid = new JALVOTRO.UI.Control.Grid(JALVOTRO.UI.Control.ContentRectangle.Stretched, 2, 1);
            current_grid.SetColumn(0, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            current_collection.Transfer(current_grid);

            var label_b_id = LabelPresets.GetBold(string.Empty, Scene.Engine);
            label_b_id.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Center;
            current_grid.Transfer(label_b_id, 0, 0, 1, 1);

            var label_b_current = LabelPresets.GetBold(string.Empty, Scene.Engine);
            current_grid.Transfer(label_b_current, 1, 0, 1, 1);

            // Smoothed progress kept across frames by the closure.
            float progress_display = (float)Vehicle.Route.Progress;
            grid.OnUpdate += () =>
            {
                // Each frame moves a quarter of the way to the real progress. A shown 0.4 with an
                // actual 0.8 becomes 0.5. A vehicle that cannot move shows 0.
                progress_display = progress_display * 0.75f + (float)Vehicle.Route.Progress * 0.25f;
                if (Vehicle.Can_move == false)
                {
                    progress_display = 0;
                }
                label2.Text = GetProgress(progress_display.Percent());
                label2_b.Text = label2.Text;
                // The clipped copy is placed at the right edge using the plain label's width, so
                // both copies of the percentage line up.
                label2_b.Location_local = new Microsoft.Xna.Framework.Vector2(grid.Size_local.X - label2.Size_local_total.X, 0);

                label.Text = GetAction();
                label_b.Text = GetAction();
                panel_p2.Size_local = new Microsoft.Xna.Framework.Vector2(grid.Size_local.X * progress_display, 0);
                var city = Vehicle.Route.Loading ? Vehicle.Route.Current : Vehicle.Route.Destination;
                // The stop number is the city's position in the instructions plus one, matching
                // the numbering of the stop rows.
                label_b_id.Text = (Vehicle.Route.Instructions.GetID(city) + 1).CleanNumber() + ".";
                label_b_current.Text = city.GetNameWithIcon(Scene);
                // The fill fades in between 2% and 8% progress: at 5% its opacity is (0.05 - 0.02)
                // / 0.06 = 0.5.
                if (progress_display < 0.02f)
                {
                    panel_p2.Opacity = 0;
                }
                else if (progress_display < 0.08f)
                {
                    panel_p2.Opacity = (progress_display - 0.02f) / 0.06f;
                }
                else
                {
                    panel_p2.Opacity = 1;
                }
            };
            this.route = new JALVOTRO.UI.Control.ControlCollection(new JALVOTRO.UI.Control.ContentRectangle(0, 0, 0, MainData.Size_button * (Vehicle.Route.Instructions.Cities.Length - 1), 1));
            route.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Stretch;
            // If the height was not clamped, the stop list fills row 3 directly. Otherwise it goes
            // inside a vertical scroll.
            if (raw_height == height)
            {
                route.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Stretch;
                grid.Transfer(route, 0, 3, 1, 1);
            }
            else
            {
                var scroll = JALVOTRO.UI.Utility.ScrollPreset.GetVertical(JALVOTRO.UI.Control.ContentRectangle.Stretched, route, ContentPreset.GetScrollSettings());
                grid.Transfer(scroll, 0, 3, 1, 1);
            }
        }
        private string GetAction()
        {
            return GetAction(Vehicle);
        }
        /// <summary>
        /// Status text. While loading it reports waiting (progress exactly 1) or transferring
        /// passengers. A vehicle that cannot move gets an error icon with a rails message for
        /// trains or a road message otherwise. Any other state is travelling.
        /// </summary>
        public static string GetAction(GameWorld.Users.VehicleBaseUser vehicle)
        {
            if (vehicle.Route.Loading)
            {
                if (vehicle.Route.Progress == 1)
                {
                    return Localization.GetVehicle("waiting_to_leave");
                }
                else
                {
                    return Localization.GetVehicle("trasferring_passengers");
                }
            }
            else if (vehicle.Can_move == false)
            {
                if (vehicle.Entity_base is TrainEntity) return "<!cicon_error:32>" + Localization.GetVehicle("no_rails");
                return "<!cicon_error:32>" + Localization.GetVehicle("no_road");
            }
            return Localization.GetVehicle("traveling");
        }
        /// <summary>
        /// Right-hand progress text. When waiting to leave, it shows the city's waiting count for
        /// the vehicle's concrete kind. A vehicle that cannot move shows nothing. In any other
        /// case, including a waiting vehicle of none of the four listed kinds, it shows the
        /// percentage passed in.
        /// </summary>
        private string GetProgress(string percent)
        {
            if (this.Vehicle.Route.Loading && this.Vehicle.Route.Progress == 1)
            {
                if (this.Vehicle is GameWorld.Users.RoadVehicleUser vehicle) return Vehicle.Route.Current.GetWaitingOutOf<GameWorld.Users.RoadVehicleUser>(vehicle);
                if (this.Vehicle is GameWorld.Users.TrainUser train) return Vehicle.Route.Current.GetWaitingOutOf<GameWorld.Users.TrainUser>(train);
                if (this.Vehicle is GameWorld.Users.PlaneUser plane) return Vehicle.Route.Current.GetWaitingOutOf<GameWorld.Users.PlaneUser>(plane);
                if (this.Vehicle is GameWorld.Users.ShipUser ship) return Vehicle.Route.Current.GetWaitingOutOf<GameWorld.Users.ShipUser>(ship);
            }
            else if (this.Vehicle.Can_move == false)
            {
                return string.Empty;
            }
            return percent;
        }
        /// <summary>
        /// Builds the passenger section: a header row with a fill bar showing load against
        /// capacity, a gap row, and a scrolling list holding the passenger group rows.
        /// </summary>
        private void GetCargo()
        {
            // Seven buttons plus four gaps. Row 0 is one button and row 1 one gap, so the
            // scrolling list in row 2 gets the rest.
            int height = MainData.Size_button * 7 + MainData.Margin_content_items * 4;

            var grid = new JALVOTRO.UI.Control.Grid(new JALVOTRO.UI.Control.ContentRectangle(0, 0, 0, height, 1), 1, 3);
            grid.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content_items, MainData.Margin_content + MainData.Margin_content_items, MainData.Margin_content_items, MainData.Margin_content_items);
            this.AddControl(grid, "cargo");
            grid.SetRow(0, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Size_button);
            grid.SetRow(1, JALVOTRO.UI.Control.SizeType.Pixels, MainData.Margin_content_items);

            // Starts at zero size. UpdatePassengers sets its height to the stacked row heights
            // every frame, and the scroll works from that.
            this.passengers = new JALVOTRO.UI.Control.ControlCollection(JALVOTRO.UI.Control.ContentRectangle.Zero);
            passengers.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Stretch;
            var scroll = JALVOTRO.UI.Utility.ScrollPreset.GetVertical(JALVOTRO.UI.Control.ContentRectangle.Stretched, passengers, ContentPreset.GetScrollSettings());
            grid.Transfer(scroll, 0, 2, 1, 1);

            var panel_p = new JALVOTRO.UI.Control.Panel(JALVOTRO.UI.Control.ContentRectangle.Stretched, MainData.Panel_fill_box_back);
            panel_p.use_multi_texture = true;
            grid.Transfer(panel_p, 0, 0, 1, 1);
            var label = LabelPresets.GetDefault(Localization.GetGeneral("passengers"), Scene.Engine);
            label.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            label.Color *= 0.5f;
            grid.Transfer(label, 0, 0, 1, 1);
            var label2 = LabelPresets.GetBold(string.Empty, Scene.Engine);
            label2.horizontal_alignment = JALVOTRO.UI.Control.HorizontalAlignment.Right;
            label2.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            grid.Transfer(label2, 0, 0, 1, 1);
            // Same two-layer fill technique as the route bar: a clipped copy of the labels in the
            // secondary colour rides inside the fill.
            var panel_p2 = new JALVOTRO.UI.Control.Panel(JALVOTRO.UI.Control.ContentRectangle.Zero, MainData.Panel_fill_box);
            panel_p2.vertical_alignment = JALVOTRO.UI.Control.VerticalAlignment.Stretch;
            panel_p2.use_multi_texture = true;
            panel_p2.Opacity = 0;
            grid.Transfer(panel_p2, 0, 0, 1, 1);

            var container = new JALVOTRO.UI.Control.ControlContainer(JALVOTRO.UI.Control.ContentRectangle.Stretched);
            container.Use_scissors = true;
            panel_p2.TransferContent(container);


            var controls = new JALVOTRO.UI.Control.ControlCollection(JALVOTRO.UI.Control.ContentRectangle.Stretched);
            container.TransferContent(controls);
            label = LabelPresets.GetDefault(Localization.GetGeneral("passengers"), Scene.Engine, LabelPresets.Color_secondary);
            label.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            label.Color *= 0.75f;
            controls.Transfer(label);

            var label2_b = LabelPresets.GetBold(string.Empty, Scene.Engine, LabelPresets.Color_secondary);
            label2.Margin_local = new PriraVio.Utility.FloatSpace(MainData.Margin_content);
            controls.Transfer(label2_b);

            // Load is passengers divided by capacity, so 30 aboard with capacity 40 starts at
            // 0.75.
            float progress_display = (float)Vehicle.Passengers.GetCount() / (float)GetCapacity();
            grid.OnUpdate += () =>
            {
                // Eases a quarter of the way toward the current load each frame and is capped at
                // 1, so an overfull vehicle draws a full bar. The label still shows the real
                // counts.
                progress_display = progress_display * 0.75f + (float)Vehicle.Passengers.GetCount() / (float)GetCapacity() * 0.25f;
                if (progress_display > 1) progress_display = 1;
                panel_p2.Size_local = new Microsoft.Xna.Framework.Vector2(grid.Size_local.X * progress_display, 0);
                label2.Text = "<!cicon_passenger> " + StrConversions.OutOf(Vehicle.Passengers.GetCount(), GetCapacity());
                label2_b.Text = label2.Text;
                label2_b.Location_local = new Microsoft.Xna.Framework.Vector2(grid.Size_local.X - MainData.Margin_content - label2_b.Size_local_total.X, 0);
                // The fill fades in between 1% and 4% load: at 2.5% its opacity is (0.025 - 0.01)
                // / 0.03 = 0.5.
                if (progress_display < 0.01f)
                {
                    panel_p2.Opacity = 0;
                }
                else if (progress_display < 0.04f)
                {
                    panel_p2.Opacity = (progress_display - 0.01f) / 0.03f;
                }
                else
                {
                    panel_p2.Opacity = 1;
                }
            };
        }
        /// <summary>
        /// Tooltip for one passenger group. It shows live total and returning counts, and it draws
        /// the group's travel paths on the map while hiding this vehicle's route arrows.
        /// </summary>
        private void GetPassengersTooltip(JALVOTRO.UI.Control.IControl parent, PassengersItem item)
        {
            var _tooltip = GeneralTooltips.GetPassengers(this.Scene.Engine);
            _tooltip.AddSeparator();
            _tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () =>
            {
                return "<!cicon_passenger> " + StrConversions.CleanNumber(item.count);
            });
            _tooltip.AddStatsLine(Localization.GetCity("returning"), () =>
            {
                return "<!cicon_passenger> " + StrConversions.CleanNumber(GetGoingHome(item));
            }, false, 1);
            // Gathers the city path of every passenger record in this group, then builds one
            // temporary arrow per distinct consecutive city pair across all paths. A leg shared by
            // several records is drawn once.
            var paths = new GrowArray<City[]>(8);
            for (int i = 0; i < Vehicle.Passengers.Items.Count; i++)
            {
                if (Vehicle.Passengers.Items[i].Start.User == item.From && Vehicle.Passengers.Items[i].Destination.User == item.To)
                {
                    paths.Add(Vehicle.Passengers.Items[i].GetPath());
                }
            }
            var routes = new GrowArray<PathArrow>(8);
            for (int i = 0; i < paths.Count; i++)
            {
                for (int j = 1; j < paths[i].Length; j++)
                {
                    var _from = paths[i][j - 1].User;
                    var _to = paths[i][j].User;
                    if (routes.Contains(a => a.From == _from && a.To == _to) == false)
                    {
                        var new_path = new PathArrow(_from, _to, new NewRouteSettings(-1), Scene, null);
                        routes.Add(new_path);
                    }
                }
            }
            // Setting the route arrows to 0 hides them. Update keeps non-current arrows at 0, but
            // it still sets the current leg's strength every frame.
            for (int i = 0; i < path.Length; i++)
            {
                path[i].strength = 0;
            }
            // The temporary arrows are not part of path, so they are animated here on the
            // tooltip's own frame event.
            _tooltip.Main_control.OnUpdate += () =>
            {
                if (_tooltip.Main_control.Ui == null) return;
                for (int i = 0; i < routes.Count; i++)
                {
                    routes[i].Update(_tooltip.Main_control.Ui.Frame_time, Scene);
                }
            };
            // On close, the route arrows return to a visible strength of 0.5 and the temporary
            // arrows are destroyed, leaving nothing behind in the scene.
            _tooltip.Main_control.OnClose += () =>
            {
                for (int i = 0; i < path.Length; i++)
                {
                    path[i].strength = 0.5f;
                }
                for (int i = 0; i < routes.Count; i++)
                {
                    routes[i].Destroy(Scene, true);
                }
                routes.Clear();
            };
            _tooltip.AddToControlAuto(parent);
        }
        /// <summary>
        /// Sums People over this group's records that are flagged as going back. The result is 0
        /// when none are.
        /// </summary>
        private int GetGoingHome(PassengersItem item)
        {
            int c = 0;
            for (int i = 0; i < Vehicle.Passengers.Items.Count; i++)
            {
                if (Vehicle.Passengers.Items[i].Start.User == item.From && Vehicle.Passengers.Items[i].Destination.User == item.To && Vehicle.Passengers.Items[i].going_back)
                {
                    c += Vehicle.Passengers.Items[i].People;
                }
            }
            return c;
        }
        /// <summary>
        /// Trains report the maximum capacity of their type; other vehicles use their passenger
        /// store's capacity.
        /// </summary>
        private int GetCapacity()
        {
            if (this.Vehicle is TrainUser train)
            {
                return train.Entity.Max_capacity;
            }
            return Vehicle.Passengers.Capacity;
        }
        /// <summary>
        /// One stop row. It holds the control, the city and the cycle state used to recognise it
        /// next frame. A default instance (null Control) marks a slot in route_items that
        /// GetRouteItem has already handed back for reuse.
        /// </summary>
        public struct RouteItem
        {
            private JALVOTRO.UI.Control.IControl control;
            private CityUser destination;
            private RouteCycle cycle;
            public RouteItem(JALVOTRO.UI.Control.IControl control, CityUser destination, RouteCycle cycle)
            {
                this.control = control;
                this.destination = destination;
                this.cycle = cycle;
            }
            /// <summary>
            /// Null only in a default instance. UpdateRoute checks this before closing a row.
            /// </summary>
            public JALVOTRO.UI.Control.IControl Control { get => control; private set => control = value; }
            /// <summary>
            /// The destination in the marked route item.
            /// </summary>
            public CityUser Destination { get => destination; private set => destination = value; }
            /// <summary>
            /// The cycle state when the row was made. GetRouteItem matches rows by its Current and
            /// Last.
            /// </summary>
            public RouteCycle Cycle { get => cycle; private set => cycle = value; }
        }
        /// <summary>
        /// One passenger group row for a start and destination city pair. It is a class, so the
        /// count label's closure and the tooltip both see the count that UpdatePassengers rewrites
        /// each frame.
        /// </summary>
        public class PassengersItem
        {
            /// <summary>
            /// People in this group this frame. GetPassengersItem resets it to 0 on reuse and
            /// UpdatePassengers adds each matching record to it.
            /// </summary>
            public int count;
            public PassengersItem(JALVOTRO.UI.Control.IControl control, CityUser from, CityUser to)
            {
                this.Control = control;
                this.From = from;
                this.To = to;
            }
            public JALVOTRO.UI.Control.IControl Control { get; private set; }
            public CityUser From { get; private set; }
            public CityUser To { get; private set; }
        }
    }
}
