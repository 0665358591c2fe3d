/*
 * Renders a vehicle's 3D model into sprite images and picks the image for a facing direction at
 * three detail levels. Load or Merge reads name, model, output folder and shadow strength from a
 * definition, and EndLoad loads the model and re-renders when Merge changed the folder.
 * GenerateIfNew either renders through GenerateGraphics or, when icon.png already exists, builds
 * the sprites by name. GenerateGraphics writes an icon, 180 frames at two sizes, 36 low frames, a
 * mask for each and an offsets file. One offsets array is shared by index: 0 icon, 1 to 180
 * normal, 181 to 216 low, 217 to 396 high.
 */
using Microsoft.Xna.Framework;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Engine;
using JALVOTRO.M3D;
using PriraVio.DefReader;
using PriraVio.Image;
using System.Diagnostics.CodeAnalysis;
using JALVOTRO.Utility;
using JALVOTRO.Drawing;
using Microsoft.Xna.Framework.Graphics;

namespace IXVIRO.Data.Entities;

public class VehicleGraphicsEntity : ILoadData, IDisposable, IDataSave, INamedData
{
    /// <summary>
    /// 180 frames cover a full turn, so normal and high frames are 2 degrees apart;
    /// GenerateGraphics yaws the model by i / 180 * 360 degrees for frame i.
    /// </summary>
    public const int Sprite_rotations = 180;
    /// <summary>
    /// Low frames are 10 degrees apart; 180 / 36 = 5, so a low frame is saved on every fifth
    /// rotation and low frame j matches normal frame 5j.
    /// </summary>
    public const int Sprite_rotations_low = 36;

    public int ID { get; set; }
    public string Name { get; private set; }
    public EntityReference<GameModel> Model { get; private set; }
    /// <summary>
    /// Folder prefix that every generated file name is appended to directly, including icon.png and
    /// offsets.dat, so it has to end with a path separator as the default does.
    /// </summary>
    public string Output { get; private set; }
    /// <summary>
    /// Kept within 0..1: 0 removes the shadow plane from rotation frames, values in between scale
    /// its albedo, and 1 draws it white.
    /// </summary>
    public float Shadows { get; private set; }

    public VehicleGraphicsSprite Icon { get; private set; }
    /// <summary>
    /// Normal frames are drawn at scale 1, high frames have twice their pixel size and are drawn at
    /// 0.5, and low frames have half their size and are drawn at 2.
    /// </summary>
    public VehicleGraphicsSprite[] Rotations { get; private set; }
    public VehicleGraphicsSprite[] Rotations_low { get; private set; }
    public VehicleGraphicsSprite[] Rotations_high { get; private set; }

    /// <summary>
    /// Static, so shared by every instance; these degrees are subtracted in both direction-to-frame
    /// mappings, turning which frame counts as facing a given direction.
    /// </summary>
    public static float direction_offset = 0;
    /// <summary>
    /// Set by Merge when a definition changes the output folder, and read by EndLoad to force a
    /// re-render or sprite rebuild.
    /// </summary>
    private bool modified;

    public string Saving_section => "VehicleGraphics";
    public string Type_name => "vehicle_graphics";

    public void Load(DefValueArray definition, GameEngineData data)
    {
        // A definition whose name matches an already loaded entry is merged into that entry and
        // this instance stays unfilled, so the first definition keeps the name.
        VehicleGraphicsEntity existing = data.load_data.Get<VehicleGraphicsEntity>(d => ((INamedData)d).Name == definition.Name);

        if (existing != null)
        {
            existing.Merge(definition);
            return;
        }

        Name = definition.Name;
        Model = new EntityReference<GameModel>(definition.GetString("model", "model_230"));
        // path_origin defaults to the engine data path and output to
        // Graphics/Vehicles/<Name>/Generated/.
        Output = definition.GetString("path_origin", data.Engine.Data_path) + definition.GetPathString("output", "Graphics/Vehicles/" + Name + "/Generated/");
        Shadows = Math.Clamp(definition.GetFloat("shadows", 1f), 0, 1);

        // Builds file-backed sprites only when icon.png already exists in Output; otherwise the
        // sprite arrays stay null until GenerateIfNew renders them.
        LoadOffsets(data.Engine);
    }

    public void Merge(DefValueArray definition)
    {
        // An omitted model key keeps the current model name, though a new reference object is
        // still created.
        Model = new EntityReference<GameModel>(definition.GetString("model", Model.Name));
        if (definition.ContainsValue("output"))
        {
            // Merge receives no engine, so the path and the sprite rebuild use GameEngine.Last.
            Output = definition.GetString("path_origin", GameEngine.Last.Data_path) + definition.GetPathString("output", "Graphics/Vehicles/" + Name + "/Generated/");
            LoadOffsets(GameEngine.Last);
            modified = true;
        }

        // The default is the current value, so an omitted key leaves Shadows unchanged.
        Shadows = Math.Clamp(definition.GetFloat("shadows", Shadows), 0, 1);
    }

    public void EndLoad(DefValueArray definition, GameEngineData data)
    {
        // The model must be loaded before rendering, since GetScene builds its scene from
        // Model.Entity.
        Model.Load(data);

        if (modified)
        {
            // force_load makes GenerateIfNew rebuild the sprite arrays even when an Icon already
            // exists.
            GenerateIfNew(data.Engine, true);
        }
    }

    public void Dispose() { }

    private int GetSpriteFromDirection(Vector2 direction)
    {
        // Converts the direction to degrees with atan2, mirrors and rotates it by 360 - angle +
        // 450 - direction_offset, wraps to 0..360, adds half a degree and scales to a frame index;
        // adding Rotations.Length * 10 keeps the value positive before the last modulo. Example:
        // (1, 0) gives 810 % 360 = 90, 90.5 / 360 * 180 = 45.25, frame 45; (0, 1) gives 720 % 360
        // = 0, frame 0.
        return Math.Clamp(((int)(((360 - (float)(Math.Atan2(direction.Y, direction.X) * 180 / Math.PI) + 450 - direction_offset) % 360 + 0.5f) / 360 * Rotations.Length) + Rotations.Length * 10) % Rotations.Length, 0, Rotations.Length - 1);
    }

    private int GetSpriteLowFromDirection(Vector2 direction)
    {
        // Same angle mapping scaled to the 36 low frames, relying on Clamp instead of a modulo
        // wrap; (1, 0) gives 90.5 / 360 * 36 = 9.05, frame 9, which matches normal frame 45 since
        // 9 * 5 = 45.
        return Math.Clamp((int)(((360 - (float)(Math.Atan2(direction.Y, direction.X) * 180 / Math.PI) + 450 - direction_offset) % 360 + 0.5f) / 360 * Rotations_low.Length), 0, Rotations_low.Length - 1);
    }

    /// <summary>
    /// Same resolution choice as GetSprite, but marks usage on the chosen frame and six frames on
    /// each side, 13 in total instead of three. res 0 returns a low frame; res 1 returns the normal
    /// frame when it is loaded; higher values try the high frame, then the normal one; anything not
    /// loaded falls through to the low frame at scale 2.
    /// </summary>
    public VehicleGraphicsSprite GetSpriteWithPreload(Vector2 direction, out float scale, byte res)
    {
        if (res == 0)
        {
            // scale is the factor the caller draws the returned image at, relative to a normal
            // frame.
            scale = 2;
            return Rotations_low[GetSpriteLowFromDirection(direction)];
        }
        else if (res == 1)
        {
            scale = 1;
            int closest = GetSpriteFromDirection(direction);
            Rotations[closest].MarkUsage();
            Rotations[(closest + 1) % Rotations.Length].MarkUsage();
            Rotations[(closest + 2) % Rotations.Length].MarkUsage();
            Rotations[(closest + 3) % Rotations.Length].MarkUsage();
            Rotations[(closest + 4) % Rotations.Length].MarkUsage();
            Rotations[(closest + 5) % Rotations.Length].MarkUsage();
            Rotations[(closest + 6) % Rotations.Length].MarkUsage();
            // Adding Rotations.Length before subtracting keeps the index non-negative: closest 0
            // gives (0 + 180 - 1) % 180 = 179.
            Rotations[(closest + Rotations.Length - 1) % Rotations.Length].MarkUsage();
            Rotations[(closest + Rotations.Length - 2) % Rotations.Length].MarkUsage();
            Rotations[(closest + Rotations.Length - 3) % Rotations.Length].MarkUsage();
            Rotations[(closest + Rotations.Length - 4) % Rotations.Length].MarkUsage();
            Rotations[(closest + Rotations.Length - 5) % Rotations.Length].MarkUsage();
            Rotations[(closest + Rotations.Length - 6) % Rotations.Length].MarkUsage();
            if (Rotations[closest].Loaded())
                return Rotations[closest];
        }
        else
        {
            scale = 0.5f;
            int closest = GetSpriteFromDirection(direction);
            Rotations_high[closest].MarkUsage();
            // Rotations_high has the same 180 entries as Rotations, so wrapping by
            // Rotations.Length indexes it correctly.
            Rotations_high[(closest + 1) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + 2) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + 3) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + 4) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + 5) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + 6) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + Rotations.Length - 1) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + Rotations.Length - 2) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + Rotations.Length - 3) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + Rotations.Length - 4) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + Rotations.Length - 5) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + Rotations.Length - 6) % Rotations.Length].MarkUsage();
            if (Rotations_high[closest].Loaded())
                return Rotations_high[closest];

            // When the high frame is not loaded, the normal frame at the same index is tried at
            // scale 1 before the low fallback.
            scale = 1;
            if (Rotations[closest].Loaded())
                return Rotations[closest];
        }

        // Reached only when no chosen frame was loaded; low frames need no loaded check here.
        scale = 2;
        return Rotations_low[GetSpriteLowFromDirection(direction)];
    }

    /// <summary>
    /// Picks the frame like GetSpriteWithPreload but marks usage only on the chosen frame and its
    /// two neighbours.
    /// </summary>
    public VehicleGraphicsSprite GetSprite(Vector2 direction, out float scale, byte res)
    {
        if (res == 0)
        {
            scale = 2;
            return Rotations_low[GetSpriteLowFromDirection(direction)];
        }
        else if (res == 1)
        {
            scale = 1;
            int closest = GetSpriteFromDirection(direction);
            Rotations[closest].MarkUsage();
            Rotations[(closest + 1) % Rotations.Length].MarkUsage();
            Rotations[(closest + Rotations.Length - 1) % Rotations.Length].MarkUsage();
            if (Rotations[closest].Loaded())
                return Rotations[closest];
        }
        else
        {
            scale = 0.5f;
            int closest = GetSpriteFromDirection(direction);
            Rotations_high[closest].MarkUsage();
            Rotations_high[(closest + 1) % Rotations.Length].MarkUsage();
            Rotations_high[(closest + Rotations.Length - 1) % Rotations.Length].MarkUsage();
            if (Rotations_high[closest].Loaded())
                return Rotations_high[closest];

            scale = 1;
            if (Rotations[closest].Loaded())
                return Rotations[closest];
        }

        scale = 2;
        return Rotations_low[GetSpriteLowFromDirection(direction)];
    }

    public void GenerateIfNew(GameEngine engine, bool force_load = false)
    {
        // A missing icon.png means nothing has been rendered to Output yet, so the whole set is
        // rendered; an existing icon means the files on disk are used.
        if (Output != null && !File.Exists(Output + "icon.png"))
        {
            GenerateGraphics(engine);
        }
        else if (Icon == null || force_load)
        {
            // These sprites get only a name and the engine; the names follow the same Name_000,
            // Name_low_000 and Name_high_000 pattern that GenerateSprites gives its file-backed
            // sprites.
            Icon = new VehicleGraphicsSprite(Name + "_icon", engine);
            Rotations = new VehicleGraphicsSprite[Sprite_rotations];
            Rotations_high = new VehicleGraphicsSprite[Sprite_rotations];
            Rotations_low = new VehicleGraphicsSprite[Sprite_rotations_low];
            for (int i = 0; i < Rotations.Length; i++)
            {
                Rotations[i] = new VehicleGraphicsSprite(Name + "_" + i.ToString().PadLeft(3, '0'), engine);
            }
            for (int i = 0; i < Rotations_low.Length; i++)
            {
                Rotations_low[i] = new VehicleGraphicsSprite(Name + "_low_" + i.ToString().PadLeft(3, '0'), engine);
            }
            for (int i = 0; i < Rotations_high.Length; i++)
            {
                Rotations_high[i] = new VehicleGraphicsSprite(Name + "_high_" + i.ToString().PadLeft(3, '0'), engine);
            }
        }
    }

    private void LoadOffsets(GameEngine engine)
    {
        // Without icon.png there is no rendered set, so no offsets file is read.
        if (Output == null || !File.Exists(Output + "icon.png"))
            return;

        ReadingStream stream = new ReadingStream(Output + "offsets.dat");
        // 397 entries: icon, 180 normal, 36 low, 180 high; reading X then Y for each entry matches
        // the order SaveOffsets writes.
        Vector2[] offsets = new Vector2[Sprite_rotations + Sprite_rotations + Sprite_rotations_low + 1];
        for (int i = 0; i < offsets.Length; i++)
        {
            offsets[i] = new Vector2((float)stream, (float)stream);
        }

        GenerateSprites(offsets, engine);
    }

    private void GenerateSprites(Vector2[] offsets, GameEngine engine)
    {
        // Existing sprite objects are unloaded and given their new offset slots before new objects
        // replace them in the arrays.
        if (Icon != null)
        {
            Icon.Unload();
            Icon.SetOffsets(0, offsets);
            for (int i = 0; i < Rotations.Length; i++)
            {
                Rotations[i].Unload();
                Rotations[i].SetOffsets(i + 1, offsets);
            }
            for (int i = 0; i < Rotations_low.Length; i++)
            {
                Rotations_low[i].Unload();
                // Low slots follow the icon and 180 normal frames: i + 1 + 180 = 181 + i, matching
                // the constructor index below; high slots start at 217.
                Rotations_low[i].SetOffsets(i + 1 + Sprite_rotations, offsets);
            }
            for (int i = 0; i < Rotations_high.Length; i++)
            {
                Rotations_high[i].Unload();
                Rotations_high[i].SetOffsets(i + 1 + Sprite_rotations + Sprite_rotations_low, offsets);
            }
        }

        // Each sprite gets its image path, atlas name and slot in the shared offsets array; the
        // icon goes to main_atlas, every rotation frame to vehicle_atlas.
        Icon = new VehicleGraphicsSprite(Name + "_icon", Output + "icon.png", "main_atlas", 0, offsets, engine);
        Rotations = new VehicleGraphicsSprite[Sprite_rotations];
        Rotations_high = new VehicleGraphicsSprite[Sprite_rotations];
        Rotations_low = new VehicleGraphicsSprite[Sprite_rotations_low];

        for (int i = 0; i < 180; i++)
        {
            string id = i.ToString().PadLeft(3, '0');
            Rotations[i] = new VehicleGraphicsSprite(Name + "_" + id, Output + id + ".png", "vehicle_atlas", i + 1, offsets, engine);
        }
        for (int i = 0; i < 36; i++)
        {
            string id = i.ToString().PadLeft(3, '0');
            Rotations_low[i] = new VehicleGraphicsSprite(Name + "_low_" + id, Output + "low_" + id + ".png", "vehicle_atlas", 181 + i, offsets, engine, true);
        }
        for (int i = 0; i < 180; i++)
        {
            string id = i.ToString().PadLeft(3, '0');
            Rotations_high[i] = new VehicleGraphicsSprite(Name + "_high_" + id, Output + "high_" + id + ".png", "vehicle_atlas", 217 + i, offsets, engine);
        }
    }

    public void GenerateGraphics(GameEngine engine)
    {
        if (Output == null)
            return;

        if (!Directory.Exists(Output))
            Directory.CreateDirectory(Output);

        Vector2[] offsets = new Vector2[Sprite_rotations + Sprite_rotations + Sprite_rotations_low + 1];
        JALVOTRO.Engine.PBRScene scene = GetScene(engine);
        Camera3D camera = GetCamera();
        // Adds a shadow plane as the last child of the model; later steps find it as
        // children[Count - 1].
        Texture2D ao_shadow = RenderShadowAO(engine, scene, camera);

        // The icon renders at 512 square and Save halves it once, giving a 256 pixel icon.
        RenderTarget2D render_target = new RenderTarget2D(engine.Device, 512, 512, false, SurfaceFormat.Color, DepthFormat.Depth24);
        Color[] data = new Color[render_target.Width * render_target.Height];
        engine.Device.SetRenderTarget(render_target);
        engine.Device.Clear(Color.Transparent);

        // Tints the shadow plane for the icon pass; RenderAndSave resets all tints to white, so it
        // re-applies this tint after every image.
        if (Shadows < 1 && Shadows > 0)
            scene.Models[0].children[scene.Models[0].children.Count - 1].albedo = Color.White * Shadows;

        // The camera target is the origin from GetCamera, so this views the model diagonally from
        // above.
        camera.Position = new Vector3(15, 15, 15);
        // Only the icon uses the fitted scale; scale goes back to one before the rotation frames.
        ScaleDownForIcon(scene);
        // name is null, so only one color image and its mask are saved, as icon.png in offsets
        // slot 0.
        RenderAndSave(null, "icon.png", scene, camera, render_target, data, offsets, 0, 0);
        scene.Models[0].scale = Vector3.One;
        render_target.Dispose();

        // Rotation frames render at 1024 square; Save halves once for high (512), twice for normal
        // (256) and three times for low (128).
        render_target = new RenderTarget2D(engine.Device, 1024, 1024, false, SurfaceFormat.Color, DepthFormat.Depth24);
        data = new Color[render_target.Width * render_target.Height];
        engine.Device.SetRenderTarget(render_target);

        // At 0 the plane is removed from here on, after the icon was already rendered with it.
        if (Shadows <= 0)
            scene.Models[0].children.RemoveAt(scene.Models[0].children.Count - 1);
        else if (Shadows < 1)
            scene.Models[0].children[scene.Models[0].children.Count - 1].albedo = Color.White * Shadows;
        else
            scene.Models[0].children[scene.Models[0].children.Count - 1].albedo = Color.White;

        camera.z_far_plane = 300;
        // With the target at the origin this is (0, 60, 30), looking down at the model at an
        // angle.
        camera.Position = camera.Target + new Vector3(0, 2, 1) * 30;
        int sprite_rotations = Sprite_rotations;
        int files_per_low_sprite = Sprite_rotations / Sprite_rotations_low;
        for (int i = 0; i < sprite_rotations; i++)
        {
            engine.Device.Clear(Color.Transparent);
            // Frame i yaws the model by i * 2 degrees.
            scene.Models[0].rotation = Quaternion.CreateFromYawPitchRoll(MathHelper.ToRadians((float)i / sprite_rotations * 360), 0, 0);
            // Frame i stores its normal offset in slot i + 1 and its high offset in slot 217 + i,
            // and on every fifth frame saves a low image into slot 181 + i / 5; i = 10 saves
            // low_002.png into slot 183.
            RenderAndSave(i.ToString().PadLeft(3, '0') + ".png", "high_" + i.ToString().PadLeft(3, '0') + ".png", scene, camera, render_target, data, offsets, i + 1, i + 1 + Sprite_rotations + Sprite_rotations_low,
                i % files_per_low_sprite == 0 ? "low_" + (i / files_per_low_sprite).ToString().PadLeft(3, '0') + ".png" : null,
                Sprite_rotations + 1 + i / files_per_low_sprite);
            scene.RenderForward(camera, render_target);
        }
        // Returns drawing to the back buffer before the targets and the shadow texture are
        // released.
        engine.Device.SetRenderTarget(null);
        render_target.Dispose();

        ao_shadow.Dispose();
        // Writing offsets.dat lets a later load build the sprites through LoadOffsets without
        // rendering again.
        SaveOffsets(offsets);
        GenerateSprites(offsets, engine);
    }

    /// <summary>
    /// Renders one view twice: first in color, saving high, normal and low crops, then through the
    /// WWRushMask pass with everything tinted black, turned into mask images that reuse each color
    /// image's rectangle so mask and color line up pixel for pixel. The high crop is always saved;
    /// name and low are optional.
    /// </summary>
    private void RenderAndSave(string? name, string high, JALVOTRO.Engine.PBRScene scene, Camera3D camera, RenderTarget2D render_target, Color[] data, Vector2[] offsets, int offsets_id, int offsets_high, string? low = null, int offset_low = 0)
    {
        scene.RenderForward(camera, render_target);
        render_target.GetData(data);

        // Every Save downscales at least once, so high is half the render size.
        AtlasRectangle rect_high = Save(high, data, render_target.Width, offsets, offsets_high);
        AtlasRectangle rect = new AtlasRectangle();
        if (name != null)
            rect = Save(name, data, render_target.Width, offsets, offsets_id, 1);
        AtlasRectangle rect_low = new AtlasRectangle();
        if (low != null)
            rect_low = Save(low, data, render_target.Width, offsets, offset_low, 2);

        // The mask pass needs every model tinted black; tints go back to white afterwards.
        scene.override_pass = "WWRushMask";
        SetTint(scene.Models[0], Color.Black);

        // Cleared to black rather than transparent, so empty pixels give zero opacity in
        // MaskToOpacity.
        scene.Engine.Device.Clear(Color.Black);
        scene.RenderForward(camera, render_target);
        render_target.GetData(data);

        MaskToOpacity(data);
        // Save with same rect
        Save(high.Replace(".png", "_m.png"), data, render_target.Width, offsets, offsets_high + 1, 0, rect_high);
        if (name != null)
            Save(name.Replace(".png", "_m.png"), data, render_target.Width, offsets, offsets_id + 1, 1, rect);
        if (low != null)
            Save(low.Replace(".png", "_m.png"), data, render_target.Width, offsets, offset_low + 1, 2, rect_low);

        scene.override_pass = null;
        SetTint(scene.Models[0], Color.White);
        // SetTint also turned the shadow plane white, so its partial tint is re-applied for the
        // next image.
        if (Shadows < 1 && Shadows > 0)
            scene.Models[0].children[scene.Models[0].children.Count - 1].albedo = Color.White * Shadows;
    }

    /// <summary>
    /// Recursively sets albedo on the model and all its descendants.
    /// </summary>
    private void SetTint(JALVOTRO.Engine.InstanceModel model, Color color)
    {
        model.albedo = color;
        for (int i = 0; i < model.children.Count; i++)
        {
            SetTint(model.children[i], color);
        }
    }

    /// <summary>
    /// Fits the icon by scaling uniformly so width and length fit 15 units and height fits 5.
    /// Example: 3 wide, 6 long, 2 high gives min(5, 2.5, 2.5) = 2.5.
    /// </summary>
    private void ScaleDownForIcon(JALVOTRO.Engine.PBRScene scene)
    {
        // length and width hold (maximum, minimum) along Z and X; starting at zero means the
        // origin always lies within the extents.
        Vector2 length = Vector2.Zero;
        Vector2 width = Vector2.Zero;
        float height = 0;

        GetScale(scene.Models[0].model, Vector3.One, ref length, ref width, ref height);

        float length_d = length.X - length.Y;
        float width_d = width.X - width.Y;
        float scale = Math.Min(15 / width_d, Math.Min(15 / length_d, 5 / height));
        scene.Models[0].scale = new Vector3(scale);
    }

    /// <summary>
    /// Walks the model tree, loading each mesh's original data and growing the extents with every
    /// vertex; only child scale factors accumulate, multiplied into the scale passed down.
    /// </summary>
    private static void GetScale(GameModel model, Vector3 scale, ref Vector2 length, ref Vector2 width, ref float height)
    {
        GameMeshInstance mesh_instance = model.Mesh;
        if (mesh_instance != null)
        {
            mesh_instance.Original.Load();
            foreach (Vector3 vertex in mesh_instance.Original.Mesh.Vertices)
            {
                Vector3 v = vertex * scale;
                if (v.Y > height)
                    height = v.Y;
                // else-if is enough: the maximum never drops below zero and the minimum never
                // rises above it, so a value above the maximum cannot also be below the minimum.
                if (v.Z > length.X)
                    length.X = v.Z;
                else if (v.Z < length.Y)
                    length.Y = v.Z;
                if (v.X > width.X)
                    width.X = v.X;
                else if (v.X < width.Y)
                    width.Y = v.X;
            }
        }

        for (int i = 0; i < model.Children.Length; i++)
        {
            GetScale(model.Children[i].Model,
                scale * model.Children[i].Scale,
                ref length,
                ref width,
                ref height);
        }
    }

    /// <summary>
    /// Four bytes per float and two floats per entry; X then Y for each entry, the order
    /// LoadOffsets reads back.
    /// </summary>
    private void SaveOffsets(Vector2[] offsets)
    {
        SavingStream stream = new SavingStream(offsets.Length * 2 * 4);

        foreach (Vector2 offset in offsets)
        {
            stream += offset.X;
            stream += offset.Y;
        }

        File.WriteAllBytes(Output + "offsets.dat", stream.GetRawData());
    }

    /// <summary>
    /// Turns the rendered mask into premultiplied alpha: opacity is the stronger of red and green
    /// times 1.5, capped at 1, and the whole color, alpha included, is multiplied by it. Example: R
    /// 100, G 50 gives 100 / 255 * 1.5 ≈ 0.59.
    /// </summary>
    private void MaskToOpacity(Color[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            float opacity = Math.Min(Math.Max(data[i].R, data[i].G) / 255f * 1.5f, 1);
            data[i].B = (byte)(data[i].B * 3f);
            data[i] = data[i] * opacity;
        }
    }

    /// <summary>
    /// Downscales once plus additional_downscale more times, crops and writes a PNG under Output.
    /// Without rect_override the crop comes from the texture, its position is stored in
    /// offsets[offset] and levels are applied; with it, the given rectangle is reused, offsets is
    /// left untouched and pixels are saved unadjusted.
    /// </summary>
    private AtlasRectangle Save(string name, Color[] data, int size, Vector2[] offsets, int offset, int additional_downscale = 0, AtlasRectangle? rect_override = default(AtlasRectangle?))
    {
        // Only mask images pad transparent pixels, so the averaging in GetDownscaled mixes
        // neighbour colors into edges instead of the black of empty pixels.
        if (rect_override != null)
            PadNoOpcacity(data, size);

        TextureData texture = GetDownscaled(data, size);
        for (int i = 0; i < additional_downscale; i++)
        {
            // size tracks the source width for GetDownscaled: the first call turns 1024 into 512,
            // then each pass halves again, 512 to 256.
            size /= 2;
            texture = GetDownscaled(texture.GetData(), size);
        }
        AtlasRectangle rect;

        Vector2 position = default;
        if (!rect_override.HasValue)
        {
            // Crop returns the rectangle to keep and sets position, which becomes this sprite's
            // offset.
            rect = texture.Crop(4, ref position);
            offsets[offset] = position;
        }
        else
        {
            rect = rect_override.Value;
        }

        texture = texture.GetRectangle(new Microsoft.Xna.Framework.Rectangle(rect.x, rect.y, rect.Width, rect.Height), 0);
        if (rect_override == null)
        {
            ApplyEffects(texture).SavePng(Output + name);
        }
        else
        {
            texture.SavePng(Output + name);
        }

        return rect;
    }

    /// <summary>
    /// Applies ApplyLevels to red, green and blue, keeping alpha, writes the results into the array
    /// from GetData and returns the same texture.
    /// </summary>
    private TextureData ApplyEffects(TextureData texture)
    {
        Color[] data = texture.GetData();

        float black = 0x1a / 255f;
        float white = 0xe9 / 255f;

        for (int i = 0; i < data.Length; i++)
        {
            data[i] = new Color(ApplyLevels(data[i].R, black, white), ApplyLevels(data[i].G, black, white), ApplyLevels(data[i].B, black, white), data[i].A);
        }

        return texture;
    }

    /// <summary>
    /// Divides by max, then pulls toward black with 1 - (1 - f) / (1 - min). Results reach 255 when
    /// value / 255 is at least max and 0 when it is at most min * max; adding 0.5 rounds to
    /// nearest.
    /// </summary>
    private byte ApplyLevels(byte value, float min, float max)
    {
        float floating = value / 255f;
        floating /= max;
        floating = 1 - (1 - floating) / (1 - min);

        return (byte)Math.Clamp(floating * 255 + 0.5f, 0, 255);
    }

    /// <summary>
    /// 2x2 box filter: each output pixel averages the four source pixels starting at twice its
    /// coordinates; size is the source width and must be even. Example: size 4 gives a 2x2 texture,
    /// and output pixel 3 averages source pixels 10, 11, 14 and 15.
    /// </summary>
    private TextureData GetDownscaled(Color[] data, int size)
    {
        TextureData texture = new TextureData(size / 2, size / 2);

        Color[] texture_data = texture.GetData();
        for (int i = 0; i < texture_data.Length; i++)
        {
            int x = (i % (size / 2)) * 2;
            int y = (i / (size / 2)) * 2;
            texture_data[i] = Blend(data[x + y * size], data[x + 1 + y * size], data[x + (y + 1) * size], data[x + 1 + (y + 1) * size]);
        }

        return texture;
    }

    /// <summary>
    /// For each interior pixel with alpha 0, sets its RGB to the average of non-transparent pixels
    /// in its 3x3 neighbourhood and leaves alpha 0; border pixels are skipped so the window stays
    /// inside the array. Padded pixels keep alpha 0, so they never count as neighbours for later
    /// pixels.
    /// </summary>
    private void PadNoOpcacity(Color[] data, int size)
    {
        for (int i = 0; i < data.Length; i++)
        {
            int x = i % size;
            int y = i / size;

            if (x == 0 || y == 0 || x == size - 1 || y == size - 1)
                continue;

            if (data[i].A == 0)
            {
                float neighbours = 0;
                Vector3 color = Vector3.Zero;

                // Moves x and y to the window's top-left corner; j % 3 is the column and j / 3 the
                // row.
                x--;
                y--;
                for (int j = 0; j < 9; j++)
                {
                    int index = x + j % 3 + (y + j / 3) * size;

                    if (data[index].A != 0)
                    {
                        color += data[index].ToVector3();
                        neighbours++;
                    }
                }

                color /= neighbours;
                data[i] = new Color(color.X, color.Y, color.Z, 0);
            }
        }
    }

    /// <summary>
    /// Averages each channel of the four pixels, passing the results to Color as 0..1 floats.
    /// </summary>
    private Color Blend(Color a, Color b, Color c, Color d)
    {
        return new Color((a.R + b.R + c.R + d.R) / 255f / 4,
            (a.G + b.G + c.G + d.G) / 255f / 4,
            (a.B + b.B + c.B + d.B) / 255f / 4,
            (a.A + b.A + c.A + d.A) / 255f / 4);
    }

    /// <summary>
    /// Starts at (1, 1, 1) looking at the origin; GenerateGraphics and RenderShadowAO move it
    /// later.
    /// </summary>
    private Camera3D GetCamera()
    {
        return new Camera3D(Vector3.One, Vector3.Zero, Vector2.Zero);
    }

    /// <summary>
    /// The vehicle is the scene's first and only model, which is why rendering code reaches it as
    /// Models[0].
    /// </summary>
    private PBRScene GetScene(GameEngine engine)
    {
        PBRScene scene = new PBRScene(MainData.HDRI, MainData.Texture_brdf, engine)
        {
            hdri_exposure = 1
        };
        scene.Lights_sun.Add(new LightSun(new Vector3(-0.75f, 1f, 0.15f), Color.White, 10));
        scene.Models.Add(new InstanceModel(Model.Entity));

        return scene;
    }

    /// <summary>
    /// Bakes a ground shadow: 64 renders from directions above the model are summed into a floating
    /// point target, a shader pass draws that into a 256 color texture with 75% black vertex color,
    /// and the result textures a plane added as the model's last child at scale 40. The returned
    /// texture stays in use by that plane until GenerateGraphics disposes it after all frames.
    /// </summary>
    private Texture2D RenderShadowAO(GameEngine engine, JALVOTRO.Engine.PBRScene scene, Camera3D camera)
    {
        RenderTarget2D render_target = new RenderTarget2D(engine.Device, 256, 256, false, SurfaceFormat.Vector4, DepthFormat.Depth24);
        RenderTarget2D new_target = new RenderTarget2D(scene.Engine.Device, 256, 256);
        engine.Device.SetRenderTarget(render_target);
        engine.Device.Clear(Color.Transparent);

        // Additive blending sums every sample into the target, while only depth is cleared between
        // samples.
        engine.Device.BlendState = BlendState.Additive;
        engine.Device.DepthStencilState = DepthStencilState.Default;
        engine.Device.RasterizerState = RasterizerState.CullClockwise;

        // Samples look almost straight down, so Up would be nearly parallel to the view direction;
        // Forward is used and Up is restored at the end.
        camera.up = Vector3.Forward;

        int samples = 64;
        for (int i = 0; i < samples; i++)
        {
            // Center samples
            Vector2 offset = Vogel(i, samples) * 0.75f;
            // On a plane
            Vector3 direction = new Vector3(offset.X, 1, offset.Y);

            // Y is 1 and X and Z stay within 0.75, so every camera position lies above the model.
            camera.Position = direction * 50;
            engine.Device.Clear(ClearOptions.DepthBuffer, Color.Black, 1, 0);
            scene.RenderForward(camera, render_target, false);
        }

        engine.Device.SetRenderTarget(new_target);
        engine.Device.Clear(Color.Transparent);
        engine.Device.BlendState = BlendState.Opaque;

        // render render target to render target crisp efect
        Microsoft.Xna.Framework.Graphics.Effect effect = MainData.Shader_vshadow.Effect;

        Matrix projection;
        // Maps the unit quad below onto the whole target, with y flipped so texture coordinate (0,
        // 0) is at the top.
        Matrix.CreateOrthographicOffCenter(0, 1, 1, 0, 0, -1, out projection);

        effect.Parameters["texel"].SetValue(new Vector2(1f / render_target.Width, 1f / render_target.Height));
        effect.Parameters["SpriteTexture"].SetValue(render_target);
        effect.Parameters["MatrixTransform"].SetValue(projection);

        effect.CurrentTechnique.Passes[0].ApplyNew();

        Color color = Color.Black * 0.75f;
        Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture[] rect_vertices = new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture[]
        {
            new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Vector3(0, 0, 0), color, new Vector2(0, 0)),
            new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Vector3(1, 1, 0), color, new Vector2(1, 1)),
            new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Vector3(1, 0, 0), color, new Vector2(1, 0)),
            new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Vector3(0, 0, 0), color, new Vector2(0, 0)),
            new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Vector3(0, 1, 0), color, new Vector2(0, 1)),
            new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture(new Vector3(1, 1, 0), color, new Vector2(1, 1)),
        };
        engine.Device.DrawUserPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, rect_vertices, 0, 2);

        // The plane's texture is built from new_target, which therefore has to stay alive while
        // the plane is drawn.
        GameModel plane_ao = new GameModel(engine.Data.GetMesh("mesh_plane"), new GameTexture(engine, new JALVOTRO.Drawing.TextureData(new_target), null, null), true);

        scene.Models[0].children.Add(new JALVOTRO.Engine.InstanceModel(plane_ao));
        scene.Models[0].children.Last.scale = Vector3.One * 40;

        camera.up = Vector3.Up;
        render_target.Dispose();
        return new_target;
    }

    /// <summary>
    /// Vogel disk sampling: sample i sits at radius sqrt((i + 0.5) / n) and angle i times the
    /// golden angle, spreading points evenly over the unit disk. Example: i = 0, n = 64 gives
    /// radius ≈ 0.088 at angle 0, the point (0, 0.088).
    /// </summary>
    private Vector2 Vogel(int sampleIndex, int samplesCount)
    {
        float goldenAngle = 2.3999631f; // golden angle in radians
        float theta = sampleIndex * goldenAngle;
        float r = (float)(System.Math.Sqrt(sampleIndex + 0.5) / System.Math.Sqrt(samplesCount));

        return r * new Vector2((float)System.Math.Sin(theta), (float)System.Math.Cos(theta));
    }

    /// <summary>
    /// Writes name, model name and shadow strength; SetData reads the same three values in the same
    /// order, and Output is not saved.
    /// </summary>
    public void GetData(DataSavingHeader header, DataSavingSection section)
    {
        SavingStream stream = section.S_Stream;
        stream += Name;

        stream += Model.Entity.Name;

        stream += Shadows;
    }

    /// <summary>
    /// Read order must match GetData; the model comes back only as a name inside a new reference.
    /// </summary>
    public void SetData(DataSavingHeader header, DataSavingSection section)
    {
        ReadingStream stream = section.R_Stream;
        Name = (string)stream;

        Model = new EntityReference<GameModel>((string)stream);

        Shadows = (float)stream;
    }
}
