/*
 * Interpolates camera position and zoom from a start to an end value. The duration is stored
 * multiplied by 1000 and compared with the summed Update deltas. The curve maps linear progress to
 * eased progress, which is clamped to 0..1.
 */
using Microsoft.Xna.Framework;

namespace IXVIRO.GameWorld;

public class CameraAnimation
{
    public bool Ended => time >= animation_time;

    private Func<float, float> curve;

    private float animation_time;
    private float time;

    private float zoom_start;
    private Vector2 position_start;

    private float zoom_end;
    private Vector2 position_end;

    public CameraAnimation(Vector2 position_start, float zoom_start, Vector2 position_end, float zoom_end, float time, Func<float, float> curve)
    {
        this.position_start = position_start;
        this.zoom_start = zoom_start;

        this.position_end = position_end;
        this.zoom_end = zoom_end;

        this.animation_time = time * 1000;
        this.curve = curve;
    }

    public void Update(float delta)
    {
        // Any delta above 30 is capped, so a long frame cannot jump the animation forward; a delta
        // of 200 advances time by only 30.
        if (delta > 30f)
        {
            this.time += 30f;
            return;
        }

        this.time += delta;
    }

    public Vector2 GetPosition()
    {
        // Example: a time of 0.5 becomes a duration of 500, so after 250 of deltas the curve
        // receives 0.5.
        float progress = MathHelper.Clamp(curve.Invoke(time / animation_time), 0f, 1f);

        return (position_end - position_start) * progress + position_start;
    }

    public float GetZoom()
    {
        float progress = MathHelper.Clamp(curve.Invoke(time / animation_time), 0f, 1f);

        return (zoom_end - zoom_start) * progress + zoom_start;
    }
}
