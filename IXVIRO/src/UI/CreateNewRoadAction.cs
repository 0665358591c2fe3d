/*
 * Runs an interactive tool in which the player places nodes on the map and links them. Each link
 * becomes a chain of curved preview segments, and their terrain- and border-dependent cost is
 * shown as a price. Mouse input in Update adds, drags, merges, splits or deletes nodes depending
 * on the selected mode. Every change ends in GenerateConnections, which rebuilds the Connection
 * objects for all linked pairs, reusing matching ones, and recomputes distance and price. Create
 * flattens the segment points into one build command and closes the tool; closing any other way
 * saves the node layout into a static byte array that the next instance of the same type loads
 * once and then clears.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.IO;
using PriraVio.Utility;
using System;
using Label = JALVOTRO.UI.Control.Label;
using Panel = JALVOTRO.UI.Control.Panel;
using SavingStream = JALVOTRO.Utility.SavingStream;
using ReadingStream = JALVOTRO.Utility.ReadingStream;

namespace IXVIRO.UI;
public class CreateNewRoadAction : IOverrideAction
{
    /// <summary>
    /// Links two build nodes and holds the preview segments drawn between them; ID comes from the
    /// owning tool's counter and is handed to each segment it creates.
    /// </summary>
    new class Connection
    {
        public int ID { get; private set; }
        /// <summary>
        /// Preview segments in order from the from node toward the to node; empty when either end
        /// is invalid or when built with the three-argument constructor.
        /// </summary>
        public RoadBuildPreviewUser[] items;
        public RoadBuildUser from, to;

        /// <summary>
        /// Builds a link with no segments, used by GetConnection when both nodes share a location,
        /// so it adds nothing to distance or cost.
        /// </summary>
        public Connection(RoadBuildUser from, RoadBuildUser to, int id)
        {
            ID = id;
            this.from = from;
            this.to = to;
            items = [];
        }
        /// <summary>
        /// Builds the curved segment chain at once, using the two unit tangents as Bezier handle
        /// directions.
        /// </summary>
        public Connection(RoadBuildUser from, DVector vector_from, RoadBuildUser to, DVector vector_to, int id, GameScene scene)
        {
            ID = id;
            this.from = from;
            this.to = to;
            GenerateUsers(vector_from, vector_to, scene);
        }
        /// <summary>
        /// Sums segment lengths and adds each segment's cost into cost, so callers can accumulate
        /// over many links through the ref argument; road selects whether road or rail cost buffs
        /// apply.
        /// </summary>
        public decimal GetDistance(ref decimal cost, bool road, GameScene scene)
        {
            // A link without segments returns zero and leaves cost untouched.
            if (items.Length == 0)
            {
                return decimal.Zero;
            }
            decimal distance = 0;

            for (int i = 0; i < items.Length; i++)
            {
                float height_from = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(items[i].From));
                float height_to = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(items[i].To));
                // The height-cost difference is scaled by 100 and floored at 1, so flat ground
                // costs length times 1; e.g. a difference of 0.03 gives 3, tripling the base cost
                // of that piece.
                int height_diff = Math.Max((int)(Math.Abs(height_to - height_from) * 5f * 20), 1);
                decimal piece_distance = (decimal)GameScene.GetDistance(items[i].From, items[i].To);
                cost += piece_distance * height_diff;
                distance += piece_distance;

                // Country 0 marks ground outside any country: a piece with both ends there costs
                // an extra 400 times its length, and a piece with one end there an extra 20 times,
                // on top of the slope cost.
                byte country = GameScene.World_grid.GetCountry(items[i].To);
                if (country == 0)
                {
                    if (GameScene.World_grid.GetCountry(items[i].From) == 0)
                    {
                        cost += piece_distance * (decimal)(20 * 20);
                    }
                    else
                    {
                        cost += piece_distance * (decimal)(20);
                    }
                }
                else if (GameScene.World_grid.GetCountry(items[i].From) == 0)
                {
                    cost += piece_distance * (decimal)(20);
                }
                else
                {
                    // The grid's country id is 1-based while the array is zero-based, hence
                    // country - 1. A matching road or rail buff lowers the cost by its percent of
                    // the slope-weighted length, truncated to a whole number.
                    CountryBuff? bonus = scene.Countries[country - 1].Buff;
                    if (bonus is not null)
                    {
                        if (road && bonus.Buff == CountryBuff.BuffType.Road_costs)
                        {
                            cost -= (long)(piece_distance * height_diff * bonus.Percent);
                        }
                        else if (!road && bonus.Buff == CountryBuff.BuffType.Rail_costs)
                        {
                            cost -= (long)(piece_distance * height_diff * bonus.Percent);
                        }
                    }
                }
            }

            return distance;
        }
        /// <summary>
        /// Destroys every preview segment; the array itself is kept, so callers drop the Connection
        /// afterwards.
        /// </summary>
        public void Destroy(GameScene scene)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].Destroy(scene);
            }
        }

        private bool Invalid(GameScene scene)
        {
            return Invalid(from, scene) || Invalid(to, scene);
        }
        /// <summary>
        /// Only demo scenes restrict placement: a node outside the demo rectangle (top-left has the
        /// smaller X and larger Y) or inside a country with no cities is invalid; ground outside
        /// any country stays valid.
        /// </summary>
        private bool Invalid(RoadBuildUser road, GameScene scene)
        {
            if (scene.Demo)
            {
                if (road.Location.X < scene.Demo_tl.X || road.Location.Y > scene.Demo_tl.Y || road.Location.X > scene.Demo_br.X || road.Location.Y < scene.Demo_br.Y)
                {
                    return true;
                }

                byte country = GameScene.World_grid.GetCountry(road.Location);
                if (country == 0)
                {
                    return false;
                }
                return scene.Countries[country - 1].Cities.Length == 0;
            }
            return false;
        }
        private void GenerateUsers(DVector vector_from, DVector vector_to, GameScene scene)
        {
            // An invalid end yields an empty chain, so the link shows nothing and adds no cost.
            if (Invalid(scene))
            {
                items = Array.Empty<RoadBuildPreviewUser>();
                return;
            }

            DVector from = this.from.Location;
            // The end is looped toward the start so a link across the ±180 longitude seam bends
            // the short way.
            DVector to = Looped(from, this.to.Location);
            decimal max_distance = DVector.DistanceSimple(from, to);

            // Handle length grows with how far the tangent turns away from the chord; since
            // sharpness is at least 1, each handle reaches at least a quarter of the straight
            // distance.
            decimal normal_magnitude_a = GetSharpness(vector_from, to - from) * 0.25m;
            decimal normal_magnitude_b = GetSharpness(vector_to, from - to) * 0.25m;

            // Tangents become absolute control points: the end point plus tangent scaled by
            // distance and handle factor.
            vector_from = from + vector_from * max_distance * normal_magnitude_a;
            vector_to = to + vector_to * max_distance * normal_magnitude_b;

            // One segment per two minimum distances, at least one; e.g. a span of 1.0 gives
            // (int)(1.0 / 0.1) / 2 = 5 segments.
            int item_count = (int)(max_distance / Min_distance) / 2;

            if (item_count < 1)
            {
                item_count = 1;
            }

            items = new RoadBuildPreviewUser[item_count];

            for (int i = 0; i < items.Length; i++)
            {
                // Each segment starts where the previous one ended, so a terrain offset applied to
                // an end point carries into the next segment and the chain stays continuous.
                DVector from_item = i > 0 ? items[i - 1].To : GetBezier(1m / items.Length * (decimal)i, vector_from, vector_to, from, to);
                DVector to_item = GetBezier(1m / items.Length * (decimal)(i + 1), vector_from, vector_to, from, to);


                // Interior end points are nudged along the perpendicular of the segment direction
                // to follow terrain; the final point is not shifted, so it stays where the curve
                // ends.
                if (i < items.Length - 1)
                {
                    DVector direction1 = to_item - from_item;
                    to_item = Offset(to_item, new DVector(-direction1.Y, direction1.X));
                }

                items[i] = new RoadBuildPreviewUser(from_item, to_item, scene, ID);
            }
        }
        /// <summary>
        /// Moves a point along the normal in ten halving steps starting at 0.02, so the total shift
        /// stays under 0.04 either way. It backs off from higher ground when the back side lies
        /// inside a country (holding still if the back is not lower), moves forward away from
        /// higher ground behind when the front is inside a country, steps back into a country when
        /// only the front is outside one, and otherwise steps forward.
        /// </summary>
        private DVector Offset(DVector location, DVector normal)
        {
            normal.Normalize();
            decimal step = (decimal)0.02f;
            for (int i = 0; i < 10; i++)
            {
                float height_current = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(location));
                float height_forward = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(location + normal * step));
                float height_backward = WorldMap.GetHeightCost(GameScene.World_grid.GetHeight(location - normal * step));
                // These flags are true when the probe point lies outside every country.
                bool country_forward = GameScene.World_grid.GetCountry(location + normal * step) == 0;
                bool country_backward = GameScene.World_grid.GetCountry(location - normal * step) == 0;

                if (height_forward > height_current && !country_backward)
                {
                    if (height_backward < height_current)
                    {
                        location -= normal * step;
                    }
                }
                else if (height_backward > height_current && !country_forward)
                {
                    location += normal * step;
                }
                else if (country_forward && !country_backward)
                {
                    location -= normal * step;
                }
                else
                {
                    location += normal * step;
                }
                step /= 2;
            }
            return location;
        }
        /// <summary>
        /// Compares the unit tangent a with the normalized chord b; the result is floored at 1 so a
        /// straight continuation still gets a usable handle.
        /// </summary>
        private decimal GetSharpness(DVector a, DVector b)
        {
            b.Normalize();
            return Math.Max(DVector.DistanceSimple(a, b), 1);
        }
        private DVector GetBezier(decimal step, DVector vector_from, DVector vector_to, DVector from, DVector to)
        {
            return DVector.GetBezier(step, from, vector_from, vector_to, to);
        }
    }
    /// <summary>
    /// Base spacing in map coordinate units: segment density, snap radii (with 0.05 added for
    /// nodes, cities and roads) and the free-drag step all derive from it.
    /// </summary>
    static public decimal Min_distance { get { return 0.1m; } }
    /// <summary>
    /// Saved node layouts shared by all instances, one for roads and one for rails; written on a
    /// saving close and cleared once loaded or after a build.
    /// </summary>
    static public byte[]? last_road = null, last_rails = null;

    /// <summary>
    /// Source of Connection ids; incremented for every new Connection, including empty same-spot
    /// ones.
    /// </summary>
    private int next_id;
    private GameScene scene;
    /// <summary>
    /// road chooses road or rail for snapping, cost buffs, price and saved state; finished stops
    /// Update, Clear and repeated Close once the tool has closed.
    /// </summary>
    private bool road, finished;
    private int command_step;
    private Panel main_panel;
    private Grid main_grid;
    private Label label_distance, label_price;
    /// <summary>
    /// Total from the last GenerateConnections; GetPrice overrides it with 0 under cheats.
    /// </summary>
    private long price;
    /// <summary>
    /// current is the node being pressed or dragged, last the node new nodes link from, hover the
    /// node under the cursor.
    /// </summary>
    private RoadBuildUser? current, last, hover;
    private RoadBuildPreviewUser? hover_line;
    /// <summary>
    /// All placed nodes; the link graph itself lives in each node's connections list.
    /// </summary>
    private GrowArray<RoadBuildUser> items;
    private GrowArray<Connection> connections;
    /// <summary>
    /// Holds the node or preview segment the dragged node snapped onto in MoveNode, so the merge or
    /// split happens only on release.
    /// </summary>
    private object? last_drag_connect;
    /// <summary>
    /// Last spot where a press, deletion or drag sound happened; throttles drag sounds and drag
    /// deletion.
    /// </summary>
    private DVector last_drag_sound;
    /// <summary>
    /// Index 0 is default placement, 1 free drawing, 2 removal; SelectMode keeps mode_current
    /// pointing at one of them.
    /// </summary>
    private Button[] modes;
    private Button mode_current;

    public RoadBuildUser? Current { get { return current; } }
    public RoadBuildUser? Last { get { return last; } }
    public RoadBuildUser? Hover { get { return hover; } }
    public RoadBuildPreviewUser? Hover_line { get { return hover_line; } }

    /// <summary>
    /// True while the removal mode button is the selected one.
    /// </summary>
    public bool Remove_mode { get { return modes[2] == mode_current; } }
    public bool Road { get { return road; } }

    /// <summary>
    /// Set-up order matters: the main panel and main_grid must exist before stats, modes and
    /// buttons are placed in it, and items, connections and the labels must exist before LoadState,
    /// which clears and regenerates connections.
    /// </summary>
    public CreateNewRoadAction(bool road, GameScene scene)
    {
        this.scene = scene;
        this.road = road;
        command_step = scene.Session.Commands.Command_step;

        items = new(8);
        GetMainControl();
        GetStats();
        GetModes();
        GetButtons();

        connections = new(8);

        // Pressing anywhere on the panel raises it above other UI.
        main_panel.OnMouseActionPress += () =>
        {
            scene.UI.MoveToTop(main_panel);
        };

        LoadState();
        main_panel.TryUpdateSize();
    }

    /// <summary>
    /// Format: node count, each node's location, then for each node in the same order its link
    /// count and its neighbours' locations; neighbours are stored by location, not index, and
    /// LoadState resolves them by lookup.
    /// </summary>
    public void SaveState()
    {
        SavingStream writer = new(16);
        writer += items.Count;
        for (int i = 0; i < items.Count; i++)
        {
            writer += items[i].Location;
        }
        for (int i = 0; i < items.Count; i++)
        {
            writer += items[i].connections.Count;
            for (int j = 0; j < items[i].connections.Count; j++)
            {
                writer += items[i].connections[j].Location;
            }
        }
        if (road)
        {
            last_road = writer.GetBytes();
        }
        else
        {
            last_rails = writer.GetBytes();
        }
    }
    /// <summary>
    /// Runs once per frame. Input is checked in priority order so one action happens per frame:
    /// accept builds, a fresh press acts per mode, holding drags or drag-deletes, and otherwise a
    /// finished drag is resolved.
    /// </summary>
    public void Update()
    {
        if (finished)
        {
            return;
        }

        // The panel is added back whenever it has been removed from the UI.
        if (main_panel.Ui is null)
        {
            scene.UI.AddControl(main_panel);
        }

        // A node destroyed elsewhere must not be linked to by the next placement.
        if (last is not null && last.Destroyed)
        {
            last = null;
        }

        UpdateHover();

        if (Hotkeys.AcceptPressed() && !Main.BlockInput())
        {
            if (CanCreate())
            {
                Create();
                // Create closes the tool, so the frame ends here.
                return;
            }
            else
            {
                MainData.Sound_error.Play(1);
            }
        }
        else if (Hotkeys.SelectPressed(true) && !Main.BlockInput() && !scene.MouseOnUI())
        {
            if (mode_current == modes[2])
            {
                TryDeleteNode();
            }
            else if (mode_current == modes[1])
            {
                // Free mode starts a new unlinked chain on every press; holding then extends it
                // through FreeDragAdd.
                last = null;
                TryAddNode();
            }
            else//Default
            {
                TryAddNode();
            }
            if (last is not null)
            {
                // Records the press spot so drag sounds and drag deletion measure movement from
                // here.
                last_drag_sound = last.Location;
            }
        }
        else if (Hotkeys.SelectHolding(true) && current is not null)
        {
            if (mode_current == modes[0])
            {
                MoveNode();
            }
            else if (mode_current == modes[1])
            {
                FreeDragAdd();
            }
        }
        else if (Hotkeys.SelectHolding(true) && mode_current == modes[2] && CanDragDeleteNode())
        {
            TryDeleteNode();
        }
        else
        {

            // Release after dragging onto another node r: the dragged node is merged into r unless
            // it sits on a city that r does not share, in which case both stay. Merging hands
            // current's links to r, deletes current and drops the curves around r and its
            // neighbours so they are rebuilt.
            if (last_drag_connect is RoadBuildUser r)
            {
                CityUser? from = scene.Chunks.GetClosest<CityUser>(current!.Location, Min_distance + 0.05m);
                CityUser? to = scene.Chunks.GetClosest<CityUser>(r.Location, Min_distance + 0.05m);

                last_drag_connect = null;

                if (from is null || from == to)
                {
                    for (int i = 0; i < current.connections.Count; i++)
                    {
                        current.connections[i].TryConnect(r, true);
                    }
                    DeleteNode(current);

                    DestroyConnections(r);
                    for (int i = 0; i < r.connections.Count; i++)
                    {
                        DestroyConnections(r.connections[i]);
                    }

                    GenerateConnections();
                }

                current = null;
            }
            else if (last_drag_connect is RoadBuildPreviewUser rb)
            {
                last_drag_connect = null;

                RoadBuildUser[] users = GetUsers(rb);

                users[0].Disonnect(users[1], true);

                //Not doing everything in once, since the arrays will change during execution
                RoadBuildUser[] other = current!.connections.ToArray();
                while (current.connections.Count > 0)
                {
                    current.Disonnect(current.connections[0], true);
                }

                // Links are cleared first and then re-added with the split ends before the old
                // neighbours.
                current.TryConnect(users[0], true);
                current.TryConnect(users[1], true);
                for (int i = 0; i < other.Length; i++)
                {
                    current.TryConnect(other[i], true);
                }

                // Curves touching either end and their neighbours are dropped so
                // GenerateConnections rebuilds them with the new tangents instead of reusing them.
                DestroyConnections(users[0]);
                for (int i = 0; i < users[0].connections.Count; i++)
                {
                    DestroyConnections(users[0].connections[i]);
                }
                DestroyConnections(users[1]);
                for (int i = 0; i < users[1].connections.Count; i++)
                {
                    DestroyConnections(users[1].connections[i]);
                }

                MainData.Sound_button_02_press.Play(1);
                GenerateConnections();

                current = null;
            }
            else
            {
                current = null;
            }
        }

        // Refreshed every frame so the colour tracks the player's changing wealth and cheat state.
        label_price.Text = StrConversions.GetBalance(GetPrice(), scene.currency, false);

        if (GetPrice() <= scene.Session.GetPlayer().Wealth)
        {
            label_price.Color = LabelPresets.Color_positive;
        }
        else
        {
            label_price.Color = LabelPresets.Color_negative;
        }
    }
    public bool Finished()
    {
        return finished;
    }
    /// <summary>
    /// Closing without an argument keeps the layout for the next tool of the same type.
    /// </summary>
    public void Close()
    {
        Close(true);
    }
    /// <summary>
    /// Saving keeps the layout for reopening; not saving discards any stored one. Clear must run
    /// before finished is set, since Clear does nothing once finished.
    /// </summary>
    public void Close(bool save)
    {
        if (finished)
        {
            return;
        }

        if (save)
        {
            SaveState();
        }
        else
        {
            if (road)
            {
                last_road = null;
            }
            else
            {
                last_rails = null;
            }
        }
        Clear();
        main_panel.CloseWithAnimation(true);
        main_panel.Mouse_visible = false;
        finished = true;

        PointerControl.Set(PointerControl.PointerType.Default);
    }
    /// <summary>
    /// Removes every node and curve, then regenerates, which resets price and distance labels to
    /// zero.
    /// </summary>
    public void Clear()
    {
        if (finished)
        {
            return;
        }

        DestroyConnections();
        for (int i = 0; i < items.Count; i++)
        {
            items[i].Destroy(scene);
        }
        items.Clear();

        GenerateConnections();
    }

    /// <summary>
    /// Restores a layout written by SaveState. Every node is created before any link is read so the
    /// location lookups for neighbours can find them. The stored bytes are cleared afterwards, so a
    /// layout is restored only once.
    /// </summary>
    private void LoadState()
    {
        byte[]? state = this.road ? last_road : last_rails;
        if (state is null)
        {
            return;
        }

        Clear();

        ReadingStream reader = new(state);

        int count = (int)reader;

        //Add nodes
        for (int i = 0; i < count; i++)
        {
            DVector location = (DVector)reader;
            float height = GameScene.World_grid.GetHeight(location);
            // Each node keeps the closest existing road or rail, looked up without a radius limit
            // here.
            RoadUser? current_road = this.road ? scene.Chunks.GetClosestRoad(location) : scene.Chunks.GetClosestRail(location);
            items.Add(new RoadBuildUser(current_road, location, height, scene));
        }

        //Connect nodes
        for (int i = 0; i < count; i++)
        {
            int length = (int)reader;
            for (int j = 0; j < length; j++)
            {
                DVector connection_location = (DVector)reader;
                // A neighbour is the closest build node to the saved location; when none is found
                // the link is skipped.
                RoadBuildUser? other = scene.Chunks.GetClosest<RoadBuildUser>(connection_location);
                if (other is not null)
                {
                    other.TryConnect(items[i], true);
                }
            }
        }

        if (this.road)
        {
            last_road = null;
        }
        else
        {
            last_rails = null;
        }
        GenerateConnections();
    }

    /// <summary>
    /// Builds the bottom-centred panel, which slides up while fading in and fades back to its start
    /// on close. A header row holds the title and close button; main_grid below has rows for modes,
    /// a spacer, the stats, a spacer and the action buttons.
    /// </summary>
    private void GetMainControl()
    {
        main_panel = new Panel(new ContentRectangle(0, 200, 650, 320, 1), MainData.Panel_general_back);
        main_panel.horizontal_alignment = HorizontalAlignment.Center;
        main_panel.vertical_alignment = VerticalAlignment.Bottom;
        main_panel.use_multi_texture = true;
        main_panel.Effect = MainData.Shader_overlay_with_back.Effect;

        Animation open_animation = AnimationPresets.Opacity(1, 0.2f);
        open_animation.Add(AnimationPresets.Location(new Vector2(0, -MainData.Margin_content), 0.2f));
        main_panel.SetAnimation(open_animation);

        Animation close_animation = AnimationPresets.Opacity(0, 0.2f);
        close_animation.Add(AnimationPresets.Location(main_panel.Location_local, 0.2f));
        main_panel.SetCloseAnimation(close_animation);

        Grid grid_main = new(ContentRectangle.Stretched, 1, 3, SizeType.Weight);
        grid_main.Margin_local = new(MainData.Margin_content_items);
        grid_main.SetRow(0, SizeType.Pixels, MainData.Size_button);
        grid_main.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
        main_panel.TransferContent(grid_main);

        Label title;
        if (road)
        {
            title = LabelPresets.GetBold("<!cicon_new_road> " + Localization.GetInfrastructure("new_road"), scene.Engine);
        }
        else
        {
            title = LabelPresets.GetBold("<!cicon_new_rails> " + Localization.GetInfrastructure("new_rails"), scene.Engine);
        }
        title.Margin_local = new(MainData.Margin_content);
        grid_main.Transfer(title, 0, 0, 1, 1);

        ButtonItem button_close = ButtonPresets.IconClose(
            new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button, 1),
            MainData.Icon_close,
            scene.Engine,
            null);
        button_close.Control.horizontal_alignment = HorizontalAlignment.Right;
        grid_main.Transfer(button_close.Control, 0, 0, 1, 1);
        GeneralTooltips.AttachCloseRight(button_close.Control, scene.Engine);
        button_close.Control.OnButtonPress += () =>
        {
            Close();
        };

        main_grid = new(ContentRectangle.Stretched, 1, 5, SizeType.Weight);
        main_grid.Margin_local = new(MainData.Margin_content_items);
        main_grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
        main_grid.SetRow(2, SizeType.Pixels, MainData.Size_button * 2);
        main_grid.SetRow(3, SizeType.Pixels, MainData.Margin_content_items);
        main_grid.SetRow(4, SizeType.Pixels, MainData.Size_button);
        grid_main.Transfer(main_grid, 0, 2, 1, 1);

        Panel back = new(ContentRectangle.Stretched, MainData.Panel_general);
        back.use_multi_texture = true;
        main_grid.Transfer(back, 0, 1, 1, 4);

        scene.UI.AddControl(main_panel);

        // The UI close hotkey over the panel ends the tool by clearing the scene's override
        // action.
        main_panel.OnMouseActionPress += () =>
        {
            if (Hotkeys.UIClosePressed())
            {
                scene.SetOverrideAction(null);
            }
        };
    }
    /// <summary>
    /// Clear and Create sit in the outer columns; their enabled states are re-evaluated on every
    /// update of the Create button while it is in the UI.
    /// </summary>
    private void GetButtons()
    {
        Grid grid = new(ContentRectangle.Stretched, 3, 1, SizeType.Weight);
        grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
        main_grid.Transfer(grid, 0, 4, 1, 1);

        Button _clear = ButtonPresets.TextClose(ContentRectangle.Stretched, Localization.GetStats("clear"), scene.Engine, null).Control;
        _clear.OnButtonPress += () =>
        {
            Clear();
        };
        grid.Transfer(_clear, 0, 0, 1, 1);
        Button _create = ButtonPresets.TextGreenOrCheat(ContentRectangle.Stretched, Localization.GetGeneral("create"), scene).Control;
        _create.OnButtonPress += () =>
        {
            Create();
        };
        grid.Transfer(_create, 2, 0, 1, 1);

        _create.OnUpdate += () =>
        {
            if (_create.Ui is null)
            {
                return;
            }
            _clear.Enabled = CanClear();
            _create.Enabled = CanCreate();
        };
    }
    private bool CanClear()
    {
        return items.Count > 0;
    }
    /// <summary>
    /// Flattens all curves into one point list: for each connection the start of every segment,
    /// then the end of its last segment, followed by the fixed value DVector.One * 1000000; e.g.
    /// three segments give four points then that value. The build runs as a player command and the
    /// tool closes without saving.
    /// </summary>
    private void Create()
    {
        GrowArray<BuildRoadItem> locations = new(8);

        for (int i = 0; i < connections.Count; i++)
        {
            for (int j = 0; j < connections[i].items.Length; j++)
            {
                DVector loc = connections[i].items[j].From;
                locations.Add(new BuildRoadItem(loc));

                if (j == connections[i].items.Length - 1)
                {
                    locations.Add(new BuildRoadItem(connections[i].items[j].To));
                }
            }

            locations.Add(new BuildRoadItem(DVector.One * 1000000));
        }

        scene.Session.Commands.Add(new CommandBuildCustomRoad(scene.Session.Player, locations.ToArray(), road));

        MainData.Sound_buy.Play(1);
        Close(false);
    }
    /// <summary>
    /// Needs at least one connection and a price within the player's wealth; GetPrice is 0 under
    /// cheats, so then only a connection is needed.
    /// </summary>
    private bool CanCreate()
    {
        long price = GetPrice();
        return connections.Count > 0 && !(price > scene.Session.GetPlayer().Wealth);
    }

    /// <summary>
    /// Distance and price labels in two columns with a narrow spacer column between them.
    /// </summary>
    private void GetStats()
    {
        Panel back = new(ContentRectangle.Stretched, MainData.Panel_empty);
        back.Color = Color.Black * 0.1f;
        main_grid.Transfer(back, 0, 2, 1, 1);

        Grid main = new(ContentRectangle.Stretched, 3, 2, SizeType.Weight);
        main.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
        back.TransferContent(main);

        Label distance = LabelPresets.GetBold(Localization.GetGeneral("distance"), scene.Engine);
        distance.horizontal_alignment = HorizontalAlignment.Center;
        main.Transfer(distance, 0, 0, 1, 1);
        label_distance = LabelPresets.GetDefault(StrConversions.GetDistance(GetDistance()), scene.Engine);
        label_distance.horizontal_alignment = HorizontalAlignment.Center;
        main.Transfer(label_distance, 0, 1, 1, 1);

        Label price = LabelPresets.GetBold(Localization.GetGeneral("price"), scene.Engine);
        price.horizontal_alignment = HorizontalAlignment.Center;
        main.Transfer(price, 2, 0, 1, 1);
        label_price = LabelPresets.GetDefault(StrConversions.GetBalance(GetPrice(), scene.currency, false), scene.Engine);
        label_price.horizontal_alignment = HorizontalAlignment.Center;
        main.Transfer(label_price, 2, 1, 1, 1);
    }
    private double GetDistance()
    {
        return 0;
    }
    /// <summary>
    /// Cheating players pay nothing; otherwise the value cached by GenerateConnections is used.
    /// </summary>
    private long GetPrice()
    {
        if(scene.Session.GetPlayer().Cheats)
        {
            return 0;
        }

        return price;
    }

    /// <summary>
    /// Three mode buttons in columns 0, 2 and 4 with spacers between; the last used mode for this
    /// type is restored from UI history, and each button gets a hover tooltip and a highlight while
    /// selected.
    /// </summary>
    private void GetModes()
    {
        Grid main = new(ContentRectangle.Stretched, 5, 1, SizeType.Weight);
        main.Margin_local = new(MainData.Margin_content);
        main.SetColumn(1, SizeType.Pixels, MainData.Margin_content);
        main.SetColumn(3, SizeType.Pixels, MainData.Margin_content);
        main_grid.Transfer(main, 0, 0, 1, 1);

        Button _mode_default = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_road_default, scene.Engine, null).Control;
        main.Transfer(_mode_default, 0, 0, 1, 1);
        Button _mode_free = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_road_free, scene.Engine, null).Control;
        main.Transfer(_mode_free, 2, 0, 1, 1);
        Button _mode_delete = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_dozer, scene.Engine, null).Control;
        main.Transfer(_mode_delete, 4, 0, 1, 1);

        modes = [_mode_default, _mode_free, _mode_delete];
        SelectMode(UIHistory.Get(road ? "road_mode" : "rail_mode", 0));

        _mode_default.OnButtonPress += () =>
        {
            SelectMode(0);
        };
        _mode_free.OnButtonPress += () =>
        {
            SelectMode(1);
        };
        _mode_delete.OnButtonPress += () =>
        {
            SelectMode(2);
        };

        _mode_default.OnMouseStillTime += () =>
        {
            GetDefaultTooltip(_mode_default);
        };
        _mode_free.OnMouseStillTime += () =>
        {
            GetFreeTooltip(_mode_free);
        };
        _mode_delete.OnMouseStillTime += () =>
        {
            GetDeleteTooltip(_mode_delete);
        };

        ButtonPresets.AddHighlight(_mode_default.Content as ControlCollection, () => { return _mode_default == mode_current; });
        ButtonPresets.AddHighlight(_mode_free.Content as ControlCollection, () => { return _mode_free == mode_current; });
        ButtonPresets.AddHighlight(_mode_delete.Content as ControlCollection, () => { return _mode_delete == mode_current; });
    }
    /// <summary>
    /// The {key} placeholder becomes a select-key icon, or the gamepad trigger icon when a gamepad
    /// is in use.
    /// </summary>
    private void GetDefaultTooltip(IControl parent)
    {
        string key = "<!ck:<!cicon_select>>";
        if (scene.Engine.Keys.control_type == ControlType.Gamepad)
        {
            key = "<!cicon_sd_r2>";
        }

        TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("road_mode_default"), scene.Engine);
        tooltip.AddDescription(Localization.GetInfrastructure("road_mode_default_info").Replace("{key}", key), null);
        tooltip.AddToControlAbove(parent);
    }
    /// <summary>
    /// Same layout as the default-mode tooltip, with the free-mode texts.
    /// </summary>
    private void GetFreeTooltip(IControl parent)
    {
        string key = "<!ck:<!cicon_select>>";
        if (scene.Engine.Keys.control_type == ControlType.Gamepad)
        {
            key = "<!cicon_sd_r2>";
        }

        TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("road_mode_free"), scene.Engine);
        tooltip.AddDescription(Localization.GetInfrastructure("road_mode_free_info").Replace("{key}", key), null);
        tooltip.AddToControlAbove(parent);
    }
    /// <summary>
    /// Same layout as the default-mode tooltip, with the removal texts.
    /// </summary>
    private void GetDeleteTooltip(IControl parent)
    {
        string key = "<!ck:<!cicon_select>>";
        if (scene.Engine.Keys.control_type == ControlType.Gamepad)
        {
            key = "<!cicon_sd_r2>";
        }

        TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("road_mode_remove"), scene.Engine);
        tooltip.AddDescription(Localization.GetInfrastructure("road_mode_remove_info").Replace("{key}", key), null);
        tooltip.AddToControlAbove(parent);
    }

    /// <summary>
    /// The selected button is disabled so it cannot be pressed again and the others enabled; the
    /// choice is saved per type. id must be 0, 1 or 2.
    /// </summary>
    private void SelectMode(int id)
    {
        mode_current = modes[id];
        for (int i = 0; i < modes.Length; i++)
        {
            modes[i].Enabled = true;
        }
        mode_current.Enabled = false;
        UIHistory.Add(road ? "road_mode" : "rail_mode", id);
    }
    /// <summary>
    /// Requires more than 0.05 of movement from last_drag_sound, which TryDeleteNode sets to each
    /// deletion spot.
    /// </summary>
    private bool CanDragDeleteNode()
    {
        DVector target = GetMousePosition();
        return target != last_drag_sound && DVector.Distance(target, last_drag_sound) > 0.05m;
    }
    /// <summary>
    /// With no node under the cursor, removes the link whose preview segment lies within
    /// Min_distance; otherwise deletes the hovered node. Curves around the affected nodes are
    /// dropped before unlinking so GenerateConnections rebuilds them.
    /// </summary>
    private void TryDeleteNode()
    {
        current = null;
        last = null;
        DVector location = GetMousePosition();

        if (hover is null)
        {
            //Attempt drag
            RoadBuildPreviewUser? preview_user = scene.Chunks.GetClosest<RoadBuildPreviewUser>(location, Min_distance);
            if (preview_user is not null)
            {
                RoadBuildUser[] users = GetUsers(preview_user);

                DestroyConnections(users[0]);
                for (int i = 0; i < users[0].connections.Count; i++)
                {
                    DestroyConnections(users[0].connections[i]);
                }
                DestroyConnections(users[1]);
                for (int i = 0; i < users[1].connections.Count; i++)
                {
                    DestroyConnections(users[1].connections[i]);
                }

                users[0].Disonnect(users[1], true);

                GenerateConnections();

                MainData.Sound_button_02_press.Play(1);
                last_drag_sound = location;
            }

            return;
        }

        // When the node has two or more links, its first two neighbours are linked to each other
        // before it is removed, so a chain stays joined; further neighbours are not bridged.
        if (hover.connections.Count > 1)
        {
            hover.connections[0].TryConnect(hover.connections[1], true);
            hover.connections[1].TryConnect(hover.connections[0], true);
        }

        DeleteNode(hover);
        hover = null;

        GenerateConnections();

        last_drag_sound = location;
    }
    /// <summary>
    /// Drops the curves of the node and of its neighbours, whose shapes depend on it, unlinks it,
    /// removes it from items and destroys it.
    /// </summary>
    private void DeleteNode(RoadBuildUser node)
    {
        DestroyConnections(node);
        for (int i = 0; i < node.connections.Count; i++)
        {
            DestroyConnections(node.connections[i]);
        }
        // Removing index 0 until the list is empty avoids skipping entries while the list shrinks.
        while (node.connections.Count > 0)
        {
            node.Disonnect(node.connections[0], true);
        }
        items.Remove(node);
        node.Destroy(scene);

        MainData.Sound_button_02_press.Play(1);
    }

    /// <summary>
    /// Node hover uses a wider radius (Min_distance + 0.05) than segment hover (Min_distance). The
    /// pointer changes only when hovering starts or stops; a sound plays when the hovered node
    /// changes, or when the hovered segment changes while no node is hovered.
    /// </summary>
    private void UpdateHover()
    {
        bool was_hovering = hover is not null || hover_line is not null;

        RoadBuildUser? current_hover = Hover;
        RoadBuildPreviewUser? current_hover_line = hover_line;

        DVector location = GetMousePosition();
        float height = GameScene.World_grid.GetHeight(location);

        hover = scene.Chunks.GetClosest<RoadBuildUser>(location, Min_distance + 0.05m);

        hover_line = scene.Chunks.GetClosest<RoadBuildPreviewUser>(location, Min_distance);

        bool is_hovering = hover is not null || hover_line is not null;

        if (is_hovering != was_hovering)
        {
            if (is_hovering)
            {
                PointerControl.Set(PointerControl.PointerType.Hand);
            }
            else
            {
                PointerControl.Set(PointerControl.PointerType.Default);
            }
        }

        if (current_hover != Hover)
        {
            MainData.Sound_button_02_hover.Play(1);
        }
        else if (Hover is null && current_hover_line != hover_line)
        {
            MainData.Sound_button_04_hover.Play(1);
        }
    }

    /// <summary>
    /// Adds a node whenever the cursor is at least Min_distance from the last node, so holding in
    /// free mode draws a chain with about that spacing.
    /// </summary>
    private void FreeDragAdd()
    {
        if (last is null)
        {
            return;
        }

        DVector target = GetMousePosition();
        if (target == last.Location || DVector.Distance(target, last.Location) < Min_distance)
        {
            return;
        }

        TryAddNode();
    }
    /// <summary>
    /// Drags current to the cursor; its curves and its neighbours' are dropped so they are rebuilt
    /// at the new place.
    /// </summary>
    private void MoveNode()
    {
        DestroyConnections(current!);
        for (int i = 0; i < current!.connections.Count; i++)
        {
            DestroyConnections(current.connections[i]);
        }
        last_drag_connect = null;

        DVector location = GetMousePosition();
        float height = GameScene.World_grid.GetHeight(location);
        RoadUser? temp_current = road ? scene.Chunks.GetClosestRoad(location, Min_distance + 0.05m) : scene.Chunks.GetClosestRail(location, Min_distance + 0.05m);
        CityUser? city = scene.Chunks.GetClosest<CityUser>(location, Min_distance + 0.05m);

        // current leaves its chunk during the search so the closest-node lookup cannot return the
        // dragged node itself, then returns to the chunk of its still unchanged location.
        scene.Chunks.Get(current.Location).RemoveUser(current);

        RoadBuildUser? node = scene.Chunks.GetClosest<RoadBuildUser>(location, Min_distance + 0.05m);
        if (node is not null)
        {
            location = node.Location;
            // Remembered so Update merges into this node on release.
            last_drag_connect = node;
        }
        else
        {
            //Attach onto drag line if drag line is hovering
            RoadBuildPreviewUser? preview_user = scene.Chunks.GetClosest<RoadBuildPreviewUser>(location, Min_distance);
            if (preview_user is not null)
            {
                location = preview_user.Location;
                last_drag_connect = preview_user;
            }
        }

        scene.Chunks.Get(current.Location).AddUser(current);

        // City and bought road snapping are applied after, and override, a node or segment snap,
        // with the city first; last_drag_connect stays as set.
        if (city is not null)
        {
            location = city.Location;
            height = city.City.Height;
        }
        else if (temp_current is not null && temp_current.bought)
        {
            location = temp_current.Location;
            height = temp_current.Height;
        }

        current.SetLocation(location, height, scene);
        GenerateConnections();

        // A hover sound plays each time the node has moved more than 0.02 since the last one.
        if (location != last_drag_sound && DVector.Distance(location, last_drag_sound) > 0.02m)
        {
            MainData.Sound_button_02_hover.Play(1);
            last_drag_sound = location;
        }
    }
    /// <summary>
    /// Places or selects a node at the cursor, snapped to a nearby city or else a nearby bought
    /// road or rail of this type. It either reuses the hovered node, splits a hovered segment with
    /// a new node, or adds a new node linked to last.
    /// </summary>
    private void TryAddNode()
    {
        DVector location = GetMousePosition();
        float height = GameScene.World_grid.GetHeight(location);
        RoadUser? current_road = road ? scene.Chunks.GetClosestRoad(location, Min_distance + 0.05m) : scene.Chunks.GetClosestRail(location, Min_distance + 0.05m);
        CityUser? city = scene.Chunks.GetClosest<CityUser>(location, Min_distance + 0.05m);

        //Snap to city
        if (city is not null)
        {
            location = city.Location;
            height = city.City.Height;
        }
        else if (current_road is not null && current_road.bought)
        {
            location = current_road.Location;
            height = current_road.Height;
        }

        //Attach to nearby user
        if (hover is not null)
        {
            current = hover;
            // In free mode pressing on an existing node links it to the chain being drawn;
            // otherwise it only becomes the new chain start.
            if (modes[1] == mode_current && last is not null)
            {
                current.TryConnect(last, true);
                GenerateConnections();
            }
            else
            {
                MainData.Sound_button_04_press.Play(1);
            }
            last = current;
            return;
        }

        //Attach onto drag line if drag line is hovering
        RoadBuildPreviewUser? preview_user = scene.Chunks.GetClosest<RoadBuildPreviewUser>(location, Min_distance);
        if (preview_user is not null)
        {
            current = new(current_road, location, height, scene);
            MainData.Sound_button_04_press.Play(1);
            items.Add(current);

            // The split segment's two ends are unlinked from each other and each linked to the new
            // node instead.
            RoadBuildUser[] users = GetUsers(preview_user);
            users[0].Disonnect(users[1], true);
            current.TryConnect(users[0], true);
            current.TryConnect(users[1], true);

            // In free mode the inserted node also joins the chain being drawn.
            if (modes[1] == mode_current && last is not null)
            {
                current.TryConnect(last, true);
                GenerateConnections();
            }

            last = current;
            GenerateConnections();
            return;
        }

        current = new(current_road, location, height, scene);

        if (last is not null)
        {
            // last's curves are dropped because its new link changes its tangents.
            DestroyConnections(last);
            current.TryConnect(last, true);
        }

        last = current;
        items.Add(current);
        MainData.Sound_button_04_press.Play(1);

        GenerateConnections();
    }

    /// <summary>
    /// Finds the two nodes whose connection owns the given segment by scanning every connection.
    /// </summary>
    private RoadBuildUser[] GetUsers(RoadBuildPreviewUser middle)
    {
        for (int i = 0; i < connections.Count; i++)
        {
            for (int j = 0; j < connections[i].items.Length; j++)
            {
                if (connections[i].items[j] == middle)
                {
                    return [connections[i].from, connections[i].to];
                }
            }
        }
        return null!;
    }
    private DVector GetMousePosition()
    {
        return GetMousePosition(scene);
    }
    /// <summary>
    /// Returns the cursor's map position, longitude in X and latitude in Y, corrected for terrain
    /// height. The flat hit is reprojected at its terrain height; if that lands within 2 pixels of
    /// the cursor it is used, otherwise up to 40 points stepping from the flat hit away from where
    /// the raised point appeared are tried, taking the first within 2 pixels or else the last
    /// tried.
    /// </summary>
    public static DVector GetMousePosition(GameScene scene)
    {
        Vector2 location = scene.main_camera.ToWorld2D(scene.Camera.Position);
        Coordinates coors_current = Coordinates.GetMercator(location.X, location.Y);
        DVector coordinates_current = new((decimal)coors_current.Longitude, (decimal)coors_current.Latitude);

        location = scene.main_camera.ToWorld2D(scene.Engine.Mouse.mouse_screen);
        Coordinates coors_target = Coordinates.GetMercator(location.X, location.Y);
        // Looped against the camera's longitude so the target lies on the same side of the ±180
        // seam as the view.
        DVector coordinates_target = Looped(coordinates_current, new DVector((decimal)coors_target.Longitude, (decimal)coors_target.Latitude));
        DVector result = coordinates_target;

        float height_target = WorldMap.GetHeight(GameScene.World_grid.GetHeight(result));
        coors_target = new((double)result.Y, (double)result.X);
        location = new((float)coors_target.GetPositionX(), (float)coors_target.GetPositionYMercator());
        location = scene.main_camera.ToScreen2D(new Vector3(location.X, height_target, location.Y));

        if (Vector2.Distance(location, scene.Engine.Mouse.mouse_screen) < 2)
        {
            return GetNormalized(result);
        }

        location = scene.main_camera.ToWorld2D(location);
        coors_target = Coordinates.GetMercator(location.X, location.Y);

        DVector target = Looped(coordinates_current, new DVector((decimal)coors_target.Longitude, (decimal)coors_target.Latitude));
        // Step of one fortieth of the gap; the loop covers 0 to 39 fortieths of it, starting with
        // the flat hit itself.
        DVector diff = (result - target) / 40;
        DVector origin = result;

        for (int i = 0; i < 40; i++)
        {
            result = origin + diff * i;
            coors_target = new((double)result.Y, (double)result.X);
            location = new((float)coors_target.GetPositionX(), (float)coors_target.GetPositionYMercator());
            location = scene.main_camera.ToScreen2D(new Vector3(location.X, height_target, location.Y));

            if (Vector2.Distance(location, scene.Engine.Mouse.mouse_screen) < 2)
            {
                return GetNormalized(result);
            }
        }

        return GetNormalized(result);
    }
    /// <summary>
    /// Wraps longitude into -180..180; e.g. 190 becomes (190 + 540) % 360 - 180 = -170, and -190
    /// becomes 170.
    /// </summary>
    private static DVector GetNormalized(DVector vector)
    {
        vector.X = ((vector.X + 180 + 360) % 360) - 180;
        return vector;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries, destroying every connection that touches
    /// user at either end.
    /// </summary>
    private void DestroyConnections(RoadBuildUser user)
    {
        for (int i = connections.Count - 1; i >= 0; i--)
        {
            if (connections[i].from == user || connections[i].to == user)
            {
                connections[i].Destroy(scene);
                connections.RemoveAt(i);
            }
        }
    }
    private void DestroyConnections()
    {
        for (int i = 0; i < connections.Count; i++)
        {
            connections[i].Destroy(scene);
        }
        connections.Clear();
    }
    /// <summary>
    /// Rebuilds connections for every linked pair. Each link is seen from both its nodes and
    /// GetConnection returns one Connection for both, so GetDistance runs twice per pair and
    /// distance and cost are halved. Connections reused from the old list are removed from it as
    /// found, so destroying what remains frees only curves no longer matching a link.
    /// </summary>
    private void GenerateConnections()
    {
        GrowArray<Connection> new_items = new(8);

        //Calculate distance and price in loop
        decimal distance = 0;
        decimal route = 0;

        for (int i = 0; i < items.Count; i++)
        {
            for (int j = 0; j < items[i].connections.Count; j++)
            {
                distance += GetConnection(items[i], items[i].connections[j], new_items).GetDistance(ref route, Road, scene);
            }
        }

        // Price is route cost times the unit price for the type, halved by integer division, then
        // scaled by the session adjustment; e.g. a route of 1000 at unit price 2 gives 2000,
        // halved to 1000 before the adjustment.
        if (road)
        {
            price = (long)(route * (decimal)MainData.Defaults.Road_price);
        }
        else
        {
            price = (long)(route * (decimal)MainData.Defaults.Rails_price);
        }

        price = (long)(price / 2 * scene.Session.GetPriceAdjust());

        if (scene.Session.GetPlayer().Cheats)
        {
            price = 0;
        }

        label_price.Text = StrConversions.GetBalance(price, scene.currency, false);

        if (price <= scene.Session.GetPlayer().Wealth)
        {
            label_price.Color = LabelPresets.Color_positive;
        }
        else
        {
            label_price.Color = LabelPresets.Color_negative;
        }

        label_distance.Text = StrConversions.GetDistance(((double)distance) / 2);

        //Destroy old
        DestroyConnections();

        //Place new
        connections = new_items;
    }
    /// <summary>
    /// Returns the Connection for an unordered pair: one already built this pass, else one reused
    /// from the previous set, else a new curved one.
    /// </summary>
    private Connection GetConnection(RoadBuildUser from, RoadBuildUser to, GrowArray<Connection> new_items)
    {
        for (int i = 0; i < new_items.Count; i++)
        {
            if ((new_items[i].from == from && new_items[i].to == to) || (new_items[i].from == to && new_items[i].to == from))
            {
                return new_items[i];
            }
        }

        //Attempt to find old
        for (int i = 0; i < connections.Count; i++)
        {
            if ((connections[i].from == from && connections[i].to == to) || (connections[i].from == to && connections[i].to == from))
            {
                Connection reused_old_item = connections[i];
                connections.RemoveAt(i);
                new_items.Add(reused_old_item);
                return reused_old_item;
            }
        }

        DVector vector_from = from.Location;
        DVector vector_to = Looped(vector_from, to.Location);

        // Each end's tangent starts along the chord. When the other end is one of a node's first
        // two links, the direction from its other neighbour is added so the curve passes smoothly
        // through the node; e.g. from at (0,0) with neighbours to at (1,0) and (-1,1) gives (1,0)
        // + (1,-1) = (2,-1) before normalising.
        DVector normal_from = vector_to - vector_from;
        DVector normal_to = vector_from - vector_to;

        if (from.connections.Count > 1)
        {
            if (from.connections[0] == to)
            {
                normal_from += (vector_from - Looped(vector_from, from.connections[1].Location));
            }
            else if (from.connections[1] == to)
            {
                normal_from += (vector_from - Looped(vector_from, from.connections[0].Location));
            }
        }
        if (to.connections.Count > 1)
        {
            DVector _ = Looped(vector_from, to.connections[0].Location);
            if (to.connections[0] == from)
            {
                normal_to += vector_to - Looped(vector_from, to.connections[1].Location);
            }
            else if (to.connections[1] == from)
            {
                normal_to += vector_to - Looped(vector_from, to.connections[0].Location);
            }
        }

        // A zero tangent, such as opposite directions cancelling, cannot be normalised and falls
        // back to (1,0).
        if (normal_from.X == 0 && normal_from.Y == 0)
        {
            normal_from = new(1, 0);
        }
        else
        {
            normal_from.Normalize();
        }
        if (normal_to.X == 0 && normal_to.Y == 0)
        {
            normal_to = new(1, 0);
        }
        else
        {
            normal_to.Normalize();
        }

        // Nodes at one spot get an empty Connection that is not added to new_items, so it is
        // neither reused nor destroyed later.
        if (vector_from == vector_to)
        {
            return new(from, to, next_id++);
        }
        else
        {
            Connection result = new(from, normal_from, to, normal_to, next_id++, scene);
            new_items.Add(result);
            return result;
        }
    }

    /// <summary>
    /// Shifts b's longitude by 360 when it is more than 180 away from a, so the pair spans the
    /// short way round; e.g. a.X = 170, b.X = -170 gives a difference of 340 and returns b.X = 190,
    /// keeping latitude.
    /// </summary>
    public static DVector Looped(DVector a, DVector b)
    {
        if (a.X - b.X < -180)
        {
            return new DVector(b.X - 360, b.Y);
        }
        else if (a.X - b.X > 180)
        {
            return new DVector(b.X + 360, b.Y);
        }
        return new DVector(b.X, b.Y);
    }
}
