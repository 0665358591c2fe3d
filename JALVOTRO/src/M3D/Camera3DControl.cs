/*
 * Turns middle-mouse drags and the scroll wheel into camera moves around a target point. Update
 * runs pan, orbit and zoom in that order and then stores the mouse position, so each step compares
 * against where the cursor was on the previous call. Shift decides whether a drag pans or orbits.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;

namespace JALVOTRO.M3D;

public class Camera3DControl
{
	private readonly Camera3D Camera;

	public float min_distance = 0.25f; //m
	public float max_distance = 5f; //m
	public float zoom_sensitivity = 0.01f;

	public float min_pitch = -1.3f; //rad
	public float max_pitch = 1.3f; //rad
	public float rotate_sensitivity = 0.01f;

	public float move_sensitivity = 0.0005f;

    private Vector2 last_mouse;

    public Camera3DControl(Camera3D camera)
	{
		Camera = camera;
	}

	public void Update(GameEngine engine)
	{
		Move(engine);
		RotateAroundTarget(engine);
		ZoomToTarget(engine);

        last_mouse = engine.Mouse.mouse_screen;
    }

	private void Move(GameEngine engine)
	{
		// Pans only while middle is held with Shift and the cursor has moved. Speed grows with
		// target distance, so the same drag covers more ground when the camera is zoomed out.
		if (engine.Mouse.middle != Utility.KeyState.Holding || last_mouse == engine.Mouse.mouse_screen || !engine.Keys.Shift)
		{
			return;
		}

		// calculate forward
		Vector3 forward = Vector3.Normalize(Camera.Target - Camera.Position);

		// calculate up and left
		Vector3 left = Vector3.Cross(forward, Vector3.Up);
		Vector3 up   = Vector3.Cross(forward, left);

		// calculate move speed
		float speed = move_sensitivity * Vector3.Distance(Camera.Position, Camera.Target);

		// apply left and right movement
		forward = left * (last_mouse.X - engine.Mouse.mouse_screen.X) * speed;

		// apply up and down movement
		forward += up * (last_mouse.Y - engine.Mouse.mouse_screen.Y) * speed;

		// Shifting both ends by the same vector keeps the view direction unchanged.
		Camera.Position += forward;
		Camera.Target += forward;
    }

	private void RotateAroundTarget(GameEngine engine)
	{
		if (engine.Mouse.middle != Utility.KeyState.Holding || last_mouse == engine.Mouse.mouse_screen || engine.Keys.Shift)
		{
            return;
		}

		Vector3 direction = Camera.Position - Camera.Target;

		float yaw =   (last_mouse.X - engine.Mouse.mouse_screen.X) * rotate_sensitivity;
		float pitch = (last_mouse.Y - engine.Mouse.mouse_screen.Y) * rotate_sensitivity;

		Vector3 norm = Vector3.Normalize(direction);

		// Recovers the current angles from the target-to-camera direction, adds the drag and
		// clamps pitch to the limits. It then rebuilds a vector of the old length, so orbiting
		// never changes the distance.
		float current_yaw =   MathF.Atan2(norm.X, norm.Z);
		float current_pitch = MathF.Asin(-norm.Y);

		// no ass to deal with roll... this is uncharted territory
		yaw += current_yaw;
		pitch += current_pitch;

		if (pitch > max_pitch)
		{
			pitch = max_pitch;
		}
		else if (pitch < min_pitch)
		{
			pitch = min_pitch;
		}

		Matrix rotation = Matrix.CreateFromYawPitchRoll(yaw, pitch, 0);
		direction = Vector3.Transform(-Vector3.Forward * direction.Length(), rotation);

		Camera.Position = direction + Camera.Target;
	}

	private void ZoomToTarget(GameEngine engine)
	{
		if (engine.Mouse.scroll_wheel == 0)
		{
			return;
		}

		// Each call takes one step per scroll direction, whatever the wheel size. With Delta 16
		// and the wheel moved up, zoom is 1 - 0.16 = 0.84, which moves a camera 2 m away to 1.68
		// m; results outside the limits snap to them.
		float zoom = 1f + (float)Math.Clamp(engine.Mouse.scroll_wheel, -1, 1) * engine.Metrics.Delta * -zoom_sensitivity;
		Vector3 direction = Camera.Position - Camera.Target;

		if (direction.Length() * zoom < min_distance)
		{
			Camera.Position = Vector3.Normalize(direction) * min_distance + Camera.Target;
		}
		else if (direction.Length() * zoom > max_distance)
		{
			Camera.Position = Vector3.Normalize(direction) * max_distance + Camera.Target;
		}
		else
		{
			Camera.Position = direction * zoom + Camera.Target;
		}
	}
}
