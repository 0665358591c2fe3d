/*
 * Tracks touch input each frame: Update reads the touch panel, follows one touch or a pair of
 * touches across frames, and publishes a press state, frame counters, a position clamped to the
 * given bounds and, for two touches, their distance and its change per frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

namespace JALVOTRO.Utility;

public class InputTouch
{
    private TouchLocation touch_a;
    private TouchLocation touch_b;
    private KeyState state;

    public Vector2 Position_raw { get; private set; }
    public Vector2 Position { get; private set; }
    public int Pressed_frames { get; private set; }
    public int Idle_frames { get; private set; }
    public float Distance { get; private set; }
    public float? Distance_delta { get; private set; }
    public int Touches { get; private set; }
    public KeyState State { get => state; }

    public InputTouch() { }

    public void Update(Rectangle bounds, bool is_active)
    {
        var collection = TouchPanel.GetState();

        if (collection.Count > 0) {
            Idle_frames = 0;
            Pressed_frames++;
            InputKey.NextState(ref state, true);

            if (collection.Count == 1) {
                GetSingle(collection);
                UpdateSingle();
            }
            else {
                GetDouble(collection);
                UpdateDouble();
            }
        }
        else Idle();

        // For example, bounds (0,0,800,600) and a raw position of (-5,700) give Position (0,600),
        // while Position_raw keeps the unclamped value.
        Position = new(
            MathHelper.Clamp(Position_raw.X, bounds.X, bounds.Right),
            MathHelper.Clamp(Position_raw.Y, bounds.Y, bounds.Bottom));
    }

    private void GetSingle(TouchCollection collection)
    {
        touch_a = collection[0];
    }

    private void GetDouble(TouchCollection collection)
    {
        // Matching by Id keeps the same two fingers in touch_a and touch_b across frames. A
        // looked-up value with Id 0 counts as lost and is refilled by GetNext.
        if (collection.FindById(touch_a.Id, out var value_a))
            touch_a = value_a;

        if (collection.FindById(touch_b.Id, out var value_b))
            touch_b = value_b;

        if (value_a.Id == 0)
            touch_a = GetNext(collection);

        if (value_b.Id == 0)
            touch_b = GetNext(collection);
    }

    private TouchLocation GetNext(TouchCollection collection)
    {
        for (int i = 0; i < collection.Count; i++) {
            var next = collection[i];

            // Skipping the Ids already held means touch_b is never refilled with the touch that
            // was just given to touch_a.
            if (next.Id == touch_a.Id | next.Id == touch_b.Id)
                continue;

            return next;
        }

        return collection[0];
    }

    private void UpdateSingle()
    {
        Touches = 1;
        Distance = 0;
        Distance_delta = null;
        Position_raw = touch_a.Position;
    }

    private void UpdateDouble()
    {
        Touches = 2;
        float dis = Vector2.Distance(touch_a.Position, touch_b.Position);
        // The delta is null after a single touch or after idle, so the first two-touch frame
        // reports 0 instead of a jump. After that, a distance of 100 followed by 120 gives 20.
        Distance_delta = !Distance_delta.HasValue ? 0 : dis - Distance;
        Distance = dis;
        // (a - b) / 2 + b is the midpoint, so (100,0) and (0,0) give (50,0).
        Position_raw = ((touch_a.Position - touch_b.Position) / 2) + touch_b.Position;
    }

    private void Idle()
    {
        InputKey.NextState(ref state, false);
        Pressed_frames = 0;

        // Idle frames are counted only once the press state has reached Up.
        if (state == KeyState.Up)
            Idle_frames++;

        Touches = 0;
        Distance_delta = null;
    }
}
