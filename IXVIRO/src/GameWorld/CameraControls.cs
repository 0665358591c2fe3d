/*
 * Drives a 3D map camera that orbits a target point on the ground plane (Y = 0); the target's X
 * and Z are the map position, and one zoom value sets both the orbit distance and the far plane.
 * Each frame, Update reads the zoom keys and wheel, pinch, movement keys, edge scrolling, mouse
 * drag, single-touch drag and gamepad, and each of these moves Camera.Target or changes zoom.
 * Clamp then wraps X and bounds Z for the current zoom, and PositionByTarget places the camera
 * from target, zoom and rotation. Drags keep an anchor (the target and the screen point at press),
 * with (-1, -1) meaning no drag. A running CameraAnimation replaces all input until it ends.
 */
using System;
using System.Linq;

namespace IXVIRO.GameWorld
{
    public class CameraControls
    {
        /// <summary>
        /// Maximum distance
        /// </summary>
        public const float Zoom_max = 180f;
        /// <summary>
        /// Minimum distance
        /// </summary>
        public static float Zoom_min
        {
            get
            {
                // Depends on the vehicles_quality setting: values below 3 keep zoom at 1 or more,
                // higher values allow 0.75. PositionByTarget draws zoom below 1 with a lower
                // camera height.
                if (Main.Settings.vehicles_quality < 3)
                    return 1f;
                return 0.75f;
            }
        }

        /// <summary>
        /// Target is the map point, and Position is derived from it by PositionByTarget. Code that
        /// writes Target directly needs PositionByTarget, and usually Clamp, afterwards.
        /// </summary>
        readonly JALVOTRO.M3D.Camera3D Camera;

        /// <summary>
        /// Camera position (where it looks)
        /// </summary>
        public Microsoft.Xna.Framework.Vector3 Position => Camera.Target;

        /// <summary>
        /// Camera real position (where it's viewing from)
        /// </summary>
        public Microsoft.Xna.Framework.Vector3 Cam => Camera.Position;

        /// <summary>
        /// Orbit distance factor: for zoom of at least 1 the camera sits sqrt(5) * zoom from the
        /// target. Only ControlZoom, ControlTouchZoom and NavigateWithGamepad clamp it to
        /// [Zoom_min, Zoom_max]. The constructor, SetZoom, animations and Update's distance
        /// recovery store it as given.
        /// </summary>
        float zoom = 5f;
        /// <summary>
        /// Zoom level as a distance
        /// </summary>
        public float Zoom => zoom;
        /// <summary>
        /// last_mouse and last_touch hold the target's X and Z (in X and Y) when a drag began, and
        /// last_*_pressed holds the screen point at that moment. (-1, -1) in last_mouse or
        /// last_touch means no drag is active.
        /// </summary>
        Microsoft.Xna.Framework.Vector2 last_mouse, last_mouse_pressed, last_touch, last_touch_pressed;
        /// <summary>
        /// Yaw in radians used by PositionByTarget; ResetRotation restores it to π/2.
        /// </summary>
        public float rotation;
        /// <summary>
        /// While set, Update plays it instead of reading input, and clears it once Ended is true.
        /// </summary>
        public CameraAnimation animation = null;


        public CameraControls(JALVOTRO.M3D.Camera3D camera)
        {
            ResetRotation();
            // Both anchors start at the (-1, -1) sentinel, so the first press records a fresh
            // anchor. The camera's Position is not computed here.
            last_touch = last_mouse = new Microsoft.Xna.Framework.Vector2(-1);
            Camera = camera;
        }

        public CameraControls(JALVOTRO.M3D.Camera3D camera, float zoom, Microsoft.Xna.Framework.Vector2 position)
        {
            ResetRotation();
            last_touch = last_mouse = new Microsoft.Xna.Framework.Vector2(-1);
            Camera = camera;
            this.zoom = zoom;
            // The 2D position's Y becomes world Z, the same mapping the drag anchors use.
            Camera.Target = new Microsoft.Xna.Framework.Vector3(position.X, 0, position.Y);
            // Clamp runs before PositionByTarget so the camera is placed from the wrapped and
            // bounded target.
            Clamp();
            PositionByTarget();
        }

        public void ResetRotation()
        {
            // Holding Shift keeps the current rotation. Update calls this first on every frame, so
            // a rotation set by Ctrl-drag or the gamepad lasts into the next frame only while
            // Shift is held.
            if (JALVOTRO.Engine.GameEngine.Last.Keys.Shift)
                return;
            rotation = (float)Math.PI / 2;
            // Converts yaw to whole degrees and adds 270; the default π/2 gives 90 + 270 = 360.
            Data.Entities.VehicleGraphicsEntity.direction_offset = (int)(rotation / Math.PI * 180) + 270;
        }

        /// <summary>
        /// Runs one frame of camera input and returns true when the clamped target moved. While an
        /// animation plays it always returns true. A zoom change that leaves the target in place
        /// returns false.
        /// </summary>
        public bool Update(JALVOTRO.Engine.GameEngine engine, bool tracking = false, bool mouse_on_ui = false)
        {
            ResetRotation();

            // Recovers zoom from the camera-to-target distance. PositionByTarget uses the offset
            // (-cos r, 2, sin r) * zoom, whose length is sqrt(5) * zoom ≈ 2.236068 * zoom, so a
            // distance of 22.36 gives zoom 10. Results of 1 or less are ignored, which leaves zoom
            // values below 1 (where the height term differs) unchanged.
            var d = Microsoft.Xna.Framework.Vector3.Distance(Camera.Position, Camera.Target) / 2.236068f;
            if (d > 1)
                zoom = d;

            var old_pos = Position;

            if (animation != null)
            {
                UpdateAnimation(engine);
                Clamp();
                PositionByTarget();
                return true;
            }

            // Zoom runs before panning, so the pan speeds below, which scale with zoom, use this
            // frame's zoom. The wheel is read only when the cursor is not over UI.
            ControlZoom(engine, tracking, !mouse_on_ui);
            ControlTouchZoom(engine, tracking);

            NavigateWithKeys(engine);
            if (Main.Settings.edge_scrolling)
                EdgeScroll(engine);

            if (!mouse_on_ui)
                NavigateWithMouse(engine);

            NavigateWithTouch(engine);

            NavigateWithGamepad(engine, !mouse_on_ui);

            // Clamp must come before PositionByTarget and the comparison, so the camera is placed
            // from, and the result reflects, the wrapped target.
            Clamp();

            PositionByTarget();

            return old_pos != Position;
        }

        /// <summary>
        /// Sets position on game map using coordinates
        /// </summary>
        public void SetPosition(PriraVio.Utility.Coordinates coordinates)
        {
            // Longitude maps to world X and the Mercator-projected Y to world Z, with ground
            // height 0.
            var pos = new Microsoft.Xna.Framework.Vector3(
                (float)coordinates.GetPositionX(),
                0,
                (float)coordinates.GetPositionYMercator()
                );
            SetPosition(pos);
        }
        /// <summary>
        /// Sets position on game map using position vector
        /// </summary>
        public void SetPosition(PriraVio.Utility.DVector vector)
        {
            SetPosition(new PriraVio.Utility.Coordinates((double)vector.Y, (double)vector.X));
        }
        /// <summary>
        /// Sets position on game map using world coordinates
        /// </summary>
        public void SetPosition(Microsoft.Xna.Framework.Vector3 position, bool clamp = true)
        {
            Camera.Target = position;
            // With clamp false, the target may stay outside the wrapped X range or the Z bounds
            // until the next Update clamps it.
            if (clamp)
                Clamp();
            PositionByTarget();
        }

        /// <summary>
        /// Sets zoom level as a distance
        /// </summary>
        public void SetZoom(float zoom)
        {
            // The value is not limited to [Zoom_min, Zoom_max]; Clamp only bounds the target's Z
            // for it.
            this.zoom = zoom;
            Clamp();
            PositionByTarget();
        }

        private void UpdateAnimation(JALVOTRO.Engine.GameEngine engine)
        {
            // The animation's 2D position maps X to world X and Y to world Z, and its zoom is
            // taken unclamped; Update clamps the target afterwards.
            animation.Update(engine.Metrics.Delta);
            var p = animation.GetPosition();
            Camera.Target = new Microsoft.Xna.Framework.Vector3(p.X, 0f, p.Y);
            zoom = animation.GetZoom();
            if (animation.Ended)
                animation = null;
        }

        private void NavigateWithKeys(JALVOTRO.Engine.GameEngine engine)
        {
            var change = Microsoft.Xna.Framework.Vector3.Zero;
            // Key slots 2, 3, 0 and 1 are left, right, up and down; up decreases Z and down
            // increases it.
            if (MoveLeftIsPressed(engine))
                change.X--;
            if (MoveRightIsPressed(engine))
                change.X++;
            if (MoveUpIsPressed(engine))
                change.Z--;
            if (MoveDownIsPressed(engine))
                change.Z++;

            // Speed is proportional to zoom. For example, Delta 16, zoom 10 and camera_speed 1
            // move 16 * 0.005 * 10 = 0.8 units per frame, and zoom 20 doubles that to 1.6.
            change *= engine.Metrics.Delta * 0.005f * zoom * Main.Settings.camera_speed;

            Camera.Target += change;
        }

        private void EdgeScroll(JALVOTRO.Engine.GameEngine engine)
        {
            Microsoft.Xna.Framework.Vector3 change = Microsoft.Xna.Framework.Vector3.Zero;
            // Within a 20-pixel band at each edge, speed ramps from 0 at the inner side to 1 at
            // the edge. X = 5 gives 1 - 5/20 = 0.75 to the left, and X = width - 5 gives 15/20 =
            // 0.75 to the right. Negative coordinates, and those at or past the window size, add
            // nothing.
            if (engine.Mouse.mouse_screen.X < 20 && engine.Mouse.mouse_screen.X >= 0)
                change.X -= 1 - engine.Mouse.mouse_screen.X / 20;
            if (engine.Mouse.mouse_screen.Y < 20 && engine.Mouse.mouse_screen.Y >= 0)
                change.Z -= 1 - engine.Mouse.mouse_screen.Y / 20;
            if (engine.Mouse.mouse_screen.X < engine.Graphics.PreferredBackBufferWidth && engine.Mouse.mouse_screen.X >= engine.Graphics.PreferredBackBufferWidth - 20)
                change.X += (engine.Mouse.mouse_screen.X - engine.Graphics.PreferredBackBufferWidth + 20) / 20;
            if (engine.Mouse.mouse_screen.Y < engine.Graphics.PreferredBackBufferHeight && engine.Mouse.mouse_screen.Y >= engine.Graphics.PreferredBackBufferHeight - 20)
                change.Z += (engine.Mouse.mouse_screen.Y - engine.Graphics.PreferredBackBufferHeight + 20) / 20;

            change *= engine.Metrics.Delta * 0.005f * zoom * Main.Settings.camera_speed;

            Camera.Target += change;
        }

        bool MoveLeftIsPressed(JALVOTRO.Engine.GameEngine engine) => engine.Keys.GetKey(2, JALVOTRO.Utility.KeyState.Pressed);
        bool MoveRightIsPressed(JALVOTRO.Engine.GameEngine engine) => engine.Keys.GetKey(3, JALVOTRO.Utility.KeyState.Pressed);
        bool MoveUpIsPressed(JALVOTRO.Engine.GameEngine engine) => engine.Keys.GetKey(0, JALVOTRO.Utility.KeyState.Pressed);
        bool MoveDownIsPressed(JALVOTRO.Engine.GameEngine engine) => engine.Keys.GetKey(1, JALVOTRO.Utility.KeyState.Pressed);

        private void NavigateWithMouse(JALVOTRO.Engine.GameEngine engine)
        {
            // A drag needs the middle or right button; once both are released the anchor is
            // cleared.
            if (engine.Mouse.middle != JALVOTRO.Utility.KeyState.Pressed && engine.Mouse.right != JALVOTRO.Utility.KeyState.Pressed)
            {
                last_mouse = new Microsoft.Xna.Framework.Vector2(-1);
                return;
            }
            // The first frame of a drag only records the anchor, so pressing doesn't move the
            // camera.
            if (last_mouse == new Microsoft.Xna.Framework.Vector2(-1))
            {
                PositionMouse(engine);
                return;
            }

            // Ctrl-drag in the game scene rotates instead of panning, using the horizontal drag as
            // a fraction of back-buffer width times 10; a quarter-width drag to the left gives
            // 2.5. With Shift, rotation grows by 1% of that each frame. Without Shift, rotation is
            // set to that value plus π/2.
            if (engine.Keys.Ctrl && engine.Main_scene is GameScene)
            {
                var v = (float)(last_mouse_pressed.X - engine.Mouse.mouse_screen.X) / engine.Graphics.PreferredBackBufferWidth;
                v *= 10;
                if (engine.Keys.Shift)
                    rotation += v * 0.01f;
                else rotation = v + (float)Math.PI / 2;
                Data.Entities.VehicleGraphicsEntity.direction_offset = (int)(rotation / Math.PI * 180) + 270;
            }
            else
            {
                // Calculate refreshes the projection so ToWorld2D maps through the current camera.
                // v is the world offset between the current cursor and the press point.
                Camera.Calculate();
                var v = Camera.ToWorld2D(engine.Mouse.mouse_screen) - Camera.ToWorld2D(last_mouse_pressed);
                v *= Main.Settings.mouse_sensitivity;

                // Modes 0 and 1 set the target from the anchor, subtracting or adding the scaled
                // offset. Modes 2 and 3 move by a tenth of the offset every frame, so the camera
                // keeps moving while the cursor stays away from the press point.
                if (Main.Settings.mouse_movement == 0)
                    Camera.Target = new Microsoft.Xna.Framework.Vector3(last_mouse.X - v.X, 0, last_mouse.Y - v.Y);
                else if (Main.Settings.mouse_movement == 1)
                    Camera.Target = new Microsoft.Xna.Framework.Vector3(last_mouse.X + v.X, 0, last_mouse.Y + v.Y);
                else if (Main.Settings.mouse_movement == 2)
                    Camera.Target += new Microsoft.Xna.Framework.Vector3(v.X, 0, v.Y) / 10;
                else Camera.Target -= new Microsoft.Xna.Framework.Vector3(v.X, 0, v.Y) / 10;
            }
        }

        /// <summary>
        /// Re-anchors any active mouse or touch drag at the current target after zoom-to-cursor
        /// moved it. The next drag frame then works from the new target instead of pulling back to
        /// the old anchor.
        /// </summary>
        private void TryAutoPosition(JALVOTRO.Engine.GameEngine engine)
        {
            if (last_mouse != new Microsoft.Xna.Framework.Vector2(-1))
                PositionMouse(engine);
            if (last_touch != new Microsoft.Xna.Framework.Vector2(-1))
                PositionTouch(engine);
        }

        private void PositionMouse(JALVOTRO.Engine.GameEngine engine)
        {
            last_mouse.X = Camera.Target.X;
            last_mouse.Y = Camera.Target.Z;
            last_mouse_pressed = engine.Mouse.mouse_screen;
        }

        private void NavigateWithGamepad(JALVOTRO.Engine.GameEngine engine, bool allow_zoom)
        {
            Microsoft.Xna.Framework.Vector3 change = Microsoft.Xna.Framework.Vector3.Zero;
            float delta_zoom = 0;
            // Stick deflection is cubed, which keeps its sign and gives fine control near the
            // centre: 0.5 gives 0.125 of full speed. Panning scales with Delta and zoom like the
            // keys, and stick Y is inverted for Z.
            if (engine.Gamepad.Thumb_stick_left.current.X != 0)
                change.X += engine.Gamepad.Thumb_stick_left.current.X * engine.Gamepad.Thumb_stick_left.current.X * engine.Gamepad.Thumb_stick_left.current.X * engine.Metrics.Delta * zoom * 0.005f;
            if (engine.Gamepad.Thumb_stick_left.current.Y != 0)
                change.Z -= engine.Gamepad.Thumb_stick_left.current.Y * engine.Gamepad.Thumb_stick_left.current.Y * engine.Gamepad.Thumb_stick_left.current.Y * engine.Metrics.Delta * zoom * 0.005f;
            // Outside mouse mode, the right stick rotates beyond a 0.5 dead zone: X = 0.75 adds
            // (0.75 - 0.5) * 6.28 ≈ 1.57 radians that frame. Its Y zooms when allowed, and pushing
            // up reduces zoom.
            if (!Data.Hotkeys.Use_mouse_mode)
            {
                if (engine.Gamepad.Thumb_stick_right.current.X > 0.5f)
                    rotation += (engine.Gamepad.Thumb_stick_right.current.X - 0.5f) * 3.14f * 2;
                else if (engine.Gamepad.Thumb_stick_right.current.X < -0.5f)
                    rotation += (engine.Gamepad.Thumb_stick_right.current.X + 0.5f) * 3.14f * 2;
                Data.Entities.VehicleGraphicsEntity.direction_offset = (int)(rotation / Math.PI * 180) + 270;
                if (engine.Gamepad.Thumb_stick_right.current.Y != 0 && allow_zoom)
                    delta_zoom -= engine.Gamepad.Thumb_stick_right.current.Y * engine.Gamepad.Thumb_stick_right.current.Y * engine.Gamepad.Thumb_stick_right.current.Y * engine.Metrics.Delta * zoom * 0.004f;
            }

            // camera_speed scales panning only; the zoom result is clamped to [Zoom_min,
            // Zoom_max].
            Camera.Target += change * Main.Settings.camera_speed;
            zoom = Microsoft.Xna.Framework.MathHelper.Clamp(zoom + delta_zoom, Zoom_min, Zoom_max);
        }

        private void NavigateWithTouch(JALVOTRO.Engine.GameEngine engine)
        {
            // Only a single touch pans. Any other count, such as none or a pinch, ends the drag so
            // that a later single touch re-anchors.
            if (engine.Touch.Touches != 1)
            {
                last_touch = new Microsoft.Xna.Framework.Vector2(-1);
                return;
            }
            if (last_touch == new Microsoft.Xna.Framework.Vector2(-1))
            {
                PositionTouch(engine);
                return;
            }

            Camera.Calculate();
            var v = Camera.ToWorld2D(engine.Touch.Position) - Camera.ToWorld2D(last_touch_pressed);

            // Same anchor-based formula as mouse mode 0, without the sensitivity factor.
            Camera.Target = new Microsoft.Xna.Framework.Vector3(last_touch.X - v.X, 0, last_touch.Y - v.Y);
        }

        private void PositionTouch(JALVOTRO.Engine.GameEngine engine)
        {
            last_touch.X = Camera.Target.X;
            last_touch.Y = Camera.Target.Z;
            last_touch_pressed = engine.Touch.Position;
        }

        private void ControlZoom(JALVOTRO.Engine.GameEngine engine, bool tracking, bool use_mouse)
        {
            // The ground point under the cursor is captured with the pre-zoom camera, so
            // zoom-to-cursor can restore it afterwards.
            Camera.Calculate();
            var prev_target = Camera.Target;
            var mouse_pos = Camera.ToWorld2D(engine.Mouse.mouse_screen);
            float delta_zoom = 0;

            // Slot 4 increases the distance and slot 5 decreases it, at the same delta-scaled rate
            // as key panning. Both take precedence over the wheel.
            if (engine.Keys.GetKey(4, JALVOTRO.Utility.KeyState.Pressed))
                delta_zoom += zoom * engine.Metrics.Delta * 0.005f * Main.Settings.camera_speed;
            else if (engine.Keys.GetKey(5, JALVOTRO.Utility.KeyState.Pressed))
                delta_zoom -= zoom * engine.Metrics.Delta * 0.005f * Main.Settings.camera_speed;
            else if (use_mouse && engine.Mouse.scroll_wheel != 0 && !Data.Hotkeys.SelectHolding(true))
            {
                // The wheel is skipped while the select hotkey is held. A positive wheel value
                // zooms in: zoom 10, wheel 120 and camera_speed 1 give 10 * 120 * 0.1 / -150 =
                // -0.8, so zoom becomes 9.2. Shift doubles the step.
                if (engine.Keys.Shift)
                    delta_zoom += zoom * engine.Mouse.scroll_wheel * 0.1f / -150 * Main.Settings.camera_speed * 2;
                else delta_zoom += zoom * engine.Mouse.scroll_wheel * 0.1f / -150 * Main.Settings.camera_speed;
            }

            if (delta_zoom == 0)
                return;

            zoom = Microsoft.Xna.Framework.MathHelper.Clamp(zoom + delta_zoom, Zoom_min, Zoom_max);
            Camera.z_far_plane = zoom * 10;
            // Placing and recalculating the camera at the new zoom lets the second ToWorld2D use
            // the new projection.
            PositionByTarget();
            Camera.Calculate();

            // When tracking, the target stays put. Zoom-to-cursor also needs the setting enabled
            // and the mouse off the UI.
            if (tracking)
                return;
            if (!Main.Settings.zoom_to_cursor || !use_mouse)
                return;

            // v is how far the cursor's ground point drifted during the zoom, and moving the
            // target against it puts the same point back under the cursor: a drift of (2, -1)
            // shifts the target by (-2, 1). The camera itself is placed at the end of Update.
            var v = Camera.ToWorld2D(engine.Mouse.mouse_screen) - mouse_pos;

            Camera.Target = new Microsoft.Xna.Framework.Vector3(prev_target.X - v.X, 0, prev_target.Z - v.Y);
            TryAutoPosition(engine);
        }

        private void ControlTouchZoom(JALVOTRO.Engine.GameEngine engine, bool tracking)
        {
            // Runs only while the touch layer reports a distance change. A positive delta reduces
            // zoom: zoom 10 and delta 20 give 10 - 10 * 20 * 0.005 = 9.
            if (engine.Touch.Distance_delta == null)
                return;

            Camera.Calculate();
            var prev_target = Camera.Target;
            var mouse_pos = Camera.ToWorld2D(engine.Touch.Position);
            var delta_zoom = engine.Touch.Distance_delta.Value;

            zoom -= zoom * delta_zoom * 0.005f;
            zoom = Microsoft.Xna.Framework.MathHelper.Clamp(zoom, Zoom_min, Zoom_max);
            Camera.z_far_plane = zoom * 10;
            PositionByTarget();
            Camera.Calculate();

            // Unlike mouse zoom, pinch always anchors to the touch point unless tracking, whatever
            // the zoom_to_cursor setting.
            if (tracking)
                return;

            var v = Camera.ToWorld2D(engine.Touch.Position) - mouse_pos;

            Camera.Target = new Microsoft.Xna.Framework.Vector3(prev_target.X - v.X, 0, prev_target.Z - v.Y);
        }

        private void Clamp()
        {
            // The Z bounds close in on each other as zoom grows (0.0022222223 is 1/450). Zoom 5
            // allows Z from 6.668 to about 395.6, and at Zoom_max 180 both bounds equal 240.048,
            // which pins the target's Z.
            var zoom_x_limit = 1.3336f * zoom;
            var zoom_y_limit = 400.08f * (1 - 0.0022222223f * zoom);

            // Keeps the range from inverting when zoom exceeds 180, which the constructor, SetZoom
            // and animations can produce. For example, zoom 200 gives 266.7 against 222.3, so both
            // bounds become 266.7.
            if (zoom_y_limit < zoom_x_limit)
                zoom_y_limit = zoom_x_limit;

            Camera.Target = new Microsoft.Xna.Framework.Vector3(
                WrapX(),
                Camera.Target.Y,
                Microsoft.Xna.Framework.MathHelper.Clamp(Camera.Target.Z, zoom_x_limit, zoom_y_limit));
        }

        private float WrapX()
        {
            var x = Camera.Target.X;
            // Wraps X into 0..400.75 so the map repeats horizontally: -10 becomes 390.75 and 410
            // becomes 9.25. Each loop pass shifts by one period.
            while (x < 0)
                x += 400.75f;
            while (x > 400.75)
                x -= 400.75f;
            return x;
        }

        private void PositionByTarget()
        {
            Camera.z_far_plane = zoom * 10;
            // The horizontal direction is (-cos r, sin r); at the default r = π/2 and zoom 10 the
            // camera sits at target + (0, 20, 10). Below zoom 1 the height factor becomes zoom + 1
            // instead of 2, so zoom 0.75 lifts the camera 1.3125 instead of 1.5.
            if (zoom >= 1)
                Camera.Position = Camera.Target + new Microsoft.Xna.Framework.Vector3(-(float)Math.Cos(rotation), 2, (float)Math.Sin(rotation)) * zoom;
            else
                Camera.Position = Camera.Target + new Microsoft.Xna.Framework.Vector3(-(float)Math.Cos(rotation), zoom + 1, (float)Math.Sin(rotation)) * zoom;
            // Refreshes the camera so later ToWorld2D calls in the same frame use the new
            // placement.
            Camera.Calculate();
        }
    }
}
