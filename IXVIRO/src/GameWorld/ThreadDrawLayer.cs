/*
 * Collects one frame's draw data for a scene: sprite collections per draw layer and per
 * multi-texture layer, vertex lists for road and rail pieces and particles, and a collision list.
 * Start captures the camera and derives, from zoom and settings, the road and rail fade colors,
 * the high-detail road flag and a vehicle detail level; producers then fill the collections;
 * MarkCompleted sorts collisions and sets Completed; Clear empties everything and clears Completed
 * for the next frame. The two enums index the layer arrays.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.M3D;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld;

public class ThreadDrawLayer
{
    /// <summary>
    /// Each member's value is its index into Layers, whose length comes from the member count, so a
    /// new member gets its own collection automatically.
    /// </summary>
    public enum DrawLayer
    {
        WorldNames,     // Zoomed away text
        WorldIcons,     // Zoomed away icons
        RoadsBottomRound,
        RoadsBottom,
        RailsBottom,
        RoadsTopRound,
        RoadsTop,
        RailsTopRound,
        RailsTop,
        RBuildTopRound,
        RBuildTop,
        RBuildAO,
        RBuildAOTop,
        RoadRailNew,
        RoadRailShadow,
        ArrowLines,
        CitiesAO,
        CitiesBellow,
        Cities,
        Route,
        VehicleIcons,
        Smoke,
        Text,
        Debug
    }

    /// <summary>
    /// Indexes LayersMulti the same way; its collections hold VertexPosition2Color2Texture data.
    /// </summary>
    public enum DrawMultiLayer
    {
        Vehicles,
        VehiclesSelect,
        Planes,
        PlanesSelect
    }

    public ThreadDrawLayer(GameScene scene)
    {
        // Sizing the array by the enum name count relies on the enums keeping their default values
        // 0, 1, 2 and so on.
        this.LayersMulti = new DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture>[typeof(DrawMultiLayer).GetEnumNames().Length];
        for (int i = 0; i < this.LayersMulti.Length; i++)
            this.LayersMulti[i] = new DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture>();

        this.Layers = new DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>[typeof(DrawLayer).GetEnumNames().Length];
        for (int i = 0; i < this.Layers.Length; i++)
            this.Layers[i] = new DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>();

        this.Collisions = new DynamicArray<CollisionUser>(8);
        this.Collisions.Populate = true;

        this.Particles = new GrowArray<VertexPositionColorTexture>(8);

        // Road and rail pieces are kept as raw vertex lists outside Layers: those named round hold
        // VertexPositionColorTexture and the others VertexPositionDataTexture, the record types
        // that SpriteInstance and SpriteDataInstance render.
        this.Roads_bottom_round = new GrowArray<VertexPositionColorTexture>(8);
        this.Roads_bottom = new GrowArray<VertexPositionDataTexture>(8);
        this.Rails_bottom = new GrowArray<VertexPositionDataTexture>(8);

        this.Roads_top = new GrowArray<VertexPositionDataTexture>(8);
        this.Rails_top = new GrowArray<VertexPositionDataTexture>(8);

        this.Roads_top_round = new GrowArray<VertexPositionColorTexture>(8);
        this.Rails_top_round = new GrowArray<VertexPositionColorTexture>(8);

        // Starts as completed; Start sets it false and MarkCompleted sets it true again.
        this.Completed = true;
        this.Scene = scene;
    }

    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>[] Layers { get; private set; }
    public DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture>[] LayersMulti { get; private set; }
    public DynamicArray<CollisionUser> Collisions { get; private set; }

    public GrowArray<VertexPositionColorTexture> Particles { get; private set; }

    public GrowArray<VertexPositionColorTexture> Roads_bottom_round { get; private set; }
    public GrowArray<VertexPositionDataTexture> Roads_bottom { get; private set; }
    public GrowArray<VertexPositionDataTexture> Rails_bottom { get; private set; }

    public GrowArray<VertexPositionDataTexture> Roads_top { get; private set; }
    public GrowArray<VertexPositionDataTexture> Rails_top { get; private set; }

    public GrowArray<VertexPositionColorTexture> Roads_top_round { get; private set; }
    public GrowArray<VertexPositionColorTexture> Rails_top_round { get; private set; }


    public bool Completed { get; private set; }
    public bool IsMain { get; private set; }

    public float Zoom { get; private set; }
    public Camera3D Camera { get; private set; }
    public GameScene Scene { get; private set; }

    public Color Color_roads { get; private set; }
    public Color Color_roads_back { get; private set; }
    public Color Color_rails { get; private set; }
    public Color Color_rails_back { get; private set; }

    public byte Vehicles_resolution { get; private set; }

    public bool Road_high { get; private set; }
    public bool Road { get; private set; }

    /// <summary>
    /// Player vehicles get factor 1 and others Map.competitors, both times Map.vehicles; while any
    /// action other than CopyRouteAction is active, both drop to 75%. With competitors 0.5,
    /// vehicles 1 and an action running, a rival gets 0.375.
    /// </summary>
    public float GetVehicleFade(ushort company)
    {
        if (this.Scene.Action != null && this.Scene.Action is not CopyRouteAction)
            return (company == this.Scene.Session.Player ? 0.75f : this.Scene.Map.competitors * 0.75f) * this.Scene.Map.vehicles;
        else
            return (company == this.Scene.Session.Player ? 1f : this.Scene.Map.competitors) * this.Scene.Map.vehicles;
    }

    public void Start(Camera3D camera, bool main)
    {
        this.Camera = camera;
        this.Zoom = Vector3.Distance(camera.Target, camera.Position);
        this.Completed = false;
        this.IsMain = main;

        // With draw distance setting 1, high-detail roads need zoom of at most 30 and
        // road_rail_quality equal to 1.
        this.Road_high = this.Zoom <= 10 + 20 * Main.Settings.road_rail_draw_distance && Main.Settings.road_rail_quality == 1;

        // Road and rail color fades out over the last 20 units before zoom_end; with draw distance
        // 1, zoom_end is 220, and zoom 210 gives White times 0.5. Multiplying a Color by a float
        // scales alpha too.
        var zoom_end = 20 + 200 * Main.Settings.road_rail_draw_distance;

        if (this.Zoom >= zoom_end)
        {
            this.Color_roads = this.Color_rails = Color.Transparent;
        }
        else if (this.Zoom > zoom_end - 20)
        {
            this.Color_roads = this.Color_rails = Color.White * (1 - (this.Zoom - zoom_end + 20) / 20);
        }
        else
        {
            this.Color_roads = this.Color_rails = Color.White;
        }

        var cc = this.Color_roads;
        // Read before the CreateNewRoadAction adjustments below, so zeroing road color for that
        // action does not clear Road.
        this.Road = cc.A > 0;

        float z = this.Zoom;
        // Zoom is divided by the vehicle scale when the scale is positive, so larger vehicles
        // count as closer.
        if (VehicleBaseUser.scale > 0)
            z /= VehicleBaseUser.scale;

        // The quality setting caps the level: 0 forces 0, 1 allows at most 1, 2 at most 2, and
        // higher values follow zoom alone. Zoom 8 with scale 2 gives z 4, so level 2.
        if (z >= 20 || Main.Settings.vehicles_quality == 0)
            this.Vehicles_resolution = 0;
        else if (z >= 5 || Main.Settings.vehicles_quality == 1)
            this.Vehicles_resolution = 1;
        else if (z >= 3 || Main.Settings.vehicles_quality == 2)
            this.Vehicles_resolution = 2;
        else
            this.Vehicles_resolution = 3;

        // Back colors fade between zoom 25 and 30: zoom 27.5 gives White times 0.5, and from 30 on
        // they are transparent.
        if (this.Zoom >= 30)
            this.Color_roads_back = this.Color_rails_back = Color.Transparent;
        else if (this.Zoom > 25)
            this.Color_roads_back = this.Color_rails_back = Color.White * (1 - (this.Zoom - 25) / 5);
        else
            this.Color_roads_back = this.Color_rails_back = Color.White;

        // With a CreateNewRoadAction whose Road is set, rails are hidden and the rail back color
        // is cut to a quarter; otherwise roads get the same treatment.
        var cr = this.Scene.Action as CreateNewRoadAction;
        if (cr != null)
        {
            if (cr.Road)
            {
                this.Color_rails *= 0; // no rail
                this.Color_rails_back *= 0.25f; // reduced rail
            }
            else
            {
                this.Color_roads *= 0; // no road
                this.Color_roads_back *= 0.25f; // reduced road
            }
        }
    }

    /// <summary>
    /// Sorts with CollisionUser.Smaller after producers have added collisions, skipping the sort
    /// for zero or one entry.
    /// </summary>
    public void MarkCompleted()
    {
        if (this.Collisions.Count > 1)
            this.Collisions.Sort(CollisionUser.Smaller);

        this.Completed = true;
    }

    /// <summary>
    /// Empties all collections but keeps the camera, zoom, colors and flags from the last Start,
    /// and sets Completed false.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < this.Layers.Length; i++)
            this.Layers[i].Clear();

        for (int i = 0; i < this.LayersMulti.Length; i++)
            this.LayersMulti[i].Clear();

        this.Collisions.Clear();

        this.Particles.Clear();

        this.Roads_bottom_round.Clear();
        this.Roads_bottom.Clear();
        this.Rails_bottom.Clear();

        this.Roads_top.Clear();
        this.Rails_top.Clear();

        this.Roads_top_round.Clear();
        this.Rails_top_round.Clear();

        this.Completed = false;
    }

    /// <summary>
    /// Accessors return Layers by DrawLayer index and LayersMulti by DrawMultiLayer index; the enum
    /// must match the array, or a different collection is returned.
    /// </summary>
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> Debug() => this.Layers[(int)DrawLayer.Debug];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RoadsBottomRound() => this.Layers[(int)DrawLayer.RoadsBottomRound];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RoadsBottom() => this.Layers[(int)DrawLayer.RoadsBottom];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RailsBottom() => this.Layers[(int)DrawLayer.RailsBottom];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RoadsTop() => this.Layers[(int)DrawLayer.RoadsTop];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RoadsTopRound() => this.Layers[(int)DrawLayer.RoadsTopRound];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RailsTop() => this.Layers[(int)DrawLayer.RailsTop];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RailsTopRound() => this.Layers[(int)DrawLayer.RailsTopRound];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RBuildTop() => this.Layers[(int)DrawLayer.RBuildTop];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RBuildTopRound() => this.Layers[(int)DrawLayer.RBuildTopRound];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> RoadRailNew() => this.Layers[(int)DrawLayer.RoadRailNew];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> ArrowLines() => this.Layers[(int)DrawLayer.ArrowLines];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> CitiesAO() => this.Layers[(int)DrawLayer.CitiesAO];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> CitiesBellow() => this.Layers[(int)DrawLayer.CitiesBellow];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> Cities() => this.Layers[(int)DrawLayer.Cities];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> Route() => this.Layers[(int)DrawLayer.Route];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> VehicleIcons() => this.Layers[(int)DrawLayer.VehicleIcons];
    public DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture> Vehicles() => this.LayersMulti[(int)DrawMultiLayer.Vehicles];
    public DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture> VehiclesSelect() => this.LayersMulti[(int)DrawMultiLayer.VehiclesSelect];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> Smoke() => this.Layers[(int)DrawLayer.Smoke];
    public DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture> Planes() => this.LayersMulti[(int)DrawMultiLayer.Planes];
    public DrawSpriteCollection<VertexPosition2Color2Texture, DrawTexture> PlanesSelect() => this.LayersMulti[(int)DrawMultiLayer.PlanesSelect];
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> Text() => this.Layers[(int)DrawLayer.Text];
}
