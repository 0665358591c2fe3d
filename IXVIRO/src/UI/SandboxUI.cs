/*
 * Builds a bottom-centred sandbox toolbar for a game scene and adds it to the scene's UI. The
 * constructor creates the grid first and then fills it with a toggle button and, only when the
 * player's Cheats flag is already on, a cogwheel button that opens an options dropdown. Every
 * action is queued on the session's command list instead of changing state directly. The first
 * dropdown entry opens a nested inflation dropdown, and SimpleDropdownItem carries the id, text
 * and per-item settings that these dropdowns pass to their handlers.
 */
using System;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI;
public class SandboxUI
{
	private GameWorld.GameScene scene;

	private Grid main_grid;

	public SandboxUI(GameWorld.GameScene scene)
	{
		this.scene = scene;
		// GetMainControl must run before GetButtons, because GetButtons transfers buttons into
		// main_grid, which is null until it is created here.
		GetMainControl();
		GetButtons();
		scene.UI.AddControl(main_grid);
	}
	private void GetMainControl()
	{
		// The column count is read once: two columns when Cheats is on, otherwise one. Toggling
		// Cheats later does not rebuild the grid.
		main_grid = new(new(0, 0, 350, Data.MainData.Size_button), scene.Session.GetPlayer().Cheats ? 2 : 1, 1);
		main_grid.horizontal_alignment = HorizontalAlignment.Center;
		main_grid.vertical_alignment = VerticalAlignment.Bottom;
		if (scene.Session.GetPlayer().Cheats)
		{
			// Only column 1 gets an explicit pixel width, twice the button size; column 0 keeps
			// the grid's default sizing.
			main_grid.SetColumn(1, SizeType.Pixels, Data.MainData.Size_button * 2);
		}
		// The grid starts fully transparent and at zero zoom so the open animation fades and zooms
		// it in over 0.2s; the close animation runs the same change in reverse.
		main_grid.Opacity = 0;
		main_grid.Zoom_local = 0;
		Animation animation = AnimationPresets.Opacity(1, 0.2f, Keyframe.EaseOut);
		animation.Add(AnimationPresets.Zoom(1, 0.2f, Keyframe.EaseOut));
		main_grid.SetAnimation(animation);
		animation = AnimationPresets.Opacity(0, 0.2f, Keyframe.EaseIn);
		animation.Add(AnimationPresets.Zoom(0, 0.2f, Keyframe.EaseIn));
		main_grid.SetCloseAnimation(animation);
	}
	private void GetButtons()
	{
		var   _cheats = ButtonPresets.TextCheat(ContentRectangle.Stretched, "test", scene.Engine);
		main_grid.Transfer(_cheats.Control, 0, 0, 1, 1);
		// The label is recomputed on every update so that it follows the flag once the queued
		// toggle command has been applied.
		_cheats.Control.OnUpdate += () =>
		{
			if (scene.Session.GetPlayer().Cheats)
			{
				_cheats.Label.Text = Data.Localization.GetCompany("disable_cheats");
				return;
			}
			_cheats.Label.Text = Data.Localization.GetCompany("enable_cheats");
		};
		_cheats.Control.OnButtonPress += () =>
		{
			scene.Session.Commands.Add(new CommandToggleCheats(scene.Session.Player));
		};
		_cheats.Control.OnMouseStillTime += () =>	GetCheatTooltip(_cheats.Control);
		// Returning early leaves a one-column grid holding only the toggle button.
		if (!scene.Session.GetPlayer().Cheats) return;
		var _options = ButtonPresets.IconCheat(ContentRectangle.Stretched, Data.MainData.Icon_cogwheel, scene.Engine);
		main_grid.Transfer(_options.Control, 1, 0, 1, 1);
		_options.Control.OnButtonPress += () =>
		{
			ButtonPresets.OpenDropdown(_options.Control, GetOptions, scene.Engine);
		};
	}
	private void GetCheatTooltip(IControl parent)
	{
		Company company = scene.Session.GetPlayer();
		// The tooltip title is the cheat hotkey text, a space, and the same label the button
		// currently shows.
		var tooltip = TooltipPreset.Get(Data.Hotkeys.GetHotkey(Data.GameKeys.Cheat_mode) + " " + Data.Localization.GetCompany(company.Cheats ? "disable_cheats" : "enable_cheats"), scene.Engine);
		tooltip.AddDescription(Data.Localization.GetInfo("cheats"));
		tooltip.AddToControlAbove(parent);
	}

	private DropdownSettings GetOptions()
	{
		GrowArray<SimpleDropdownItem> _items_extends = new(8);
		_items_extends.Add(new SimpleDropdownItem(0, Data.Localization.GetCompany("set_inflation"), true));

		string _buffer_text = Data.Localization.GetCompany("add_bank_amount");
		_items_extends.Add(new SimpleDropdownItem(1, _buffer_text.Replace(
			"{amount}", StrConversions.GetBalance(100000000, scene.currency)), true));
		_items_extends.Add(new SimpleDropdownItem(2, _buffer_text.Replace(
			"{amount}", StrConversions.GetBalance(1000000000, scene.currency)), true));
		_items_extends.Add(new SimpleDropdownItem(3, _buffer_text.Replace(
			"{amount}", StrConversions.GetBalance(10000000000, scene.currency)), true));
		_items_extends.Add(new SimpleDropdownItem(4, _buffer_text.Replace(
			"{amount}", StrConversions.GetBalance(100000000000, scene.currency)), true));

		_buffer_text = Data.Localization.GetCompany("set_bank_amount");
		_items_extends.Add(new SimpleDropdownItem(5, _buffer_text.Replace(
			"{amount}", StrConversions.GetBalance(0, scene.currency)), true));

		// Id 0 opens a nested dropdown; ids 1 to 4 grant exactly the amounts their labels display.
		// Id 5 grants the negative of the player's Wealth read at click time, which matches its
		// label formatted with 0; for example, a Wealth of 250 produces a grant of -250.
		return new(() => -1, _items_extends, (item) =>
		{
			if (item.Id == 0)
			{
				// The nested dropdown is anchored at the selected item's own control.
				ButtonPresets.OpenDropdown(item.control, GetInflationOptions, scene.Engine);
				return;
			}
			if (item.Id == 1) scene.Session.Commands.Add(new CommandGrant(scene.Session.Player,  100000000));
			else if (item.Id == 2) scene.Session.Commands.Add(new CommandGrant(scene.Session.Player,  1000000000));
			else if (item.Id == 3) scene.Session.Commands.Add(new CommandGrant(scene.Session.Player,  10000000000));
			else if (item.Id == 4) scene.Session.Commands.Add(new CommandGrant(scene.Session.Player,  100000000000));
			else if (item.Id == 5) scene.Session.Commands.Add(new CommandGrant(scene.Session.Player, -scene.Session.GetPlayer().Wealth));
		}){type = 2, placement_invert = true};
	}
	private DropdownSettings GetInflationOptions()
	{
		GrowArray<SimpleDropdownItem> _items = new(8);

		_items.Add(new SimpleDropdownItem(0, Data.Localization.GetMainMenu("off"), true));
		_items.Add(new SimpleDropdownItem(1, Data.Localization.GetGeneral("default"), true));
		_items.Add(new SimpleDropdownItem(2, Data.Localization.GetGeneral("big"), true));

		return new(() => -1, _items, OnInflationOptionSelect){type = 2, on_sides = true};
	}
	private void OnInflationOptionSelect(SimpleDropdownItem item)
	{
		// Each item id maps to a fixed argument for SetInflation: id 0 to -1, id 1 to -2 and id 2
		// to -3. Any other id queues nothing.
		if (item.Id == 0) scene.Session.Commands.Add(CommandSandbox.SetInflation(-1));
		else if (item.Id == 1) scene.Session.Commands.Add(CommandSandbox.SetInflation(-2));
		else if (item.Id == 2) scene.Session.Commands.Add(CommandSandbox.SetInflation(-3));
		//Force clear previous dropdown controls
		item.control.Ui.ClearNestedControls();
	}
}
/// <summary>
/// Because this is a struct, each handler receives a copy, so assigning control or buffer on that
/// copy does not change the item stored in the list.
/// </summary>
public struct SimpleDropdownItem
{
	public int Id {	readonly get; private set; }

	public string Text { readonly get; private set; }

	/// <summary>
	/// This field is null after either constructor, and handlers such as the ones above read it
	/// through the item they receive.
	/// </summary>
	public IControl control;

	public Action<SimpleDropdownItem> tooltip;

	public bool extends;

	public int buffer;

	/// <summary> Can't call tooltip if extends is false</summary>
	public SimpleDropdownItem(int id, string text, bool extends = false)
	{
		buffer = 0;
		Id = id;
		Text = text;
		control = null;
		tooltip = null;
		this.extends = extends;
	}

	/// <summary> Can't extends if tooltip is new</summary>
	public SimpleDropdownItem(int id, string text, Action<SimpleDropdownItem> tooltip)
	{
		// Both constructors zero buffer and leave control null; passing a tooltip always sets
		// extends to false.
		buffer = 0;
		Id = id;
		Text = text;
		control = null;
		this.tooltip = tooltip;
		extends = false;
	}
}
