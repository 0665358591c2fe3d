/*
 * Factory methods that each build an Animation with one timeline and one keyframe for a single
 * control property. Each pairs a delegate that reads the property's current value as the starting
 * key with an interpolator that writes a blend of start and target back to the control. The
 * interpolators receive boxed values and a percent and cast them to the property type. When a cast
 * fails they do nothing, so the control keeps its current value.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;

namespace JALVOTRO.UI
{
    public static class AnimationPresets
    {
        /// <summary>
        /// Without a curve, the Keyframe constructor falls back to its EaseOut preset.
        /// </summary>
        public static Animation Color(Color to, float seconds, Func<float, float> curve = null)
        {
            Animation animation = new Animation();
            Timeline timeline = new Timeline();
            timeline.AddKeyframe(new Keyframe(to, curve), seconds);
            timeline.OnInterpolate = InterpolateColor;
            // The starting colour is read from the control when the animation first runs, not when
            // this preset is built. The same animation therefore starts from wherever the control
            // is at that moment.
            timeline.GetFirstKey = (control) => control.Color;
            animation.SetKeyframes(timeline);
            return animation;
        }
        public static Animation Opacity(float to, float seconds, Func<float, float> curve = null)
        {
            Animation animation = new Animation();
            Timeline timeline = new Timeline();
            timeline.AddKeyframe(new Keyframe(to, curve), seconds);
            timeline.OnInterpolate = InterpolateOpacity;
            timeline.GetFirstKey = (control) => control.Opacity;
            animation.SetKeyframes(timeline);
            return animation;
        }
        /// <summary>
        /// Animates the whole rectangle through the control's rectangle override instead of setting
        /// location and size separately.
        /// </summary>
        public static Animation Bounds(ContentRectangle to, float seconds, Func<float, float> curve = null)
        {
            Animation animation = new Animation();
            Timeline timeline = new Timeline();
            timeline.AddKeyframe(new Keyframe(to, curve), seconds);
            timeline.OnInterpolate = InterpolateRect;
            timeline.GetFirstKey = (control) => control.GetRectangle();
            animation.SetKeyframes(timeline);
            return animation;
        }
        public static Animation Margin(FloatSpace to, float seconds, Func<float, float> curve = null)
        {
            Animation animation = new Animation();
            Timeline timeline = new Timeline();
            timeline.AddKeyframe(new Keyframe(to, curve), seconds);
            timeline.OnInterpolate = InterpolateMargin;
            timeline.GetFirstKey = (control) => control.Margin_local;
            animation.SetKeyframes(timeline);
            return animation;
        }
        public static Animation Location(Vector2 to, float seconds, Func<float, float> curve = null)
        {
            Animation animation = new Animation();
            Timeline timeline = new Timeline();
            timeline.AddKeyframe(new Keyframe(to, curve), seconds);
            timeline.OnInterpolate = InterpolateVector2;
            timeline.GetFirstKey = (control) => control.Location_local;
            animation.SetKeyframes(timeline);
            return animation;
        }
        public static Animation Size(Vector2 to, float seconds, Func<float, float> curve = null)
        {
            Animation animation = new Animation();
            Timeline timeline = new Timeline();
            timeline.AddKeyframe(new Keyframe(to, curve), seconds);
            timeline.OnInterpolate = InterpolateVector2Size;
            timeline.GetFirstKey = (control) => control.Size_local;
            animation.SetKeyframes(timeline);
            return animation;
        }
        public static Animation Zoom(float to, float seconds, Func<float, float> curve = null)
        {
            Animation animation = new Animation();
            Timeline timeline = new Timeline();
            timeline.AddKeyframe(new Keyframe(to, curve), seconds);
            timeline.OnInterpolate = InterpolateZoom;
            timeline.GetFirstKey = (control) => control.Local_zoom;
            animation.SetKeyframes(timeline);
            return animation;
        }

        /// <summary>
        /// Both objects must be Color; anything else throws on the cast, and the empty catch leaves
        /// the control's colour unchanged.
        /// </summary>
        public static void InterpolateColor(IControl control, object a, object b, float percent)
        {
            try
            {
                Color color_a = (Color)a;
                Color color_b = (Color)b;
                control.Color = ColorUtility.Lerp(color_a, color_b, percent);
            }
            catch { }
        }
        public static void InterpolateOpacity(IControl control, object a, object b, float percent)
        {
            try
            {
                // Linear blend: going from 0.2 to 1 at percent 0.25 gives 0.2*0.75 + 1*0.25 = 0.4.
                // A percent outside 0..1 extrapolates past either end.
                control.Opacity = ((float)a) * (1 - percent) + ((float)b) * percent;
            }
            catch { }
        }
        public static void InterpolateRect(IControl control, object a, object b, float percent)
        {
            try
            {
                ContentRectangle rect_a = (ContentRectangle)a;
                ContentRectangle rect_b = (ContentRectangle)b;
                // rect_a is moved toward rect_b by percent and then handed to the control as its
                // rectangle.
                rect_a.Interpolate(rect_b, percent);
                control.OverrideRectangle(rect_a);
            }
            catch { }
        }
        public static void InterpolateMargin(IControl control, object a, object b, float percent)
        {
            try
            {
                FloatSpace val_a = (FloatSpace)a;
                FloatSpace val_b = (FloatSpace)b;
                // Needs FloatSpace to support multiplying by a float and adding, which gives the
                // same linear blend as the float interpolators.
                control.Margin_local = val_a * (1 - percent) + val_b * percent;
            }
            catch { }
        }
        public static void InterpolateVector2(IControl control, object a, object b, float percent)
        {
            try
            {
                // Same start*(1-percent)+target*percent blend on each axis: (0,0) to (100,40) at
                // 0.5 gives (50,20).
                control.Location_local = ((Vector2)a) * (1 - percent) + ((Vector2)b) * percent;
            }
            catch { }
        }
        public static void InterpolateVector2Size(IControl control, object a, object b, float percent)
        {
            try
            {
                // Size needs its own interpolator only because it writes Size_local instead of
                // Location_local; the arithmetic is the same.
                control.Size_local = ((Vector2)a) * (1 - percent) + ((Vector2)b) * percent;
            }
            catch { }
        }
        public static void InterpolateZoom(IControl control, object a, object b, float percent)
        {
            try
            {
                control.Zoom_local = ((float)a) * (1 - percent) + ((float)b) * percent;
            }
            catch { }
        }
    }
}
