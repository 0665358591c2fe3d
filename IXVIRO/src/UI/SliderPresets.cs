/*
 * Builds horizontal slider controls: single-knob sliders for float, int and long values,
 * optionally paired with a number box, and two-knob range sliders for int and long. The private
 * builders create the visual track (a background panel, a fill image and knob containers) and wire
 * the hover and press animations and pointer shapes. The public overloads add the value logic on
 * top: a mouse hold maps the pointer's X position to a value, and each update maps the current
 * value back to a knob position. Values live only behind the caller's get/set delegates, so a
 * change made elsewhere shows up on the next update. Per-slider state (cached zoom, which knob is
 * being dragged) lives in lambda closures, one set per created control.
 */
using System;
using System.Linq;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using Microsoft.Xna.Framework;

namespace IXVIRO.UI
{
    public static class SliderPresets
    {
        /// <summary>
        /// Both axes of the knob and fill shift by minus this many units while the track is hovered
        /// or after release; a press shifts them by +1 instead.
        /// </summary>
        public const int Hover_offset = 1;
        /// <summary>
        /// Two weighted columns: the slider fills column 0 and the number box sits in column 1.
        /// Both children share the same get/set delegates, so typing a number moves the knob on its
        /// next update, and dragging changes the text.
        /// </summary>
        public static Grid GetHorizontalWithText(float min, float max, Func<float> get, Action<float> set, GameEngine engine, int text_width = 0, bool precent = false)
        {
            var content = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Weight);
            
            // A text_width of zero or below falls back to a 100-pixel text column.
            if (text_width > 0)
            {
                content.SetColumn(1, SizeType.Pixels, text_width);
            }
            else
            {
                content.SetColumn(1, SizeType.Pixels, 100);
            }
            
            content.Transfer(TextBlockPresets.GetNumber(min, max, get, set, engine, precent), 1, 0, 1, 1);
            content.Transfer(GetHorizontal(min, max, get, set, engine), 0, 0, 1, 1);

            return content;
        }
        /// <summary>
        /// Integer counterpart of the float overload above, with the same layout and fallback width
        /// but no percent option.
        /// </summary>
        public static Grid GetHorizontalWithText(int min, int max, Func<int> get, Action<int> set, GameEngine engine, int text_width = 0)
        {
            var content = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Weight);

            if (text_width > 0)
            {
                content.SetColumn(1, SizeType.Pixels, text_width);
            }
            else
            {
                content.SetColumn(1, SizeType.Pixels, 100);
            }

            content.Transfer(TextBlockPresets.GetNumber(min, max, get, set, engine), 1, 0, 1, 1);
            content.Transfer(GetHorizontal(min, max, get, set, engine), 0, 0, 1, 1);

            return content;
        }
        /// <summary>
        /// Float slider: mouse drag sets any value in [min, max], and left/right navigation steps
        /// by a tenth of the range.
        /// </summary>
        public static IControl GetHorizontal(float min, float max, Func<float> get, Action<float> set, GameEngine engine)
        {
            var track = GetHorizontal(out var button_container, engine);

            // Zoom and global rectangle are cached in the closure and refreshed on every press, so
            // a whole drag uses the track's scale and position as they were when the press began.
            float zoom = track.Zoom_local;
            ContentRectangle global = track.GetRectangleGlobal();

            track.OnMousePress += () =>
            {
                zoom = track.Zoom;
                global = track.GetRectangleGlobal();
                MainData.Sound_button_03_press.Play();
            };
            track.OnMouseHold += () =>
            {
                if (track.Ui == null)
                    return;

                // Pointer X relative to the track's global left edge, divided by zoom to get local
                // units, clamped to the track width, then turned into a fraction of the range.
                // Example: min 0, max 10, width 200, zoom 2, track left at 100, pointer at 300
                // gives (300-100)/2 = 100, 100/200 = 0.5, value 5.
                float value = Math.Clamp((track.Ui.Mouse.Position.X - global.global.x) / zoom, 0, track.Size_local.X) / track.Size_local.X * (max - min) + min;

                // Second clamp keeps the result inside [min, max] after float rounding.
                value = Math.Clamp(value, min, max);

                set(value);
                // The knob moves at once instead of waiting for the next update; its X is the
                // value's fraction of the range times the track width.
                button_container.Location_local = new Vector2((value - min) / (max - min) * track.Size_local.X, 0);
            };
            track.OnUpdate += () =>
            {
                // Runs every update, so the knob follows get() even when the value is changed by
                // other code.
                float value = Math.Clamp(get(), min, max);
                button_container.Location_local = new Vector2((value - min) / (max - min) * track.Size_local.X, 0);

                if (track.Ui == null)
                    return;

                // Navigation keys only step the value while this track is the control under the
                // mouse.
                if (track != track.Ui.Mouse.Control)
                    return;

                // Step is a tenth of the range, never below 0.1: range 0..1 gives 0.1, range 0..50
                // gives 5, range 0..0.5 still gives 0.1.
                float step = Math.Max((max - min) / 10f, 0.1f);

                if (track.Ui.Navigation.Left_pressed)
                {
                    set(Math.Clamp(value - step, min, max));
                    // Returning here means left wins when both directions are pressed in the same
                    // update.
                    return;
                }

                if (track.Ui.Navigation.Right_pressed)
                {
                    set(Math.Clamp(value + step, min, max));
                }
            };

            return track;
        }
        /// <summary>
        /// Integer slider; drag values are rounded and navigation steps by exactly 1.
        /// </summary>
        public static IControl GetHorizontal(int min, int max, Func<int> get, Action<int> set, GameEngine engine)
        {
            var track = GetHorizontal(out var button_container, engine);

            track.OnMouseHold += () =>
            {
                if (track.Ui == null)
                    return;

                // Unlike the float overload, the rectangle and zoom are read fresh on every hold
                // event.
                var global = track.GetRectangleGlobal();
                // Adding 0.5 before the cast rounds non-negative results to the nearest integer.
                // Example: min 0, max 4, width 100, local X 60 gives 0.6*4 = 2.4, plus 0.5 = 2.9,
                // cast to 2; local X 65 gives 2.6 + 0.5 = 3.1, cast to 3.
                int value = (int)(Math.Clamp((track.Ui.Mouse.Position.X - global.global.x) / track.Zoom, 0, track.Size_local.X) / track.Size_local.X * (max - min) + min + 0.5f);

                value = Math.Clamp(value, min, max);

                set(value);
                // The float casts keep the fraction from becoming integer division, which would
                // yield 0 for every value below max.
                button_container.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
            };
            track.OnUpdate += () =>
            {
                int value = Math.Clamp(get(), min, max);
                button_container.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);

                if (track.Ui == null)
                    return;

                if (track != track.Ui.Mouse.Control)
                    return;

                if (track.Ui.Navigation.Left_pressed)
                {
                    set(Math.Clamp(value - 1, min, max));
                    return;
                }

                if (track.Ui.Navigation.Right_pressed)
                {
                    set(Math.Clamp(value + 1, min, max));
                }
            };

            return track;
        }
        /// <summary>
        /// Long counterpart of the int slider: same rounding, clamping and 1-unit navigation steps,
        /// with the mapping done in float arithmetic.
        /// </summary>
        public static IControl GetHorizontal(long min, long max, Func<long> get, Action<long> set, GameEngine engine)
        {
            var track = GetHorizontal(out var button_container, engine);

            track.OnMouseHold += () =>
            {
                if (track.Ui == null)
                    return;

                var global = track.GetRectangleGlobal();
                long value = (long)(Math.Clamp((track.Ui.Mouse.Position.X - global.global.x) / track.Zoom, 0, track.Size_local.X) / track.Size_local.X * (max - min) + min + 0.5f);

                value = Math.Clamp(value, min, max);

                set(value);
                button_container.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
            };
            track.OnUpdate += () =>
            {
                long value = Math.Clamp(get(), min, max);
                button_container.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);

                if (track.Ui == null)
                    return;

                if (track != track.Ui.Mouse.Control)
                    return;

                if (track.Ui.Navigation.Left_pressed)
                {
                    set(Math.Clamp(value - 1, min, max));
                    return;
                }

                if (track.Ui.Navigation.Right_pressed)
                {
                    set(Math.Clamp(value + 1, min, max));
                }
            };

            return track;
        }
        /// <summary>
        /// Range slider with a lower value a and an upper value b on one track. A press picks the
        /// knob to move, and the hold handler drags only that knob while keeping a strictly below
        /// b. Example: a = 3, b = 7, press at 6 picks b because |7-6| = 1 &lt; |3-6| = 3; dragging
        /// down to 2 then sets b to a+1 = 4.
        /// </summary>
        public static IControl GetHorizontalMinMax(long min, long max, Func<long> get_a, Action<long> set_a, Func<long> get_b, Action<long> set_b, GameEngine engine)
        {
            var track = GetHorizontalMinMax(out var button_container_a, out var button_container_b, engine);

            // Shared by the press and hold closures of this slider only; true means knob b is
            // being dragged.
            bool _closer = false;

            track.OnMousePress += () =>
            {
                if (track.Ui == null)
                    return;

                var global = track.GetRectangleGlobal();
                long value = (long)(Math.Clamp((track.Ui.Mouse.Position.X - global.global.x) / track.Zoom, 0, track.Size_local.X) / track.Size_local.X * (max - min) + min + 0.5f);
                // Strict comparison: when the press is equally far from both knobs, knob a is
                // chosen.
                _closer = Math.Abs(get_b() - value) < Math.Abs(get_a() - value);

                MainData.Sound_button_03_press.Play();
            };
            track.OnMouseHold += () =>
            {
                if (track.Ui == null)
                    return;

                var global = track.GetRectangleGlobal();
                long value = (long)(Math.Clamp((track.Ui.Mouse.Position.X - global.global.x) / track.Zoom, 0, track.Size_local.X) / track.Size_local.X * (max - min) + min + 0.5f);

                value = Math.Clamp(value, min, max);

                // Clamping to [min, max] happens before the ordering adjustment below, which can
                // move the value by one past the dragged point to keep a < b.
                if (_closer)
                {
                    long a = get_a();
                    // Knob b may not reach or pass a, so it is pushed to a+1.
                    if (value <= a)
                        value = a + 1;
                    set_b(value);
                    button_container_b.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
                }
                else
                {
                    long b = get_b();
                    // Knob a may not reach or pass b, so it is pulled back to b-1.
                    if (value >= b)
                        value = b - 1;
                    set_a(value);
                    button_container_a.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
                }
            };
            // Only repositions both knobs from the getters; this range slider has no
            // navigation-key stepping.
            track.OnUpdate += () =>
            {
                long value = Math.Clamp(get_a(), min, max);
                button_container_a.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
                value = Math.Clamp(get_b(), min, max);
                button_container_b.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
            };

            return track;
        }
        /// <summary>
        /// Int counterpart of the long range slider, with the same knob choice on press and the
        /// same a &lt; b rule while dragging.
        /// </summary>
        public static IControl GetHorizontalMinMax(int min, int max, Func<int> get_a, Action<int> set_a, Func<int> get_b, Action<int> set_b, GameEngine engine)
        {
            var track = GetHorizontalMinMax(out var button_container_a, out var button_container_b, engine);

            bool _closer = false;

            track.OnMousePress += () =>
            {
                if (track.Ui == null)
                    return;

                var global = track.GetRectangleGlobal();
                int value = (int)(Math.Clamp((track.Ui.Mouse.Position.X - global.global.x) / track.Zoom, 0, track.Size_local.X) / track.Size_local.X * (max - min) + min + 0.5f);
                _closer = Math.Abs(get_b() - value) < Math.Abs(get_a() - value);

                MainData.Sound_button_03_press.Play();
            };
            track.OnMouseHold += () =>
            {
                if (track.Ui == null)
                    return;

                var global = track.GetRectangleGlobal();
                int value = (int)(Math.Clamp((track.Ui.Mouse.Position.X - global.global.x) / track.Zoom, 0, track.Size_local.X) / track.Size_local.X * (max - min) + min + 0.5f);

                value = Math.Clamp(value, min, max);

                if(_closer)
                {
                    int a = get_a();
                    if (value <= a)
                        value = a + 1;
                    set_b(value);
                    button_container_b.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
                }
                else
                {
                    int b = get_b();
                    if (value >= b)
                        value = b - 1;
                    set_a(value);
                    button_container_a.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
                }
            };
            track.OnUpdate += () =>
            {
                int value = Math.Clamp(get_a(), min, max);
                button_container_a.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
                value = Math.Clamp(get_b(), min, max);
                button_container_b.Location_local = new Vector2((float)(value - min) / (float)(max - min) * track.Size_local.X, 0);
            };

            return track;
        }

        /// <summary>
        /// Builds the single-knob track: a background panel stretched across its parent, a
        /// container holding the fill image and a zero-sized knob container. The knob container is
        /// left-aligned, so its Location_local.X is the knob position in track units, and the knob
        /// images are centered on that point.
        /// </summary>
        private static Panel GetHorizontal(out ControlCollection button_container,GameEngine engine)
        {
            var track = new Panel(new ContentRectangle(0, 0, 0, 8, 1), MainData.Panel_slider_back);
            track.horizontal_alignment = HorizontalAlignment.Stretch;
            track.vertical_alignment = VerticalAlignment.Center;
            track.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);

            var container = new ControlCollection(ContentRectangle.Stretched);
            track.TransferContent(container);

            var fill = new Image(ContentRectangle.Zero, MainData.Panel_slider);
            container.Transfer(fill);

            // Returned through the out parameter so the public overloads can move the knob from
            // their own handlers.
            button_container = new ControlCollection(ContentRectangle.Zero);
            button_container.horizontal_alignment = HorizontalAlignment.Left;
            button_container.vertical_alignment = VerticalAlignment.Center;
            button_container.Mouse_visible = false;
            container.Transfer(button_container);

            var button_back = new Image(MainData.Panel_slider_knob_back);
            button_back.horizontal_alignment = HorizontalAlignment.Center;
            button_back.vertical_alignment = VerticalAlignment.Center;
            button_container.Transfer(button_back);

            var button = new Button(MainData.Panel_slider_knob);
            button.horizontal_alignment = HorizontalAlignment.Center;
            button.vertical_alignment = VerticalAlignment.Center;
            button_container.Transfer(button);

            // The fill's width copies the knob's X each update, so the filled part runs from the
            // left edge of the track up to the knob.
            var _element = button_container;
            fill.OnUpdate += () =>
            {
                fill.Size_local = new Vector2(_element.Location_local.X, track.Size_local.Y);
            };

            // Hover plays the hover sound, shows the hand pointer and slides knob and fill by
            // -Hover_offset over 0.15 seconds; leave, press and release below move them to zero,
            // +1 and back to -Hover_offset.
            track.OnMouseEnter += () =>
            {
                MainData.Sound_button_03_hover.Play();

                PointerControl.Set(PointerControl.PointerType.Hand);

                var anim = AnimationPresets.Location(new Vector2(-Hover_offset), 0.15f);

                button.SetAnimation(anim);
                fill.SetAnimation(anim);
            };
            track.OnMouseLeave += () =>
            {
                PointerControl.Set(PointerControl.PointerType.Default);

                var anim = AnimationPresets.Location(Vector2.Zero, 0.15f);

                button.SetAnimation(anim);
                fill.SetAnimation(anim);
            };
            // Pressing shows the default pointer; releasing restores the hand pointer, because the
            // mouse is still over the track.
            track.OnMousePress += () =>
            {
                MainData.Sound_button_03_press.Play();

                PointerControl.Set(PointerControl.PointerType.Default);

                var anim = AnimationPresets.Location(new Vector2(1), 0.15f);

                button.SetAnimation(anim);
                fill.SetAnimation(anim);
            };
            track.OnMouseRelease += () =>
            {
                PointerControl.Set(PointerControl.PointerType.Hand);

                var anim = AnimationPresets.Location(new Vector2(-Hover_offset), 0.15f);

                button.SetAnimation(anim);
                fill.SetAnimation(anim);
            };

            return track;
        }

        /// <summary>
        /// Same layout as the single-knob track but with two knob containers, a and b, both
        /// returned through out parameters. Unlike the single-knob builder, no hover or press sound
        /// is played here; the public range overloads play the press sound themselves.
        /// </summary>
        private static Panel GetHorizontalMinMax(out ControlCollection button_container_a, out ControlCollection button_container_b, GameEngine engine)
        {
            var track = new Panel(new ContentRectangle(0, 0, 0, 8, 1), MainData.Panel_slider_back);
            track.horizontal_alignment = HorizontalAlignment.Stretch;
            track.vertical_alignment = VerticalAlignment.Center;
            track.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);

            var container = new ControlCollection(ContentRectangle.Stretched);
            track.TransferContent(container);

            var fill = new Image(ContentRectangle.Zero, MainData.Panel_slider);
            container.Transfer(fill);

            button_container_a = new ControlCollection(ContentRectangle.Zero);
            button_container_a.horizontal_alignment = HorizontalAlignment.Left;
            button_container_a.vertical_alignment = VerticalAlignment.Center;
            button_container_a.Mouse_visible = false;
            container.Transfer(button_container_a);

            var button_back_a = new Image(MainData.Panel_slider_knob_back);
            button_back_a.horizontal_alignment = HorizontalAlignment.Center;
            button_back_a.vertical_alignment = VerticalAlignment.Center;
            button_container_a.Transfer(button_back_a);

            var button_a = new Button(MainData.Panel_slider_knob);
            button_a.horizontal_alignment = HorizontalAlignment.Center;
            button_a.vertical_alignment = VerticalAlignment.Center;
            button_container_a.Transfer(button_a);


            button_container_b = new ControlCollection(ContentRectangle.Zero);
            button_container_b.horizontal_alignment = HorizontalAlignment.Left;
            button_container_b.vertical_alignment = VerticalAlignment.Center;
            button_container_b.Mouse_visible = false;
            container.Transfer(button_container_b);

            var button_back_b = new Image(MainData.Panel_slider_knob_back);
            button_back_b.horizontal_alignment = HorizontalAlignment.Center;
            button_back_b.vertical_alignment = VerticalAlignment.Center;
            button_container_b.Transfer(button_back_b);

            var button_b = new Button(MainData.Panel_slider_knob);
            button_b.horizontal_alignment = HorizontalAlignment.Center;
            button_b.vertical_alignment = VerticalAlignment.Center;
            button_container_b.Transfer(button_b);

            var _a = button_container_a;
            var _b = button_container_b;

            // The fill spans between the two knobs: its left margin is knob a's X and its width is
            // the gap to knob b. Example: a at 40 and b at 120 gives a fill 80 units wide starting
            // 40 units in.
            fill.OnUpdate += () =>
            {
                float width = _b.Location_local.X - _a.Location_local.X;
                fill.Size_local = new Vector2(width, track.Size_local.Y);
                fill.Margin_local = new FloatSpace(_a.Location_local.X, 0, 0, 0);
            };

            // The animations match the single-knob track but are applied to both knobs and the
            // fill, so all three shift together.
            track.OnMouseEnter += () =>
            {
                PointerControl.Set(PointerControl.PointerType.Hand);

                var anim = AnimationPresets.Location(new Vector2(-Hover_offset), 0.15f);

                button_a.SetAnimation(anim);
                button_b.SetAnimation(anim);
                fill.SetAnimation(anim);
            };
            track.OnMouseLeave += () =>
            {
                PointerControl.Set(PointerControl.PointerType.Default);

                var anim = AnimationPresets.Location(Vector2.Zero, 0.15f);

                button_a.SetAnimation(anim);
                button_b.SetAnimation(anim);
                fill.SetAnimation(anim);
            };
            track.OnMousePress += () =>
            {
                PointerControl.Set(PointerControl.PointerType.Default);

                var anim = AnimationPresets.Location(new Vector2(1), 0.15f);

                button_a.SetAnimation(anim);
                button_b.SetAnimation(anim);
                fill.SetAnimation(anim);
            };
            track.OnMouseRelease += () =>
            {
                PointerControl.Set(PointerControl.PointerType.Hand);

                var anim = AnimationPresets.Location(new Vector2(-Hover_offset), 0.15f);

                button_a.SetAnimation(anim);
                button_b.SetAnimation(anim);
                fill.SetAnimation(anim);
            };

            return track;
        }
    }
}
