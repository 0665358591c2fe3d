/*
 * A floating panel that draws the world map from its own camera into an off-screen render target
 * and shows that target as an image. The camera starts as a copy of the main scene camera's
 * position, target and size. The button pulls the main camera's pose into it, and the header
 * action pushes its pose back to the main camera. The render target and map targets are rebuilt on
 * image resize and released when the panel is detached.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.Engine;
using JALVOTRO.M3D;
using JALVOTRO.UI.Control;

using IXVIRO.Data;
using IXVIRO.GameWorld;

namespace IXVIRO.UI.Floating;

public class ViewportUI : IFloatUI, IDisposable
{
    public GameScene Scene { get; private set; }

    public ViewportUI(GameScene scene)
    : base(null, scene)
    {
        Scene = scene;

        Camera3D scene_camera = scene.main_camera as Camera3D;
        // A separate camera lets the viewport keep a pose that does not follow the main camera.
        camera = new Camera3D(scene_camera.Position, scene_camera.Target, scene_camera.Size);

        AddHeader(() => 
            "<!cicon_viewport> " + Localization.GetGeneral("viewport"),
            Locate
        );
        EndBack();

        GetViewport();
        GetControls();

        Finalize(600);

        // Ties the release of the render target and map targets to the panel being detached.
        Main_control.OnUiDettach += Dispose;
    }

    public void Dispose()
    {
        render_target?.Dispose();
        targets?.Dispose();

        // Nulling makes Update skip drawing and lets OnSizeChanged rebuild both on the next size
        // change.
        render_target = null;
        targets = null;
    }

    private RenderTarget2D render_target;
    private WorldMapTargets targets;

    private Camera3D camera;
    private Image image;

    private void GetViewport()
    {
        image = new(
            new(0,0,0,400,1),
            MainData.Panel_company_back
        );
        image.snaps_to_pixel = true;
        AddControl(image, "view");

        image.OnSizeChange += OnSizeChanged;
        image.OnUpdate += Update;
    }
    private void GetControls()
    {
        Grid grid = new(new(0,0,0,MainData.Size_button,1),1,1, SizeType.Weight);
        AddControl(grid, "controls");

        var button = ButtonPresets.TextBlack(
            ContentRectangle.Stretched,
            Localization.GetGeneral("center_to_camera"),
            Scene.Engine
        );
        grid.Transfer(button.Control, 0, 0);

        button.Control.OnButtonPress += () => 
        {
            Camera3D scene_camera = Scene.main_camera as Camera3D;
            camera.Position = scene_camera.Position;
            camera.Target = scene_camera.Target;
        };
    }

    private void OnSizeChanged()
    {
        // No rebuild happens when the size is unchanged or when either side is zero, so an image
        // sized 400 by 0 keeps its previous target.
        if (render_target != null && render_target.Width == image.Size.X && render_target.Height == image.Size.Y
            || image.Size.X == 0 || image.Size.Y == 0)
            return;

        render_target?.Dispose();

        // The map targets are created once and only resized afterwards.
        if (targets == null)
            targets = new(false);
        targets.UpdateSize(Scene.Engine, (int)image.Size.X, (int)image.Size.Y);

        render_target = new(
            Scene.Engine.Device,
            (int)image.Size.X,
            (int)image.Size.Y
        );

        GameSprite graphics = new(new(render_target));
        image.Graphics = graphics;
    }
    private void Update()
    {
        if (render_target == null)
            return;

        Scene.Map.Render(
            Scene.Engine, camera, Scene.Batch.Layers[0], Scene,
            render_target, targets
        );

        // Restores the default render target after the map was drawn off-screen.
        Scene.Engine.Device.SetRenderTarget(null);
        // Empties layer 0 so the sprites queued for this view are not left in the shared scene
        // layer.
        Scene.Batch.Layers[0].Clear();
    }

    private void Locate()
    {
        Camera3D scene_camera = Scene.main_camera as Camera3D;
        scene_camera.Position = camera.Position;
        scene_camera.Target = camera.Target;
    }

    public void GetData(JALVOTRO.Utility.SavingStream stream)
    {
        stream += camera.Position;
        stream += camera.Target;
    }
    public void SetData(JALVOTRO.Utility.ReadingStream stream, GameScene scene)
    {
        // Reads position then target, the same order GetData writes them.
        camera.Position = (Vector3)stream;
        camera.Target = (Vector3)stream;
    }
}
