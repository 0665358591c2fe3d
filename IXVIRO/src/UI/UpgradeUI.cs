/*
 * Offers the player a tooltip for replacing one vehicle with another buyable model of the same
 * kind, or a selection list for replacing several vehicles at once. The constructor first gathers
 * and ranks candidates; only when one exists does it build the name dropdown, icons, stats,
 * replace button and price breakdown, in that order, since each reads the chosen option. Picking
 * another option stores it in UI history and rebuilds the prices, while labels re-read the shared
 * option field every frame. Confirming queues a sell command followed by a new-route command.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Explorer;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using PriraVio.Utility;
using System;

namespace IXVIRO.UI;

public class UpgradeUI
{
	private GameScene scene;

	private VehicleBaseUser vehicle;

	private TooltipPreset tooltip;

	private Action? after;

	private GrowArray<VehicleBaseEntity> options;

	/// <summary>
	/// Currently chosen replacement; it stays null only when no candidate was found, and then the
	/// tooltip is never attached.
	/// </summary>
	private VehicleBaseEntity? option;

	/// <summary>
	/// Kept so a second press of the name button closes the open dropdown instead of opening
	/// another.
	/// </summary>
	private DropdownSettings? dropdown;

	private UpgradeUI(VehicleBaseUser vehicle, GameScene scene, Action? after = null)
	{
		this.scene = scene;
		this.vehicle = vehicle;
		this.after = after;
		tooltip = TooltipPreset.Get("<!cicon_replace> " + Localization.GetGeneral("replace"), scene.Engine, can_lock: true);
		GetOptions();
		// With no candidates the build steps are skipped, because each of them dereferences
		// option.
		if (option == null)
		{
			MainData.Sound_error.Play();
			return;
		}
		GetVehicles();
		GetIcons();
		GetStats();
		GetControls();
		GetPrice();
		// Hotkeys are polled only for a tooltip that was fully built.
		tooltip.Main_control.OnUpdate += Update;
	}

	public static void Get(IControl parent, VehicleBaseUser vehicle, GameScene scene, Action? after = null)
	{
		UpgradeUI upgradeUI = new UpgradeUI(vehicle, scene, after);
		upgradeUI.tooltip.requires_collision = false;
		// The tooltip is attached only when a replacement option exists.
		if (upgradeUI.option != null)
		{
			upgradeUI.tooltip.AddToControlAuto(parent);
		}
	}

	public static void Get(IControl parent, VehicleBaseUser[] vehicles, GameScene scene, Action? after = null)
	{
		// One vehicle falls back to the tooltip; several open a vehicle selection based on the
		// first vehicle's route settings and vehicle flag, and the pick is applied to the whole
		// group.
		if (vehicles.Length == 1)
		{
			Get(parent, vehicles[0], scene, after);
			return;
		}
		NewRouteSettings new_route_settings = new NewRouteSettings(vehicles[0]);
		CreateNewRouteAction.GenerateVehiclesSelection(delegate(ExplorerVehicleEntity item)
		{
			OnVehicleSelect(item, vehicles, scene);
			after?.Invoke();
		}, (ExplorerVehicleEntity item) => false, new_route_settings, parent, scene, above: false, "", vehicles[0].Entity_base.Vehicle_flag, 0L, vehicles);
	}

	/// <summary>
	/// Replaces every vehicle in the group that is not already the chosen model, after one money
	/// check against the item's price, one stock check and one plane range check.
	/// </summary>
	private static void OnVehicleSelect(ExplorerVehicleEntity item, VehicleBaseUser[] vehicles, GameScene scene)
	{
		Company company = scene.Session.Companies[vehicles[0].Company];
		int num = company.GetInventory(item.Entity, scene.Cities[vehicles[0].Hub.City].GetCountry(scene), scene);
		// Discover mode and cheating companies get unlimited stock.
		if (scene.Settings.Game_mode == GameMode.Discover || company.Cheats)
		{
			num = int.MaxValue;
		}
		int count_available = 0;
		// Counts the vehicles that would actually change, but only while stock is above zero.
		// Example: three vehicles, one already of this model, stock 5 gives a count of 2.
		for (int i = 0; i < vehicles.Length && num > 0; i++)
		{
			if (vehicles[i].Entity_base != item.Entity)
			{
				count_available++;
			}
		}
		if (item.Price > company.Wealth && !company.Cheats)
		{
			ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, delegate
			{
			}, scene.Engine, null, null, item.Price);
			MainData.Sound_error.Play();
			return;
		}
		// Example: stock 1 with 2 vehicles to change shows the duplicate error with a suffix built
		// from 1 and 2.
		if (num < count_available)
		{
			VehicleBaseUser.GetDuplicateError(scene, " - " + StrConversions.OutOf(num, count_available));
			MainData.Sound_error.Play();
			return;
		}
		NewRouteSettings newRouteSettings = new NewRouteSettings(vehicles[0]);
		// Range is checked only against the first vehicle's route, using the longest distance from
		// its route settings.
		if (item.Entity is PlaneEntity planeEntity && newRouteSettings.GetLongestDistance() > planeEntity.Range)
		{
			ConfirmUI.Get(Localization.GetInfrastructure("plane_too_far"), null, null, delegate
			{
			}, scene.Engine);
			MainData.Sound_error.Play();
			return;
		}
		// Each changed vehicle gets its own route settings set to the new model and marked as an
		// upgrade; a sell command is queued before its new-route command, which is told whether
		// the old vehicle is currently selected.
		for (int j = 0; j < vehicles.Length && count_available > 0; j++)
		{
			if (vehicles[j].Entity_base != item.Entity)
			{
				count_available--;
				newRouteSettings = new NewRouteSettings(vehicles[j]);
				newRouteSettings.SetVehicleEntity(item.Entity);
				newRouteSettings.upgrade = new UpgradeSettings(vehicles[j], scene);
				scene.Session.Commands.Add(new CommandSell(vehicles[j]));
				scene.Session.Commands.Add(new CommandNewRoute(scene.Session.Player, newRouteSettings, scene.Selection.IsSelected(vehicles[j])));
			}
		}
		MainData.Sound_buy.Play();
	}

	/// <summary>
	/// Runs each frame on the tooltip: back closes it and accept performs the upgrade, unless input
	/// is blocked or the tooltip is detached or closing.
	/// </summary>
	private void Update()
	{
		if (tooltip.Main_control.Ui == null || tooltip.Main_control.Closing)
		{
			tooltip.Main_control.Mouse_visible = false;
		}
		else if (!Main.BlockInput())
		{
			if (Hotkeys.BackPressed())
			{
				tooltip.Main_control.CloseWithAnimation();
			}
			else if (Hotkeys.AcceptPressed())
			{
				Upgrade();
			}
		}
	}

	/// <summary>
	/// Net cost is the new model's price minus the old vehicle's value scaled by the session price
	/// adjustment. Example: price 500000, value 200000 and adjustment 1.5 give a net cost of
	/// 200000.
	/// </summary>
	private void Upgrade()
	{
		Company company = scene.Session.GetPlayer();
		CityUser user = scene.Cities[vehicle.Hub.City].User;
		Country country = user.City.GetCountry(scene);
		long num = option.GetPrice(scene, company, user);
		num -= (long)((decimal)vehicle.GetValue() * scene.Session.GetPriceAdjust());
		// Without cheats, missing stock is reported ahead of missing money, and only one message
		// is shown.
		if ((company.GetInventory(option, country, scene) <= 0 || company.Wealth < num) && !company.Cheats)
		{
			if (company.GetInventory(option, country, scene) <= 0)
			{
				VehicleBaseUser.GetDuplicateError(scene);
			}
			else if (company.Wealth < num)
			{
				ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, delegate
				{
				}, scene.Engine, null, null, num);
			}
			MainData.Sound_error.Play();
			return;
		}
		// Route settings are built before the range check because it needs the longest distance of
		// the vehicle's route.
		NewRouteSettings newRouteSettings = new NewRouteSettings(vehicle);
		newRouteSettings.SetVehicleEntity(option);
		newRouteSettings.upgrade = new UpgradeSettings(vehicle, scene);
		if (option is PlaneEntity planeEntity && newRouteSettings.GetLongestDistance() > planeEntity.Range)
		{
			ConfirmUI.Get(Localization.GetInfrastructure("plane_too_far"), null, null, delegate
			{
			}, scene.Engine);
			MainData.Sound_error.Play();
			return;
		}
		// The sell is queued ahead of the new route, then the tooltip closes and the optional
		// callback runs.
		scene.Session.Commands.Add(new CommandSell(vehicle));
		scene.Session.Commands.Add(new CommandNewRoute(scene.Session.Player, newRouteSettings, scene.Selection.IsSelected(vehicle)));
		MainData.Sound_buy.Play();
		tooltip.Main_control.CloseWithAnimation();
		after?.Invoke();
	}

	private void UpdateStats()
	{
		GetPrice();
		tooltip.UpdateContent();
	}

	private void SelectOption(VehicleBaseEntity entity)
	{
		UIHistory.Add("up_" + vehicle.Entity_base.Name, entity.Name);
		option = entity;
		UpdateStats();
	}

	/// <summary>
	/// Collects models of the same vehicle kind as the current one, excluding its own model and any
	/// the player cannot buy at the hub's longitude. After sorting, the model last chosen for this
	/// vehicle's model name is restored from UI history; if it is no longer a candidate, the first
	/// ranked option is used. An empty list leaves option null.
	/// </summary>
	private void GetOptions()
	{
		Company company = scene.Session.GetPlayer();
		options = new GrowArray<VehicleBaseEntity>(8);
		if (vehicle is RoadVehicleUser)
		{
			for (int i = 0; i < MainData.Road_vehicles.Length; i++)
			{
				RoadVehicleEntity roadVehicleEntity = MainData.Road_vehicles[i];
				if (roadVehicleEntity != vehicle.Entity_base && roadVehicleEntity.CanBuy(company, vehicle.Hub.Longitude))
				{
					options.Add(roadVehicleEntity);
				}
			}
		}
		else if (vehicle is TrainUser)
		{
			for (int j = 0; j < MainData.Trains.Length; j++)
			{
				TrainEntity trainEntity = MainData.Trains[j];
				if (trainEntity != vehicle.Entity_base && trainEntity.CanBuy(company, vehicle.Hub.Longitude))
				{
					options.Add(trainEntity);
				}
			}
		}
		else if (vehicle is PlaneUser)
		{
			for (int k = 0; k < MainData.Planes.Length; k++)
			{
				PlaneEntity planeEntity = MainData.Planes[k];
				if (planeEntity != vehicle.Entity_base && planeEntity.CanBuy(company, vehicle.Hub.Longitude))
				{
					options.Add(planeEntity);
				}
			}
		}
		else if (vehicle is ShipUser)
		{
			for (int l = 0; l < MainData.Ships.Length; l++)
			{
				ShipEntity shipEntity = MainData.Ships[l];
				if (shipEntity != vehicle.Entity_base && shipEntity.CanBuy(company, vehicle.Hub.Longitude))
				{
					options.Add(shipEntity);
				}
			}
		}
		options.Sort(OptionsCompare);
		if (options.Count != 0)
		{
			string last = UIHistory.Get("up_" + vehicle.Entity_base.Name, options[0].Name);
			for (int m = 0; m < options.Count; m++)
			{
				if (options[m].Name == last)
				{
					option = options[m];
					return;
				}
			}
			option = options[0];
		}
	}

	/// <summary>
	/// True when a has the higher weight, or equal weight and a lower price.
	/// </summary>
	private bool OptionsCompare(VehicleBaseEntity a, VehicleBaseEntity b)
	{
		int optionWeight = GetOptionWeight(a);
		int optionWeight2 = GetOptionWeight(b);
		if (optionWeight == optionWeight2)
		{
			return a.Price < b.Price;
		}
		return optionWeight > optionWeight2;
	}

	/// <summary>
	/// Same company adds 1000000, outweighing the tier term. Higher tiers score 100 minus tier, so
	/// the nearest tier up ranks highest; equal or lower tiers score their tier. Example: current
	/// tier 3 and same-company candidates of tier 4, 5 and 2 score 1000096, 1000095 and 1000002.
	/// </summary>
	private int GetOptionWeight(VehicleBaseEntity entity)
	{
		int num = 0;
		if (entity.Company.Entity == vehicle.Entity_base.Company.Entity)
		{
			num += 1000000;
		}
		if (entity.Tier > vehicle.Entity_base.Tier)
		{
			num += 100 - entity.Tier;
		}
		else
		{
			num += entity.Tier;
		}
		return num;
	}

	/// <summary>
	/// Builds the dropdown button showing old name, arrow and new name; the new-name label re-reads
	/// option each frame so a pick shows at once.
	/// </summary>
	private void GetVehicles()
	{
		Grid grid = new Grid(ContentRectangle.Stretched, 3, 1);
		grid.SetColumn(1, SizeType.Pixels, MainData.Size_button);
		Label label = LabelPresets.GetBold(vehicle.Entity_base.GetNameWithIcons(), scene.Engine);
		label.horizontal_alignment = HorizontalAlignment.Right;
		label.Margin_local = new FloatSpace(MainData.Margin_content);
		grid.Transfer(label, 0, 0);
		Label _to = LabelPresets.GetBold(option.GetNameWithIcons(), scene.Engine);
		grid.Transfer(_to, 2, 0);
		AddArrow(grid, 0);
		_to.OnUpdate += delegate
		{
			_to.Text = option.GetNameWithIcons();
		};
		Image image = new Image(MainData.Icon_down);
		image.horizontal_alignment = HorizontalAlignment.Right;
		image.vertical_alignment = VerticalAlignment.Center;
		image.Margin_local = new FloatSpace(MainData.Margin_content);
		grid.Transfer(image, 2, 0);
		// Width is twice the wider name plus ten margins, so either side of the arrow fits the
		// longer name.
		int num = (int)(System.Math.Max(label.GetSizeText.X, _to.GetSizeText.X) * 2f + MainData.Margin_content * 10);
		grid.Size_local = new Vector2(num, MainData.Size_button);
		Button button = ButtonPresets.DropdownBlack(new ContentRectangle(0f, 0f, num, MainData.Size_button), delegate
		{
			// Acts as a toggle: opens a new dropdown when none is open, otherwise closes the open
			// one and returns null.
			if (dropdown == null || dropdown.main_control == null || dropdown.main_control.Ui == null)
			{
				return GetVehiclesOptions(grid);
			}
			dropdown.main_control.CloseWithAnimation();
			dropdown = null;
			return null;
		}, scene.Engine);
		button.horizontal_alignment = HorizontalAlignment.Stretch;
		tooltip.AddContent(button);
	}

	/// <summary>
	/// Item ids are indexes into options, which the item handler uses to look the model back up.
	/// </summary>
	private DropdownSettings GetVehiclesOptions(Grid grid)
	{
		GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
		for (int i = 0; i < options.Count; i++)
		{
			items.Add(new SimpleDropdownItem(i, options[i].GetNameWithIcons()));
		}
		dropdown = new DropdownSettings(GetCurrent, items, OnVehicleSelect);
		dropdown.content = grid;
		return dropdown;
	}

	/// <summary>
	/// Returns the index of the chosen option, or -1 if it is not in the list.
	/// </summary>
	private int GetCurrent()
	{
		for (int i = 0; i < options.Count; i++)
		{
			if (options[i] == option)
			{
				return i;
			}
		}
		return -1;
	}

	private void OnVehicleSelect(SimpleDropdownItem item)
	{
		SelectOption(options[item.Id]);
	}

	/// <summary>
	/// Shows the old and new model sprites, drawn with the owning company's info, with an arrow
	/// between; hovering either opens its vehicle tooltip.
	/// </summary>
	private void GetIcons()
	{
		Grid grid = new Grid(new ContentRectangle(0f, 0f, 400 + MainData.Size_button, 150f), 3, 1);
		grid.horizontal_alignment = HorizontalAlignment.Stretch;
		grid.SetColumn(1, SizeType.Pixels, MainData.Size_button);
		tooltip.AddContent(grid);
		CityUser user = scene.Cities[vehicle.Hub.City].User;
		Country _country = user.City.GetCountry(scene);
		// A model without entity graphics leaves its cell empty.
		if (vehicle.Entity_base.Graphics.Entity != null)
		{
			VehicleGraphicsSprite icon = vehicle.Entity_base.Graphics.Entity.Icon;
			Panel _icon = new Panel(new VehicleSprite(icon, scene.Session.Companies[vehicle.Company].Info));
			_icon.horizontal_alignment = HorizontalAlignment.Center;
			_icon.vertical_alignment = VerticalAlignment.Center;
			grid.Transfer(_icon, 0, 0);
			_icon.OnMouseStillTime += delegate
			{
				GeneralTooltips.GetVehicle(vehicle.Entity_base, scene.Engine, 0, vehicle.Hub.Longitude, _country).AddToControlAuto(_icon);
			};
		}
		AddArrow(grid, 0);
		if (option.Graphics.Entity != null)
		{
			VehicleGraphicsSprite icon2 = option.Graphics.Entity.Icon;
			VehicleSprite _sprite = new VehicleSprite(icon2, scene.Session.Companies[vehicle.Company].Info);
			Panel _icon = new Panel(_sprite);
			_icon.horizontal_alignment = HorizontalAlignment.Center;
			_icon.vertical_alignment = VerticalAlignment.Center;
			grid.Transfer(_icon, 2, 0);
			_icon.OnMouseStillTime += delegate
			{
				GeneralTooltips.GetVehicle(option, scene.Engine, 0, vehicle.Hub.Longitude, _country).AddToControlAuto(_icon);
			};
			// The sprite follows the current option each frame; an option without graphics keeps
			// the previous sprite.
			_icon.OnUpdate += delegate
			{
				if (option.Graphics.Entity != null)
				{
					_sprite.SetGraphics(option.Graphics.Entity.Icon);
				}
			};
		}
	}

	private void AddArrow(Grid grid, int row)
	{
		Image image = new Image(MainData.Icon_right);
		image.horizontal_alignment = HorizontalAlignment.Center;
		image.vertical_alignment = VerticalAlignment.Center;
		grid.Transfer(image, 1, row);
	}

	private void GetStats()
	{
		// Each stat takes two rows, a title row and a value row, so planes get 8 rows for the
		// extra range line and other vehicles 6.
		Grid grid = new Grid(ContentRectangle.Zero, 3, (vehicle is PlaneUser) ? 8 : 6);
		grid.horizontal_alignment = HorizontalAlignment.Stretch;
		grid.SetColumn(1, SizeType.Pixels, MainData.Size_button);
		tooltip.AddContent(grid);
		AddLine(grid, 0, "<!cl:top_speed:" + Localization.GetStats("speed") + ">", StrConversions.GetSpeed(vehicle.Entity_base.Speed), () => StrConversions.GetSpeed(option.Speed), () => option.Speed >= vehicle.Entity_base.Speed);
		if (vehicle.Entity_base is TrainEntity trainEntity && option is TrainEntity _train)
		{
			AddLine(grid, 2, "<!cl:capacity:" + Localization.GetGeneral("capacity") + ">", StrConversions.CleanNumber(trainEntity.Max_capacity), delegate
			{
				// If option is not a train, the last train seen is kept so the line still has a
				// value.
				_train = (option as TrainEntity) ?? _train;
				return StrConversions.CleanNumber(_train.Max_capacity);
			}, () => _train.Max_capacity >= trainEntity.Max_capacity);
		}
		else
		{
			AddLine(grid, 2, "<!cl:capacity:" + Localization.GetGeneral("capacity") + ">", StrConversions.CleanNumber(vehicle.Entity_base.Capacity), () => StrConversions.CleanNumber(option.Capacity), () => option.Capacity >= vehicle.Entity_base.Capacity);
		}
		if (vehicle is PlaneUser _plane && option is PlaneEntity _p)
		{
			AddLine(grid, 4, "<!cl:range:" + Localization.GetGeneral("range") + ">", StrConversions.GetDistance(_plane.Entity.Range), delegate
			{
				_p = (option as PlaneEntity) ?? _p;
				return StrConversions.GetDistance(_p.Range);
			}, () => _p.Range >= _plane.Entity.Range);
		}
		// Profit uses the last two rows: 6 and 7 for planes, 4 and 5 otherwise.
		AddLine(grid, grid.Rows_count - 2, "<!cl:estimated_profit:" + Localization.GetVehicle("estimated_profit") + ">", GetProfit(vehicle.Entity_base), () => GetProfit(option), () => option.GetEstimatedProfit() >= vehicle.Entity_base.GetEstimatedProfit());
		grid.Size_local = new Vector2(0f, grid.Rows_count * MainData.Size_button);
	}

	private string GetProfit(VehicleBaseEntity entity)
	{
		return StrConversions.GetBalance(entity.GetEstimatedProfit() / 100000 * 100000, scene.currency, full: false);
	}

	/// <summary>
	/// Fills two rows: the name spans all columns in row, then from, arrow and to sit in the next
	/// row. The to text and its colour are refreshed each frame, and equal values count as
	/// positive.
	/// </summary>
	private void AddLine(Grid grid, int row, string name, string from, Func<string> to, Func<bool> positive)
	{
		ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);
		grid.Transfer(collection, 0, row++, grid.Columns_count);
		Label label2 = LabelPresets.GetDefault(name, scene.Engine);
		label2.horizontal_alignment = HorizontalAlignment.Center;
		collection.Transfer(label2);
		FontExtraDraw.AddLinks(label2, collection, scene.Engine);
		AddArrow(grid, row);
		Label label = LabelPresets.GetBold(from, scene.Engine);
		label.horizontal_alignment = HorizontalAlignment.Right;
		grid.Transfer(label, 0, row);
		Label label3 = LabelPresets.GetBold(to(), scene.Engine);
		grid.Transfer(label3, 2, row);
		collection.OnUpdate += delegate
		{
			label3.Text = to();
			if (positive())
			{
				label3.Color = LabelPresets.Color_positive;
			}
			else
			{
				label3.Color = LabelPresets.Color_negative;
			}
		};
	}

	/// <summary>
	/// The button runs the same upgrade path as the accept hotkey.
	/// </summary>
	private void GetControls()
	{
		Button button = ButtonPresets.TextGreen(new ContentRectangle(0f, 0f, 0f, MainData.Size_button), Localization.GetGeneral("replace"), scene.Engine).Control;
		button.horizontal_alignment = HorizontalAlignment.Stretch;
		tooltip.AddContent(button);
		button.OnButtonPress += Upgrade;
	}

	/// <summary>
	/// Rebuilds the price breakdown for the current option: the net total first, then the new
	/// model's price, import, the old vehicle's value as a negative entry, loyalty and price
	/// adjustment.
	/// </summary>
	private void GetPrice()
	{
		Company _company = scene.Session.GetPlayer();
		CityUser user = scene.Cities[vehicle.Hub.City].User;
		_ = (long)((decimal)vehicle.GetValue() * scene.Session.GetPriceAdjust());
		// Wealth is read through a delegate so the tooltip sees the current amount rather than the
		// amount at build time.
		tooltip.player_wealth = () => _company.Wealth;
		// Cleared first so repeated calls after each pick do not stack entries.
		tooltip.ClearTooltips();
		long priceAdjust = option.GetPrice(scene, _company, user);
		priceAdjust -= (long)((decimal)vehicle.GetValue() * scene.Session.GetPriceAdjust());
		tooltip.AddPrice(priceAdjust, scene.currency);
		tooltip.AddPrice(option.Price, scene.currency, Localization.GetInfrastructure("vehicle"), 1);
		ExplorerVehicleEntity.AppendImport(tooltip, option, user, scene);
		tooltip.AddPrice(-vehicle.GetValue(), scene.currency, vehicle.Entity_base.GetNameWithIcons(), 1);
		ExplorerVehicleEntity.AppendPriceLoyalty(tooltip, option, _company);
		ExplorerVehicleEntity.AppendPriceAdjust(tooltip, scene);
	}
}
