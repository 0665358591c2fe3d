/*
 * Runs an in-scene world editor for one mod definition: cities, road nodes, rail nodes and sea
 * nodes. The constructor rebuilds the scene from the definition's CityRemove, CityAdd, CityEdit,
 * Roads, Rails and Sea sections and then builds a bottom panel with four tabs. Each frame, Update
 * sends mouse input to the handler for the current Tab, which reads the action string ("add",
 * "remove" or null) set by the tab's buttons. Edits change live scene objects and the Roads, Rails
 * and Sea arrays, write the matching definition section, and call Save to rewrite the whole
 * definition file. The selected field carries the drag anchor between frames, and Close tears down
 * every editor object once.
 */
using Steamworks;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using PriraVio.DefReader;
using PriraVio.Utility;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IXVIRO.UI
{
	public class WorldEditAction : IOverrideAction
	{
		/// <summary>
		/// Scene that all input queries, chunk lookups, city lists and country lookups go through.
		/// </summary>
		private GameScene scene;

        /// <summary>
        /// Header of the mod being edited; Save uses its variables when it regenerates definition
        /// variables.
        /// </summary>
        public ModHeader Header { get; private set; }
        /// <summary>
        /// Definition subtree this editor reads and rewrites; its Parent is the root that Save
        /// writes to disk.
        /// </summary>
        public DefValueArray Definition { get; private set; }
        /// <summary>
        /// Road nodes created by this editor or loaded from the Roads section; PopulateRoads(true)
        /// serialises this list in order.
        /// </summary>
        public GrowArray<ModRoadUser> Roads { get; private set; }
        /// <summary>
        /// Rail nodes, handled the same way as Roads but stored in the Rails section.
        /// </summary>
        public GrowArray<ModRoadUser> Rails { get; private set; }
        /// <summary>
        /// Sea nodes created by this editor or loaded from the Sea section; PopulateSea serialises
        /// this list in order.
        /// </summary>
        public GrowArray<ModSeaUser> Sea { get; private set; }
        /// <summary>
        /// Index of the active tab (0 cities, 1 roads, 2 rails, 3 sea); only SelectTab sets it.
        /// </summary>
        public byte Tab { get; private set; }
        public bool Has_action { get { return action != null; } }
        public string Action { get { return action; } }

        /// <summary>
        /// Root panel added to scene.UI in GetMainControl; Close plays its close animation.
        /// </summary>
        private Panel main_panel;
        /// <summary>
        /// Area below the tabs that SelectTab clears and refills with the active tab's buttons.
        /// </summary>
        private ControlCollection content;
        /// <summary>
        /// Tab buttons indexed by tab id; the active one is disabled so it reads as selected.
        /// </summary>
        private Button[] tabs;
        /// <summary>
        /// Set once by Close; it makes later Close calls return early and is the value Finished
        /// reports.
        /// </summary>
        private bool finished;

        /// <summary>
        /// Current tool: "add", "remove" or null; it is compared by string equality and reset to
        /// null on every tab switch.
        /// </summary>
        private string action;

        /// <summary>
        /// Drag anchor kept across frames by UpdateRoads and UpdateSea; GetClosestRoad,
        /// GetRoadDragReference and GetSeaDragReference also use it as scratch and overwrite it.
        /// </summary>
        private IStaticUser selected;

        /// <summary>
        /// One RemovedCityUser per CityRemove entry, which CancelRemove and DoRemoveCity look up by
        /// name, location and country.
        /// </summary>
        private GrowArray<RemovedCityUser> removed;

        /// <summary>
        /// The order matters: removed must exist before any city work, the scene's cities are
        /// rebuilt before nodes are loaded, and GetMainControl must create tabs and content before
        /// SelectTab touches them.
        /// </summary>
        public WorldEditAction(ModHeader header, DefValueArray definition, GameScene scene)
        {
            this.Header = header;
            this.Definition = definition;
            this.scene = scene;

            Roads = new GrowArray<ModRoadUser>(8);
            Rails = new GrowArray<ModRoadUser>(8);
            Sea = new GrowArray<ModSeaUser>(8);

            // Markers are built from the CityRemove section before PopulateCities destroys the
            // matching scene cities.
            PopulateRemoved();

            PopulateCities();
            // GetChild may return null when a section is absent; PopulateRoads and PopulateSea
            // return early in that case.
            PopulateRoads(Definition.GetChild("Roads"), true);
            PopulateRoads(Definition.GetChild("Rails"), false);
            PopulateSea(Definition.GetChild("Sea"));

            GetMainControl();

            // Restores the tab last stored under "we_tab", defaulting to 0 (cities).
            SelectTab((byte)UIHistory.Get("we_tab", 0));
            main_panel.TryUpdateSize();
        }

        /// <summary>
        /// Only the cities tab handles input here directly; the other tabs go to UpdateRoads or
        /// UpdateSea, and an unknown Tab does nothing.
        /// </summary>
        public void Update()
        {
            if(Tab == 0)
            {
                // A city is placed only on a fresh click that is not over the UI and not on a
                // hovered object, so clicks on existing items are left alone.
                if(action == "add" && Hotkeys.SelectPressed(true) && !scene.MouseOnUI() && scene.Selection.Hover == null)
                {
                    // The position is taken now and captured by the confirm callback, so the city
                    // lands where the user clicked even if the cursor moves while the dialog is
                    // open.
                    DVector pos = GetPosAvoidWater(CreateNewRoadAction.GetMousePosition(scene));
                    // The name prompt is checked with NameValid, cancelling does nothing, and
                    // confirming calls AddACity with the captured position.
                    ConfirmUI.Get(Localization.GetMods("add_a_city"), "",
                        (string n) => { return NameValid(n); },
                        () => { },
                        (string n) => { AddACity(n, pos); },
                        scene.Engine);
                    return;
                }
            }
            else if(Tab == 1)
            {
                UpdateRoads(true);
            }
            else if(Tab == 2)
            {
                UpdateRoads(false);
            }
            else if(Tab == 3)
            {
                UpdateSea();
            }
        }
        /// <summary>
        /// Minimum distance, in world units, the cursor must travel from the anchor before
        /// UpdateRoads places a free-standing node. With the anchor at a distance of 0.10 the drag
        /// is ignored, and at 0.20 a new node is added.
        /// </summary>
        public const decimal Snap_distance = 0.15m;
        public bool Finished()
        {
            return finished;
        }
        /// <summary>
        /// Idempotent: the first call destroys every editor-created object, closes the panel,
        /// resets the pointer and queues the scene's exit as a task rather than running it inside
        /// this call.
        /// </summary>
        public void Close()
        {
            if (finished)
                return;

            // Removes removed markers and all mod road, rail and sea nodes from the scene before
            // the panel goes.
            DestroyRemoved();

            main_panel.CloseWithAnimation(true);
            main_panel.Mouse_visible = false;

            finished = true;

            PointerControl.Set(PointerControl.PointerType.Default);

            Main.Tasks.Add(scene.ExitModdingScene);
        }

        public void ClearAction()
        {
            action = null;
        }
        /// <summary>
        /// Undoes a pending removal: if a matching CityRemove entry exists, it is dropped and the
        /// city is rebuilt from that entry through CityAdd, and its country revalidates its cities.
        /// The marker is destroyed and forgotten whether or not an entry was found, and the file is
        /// saved.
        /// </summary>
        public void CancelRemove(RemovedCityUser city)
        {
            DefValueArray parent = Definition.GetOrAddChild("CityRemove");
            // Matches on name, location (or the entry's "move" value) and country code, as
            // GetExisting does everywhere.
            DefValueArray same = GetExisting(city.Name, city.Location, city.Country, parent);
            if (same != null)
            {
                parent.Children.Remove(same);

                City city_temp = new City(new CityAdd(same), scene);
                city_temp.GetCountry(scene).ValidateCities(scene);
            }
            city.Destroy(scene);
            removed.Remove(city);
            Save();
        }

        /// <summary>
        /// Asks for confirmation, with the city's name put in place of {name}; the change happens
        /// only in DoRemoveCity when the user confirms.
        /// </summary>
        public void RemoveCity(CityUser city)
        {
            ConfirmUI.Get(Localization.GetMods("remove_a_city_q").Replace("{name}", city.Name), null,
                () => { },
                () => { DoRemoveCity(city); },
                scene.Engine);
        }
        /// <summary>
        /// Matches a live City against definition entries by its original name, location and
        /// country code.
        /// </summary>
        public DefValueArray GetExisting(City city, DefValueArray parent)
        {
            return GetExisting(city.Name.Original, city.Location, city.GetCountry(scene).ISO3166_1, parent);
        }
        /// <summary>
        /// Handles three cases in order: the city was added by this mod (its CityAdd entry is
        /// dropped), it already has a CityRemove entry (the entry and its marker are dropped), or
        /// it is a base city (a new CityRemove entry and marker are created and the city leaves the
        /// scene). Save runs in every case.
        /// </summary>
        private void DoRemoveCity(CityUser city)
        {
            DefValueArray parent = Definition.GetOrAddChild("CityAdd");
            DefValueArray same = GetExisting(city.City, parent);
            if(same != null)
            {
                parent.Children.Remove(same);
                // Only the city being removed fails this predicate; every other city returns true.
                scene.RemoveCities((City c) => { return c != city.City; });
            }
            else
            {
                parent = Definition.GetOrAddChild("CityRemove");
                same = GetExisting(city.City, parent);
                if(same != null)
                {
                    parent.Children.Remove(same);
                    // The scene city is not removed in this branch; only the definition entry and
                    // its marker go.
                    DestroyRemoved(city);
                }
                else
                {
                    // The entry is keyed by the city's original name, so GetOrAddChild reuses any
                    // child that already has that name.
                    parent = parent.GetOrAddChild(city.City.Name.Original);
                    // Locations are written in the "X, Y" text form used for every location in
                    // this file.
                    parent.AddOrReplaceValue(new DefValue("location", $"{city.Location.X}, {city.Location.Y}"));
                    parent.AddOrReplaceValue(new DefValue("country", city.City.GetCountry(scene).ISO3166_1));
                    // bool.ToString writes "True" or "False", whereas AddACity writes lowercase
                    // "false".
                    parent.AddOrReplaceValue(new DefValue("capital", city.City.Capital.ToString()));
                    parent.AddOrReplaceValue(new DefValue("resort", city.City.Resort.ToString()));
                    parent.AddOrReplaceValue(new DefValue("big", city.City.Big.ToString()));
                    parent.AddOrReplaceValue(new DefValue("draw_inverted", city.City.Draw_inverted.ToString()));

                    // The marker is built from the new entry so that CancelRemove can later find
                    // and restore the city.
                    removed.Add(new RemovedCityUser(parent, scene));

                    scene.RemoveCities((City c) => { return c != city.City; });
                }
            }
            Save();
        }

        /// <summary>
        /// road is true for the Roads list and false for Rails. In "add" mode a press picks or
        /// creates an anchor, and holding extends a chain of nodes from it. In "remove" mode
        /// holding deletes the nearest mod node of that kind. Any other action does nothing.
        /// </summary>
        private void UpdateRoads(bool road)
        {
            // This returns before selected is touched, so dragging over the UI pauses the gesture
            // instead of ending it.
            if (scene.MouseOnUI())
                return;

            if (action == "add")
            {
                if(Hotkeys.SelectPressed(true))
                {
                    // create is true here, so a press on empty ground starts a new standalone node
                    // as the anchor.
                    selected = GetRoadDragReference(road, true);
                    return;
                }

                if (Hotkeys.SelectHolding(true) && selected != null)
                {
                    DVector pos = GetPosAvoidWater(CreateNewRoadAction.GetMousePosition(scene));
                    // The distance to the old anchor is measured before GetRoadDragReference
                    // reassigns selected, which is why last keeps the previous anchor.
                    decimal distance = DVector.DistanceSimple(pos, selected.Location);
                    IStaticUser last = selected;
                    // create is false here, so empty space yields null and the Snap_distance check
                    // below decides whether to add a node. A hit on a city can still create a node
                    // at the city.
                    selected = GetRoadDragReference(road, false);
                    // The cursor is still on the anchor, so nothing changes this frame.
                    if (selected == last)
                        return;
                    if(selected != null)
                    {
                        // If either end is a mod node, it gets the connection directly and no new
                        // node is made.
                        if(last is ModRoadUser ref_mod)
                        {
                            ref_mod.Connect(selected.Location, scene, true);
                            PopulateRoads(road);
                            return;
                        } 
                        else if(selected is ModRoadUser sel_mod)
                        {
                            sel_mod.Connect(last.Location, scene, true);
                            PopulateRoads(road);
                            return;
                        }
                        else if(last is RoadUser ru_ref)
                        {
                            // Two base road nodes that are already linked need nothing; the new
                            // reference simply becomes the anchor.
                            if(selected is RoadUser ru_selec)
                            {
                                if(ru_ref.HasConnection(ru_selec))
                                {
                                    return;
                                }
                            }
                        }
                        // Otherwise a new mod node is placed exactly on the hit reference and
                        // linked back to last, so base nodes themselves are never modified.
                        pos = selected.Location;
                    }
                    else
                    {
                        // No reference is under the cursor: the old anchor is kept, and nothing is
                        // added until the cursor is at least Snap_distance away.
                        selected = last;
                        if (distance < Snap_distance)
                            return;
                    }

                    // This temporary definition only seeds the node; PopulateRoads rebuilds the
                    // saved entries from the Roads or Rails list.
                    DefValueArray def = new DefValueArray();
                    def.AddOrReplaceValue(new DefValue("location", $"{pos.X}, {pos.Y}"));
                    def.AddOrReplaceValue(new DefValue("connections", $"{last.Location.X}, {last.Location.Y}"));

                    ModRoadUser road_user = new ModRoadUser(def, road, scene);
                    if(road)
                    {
                        Roads.Add(road_user);
                    }
                    else
                    {
                        Rails.Add(road_user);
                    }
                    // The new node becomes the anchor, so continued dragging lays a chain of
                    // connected nodes.
                    selected = road_user;

                    PopulateRoads(road);
                    return;
                }
                // Reached when the button is neither pressed nor held, which ends any drag.
                selected = null;
                return;
            }
            else if(action == "remove")
            {
                if(Hotkeys.SelectHolding(true))
                {
                    // GetClosestRoad overwrites selected, so it is cleared right away to stop a
                    // stale anchor leaking into a later add gesture.
                    ModRoadUser user = GetClosestRoad(road);
                    selected = null;
                    if (user != null)
                    {
                        if (user.Road == road)
                        {
                            user.Destroy(scene);
                            if (road)
                            {
                                Roads.Remove(user);
                            }
                            else
                            {
                                Rails.Remove(user);
                            }
                            PopulateRoads(road);
                        }
                    }
                    return;
                }
                return;
            }
        }
        /// <summary>
        /// Returns the nearest mod node of the requested kind within 0.05 of the cursor (moved onto
        /// land first), scanning only dynamic users in the chunks around it. It leaves the result
        /// in selected as a side effect.
        /// </summary>
        private ModRoadUser GetClosestRoad(bool road)
        {
            DVector pos = GetPosAvoidWater(CreateNewRoadAction.GetMousePosition(scene));

            GrowArrayRead<Chunk> checking = scene.Chunks.GetRangeToCheck(pos);
            decimal distance = decimal.MaxValue;
            selected = null;
            for (int i = 0; i < checking.Count; i++)
            {
                if (checking[i].Users != null)
                {
                    for (int j = 0; j < checking[i].Users.Count; j++)
                    {
                        IUser u = checking[i].Users[j];
                        decimal d = DVector.DistanceSimple(pos, u.Location);
                        // Candidates at an equal distance replace the current best, so the last
                        // one scanned wins a tie.
                        if (d > distance)
                            continue;
                        if (d > 0.05m)
                            continue;
                        if (u is ModRoadUser road_user)
                        {
                            if(road_user.Road == road)
                            {
                                distance = d;
                                selected = u;
                            }    
                        }
                    }
                }
            }
            return selected as ModRoadUser;
        }
        /// <summary>
        /// Picks the best reference within 0.75 of the land-adjusted cursor among cities, mod nodes
        /// of the same kind and base RoadUsers of the same kind. A city resolves to its own road or
        /// rail node or to a new mod node on it, and empty space gives a new free node only when
        /// create is true. Every node it creates is saved at once through PopulateRoads.
        /// </summary>
        private IStaticUser GetRoadDragReference(bool road, bool create)
        {
            DVector pos = GetPosAvoidWater(CreateNewRoadAction.GetMousePosition(scene));

            GrowArrayRead<Chunk> checking = scene.Chunks.GetRangeToCheck(pos);
            decimal distance = decimal.MaxValue;
            selected = null;
            for (int i = 0; i < checking.Count; i++)
            {
                if (checking[i].Users != null)
                {
                    for (int j = 0; j < checking[i].Users.Count; j++)
                    {
                        IUser u = checking[i].Users[j];
                        decimal d = DVector.DistanceSimple(pos, u.Location);
                        // Mod nodes get a 0.01 bonus so they beat base nodes and cities at a
                        // similar distance: a city at 0.300 loses to a mod node at 0.305, which
                        // scores 0.295.
                        if (u is ModRoadUser)
                            d -= 0.01m;
                        // distance is shared across both loops and all chunks, so the result is
                        // the overall nearest, not the nearest per chunk.
                        if (d > distance)
                            continue;
                        if (d > 0.75m)
                            continue;
                        // Any city in range qualifies, whatever the road or rail kind being drawn.
                        if(u is CityUser)
                        {
                            distance = d;
                            selected = u;
                            continue;
                        }
                        if (u is ModRoadUser road_user)
                        {
                            if (road_user.Road == road)
                            {
                                distance = d;
                                selected = u;

                                continue;
                            }
                        }
                    }
                }

                if(checking[i].Static_users != null)
                {
                    for(int j = 0; j < checking[i].Static_users.Count; j++)
                    {
                        IStaticUser u = checking[i].Static_users[j];
                        decimal d = DVector.DistanceSimple(pos, u.Location);
                        if (d > distance)
                            continue;
                        if (d > 0.75m)
                            continue;
                        // Static users need no bias, and only base road users of the matching kind
                        // count.
                        if (u is RoadUser road_user)
                        {
                            if (road_user.Road == road)
                            {
                                distance = d;
                                selected = u;
                            }
                        }
                    }
                }
            }

            // A city counts as a reference through the node attached to it; a new mod node at its
            // location is created only when the city has none of this kind.
            if(selected is CityUser city)
            {
                if(road)
                {
                    if (city.Road != null)
                        return city.Road;
                }
                else
                {
                    if (city.Rail != null)
                        return city.Rail;
                }

                // The node on the city starts with no connections; the caller links it to the
                // anchor.
                DefValueArray def = new DefValueArray();
                def.AddOrReplaceValue(new DefValue("location", $"{city.Location.X}, {city.Location.Y}"));

                ModRoadUser road_user = new ModRoadUser(def, road, scene);
                if (road)
                {
                    Roads.Add(road_user);
                }
                else
                {
                    Rails.Add(road_user);
                }

                PopulateRoads(road);
                return road_user;
            }
            if(selected != null)
            {
                return selected;
            }
            // No reference was found: with create false the caller handles empty space itself.
            if(!create)
            {
                return null;
            }

            DefValueArray def2 = new DefValueArray();
            def2.AddOrReplaceValue(new DefValue("location", $"{pos.X}, {pos.Y}"));

            ModRoadUser road_user2 = new ModRoadUser(def2, road, scene);
            if (road)
            {
                Roads.Add(road_user2);
            }
            else
            {
                Rails.Add(road_user2);
            }

            PopulateRoads(road);
            return road_user2;
        }
        /// <summary>
        /// Returns point sampleIndex of samplesCount spread over a unit disk from the centre
        /// outward: the radius grows as sqrt(i+0.5)/sqrt(n) and the angle by a fixed step per index
        /// plus Offset. For n=32, i=0 gives radius of about 0.125 and i=31 gives about 0.992.
        /// </summary>
        private DVector Vogel(decimal sampleIndex, decimal samplesCount, decimal Offset)
        {
            decimal radius = (decimal)Math.Sqrt((double)sampleIndex + 0.5) / (decimal)Math.Sqrt((double)samplesCount);
            double angle = (double)sampleIndex * 2.399963140487671 + (double)Offset;
            return radius * new DVector((decimal)Math.Sin(angle), (decimal)Math.Cos(angle));
        }
        /// <summary>
        /// If the cursor's cell has a country value of 0, up to 32 spiral points within radius
        /// 0.075 (0.15/2) are tried from nearest to farthest, and the first with a nonzero country
        /// is returned. If none has one, the original position is kept.
        /// </summary>
        private DVector GetPosAvoidWater(DVector pos)
        {
            if (GameScene.World_grid.GetCountry(pos) > 0)
                return pos;
            for(int i = 0; i < 32; i++)
            {
                // Index 0 lands about 0.0094 from the cursor (0.125 × 0.075), so points close to
                // the cursor are preferred.
                DVector loc = Vogel(i, 32, 0) * 0.15m / 2;
                loc += pos;
                if (GameScene.World_grid.GetCountry(loc) > 0)
                    return loc;
            }
            return pos;
        }
        /// <summary>
        /// The reverse of GetPosAvoidWater: it looks for a cell with country value 0 within the
        /// tighter radius 0.015 (0.15/10) and otherwise keeps the original position.
        /// </summary>
        private DVector GetPosSnapWater(DVector pos)
        {
            if (GameScene.World_grid.GetCountry(pos) == 0)
                return pos;
            for (int i = 0; i < 32; i++)
            {
                DVector loc = Vogel(i, 32, 0) * 0.15m / 10;
                loc += pos;
                if (GameScene.World_grid.GetCountry(loc) == 0)
                    return loc;
            }
            return pos;
        }
        /// <summary>
        /// Rewrites the Roads or Rails section from scratch, one child per node named by its list
        /// index, then saves. Connections are stored as coordinates rather than indices, so
        /// removing a node from the list does not shift other nodes' references.
        /// </summary>
        private void PopulateRoads(bool road)
        {
            DefValueArray parent = Definition.GetOrAddChild(road ? "Roads" : "Rails");
            parent.Children.Clear();
            // A single builder is reused across all nodes; GetConnections clears it on each call.
            StringBuilder builder = new StringBuilder();
            if(road)
            {
                for(int i = 0; i < Roads.Count; i++)
                {
                    DefValueArray road_def = new DefValueArray(Definition.File, 0, i.ToString(), parent);

                    road_def.AddOrReplaceValue(new DefValue("location", $"{Roads[i].Location.X}, {Roads[i].Location.Y}"));
                    // Nodes with no connections get no "connections" key at all.
                    if(Roads[i].Connections.Count > 0)
                        road_def.AddOrReplaceValue(new DefValue("connections", GetConnections(Roads[i], builder)));

                    parent.Children.Add(road_def);
                }
            }
            else
            {
                for (int i = 0; i < Rails.Count; i++)
                {
                    DefValueArray road_def = new DefValueArray(Definition.File, 0, i.ToString(), parent);

                    road_def.AddOrReplaceValue(new DefValue("location", $"{Rails[i].Location.X}, {Rails[i].Location.Y}"));
                    if (Rails[i].Connections.Count > 0)
                        road_def.AddOrReplaceValue(new DefValue("connections", GetConnections(Rails[i], builder)));

                    parent.Children.Add(road_def);
                }
            }
            Save();
        }
        /// <summary>
        /// Writes the connection locations as one flat list, with ", " between and within pairs:
        /// two links give "x1, y1, x2, y2". Callers only use it when there is at least one
        /// connection.
        /// </summary>
        private string GetConnections(ModRoadUser road, StringBuilder builder)
        {
            builder.Clear();
            for(int i = 0; i < road.Connections.Count; i++)
            {
                if(i < road.Connections.Count - 1)
                {
                    builder.Append($"{road.Connections[i].Location.X}, {road.Connections[i].Location.Y}, ");
                }
                else
                {
                    builder.Append($"{road.Connections[i].Location.X}, {road.Connections[i].Location.Y}");
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Rewrites the Sea section the same way as PopulateRoads, adding each node's size, then
        /// saves.
        /// </summary>
        private void PopulateSea()
        {
            DefValueArray parent = Definition.GetOrAddChild("Sea");
            parent.Children.Clear();
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < Sea.Count; i++)
            {
                DefValueArray road_def = new DefValueArray(Definition.File, 0, i.ToString(), parent);

                road_def.AddOrReplaceValue(new DefValue("location", $"{Sea[i].Location.X}, {Sea[i].Location.Y}"));
                road_def.AddOrReplaceValue(new DefValue("size", $"{Sea[i].Size}"));
                if (Sea[i].Connections.Count > 0)
                    road_def.AddOrReplaceValue(new DefValue("connections", GetConnections(Sea[i], builder)));

                parent.Children.Add(road_def);
            }
            Save();
        }
        /// <summary>
        /// Same format as the road overload, for sea node connections.
        /// </summary>
        private string GetConnections(ModSeaUser road, StringBuilder builder)
        {
            builder.Clear();
            for (int i = 0; i < road.Connections.Count; i++)
            {
                if (i < road.Connections.Count - 1)
                {
                    builder.Append($"{road.Connections[i].Location.X}, {road.Connections[i].Location.Y}, ");
                }
                else
                {
                    builder.Append($"{road.Connections[i].Location.X}, {road.Connections[i].Location.Y}");
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// In "add" mode a press creates a dragged node, holding moves and sizes it, and releasing
        /// merges it into a node under the cursor. In "remove" mode holding deletes the nearest mod
        /// sea node. With no action, a press grabs an existing mod sea node, and holding moves and
        /// resizes it.
        /// </summary>
        private void UpdateSea()
        {
            if(scene.MouseOnUI())
            {
                return;
            }
            if (action == "add")
            {
                if (Hotkeys.SelectPressed(true))
                {
                    selected = GetSeaDragReference();
                    return;
                }
                // This runs on every frame after the press while a mod sea node is anchored, both
                // while held and on the first frame after release.
                if (selected is ModSeaUser selected_sea)
                {
                    // The dragged node leaves the chunk index first so that the nearest-node
                    // lookups below cannot find the node itself.
                    scene.Chunks.RemoveUser(selected_sea);
                    DVector pos = GetPosSnapWater(CreateNewRoadAction.GetMousePosition(scene));
                    if (Hotkeys.SelectHolding(true))
                    {
                        // Snap priority while holding: an existing mod sea node, then a base sea
                        // node within 0.05, then a city within 0.05; otherwise the position
                        // snapped to water is used.
                        ModSeaUser sea_user = GetClosestSea();
                        if(sea_user != null)
                        {
                            pos = sea_user.Location;
                        }
                        else
                        {
                            SeaNodeUser sea_node = scene.Chunks.GetClosestStatic<SeaNodeUser>(pos, 0.05m);
                            if (sea_node != null)
                            {
                                pos = sea_node.Location;
                            }
                            else
                            {
                                CityUser city = scene.Chunks.GetClosest<CityUser>(pos, 0.05m);
                                if (city != null)
                                {
                                    pos = city.Location;
                                }
                            }
                        }

                        selected_sea.Move(pos, null);
                        // The node is put back into the chunk index after moving, undoing the
                        // removal above.
                        scene.Chunks.AddUser(selected_sea);

                        // Size changes only when no city is near the node. The step is 10% of the
                        // size but at least 0.01: 0.05 grows to 0.06, and 0.3 grows to 0.33.
                        if (scene.Chunks.GetClosest<CityUser>(selected_sea.Location) == null)
                        {
                            if (scene.Engine.Mouse.scroll_wheel > 0)
                            {
                                selected_sea.ChangeSize(selected_sea.Size + Math.Max(selected_sea.Size / 10, 0.01f));
                            }
                            else if (scene.Engine.Mouse.scroll_wheel < 0)
                            {
                                // Shrinking stops once size is 0.01 or less: 0.015 shrinks by 0.01
                                // to 0.005, and then no further.
                                if (selected_sea.Size > 0.01f)
                                    selected_sea.ChangeSize(selected_sea.Size - Math.Max(selected_sea.Size / 10, 0.01f));
                            }
                        }
                    }
                    else
                    {
                        // Release over a mod sea node merges into it: each of the dragged node's
                        // connections is re-made on that node, and the dragged node is deleted.
                        ModSeaUser sea_user = GetClosestSea();
                        if (sea_user != null)
                        {
                            for (int i = 0; i < selected_sea.Connections.Count; i++)
                            {
                                sea_user.Connect(selected_sea.Connections[i].Location, scene, true);
                            }
                            selected_sea.Destroy(scene);
                            Sea.Remove(selected_sea);
                        }
                        else
                        {
                            SeaNodeUser sea_node = scene.Chunks.GetClosestStatic<SeaNodeUser>(pos, 0.05m);
                            // Release on a base sea node is handled only when the dragged node has
                            // exactly one link; otherwise the dragged node simply stays where it
                            // is.
                            if (sea_node != null && selected_sea.Connections.Count == 1)
                            {
                                // The dragged node is dropped, and its mod partner links straight
                                // to the base node.
                                if (selected_sea.Connections[0] is ModSeaUser ref_mod)
                                {
                                    selected_sea.Destroy(scene);
                                    ref_mod.Connect(sea_node.Location, scene, true);
                                    Sea.Remove(selected_sea);
                                }
                                else if (selected_sea.Connections[0] is SeaNodeUser ref_sea)
                                {
                                    // Both ends are base sea nodes that are already linked, so the
                                    // dragged node adds nothing and is deleted.
                                    if (ref_sea.HasConnection(sea_node))
                                    {
                                        selected_sea.Destroy(scene);
                                        Sea.Remove(selected_sea);
                                    }
                                    else
                                    {
                                        scene.Chunks.AddUser(selected_sea);
                                    }
                                }
                                else
                                {
                                    scene.Chunks.AddUser(selected_sea);
                                }
                            }
                            else
                            {
                                scene.Chunks.AddUser(selected_sea);
                            }
                        }
                        
                        // The drag ends on release whatever the outcome.
                        selected = null;
                    }
                    // This runs on each frame of a drag, so the Sea section and the file are
                    // rewritten every frame while dragging.
                    PopulateSea();
                    return;
                }
                selected = null;
                return;
            }
            else if (action == "remove")
            {
                if (Hotkeys.SelectHolding(true))
                {
                    // GetClosestSea uses the raw cursor, not a position snapped to water, with a
                    // 0.05 radius.
                    ModSeaUser sea_user = GetClosestSea();
                    selected = null;
                    if (sea_user != null)
                    {
                        sea_user.Destroy(scene);
                        Sea.Remove(sea_user);
                        PopulateSea();
                        return;
                    }
                    return;
                }
                return;
            }
            else if (action == null)
            {
                if (Hotkeys.SelectPressed(true))
                {
                    // With no tool active, a press grabs the nearest mod sea node within 0.05, or
                    // nothing.
                    selected = GetClosestSea();
                    return;
                }
                if (Hotkeys.SelectHolding(true))
                {
                    // A node near a city cannot be moved or resized in this mode, and the grab is
                    // released.
                    if (selected is ModSeaUser selected_sea && scene.Chunks.GetClosest<CityUser>(selected_sea.Location) == null)
                    {
                        DVector pos = GetPosSnapWater(CreateNewRoadAction.GetMousePosition(scene));
                        // Unlike the add branch, this code does not manage chunk membership here;
                        // Move receives the scene instead of null.
                        selected_sea.Move(pos, scene);

                        if (scene.Engine.Mouse.scroll_wheel > 0)
                        {
                            selected_sea.ChangeSize(selected_sea.Size + Math.Max(selected_sea.Size / 10, 0.01f));
                        }
                        else if (scene.Engine.Mouse.scroll_wheel < 0)
                        {
                            if (selected_sea.Size > 0.01f)
                                selected_sea.ChangeSize(selected_sea.Size - Math.Max(selected_sea.Size / 10, 0.01f));
                        }
                        return;
                    }
                    selected = null;
                    return;
                }
                selected = null;
            }
        }
        /// <summary>
        /// Picks the nearest city, mod sea node or base SeaNodeUser within 0.75 of the cursor
        /// snapped to water. It then always creates a new 0.02-sized mod sea node to drag, saves,
        /// and returns it.
        /// </summary>
        private ModSeaUser GetSeaDragReference()
        {
            DVector pos = GetPosSnapWater(CreateNewRoadAction.GetMousePosition(scene));
            GrowArrayRead<Chunk> checking = scene.Chunks.GetRangeToCheck(pos);
            decimal distance = decimal.MaxValue;
            selected = null;
            for (int i = 0; i < checking.Count; i++)
            {
                if (checking[i].Users != null)
                {
                    for (int j = 0; j < checking[i].Users.Count; j++)
                    {
                        IUser u = checking[i].Users[j];
                        decimal d = DVector.DistanceSimple(pos, u.Location);
                        // Mod sea nodes get a 0.01 bonus and other dynamic users, cities included,
                        // a 0.01 penalty: a city at 0.20 scores 0.21 and loses to a mod node at
                        // 0.215, which scores 0.205.
                        if (u is ModSeaUser)
                            d -= 0.01m;
                        else
                            d += 0.01m;
                        if (d > distance)
                            continue;
                        if (d > 0.75m)
                            continue;
                        if (u is CityUser)
                        {
                            distance = d;
                            selected = u;
                            continue;
                        }
                        if (u is ModSeaUser sea_user)
                        {
                            distance = d;
                            selected = u;
                            continue;
                        }
                    }
                }
                if (checking[i].Static_users != null)
                {
                    for (int j = 0; j < checking[i].Static_users.Count; j++)
                    {
                        // Only base sea nodes are considered among static users, with no bias.
                        if (checking[i].Static_users[j] is SeaNodeUser)
                        {
                            IStaticUser u = checking[i].Static_users[j];
                            decimal d = DVector.DistanceSimple(pos, u.Location);
                            if (d > distance)
                                continue;
                            if (d > 0.75m)
                                continue;
                            distance = d;
                            selected = u;
                            continue;
                        }
                    }
                }
            }

            // A city gets two linked nodes on its location: the first stays on the city and the
            // second is returned as the drag handle, so dragging draws a link out of the city.
            // Both are built from the same definition instance.
            if(selected is CityUser city)
            {
                DefValueArray def = new DefValueArray();
                def.AddOrReplaceValue(new DefValue("location", $"{city.Location.X}, {city.Location.Y}"));
                def.AddOrReplaceValue(new DefValue("size", $"0.02"));

                ModSeaUser sea_user = new ModSeaUser(def, scene);
                Sea.Add(sea_user);

                ModSeaUser sea_user2 = new ModSeaUser(def, scene);

                sea_user2.Connections.AddSingle(sea_user);
                sea_user.Connections.AddSingle(sea_user2);

                Sea.Add(sea_user2);
                
                selected = sea_user2;
            }
            else if(selected is SeaNodeUser sea)
            {
                DefValueArray def = new DefValueArray();
                def.AddOrReplaceValue(new DefValue("location", $"{pos.X}, {pos.Y}"));
                def.AddOrReplaceValue(new DefValue("size", $"0.02"));

                ModSeaUser sea_user = new ModSeaUser(def, scene);
                sea_user.Connections.AddSingle(sea);
                Sea.Add(sea_user);

                selected = sea_user;
            }
            else if(selected is ModSeaUser mod)
            {
                DefValueArray def = new DefValueArray();
                def.AddOrReplaceValue(new DefValue("location", $"{pos.X}, {pos.Y}"));
                def.AddOrReplaceValue(new DefValue("size", $"0.02"));

                ModSeaUser sea_user = new ModSeaUser(def, scene);
                sea_user.Connections.AddSingle(mod);
                mod.Connections.AddSingle(sea_user);
                Sea.Add(sea_user);

                selected = sea_user;
            }
            else
            {
                DefValueArray def = new DefValueArray();
                def.AddOrReplaceValue(new DefValue("location", $"{pos.X}, {pos.Y}"));
                def.AddOrReplaceValue(new DefValue("size", $"0.02"));

                ModSeaUser sea_user = new ModSeaUser(def, scene);
                Sea.Add(sea_user);
                selected = sea_user;
            }
            PopulateSea();
            return selected as ModSeaUser;
        }

        /// <summary>
        /// Nearest mod sea node within 0.05 of the unadjusted cursor, or null.
        /// </summary>
        private ModSeaUser GetClosestSea()
        {
            DVector pos = CreateNewRoadAction.GetMousePosition(scene);
            return scene.Chunks.GetClosest<ModSeaUser>(pos, 0.05m);
        }

        /// <summary>
        /// NameValid is checked again because the dialog callback runs later. The city is written
        /// as a CityAdd entry keyed by its name with all flags false, then built through CityAdd so
        /// its country can revalidate its cities, and the file is saved.
        /// </summary>
        private void AddACity(string name, DVector location)
        {
            if (!NameValid(name))
                return;

            scene.GetCursorCountry(true);
            // A cursor country of 255 means no country was found, and country 0 is used instead.
            Country country = scene.Countries[scene.Cursor_country != 255 ? scene.Cursor_country : 0];
            string country_id = country.ISO3166_1;

            DefValueArray parent = Definition.GetOrAddChild("CityAdd");
            DefValueArray def = parent.GetOrAddChild(name);

            def.AddOrReplaceValue(new DefValue("location", $"{location.X}, {location.Y}"));
            def.AddOrReplaceValue(new DefValue("country", country_id));
            def.AddOrReplaceValue(new DefValue("capital", "false"));
            def.AddOrReplaceValue(new DefValue("resort", "false"));
            def.AddOrReplaceValue(new DefValue("big", "false"));
            def.AddOrReplaceValue(new DefValue("draw_inverted", "false"));

            City city = new City(new CityAdd(def), scene);
            city.GetCountry(scene).ValidateCities(scene);

            Save();
        }
        /// <summary>
        /// A name needs at least two characters after trimming: " a " is rejected and "Ab" is
        /// accepted. It must also differ exactly, untrimmed, from every CityAdd entry name, so "Ab
        /// " and "Ab" count as different. Base cities are not checked.
        /// </summary>
        private bool NameValid(string name)
        {
            if (name.Trim().Length <= 1)
                return false;

            DefValueArray parent = Definition.GetOrAddChild("CityAdd");
            for (int i = 0; i < parent.Children.Count; i++)
            {
                if (parent.Children[i].Name == name)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Serialises the whole parent tree, not just Definition, to its file, then regenerates its
        /// variables from the header. Every edit path ends here, so each change rewrites the file.
        /// </summary>
        public void Save()
        {
            DefValueArray main = Definition.Parent;

            DefValueWriter writer = new DefValueWriter();
            writer.Write(main);

            writer.Save(main.File);
            main.GenerateVariables(Header.GetVariables().Variables);
        }

        /// <summary>
        /// Returns the first child with exactly this name whose "location" or "move" equals the
        /// location and whose "country" equals the code. A missing key reads as DVector.Zero or "",
        /// so a query at the zero location matches an entry with no location.
        /// </summary>
        private DefValueArray GetExisting(string name, DVector location, string country, DefValueArray parent)
        {
            for (int i = 0; i < parent.Children.Count; i++)
            {
                if (parent.Children[i].Name == name)
                {
                    if (parent.Children[i].GetDVector("location", DVector.Zero) == location ||
                    parent.Children[i].GetDVector("move", DVector.Zero) == location)
                    {
                        if (parent.Children[i].GetString("country", "") == country)
                        {
                            return parent.Children[i];
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Destroys and forgets the first marker matching the city's original name, location and
        /// country. RemoveAt inside the loop is followed by an immediate return, so indices never
        /// shift mid-scan.
        /// </summary>
        private void DestroyRemoved(CityUser city)
        {
            for (int i = 0; i < removed.Count; i++)
            {
                if (removed[i].Name != city.City.Name.Original)
                    continue;

                if (removed[i].Location != city.Location ||
                    removed[i].Country != city.City.GetCountry(scene).ISO3166_1)
                    continue;

                removed[i].Destroy(scene);
                removed.RemoveAt(i);
                return;
            }
        }
        /// <summary>
        /// Rebuilds the marker list from scratch; GetOrAddChild creates an empty CityRemove section
        /// when it is missing, so the loop may run zero times.
        /// </summary>
        private void PopulateRemoved()
        {
            removed = new GrowArray<RemovedCityUser>(8);
            DefValueArray parent = Definition.GetOrAddChild("CityRemove");
            for(int i = 0; i < parent.Children.Count; i++)
            {
                removed.Add(new RemovedCityUser(parent.Children[i], scene));
            }
        }
        /// <summary>
        /// Applies the definition to the scene in four passes: destroy cities named in CityRemove,
        /// compact and renumber scene.Cities, create missing CityAdd cities, and apply CityEdit
        /// entries. Countries revalidate their cities only if an addition or edit happened.
        /// </summary>
        private void PopulateCities()
        {
            bool change = false;

            // City removal
            DefValueArray parent = Definition.GetOrAddChild("CityRemove");
            for (int i = 0; i < parent.Children.Count; i++)
            {
                CityFind find = new CityFind(parent.Children[i]);
                City city_temp = find.Get(scene);
                if (city_temp != null)
                {
                    city_temp.Destroy(scene);
                }
            }

            // City things
            GrowArray<City> cities = new GrowArray<City>(8);
            // Cities whose id is ushort.MaxValue are destroyed and dropped, and the rest get
            // consecutive ids in their current order: ids [5, MaxValue, 7] become [0, 1].
            for (int i = 0; i < scene.Cities.Count; i++)
            {
                if (scene.Cities[i].City_id != ushort.MaxValue)
                {
                    scene.Cities[i].OverrideID((ushort)cities.Count);
                    cities.Add(scene.Cities[i]);
                }
                else
                {
                    scene.Cities[i].Destroy(scene);
                }
            }
            // The list is replaced in one step so that the renumbered ids match positions in
            // scene.Cities.
            scene.Cities.Clear();
            scene.Cities.Add(cities);

            // City addition
            parent = Definition.GetOrAddChild("CityAdd");
            for (int i = 0; i < parent.Children.Count; i++)
            {
                CityAdd add = new CityAdd(parent.Children[i]);
                // An entry that already matches a city in the scene is skipped, and the
                // remaining entries are still processed.
                if (add.Get(scene) != null)
                {
                    continue;
                }
                new City(add, scene);
                change = true;
            }

            // City editing
            parent = Definition.GetOrAddChild("CityEdit");
            for (int i = 0; i < parent.Children.Count; i++)
            {
                CityEdit edit = new CityEdit(parent.Children[i]);
                // Edit entries that match no city are skipped silently and do not set change.
                City found = edit.Get(scene);
                if (found != null)
                {
                    found.Edit(edit, scene);
                    change = true;
                }
            }

            // Finalize
            if(change)
            {
                for (int i = 0; i < scene.Countries.Length; i++)
                {
                    scene.Countries[i].ValidateCities(scene);
                }
            }
        }
        /// <summary>
        /// Loads saved road or rail nodes in definition order; a missing or empty section adds
        /// nothing.
        /// </summary>
        private void PopulateRoads(DefValueArray definition, bool road)
        {
            if (definition == null || definition.Children.Count == 0)
                return;
            if (road)
            {
                for (int i = 0; i < definition.Children.Count; i++)
                {
                    Roads.Add(new ModRoadUser(definition.Children[i], road, scene));
                }
            }
            else
            {
                for (int i = 0; i < definition.Children.Count; i++)
                {
                    Rails.Add(new ModRoadUser(definition.Children[i], road, scene));
                }
            }
        }
        /// <summary>
        /// Loads saved sea nodes in definition order; a missing or empty section adds nothing.
        /// </summary>
        private void PopulateSea(DefValueArray definition)
        {
            if (definition == null || definition.Children.Count == 0)
                return;
            for (int i = 0; i < definition.Children.Count; i++)
            {
                Sea.Add(new ModSeaUser(definition.Children[i], scene));
            }
        }
        /// <summary>
        /// Tears down every object this editor owns in the scene and empties each list; only Close
        /// calls it.
        /// </summary>
        private void DestroyRemoved()
        {
            for (int i = 0; i < removed.Count; i++)
            {
                removed[i].Destroy(scene);
            }
            removed.Clear();
            for (int i = 0; i < Roads.Count; i++)
            {
                Roads[i].Destroy(scene);
            }
            Roads.Clear();
            for(int i = 0; i < Rails.Count; i++)
            {
                Rails[i].Destroy(scene);
            }
            Rails.Clear();
            for(int i = 0; i < Sea.Count; i++)
            {
                Sea[i].Destroy(scene);
            }
            Sea.Clear();
        }

        /// <summary>
        /// Builds a 1000 by 200 panel centred at the bottom of the screen, with a title and close
        /// button row, a tab row and a content area, and adds it to the scene UI. Opening fades it
        /// in and slides it up by Margin_content, and closing fades it out back to its starting
        /// place.
        /// </summary>
        private void GetMainControl()
        {
            main_panel = new Panel(new ContentRectangle(0, 200, 1000, 200, 1), MainData.Panel_general_back);

            main_panel.horizontal_alignment = HorizontalAlignment.Center;
            main_panel.vertical_alignment = VerticalAlignment.Bottom;

            main_panel.use_multi_texture = true;
            main_panel.Effect = MainData.Shader_overlay_with_back.Effect;

            Animation anim = AnimationPresets.Opacity(1, 0.2f);
            anim.Add(AnimationPresets.Location(new Vector2(0, -MainData.Margin_content), 0.2f));
            main_panel.SetAnimation(anim);


            anim = AnimationPresets.Opacity(0, 0.2f);
            // Location_local is captured now, so the close animation returns the panel to the
            // place it had when it was built.
            anim.Add(AnimationPresets.Location(main_panel.Location_local, 0.2f));
            main_panel.SetCloseAnimation(anim);

            // One column and five rows: rows 0 to 3 are fixed heights (title row, gap, tab row,
            // gap), and row 4 takes the remaining weight.
            Grid pl = new Grid(ContentRectangle.Stretched, 1, 5, SizeType.Weight);
            pl.Margin_local = new FloatSpace(MainData.Margin_content_items);

            pl.SetRow(0, SizeType.Pixels, MainData.Size_button);
            pl.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
            pl.SetRow(2, SizeType.Pixels, MainData.Size_button);
            pl.SetRow(3, SizeType.Pixels, MainData.Margin_content_items);

            main_panel.TransferContent(pl);

            // Title
            Label label_title = LabelPresets.GetBold(Localization.GetMods("edit_world"), scene.Engine);
            label_title.Margin_local = new FloatSpace(MainData.Margin_content);
            pl.Transfer(label_title, 0, 0);

            // Close
            ButtonItem close = ButtonPresets.IconClose(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button, 1), MainData.Icon_close, scene.Engine);
            close.Control.horizontal_alignment = HorizontalAlignment.Right;
            // The close button shares row 0 with the title and is pushed to the right by its
            // alignment.
            pl.Transfer(close.Control, 0, 0);
            GeneralTooltips.AttachCloseRight(close.Control, scene.Engine);
            close.Control.OnButtonPress += Close;
            // Background
            Panel panel_background = new Panel(ContentRectangle.Stretched, MainData.Panel_general);
            panel_background.use_multi_texture = true;
            // The background and the content collection are both placed in row 4, so the content
            // is drawn over the background panel.
            pl.Transfer(panel_background, 0, 4);

            // Content
            content = new ControlCollection(ContentRectangle.Stretched);
            pl.Transfer(content, 0, 4);

            // Tabs
            pl.Transfer(GetTabs(), 0, 2);

            scene.UI.AddControl(main_panel);
            // Pressing the UI close hotkey over the panel clears the scene's override action.
            main_panel.OnMouseActionPress += () =>
            {
                if (Hotkeys.UIClosePressed())
                {
                    scene.SetOverrideAction(null);
                }
            };
        }
        
        /// <summary>
        /// Seven columns: the four tab buttons go in columns 0, 2, 4 and 6, with fixed-width gaps
        /// in columns 1, 3 and 5.
        /// </summary>
        private IControl GetTabs()
        {
            Grid des = new Grid(ContentRectangle.Stretched, 7, 1, SizeType.Weight);

            des.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
            des.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
            des.SetColumn(5, SizeType.Pixels, MainData.Margin_content_items);

            // The array is allocated before the buttons are created because GetTabButton stores
            // each button at its id.
            tabs = new Button[4];


            des.Transfer(GetTabButton(Localization.GetCity("cities"), 0), 0, 0);
            des.Transfer(GetTabButton(Localization.GetInfrastructure("roads"), 1), 2, 0);
            des.Transfer(GetTabButton(Localization.GetGeneral("railroads"), 2), 4, 0);
            des.Transfer(GetTabButton(Localization.GetWorld("sea"), 3), 6, 0);

            return des;
        }
        /// <summary>
        /// Each button captures its own id, so pressing it always selects that tab.
        /// </summary>
        private Button GetTabButton(string name, byte id)
        {
            Button b = ButtonPresets.TextBlack(ContentRectangle.Stretched, name, scene.Engine).Control;
            tabs[id] = b;
            b.OnButtonPress += () =>
            {
                SelectTab(id);
            };
            return b;
        }
        /// <summary>
        /// Stores the tab for the next session, disables only the active tab's button, resets the
        /// action and rebuilds the content. Any id above 2 shows the sea buttons; selected is left
        /// unchanged.
        /// </summary>
        private void SelectTab(byte id)
        {
            UIHistory.Add("we_tab", id);
            for (int i = 0; i < tabs.Length; i++)
            {
                tabs[i].Enabled = i != id;
            }
            Tab = id;
            content.Clear();
            action = null;
            if (id == 0)
            {
                PopulateCityContent();
            }
            else if (id == 1)
            {
                PopulateRoadContent();
            }
            else if (id == 2)
            {
                PopulateRailContent();
            }
            else
            {
                PopulateSeaContent();
            }
        }
        /// <summary>
        /// Two buttons with a fixed gap between them. Each is disabled while its own action is
        /// active, refreshed on every update, and pressing one sets that action.
        /// </summary>
        private void PopulateCityContent()
        {
            Grid des = new(ContentRectangle.Stretched, 3, 1, SizeType.Weight);

            des.Margin_local = new FloatSpace(MainData.Margin_content_items);

            des.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);

            content.Transfer(des);


            Button _add = ButtonPresets.TextGreen(ContentRectangle.Stretched, Localization.GetMods("add_a_city"), scene.Engine).Control;
            _add.OnUpdate += () =>
            {
                _add.Enabled = action != "add";
            };
            des.Transfer(_add, 0, 0);


            Button _remove = ButtonPresets.TextClose(ContentRectangle.Stretched, Localization.GetMods("remove_a_city"), scene.Engine).Control;
            _remove.OnUpdate += () =>
            {
                _remove.Enabled = action != "remove";
            };
            des.Transfer(_remove, 2, 0);

            _add.OnButtonPress += () =>
            {
                action = "add";
            };
            _remove.OnButtonPress += () =>
            {
                action = "remove";
            };
        }    
        /// <summary>
        /// Same layout as the city buttons; the actions chosen here are read by UpdateRoads(true).
        /// </summary>
        private void PopulateRoadContent()
        {
            Grid des = new(ContentRectangle.Stretched, 3, 1, SizeType.Weight);

            des.Margin_local = new FloatSpace(MainData.Margin_content_items);

            des.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);

            content.Transfer(des);


            Button _add = ButtonPresets.TextGreen(ContentRectangle.Stretched, Localization.GetMods("draw_road_nodes"), scene.Engine).Control;
            _add.OnUpdate += () =>
            {
                _add.Enabled = action != "add";
            };
            des.Transfer(_add, 0, 0);


            Button _remove = ButtonPresets.TextClose(ContentRectangle.Stretched, Localization.GetMods("remove_road_nodes"), scene.Engine).Control;
            _remove.OnUpdate += () =>
            {
                _remove.Enabled = action != "remove";
            };
            des.Transfer(_remove, 2, 0);

            _add.OnButtonPress += () =>
            {
                action = "add";
            };
            _remove.OnButtonPress += () =>
            {
                action = "remove";
            };
        }  
        /// <summary>
        /// Same layout; the actions chosen here are read by UpdateRoads(false) for rails.
        /// </summary>
        private void PopulateRailContent()
        {
            Grid des = new(ContentRectangle.Stretched, 3, 1, SizeType.Weight);

            des.Margin_local = new FloatSpace(MainData.Margin_content_items);

            des.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);

            content.Transfer(des);


            Button _add = ButtonPresets.TextGreen(ContentRectangle.Stretched, Localization.GetMods("draw_rail_nodes"), scene.Engine).Control;
            _add.OnUpdate += () =>
            {
                _add.Enabled = action != "add";
            };
            des.Transfer(_add, 0, 0);


            Button _remove = ButtonPresets.TextClose(ContentRectangle.Stretched, Localization.GetMods("remove_rail_nodes"), scene.Engine).Control;
            _remove.OnUpdate += () =>
            {
                _remove.Enabled = action != "remove";
            };
            des.Transfer(_remove, 2, 0);

            _add.OnButtonPress += () =>
            {
                action = "add";
            };
            _remove.OnButtonPress += () =>
            {
                action = "remove";
            };
        }
        /// <summary>
        /// Same layout; the actions chosen here are read by UpdateSea. With neither button pressed,
        /// the action stays null, which is UpdateSea's move-and-resize mode.
        /// </summary>
        private void PopulateSeaContent()
        {
            Grid des = new(ContentRectangle.Stretched, 3, 1, SizeType.Weight);

            des.Margin_local = new FloatSpace(MainData.Margin_content_items);

            des.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);

            content.Transfer(des);


            Button _add = ButtonPresets.TextGreen(ContentRectangle.Stretched, Localization.GetMods("draw_sea_nodes"), scene.Engine).Control;
            _add.OnUpdate += () =>
            {
                _add.Enabled = action != "add";
            };
            des.Transfer(_add, 0, 0);


            Button _remove = ButtonPresets.TextClose(ContentRectangle.Stretched, Localization.GetMods("remove_sea_nodes"), scene.Engine).Control;
            _remove.OnUpdate += () =>
            {
                _remove.Enabled = action != "remove";
            };
            des.Transfer(_remove, 2, 0);

            _add.OnButtonPress += () =>
            {
                action = "add";
            };
            _remove.OnButtonPress += () =>
            {
                action = "remove";
            };
        }
    }
}
