/*
 * Shows a popup colour picker with an HSV wheel, sliders for hue, saturation and value, and a hex
 * text box, and reports each new colour to a callback. Shared `hue`, `sat` and `val` fields hold
 * the current state. `SetColor` converts an RGB colour into those fields and refreshes the swatch,
 * hex text, wheel marker and callback. Slider changes write the fields and then call
 * `SetColor(GetColor())`. Dragging on the wheel computes hue from the angle and saturation from
 * the distance. The `l*` fields carry exact slider values across the RGB round trip.
 */
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using IXVIRO.Data;
using Microsoft.Xna.Framework;
using System;
using PriraVio.Utility;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;

namespace IXVIRO.UI
{
    public class ColorPickerUI
    {
        /// <summary>
        /// Width is the wheel column (`Height`) plus three button widths. With `Height` at 195, the
        /// wheel radius `Wheel_size` is 97.5 pixels.
        /// </summary>
        private static int Width => Height + MainData.Size_button * 3;
        private static int Height => 195;
        private static float Wheel_size => Height / 2f;

        private IControl Main_control => main_grid;
        private GameEngine engine;
        private Action<Color> on_color_change;
        private Grid main_grid;
        private Panel color_wheel;
        private ControlContainer color_picker;
        private Panel color_picker_trim;
        private Image color_picker_fill;
        private TextBlock text_hex;
        private bool good_colors;
        private float hue, sat;

        private float val = 1;
        /// <summary>
        /// Pending slider values, where -1 means none. `SetColor` restores them after recomputing
        /// HSV from RGB, so slider positions survive rounding and lost hue. For example, with V
        /// dragged to 0 the colour is black: RGB gives a hue of 0 and leaves `sat` untouched, so
        /// `lhue` brings the real hue back.
        /// </summary>
        private float lhue = -1, lsat = -1, lval = -1;

        private ColorPickerUI(Color color, Action<Color> on_color_change, GameEngine engine, bool good_colors = false)
        {
            this.engine = engine;
            this.on_color_change = on_color_change;
            this.good_colors = good_colors;

            // The grid must exist before the other parts transfer into it. The wheel picker must
            // exist before `SetColor` writes `color_picker_fill`.
            GetMainGrid();
            GetHexBlock();
            GetHSBControls();
            GetColorWheel();

            SetColor(color);
        }

        public static void Open(IControl parent, Color color, Action<Color> on_color_change, GameEngine engine, bool good_colors = false)
        {
            ColorPickerUI ui = new ColorPickerUI(color, on_color_change, engine, good_colors);
            ui.Attach(parent);
        }

        public static void OpenAbove(IControl parent, Color color, Action<Color> on_color_change, GameEngine engine, bool good_colors = false)
        {
            ColorPickerUI ui = new ColorPickerUI(color, on_color_change, engine, good_colors);
            ui.AttachAbove(parent);
        }

        /// <summary>
        /// Standard RGB to HSV conversion. For (255,0,0): cmax is r, diff is 1, so hue =
        /// (0+360)%360 = 0, sat = 1 and val = 1, and the marker goes to (97.5, 0).
        /// </summary>
        public void SetColor(Color color)
        {
            float r = color.R / 255f;
            float g = color.G / 255f;
            float b = color.B / 255f;

            float cmax = Math.Max(r, Math.Max(g, b));
            float cmin = Math.Min(r, Math.Min(g, b));

            float diff = cmax - cmin;

            if (cmax == cmin)
            {
                hue = 0;
            }
            else if (cmax == r)
            {
                hue = (60 * ((g - b) / diff) + 360) % 360;
            }
            else if (cmax == g)
            {
                hue = (60 * ((b - r) / diff) + 120) % 360;
            }
            else
            {
                hue = (60 * ((r - g) / diff) + 240) % 360;
            }

            // For black, `sat` is left at its previous value instead of dividing by zero.
            if (cmax > 0)
            {
                sat = diff / cmax;
            }

            val = cmax;

            color_picker_fill.Color = color;
            on_color_change?.Invoke(color);
            text_hex.Text = ColorUtility.GetHex(color);

            float rad = MathHelper.ToRadians(hue);
            // Y is negated because screen Y grows downward, so hue 90 places the marker straight
            // above the centre.
            Vector2 loc = new Vector2((float)Math.Cos(rad), -(float)Math.Sin(rad));
            loc *= Wheel_size * sat;
            color_picker.Location_local = loc;

            // The overrides are applied after the marker and swatch use the computed values. This
            // way only the stored state, and therefore the sliders, keep the exact slider numbers.
            if (lhue >= 0)
                hue = lhue;

            if (lsat >= 0)
                sat = lsat;

            if (lval >= 0)
                val = lval;
        }

        /// <summary>
        /// Writes back the adjusted values from `GetColors`, so the `good_colors` limits persist in
        /// the picker's state and in the sliders.
        /// </summary>
        public Color GetColor()
        {
            GetColors(out float hue, out float sat, out float val);
            this.hue = hue;
            this.sat = sat;
            this.val = val;
            return GetColor(hue, sat, val);
        }

        /// <summary>
        /// HSV to RGB by 60 degree sector, rounded with +0.5. For hue 90, sat 1, val 1: hue is 1.5,
        /// so sector 1 and frac 0.5, giving q = (int)(127.5+0.5) = 128 and Color(128,255,0). Hue
        /// 360 gives sector 0 with frac 0, which is red again.
        /// </summary>
        public static Color GetColor(float hue, float sat, float val)
        {
            hue /= 60;
            int type = (int)hue % 6;
            float frac = hue - (int)hue;

            val *= 255;
            int v = (int)(val + 0.5f);
            int p = (int)(val * (1f - sat) + 0.5f);
            int q = (int)(val * (1f - frac * sat) + 0.5f);
            int t = (int)(val * (1f - (1f - frac) * sat) + 0.5f);

            if (type == 0) return new Color(v, t, p);
            if (type == 1) return new Color(q, v, p);
            if (type == 2) return new Color(p, v, t);
            if (type == 3) return new Color(p, q, v);
            if (type == 4) return new Color(t, p, v);
            return new Color(v, p, q);
        }

        /// <summary>
        /// Removing the parent's existing nested controls first leaves at most one nested popup per
        /// parent. The popup is then positioned and clamped to the window size.
        /// </summary>
        private void Attach(IControl parent)
        {
            parent.Ui.RemoveNestedControlsByParent(parent);
            parent.Ui.AddControl(Main_control);
            parent.Ui.AddNestedControl(Main_control, parent);
            ControlPlacement.MoveAutoControl(parent, Main_control);
            ControlPlacement.ClampToScreen(Main_control, engine.Window_control.GWidth, engine.Window_control.GHeight);
        }

        private void AttachAbove(IControl parent)
        {
            parent.Ui.RemoveNestedControlsByParent(parent);
            parent.Ui.AddControl(Main_control);
            parent.Ui.AddNestedControl(Main_control, parent);
            ControlPlacement.MoveAboveMiddleControl(parent, Main_control);
            ControlPlacement.ClampToScreen(Main_control, engine.Window_control.GWidth, engine.Window_control.GHeight);
        }

        private void GetColors(out float hue, out float sat, out float val)
        {
            // Wraps hue by at most one turn, enough for slider and wheel ranges of 0..360.
            if (this.hue < 0)
            {
                this.hue += 360;
            }
            else if (this.hue > 360)
            {
                this.hue -= 360;
            }

            hue = this.hue;
            sat = this.sat;
            val = this.val;

            // With `good_colors`, value has a floor of 0.2. Saturation is capped for hues below 25
            // or above 200, and hues from 25 to 200 pass through.
            if (!good_colors) return;

            if (val < 0.2f)
            {
                val = 0.2f;
            }

            if (hue >= 25 && hue <= 200) 
                return;

            // `limit` grows with value and with nearness to the hue ends. At hue 0 and val 1,
            // limit is 1, so sat is at most 0.75. At hue 300 and val 0.2, limit is 0.6, so sat is
            // at most 0.85.
            float limit = val * 0.5f + 0.5f;

            if (hue < 25)
            {
                limit *= Math.Min(1 - hue / 25, 1);
            }
            else
            {
                limit *= Math.Min((hue - 200) / 25, 1);
            }

            sat = Math.Min(sat, 1 - limit * 0.25f);
        }

        private void GetMainGrid()
        {
            // Three columns by four rows. Column 0 is a fixed `Height` pixels for the wheel and
            // column 2 is one button wide for the close button. Row 1 is one button high and the
            // other cells share the rest by weight.
            main_grid = new Grid(new ContentRectangle(0, 0, Width + MainData.Size_button, Height), 3, 4, SizeType.Weight);
            // Starts transparent and fades in over 0.15 s. The close animation fades out the same
            // way.
            main_grid.Opacity = 0;
            main_grid.SetAnimation(AnimationPresets.Opacity(1, 0.15f));
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.15f));

            main_grid.SetColumn(0, SizeType.Pixels, Height);
            main_grid.SetColumn(2, SizeType.Pixels, MainData.Size_button);

            main_grid.SetRow(1, SizeType.Pixels, MainData.Size_button);

            Image outline = new Image(ContentRectangle.Stretched, MainData.Panel_blur_shadow);
            // The shadow outline spans every cell, behind the rest.
            main_grid.Transfer(outline, 0, 0, main_grid.Columns_count, main_grid.Rows_count);

            Button b = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_close, engine).Control;
            GeneralTooltips.AttachCloseAbove(b, engine);
            main_grid.Transfer(b, main_grid.Columns_count - 1, 0);
            b.OnButtonPress += () => main_grid.CloseWithAnimation(true);

            // A mouse press on the popup closes it when the UI close hotkey is held.
            main_grid.OnMouseActionPress += () =>
            {
                if (Hotkeys.UIClosePressed())
                {
                    main_grid.CloseWithAnimation(true);
                }
            };
        }

        private void GetHexBlock()
        {
            IControl bar = TypeBarUI.Get(ContentRectangle.Stretched, out TextBlock block, engine);
            text_hex = block;
            text_hex.horizontal_alignment = HorizontalAlignment.Center;
            // Six characters fit an RRGGBB code.
            text_hex.character_limit = 6;
            text_hex.OnTypedTextChange += () =>
            {
                // Typing a hex code replaces the colour and fires the callback on every keystroke.
                // A typed colour replaces any pending slider values.
                lval = lhue = lsat = -1;
                SetColor(ColorUtility.GetColorFromHex(text_hex.Text));
            };

            main_grid.Transfer(bar, 1, 3);
        }

        private void GetHSBControls()
        {
            Panel panel = new Panel(ContentRectangle.Stretched, MainData.Panel_general);
            panel.use_multi_texture = true;
            // One background panel sits behind the three slider rows in column 1, with one slider
            // per row.
            main_grid.Transfer(panel, 1, 0, 1, 3);

            main_grid.Transfer(GetSlider("H", 0, 360, () => hue, SetHue), 1, 0);
            main_grid.Transfer(GetSlider("S", 0, 1, () => sat, SetSaturation), 1, 1);
            main_grid.Transfer(GetSlider("V", 0, 1, () => val, SetValue), 1, 2);
        }

        private void SetSaturation(float value)
        {
            lsat = sat = value;
        }

        private void SetHue(float value)
        {
            lhue = hue = value;
        }

        private void SetValue(float value)
        {
            lval = val = value;
        }

        private IControl GetSlider(string name, float min, float max, Func<float> get, Action<float> set)
        {
            ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);

            Label label = LabelPresets.GetBold(name, engine);
            label.Margin_local = new FloatSpace(MainData.Margin_content);
            collection.Transfer(label);
            // The label is sized before its width is read, so the slider's left margin starts just
            // past the label.
            label.TryUpdateSize();

            // The slider reads its position through `get`, so it follows changes to the fields.
            IControl slider = SliderPresets.GetHorizontal(min, max, get, (float value) =>
            {
                set(value);
                SetColor(GetColor());
            }, engine);

            slider.Margin_local = new FloatSpace(label.Size_local_total.X, MainData.Margin_content, MainData.Margin_content, MainData.Margin_content);
            collection.Transfer(slider);

            return collection;
        }

        private void GetColorWheel()
        {
            ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);

            Panel dotted = new Panel(ContentRectangle.Stretched, MainData.Panel_general);
            // Left margin of half the column width.
            dotted.Margin_local = new FloatSpace(Height / 2, 0, 0, 0);
            dotted.use_multi_texture = true;
            collection.Transfer(dotted);

            color_wheel = new Panel(MainData.Panel_color_wheel);
            color_wheel.horizontal_alignment = HorizontalAlignment.Center;
            color_wheel.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(color_wheel);

            GetColorWheelPicker();

            // The marker zooms to 1.3 while hovered and to 1.15 while pressed.
            color_wheel.OnMouseEnter += () =>
            {
                color_picker_trim.SetAnimation(AnimationPresets.Zoom(1.3f, 0.1f));
                PointerControl.Set(PointerControl.PointerType.Hand);
            };
            color_wheel.OnMouseLeave += () =>
            {
                color_picker_trim.SetAnimation(AnimationPresets.Zoom(1, 0.1f));
                PointerControl.Set(PointerControl.PointerType.Default);
            };
            color_wheel.OnMouseRelease += () =>
            {
                color_picker_trim.SetAnimation(AnimationPresets.Zoom(1.3f, 0.1f));
            };
            color_wheel.OnMousePress += () =>
            {
                color_picker_trim.SetAnimation(AnimationPresets.Zoom(1.15f, 0.1f));
            };
            color_wheel.OnMouseHold += OnWheelMouseHold;

            // The wheel fills column 0 across all four rows.
            main_grid.Transfer(collection, 0, 0, 1, 4);
        }

        private void GetColorWheelPicker()
        {
            // A zero-sized container centred on the wheel, so `Location_local` is an offset from
            // the wheel's centre. It is hidden from mouse handling.
            color_picker = new ControlContainer(ContentRectangle.Zero);
            color_picker.horizontal_alignment = HorizontalAlignment.Center;
            color_picker.vertical_alignment = VerticalAlignment.Center;
            color_picker.Mouse_visible = false;
            color_wheel.TransferContent(color_picker);

            color_picker_trim = new Panel(MainData.Picker_trim);
            color_picker_trim.horizontal_alignment = HorizontalAlignment.Center;
            color_picker_trim.vertical_alignment = VerticalAlignment.Center;
            color_picker.TransferContent(color_picker_trim);

            color_picker_fill = new Image(MainData.Picker_fill);
            color_picker_fill.horizontal_alignment = HorizontalAlignment.Center;
            color_picker_fill.vertical_alignment = VerticalAlignment.Center;
            color_picker_trim.TransferContent(color_picker_fill);
        }

        private void OnWheelMouseHold()
        {
            // Ignores holds after the wheel has left the UI or while it is closing.
            if (color_wheel.Ui == null || color_wheel.Closing) return;

            ContentRectangle rectangle = color_wheel.GetRectangleGlobal();

            Vector2 center = rectangle.global.Center;
            Vector2 mouse = color_wheel.Ui.Mouse.Position.ToVector2();

            // Distance is clamped to the radius scaled by the wheel's zoom, keeping the marker
            // inside the wheel.
            float distance = Math.Min(Vector2.Distance(center, mouse), Wheel_size * color_wheel.Zoom);

            mouse -= center;
            mouse.Normalize();
            mouse *= distance;

            // Divided by the marker's zoom so the offset stays in the wheel's unscaled space.
            color_picker.Location_local = mouse / color_picker.Zoom;
            mouse.Normalize();

            // The arc cosine gives 0..180 degrees. Positions below the centre (positive Y) are
            // mirrored to 360 - deg, which matches the negated sine in `SetColor`. For example, 50
            // px straight above the centre at zoom 1 gives hue 90 and sat 50/97.5 ≈ 0.51.
            float deg = MathHelper.ToDegrees((float)Math.Acos(Vector2.Dot(mouse, Vector2.UnitX) / 1));

            if (mouse.Y > 0)
            {
                deg = 360 - deg;
            }

            // A wheel pick replaces any pending slider values.
            lval = lhue = lsat = -1;

            hue = deg;
            sat = distance / Wheel_size / color_wheel.Zoom;

            // `SetColor` is skipped here. The hex text, swatch and callback are updated directly,
            // and the marker keeps the position just set.
            Color color = GetColor();
            text_hex.Text = ColorUtility.GetHex(color);
            color_picker_fill.Color = color;
            on_color_change(color);
        }
    }
}
