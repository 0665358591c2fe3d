/*
 * Builds the game's preset buttons. Every factory ends in Get, which wraps a Button around a
 * stretched ControlCollection. Get then wires hover, press, release, enable and disable handlers
 * that play sounds, animate that collection's opacity and margin, fade an optional hover panel and
 * set the pointer. The Get* wrappers pick a base sprite, a hover sprite and default sounds for
 * each style. The Text* and Icon* methods put a centered bold label or image into the returned
 * collection and pair it with the button in a ButtonItem, and the Pulse variants loop an opacity
 * animation on that label or image. Dropdown presets open a DropdownUI from a settings callback on
 * press, and GetHighlight makes an overlay that fades with a predicate.
 */
using System;
using IXVIRO;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;

namespace IXVIRO.UI {
    /// <summary>
    /// Stateless factory: each call builds new controls and handlers, so buttons share nothing but
    /// the MainData sprites and sounds.
    /// </summary>
    public static class ButtonPresets {
        public enum ButtonType {
            Normal,
            Black,
            Red,
            Blue,
            Green
        }

        /// <summary>
        /// Margin shift used by the animations in Get. With the value 1, hover and release animate
        /// the collection margin to (-1,-1,1,1), press animates it to (1,1,-1,-1), and leave,
        /// enable and disable return it to 0.
        /// </summary>
        public const int Hover_offset = 1;

        //Highlight during time
        public static ButtonItem TextA(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // GetA supplies the time-controls panel sprites, and the Sound_button_02 pair when no
            // click sound is given.
            var button = GetA(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            // The label goes into the collection Get returned, not onto the button, so it moves
            // and fades with the hover and press animations applied to that collection.
            collection.Transfer(label);

            // ButtonItem keeps the label next to the button so the Pulse variants and other code
            // can reach it later through .Label.
            return new(button, label);
        }

        //Normal
        public static ButtonItem TextGeneral(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Panel_button sprites with the Sound_button_02 sounds by default; otherwise the same
            // label setup as TextA.
            var button = GetGeneral(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            return new(button, label);
        }
        public static ButtonItem TextGeneralPulse(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Builds a normal text button first, then only adds a looping animation to its label;
            // the button itself is not animated.
            var _out = TextGeneral(rectangle, text, engine, click_sound);

            // First leg of the pulse: fade the label to 0.75 opacity over 0.75, eased in and out.
            var _pulse = AnimationPresets.Opacity(0.75f, 0.75f, Keyframe.EaseInOut);
            // Second leg appended to the same track: back to full opacity over another 0.75, so
            // one cycle lasts 1.5.
            _pulse.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 0.75f);
            // Looping repeats the 1 → 0.75 → 1 cycle for as long as the animation stays on the
            // label.
            _pulse.loop = true;
            _out.Label.SetAnimation(_pulse);

            return _out;
        }

        //Black
        public static ButtonItem TextBlack(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Black panel sprites with the Sound_button_05 sounds by default.
            var button = GetBlack(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            return new(button, label);
        }
        public static ButtonItem TextBlackPulse(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Same pulse as TextGeneralPulse, applied to a black button's label.
            var _out = TextBlack(rectangle, text, engine, click_sound);

            var _pulse = AnimationPresets.Opacity(0.75f, 0.75f, Keyframe.EaseInOut);
            _pulse.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 0.75f);
            _pulse.loop = true;
            _out.Label.SetAnimation(_pulse);

            return _out;
        }

        //Blue
        public static ButtonItem TextBlue(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Blue panel sprites with the Sound_button_05 sounds by default.
            var button = GetBlue(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            return new(button, label);
        }
        public static ButtonItem TextBluePulse(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Same pulse as TextGeneralPulse, applied to a blue button's label.
            var _out = TextBlue(rectangle, text, engine, click_sound);

            var _pulse = AnimationPresets.Opacity(0.75f, 0.75f, Keyframe.EaseInOut);
            _pulse.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 0.75f);
            _pulse.loop = true;
            _out.Label.SetAnimation(_pulse);

            return _out;
        }

        //Green
        public static ButtonItem TextGreen(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Green panel sprites with the Sound_button_05 sounds by default.
            var button = GetGreen(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            return new(button, label);
        }
        public static ButtonItem TextGreenOrCheat(ContentRectangle rectangle, string text, GameScene scene) {
            // The player's Cheats flag is read once, when the button is built, and later changes
            // do not swap the style. There is no click_sound parameter, so both branches use their
            // style's default sounds.
            var _out = scene.Session.GetPlayer().Cheats ? TextCheat(rectangle, text, scene.Engine) : TextGreen(rectangle, text, scene.Engine);

            // The pulse is set on the label of whichever button was chosen, so both the green and
            // the cheat result pulse.
            var _pulse = AnimationPresets.Opacity(0.75f, 0.75f, Keyframe.EaseInOut);
            _pulse.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 0.75f);
            _pulse.loop = true;
            _out.Label.SetAnimation(_pulse);

            return _out;
        }
        public static ButtonItem TextGreenPulse(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Same pulse as TextGeneralPulse, applied to a green button's label.
            var _out = TextGreen(rectangle, text, engine, click_sound);

            var _pulse = AnimationPresets.Opacity(0.75f, 0.75f, Keyframe.EaseInOut);
            _pulse.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 0.75f);
            _pulse.loop = true;
            _out.Label.SetAnimation(_pulse);

            return _out;
        }

        //Cheat
        public static ButtonItem TextCheat(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Cheat panel sprites with the Sound_button_01 sounds by default. Unlike the other
            // Text presets, the pulse is part of this method.
            var button = GetCheat(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            // Same 1 → 0.75 → 1 looping opacity cycle as the Pulse variants, set directly on the
            // new label.
            var _pulse = AnimationPresets.Opacity(0.75f, 0.75f, Keyframe.EaseInOut);
            _pulse.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 0.75f);
            _pulse.loop = true;
            label.SetAnimation(_pulse);

            return new(button, label);
        }

        //Close
        public static ButtonItem TextClose(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Close panel sprites with the Sound_button_05 sounds by default.
            var button = GetClose(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            return new(button, label);
        }

        //Settings
        public static ButtonItem TextSettings(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Settings panel sprites with the Sound_button_02 sounds by default.
            var button = GetSettings(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            return new(button, label);
        }

        //Settings Item
        public static ButtonItem TextSettingsItem(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // GetSettingsItem uses its own base sprite but shares the settings hover sprite with
            // GetSettings.
            var button = GetSettingsItem(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            return new(button, label);
        }
        public static ButtonItem TextSettingsItemWithArrow(ContentRectangle rectangle, string text, GameEngine engine, SoundLink? click_sound = null) {
            // Same settings-item button as TextSettingsItem, plus a down-arrow image on the right
            // edge.
            var button = GetSettingsItem(rectangle, engine, out var collection, click_sound);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            // The arrow is added after the label, so it sits in the same collection and moves with
            // the hover and press offsets too.
            var icon = new Image(MainData.Icon_down);
            icon.horizontal_alignment = HorizontalAlignment.Right;
            icon.vertical_alignment = VerticalAlignment.Center;
            // Margin_content is converted to float and used as the arrow's margin, which keeps the
            // arrow off the button's right border.
            icon.Margin_local = new((float)MainData.Margin_content);
            collection.Transfer(icon);

            // Only the label is kept in the ButtonItem, so the arrow image can be reached only
            // through the collection.
            return new(button, label);
        }

        //General Icon
        public static ButtonItem Text(ContentRectangle rectangle, string text, GameEngine engine, ISpriteUI? graphics = null, ISpriteUI? hover = null, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Generic form: graphics and hover may be null. With no graphics, Get leaves
            // multi-texture off; with no hover, no hover panel is made. Sounds fall back to the
            // Sound_button_01 pair.
            var button = Get(rectangle, engine, out var collection, graphics, hover, click_sound: click_sound ?? MainData.Sound_button_01_press, hover_sound: hover_sound ?? MainData.Sound_button_01_hover);

            var label = LabelPresets.GetBold(text, engine);
            label.horizontal_alignment = HorizontalAlignment.Center;
            collection.Transfer(label);

            return new(button, label);
        }
        public static ButtonItem Icon(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, ISpriteUI? graphics = null, ISpriteUI? hover = null, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Same defaults as Text, but the content is a centered image built from the given
            // sprite.
            var button = Get(rectangle, engine, out var collection, graphics, hover, click_sound: click_sound ?? MainData.Sound_button_01_press, hover_sound: hover_sound ?? MainData.Sound_button_01_hover);

            var _icon = new Image(icon);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(_icon);

            // The image is stored where the other factories store the label, and the Icon pulse
            // variants reach it through .Icon.
            return new(button, _icon);
        }

        //Icon Normal
        public static ButtonItem IconGeneral(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, SoundLink? click_sound = null) {
            // Centered image on the Panel_button style, with the Sound_button_02 sounds by
            // default.
            var button = GetGeneral(rectangle, engine, out var collection, click_sound);

            var _icon = new Image(icon);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(_icon);

            return new(button, _icon);
        }

        //Icon Black
        public static ButtonItem IconBlack(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, SoundLink? click_sound = null) {
            // Centered image on the black style, with the Sound_button_05 sounds by default.
            var button = GetBlack(rectangle, engine, out var collection, click_sound);

            var _icon = new Image(icon);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(_icon);

            return new(button, _icon);
        }
        public static ButtonItem IconBlackPulse(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, SoundLink? click_sound = null) {
            // Same 1 → 0.75 → 1 looping pulse as the text variants, set on the image instead of a
            // label.
            var _out = IconBlack(rectangle, icon, engine, click_sound);

            var _pulse = AnimationPresets.Opacity(0.75f, 0.75f, Keyframe.EaseInOut);
            _pulse.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 0.75f);
            _pulse.loop = true;
            _out.Icon.SetAnimation(_pulse);

            return _out;
        }

        //Icon Blue
        public static ButtonItem IconBlue(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, SoundLink? click_sound = null) {
            // Centered image on the blue style.
            var button = GetBlue(rectangle, engine, out var collection, click_sound);

            var _icon = new Image(icon);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(_icon);

            return new(button, _icon);
        }

        //Icon Green
        public static ButtonItem IconGreen(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, SoundLink? click_sound = null) {
            // Centered image on the green style.
            var button = GetGreen(rectangle, engine, out var collection, click_sound);

            var _icon = new Image(icon);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(_icon);

            return new(button, _icon);
        }

        //Icon Cheat
        public static ButtonItem IconCheat(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, SoundLink? click_sound = null) {
            // Centered image on the cheat style; like TextCheat, it always gets the looping pulse.
            var button = GetCheat(rectangle, engine, out var collection, click_sound);

            var _icon = new Image(icon);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(_icon);

            var _pulse = AnimationPresets.Opacity(0.75f, 0.75f, Keyframe.EaseInOut);
            _pulse.Keyframes[0].AddKeyframe(new(1f, Keyframe.EaseInOut), 0.75f);
            _pulse.loop = true;
            _icon.SetAnimation(_pulse);

            return new(button, _icon);
        }

        //Icon Close
        public static ButtonItem IconClose(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, SoundLink? click_sound = null) {
            // Centered image on the close style.
            var button = GetClose(rectangle, engine, out var collection, click_sound);

            var _icon = new Image(icon);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(_icon);

            return new(button, _icon);
        }

        //Icon Settings Item
        public static ButtonItem IconSettingsItem(ContentRectangle rectangle, ISpriteUI icon, GameEngine engine, SoundLink? click_sound = null) {
            // Centered image on the settings-item style.
            var button = GetSettingsItem(rectangle, engine, out var collection, click_sound);

            var _icon = new Image(icon);
            _icon.horizontal_alignment = HorizontalAlignment.Center;
            _icon.vertical_alignment = VerticalAlignment.Center;
            collection.Transfer(_icon);

            return new(button, _icon);
        }

        //Dropdown presets
        public static Button DropdownSettings(ContentRectangle rectangle, Func<DropdownSettings?> settings, GameEngine engine) {
            // The callback must return non-null here: the result is dereferenced at once to read
            // the header, so a null would throw while the button is being built.
            DropdownSettings _settings = settings()!;
            string text = _settings.GetHeader();

            Button? _button = null;

            // Custom content replaces the text. In that branch the header string is not displayed
            // and no arrow is added.
            if (_settings.content != null) {
                var _graphics = GetSettingsItem(rectangle, engine, out var collection);
                collection.Transfer(_settings.content);
                _button = _graphics;
            } else {
                var _text = TextSettingsItemWithArrow(rectangle, text, engine);
                // The label re-reads the header on every update from the settings object captured
                // at build time, so later changes on that object show up without rebuilding the
                // button.
                _text.Label.OnUpdate += () => {
                    _text.Label.Text = _settings.GetHeader();
                };
                _button = _text.Control;
            }

            // The press handler calls the callback again through OpenDropdown. The dropdown
            // therefore uses the settings current at press time, and a null result then just skips
            // opening.
            _button.OnButtonPress += () => {
                OpenDropdown(_button, settings, engine);
            };

            return _button;
        }
        public static Button DropdownA(ContentRectangle rectangle, Func<DropdownSettings?> settings, GameEngine engine, SoundLink? click_sound = null) {
            // Same flow as DropdownSettings, but on the time-controls style via GetA and TextA,
            // with no arrow image and an optional click sound.
            DropdownSettings _settings = settings()!;
            string text = _settings.GetHeader();

            Button? _button = null;

            if (_settings.content != null) {
                var _graphics = GetA(rectangle, engine, out var collection, click_sound);
                collection.Transfer(_settings.content);
                _button = _graphics;
            } else {
                var _text = TextA(rectangle, text, engine, click_sound);
                _text.Label.OnUpdate += () => {
                    _text.Label.Text = _settings.GetHeader();
                };
                _button = _text.Control;
            }

            _button.OnButtonPress += () => {
                OpenDropdown(_button, settings, engine);
            };

            return _button;
        }
        public static Button DropdownBlack(ContentRectangle rectangle, Func<DropdownSettings?> settings, GameEngine engine, SoundLink? click_sound = null) {
            // Same flow as DropdownSettings, on the black style via GetBlack and TextBlack.
            DropdownSettings _settings = settings()!;
            string text = _settings.GetHeader();

            Button? _button = null;

            if (_settings.content != null) {
                var _graphics = GetBlack(rectangle, engine, out var collection, click_sound);
                collection.Transfer(_settings.content);
                _button = _graphics;
            } else {
                var _text = TextBlack(rectangle, text, engine, click_sound);
                _text.Label.OnUpdate += () => {
                    _text.Label.Text = _settings.GetHeader();
                };
                _button = _text.Control;
            }

            _button.OnButtonPress += () => {
                OpenDropdown(_button, settings, engine);
            };

            return _button;
        }

        //Highlight
        public static void AddHighlight(ControlCollection content, Func<bool> visible) {
            // Adds the highlight overlay to a collection; it stretches over the collection's area.
            content.Transfer(GetHighlight(visible));
        }
        public static void AddHighlight(Grid grid, Func<bool> visible) {
            // In a grid, the overlay is placed at cell 0,0 and spans every column and row, so it
            // covers the whole grid.
            grid.Transfer(GetHighlight(visible), 0, 0, grid.Columns_count, grid.Rows_count);
        }
        public static IControl GetHighlight(Func<bool> visible) {
            // Stretched image of Panel_highlight that fills its parent.
            var _highlight = new Image(ContentRectangle.Stretched, MainData.Panel_highlight);
            // Starts fully transparent, so a highlight is never shown until the predicate has been
            // checked in an update.
            _highlight.Opacity = 0f;
            _highlight.OnUpdate += () => {
                // The predicate is polled every update and each result is compared with the
                // current opacity.
                bool _visible = visible();
                // A fade-in starts only from exactly 0, and a fade-out only once opacity has
                // reached 0.75. While a 0.1 fade is between those values, neither branch fires.
                // For example, if visible turns false at opacity 0.4 during a fade-in, the fade-in
                // finishes at 0.75 and the fade-out starts on a later update.
                if (_visible && _highlight.Opacity == 0f) {
                    _highlight.SetAnimation(AnimationPresets.Opacity(0.75f, 0.10f));
                } else if (!_visible && _highlight.Opacity >= 0.75f) {
                    _highlight.SetAnimation(AnimationPresets.Opacity(0f, 0.10f));
                }
            };
            return _highlight;
        }

        //Get Internal
        public static Button Get(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, ISpriteUI? graphics, ISpriteUI? hover = null, bool mouse_pass = false, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Core builder. Every other factory here ends up calling it. It returns the button,
            // and its stretched content collection is returned through the out parameter.
            var _button = new Button(rectangle, graphics);
            if (graphics != null) {
                // Multi-texture is switched on only when a base sprite was given.
                _button.use_multi_texture = true;
            }
            // Press handling is set not to wait for the mouse release; OnMouseRelease below
            // restores the hover look after a press.
            _button.button_press_on_release = false;

            // All content lives in this one collection, so a single opacity or margin animation on
            // it moves and fades the label, icon and hover panel together.
            var _collection = new ControlCollection(ContentRectangle.Stretched);
            // With mouse_pass false, the collection is not mouse-visible; the factories here never
            // pass true.
            _collection.Mouse_visible = mouse_pass;
            _button.TransferContent(_collection);

            Panel? _hover = null;

            if (hover != null) {
                // The hover panel sits inside the collection, covering it, and ignores the mouse.
                _hover = new Panel(ContentRectangle.Stretched, hover);
                _hover.use_multi_texture = true;
                // It starts at full opacity and is animated to 0 over 0.5, so it fades out once
                // after creation.
                _hover.Opacity = 1f;
                _hover.Mouse_visible = false;
                _hover.SetAnimation(AnimationPresets.Opacity(0f, 0.5f));
                _collection.Transfer(_hover);
            }

            _button.OnMouseEnter += () => {
                // Disabled buttons get no hover sound, animation or hand cursor.
                if (!_button.Enabled)
                    return;

                //Audio
                hover_sound?.Play();

                //Graphics
                var _animation = AnimationPresets.Opacity(1f, 0.15f);
                // Hover look: full opacity plus a margin of Hover_offset in the (-1,-1,1,1)
                // direction; the press animation later uses the opposite signs.
                _animation.Add(AnimationPresets.Margin(new(-Hover_offset, -Hover_offset, Hover_offset, Hover_offset), 0.15f));
                _collection.SetAnimation(_animation);
                // The null-conditional call means buttons without a hover sprite only get the
                // margin and opacity change.
                _hover?.SetAnimation(AnimationPresets.Opacity(1f, 0.15f));

                //Cursor
                PointerControl.Set(PointerControl.PointerType.Hand);
            };
            _button.OnButtonPress += () => {
                // A press on a disabled button plays Sound_error instead of the click, and the
                // press animation is skipped.
                if (!_button.Enabled) {
                    MainData.Sound_error.Play();
                    return;
                }

                //Audio
                click_sound?.Play();

                //Graphics
                var _animation = AnimationPresets.Opacity(1f, 0.15f);
                // Pressed look: the margin uses the opposite signs of the hover offset,
                // (1,1,-1,-1).
                _animation.Add(AnimationPresets.Margin(new(Hover_offset, Hover_offset, -Hover_offset, -Hover_offset), 0.15f));
                _collection.SetAnimation(_animation);
                // While pressed, the hover panel drops to half opacity instead of full.
                _hover?.SetAnimation(AnimationPresets.Opacity(0.5f, 0.15f));

                //Cursor
                PointerControl.Set(PointerControl.PointerType.Default);
            };

            // Leaving resets the margin to 0, hides the hover panel and restores the default
            // pointer. It is skipped while disabled, because OnDisabled has already reset these.
            _button.OnMouseLeave += () => {
                if (!_button.Enabled)
                    return;

                //Graphics
                var _animation = AnimationPresets.Opacity(1f, 0.15f);
                _animation.Add(AnimationPresets.Margin(new(0), 0.15f));
                _collection.SetAnimation(_animation);
                _hover?.SetAnimation(AnimationPresets.Opacity(0f, 0.15f));

                //Cursor
                PointerControl.Set(PointerControl.PointerType.Default);
            };
            // After a press, release brings back the hover state: offset margin, full hover panel
            // and hand pointer.
            _button.OnMouseRelease += () => {
                if (!_button.Enabled)
                    return;

                //Graphics
                var _animation = AnimationPresets.Opacity(1f, 0.15f);
                _animation.Add(AnimationPresets.Margin(new(-Hover_offset, -Hover_offset, Hover_offset, Hover_offset), 0.15f));
                _collection.SetAnimation(_animation);
                _hover?.SetAnimation(AnimationPresets.Opacity(1f, 0.15f));

                //Cursor
                PointerControl.Set(PointerControl.PointerType.Hand);
            };

            // On re-enable the button returns to the resting look (full opacity, zero margin,
            // hover panel hidden), even if the mouse is over it.
            _button.OnEnabled += () => {
                var _animation = AnimationPresets.Opacity(1f, 0.15f);
                _animation.Add(AnimationPresets.Margin(new(0), 0.15f));
                _collection.SetAnimation(_animation);
                _hover?.SetAnimation(AnimationPresets.Opacity(0f, 0.15f));
            };
            // Disabled look: the collection drops to 0.5 opacity and the margin and hover panel
            // reset.
            _button.OnDisabled += () => {
                var _animation = AnimationPresets.Opacity(0.5f, 0.15f);
                _animation.Add(AnimationPresets.Margin(new(0), 0.15f));
                _collection.SetAnimation(_animation);
                _hover?.SetAnimation(AnimationPresets.Opacity(0f, 0.15f));

                // The pointer is reset only if this button is the UI's current mouse control, so
                // disabling an unrelated button does not change the cursor over another control.
                if (_button.Ui != null && _button.Ui.Mouse.Control == _button) {
                    PointerControl.Set(PointerControl.PointerType.Default);
                }
            };

            // The out parameter is assigned last, after every handler has been attached to the
            // collection.
            content = _collection;

            return _button;
        }

        //Get
        public static Button GetA(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Time-controls style: Panel_time_controls_button_d as the base and _b as the hover
            // sprite, with the Sound_button_02 pair unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_time_controls_button_d, MainData.Panel_time_controls_button_b, click_sound: click_sound ?? MainData.Sound_button_02_press, hover_sound: hover_sound ?? MainData.Sound_button_02_hover);
        }
        public static Button GetGeneral(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // General style: Panel_button and Panel_button_hover, with the Sound_button_02 pair
            // unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_button, MainData.Panel_button_hover, click_sound: click_sound ?? MainData.Sound_button_02_press, hover_sound: hover_sound ?? MainData.Sound_button_02_hover);
        }
        public static Button GetRadial(ContentRectangle rectangle, RadialButtonGraphics graphics, RadialButtonGraphics hover, GameEngine engine, out ControlCollection content) {
            // Radial graphics are passed as both base and hover sprites. Sounds are fixed to the
            // Sound_button_05 pair and cannot be overridden here.
            return Get(rectangle, engine, out content, graphics, hover, click_sound: MainData.Sound_button_05_press, hover_sound: MainData.Sound_button_05_hover);
        }
        public static Button GetBlack(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Black style with the Sound_button_05 pair unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_button_black, MainData.Panel_button_black_hover, click_sound: click_sound ?? MainData.Sound_button_05_press, hover_sound: hover_sound ?? MainData.Sound_button_05_hover);
        }
        public static Button GetBlue(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Blue style with the Sound_button_05 pair unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_button_blue, MainData.Panel_button_blue_hover, click_sound: click_sound ?? MainData.Sound_button_05_press, hover_sound: hover_sound ?? MainData.Sound_button_05_hover);
        }
        public static Button GetGreen(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Green style with the Sound_button_05 pair unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_button_green, MainData.Panel_button_green_hover, click_sound: click_sound ?? MainData.Sound_button_05_press, hover_sound: hover_sound ?? MainData.Sound_button_05_hover);
        }
        public static Button GetCheat(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Cheat style with the Sound_button_01 pair unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_button_cheat, MainData.Panel_button_cheat_hover, click_sound: click_sound ?? MainData.Sound_button_01_press, hover_sound: hover_sound ?? MainData.Sound_button_01_hover);
        }
        public static Button GetClose(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Close style with the Sound_button_05 pair unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_button_close, MainData.Panel_button_close_hover, click_sound: click_sound ?? MainData.Sound_button_05_press, hover_sound: hover_sound ?? MainData.Sound_button_05_hover);
        }
        public static Button GetSettings(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Settings style with the Sound_button_02 pair unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_button_settings, MainData.Panel_button_settings_hover, click_sound: click_sound ?? MainData.Sound_button_02_press, hover_sound: hover_sound ?? MainData.Sound_button_02_hover);
        }
        public static Button GetSettingsItem(ContentRectangle rectangle, GameEngine engine, out ControlCollection content, SoundLink? click_sound = null, SoundLink? hover_sound = null) {
            // Settings-item base sprite with the settings hover sprite and the Sound_button_02
            // pair unless overridden.
            return Get(rectangle, engine, out content, MainData.Panel_button_settings_item, MainData.Panel_button_settings_hover, click_sound: click_sound ?? MainData.Sound_button_02_press, hover_sound: hover_sound ?? MainData.Sound_button_02_hover);
        }

        public static void OpenDropdown(IControl parent, Func<DropdownSettings?> settings, GameEngine engine) {
            // The callback is invoked fresh on every open. A null result opens nothing and is the
            // supported way to refuse.
            var _settings = settings();
            if (_settings == null)
                return;

            // The dropdown's width comes from the parent's local width, cut to an int; for
            // example, 180.6 becomes 180. The dropdown is then placed against that parent using
            // the same settings.
            DropdownUI _dropdown = new((int)parent.Size_local.X, _settings, engine);
            _dropdown.Place(parent, _settings);
        }
    }
}
