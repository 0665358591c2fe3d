/*
 * Animates a cursor icon from the mouse position to a target, fading it in and out, then closes
 * it; a static field keeps one such cursor showing at a time.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
namespace IXVIRO.UI;
public static class Helpers
{
    private static IControl Last_cursor;
    public static void SendCursorToTarget(Vector2 target, GameEngine engine)
    {
        // While the previous cursor is still attached to a UI, no new one is created.
        if (Last_cursor is not null && Last_cursor.Ui is not null)
        {
            return;
        }
        Image cursor = new(Data.MainData.Icon_cursor);
        cursor.Absolute_position = true;
        cursor.Absolute_zoom = true;
        cursor.Zoom_local = Main.Settings.ui_zoom_mouse;
        cursor.Location_local = engine.Mouse.mouse_screen;
        cursor.Opacity = 0;

        Animation animation = JALVOTRO.UI.AnimationPresets.Location(target, 0.5f);
        animation.Keyframes[0].AddKeyframe(new Keyframe(target), 0.5f);
        animation.Add(JALVOTRO.UI.AnimationPresets.Opacity(1f, 0.2f));
        animation.Keyframes[1].AddKeyframe(new Keyframe(1f), 0.3f);
        animation.Keyframes[1].AddKeyframe(new Keyframe(0f), 0.5f);

        cursor.SetCloseAnimation(animation);
        engine.UI.AddControl(cursor);
        // Closing straight after adding makes the close animation the cursor's whole visible life.
        cursor.CloseWithAnimation(true);
        Last_cursor = cursor;
    }
}
