/*
 * Holds shared UI presets. Two builders return the same scroll-bar styling, one with the standard
 * side and end margins and one with none, and ApplyGraphics styles a text block and connects it to
 * the Steam Deck's floating on-screen keyboard. Each builder returns a new settings object on each
 * call, so callers can change the result without affecting others.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics.CodeAnalysis;
using static System.Net.Mime.MediaTypeNames;

namespace IXVIRO.UI
{
	public static class ContentPreset
	{
		public static JALVOTRO.UI.Utility.ScrollSettings GetScrollSettings()
		{
			return new()
			{
				vertical_back = Data.MainData.Panel_empty,
				vertical = Data.MainData.Panel_empty,
				horizontal_back = Data.MainData.Panel_empty,
				horizontal = Data.MainData.Panel_empty,
				color_front = new(135, 146, 137),
				color_back = Color.Black * 0.5f,
				color_hover = new(185, 200, 186),
				margin_sides = Data.MainData.Margin_scroll_sides,
				margin_ends = Data.MainData.Margin_scroll_sides,
				scroll_step = 32,
				scroll_width = Data.MainData.Margin_content_items,
				arrow_up = Data.MainData.Icon_up,
				arrow_down = Data.MainData.Icon_down,
				arrow_right = Data.MainData.Icon_right,
				arrow_left = Data.MainData.Icon_left
			}; 
		}

		public static JALVOTRO.UI.Utility.ScrollSettings GetScrollSettingsNoMargin()
		{
			return new()
			{
				vertical_back = Data.MainData.Panel_empty,
				vertical = Data.MainData.Panel_empty,
				horizontal_back = Data.MainData.Panel_empty,
				horizontal = Data.MainData.Panel_empty,
				color_front = new(135, 146, 137),
				color_back = Color.Black * 0.5f,
				color_hover = new(185, 200, 186),
				margin_sides = 0,
				margin_ends = 0,
				scroll_step = 32,
				scroll_width = Data.MainData.Margin_content_items,
				arrow_up = Data.MainData.Icon_up,
				arrow_down = Data.MainData.Icon_down,
				arrow_right = Data.MainData.Icon_right,
				arrow_left = Data.MainData.Icon_left
			}; 
		}

		public static void ApplyGraphics(JALVOTRO.UI.Control.TextBlock text_block, bool keys)
		{
			text_block.Color = LabelPresets.Color_main;
			text_block.Selection_color = Color.Black;
			// Selection and blinker use the same sprite, colour and margin, but are separate
			// objects.
			JALVOTRO.UI.Control.ControlGraphics selection = new()
			{
				sprite = Data.MainData.Panel_empty,
				color = LabelPresets.Color_main,
				margin = Data.MainData.Margin_content
			};
			JALVOTRO.UI.Control.ControlGraphics blinker = new()
			{
				sprite = Data.MainData.Panel_empty,
				color = LabelPresets.Color_main,
				margin = Data.MainData.Margin_content
			};
			text_block.selection = selection;
			text_block.blinker = blinker;
			text_block.OnGetFocus += () =>
			{
				// The floating keyboard opens only on a Steam Deck with Steam initialised. It uses
				// single-line text mode when keys is true and numeric mode otherwise, and it is
				// placed over the text block's bounds.
				if (!SteamManager.Steam_deck || !SteamManager.Initialized) return;
				Steamworks.SteamUtils.ShowFloatingGamepadTextInput(keys ? Steamworks.EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine : Steamworks.EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeNumeric,
					(int)text_block.Location.X, (int)text_block.Location.Y, (int)text_block.Size.X, (int)text_block.Size.Y);
			};
			text_block.OnLoseFocus += () =>
			{
				// Dismissal needs only Steam to be initialised, so a keyboard is closed even when
				// the Deck check would not have opened one.
				if (!SteamManager.Initialized) return;
				Steamworks.SteamUtils.DismissFloatingGamepadTextInput();
			};
		}
	}
}
