/*
 * Shows a modal dialog over the whole screen, either a yes/no confirmation with an optional
 * description and price, or a text prompt with an optional dropdown, and runs the caller's
 * callbacks when it closes. A constructor builds the controls top to bottom, and each Get* step
 * places its section at the panel's current height and then grows the panel. The static Get
 * methods add the finished root control on the next UI frame. SetupEnd and the button grid's
 * update handler both react to keys, and they share the start-up timer so that the keypress that
 * opened the dialog cannot answer it at once.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Linq;
using Control = JALVOTRO.UI.Control.IControl;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace IXVIRO.UI
{
	public class ConfirmUI
	{
		/// <summary>
		/// Set to true once a dialog has been built and back to false when its root control closes,
		/// so callers can tell whether a dialog is open.
		/// </summary>
		public static bool Created { get; internal set; } = false;
		private ControlCollection main_control;
		private Panel panel;
		private ControlCollection controls;
		
		private string input;

		/// <summary>
		/// Delay before keys are accepted. Only the button grid's update handler counts it down,
		/// and the SetupEnd handler reads it.
		/// </summary>
		private float timer = 0.25f;

		private ConfirmUI(string header, string? text, Action? on_cancel, Action? on_agree, GameEngine engine,
			string? cancel = null, string? agree = null, long price = 0L, string? price_override = null)
		{
			cancel ??= Localization.GetGeneral("cancel");
			agree ??= Localization.GetGeneral("accept");

			GetMainControl();
			GetPanel(engine);
			GetHeader(header, engine);
			if (text != null)
				GetDescription(text, engine);
			if (price != 0L)
				GetPrice(price, price_override, engine);
			GetButtons(on_cancel, on_agree, cancel, agree, engine);
			SetupEnd(on_cancel, on_agree, null);
		}

		private ConfirmUI(string header, string text, Func<string, bool>? valid, Action? on_cancel, Action<string>? on_agree, GameEngine engine,
			string? cancel = null, string? agree = null, string? description = null, DropdownSettings? dropdown = null)
		{
			cancel ??= Localization.GetGeneral("cancel");
			agree ??= Localization.GetGeneral("accept");
			input = text;

			GetMainControl();
			GetPanel(engine);
			GetHeader(header, engine);
			if (description != null)
				GetDescription(description, engine);
			GetInput(engine);
			GetDropdown(dropdown, engine);
			// on_agree is wrapped so that it receives the text as it is at the moment of
			// acceptance, and valid is checked against that same live text.
			GetButtons(on_cancel, () => on_agree?.Invoke(input), cancel, agree, engine, valid == null ? null : (Func<bool>)(() => valid(input)));
			SetupEnd(on_cancel, () => on_agree?.Invoke(input), valid == null ? null : (Func<bool>)(() => valid(input)));
		}

		public static void Get(string header, string? text, Action? on_cancel, Action? on_agree, GameEngine engine,
			string? cancel = null, string? agree = null, long price = 0L, string? price_override = null)
		{
			ConfirmUI ui = new(header, text, on_cancel, on_agree, engine, cancel, agree, price, price_override);

			// Adding the control is deferred to the next frame instead of happening inside the
			// caller's current UI update.
			engine.UI.NextFrame += () => engine.UI.AddControl(ui.main_control);
		}

		public static void Get(string header, string text, Func<string, bool>? valid, Action? on_cancel, Action<string>? on_agree, GameEngine engine,
			string? cancel = null, string? agree = null, string? description = null, DropdownSettings? dropdown = null)
		{
			ConfirmUI ui = new(header, text, valid, on_cancel, on_agree, engine, cancel, agree, description, dropdown);

			engine.UI.NextFrame += () => engine.UI.AddControl(ui.main_control);
		}

		/// <summary>
		/// The hotkey paths are skipped while a native window text box exists, so typing there does
		/// not confirm or close the dialog. Each path clears OnUpdate before closing so that the
		/// handler cannot fire a second time during the close animation.
		/// </summary>
		private void SetupEnd(Action? on_cancel, Action? on_agree, Func<bool>? valid)
		{
			main_control.OnUpdate += () =>
			{
				if (timer > 0) return;
				if (Hotkeys.AcceptPressed() && (valid == null || valid())
					&& !GameEngine.Last.Window_control.HasTextBox())
				{
					main_control.OnUpdate.Clear();
					main_control.CloseWithAnimation(close_if_no_animation: true);
					on_agree?.Invoke();
					return;
				}
				if (Hotkeys.BackPressed() && !GameEngine.Last.Window_control.HasTextBox())
				{
					main_control.OnUpdate.Clear();
					main_control.CloseWithAnimation(close_if_no_animation: true);
					// With no cancel action the dialog has a single button, so Back counts as
					// acknowledging it and runs on_agree.
					if (on_cancel == null)
						on_agree?.Invoke();
					else
						on_cancel();
				}
			};

			// UI navigation stays off while the dialog is open, and the OnClose handler below
			// turns it back on.
			GameEngine.Last.UI.Navigation.enabled = false;
			main_control.OnClose += () =>
			{
				Created = false;
				GameEngine.Last.UI.Navigation.enabled = true;
			};
			Created = true;
		}

		private void GetMainControl()
		{
			main_control = new(ContentRectangle.Stretched);
			// Turning off mouse_pass stops clicks from reaching the controls under the dimmed
			// full-screen backdrop.
			main_control.mouse_pass = false;
			main_control.Zoom_local = Main.Settings.ui_zoom;

			Panel back = new(ContentRectangle.Stretched, MainData.Panel_empty);
			back.Color = Color.Black * 0.5f;
			main_control.Transfer(back);
			
			main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
		}

		private void GetPanel(GameEngine engine)
		{
			panel = new(ContentRectangle.Zero, MainData.Panel_settings_back);
			panel.use_multi_texture = true;
			panel.horizontal_alignment = HorizontalAlignment.Center;
			panel.vertical_alignment = VerticalAlignment.Center;
			// Raises the centred panel by a sixth of the UI height.
			panel.Location_local = new(0, -engine.UI.controls.Size.Y / 6);
			main_control.Transfer(panel);

			controls = new(ContentRectangle.Stretched);
			panel.TransferContent(controls);
		}

		private void GetHeader(string text, GameEngine engine)
		{
			Label label = LabelPresets.GetBold(text, engine);
			label.horizontal_alignment = HorizontalAlignment.Center;
			label.vertical_alignment = VerticalAlignment.Top;
			controls.Transfer(label);
			Vector2 size = label.GetSizeText;
			// Example: with a text height of 30 and a Size_button of 40, the panel becomes 110
			// high, and the label's Y is 110/2 − 30/2 = 40, which puts it one Size_button below
			// the top edge.
			panel.Size_local = size + new Vector2(MainData.Size_button) * 2;
			label.Location_local = new(0f, panel.Size_local.Y / 2 - size.Y / 2);
			Image separator = new(MainData.Panel_load_separator);
			separator.horizontal_alignment = HorizontalAlignment.Stretch;
			separator.Location_local = new(0f, label.Location_local.Y + size.Y + MainData.Margin_content * 2);
			separator.Opacity = 0.5f;
			controls.Transfer(separator);
		}

		private void GetDescription(string text, GameEngine engine)
		{
			ControlCollection desc_base = new(ContentRectangle.Zero);
			desc_base.horizontal_alignment = HorizontalAlignment.Stretch;
			desc_base.Margin_local = new(MainData.Size_button);
			controls.Transfer(desc_base);
			LongText description = LabelPresets.GetText(text, engine, 700);
			description.horizontal_alignment = HorizontalAlignment.Center;
			description.vertical_alignment = VerticalAlignment.Center;
			desc_base.Transfer(description);
			Vector2 size = description.GetSizeText;
			float tmp = panel.Size_local.Y;
			// The width becomes the larger of the current width and the text width plus padding.
			// The height grows by the text height plus Size_button padding on both sides, and the
			// old height in tmp becomes the description's top.
			panel.Size_local = new(Math.Max(panel.Size_local.X, size.X + MainData.Size_button * 2), panel.Size_local.Y + size.Y + MainData.Size_button * 2);
			desc_base.Location_local = new(0f, tmp);
			desc_base.Size_local = new(0f, size.Y);
			FontExtraDraw.AddLinks(description, desc_base, engine);
		}

		private void GetPrice(long price, string? price_override, GameEngine engine)
		{
			Panel back = new(new(0f, panel.Size_local.Y, 0f, MainData.Size_button, 1f), MainData.Panel_settings_back);
			back.horizontal_alignment = HorizontalAlignment.Stretch;
			controls.Transfer(back);

			ControlCollection inner = new(ContentRectangle.Stretched);
			back.TransferContent(inner);

			Label label = LabelPresets.GetBold(price_override ?? Localization.GetGeneral("price"), engine);
			label.Margin_local = new(MainData.Margin_content);
			inner.Transfer(label);
			Vector2 p = label.GetSizeText;

			label = LabelPresets.GetBold(StrConversions.GetBalance(price, Main.Settings.GetCurrencyEntity(), false), engine);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Color = LabelPresets.Color_positive;
			label.Margin_local = new(MainData.Margin_content);
			inner.Transfer(label);
			GameScene scene = engine.Main_scene as GameScene;
			Company player = scene.Session.GetPlayer();
			if (price_override == null)
			{
				// Only the default price label recolours every frame. It is shown as affordable
				// when the player has cheats on or wealth of at least the price.
				label.OnUpdate += () => label.Color = player.Cheats || player.Wealth >= price ? LabelPresets.Color_positive : LabelPresets.Color_negative;
			}

			p += label.GetSizeText;
			// The panel width must hold both the caption and the amount side by side, so their
			// widths are added together in p.
			panel.Size_local = new(Math.Max(panel.Size_local.X, p.X + MainData.Size_button * 2), panel.Size_local.Y + back.Size_local_total.Y);
		}

		private void GetInput(GameEngine engine)
		{
			float height = panel.Size_local.Y;

			IControl control = TypeBarUI.Get(new(0, height, 0f, MainData.Size_button * 2, 1f), out TextBlock textBlock, engine, 
				"<!cicon_locate> " + Localization.GetMainMenu("type_here"), true);
			control.horizontal_alignment = HorizontalAlignment.Stretch;
			control.Margin_local = new(MainData.Margin_content);
			controls.Transfer(control);

			textBlock.OnUiAttach += () =>
			{
				// The text block takes focus as soon as it is attached, so typing can begin
				// without a click.
				textBlock.Ui.Focus(textBlock);
			};
			textBlock.character_limit = 40;
			textBlock.Margin_local = new(1000f);
			textBlock.horizontal_alignment = HorizontalAlignment.Center;
			textBlock.OnTextChange += () => input = textBlock.Text;
			textBlock.Text = input;
			textBlock.OnFirstUpdate += () =>
			{
				// This runs only for languages that need more characters. It places a native
				// window text box over the control's global rectangle, seeded with the current
				// text, and scales its font to the zoom.
				if (!Localization.LanguageMoreCharacters()) return;
				var back = control.GetRectangleGlobal().@global;
				engine.Window_control.AddTextBox((int)back.x, (int)back.y, (int)back.width, (int)back.height, textBlock.Text, back.zoom * 12, false, true);
			};
			textBlock.OnUpdate += () => 
			{
				// While the native box exists, the in-game block is deselected, and its text
				// mirrors the window's text when the window returns any.
				if (engine.Window_control.HasTextBox())
					textBlock.Unselect();
				textBlock.Text = engine.Window_control.GetText() ?? textBlock.Text;
			};
			textBlock.OnClose += () =>
			{
				// On close, the text from the removed native box is kept so that input carries its
				// final value.
				textBlock.Text = engine.Window_control.RemoveTextBox() ?? textBlock.Text;
			};
			ControlCollection base_collection = (ControlCollection)textBlock.Parent;
			base_collection[^1].horizontal_alignment = HorizontalAlignment.Center;

			// A text prompt is always at least 800 plus padding wide.
			panel.Size_local = new(Math.Max(panel.Size_local.X, 800 + MainData.Size_button * 2), panel.Size_local.Y + control.Size_local_total.Y + MainData.Size_button * 2);
		}

		private void GetDropdown(DropdownSettings settings, GameEngine engine)
		{
			if (settings == null)
				return;

			var on_select = settings.On_select;
			// The caller's selection handler is wrapped so that choosing an item also closes the
			// dialog.
			settings = new(settings.header, settings.Items, item =>
			{
				on_select(item);
				main_control.CloseWithAnimation(true);
			});
			settings.Sort();
			// A search field is added only for lists longer than five items.
			if (settings.Items.Count > 5) settings.search = true;

			// The button sits 2*Size_button above the panel's current bottom, so the panel height
			// stays the same.
			Button button = ButtonPresets.DropdownBlack(new(0f, panel.Size_local.Y - MainData.Size_button * 2, 0f, MainData.Size_button, 1f), () => settings, engine);
			button.horizontal_alignment = HorizontalAlignment.Stretch;
			button.Margin_local = new(MainData.Margin_content);
			controls.Transfer(button);

			panel.Size_local = new(panel.Size_local.X, panel.Size_local.Y);
		}

		private void GetButtons(Action? on_cancel, Action? on_agree, string cancel, string aggree, GameEngine engine, Func<bool>? valid = null)
		{
			// The three weighted columns are cancel, spacer and accept. Column 1 is then fixed at
			// Margin_content pixels, so it works as the gap between the two buttons.
			Grid grid = new(new(0f, panel.Size_local.Y, 0f, MainData.Size_button * 2 - MainData.Margin_content * 2, 1f), 3, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			grid.Margin_local = new(MainData.Margin_content);
			grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content);
			controls.Transfer(grid);
			float main_size = 0f;

			if (on_cancel != null)
			{
				ButtonItem i_cancel = ButtonPresets.TextSettings(ContentRectangle.Stretched, cancel, engine);
				// Each button adds its label width plus 4*Size_button to main_size, and main_size
				// is the minimum panel width used at the end.
				main_size += i_cancel.Label.GetSizeText.X + MainData.Size_button * 4;
				i_cancel.Control.OnButtonPress += () =>
				{
					main_control.CloseWithAnimation(true);
					on_cancel();
				};
				grid.Transfer(i_cancel.Control, 0, 0, 1, 1);
				Image icon_exit = new(engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey(21))));
				icon_exit.horizontal_alignment = HorizontalAlignment.Center;
				icon_exit.vertical_alignment = VerticalAlignment.Center;
				icon_exit.Location = new(-i_cancel.Label.Size_local.X / 2 - icon_exit.Size_local.X / 2, 0f);
				icon_exit.Opacity = 0f;
				(i_cancel.Control.Content as ControlCollection).Transfer(icon_exit);
				// The icon shows only while the control type is Keyboard. Animations start only
				// from a fully hidden or fully shown state, so they are not restarted every frame.
				icon_exit.OnUpdate += () =>
				{
					if (engine.Keys.control_type == ControlType.Keyboard && icon_exit.Opacity == 0f)
						icon_exit.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
					else if (engine.Keys.control_type != ControlType.Keyboard && icon_exit.Opacity == 1f)
						icon_exit.SetAnimation(AnimationPresets.Opacity(0f, 0.2f));
				};
				grid.OnUpdate += () =>
				{
					// Stops once the dialog is closing or detached, so Escape or Enter cannot run
					// a callback twice.
					if (main_control.Closing || main_control.Ui == null)
						return;
					if (timer > 0f)
					{
						// The timer counts down here, and no keys are handled until it reaches
						// zero.
						timer -= engine.Metrics.Delta / 60;
						return;
					}
					if (engine.Keys.GetKey(Keys.Escape, KeyState.Pressed))
					{
						main_control.CloseWithAnimation(close_if_no_animation: true);
						on_cancel?.Invoke();
					}
					// Enter accepts only when the validator passes, the same rule as the accept
					// button.
					if (engine.Keys.GetKey(Keys.Enter, KeyState.Pressed) && (valid == null || valid()))
					{
						main_control.CloseWithAnimation(close_if_no_animation: true);
						on_agree?.Invoke();
					}
				};
			}
			else
			{
				grid.OnUpdate += () =>
				{
					if (main_control.Closing || main_control.Ui == null)
						return;
					if (timer > 0f)
					{
						timer -= engine.Metrics.Delta / 60;
						return;
					}
					if (engine.Keys.GetKey(Keys.Escape, KeyState.Pressed))
					{
						main_control.CloseWithAnimation(true);
						// In single-button mode Escape also runs on_agree, as Back does in
						// SetupEnd.
						on_agree?.Invoke();
					}
				};
			}

			ButtonItem start = ButtonPresets.TextSettings(ContentRectangle.Stretched, aggree, engine);
			main_size += start.Label.GetSizeText.X + MainData.Size_button * 4;
			if (valid != null)
				start.Control.OnUpdate += () => start.Control.Enabled = valid();
			start.Control.OnButtonPress += () =>
			{
				// The validator is checked again on press, since Enabled is refreshed only during
				// updates.
				if (valid != null && !valid())
					return;
				main_control.CloseWithAnimation(close_if_no_animation: true);
				on_agree?.Invoke();
			};
			// Without a cancel button, accept takes all three columns. Otherwise it takes column
			// 2.
			grid.Transfer(start.Control, on_cancel == null ? 0 : 2, 0, on_cancel == null ? 3 : 1, 1);
			Image icon_accept = new(engine.Data.GetSprite(Hotkeys.GetSteamDeckIcon(engine.Keys.GetGamepadKey(20))));
			icon_accept.horizontal_alignment = HorizontalAlignment.Center;
			icon_accept.vertical_alignment = VerticalAlignment.Center;
			icon_accept.Location = new(start.Label.Size_local.X / 2 + icon_accept.Size_local.X / 2, 0f);
			icon_accept.Opacity = 0f;
			(start.Control.Content as ControlCollection).Transfer(icon_accept);
			icon_accept.OnUpdate += () =>
			{
				if (engine.Keys.control_type == ControlType.Keyboard && icon_accept.Opacity == 0f)
					icon_accept.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
				else if (engine.Keys.control_type != ControlType.Keyboard && icon_accept.Opacity == 1f)
					icon_accept.SetAnimation(AnimationPresets.Opacity(0f, 0.2f));
			};

			// Final width is the larger of the buttons' total and everything laid out before them.
			panel.Size_local = new(Math.Max(main_size, panel.Size_local.X), panel.Size_local.Y + grid.Size_local_total.Y);
		}
	}
}
