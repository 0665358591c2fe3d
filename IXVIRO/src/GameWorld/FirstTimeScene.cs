/*
 * Runs the first-launch flow on a black background: a sprite fades in, then three menus come one
 * after another, for language, units of measurement and currency, and an analytics prompt follows.
 * Each menu is built by its own method. A button handler closes the current menu with an animation
 * and calls the method for the next menu, and back buttons call the method for the previous one.
 * The handlers write their choices into Main.Settings, and each new menu moves UI navigation focus
 * to its preselected button. Answering the analytics prompt saves the settings and fades out to a
 * new GameScene.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;

namespace IXVIRO.GameWorld
{
    /// <summary>
    /// A scene that is shown when the game is first launched, letting the player pick language, units and currency.
    /// </summary>
    public class FirstTimeScene : Scene
    {
        // Data
        /// <summary>
        /// The loading screen texture.
        /// </summary>
        private GameTexture? sprite_texture;
        /// <summary>
        /// The loading screen sprite.
        /// </summary>
        private GameSprite? sprite;
        /// <summary>
        /// The loading screen displaying sprite.
        /// </summary>
        private Image? sprite_control;

        /// <summary>
        /// Creates a first time scene.
        /// </summary>
        public FirstTimeScene() { this.background = Color.Black; }
        /// <summary>
        /// Initialises sprites and texture of the scene.
        /// </summary>
        protected override void InternalInitialise()
        {
            base.InternalInitialise();

            // Texture
            DataSavingSection loaded_section = new DataSavingSection("", "Loading");
            // The texture comes from the "Loading" data section when that section holds any files,
            // looked up there by the ID of first_time.png. Otherwise the same file name is loaded
            // directly from the data path.
            loaded_section.LoadFilesOnly(this.Engine.Data_path);
            if (loaded_section.Files.Count > 0) { this.sprite_texture = new GameTexture(Engine.Device, loaded_section, loaded_section.GetFileID("first_time.png")); }
            else { this.sprite_texture = new GameTexture(Engine.Device, Main.GetDataPath() + "first_time.png"); }
            // Sprite
            this.sprite = new GameSprite(sprite_texture);
            this.sprite_control = new Image(this.sprite);
            this.sprite_control.horizontal_alignment = HorizontalAlignment.Center;
            this.sprite_control.vertical_alignment = VerticalAlignment.Top;
            this.sprite_control.Absolute_zoom = true;
            // The image starts fully transparent so that the animation below fades it in.
            this.sprite_control.Opacity = 0.0f;
            this.UI.AddControl(this.sprite_control);

            // The saved UI zoom is applied before the image is sized to the screen.
            this.UI.SetZoom(Main.Settings.ui_zoom);
            LoadingScene.AutoSizeImage(this.sprite, this.sprite_control, Engine);

            Animation animation = AnimationPresets.Opacity(0.0f, 0.5f);
            // Two more keyframes are appended to the first track of the opacity preset: an eased
            // one with value 0.9 and a last one with value 1.
            animation.Keyframes[0].AddKeyframe(new Keyframe(0.9f, Keyframe.EaseOut), 2.0f);
            animation.Keyframes[0].AddKeyframe(new Keyframe(1), 1.0f);
            this.sprite_control.SetAnimation(animation);

            // The language menu is the first step of the flow and is added to the UI after the
            // sprite.
            GetLanguageSelect();
        }
        protected override void InternalSizeChange()
        {
            base.InternalSizeChange();
            // Sizing is skipped while the texture is null, before InternalInitialise has created
            // the sprite.
            if (this.sprite_texture is not null) { LoadingScene.AutoSizeImage(this.sprite, this.sprite_control, Engine); }
        }
        /// <summary>
        /// Updates the scene.
        /// </summary>
        protected override void InternalUpdate(GameTime game_time)
        {
            base.InternalUpdate(game_time);
        }
        /// <summary>
        /// Draws the scene.
        /// </summary>
        protected override void InternalDraw()
        {
            // Clears to black before the base draw, so any area the UI leaves uncovered stays
            // black.
            Engine.Device.Clear(Color.Black);
            base.InternalDraw();
        }

        /// <summary>
        /// Retrieves and transfers language select options.
        /// </summary>
        private void GetLanguageSelect()
        {
            // The list is 500 wide and its height starts at zero. The height is set once all
            // language buttons are in.
            ControlCollection _collection = new ControlCollection(new ContentRectangle(0, 0, 500, 0, 1));
            _collection.horizontal_alignment = HorizontalAlignment.Center;
            _collection.vertical_alignment = VerticalAlignment.Center;
            _collection.Opacity = 0.0f;
            _collection.SetAnimation(AnimationPresets.Opacity(1, 2));
            ScrollSettings _settings = ContentPreset.GetScrollSettings();
            IControl _scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, _collection, _settings);
            _scroll.Margin_local = new FloatSpace(64);
            _scroll.Opacity = 0.0f;
            _scroll.SetAnimation(AnimationPresets.Opacity(1, 2));
            // This close animation plays when a language button calls CloseWithAnimation three
            // parents up from itself.
            _scroll.SetCloseAnimation(AnimationPresets.Opacity(0, 0.25f));
            _collection.OnSizeChange += delegate
            {
                // Short lists are centred in the scroll view. Lists taller than the view are
                // top-aligned so they scroll from their first item.
                if (_collection.Size.Y < _scroll.Size.Y) { _collection.vertical_alignment = VerticalAlignment.Center; }
                else { _collection.vertical_alignment = VerticalAlignment.Top; }
            };

            string[] _languages = UserSettings.Languages;
            int _current = 0;
            for (int i = 0; i < _languages.Length; i++)
            {
                Button _control = GetLanguageButton(_languages[i]);
                // Buttons are stacked by index. With a total button height of 64, the button at i
                // = 2 sits at y = 128.
                _control.Location_local = new Vector2(0, i * _control.Size_local_total.Y);
                _control.OnMouseEnter += () => _settings.focus(_control);
                _collection.Transfer(_control);
                // Remembers the index of "en" for initial focus. If no language is "en", the first
                // button keeps the focus.
                if (_languages[i] == "en") { _current = i; }
            }
            // The height is the button count times the first button's height, so every button is
            // taken to be as tall as the first. For example, 5 buttons of 64 give 320.
            _collection.Size_local = new Vector2(500, _collection.Count * _collection[0].Size_local_total.Y);
            NavigationLinks.CreateTopDown(_collection);
            this.UI.AddControl(_scroll);

            // Keyboard or gamepad navigation and mouse input stay off while the list fades in.
            UI.Navigation.enabled = false;
            _collection.Mouse_visible = false;
            _collection.OnAnimationEnd += delegate
            {
                _collection.Mouse_visible = true;
                UI.Navigation.enabled = true;
                // The handler runs on each animation end of the list. It re-enables input and
                // focuses the remembered button.
                UI.Navigation.UpdateControl(_collection[_current]);
            };
        }
        /// <summary>
        /// Gets a back button.
        /// </summary>
        private Button GetBackButton()
        {
            string _back = Localization.GetGeneral("back");
            // For any language other than English, the English word is appended so the label can
            // be read either way.
            if (Localization.Language != "en") { _back += " / Back"; }
            return GetButton(_back);
        }
        /// <summary>
        /// Gets a language button.
        /// </summary>
        private Button GetLanguageButton(string language)
        {
            Button _button = GetButton(Localization.GetLanguages(language));
            _button.OnButtonPress += delegate ()
            {
                Main.Connection.SendFlag("lang", language, false);
                // Localization is reloaded before GetMetricSelect runs, so the next menu is built
                // with strings in the chosen language.
                Localization.Reload(language, Engine);
                GetMetricSelect();

                _button.Parent.Mouse_visible = false;
                // Closes the ancestor three levels up from the button, which holds the whole
                // scrolling list.
                _button.Parent.Parent.Parent.CloseWithAnimation(true);
            };
            return _button;
        }

        /// <summary>
        /// Retrieves and transfers metric select options.
        /// </summary>
        private void GetMetricSelect()
        {
            // No child here is given a location; the Stack positions them itself.
            Stack _collection = new Stack(new ContentRectangle(0, 0, 500, 0, 1));
            _collection.horizontal_alignment = HorizontalAlignment.Center;
            _collection.vertical_alignment = VerticalAlignment.Center;
            _collection.Opacity = 0.0f;
            _collection.SetAnimation(AnimationPresets.Opacity(1, 2));
            _collection.SetCloseAnimation(AnimationPresets.Opacity(0, 0.25f));

            // Header
            Label _header = LabelPresets.GetMainMenu(Localization.GetMainMenu("units_of_measurement"), this.Engine);
            _header.horizontal_alignment = HorizontalAlignment.Center;
            _header.Zoom_local = 1.1f;
            // The margin is divided by the zoom so that, once the zoom is applied, it equals twice
            // Margin_content. For example, 16 / 1.1 ≈ 14.5 local units scale back to 16.
            _header.Margin_local = new FloatSpace(MainData.Margin_content * 2) / _header.Zoom_local;
            _header.Opacity = 0.5f;
            _collection.Transfer(_header);

            // Metric button
            Button _metric = GetButton(Localization.GetMainMenu("metric"));
            _collection.Transfer(_metric);
            // Imperial button
            Button _imperial = GetButton(Localization.GetMainMenu("imperial"));
            _collection.Transfer(_imperial);
            // Back button
            Button _back = GetBackButton();
            _collection.Transfer(_back);

            _metric.OnButtonPress += delegate
            {
                _metric.Parent.Mouse_visible = false;
                _metric.Parent.CloseWithAnimation(true);
                Main.Settings.metric = true;
                // The choice is stored before the currency menu is built.
                GetCurrencySelect();
            };
            _imperial.OnButtonPress += delegate
            {
                _imperial.Parent.Mouse_visible = false;
                _imperial.Parent.CloseWithAnimation(true);
                Main.Settings.metric = false;
                GetCurrencySelect();
            };
            _back.OnButtonPress += delegate
            {
                _back.Parent.Mouse_visible = false;
                _back.Parent.CloseWithAnimation(true);
                // Going back resets the unit choice to imperial before the language menu is
                // rebuilt.
                Main.Settings.metric = false;
                GetLanguageSelect();
            };

            // These links form a loop among the three buttons. The header is left out of
            // navigation.
            _metric.Links = new NavigationLinks(null, null, _imperial, _imperial, _imperial, _imperial);
            _imperial.Links = new NavigationLinks(null, null, _metric, _back, _metric, _back);
            _back.Links = new NavigationLinks(null, null, _imperial, _metric, _imperial, _metric);
            // Focus starts on the button that matches the current setting. When a back press on
            // the currency menu leads here, the setting is false, so imperial gets the focus.
            UI.Navigation.UpdateControl(Main.Settings.metric ? _metric : _imperial);

            this.UI.AddControl(_collection);
        }

        /// <summary>
        /// Retrieves and transfers currency select options.
        /// </summary>
        private void GetCurrencySelect()
        {
            // Built like the language list, but navigation is not switched off while it fades in,
            // and focus is set at once.
            ControlCollection _collection = new ControlCollection(new ContentRectangle(0, 0, 500, 0, 1));
            _collection.horizontal_alignment = HorizontalAlignment.Center;
            _collection.vertical_alignment = VerticalAlignment.Center;
            ScrollSettings _settings = ContentPreset.GetScrollSettings();
            IControl _scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, _collection, _settings);
            _scroll.Margin_local = new FloatSpace(64);
            _scroll.Opacity = 0.0f;
            _scroll.SetAnimation(AnimationPresets.Opacity(1, 2));
            _scroll.SetCloseAnimation(AnimationPresets.Opacity(0, 0.25f));
            _collection.OnSizeChange += delegate
            {
                if (_collection.Size.Y < _scroll.Size.Y) { _collection.vertical_alignment = VerticalAlignment.Center; }
                else { _collection.vertical_alignment = VerticalAlignment.Top; }
            };

            CurrencyEntity[] _currencies = MainData.Currencies;
            int _current = 0;
            for (int i = 0; i < _currencies.Length; i++)
            {
                Button _control = GetCurrencyButton(_currencies[i].Name);
                // Each button is pushed down by 2.5 button sizes to leave room for the header.
                // With a button total of 64 and Size_button 40, the button at i = 1 sits at 64 +
                // 100 = 164.
                _control.Location_local = new Vector2(0, i * _control.Size_local_total.Y + MainData.Size_button * 2.5f);
                _control.OnMouseEnter += () => _settings.focus(_control);
                _collection.Transfer(_control);
                // Preselects the saved currency. If no name matches, the first currency keeps the
                // focus.
                if (_currencies[i].Name == Main.Settings.currency) { _current = i; }
            }

            // Back button
            Button _back = GetBackButton();
            // The back button takes the next row after the last currency, with the same offset.
            _back.Location_local = new Vector2(0, _currencies.Length * _back.Size_local_total.Y + MainData.Size_button * 2.5f);
            _collection.Transfer(_back);
            _back.OnButtonPress += delegate
            {
                _back.Parent.Mouse_visible = false;
                _back.Parent.Parent.Parent.CloseWithAnimation(true);
                // Resets the unit choice, so the rebuilt unit menu focuses imperial.
                Main.Settings.metric = false;
                GetMetricSelect();
            };

            // Count here covers the currencies plus the back button, and two extra rows are added
            // before the header offset. For example, 3 currencies give (4 + 2) × 64 + 100.
            _collection.Size_local = new Vector2(500, (_collection.Count + 2) * _collection[0].Size_local_total.Y + MainData.Size_button * 2.5f);
            NavigationLinks.CreateTopDown(_collection);
            // Navigation links are created before the header is added, so the header is not
            // reachable by navigation.
            UI.Navigation.UpdateControl(_collection[_current]);

            Label _header = LabelPresets.GetMainMenu(Localization.GetCurrency("currency"), this.Engine);
            _header.horizontal_alignment = HorizontalAlignment.Center;
            _header.vertical_alignment = VerticalAlignment.Top;
            _header.Zoom_local = 1.1f;
            _header.Opacity = 0.5f;
            _header.Margin_local = new FloatSpace(MainData.Margin_content * 2) / _header.Zoom_local;
            // The header is transferred last, so it is not included in the Count used for the
            // height above.
            _collection.Transfer(_header);

            this.UI.AddControl(_scroll);
        }
        /// <summary>
        /// Gets a currency button.
        /// </summary>
        private Button GetCurrencyButton(string currency)
        {
            Button _button = GetButton(Localization.GetCurrency(currency));
            _button.OnButtonPress += delegate
            {
                // The currency is stored before Finish opens the analytics prompt.
                Main.Settings.currency = currency;
                _button.Parent.Mouse_visible = false;
                _button.Parent.Parent.Parent.CloseWithAnimation(true);
                Finish();
            };
            return _button;
        }

        /// <summary>
        /// Gets a button with the specified text.
        /// </summary>
        private Button GetButton(string text)
        {
            // Every menu button has a height of 1.6 button sizes and stretches across the list
            // width. Its label and icon go into the collection returned through the out parameter.
            Button _button = ButtonPresets.Get(new ContentRectangle(0, 0, 0, MainData.Size_button * 1.6f, 1), Engine, out ControlCollection _collection, null, MainData.Panel_gradient, false, MainData.Sound_button_03_press, MainData.Sound_button_03_hover);
            _button.horizontal_alignment = HorizontalAlignment.Stretch;

            Label _label = LabelPresets.GetMainMenu(text, this.Engine);
            _label.horizontal_alignment = HorizontalAlignment.Center;
            _collection.Transfer(_label);

            // Looks up the engine's gamepad key for index 20 and loads its icon sprite, which is
            // shown as a hint beside the label.
            string _key = this.Engine.Keys.GetGamepadKey(20);
            Image _icon = new Image(Engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(_key)));
            _icon.vertical_alignment = VerticalAlignment.Center;
            // Places the icon to the left of the label: the label's scaled X, minus the icon
            // width, minus one content margin.
            _icon.Location = new Vector2(_label.Location_local.X * _label.Zoom_local - _icon.Size_local.X - MainData.Margin_content, 0);
            _icon.Opacity = 0.0f;
            _collection.Transfer(_icon);

            // On hover, the icon fades in only when the active control type is a gamepad. In every
            // other case it fades to zero.
            _button.OnMouseEnter += delegate { _icon.SetAnimation(AnimationPresets.Opacity(Engine.Keys.control_type == ControlType.Gamepad ? 1.0f : 0.0f, 0.2f)); };
            _button.OnMouseLeave += delegate { _icon.SetAnimation(AnimationPresets.Opacity(0.0f, 0.2f)); };

            return _button;
        }

        /// <summary>
        /// Asks for analytics consent before finishing.
        /// </summary>
        private void Finish()
        {
            // The first handler matches the "disable" label and turns analytics off. The second
            // matches "enable" and turns it on. Both then finish the same way.
            ConfirmUI.Get(Localization.GetMainMenu("analytics"), Localization.GetInfo("analytics"),
                delegate
                {
                    Main.Settings.analytics = false;
                    EndFinish();
                },
                delegate
                {
                    Main.Settings.analytics = true;
                    EndFinish();
                }, Engine, Localization.GetGeneral("disable"), Localization.GetGeneral("enable"));
        }
        /// <summary>
        /// Saves, sets up the final fade out and creates the next scene.
        /// </summary>
        private void EndFinish()
        {
            // Settings are saved before the fade-out starts, so every choice is written before the
            // scene changes.
            Main.Settings.Save(this.Engine);
            LoadingScene.SetUpFinalFadeout(this.Engine, this, CreateNextScene);
            // Mouse input on the remaining controls is switched off during the fade-out. The
            // checks skip this step when the UI or its controls are null.
            if (UI is not null && UI.controls is not null) { UI.controls.Mouse_visible = false; }
        }
        /// <summary>
        /// Creates a new game scene and advances to it.
        /// </summary>
        private void CreateNextScene() { Engine.CreateScene(new GameScene(NewGameSettings.GetEmpty(), false)); }
    }
}
