/*
 * Builds the top-right HUD for game time. It holds a backing panel, a wall-clock readout, four sky
 * strips shaded by time of day, a month-progress arrow, speed buttons, a date label and a settings
 * button. The constructor builds every part in a fixed order and adds the collection to the scene
 * UI. After that the owner calls Update, which fills the date and turns the arrow. Speed buttons
 * do not change Session.Speed themselves: they add a CommandTime to Session.Commands, and each
 * button's enabled state follows the current Session.Speed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using System;
using static IXVIRO.GameWorld.Session;

namespace IXVIRO.UI
{
    public class TimeUI
    {
        private readonly Session Session;
        private readonly Company Company;

        private ControlCollection main_collection;
        /// <summary>
        /// Set by GetDate and written by Update, so GetDate must run before the first Update.
        /// </summary>
        private Label label_date;
        /// <summary>
        /// Created in GetDaytime and turned by Update.
        /// </summary>
        private RotatedUISprite arrow_sprite;

        public IControl Main_control => main_collection;

        public TimeUI(GameScene scene)
        {
            Session = scene.Session;
            Company = Session.GetPlayer();
            GetMainControl();
            GetRealTimeClock();
            GetDaytime();
            GetTimeControls();
            GetDate();
            GetSettings();
            scene.UI.AddControl(main_collection);
        }

        /// <summary>
        /// Maps one session day (Second from 0 to 86400) onto the whole current month. At Second
        /// 43200 in a 30-day month, 0.5 × 30 = 15, so the label shows day 16. Second 0 gives day 1.
        /// </summary>
        public void Update()
        {
            float day = 86400;
            int days = (int)((Session.Second / day) * DateTime.DaysInMonth((int)Session.Year, (int)Session.Month)) + 1;
            label_date.Text = StrConversions.Date(Session.Year, Session.Month, days);
            // The target angle sweeps from -115 at the start of the day to +30 at its end; at
            // midday it is -42.5.
            float angle = -115 + 145 * Session.Second / day;
            // Each call moves the arrow 20% of the way to the target, so it eases instead of
            // snapping. From -115 toward -42.5, the first step lands at -100.5. When the day
            // wraps, the arrow swings back over several calls.
            arrow_sprite.angle = arrow_sprite.angle * 0.8f + angle * 0.2f;
        }

        /// <summary>
        /// Creates the 410×138 right-aligned root collection with its shaded, stretched backing
        /// panel. mouse_pass is set on the backing panel.
        /// </summary>
        private void GetMainControl()
        {
            main_collection = new(new(0, 0, GetWidth(), GetHeight()))
            {
                horizontal_alignment = HorizontalAlignment.Right
            };
            Panel panel_back = new(ContentRectangle.Stretched, MainData.Panel_time_back)
            {
                Effect = MainData.Shader_overlay_with_back.Effect,
                use_multi_texture = true,
                mouse_pass = true
            };
            main_collection.Transfer(panel_back);

            // Opacity and zoom start at 0 so the open animation fades and scales the panel in over
            // 0.2 seconds; the close animation reverses both.
            main_collection.Opacity = 0;
            main_collection.Zoom_local = 0;
            Animation animation_open = AnimationPresets.Opacity(1, 0.2f, Keyframe.EaseOut);
            animation_open.Add(AnimationPresets.Zoom(1f, 0.2f, Keyframe.EaseOut));
            main_collection.SetAnimation(animation_open);
            Animation animation_close = AnimationPresets.Opacity(0, 0.2f, Keyframe.EaseIn);
            animation_close.Add(AnimationPresets.Zoom(0f, 0.2f, Keyframe.EaseIn));
            main_collection.SetCloseAnimation(animation_close);
        }

        private int GetWidth() => 410;

        private int GetHeight() => 138;

        /// <summary>
        /// Places the 257×51 date strip at the top and adds an empty bold label, which Update fills
        /// each call.
        /// </summary>
        private void GetDate()
        {
            Panel panel_date = new(new ContentRectangle(0, 0, 257, GetDateHeight()), MainData.Panel_time_date)
            {
                Margin_local = new(6, 0),
                snaps_to_pixel = true,
                use_multi_texture = true
            };
            main_collection.Transfer(panel_date);
            label_date = LabelPresets.GetBold("", Session.Scene.Engine);
            label_date.horizontal_alignment = HorizontalAlignment.Center;
            label_date.snaps_to_pixel = true;
            panel_date.TransferContent(label_date);
        }

        private int GetDateHeight() => 51;

        /// <summary>
        /// Puts the four speed buttons in a 187×40 strip directly under the date panel. Its y
        /// offset is the date height, so changing GetDateHeight moves both.
        /// </summary>
        private void GetTimeControls()
        {
            Panel panel_controls = new(new ContentRectangle(35, GetDateHeight(), 187, 40), MainData.Panel_time_controls)
            {
                Margin_local = new(5, 0, 0, 4),
                snaps_to_pixel = true,
                use_multi_texture = true
            };
            main_collection.Transfer(panel_controls);
            Grid grid_controls = new(ContentRectangle.Stretched, 4, 1, SizeType.Weight)
            {
                Margin_local = new(0, 1, 0, 0)
            };
            panel_controls.TransferContent(grid_controls);
            // The end columns get weight 1.2; their buttons use different panel textures (a and
            // c), and their icons are nudged by 5 and -4.
            grid_controls.SetColumn(0, SizeType.Weight, 1.2f);
            grid_controls.SetColumn(3, SizeType.Weight, 1.2f);

            ButtonItem button_pause = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_pause, Session.Scene.Engine, null, MainData.Panel_time_controls_button_a, MainData.Sound_button_04_press, MainData.Sound_button_04_hover);
            button_pause.Icon.Location_local = new(5, 0);
            button_pause.Control.OnButtonPress += Pause;
            button_pause.Control.OnMouseStillTime += delegate
            {
                GetPauseTooltip(button_pause.Control);
            };
            grid_controls.Transfer(button_pause.Control, 0, 0, 1, 1);

            Button button_play = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_play, Session.Scene.Engine, null, MainData.Panel_time_controls_button_b, MainData.Sound_button_04_press, MainData.Sound_button_04_hover).Control;
            button_play.OnButtonPress += Play;
            button_play.OnMouseStillTime += delegate
            {
                GetPlayTooltip(button_play);
            };
            grid_controls.Transfer(button_play, 1, 0, 1, 1);

            Button button_fast = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_fast, Session.Scene.Engine, null, MainData.Panel_time_controls_button_b, MainData.Sound_button_04_press, MainData.Sound_button_04_hover).Control;
            button_fast.OnButtonPress += Fast;
            button_fast.OnMouseStillTime += delegate
            {
                GetFastTooltip(button_fast);
            };
            grid_controls.Transfer(button_fast, 2, 0, 1, 1);

            ButtonItem button_fastest = ButtonPresets.Icon(ContentRectangle.Stretched, MainData.Icon_fastest, Session.Scene.Engine, null, MainData.Panel_time_controls_button_c, MainData.Sound_button_04_press, MainData.Sound_button_04_hover);
            button_fastest.Icon.Location_local = new(-4, 0);
            button_fastest.Control.OnButtonPress += Fastest;
            button_fastest.Control.OnMouseStillTime += delegate {
                GetFastestTooltip(button_fastest.Control);
            };
            grid_controls.Transfer(button_fastest.Control, 3, 0, 1, 1);

            // Each update, the button for the current speed is disabled, which marks it as active
            // and stops it being pressed again.
            panel_controls.OnUpdate += delegate
            {
                button_pause.Control.Enabled = Session.Speed != PlaySpeed.Pause;
                button_play.Enabled = Session.Speed != PlaySpeed.Play;
                button_fast.Enabled = Session.Speed != PlaySpeed.Fast;
                button_fastest.Control.Enabled = Session.Speed != PlaySpeed.Fastest;
            };
        }

        /// <summary>
        /// Queues a pause request for Session.Player; the speed change happens through the command
        /// list, not here.
        /// </summary>
        private void Pause()
        {
            Session.Commands.Add(new CommandTime(Session.Player, PlaySpeed.Pause));
        }

        /// <summary>
        /// Shows the pause hotkey followed by its localized name in a tooltip below the button once
        /// the mouse rests on it.
        /// </summary>
        private void GetPauseTooltip(IControl parent)
        {
            TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.Toggle_pause) + " " + Localization.GetHotkeys("Toggle_Pause"), Session.Scene.Engine, false, MainData.Icon_pause).AddToControlBellow(parent, parent.Ui);
        }

        private void Play()
        {
            Session.Commands.Add(new CommandTime(Session.Player, PlaySpeed.Play));
        }

        private void GetPlayTooltip(IControl parent)
        {
            TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.Speed_play) + " " + Localization.GetHotkeys("Speed_Normal"), Session.Scene.Engine, false, MainData.Icon_play).AddToControlBellow(parent, parent.Ui);
        }

        private void Fast()
        {
            Session.Commands.Add(new CommandTime(Session.Player, PlaySpeed.Fast));
        }

        private void GetFastTooltip(IControl parent)
        {
            TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.Speed_fast) + " " + Localization.GetHotkeys("Speed_Fast1"), Session.Scene.Engine, false, MainData.Icon_fast).AddToControlBellow(parent, parent.Ui);
        }

        private void Fastest()
        {
            Session.Commands.Add(new CommandTime(Session.Player, PlaySpeed.Fastest));
        }

        private void GetFastestTooltip(IControl parent)
        {
            TooltipPreset.Get(Hotkeys.GetHotkey(GameKeys.Speed_fastest) + " " + Localization.GetHotkeys("Speed_Fastest"), Session.Scene.Engine, false, MainData.Icon_fastest).AddToControlBellow(parent, parent.Ui);
        }

        /// <summary>
        /// Adds the cogwheel button at (227, 44), 40×39, with its own textures and sounds; pressing
        /// it opens the main menu.
        /// </summary>
        private void GetSettings()
        {
            Button button = ButtonPresets.Icon(new(227, 44, 40, 39), MainData.Icon_cogwheel, Session.Scene.Engine, MainData.Panel_time_settings, MainData.Panel_time_settings_hover, MainData.Sound_button_01_press, MainData.Sound_button_01_hover).Control;
            button.use_multi_texture = true;
            button.Margin_local = new(4);
            main_collection.Transfer(button);
            button.OnMouseStillTime += delegate
            {
                GetSettingsTooltip(button);
            };
            button.OnButtonPress += delegate
            {
                MainMenu.MainMenuUI.Open(Session.Scene.Engine);
            };
        }

        /// <summary>
        /// Adds a half-transparent panel 90 px left of the collection showing the computer's local
        /// time without seconds. At 14:05:30 the value passed is 50730 seconds.
        /// </summary>
        private void GetRealTimeClock()
        {
            Panel panel = new(new(-90, 0, 100, MainData.Size_button), MainData.Panel_button_settings_item);
            panel.Color = Color.White * 0.5f;
            panel.Mouse_visible = false;
            Label text = LabelPresets.GetDefault("", Session.Scene.Engine);
            text.horizontal_alignment = HorizontalAlignment.Center;
            panel.TransferContent(text);
            panel.OnUpdate += delegate {
                // The text keeps refreshing while the real_clock setting is off; only the opacity
                // drops to 0.
                panel.Opacity = Main.Settings.real_clock ? 1 : 0;
                DateTime now = DateTime.Now;
                text.Text = StrConversions.GetTimeNoSeconds((int)now.TimeOfDay.TotalSeconds);
            };
            main_collection.Transfer(panel);
        }

        private void GetSettingsTooltip(IControl parent)
        {
            TooltipPreset.Get(Localization.GetMainMenu("tooltip_menu"), Session.Scene.Engine, false).AddToControlBellow(parent);
        }

        /// <summary>
        /// Builds four sky strips that share one effect, then the month arrow and its hub. sky_a's
        /// hook sets the projection sized to the UI root, the four daytime textures and the day
        /// fraction. The b, c and d hooks only change t, so they reuse what sky_a left on the
        /// shared effect.
        /// </summary>
        private void GetDaytime()
        {
            Panel sky_a = new(MainData.Panel_sky_a);
            sky_a.use_multi_texture = true;
            sky_a.Effect = MainData.Shader_ui_sky.Effect;
            sky_a.horizontal_alignment = HorizontalAlignment.Right;
            main_collection.Transfer(sky_a);

            Panel sky_b = new(MainData.Panel_sky_b);
            sky_b.use_multi_texture = true;
            sky_b.Effect = MainData.Shader_ui_sky.Effect;
            sky_b.horizontal_alignment = HorizontalAlignment.Right;
            main_collection.Transfer(sky_b);

            Panel sky_c = new(MainData.Panel_sky_c);
            sky_c.use_multi_texture = true;
            sky_c.Effect = MainData.Shader_ui_sky.Effect;
            sky_c.horizontal_alignment = HorizontalAlignment.Right;
            main_collection.Transfer(sky_c);

            Panel sky_d = new(MainData.Panel_sky_d);
            sky_d.use_multi_texture = true;
            sky_d.Effect = MainData.Shader_ui_sky.Effect;
            sky_d.horizontal_alignment = HorizontalAlignment.Right;
            main_collection.Transfer(sky_d);

            GraphicsDevice device = Session.Scene.Engine.Device;
            Effect effect = MainData.Shader_ui_sky.Effect;
            float day = 86400;
            sky_a.BeforeEffect += delegate
            {
                Matrix.CreateOrthographicOffCenter(0, ((IControl)sky_a.Ui.controls).Size.X, ((IControl)sky_a.Ui.controls).Size.Y, 0, 0, -1, out Matrix projection);
                MainData.Shader_ui_sky.SetMatrix(projection);
                // The ?. operator skips any parameter name the shader does not define.
                effect.Parameters["SpriteTextureA"]?.SetValue(MainData.Texture_daytime_morning.Get(Session.Scene.Engine).GetTexture2D(device));
                effect.Parameters["SpriteTextureB"]?.SetValue(MainData.Texture_daytime_day.Get(Session.Scene.Engine).GetTexture2D(device));
                effect.Parameters["SpriteTextureC"]?.SetValue(MainData.Texture_daytime_evening.Get(Session.Scene.Engine).GetTexture2D(device));
                effect.Parameters["SpriteTextureD"]?.SetValue(MainData.Texture_daytime_night.Get(Session.Scene.Engine).GetTexture2D(device));
                effect.Parameters["time"]?.SetValue(Session.Second / day);
                // offset shifts all four strips with the camera's X position. At camera X 0,
                // offset is 2, which gives t = 1, 2, 3 and 0 for strips a, b, c and d. Moving the
                // camera 400.75 units shifts every t by 4, a full cycle.
                float offset = (Session.Scene.Camera.Position.X / 400.75f + 0.5f) * 4;
                effect.Parameters["t"]?.SetValue((3 + offset % 4) % 4);
            };

            sky_b.BeforeEffect += delegate
            {
                float offset = (Session.Scene.Camera.Position.X / 400.75f + 0.5f) * 4;
                effect.Parameters["t"]?.SetValue((0 + offset) % 4);
            };
            sky_c.BeforeEffect += delegate
            {
                float offset = (Session.Scene.Camera.Position.X / 400.75f + 0.5f) * 4;
                effect.Parameters["t"]?.SetValue((1 + offset) % 4);
            };
            sky_d.BeforeEffect += delegate
            {
                float offset = (Session.Scene.Camera.Position.X / 400.75f + 0.5f) * 4;
                effect.Parameters["t"]?.SetValue((2 + offset) % 4);
            };

            // The sprite's origin is the left-middle point, so the arrow rotates about its base.
            arrow_sprite = new((GameSprite)MainData.Plane_arrow, new(0, MainData.Plane_arrow.Height / 2f));
            sky_d.OnMouseStillTime += delegate
            {
                GeneralTooltips.GetMonth(Session.Scene.Engine).AddToControlBellow(sky_d);
            };

            // The arrow sits at (-43, 39) at half size and ignores the mouse, so the sky tooltip
            // still works under it.
            Image image = new(ContentRectangle.Zero, arrow_sprite)
            {
                horizontal_alignment = HorizontalAlignment.Right,
                Zoom_local = 0.5f,
                Location = new(-43, 39),
                Mouse_visible = false
            };
            main_collection.Transfer(image);

            Panel core = new(MainData.Panel_clock_core)
            {
                horizontal_alignment = HorizontalAlignment.Right
            };
            // The core panel is offset by half its size, which centres it on the arrow's pivot at
            // (-43, 39) and covers the arrow's base.
            core.Location_local = new(-43 + core.Size_local.X / 2, 39 - core.Size_local.Y / 2);
            core.use_multi_texture = true;
            main_collection.Transfer(core);
        }
    }
}
