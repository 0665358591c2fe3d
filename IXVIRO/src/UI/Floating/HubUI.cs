/*
 * Builds and drives a floating panel for one company's hub in one city, and turns the player's
 * clicks on it into game commands. Construct lays out the sections in a fixed order: header,
 * company, info, manager, infrastructure and the vehicle list. Update, hooked to the main control,
 * then runs each tick. It refreshes labels, rebuilds stale sections, or replaces the whole panel
 * through ReloadUI. Most game changes are queued on Scene.Session.Commands rather than applied
 * here. The vehicle selection is held in one shared array, saved to UIHistory as fleet indices,
 * and read by the row toggles and the action bar buttons.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Commands;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Explorer;
using IXVIRO.UI.Stats;
using JALVOTRO;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using KeyState = JALVOTRO.Utility.KeyState;

namespace IXVIRO.UI.Floating
{
	/// <summary>
	/// Floating panel for one company's hub in one city. The owner gets upgrade, downgrade,
	/// demolish, buildings, manager and fleet controls; other companies get a buyout button and
	/// read-only views. It rebuilds itself when ownership or manager state changes.
	/// </summary>
	public class HubUI : IFloatUI
	{
		/// <summary>
		/// The hub shown. ReloadUI compares floaters by this reference to find the replacement
		/// panel.
		/// </summary>
		public Hub Hub { get; set; }
		public CityUser City { get; private set; }
		public GameScene Scene { get; private set; }

		/// <summary>
		/// Created in GetInfo and rewritten on every Update with the hub's quarter-average balance.
		/// The sign of that balance picks the colour.
		/// </summary>
		private Label label_balance;
		private Label label_level;
		/// <summary>
		/// Vehicle rows in the same order as Hub.Vehicles. UpdateVehicles compares it index by
		/// index. RepopulateVehicles empties entries as it reuses them.
		/// </summary>
		private VehicleItem[] items;
		/// <summary>
		/// Whether a manager existed when GetManager last ran. Update rebuilds the panel once this
		/// no longer matches the live hub.
		/// </summary>
		private bool manager;
		/// <summary>
		/// The manager's Only_manage goal as last drawn. It is set in Construct and again in
		/// GetManager, and Update compares it each tick.
		/// </summary>
		private bool manage;
		/// <summary>
		/// Content collection inside the vertical scroll that holds the vehicle rows.
		/// RepopulateVehicles sets its height to the sum of the row heights.
		/// </summary>
		private ControlCollection vehicles;
		/// <summary>
		/// Owning company id captured in Construct. A change in Hub.Company makes Update rebuild
		/// the panel.
		/// </summary>
		private ushort company;
		/// <summary>
		/// Building references per slot as GetInfrastructure last drew them. Null until the first
		/// build, which makes BuildingsMatch report a mismatch.
		/// </summary>
		private CityBuilding[] buildings;
		/// <summary>
		/// Level per filled slot at the last build. Entries for empty slots are left at 0 and are
		/// not compared.
		/// </summary>
		private int[] levels;
		/// <summary>
		/// City level at the last infrastructure build. A change can unlock a slot, so Update
		/// rebuilds the row.
		/// </summary>
		private int last_level;
		/// <summary>
		/// Vehicles picked in the list. It is shared by the row toggles, the duplicate, replace and
		/// sell buttons, and the persisted history.
		/// </summary>
		private GrowArray<VehicleBaseUser> selected;

		/// <summary>
		/// Opens a panel for a live hub. ReloadUI passes sound as false so a rebuild stays silent.
		/// </summary>
		public HubUI(CityUser city, Hub hub, GameScene scene, bool sound = true) : base(null, scene)
        {
			Scene = scene;
			City = city;
			Hub = hub;
			Construct();

			if (sound)
				MainData.Sound_hub.Play();
		}

		/// <summary>
		/// Restores a panel from a saved stream. SetData must fill City and Hub before Construct
		/// reads them, and no sound plays on this path.
		/// </summary>
		public HubUI(ReadingStream stream, GameScene scene) : base(null, scene)
        {
			Scene = scene;
			SetData(stream, scene);
			Construct();
		}

        /// <summary>
        /// Runs each tick through Main_control.OnUpdate. After RemoveUI or ReloadUI this instance
        /// is being torn down, so each early return stops the steps below from touching its
        /// controls.
        /// </summary>
        private void Update()
        {
			// Skip updates while closing or when detached from a UI, because the controls may
			// already be gone.
			if (Main_control.Closing || Main_control.Ui == null)
				return;

			// A level of 0 means the hub no longer exists, so the panel closes itself.
			if (Hub.Level == 0)
            {
				Scene.Selection.RemoveUI(Main_control);
				return;
			}

			// Any change to ownership, whether a manager exists, or the manager's goal changes
			// which sections exist. So the whole panel is rebuilt instead of patched.
			if (manager != (Hub.Manager != null) || company != Hub.Company || (Hub.Manager != null && Hub.Manager.Only_manage != manage))
            {
				ReloadUI();
				return;
            }

			// Ctrl+A toggles the whole selection. It only works for the owner and only when the
			// hub has vehicles.
			if (Scene.Engine.Keys.GetKey(Keys.A, KeyState.Pressed) && Scene.Engine.Keys.Ctrl && Hub.Vehicles.Count > 0 && Hub.Company == Scene.Session.Player)
				ToggleSelection();

			// The buildings row is rebuilt whenever a slot's building or level changes, or the
			// city level changes, since that moves the unlock thresholds.
			if (!BuildingsMatch() || City.Level != last_level)
				GetInfrastructure();

			// The company and info sections are added again under the same names when company data
			// changes.
			if (Scene.Session.Commands.company_info_changed)
            {
				GetCompany();
				GetInfo();
            }

			// Runs every tick but only rebuilds rows when the fleet no longer matches items.
			UpdateVehicles();

			// The label is rewritten every tick, so its colour follows the sign. For example, an
			// average of -1 shows the negative colour and 0 shows the positive one.
			var balance = Hub.GetQuarterAverage();
			label_balance.Text = StrConversions.GetBalanceWithPlus(balance, Scene.currency);
			label_balance.Color = balance < 0 ? LabelPresets.Color_negative : LabelPresets.Color_positive;
			label_level.Text = "<!cicon_star> " + StrConversions.CleanNumber(Hub.Level);
		}

		/// <summary>
		/// Order matters here. The selection must be loaded before GetVehicles builds the rows that
		/// read it, and the fields compared in Update must be captured here.
		/// </summary>
		void Construct()
        {
			// An empty items array makes the first Update see a length mismatch whenever the hub
			// has vehicles. That mismatch makes RepopulateVehicles create the rows.
			items = new VehicleItem[0];
			company = Hub.Company;
			selected = new GrowArray<VehicleBaseUser>(8);
			manage = Hub.Manager != null && Hub.Manager.Only_manage;

			LoadSelected();

			// Clicking the header makes the scene track this hub's city.
			AddHeader(() => "<!cicon_storage> " + Localization.GetCompany("hub"), () => Scene.tracking = City);
			GetCompany();
			GetInfo();
			GetManager();
			GetInfrastructure();
			EndBack();
			GetVehicles();
			Finalize(600);

			// Update is hooked last, once every label and section it touches exists.
			Main_control.OnUpdate += Update;
		}

		/// <summary>
		/// Key for the persisted vehicle selection, unique per company and city.
		/// </summary>
		string GetSelectedHisyory ()
        {
			// For company 3 in city 17 the key is "3_h17_s", so each company keeps its own
			// selection per city.
			return Hub.Company + "_h" + Hub.City + "_s";
		}

		/// <summary>
		/// The stored format is "" (no selection), "all", or dot-separated vehicle indices into
		/// Hub.Vehicles. Out-of-range indices are skipped, which handles a shrunken fleet. A
		/// non-numeric token would make int.Parse throw.
		/// </summary>
		void LoadSelected()
        {
			string history = UIHistory.Get(GetSelectedHisyory(), "");

			if (history == "")
				return;

			// "all" is expanded against the current fleet, so vehicles bought since it was saved
			// are selected too.
			if (history == "all")
            {
				for (int i = 0; i < Hub.Vehicles.Count; i++)
					selected.Add(Hub.Vehicles[i]);
				return;
            }

			// For example "0.2.5" gives indices 0, 2 and 5. With a fleet of four vehicles, index 5
			// is skipped.
			string[] split = history.Split('.');

			foreach (var item in split)
            {
				int id = int.Parse(item);

				if (id >= 0 && id < Hub.Vehicles.Count)
					selected.Add(Hub.Vehicles[id]);
			}
		}

		/// <summary>
		/// Indices are stored, not references, so the selection can survive a panel rebuild.
		/// </summary>
		void SaveSelected()
        {
			// An empty selection deletes the key instead of storing text. LoadSelected treats a
			// missing key as no selection.
			if (selected.Count == 0)
            {
				UIHistory.Remove(GetSelectedHisyory());
				return;
            }

			// When the selection is as large as the fleet it is saved as "all" instead of a list.
			if (selected.Count >= Hub.Vehicles.Count)
            {
				UIHistory.Add(GetSelectedHisyory(), "all");
				return;
			}
			string history = "";
			for (int i = 0; i < selected.Count; i++)
            {
				// Find gives the vehicle's position in Hub.Vehicles, or -1. Selected vehicles at
				// positions 1 and 4 are stored as "1.4".
				int id = Hub.Vehicles.Find(a => a == selected[i]);

				// Vehicles no longer in the hub are dropped. A dot is written only between kept
				// entries.
				if (id != -1)
                {
					if (history != "")
						history += ".";

					history += id;
                }
			}

			UIHistory.Add(GetSelectedHisyory(), history);
		}

		/// <summary>
		/// Iterates backwards so RemoveAt does not shift entries that haven't been checked yet.
		/// </summary>
		void ValidateSelection ()
        {
            for (int i = selected.Count - 1; i >= 0; i--)
            {
				// Drops vehicles that were destroyed or have left this hub. RepopulateVehicles
				// calls this first, so new rows read a selection that matches the current fleet.
				if (selected[i].Destroyed || !Hub.Vehicles.Contains(selected[i]))
					selected.RemoveAt(i);
            }
        }

		void GetCompany()
		{
			// Reuses the shared company block from BaseVehicleUI. Update calls this again whenever
			// company info changes.
			AddControl(BaseVehicleUI.GetCompany(Scene.Session.Companies[Hub.Company], Scene), "company");
		}

		void GetInfo()
		{
			// The info grid has 3 columns and 6 rows: flag and spacer columns, spacer rows 1 and
			// 3, and a chart row 5 two buttons tall.
			int height = MainData.Size_button * 5 + MainData.Margin_content_items * 2;
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, height), 3, 6, SizeType.Weight);
			grid.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
			AddControl(grid, "info");

			// Column 0 is square, as wide as the grid is tall, and holds the flag.
			grid.SetColumn(0, SizeType.Pixels, height);
			grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
			grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
			grid.SetRow(3, SizeType.Pixels, MainData.Margin_content_items);
			grid.SetRow(5, SizeType.Pixels, MainData.Size_button * 2);

			var company = Scene.Session.Companies[Hub.Company];

            Panel fill = new Panel(ContentRectangle.Stretched, MainData.Panel_company_back_bottom);
			// A negative margin pulls the background fill out to the panel edges, past the grid's
			// own margin.
			fill.Margin_local = new FloatSpace(-MainData.Margin_content + MainData.Margin_content_items + 2, 0);
			fill.Color = company.Color_secondary;
			fill.use_multi_texture = true;
			// The fill covers every column of rows 4 and 5, since Rows_count - 4 is 2. That puts
			// the level, balance and chart on the company's secondary colour.
			grid.Transfer(fill, 0, 4, grid.Columns_count, grid.Rows_count - 4);

			// Flag
			var country = City.City.GetCountry(Scene);
			Image flag = new Image(Scene.Engine.Data.GetSprite("icon_" + country.ISO3166_1 + "_x2"));
			flag.horizontal_alignment = HorizontalAlignment.Center;
			flag.vertical_alignment = VerticalAlignment.Center;
			// The flag spans rows 0 to 3 beside the city name and the action buttons.
			grid.Transfer(flag, 0, 0, 1, grid.Rows_count - 2);

			// City name button in the top row. Its press and hover handlers look the city up by
			// Hub.City when the event fires.
			var _city = ButtonPresets.TextBlack(ContentRectangle.Stretched, Scene.Cities[Hub.City].User.Name, Scene.Engine);
			grid.Transfer(_city.Control, 2, 0, 1, 1);
			_city.Control.OnButtonPress += () => Scene.Cities[Hub.City].User.Select(Scene);
			_city.Control.OnMouseStillTime += () => GeneralTooltips.GetCity(Scene.Engine, Scene.Cities[Hub.City].User).AddToControlAuto(_city.Control);

			// Balance
			label_balance = LabelPresets.GetBold("", Scene.Engine);
			label_balance.horizontal_alignment = HorizontalAlignment.Right;
			label_balance.Margin_local = new FloatSpace(300, MainData.Margin_content, MainData.Margin_content, MainData.Margin_content);
			grid.Transfer(label_balance, 2, 4, 1, 1);

			label_balance.Mouse_visible = true;
			// Hovering the balance opens the three-period performance breakdown.
			label_balance.OnMouseStillTime += () => GetPerformanceTooltip(label_balance);

			// Owner layout: a weighted upgrade button in column 0, then square downgrade and
			// demolish buttons in columns 2 and 4, with fixed gaps between.
			if (Hub.Company == Scene.Session.Player)
			{
				Grid control = new Grid(ContentRectangle.Stretched, 5, 1, SizeType.Weight);
				control.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
				control.SetColumn(2, SizeType.Pixels, MainData.Size_button);
				control.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
				control.SetColumn(4, SizeType.Pixels, MainData.Size_button);
				grid.Transfer(control, 2, 2, 1, 1);

				var _upgrade = ButtonPresets.TextGreenOrCheat(ContentRectangle.Stretched, "<!cicon_upgrade> " + Localization.GetGeneral("upgrade"), Scene);
				control.Transfer(_upgrade.Control, 0, 0, 1, 1);
				_upgrade.Control.OnMouseStillTime += () => GetHubTooltip(Main_control);
				_upgrade.Control.OnButtonPress += UpgradeHub;

				Button _downgrade = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_downgrade, Scene.Engine).Control;
				control.Transfer(_downgrade, 2, 0, 1, 1);
				_downgrade.OnMouseStillTime += () => GetHubDowngradeTooltip(_downgrade);
				_downgrade.OnButtonPress += DowngradeHub;

				Button _sell = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_trash, Scene.Engine).Control;
				control.Transfer(_sell, 4, 0, 1, 1);
				// The downgrade button's enabled state is driven from the sell button's update.
				// Downgrade needs a level above 1 and the fleet must fit the capacity one level
				// lower.
				_sell.OnUpdate += () => _downgrade.Enabled = Hub.Level > 1 && Hub.Vehicles.Count <= Hub.Max_vehicles - MainData.Defaults.Hub_max_vehicles;
				_sell.OnMouseStillTime += () => GetSellHubTooltip(_sell);
				_sell.OnButtonPress += SellAHub;
			}
			else
            {
				// Any non-owner sees a buyout button in the same cell. BuyHub checks eligibility
				// when it is pressed, not when the button is built.
				ButtonItem button = ButtonPresets.TextGreenOrCheat(ContentRectangle.Stretched, Localization.GetCompany("buyout"), Scene);
				button.Control.Margin_local = new FloatSpace(MainData.Size_button, 0);
				grid.Transfer(button.Control, 2, 2, 1, 1);
				button.Control.OnMouseStillTime += () => GetBuyHubTooltip(Main_control);
				button.Control.OnButtonPress += BuyHub;
			}

			// Level
			label_level = LabelPresets.GetBold(Localization.GetCity("level"), Scene.Engine);
			label_level.horizontal_alignment = HorizontalAlignment.Center;
			label_level.Opacity = 1f;
			grid.Transfer(label_level, 0, 4, 1, 1);

			// The chart plots 12 monthly points of summed vehicle balance, supplied by GetValue.
			var chart = ChartLine.GetSingle(new GraphSettings(GetValue, 12, max: -1, min: -1, line_thickness: 2, gradient: 2)
			{
				update_tooltip = UpdateGraphTooltip,
			}, true, Scene.Session.Companies[Hub.Company].GetGridColor());

			chart.Size_local = new Vector2(0, 100);
			chart.Margin_local = new FloatSpace(MainData.Margin_content, 0, MainData.Margin_content, MainData.Margin_content);
			// The chart spans all three columns of the last grid row.
			grid.Transfer(chart, 0, 5, grid.Columns_count, 1);
        }

		/// <summary>
		/// Three blocks: quarter average, this month and last month. Each value is passed as a
		/// lambda rather than a fixed string.
		/// </summary>
		void GetPerformanceTooltip (IControl parent)
        {
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetVehicle("performance"), Scene.Engine);

			tooltip.AddDescription(Localization.GetInfo("balance_quarter"));
			tooltip.AddStatsLine(Localization.GetGeneral("balance"), () => StrConversions.GetBalanceWithPlus(Hub.GetQuarterAverage(), Scene.currency));
			tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () => StrConversions.Percent(Hub.GetQuarterAverageEfficiency() / 100f));
			tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () => StrConversions.CleanNumber(Hub.GetQuarterAverageThroughput()));

			tooltip.AddSeparator();
			tooltip.AddBoldLabel(Localization.GetVehicle("this_month"));
			tooltip.AddStatsLine(Localization.GetGeneral("balance"), () => StrConversions.GetBalanceWithPlus(Hub.GetBalance(), Scene.currency));
			tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () => StrConversions.Percent(Hub.GetEfficiency() / 100f));
			tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () => StrConversions.CleanNumber(Hub.GetThroughput()));

			tooltip.AddSeparator();
			// A month offset of 1 points the three lines below at the previous month.
			DateOffset _offset = new DateOffset(Scene.Session);
			_offset.month_offset = 1;
			tooltip.AddBoldLabel(Localization.GetVehicle("last_month"));
			tooltip.AddStatsLine(Localization.GetGeneral("balance"), () => StrConversions.GetBalanceWithPlus(Hub.GetBalance(_offset), Scene.currency));
			tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () => StrConversions.Percent(Hub.GetEfficiency(_offset) / 100f));
			tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () => StrConversions.CleanNumber(Hub.GetThroughput(_offset)));

			tooltip.AddToControlAuto(parent);
		}

		/// <summary>
		/// Fills the tooltip for the hovered chart point. The id is passed both as the month offset
		/// and to settings.get, so the header and the tagged lines describe the same month.
		/// </summary>
		void UpdateGraphTooltip (TooltipPreset tooltip, GraphSettings settings, int id)
        {
			DateOffset _date = new DateOffset(Scene.Session);
			_date.month_offset = id;

			tooltip.Header.Text = StrConversions.GetBalance(settings.get(id), Scene.currency);

			tooltip.AddStatsLine(Localization.GetGeneral("time_date"), _date.ToString(), tag: "date");

			tooltip.AddSeparator("sep");
			tooltip.AddStatsLine(Localization.GetGeneral("efficiency"), () => StrConversions.Percent(Hub.GetEfficiency(_date) / 100f), tag: "eff");
			tooltip.AddStatsLine(Localization.GetGeneral("passengers"), () => StrConversions.CleanNumber(Hub.GetThroughput(_date)), tag: "pax");
		}

		/// <summary>
		/// Month `step` back. Only vehicles at least that old contribute, so younger ones don't add
		/// to months before they existed.
		/// </summary>
		long GetValue(int step)
        {
			// Example: with step 3, a vehicle of Age 2 is skipped and one of Age 5 adds its
			// balance from three months back.
			long value = 0;
			for (int i = 0; i < Hub.Vehicles.Count; i++)
            {
				var vehicle = Hub.Vehicles[i];

				if (step <= vehicle.Age)
					value += vehicle.Balance.GetOffset(step);
            }

			return value;
        }

		void BuyHub ()
        {
			// If the player already owns the hub's company, the buyout is done directly, with no
			// trust, domination or price checks.
			if (Scene.Session.Companies[Hub.Company].IsOwner(Scene.Session.GetPlayer(), Scene))
            {
				DoBuyHub();
				return;
			}

			// Otherwise the player must dominate the city's trust, afford the price and reach the
			// buyout trust share. Cheats bypass all three checks.
			if (City.Trust.Dominated != Scene.Session.Player || Hub.GetBuyoutPrice(Scene) > Scene.Session.GetPlayer().Wealth || City.Trust.GetPercent(Scene.Session.Player) < MainData.Defaults.Buyout_trust)
			{
				if (!Scene.Session.GetPlayer().Cheats)
				{
					// The no-money dialog only shows for the price failure. Trust failures just
					// play the error sound.
					if (Hub.GetBuyoutPrice(Scene) > Scene.Session.GetPlayer().Wealth)
						ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, Scene.Engine, price: Hub.GetBuyoutPrice(Scene));

					MainData.Sound_error.Play();
					return;
				}
			}

			// Players who pass the checks, and players with cheats on, both reach this confirm
			// dialog. Only its accept callback, DoBuyHub, queues the command.
			ConfirmUI.Get(Localization.GetCompany("buy_other_hub"), Localization.GetInfo("buyout_hub").Replace("{percent}", StrConversions.Percent((float)MainData.Defaults.Buyout_trust)), () => { }, DoBuyHub, Scene.Engine);
		}

		void DoBuyHub()
        {
			// Queued in the player's name for the hub's city. SellThisHub uses the same command
			// type with the hub's company and the opposite flags.
			Scene.Session.Commands.Add(new CommandBuyHub(Scene.Session.GetPlayer().ID, Hub.City, true, false));
			MainData.Sound_buy.Play();
		}

		void GetSellHubTooltip (IControl parent)
        {
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCity("demolish_building").Replace("{name}", Localization.GetCompany("hub")), Scene.Engine);
			tooltip.AddDescription(Localization.GetCity("demolish_hub"));

			// Each vehicle's value is scaled by the session price adjust and cast on its own, so
			// fractions drop per vehicle. For example, 1000 and 1500 at 1.1 give 1100 + 1650 =
			// 2750. With no vehicles, no price line is shown.
			long sell_price = 0;
			for (int i = 0; i < Hub.Vehicles.Count; i++)
				sell_price += (long)(Hub.Vehicles[i].GetValue() * Scene.Session.GetPriceAdjust());

			if (sell_price > 0)
				tooltip.AddPrice(sell_price, Scene.currency, Localization.GetInfrastructure("vehicles"));

			tooltip.AddToControlAuto(parent);
		}

		void SellAHub ()
        {
			// Only asks for confirmation. The cancel callback does nothing and the accept callback
			// is SellThisHub.
			ConfirmUI.Get(Localization.GetCity("demolish_building").Replace("{name}", Localization.GetCompany("hub")), Localization.GetCity("demolish_hub"), () => { }, SellThisHub, Scene.Engine, agree: Localization.GetCity("demolish"));
		}

		void SellThisHub()
        {
			// The panel is removed before the sell command is queued, because the hub will stop
			// existing.
			Scene.Selection.RemoveUI(Main_control);
			Scene.Session.Commands.Add(new CommandBuyHub(Hub.Company, Hub.City, false, true));
			MainData.Sound_sell.Play();
		}

		void GetBuyHubTooltip (IControl parent)
        {
			var player = Scene.Session.GetPlayer();
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCompany("buyout"), Scene.Engine);
			tooltip.AddDescription(Localization.GetInfo("buyout_hub").Replace("{percent}", StrConversions.Percent((float)MainData.Defaults.Buyout_trust)));
			tooltip.AddSeparator();
			// The trust line is recoloured on each tooltip update against Buyout_trust, the same
			// threshold BuyHub checks.
			var trust = tooltip.AddStatsLine(Localization.GetCity("company_trust"), () => StrConversions.Percent((float)City.Trust.GetPercent(player.ID)));
			// Shows a price of 0 when the player owns the hub's company, matching BuyHub's direct
			// path that skips the price check.
			tooltip.AddPrice(() => Scene.Session.Companies[Hub.Company].IsOwner(player, Scene) ? 0 : Hub.GetBuyoutPrice(Scene), Scene.currency);

			if (Scene.Session.Inflation != 0)
				tooltip.AddPricePercentage(Scene.Session.Inflation / 1000f, "<!cl:inflation:" + Localization.GetGeneral("inflation") + ">");

			tooltip.player_wealth = () => Scene.Session.GetPlayer().Wealth;
			trust.OnUpdate += () => {
				if (City.Trust.GetPercent(Scene.Session.Player) < MainData.Defaults.Buyout_trust)
					trust.Color = LabelPresets.Color_negative;
				else
					trust.Color = LabelPresets.Color_positive;
			};
			tooltip.AddToControlAuto(parent);
		}

		void DowngradeHub()
        {
			// Downgrading drops one capacity step of Hub_max_vehicles, so it is refused if the
			// vehicles wouldn't fit. For example, Max 20 with a step of 10 allows at most 10
			// vehicles.
			if (Hub.Level > 1 && Hub.Vehicles.Count <= Hub.Max_vehicles - MainData.Defaults.Hub_max_vehicles)
            {
				// False asks for a downgrade. UpgradeHub queues the same command type without that
				// flag.
				Scene.Session.Commands.Add(new CommandUpgradeHub(Hub.Company, Hub.City, false));
				MainData.Sound_sell.Play();
				return;
            }

			MainData.Sound_error.Play();
		}

		void UpgradeHub()
        {
			// The price is read at press time and checked against the player's wealth. The command
			// itself is queued under the hub's company.
			long price = Hub.GetNextLevelPrice(Scene.Session);

			// Cheats skip the wealth check, and the upgrade is queued anyway.
			if (price > Scene.Session.GetPlayer().Wealth && !Scene.Session.GetPlayer().Cheats)
            {
				MainData.Sound_error.Play();
				ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, Scene.Engine, price: price);
				return;
            }

			Scene.Session.Commands.Add(new CommandUpgradeHub(Hub.Company, Hub.City));
			MainData.Sound_buy.Play();
		}

		void GetHubTooltip (IControl parent)
        {
			// UpdateTooltip fills the tagged rows and re-arms itself when the level changes. The
			// month handler below covers price changes that come without a level change.
			TooltipPreset _tooltip = TooltipPreset.Get("<!cicon_upgrade> " + Localization.GetGeneral("upgrade"), Scene.Engine);
			_tooltip.AddDescription(Localization.GetInfo("hub"));
			UpdateTooltip(_tooltip);

			_tooltip.player_wealth = () => Scene.Session.GetPlayer().Wealth;
			// The tooltip is refreshed once per month change so inflation and subsidy prices stay
			// current.
			int _month = Scene.Session.Month;
			_tooltip.OnUpdate += () => {
				if (Scene.Session.Month == _month)
					return;
				_month = Scene.Session.Month;
				UpdateTooltip(_tooltip);
			};
			_tooltip.AddToControlAuto(parent);
		}

		void GetHubDowngradeTooltip(IControl parent)
		{
			TooltipPreset _tooltip = TooltipPreset.Get("<!cicon_down> " + Localization.GetGeneral("downgrade"), Scene.Engine);
			_tooltip.AddDescription(Localization.GetInfo("hub"));
			_tooltip.AddSeparator();
			_tooltip.AddDescription(Localization.GetInfo("upgrade_hub"));
			// Capacity falls by one Hub_max_vehicles step, for example from 30 to 20 with a step
			// of 10. Expenses fall to the previous level's.
			_tooltip.AddChange(Localization.GetCompany("storage_change"), StrConversions.CleanNumber(Hub.Max_vehicles), StrConversions.CleanNumber(Hub.Max_vehicles - MainData.Defaults.Hub_max_vehicles));
			_tooltip.AddPriceChange(Hub.GetExpenses(), Hub.GetPreviousLevelExpenses(), Scene.currency, Localization.GetCompany("expenses_change"));

			_tooltip.AddSeparator();
			// Downgrading costs nothing, so the price line is fixed at 0.
			_tooltip.AddPrice(() => 0, Scene.currency);

			_tooltip.player_wealth = () => Scene.Session.GetPlayer().Wealth;
			_tooltip.AddToControlAuto(parent);
		}

		/// <summary>
		/// Rows carry id names so a second call replaces them instead of duplicating. The price
		/// rows are removed first because inflation and subsidy rows may no longer apply.
		/// </summary>
		void UpdateTooltip(TooltipPreset tooltip)
        {
			tooltip.AddSeparator("01");
			tooltip.AddDescription(Localization.GetInfo("upgrade_hub"), "02");
			tooltip.AddChange(Localization.GetCompany("storage_change"), StrConversions.CleanNumber(Hub.Max_vehicles), StrConversions.CleanNumber(Hub.Max_vehicles + MainData.Defaults.Hub_max_vehicles), tag: "03");
			tooltip.AddPriceChange(Hub.GetExpenses(), Hub.GetNextLevelExpenses(), Scene.currency, Localization.GetCompany("expenses_change"), tag: "04");

			tooltip.AddTooltipSeparator("05");
			tooltip.RemoveTooltip("06");
			tooltip.RemoveTooltip("07");
			tooltip.RemoveTooltip("08");
			tooltip.AddPrice(() => Hub.GetNextLevelPrice(Scene.Session), Scene.currency, tag: "06");

			if (Scene.Session.Inflation != 0)
				tooltip.AddPricePercentage(() => Scene.Session.Inflation / 1000f, Localization.GetGeneral("inflation"), tag: "07");

			if (Scene.Session.Subsidies != 0)
				tooltip.AddPricePercentage(() => -Scene.Session.Subsidies / 100f, Localization.GetGeneral("discount"), tag: "08");

			tooltip.UpdateContent();

			// The level this content was built for. The handler below compares against it.
			int _level = Hub.Level;
			// When the hub level changes the handler clears itself and calls this method again.
			// This avoids stacking handlers while still re-arming for the next change.
			tooltip.OnUpdate += () => {
				if (Hub.Level == _level)
					return;
				tooltip.OnUpdate.Clear();
				UpdateTooltip(tooltip);
			};
		}

		/// <summary>
		/// The cached buildings and levels are what GetInfrastructure last drew. Any difference
		/// means the row is stale.
		/// </summary>
		bool BuildingsMatch()
        {
			if (buildings == null || buildings.Length != Hub.Buildings.Length)
				return false;

            for (int i = 0; i < Hub.Buildings.Length; i++)
            {
				// A filled slot is also compared by level, so upgrading the same building still
				// counts as a change.
				if (Hub.Buildings[i] != buildings[i] || (Hub.Buildings[i] != null && Hub.Buildings[i].Level != levels[i]))
					return false;
            }

			return true;
        }

		/// <summary>
		/// Slot i unlocks at city level (i + 1) * City_buildings_lock. For example, with a lock of
		/// 5 and a city at level 12, slots 0 and 1 are open. A cheating company unlocks every slot.
		/// </summary>
		void GetInfrastructure()
        {
			// In demo mode nothing is built and the caches stay null. BuildingsMatch then keeps
			// failing, so Update calls this every tick and it returns here each time.
			if (Scene.Demo)
				return;

			last_level = City.Level;
			buildings = new CityBuilding[Hub.Buildings.Length];
			levels = new int[Hub.Buildings.Length];

			var _company = Scene.Session.Companies[Hub.Company];

			int level = City.Level / MainData.Defaults.City_buildings_lock;
			if (_company.Cheats)
				level = int.MaxValue;

			// The grid alternates columns: even ones are weighted spacers and odd ones hold slots,
			// so slot id = j / 2.
			Grid icons = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button * 3), Hub.Buildings.Length * 2 + 1, 1, SizeType.Weight);
			icons.horizontal_alignment = HorizontalAlignment.Stretch;
			icons.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
			AddControl(icons, "infrastructure");

			// j visits only odd columns. With three slots the grid has 7 columns, and j takes 1, 3
			// and 5 for slots 0, 1 and 2.
			for (int j = 1; j < icons.Columns_count; j+=2)
			{
				int _id = j / 2;
				// The reference is cached for every slot, empty or not, before any branch below
				// continues.
				buildings[_id] = Hub.Buildings[_id];
				icons.SetColumn(j, SizeType.Pixels, MainData.Size_button * 3);

				if (Hub.Buildings[_id] == null)
				{
					// An empty, unlocked slot. Owners get a button that opens the building
					// dropdown for this slot.
					if (level >= _id + 1)
					{
						Button _button = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_city, Scene.Engine).Control;
						icons.Transfer(_button, j, 0, 1, 1);

						// Non-owners see the slot but it is disabled, with no tooltip or action.
						if (Scene.Session.Player != Hub.Company)
						{
							_button.Enabled = false;
							continue;
						}
						_button.OnMouseStillTime += () => {
							TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCity("buy_add_building"), Scene.Engine);
							tooltip.AddDescription(Localization.GetInfo("infrastructure"));
							tooltip.AddToControlAutoVertical(_button);
						};
						// _id is declared inside the loop, so each closure keeps its own slot
						// number.
						_button.OnButtonPress += () => GetBuildings(_button, _id);
					}
					else
					{
						Button _button = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_lock, Scene.Engine).Control;
						icons.Transfer(_button, j, 0, 1, 1);

						if (Scene.Session.Player != Hub.Company)
						{
							_button.Enabled = false;
							continue;
						}
						// The tooltip shows the city level against the level this slot needs,
						// which is (_id + 1) times the lock step.
						_button.OnMouseStillTime += () => {
							TooltipPreset tooltip = TooltipPreset.Get(Localization.GetVehicle("locked"), Scene.Engine);
							tooltip.AddDescription(Localization.GetInfo("building_locked"));
							tooltip.AddSeparator();
							tooltip.AddStatsLine(Localization.GetCity("level"), StrConversions.OutOf(City.Level, (_id + 1) * MainData.Defaults.City_buildings_lock));
							tooltip.AddToControlAutoVertical(_button);
						};
						_button.OnButtonPress += () => {
							MainData.Sound_error.Play();
							ConfirmUI.Get(Localization.GetVehicle("locked"), Localization.GetInfo("building_locked") + "<!brk><!brk>" + Localization.GetCity("level") + " " + StrConversions.OutOf(City.Level, (_id + 1) * MainData.Defaults.City_buildings_lock), null, () => { }, Scene.Engine);
						};
					}

					continue;
				}

				// The level is cached only for filled slots, and empty slots compare by reference
				// alone.
				levels[_id] = Hub.Buildings[_id].Level;

				Panel _panel = new Panel(ContentRectangle.Stretched, MainData.Panel_fill_box_back);
				icons.Transfer(_panel, j, 0, 1, 1);
				_panel.OnMouseStillTime += () => {
					if (Hub.Buildings[_id] != null)
						GeneralTooltips.GetBuilding(Hub.Buildings[_id].Entity, Scene.Cities[Hub.City].User, Scene.Engine, Hub.Buildings[_id].Level).AddToControlAuto(_panel);
				};

				// Non-owners get only the building icon. Owners get a grid with the icon behind
				// every cell and action buttons in the lower row.
				if (Scene.Session.Player != Hub.Company)
				{
					MultiResSprite building = Hub.Buildings[_id].Entity.GetIcon(Hub.Buildings[_id].Level, Scene.Engine);
					if (building != null)
					{
						Image icon = new Image(building);
						icon.horizontal_alignment = HorizontalAlignment.Center;
						icon.vertical_alignment = VerticalAlignment.Center;
						icon.Zoom_local = 1.25f;
						_panel.TransferContent(icon);
					}
				}
				else
				{
					// Columns 1 and 2 start at zero width. Row 1 is one button tall for the
					// upgrade and trash buttons in the lower row.
					Grid _grid = new Grid(ContentRectangle.Stretched, 5, 2, SizeType.Weight);
					_grid.SetColumn(1, SizeType.Pixels, 0);
					_grid.SetColumn(2, SizeType.Pixels, 0);
					_grid.SetColumn(3, SizeType.Weight, 1);
					_grid.SetRow(1, SizeType.Pixels, MainData.Size_button);
					_panel.TransferContent(_grid);

					var building = Hub.Buildings[_id].Entity.GetIcon(Hub.Buildings[_id].Level, Scene.Engine);
					if (building != null)
					{
						Image icon = new Image(building);
						icon.horizontal_alignment = HorizontalAlignment.Center;
						icon.vertical_alignment = VerticalAlignment.Center;
						icon.Zoom_local = 1.25f;
						_grid.Transfer(icon, 0, 0, _grid.Columns_count, _grid.Rows_count);
					}

					Button _remove = ButtonPresets.IconClose(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_trash, Scene.Engine).Control;
					_remove.Margin_local = new FloatSpace(MainData.Margin_content_items / 2, 0);
					_grid.Transfer(_remove, 3, 1, 1, 1);
					_remove.OnMouseStillTime += () => {
						// The closures look up the slot again because the building may have been
						// removed since the grid was built.
						if (Hub.Buildings[_id] == null)
							return;
						TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCity("demolish_building").Replace("{name}", Hub.Buildings[_id].Entity.Translated_name), Scene.Engine);
						tooltip.AddDescription(Hub.Buildings[_id].Entity.Description);
						tooltip.AddToControlAbove(_remove);
					};
					// Demolishing queues the building command for this slot with null as the
					// building, after a confirm dialog.
					_remove.OnButtonPress += () => {
						ConfirmUI.Get(Localization.GetCity("demolish_building").Replace("{name}", Hub.Buildings[_id].Entity.Translated_name), Localization.GetCity("demolish_building_info"), () => { }, () => {
							Scene.Session.Commands.Add(new CommandHubBuilding(Hub.Company, Hub.City, (byte)_id, null));
							MainData.Sound_sell.Play();
						}, Scene.Engine, agree: Localization.GetCity("demolish"));
					};

					if (Hub.Buildings[_id].Entity.Levels > 1)
                    {
						Button _upgrade = ButtonPresets.IconGreen(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_upgrade, Scene.Engine).Control;
						// Columns 1 and 2 only get width when an upgrade button exists. Otherwise
						// they stay at 0 and the trash button sits alone.
						_grid.SetColumn(1, SizeType.Weight, 1);
						_grid.SetColumn(2, SizeType.Weight, 1);
						_upgrade.Margin_local = new FloatSpace(MainData.Margin_content_items / 2, 0);
						_grid.Transfer(_upgrade, 1, 1, 1, 1);
						_upgrade.OnMouseStillTime += () => {
							if (Hub.Buildings[_id] == null)
								return;

							var building = Hub.Buildings[_id].Entity;
							int level = Hub.Buildings[_id].Level;

							TooltipPreset tooltip = TooltipPreset.Get(Localization.GetGeneral("upgrade"), Scene.Engine);
							tooltip.player_wealth = () => _company.Wealth;
							tooltip.AddBoldLabel(Localization.GetGeneral("from"), null, true);
							// The "from" half multiplies each per-level stat by the current level.
							// A stat of 5 at level 2 shows as 10.
							tooltip.AddStatsLine(Localization.GetCity("level"), StrConversions.OutOf(level, building.Levels));

							if (building.Vehicle_inventory != 0)
								tooltip.AddStatsLine(Localization.GetVehicle("inventory_change"), StrConversions.CleanNumber(building.Vehicle_inventory * level));

							if (building.Vehicle_costs != 0)
								tooltip.AddStatsLine(Localization.GetCompany("expense_operating"), StrConversions.PercentChange((float)building.Vehicle_costs * level));

							if (building.Indirect_capacity != 0)
								tooltip.AddStatsLine(Localization.GetCity("indirect_capacity"), StrConversions.PercentChange((float)building.Indirect_capacity * level));

							if (building.Traffic_from != 0)
								tooltip.AddStatsLine(Localization.GetInfrastructure("traffic"), StrConversions.PercentChange((float)building.Traffic_from * level));

							if (building.Trust_city != 0)
								tooltip.AddStatsLine(Localization.GetCity("city_trust"), StrConversions.PercentChange((float)building.Trust_city * level));

							if (building.Trust_country != 0)
								tooltip.AddStatsLine(Localization.GetCity("country_trust"), StrConversions.PercentChange((float)building.Trust_country * level));

							if (building.Tax_take != 0)
								tooltip.AddStatsLine(Localization.GetCity("tax_collect"), StrConversions.PercentChange((float)building.Tax_take * level));

							// Upkeep is always listed, even when the other stats are zero and
							// skipped.
							tooltip.AddStatsLine(Localization.GetGeneral("upkeep"), StrConversions.GetBalance(building.Upkeep * level, Scene.currency));
							tooltip.AddSeparator();
							tooltip.AddBoldLabel(Localization.GetGeneral("to"), null, true);
							// The "to" half shows the same stats at the next level, since every
							// stat scales linearly with level.
							level++;
							tooltip.AddStatsLine(Localization.GetCity("level"), StrConversions.OutOf(level, building.Levels));

							if (building.Vehicle_inventory != 0)
								tooltip.AddStatsLine(Localization.GetVehicle("inventory_change"), StrConversions.CleanNumber(building.Vehicle_inventory * level));

							if (building.Vehicle_costs != 0)
								tooltip.AddStatsLine(Localization.GetCompany("expense_operating"), StrConversions.PercentChange((float)building.Vehicle_costs * level));

							if (building.Indirect_capacity != 0)
								tooltip.AddStatsLine(Localization.GetCity("indirect_capacity"), StrConversions.PercentChange((float)building.Indirect_capacity * level));

							if (building.Traffic_from != 0)
								tooltip.AddStatsLine(Localization.GetInfrastructure("traffic"), StrConversions.PercentChange((float)building.Traffic_from * level));

							if (building.Trust_city != 0)
								tooltip.AddStatsLine(Localization.GetCity("city_trust"), StrConversions.PercentChange((float)building.Trust_city * level));

							if (building.Trust_country != 0)
								tooltip.AddStatsLine(Localization.GetCity("country_trust"), StrConversions.PercentChange((float)building.Trust_country * level));

							if (building.Tax_take != 0)
								tooltip.AddStatsLine(Localization.GetCity("tax_collect"), StrConversions.PercentChange((float)building.Tax_take * level));

							tooltip.AddStatsLine(Localization.GetGeneral("upkeep"), StrConversions.GetBalance(building.Upkeep * level, Scene.currency));

							var country = Scene.Cities[Hub.City].GetCountry(Scene);
							// The upgrade price is the building's base cost, scaled by an
							// infrastructure buff if the country has one and then by the session
							// price adjust. The same formula appears in the upgrade press handler
							// and in OnItemSelect.
							long cost = building.Cost;
							if (country.Buff != null)
							{
								if (country.Buff.Buff == CountryBuff.BuffType.Infrastructure)
									cost = (long)(cost * (1m + country.Buff.Percent));
							}
							cost = (long)(cost * Scene.Session.GetPriceAdjust());

							tooltip.AddPrice(cost, Scene.currency);
							ExplorerVehicleEntity.AppendPriceAdjust(tooltip, Scene);

							tooltip.AddToControlAbove(_upgrade);
						};
						_upgrade.OnUpdate += () => {
							// This uses the cached building array, which GetInfrastructure
							// refreshes whenever it changes.
							_upgrade.Enabled = buildings[_id] != null && buildings[_id].Can_upgrade;
						};
						// Prices the upgrade the same way as the tooltip and checks it against the
						// owning company's wealth. On success the command sends the slot's current
						// building entity again.
						_upgrade.OnButtonPress += () => {
							var country = Scene.Cities[Hub.City].GetCountry(Scene);
							long cost = Hub.Buildings[_id].Entity.Cost;
							if (country.Buff != null)
							{
								if (country.Buff.Buff == CountryBuff.BuffType.Infrastructure)
									cost = (long)(cost * (1m + country.Buff.Percent));
							}
							cost = (long)(cost * Scene.Session.GetPriceAdjust());

							if (cost > _company.Wealth)
							{
								ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, Scene.Engine, price: cost);
								MainData.Sound_error.Play();
								return;
							}

							Scene.Session.Commands.Add(new CommandHubBuilding(Hub.Company, Hub.City, (byte)_id, Hub.Buildings[_id].Entity));
							MainData.Sound_buy.Play();
						};
					}
				}
			}
		}

		void GetBuildings (IControl parent, int id)
        {
			// Each item's id is the building's index in MainData.Buildings. OnItemSelect and
			// GetBuildingsTooltip use it to find the entity again.
			GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);

			for (int i = 0; i < MainData.Buildings.Length; i++)
            {
				// Only offers buildings the hub doesn't have yet and that are under the
				// company-wide limit.
				if (!Hub.Exists(MainData.Buildings[i]) && LimitIsValid(Scene.Session.Companies[Hub.Company], MainData.Buildings[i]))
				{
					SimpleDropdownItem item = new SimpleDropdownItem(i, MainData.Buildings[i].Translated_name, false);
					item.tooltip = t => GetBuildingsTooltip(t);
					item.control = GetBuildingControl(MainData.Buildings[i]);

					items.Add(item);
                }
            }

			// The clicked slot index is captured in the callback, so the chosen building goes into
			// that slot.
			var _dropdown = new DropdownSettings("", items, (_item) => OnItemSelect(_item, id));
			_dropdown.type = 1;
			_dropdown.Sort();
			ButtonPresets.OpenDropdown(parent, () => _dropdown, Scene.Engine);
		}

		IControl GetBuildingControl (BuildingEntity entity)
        {
			IControl control = ButtonPresets.GetSettingsItem(ContentRectangle.Zero, Scene.Engine, out ControlCollection content);
			Grid grid = new Grid(ContentRectangle.Stretched, 2, 2, SizeType.Weight);
			grid.SetColumn(0, SizeType.Pixels, MainData.Size_button * 2);
			content.Transfer(grid);

			// The preview uses the icon of the building's highest level.
			var icon = new Image(entity.GetIcon(entity.Levels, Scene.Engine));
			icon.horizontal_alignment = HorizontalAlignment.Center;
			icon.vertical_alignment = VerticalAlignment.Center;
			icon.Zoom_local = 0.75f;
			grid.Transfer(icon, 0, 0, 1, 2);

			var _label = LabelPresets.GetBold(entity.Translated_name, Scene.Engine);
			grid.Transfer(_label, 1, 0, 1, 1);

			// The width is three button widths plus the name's text width, and the height is two
			// buttons.
			control.Size_local = new Vector2(MainData.Size_button * 3 + _label.GetSizeText.X, MainData.Size_button * 2);

			_label = LabelPresets.GetDefault(StrConversions.GetBalance((long)(entity.Cost * Scene.Session.GetPriceAdjust()), Scene.currency), Scene.Engine);
			grid.Transfer(_label, 1, 1, 1, 1);

			// The price is recoloured on each update against the owning company's wealth. This
			// price applies only the session adjust, not the country buff used in OnItemSelect.
			_label.OnUpdate += () => {
				long cost = (long)(entity.Cost * Scene.Session.GetPriceAdjust());
				_label.Text = StrConversions.GetBalance(cost, Scene.currency);
				_label.Color = cost <= Scene.Session.Companies[Hub.Company].Wealth ? LabelPresets.Color_positive : LabelPresets.Color_negative;
			};
			return control;
		}

		/// <summary>
		/// A limit of 0 or less means unlimited. Otherwise the count is of hubs across the company
		/// that already have this building. For example, a limit of 2 with 2 hubs owning it returns
		/// false.
		/// </summary>
		public static bool LimitIsValid (Company company, BuildingEntity entity)
        {
			if (entity.Limit <= 0)
				return true;

			int buildings = 0;
			// Counts hubs, not slots: a hub that has the building counts once.
			for (int i = 0; i < company.Hubs; i++)
            {
				if (company.GetHub(i).Exists(entity))
					buildings++;
            }

			return buildings < entity.Limit;
        }

		void GetBuildingsTooltip (SimpleDropdownItem item)
        {
			TooltipPreset tooltip = GeneralTooltips.GetBuilding(MainData.Buildings[item.Id], Scene.Cities[Hub.City].User, Scene.Engine);

			// The wealth comparison is added only when the viewing player owns the hub.
			if (Scene.Session.Player == Hub.Company)
            {
				var _company = Scene.Session.Companies[Hub.Company];
				tooltip.player_wealth = () => _company.Wealth;
			}

			tooltip.AddToControlAuto(item.control);
		}

		void OnItemSelect (SimpleDropdownItem item, int id)
        {
			// Price is base cost, times (1 + Percent) when the country's buff is of the
			// infrastructure type, then times the session price adjust. For example, cost 1000
			// with a 0.2 buff and an adjust of 1.5 goes 1000, then 1200, then 1800.
			var country = Scene.Cities[Hub.City].GetCountry(Scene);
			long cost = MainData.Buildings[item.Id].Cost;
			if (country.Buff != null)
			{
				if (country.Buff.Buff == CountryBuff.BuffType.Infrastructure)
					cost = (long)(cost * (1m + country.Buff.Percent));
			}
			cost = (long)(cost * Scene.Session.GetPriceAdjust());

			var _company = Scene.Session.Companies[Hub.Company];

			// Cheating companies pay nothing.
			if (_company.Cheats)
				cost = 0;

			if (cost > _company.Wealth)
			{
				MainData.Sound_error.Play();
				ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, Scene.Engine, price: cost);
				return;
			}

			// The slot index is narrowed to a byte for the command.
			Scene.Session.Commands.Add(new CommandHubBuilding(Hub.Company, Hub.City, (byte)id, MainData.Buildings[item.Id]));
			MainData.Sound_buy.Play();
		}

		void GetManager()
        {
			// Recorded before the owner check, so even a non-owner's panel notices a manager being
			// hired or fired.
			manager = Hub.Manager != null;

			if (Hub.Company != Scene.Session.Player)
				return;

			if (Hub.Manager == null)
            {
				Button _button = ButtonPresets.TextGreen(new ContentRectangle(0, 0, 0, MainData.Size_button), Localization.GetCompany("hire_manager"), Scene.Engine).Control;
				_button.horizontal_alignment = HorizontalAlignment.Stretch;
				_button.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
				AddControl(_button, "manager");

				_button.OnButtonPress += HireManager;
				_button.OnMouseStillTime += () => GetHireManagerTooltip(_button);
				return;
            }
			// Refreshed here too, so manage matches the manager that was present when this section
			// was built.
			manage = Hub.Manager.Only_manage;

			int rows = 4;
			// Four button rows with three gaps between them. The grid then gets 7 rows,
			// alternating button and gap.
			int height = MainData.Size_button * rows + MainData.Margin_content_items * (rows - 1);
			rows = rows + rows - 1;

			Grid grid = new Grid(new ContentRectangle(0, 0, 0, height), 1, rows, SizeType.Weight);
			grid.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content_items);
			AddControl(grid, "manager");

			// With rows = 7, button rows are 0, 2, 4 and 6, and the gap rows are 1, 3 and 5.
			for (int i = 0; i < rows; i+=2)
            {
				grid.SetRow(i, SizeType.Pixels, MainData.Size_button);
				if (i + 1 < rows)
					grid.SetRow(i + 1, SizeType.Pixels, MainData.Margin_content_items);
			}

			// Each builder puts its control at row and moves row on by 2. The call order therefore
			// sets the top-to-bottom order.
			int row = 0;
			GetManagerHeader(grid, ref row);
			GetManagerTopRow(grid, ref row);
			GetManagerMiddleRow(grid, ref row);
			GetManagerBottomRow(grid, ref row);
        }

		void GetManagerHeader(Grid grid, ref int row)
        {
			ControlCollection control = new ControlCollection(ContentRectangle.Stretched);
			grid.Transfer(control, 0, row, 1, 1);
			row = row + 2;

			Label _button = LabelPresets.GetBold(Localization.GetCompany("edit_hub_manager"), Scene.Engine);
			_button.horizontal_alignment = HorizontalAlignment.Center;
			_button.Opacity = 0.75f;
			control.Transfer(_button);

			Button _options = ButtonPresets.IconBlack(new ContentRectangle(0, 0, MainData.Size_button, MainData.Size_button), MainData.Icon_down, Scene.Engine).Control;
			_options.horizontal_alignment = HorizontalAlignment.Right;
			_options.vertical_alignment = VerticalAlignment.Stretch;
			control.Transfer(_options);

			// GetMangerSettings is passed as a function, so the paste entry depends on the copied
			// configuration at the time it is called.
			_options.OnButtonPress += () => ButtonPresets.OpenDropdown(_options, GetMangerSettings, Scene.Engine);
		}

		DropdownSettings GetMangerSettings ()
        {
			GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
			// The ids are fixed (0 copy, 1 paste, 2 make default) and OnManagerSettingSelect
			// switches on them. Make default keeps id 2 even when paste is left out.
			items.Add(new SimpleDropdownItem(0, Localization.GetCompany("copy_configuration"), false));
			if (Scene.manager_copied != null)
				items.Add(new SimpleDropdownItem(1, Localization.GetCompany("paste_configuration"), false));
			items.Add(new SimpleDropdownItem(2, Localization.GetCompany("make_default"), false));

			return new DropdownSettings("", items, OnManagerSettingSelect);
		}

		void OnManagerSettingSelect (SimpleDropdownItem item)
        {
			// Returns if the hub has no manager when an entry is picked. The branches below act on
			// the manager and scene directly rather than through a command.
			if (Hub.Manager == null)
				return;
			if (item.Id == 0)
				Scene.manager_copied = Hub.Manager.GetPresetDataArray();
			else if (item.Id == 1 && Scene.manager_copied != null)
				Hub.Manager.ApplyPreset(Scene.manager_copied, Scene);
			else if (item.Id == 2)
				Scene.Session.GetPlayer().manager_default = Hub.Manager.GetPresetDataArray();
		}

		void GetManagerTopRow(Grid grid, ref int row)
        {
			Grid control = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.Weight);
			grid.Transfer(control, 0, row, 1, 1);
			row = row + 2;

			control.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
			control.SetColumn(2, SizeType.Pixels, MainData.Size_button);

			var _goal = ButtonPresets.GetBlack(ContentRectangle.Stretched, Scene.Engine, out ControlCollection content);
			control.Transfer(_goal, 0, 0, 1, 1);
			_goal.OnMouseStillTime += () => GetGoalTooltip(_goal);

			var title = LabelPresets.GetDefault(Localization.GetCompany("manager_goal"), Scene.Engine);
			title.Margin_local = new FloatSpace(MainData.Margin_content);
			title.Opacity = 0.75f;
			content.Transfer(title);

			// The goal label is set once when built. A goal change only shows through the rebuild
			// that Update triggers.
			title = LabelPresets.GetBold(Localization.GetCompany(Hub.Manager.Only_manage ? "maintain_routes" : "expand_city"), Scene.Engine);
			title.horizontal_alignment = HorizontalAlignment.Right;
			title.Margin_local = new FloatSpace(MainData.Margin_content);
			content.Transfer(title);

			// The goal toggle sends the inverse of the current Only_manage flag. The change in
			// Only_manage triggers a rebuild in Update.
			_goal.OnButtonPress += () => Scene.Session.Commands.Add(new CommandEditHubManager(Hub.Company, Hub.City, 0, !Hub.Manager.Only_manage));

			Button _fire = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_fire_manager, Scene.Engine).Control;
			control.Transfer(_fire, 2, 0, 1, 1);
			_fire.OnButtonPress += FireManager;
			_fire.OnMouseStillTime += () => GetFireManagerTooltip(_fire);
		}

		void GetManagerMiddleRow(Grid grid, ref int row)
        {
			// One weighted column for the categories button, plus a gap and a square column each
			// for roads and trains when enabled. That gives 1, 3 or 5 columns.
			int columns = 1;
			if (Scene.Settings.RoadVehicles())
				columns = columns + 2;
			if (Scene.Settings.Trains())
				columns = columns + 2;

			Grid control = new Grid(ContentRectangle.Stretched, columns, 1, SizeType.Weight);
			grid.Transfer(control, 0, row, 1, 1);
			row = row + 2;

			if (columns > 1)
            {
				control.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
				control.SetColumn(2, SizeType.Pixels, MainData.Size_button);
			}

			if (columns > 3)
			{
				control.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
				control.SetColumn(4, SizeType.Pixels, MainData.Size_button);
			}

			var _brands = ButtonPresets.GetGeneral(ContentRectangle.Stretched, Scene.Engine, out ControlCollection content);
			control.Transfer(_brands, 0, 0, 1, 1);

			var label = LabelPresets.GetDefault(Localization.GetInfrastructure("vehicles"), Scene.Engine);
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			label.Opacity = 0.75f;
			content.Transfer(label);

			label = LabelPresets.GetBold(GetVehicleCategories(), Scene.Engine);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			content.Transfer(label);
			label.OnUpdate += () => label.Text = GetVehicleCategories();

			_brands.OnButtonPress += () => OpenBrandsSelection(_brands);
			_brands.OnMouseStillTime += () => GetBrandsTooltip(_brands);

			if (Scene.Settings.RoadVehicles())
            {
				var _roads = ButtonPresets.IconGeneral(ContentRectangle.Stretched, Hub.Manager.buy_roads ? MainData.Icon_road_enable : MainData.Icon_road_disable, Scene.Engine);
				control.Transfer(_roads.Control, 2, 0, 1, 1);
				_roads.Control.OnMouseStillTime += () => GetRoadsTooltip(_roads.Control);
				// Resends the current rails and goal values with only the roads flag inverted.
				_roads.Control.OnButtonPress += () => Scene.Session.Commands.Add(new CommandEditHubManager(Hub.Company, Hub.City, !Hub.Manager.buy_roads, Hub.Manager.buy_rails, Hub.Manager.Only_manage));
				_roads.Control.OnUpdate += () => {
					if (Hub.Manager == null)
						return;
					_roads.Icon.Graphics = Hub.Manager.buy_roads ? MainData.Icon_road_enable : MainData.Icon_road_disable;
				};
			}

			if (Scene.Settings.Trains())
			{
				var _rails = ButtonPresets.IconGeneral(ContentRectangle.Stretched, Hub.Manager.buy_rails ? MainData.Icon_rails_enable : MainData.Icon_rails_disable, Scene.Engine);
				// Rails goes in column 4 when the roads button is present, otherwise in column 2.
				control.Transfer(_rails.Control, Scene.Settings.RoadVehicles() ? 4 : 2, 0, 1, 1);
				_rails.Control.OnMouseStillTime += () => GetRailsTooltip(_rails.Control);
				_rails.Control.OnButtonPress += () => Scene.Session.Commands.Add(new CommandEditHubManager(Hub.Company, Hub.City, Hub.Manager.buy_roads, !Hub.Manager.buy_rails, Hub.Manager.Only_manage));
				_rails.Control.OnUpdate += () => {
					if (Hub.Manager == null)
						return;
					_rails.Icon.Graphics = Hub.Manager.buy_rails ? MainData.Icon_rails_enable : MainData.Icon_rails_disable;
				};
			}
		}

		string GetVehicleCategories()
        {
			if (Hub.Manager == null)
				return "";

			string text = "";

			// An icon is added for each category the manager buys that the settings allow. Every
			// icon after road gets a leading space, so trains alone give " <!cicon_train>".
			if (Hub.Manager.buy_road_vehicles && Scene.Settings.RoadVehicles())
				text = text + "<!cicon_road_vehicle>";

			if (Hub.Manager.buy_trains && Scene.Settings.Trains())
				text = text + " <!cicon_train>";

			if (Hub.Manager.buy_planes && Scene.Settings.Planes())
				text = text + " <!cicon_plane>";

			if (Hub.Manager.buy_ships && Scene.Settings.Ships())
				text = text + " <!cicon_ship>";

			return text;
		}

		void GetBrandsTooltip (IControl parent)
        {
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCompany("manager_targets"), Scene.Engine);
			tooltip.AddDescription(Localization.GetInfo("manager_targets"));
			tooltip.AddToControlAbove(parent);
		}

		void OpenBrandsSelection(IControl parent)
        {
			if (parent.Ui == null)
				return;

			// A second click on the button closes an open filter popup. If only a tooltip is open,
			// it is cleared and the popup opens.
			if (parent.Ui.HasNestedControl(parent))
            {
				if (parent.Ui.HasNestedTooltip(parent))
					parent.Ui.RemoveNestedControlsByParent(parent);
				else
                {
					parent.Ui.RemoveNestedControlsByParent(parent);
					return;
                }
			}

			// The item order (road vehicles, trains, planes, ships) must match the indices
			// UpdateBrandSelection reads back.
			FilterCategory[] selectables = new FilterCategory[2];
			selectables[0] = new FilterCategory(Localization.GetGeneral("category"), "list",
				new FilterCategoryItem(Localization.GetInfrastructure("road_vehicles")),
				new FilterCategoryItem(Localization.GetInfrastructure("trains")),
				new FilterCategoryItem(Localization.GetInfrastructure("planes")),
				new FilterCategoryItem(Localization.GetInfrastructure("ships"))
			);

			if (Hub.Manager.buy_road_vehicles)
				selectables[0].Select(0);

			if (Hub.Manager.buy_trains)
				selectables[0].Select(1);

			if (Hub.Manager.buy_planes)
				selectables[0].Select(2);

			if (Hub.Manager.buy_ships)
				selectables[0].Select(3);

			selectables[1] = new FilterCategory(Localization.GetCompany("company"), "list_sort", CreateNewRouteAction.GetCompanies());

			if (Hub.Manager.brands != null)
            {
				for (int i = 0; i < Hub.Manager.brands.Length; i++)
					selectables[1].Select(Hub.Manager.brands[i]);
            }

			ExplorerFilters<ExplorerHubs> filters = new ExplorerFilters<ExplorerHubs>(parent, selectables, Scene.Engine);
			filters.Open(parent.Ui);
			// Each change in the filter popup calls UpdateBrandSelection, which queues a full
			// command with the new state.
			filters.on_update_selection += UpdateBrandSelection;
		}

		void UpdateBrandSelection (FilterCategory[] categories)
        {
			if (Hub.Manager == null)
				return;

			// Starts from a command carrying 0 and the current goal, then sets the four category
			// flags from the first filter's items in fixed order.
			var command = new CommandEditHubManager(Hub.Company, Hub.City, 0, Hub.Manager.Only_manage);
			command.SetRoadVehicles(categories[0].Items[0].Selected);
			command.SetTrains(categories[0].Items[1].Selected);
			command.SetPlanes(categories[0].Items[2].Selected);
			command.SetShips(categories[0].Items[3].Selected);

			// An empty brand list is sent when no company is selected.
			if (categories[1].HasSelected())
            {
				GrowArray<ushort> selected = new GrowArray<ushort>(8);

				for (int i = 0; i < categories[1].Items.Length; i++)
				{
					// Each selected item's ID is narrowed to ushort for the brand list.
					if (categories[1].Items[i].Selected)
						selected.Add((ushort)categories[1].Items[i].ID);
				}

				command.brands = selected.ToArrayOrSelf();
			}
			else
				command.brands = new ushort[0];

			Scene.Session.Commands.Add(command);
		}

		void GetRoadsTooltip (IControl parent)
        {
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("build_road"), Scene.Engine);
			tooltip.AddDescription(Localization.GetCompany("build_roads_info"));
			tooltip.AddSeparator();
			// The on/off line is a lambda, so it reads the manager's roads flag while the tooltip
			// is shown.
			tooltip.AddStatsLine(Localization.GetInfrastructure("build_road"), () => Localization.GetMainMenu(Hub.Manager.buy_roads ? "on" : "off"));
			tooltip.AddToControlAbove(parent);
		}

		void GetRailsTooltip (IControl parent)
        {
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetInfrastructure("build_rails"), Scene.Engine);
			tooltip.AddDescription(Localization.GetCompany("build_rails_info"));
			tooltip.AddSeparator();
			tooltip.AddStatsLine(Localization.GetInfrastructure("build_rails"), () => Localization.GetMainMenu(Hub.Manager.buy_rails ? "on" : "off"));
			tooltip.AddToControlAbove(parent);
		}

		void GetManagerBottomRow(Grid grid, ref int row)
        {
			Grid control = new Grid(ContentRectangle.Stretched, 5, 1, SizeType.Weight);
			grid.Transfer(control, 0, row, 1, 1);
			row = row + 2;

			control.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
			control.SetColumn(2, SizeType.Pixels, MainData.Size_button);
			control.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
			control.SetColumn(4, SizeType.Pixels, MainData.Size_button);

			Label _funds = LabelPresets.GetDefault(Localization.GetGeneral("bank_balance"), Scene.Engine);
			_funds.Margin_local = new FloatSpace(MainData.Margin_content);
			_funds.Opacity = 0.75f;
			control.Transfer(_funds, 0, 0, 1, 1);

			// Both labels sit in column 0. The second is right-aligned and is filled on each
			// update with the manager's budget, coloured by its sign.
			_funds = LabelPresets.GetBold("", Scene.Engine);
			_funds.horizontal_alignment = HorizontalAlignment.Right;
			_funds.Margin_local = new FloatSpace(MainData.Margin_content + MainData.Margin_content_items);
			control.Transfer(_funds, 0, 0, 1, 1);

			control.OnUpdate += () => {
				if (Hub.Manager == null)
					return;
				_funds.Text = StrConversions.GetBalance(Hub.Manager.Budget, Scene.currency);
				_funds.Color = Hub.Manager.Budget < 0 ? LabelPresets.Color_negative : LabelPresets.Color_positive;
			};

			Button _support = ButtonPresets.IconGreen(ContentRectangle.Stretched, MainData.Icon_up, Scene.Engine).Control;
			control.Transfer(_support, 2, 0, 1, 1);
			_support.OnButtonPress += SupportManager;
			_support.OnMouseStillTime += () => GetSupportManagerTooltip(_support);

			Button _options = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_cogwheel, Scene.Engine).Control;
			control.Transfer(_options, 4, 0, 1, 1);
			_options.OnMouseStillTime += () => GetFundsOptionsTooltip(_options);
			_options.OnButtonPress += () => OpenFundsOptions(_options);
		}

		void GetFundsOptionsTooltip(IControl parent)
        {
			TooltipPreset tooltop = TooltipPreset.Get(Localization.GetCompany("manage_funds"), Scene.Engine);
			tooltop.AddDescription(Localization.GetCompany("manage_funds_info"));
			tooltop.AddToControlAbove(parent);
		}

		void OpenFundsOptions(IControl parent)
        {
			// Other nested popups are cleared first, so only the funds panel stays open.
			parent.Ui.ClearNestedControls();

			TooltipPreset _tooltip = TooltipPreset.Get(Localization.GetCompany("manage_funds"), Scene.Engine, true);
			_tooltip.requires_collision = false;
			// Local copies of budget and payout. The sliders edit these, and the update handler
			// below sends them.
			long _budget = Hub.Manager.budget;
			long _payout = Hub.Manager.payout;
			// The slider works on the cube root of the amount, so 0..5000 spans 0 to 125 billion.
			// The value is rounded down to a multiple of 100 and then cubed. For example, 1234
			// becomes 1200, stored as 1,728,000,000.
			_tooltip.AddSlider(Localization.GetCompany("budget"), () => _budget <= 0 ? 0 : (long)Math.Cbrt(_budget), val => { _budget = val / 100 * 100; _budget *= _budget * _budget; }, 0, 5000, GetBudgetInfo, Localization.GetCompany("budget_info"));
			_tooltip.AddSeparator();
			// Same cube mapping as the budget slider. The info text adds the current budget to the
			// cubed payout, so the shown threshold is payout plus budget.
			_tooltip.AddSlider(Localization.GetCompany("payout"), () => _payout <= 0 ? 0 : (long)Math.Cbrt(_payout), val => { _payout = val / 100 * 100; _payout *= _payout * _payout; }, 0, 5000, var => GetPayoutInfo(var, _budget), Localization.GetCompany("payout_info"));
			_tooltip.AddSeparator();
			// Reset sets both to zero and queues the command at once, without waiting for the
			// mouse release.
			_tooltip.AddButton(Localization.GetMainMenu("reset"), () => {
				_budget = 0;
				_payout = 0;
				Scene.Session.Commands.Add(new CommandEditHubManager(Hub.Company, Hub.City, _budget, _payout, Hub.Manager.Only_manage));
			});

			_tooltip.OnUpdate += () => {
				// Commands are only sent once the mouse button is released and the values differ
				// from the manager's. This keeps a drag from queueing a command every frame.
				if (_tooltip.Main_control.Ui == null || _tooltip.Main_control.Ui.Mouse.Button > 0 || Hub.Manager == null || (_budget == Hub.Manager.budget && _payout == Hub.Manager.payout))
					return;
				Scene.Session.Commands.Add(new CommandEditHubManager(Hub.Company, Hub.City, _budget, _payout, Hub.Manager.Only_manage));
			};
			_tooltip.AddToControlAuto(parent);
        }

		string GetBudgetInfo(long value)
        {
			// Receives the slider value, not the amount, and 0 means automatic. For a value of 200
			// the shown amount is 8,000,000.
			if (value <= 0)
				return Localization.GetGeneral("auto");

			return StrConversions.GetBalance(value * value * value, Scene.currency);
		}

		string GetPayoutInfo(long value, long budget)
        {
			// A value of 0 means pay out every month. Otherwise the value cubed plus the budget is
			// shown, so 100 with a budget of 500,000 shows 1,500,000.
			if (value <= 0)
				return Localization.GetCompany("every_month");

			return StrConversions.GetBalance(value * value * value + budget, Scene.currency);
		}

		void SupportManager()
        {
			var _player = Scene.Session.GetPlayer();
			// Funding needs positive wealth. Ctrl sends 100 times and Shift 10 times the base
			// amount, capped at the player's wealth.
			if (_player.Wealth <= 0)
			{
				MainData.Sound_error.Play();
				ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, Scene.Engine);
				return;
			}

			// Example: with a base of 1000, Shift gives 10,000. If the player has only 4,000, then
			// 4,000 is sent.
			long cost = MainData.Defaults.Hub_manager_price;
			if (Scene.Engine.Keys.Ctrl)
				cost = cost * 100;
			else if (Scene.Engine.Keys.Shift)
				cost = cost * 10;

			if (cost > _player.Wealth)
				cost = _player.Wealth;

			MainData.Sound_buy.Play();
			// The amount is queued together with the manager's current goal.
			Scene.Session.Commands.Add(new CommandEditHubManager(Hub.Company, Hub.City, cost, Hub.Manager.Only_manage));
		}

		void GetSupportManagerTooltip (IControl parent)
        {
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCompany("supply_funds"), Scene.Engine);
			var squire = Scene.Session.GetPlayer();

			// Three price lines for a plain, Shift and Ctrl click, each capped by the player's
			// wealth as in SupportManager.
			long cost = MainData.Defaults.Hub_manager_price;
			tooltip.AddPrice(() => Math.Min(cost, squire.Wealth), Scene.currency, Localization.GetGeneral("amount"));
			long cost_s = MainData.Defaults.Hub_manager_price * 10;
			tooltip.AddPrice(() => Math.Min(cost_s, squire.Wealth), Scene.currency, "<!ck:" + Localization.GetInput("key_shift"));
			long cost_c = MainData.Defaults.Hub_manager_price * 100;
			tooltip.AddPrice(() => Math.Min(cost_c, squire.Wealth), Scene.currency, "<!ck:" + Localization.GetInput("key_ctrl"));
			tooltip.AddToControlAbove(parent);
		}

		void FireManager()
        {
			MainData.Sound_sell.Play();
			// No confirmation: the command is queued at once. Update rebuilds the panel once the
			// manager is gone.
			Scene.Session.Commands.Add(new CommandHireHubManager(Hub.Company, Hub.City, false));
		}

		void GetFireManagerTooltip (IControl parent)
        {
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCompany("fire_manager"), Scene.Engine);
			tooltip.AddToControlAuto(parent);
		}

		void GetGoalTooltip (IControl parent)
        {
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCompany("manager_goal"), Scene.Engine);
			tooltip.AddDescription(Localization.GetInfo("hub_manager"));
			tooltip.AddSeparator();
			tooltip.AddBoldLabel(Localization.GetCompany("maintain_routes"));
			tooltip.AddDescription(Localization.GetInfo("maintain_routes"));
			tooltip.AddSeparator();
			tooltip.AddBoldLabel(Localization.GetCompany("expand_city"));
			tooltip.AddDescription(Localization.GetInfo("expand_city"));
			tooltip.AddToControlAuto(parent);
		}

		void GetHireManagerTooltip(IControl parent)
		{
			TooltipPreset tooltip = TooltipPreset.Get(Localization.GetCompany("hire_manager"), Scene.Engine);
			tooltip.AddDescription(Localization.GetInfo("hub_manager"));
			tooltip.AddSeparator();
			tooltip.AddStatsLine(Localization.GetGeneral("taxes"), StrConversions.Percent((float)MainData.Defaults.Hub_manager_tax));

			tooltip.player_wealth = () => Scene.Session.GetPlayer().Wealth;
			long cost = MainData.Defaults.Hub_manager_price;
			tooltip.AddPrice(cost, Scene.currency);
			tooltip.AddToControlAuto(parent);
		}

		void HireManager()
        {
			var _company = Scene.Session.GetPlayer();
			// Players with cheats skip the price check. A failed check plays only the error sound,
			// with no dialog.
			if (MainData.Defaults.Hub_manager_price > _company.Wealth && !Scene.Session.GetPlayer().Cheats)
            {
				MainData.Sound_error.Play();
				return;
            }

			MainData.Sound_buy.Play();
			// Hires using the city's id from the CityUser, not Hub.City.
			Scene.Session.Commands.Add(new CommandHireHubManager(Hub.Company, City.City.City_id, true));
		}

		/// <summary>
		/// The old panel is replaced with a fresh one, without sound. The new panel is then found
		/// in the floater list and given this panel's pin state.
		/// </summary>
		void ReloadUI()
        {
			Scene.Selection.RemoveUI(Main_control);
			Scene.Selection.AddUI(new HubUI(City, Hub, Scene, false));

			for (int i = 0; i < Scene.Selection.Floaters.Count; i++)
            {
				// The first HubUI in the floater list for the same hub is taken as the new panel
				// and gets the old pin state.
				if (Scene.Selection.Floaters[i] is HubUI vui && vui.Hub == Hub)
				{
					Scene.Selection.Floaters[i].SetPinned(Pinned);
					return;
				}
			}
		}

		/// <summary>
		/// The bar fills behind the vehicle count. A second copy of the label, clipped to the fill,
		/// is drawn in the secondary colour over the filled part.
		/// </summary>
		void GetVehicles()
        {
			// Height is 8 buttons plus 4 gaps. Rows 0 and 2 take one button each, rows 1 and 3 one
			// gap each, and the list in row 4 gets the remaining six buttons by weight.
			int height = MainData.Size_button * 8 + MainData.Margin_content_items * 4;
			var _grid = new Grid(new ContentRectangle(0, 0, 0, height), 1, 5, SizeType.Weight);
			_grid.Margin_local = new FloatSpace(MainData.Margin_content_items, MainData.Margin_content + MainData.Margin_content_items, MainData.Margin_content_items, MainData.Margin_content_items);
			AddControl(_grid, "vehicles");
			_grid.SetRow(0, SizeType.Pixels, MainData.Size_button);
			_grid.SetRow(1, SizeType.Pixels, MainData.Margin_content_items);
			_grid.SetRow(2, SizeType.Pixels, MainData.Size_button);
			_grid.SetRow(3, SizeType.Pixels, MainData.Margin_content_items);

			vehicles = new ControlCollection(ContentRectangle.Zero);
			vehicles.horizontal_alignment = HorizontalAlignment.Stretch;

			IControl scroll = ScrollPreset.GetVertical(ContentRectangle.Stretched, vehicles, ContentPreset.GetScrollSettings());
			_grid.Transfer(scroll, 0, 4, 1, 1);

			// Background of the count bar. The second panel below is the growing fill.
			Panel _fill = new Panel(ContentRectangle.Stretched, MainData.Panel_fill_box_back);
			_fill.use_multi_texture = true;
			_grid.Transfer(_fill, 0, 0, 1, 1);

			var label = LabelPresets.GetDefault(Localization.GetInfrastructure("vehicles"), Scene.Engine);
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			label.Color *= 0.5f;
			_grid.Transfer(label, 0, 0, 1, 1);
			Label _count = LabelPresets.GetBold("", Scene.Engine);
			_count.horizontal_alignment = HorizontalAlignment.Right;
			_count.Margin_local = new FloatSpace(MainData.Margin_content);
			_grid.Transfer(_count, 0, 0, 1, 1);

			// The fill starts invisible and zero-sized. Its clipped container holds the second
			// label and count in the secondary colour.
			_fill = new Panel(ContentRectangle.Zero, MainData.Panel_fill_box);
			_fill.vertical_alignment = VerticalAlignment.Stretch;
			_fill.use_multi_texture = true;
			_fill.Opacity = 0;
			_grid.Transfer(_fill, 0, 0, 1, 1);
			ControlContainer _panel = new ControlContainer(ContentRectangle.Stretched);
			_panel.Use_scissors = true;
			_fill.TransferContent(_panel);

			ControlCollection _fc = new ControlCollection(ContentRectangle.Stretched);
			_panel.TransferContent(_fc);
			label = LabelPresets.GetDefault(Localization.GetInfrastructure("vehicles"), Scene.Engine, LabelPresets.Color_secondary);
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			label.Color *= 0.75f;
			_fc.Transfer(label);
			Label _count_b = LabelPresets.GetBold("", Scene.Engine, LabelPresets.Color_secondary);
			_count.Margin_local = new FloatSpace(MainData.Margin_content);
			_fc.Transfer(_count_b);

			// _p starts at the true ratio, so the bar does not ease up from empty when the section
			// is built.
			float _p = (float)Hub.Vehicles.Count / Hub.Max_vehicles;

			_grid.OnUpdate += () => {
				// The fill ratio eases toward the real ratio, keeping 75% of the old value each
				// frame. With Max_vehicles of 0 the division yields infinity or NaN.
				_p = _p * 0.75f + ((float)Hub.Vehicles.Count / Hub.Max_vehicles) * 0.25f;
				_fill.Size_local = new Vector2(_grid.Size_local.X * _p, 0);
				_count.Text = StrConversions.OutOf(Hub.Vehicles.Count, Hub.Max_vehicles);
				_count_b.Text = _count.Text;
				// The secondary count sits inside the fill's clipped container, so it is placed by
				// hand at the right edge, measured from the grid's width.
				_count_b.Location_local = new Vector2(_grid.Size_local.X - MainData.Margin_content - _count_b.Size_local_total.X, 0);

				// The bar fades in between 1% and 4% full, so a nearly empty bar doesn't show as a
				// sliver. For example, _p = 0.025 gives an opacity of 0.5.
				if (_p < 0.01f)
					_fill.Opacity = 0;
				else if (_p < 0.04f)
					_fill.Opacity = (_p - 0.01f) / 0.03f;
				else
					_fill.Opacity = 1;
			};

			// Non-owners get zero-height rows for the action bar, and only the list is built.
			if (Hub.Company != Scene.Session.Player)
            {
				_grid.SetRow(2, SizeType.Pixels, 0);
				_grid.SetRow(3, SizeType.Pixels, 0);
				return;
            }

			// Action bar columns: toggle at 0, the weighted buy button at 2, replace at 4,
			// duplicate at 6 and sell at 8, with fixed gaps between.
			Grid control = new Grid(ContentRectangle.Stretched, 9, 1, SizeType.Weight);
			control.Margin_local = new FloatSpace(0f, 0, MainData.Margin_content, 0);
			_grid.Transfer(control, 0, 2, 1, 1);

			control.SetColumn(0, SizeType.Pixels, MainData.Size_button);
			control.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
			control.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
			control.SetColumn(4, SizeType.Pixels, MainData.Size_button);
			control.SetColumn(5, SizeType.Pixels, MainData.Margin_content_items);
			control.SetColumn(6, SizeType.Pixels, MainData.Size_button);
			control.SetColumn(7, SizeType.Pixels, MainData.Margin_content_items);
			control.SetColumn(8, SizeType.Pixels, MainData.Size_button);

			var _select = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_toggle, Scene.Engine).Control;
			control.Transfer(_select, 0, 0, 1, 1);
			_select.OnMouseStillTime += () => GetToggleSelectionTooltip(_select, Scene);
			_select.OnButtonPress += ToggleSelection;

			var _buy = ButtonPresets.TextBlue(ContentRectangle.Stretched, Localization.GetVehicle("buy_a_vehicle"), Scene.Engine).Control;
			control.Transfer(_buy, 2, 0, 1, 1);
			// Buying starts with a choice of route among the company's lines through this city.
			_buy.OnButtonPress += () => GetRouteSelect(_buy);

			var _duplicate = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_duplicate, Scene.Engine).Control;
			control.Transfer(_duplicate, 6, 0, 1, 1);
			_duplicate.OnMouseStillTime += () => BaseVehicleUI.GetDuplicateTooltip(_duplicate, Hub.Vehicles.ToArray(), Scene, selected);
			// After duplicating, nested popups are closed and the selection is cleared and saved.
			_duplicate.OnButtonPress += () => {
				BaseVehicleUI.Duplicate(Hub.Vehicles.ToArray(), Scene, selected);
				_duplicate.Ui.ClearNestedControls();
				ClearSelection();
			};

			var _replace = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_replace, Scene.Engine).Control;
			control.Transfer(_replace, 4, 0, 1, 1);
			_replace.OnButtonPress += () => {
				if (!CanReplace())
					return;
				_replace.Ui.ClearNestedControls();
				// ClearSelection is passed as the replace dialog's completion callback.
				UpgradeUI.Get(Main_control, selected.ToArray(), Scene, ClearSelection);
			};

			var _sell = ButtonPresets.IconClose(ContentRectangle.Stretched, MainData.Icon_trash, Scene.Engine).Control;
			control.Transfer(_sell, 8, 0, 1, 1);
			_sell.OnMouseStillTime += () => BaseVehicleUI.GetSellTooltip(_sell, Hub.Vehicles.ToArray(), Scene, selected);
			_sell.OnButtonPress += () => BaseVehicleUI.SellVehicles(Hub.Vehicles.ToArray(), Scene, selected);

			// Enabled states are recomputed each update. The toggle needs vehicles, duplicate and
			// sell also need a selection, and replace needs CanReplace.
			control.OnUpdate += () => {
				_select.Enabled = Hub.Vehicles.Count > 0;
				_duplicate.Enabled = _sell.Enabled = Hub.Vehicles.Count > 0 && selected.Count > 0;
				_replace.Enabled = CanReplace();
			};
		}

		void GetRouteSelect (IControl parent)
        {
			GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>(8);
			Company company = Scene.Session.Companies[Hub.Company];
			CityUser user = Scene.Cities[Hub.City].User;

			// Offers only the company's lines whose instructions include this city. An empty list
			// plays the error sound and opens nothing.
			for (int i = 0; i < company.Line_manager.Lines.Count; i++)
            {
				if (company.Line_manager.Lines[i].Instructions.Contains(user))
					items.Add(new SimpleDropdownItem(i, company.Line_manager.Lines[i].GetName(true), false));
            }

			if (items.Count == 0)
            {
				MainData.Sound_error.Play();
				return;
            }

			var _settings = new DropdownSettings("", items, SelectRoute);
			_settings.search = true;
			_settings.Sort();
			ButtonPresets.OpenDropdown(parent, () => _settings, Scene.Engine);
		}

		void SelectRoute (SimpleDropdownItem item)
        {
			// The item id is the line's index in the company's line list. A new route settings
			// object copies that line's cities and cyclic flag.
			Line line = Scene.Session.Companies[Hub.Company].Line_manager.Lines[item.Id];
			NewRouteSettings settings = new NewRouteSettings(0);
			settings.Cities.Add(line.Instructions.Cities);
			settings.cyclic = line.Instructions.Cyclic;

			GetVehicleSelect(settings, line.Vehicle_type);
		}

		void GetVehicleSelect (NewRouteSettings settings, byte type)
        {
			// When the hub is full, the next level price is passed along with the vehicle
			// selection.
			long upgrade_cost = 0;
			if (Hub.Full())
				upgrade_cost += Hub.GetNextLevelPrice(Scene.Session);

			CreateNewRouteAction.GenerateVehiclesSelection(item => OnVehicleSelect(item, settings, Hub, Scene), item => false, settings,	Main_control, Scene, false, "ve_buy_" + type, InfoUI.GetFlagFromType(type), upgrade_cost);
        }

		public static void OnVehicleSelect (ExplorerVehicleEntity item, NewRouteSettings settings, Hub hub, GameScene scene)
		{
			if (!CreateNewRouteAction.VehicleIsValid(item, scene))
				return;

			// Vehicle ids are packed into one int with a per-type offset: planes have none, road
			// vehicles add 1,000,000, ships 2,000,000 and trains 3,000,000. This relies on entity
			// IDs staying below 1,000,000.
			if (item.Entity is PlaneEntity)
				settings.vehicle = item.Entity.ID;
			else if (item.Entity is RoadVehicleEntity)
				settings.vehicle = item.Entity.ID + 1000000;
			else if (item.Entity is ShipEntity)
				settings.vehicle = item.Entity.ID + 2000000;
			else if (item.Entity is TrainEntity)
				settings.vehicle = item.Entity.ID + 3000000;

			// Needs stock of this entity from this country in the company's inventory. Otherwise
			// GetDuplicateError is called and nothing is queued.
			if (scene.Session.Companies[hub.Company].GetInventory(item.Entity, item.Country, scene) <= 0)
            {
				VehicleBaseUser.GetDuplicateError(scene);
				return;
			}

			CreateNewVehicle(settings, hub, scene);
		}

		static void CreateNewVehicle (NewRouteSettings settings, Hub hub, GameScene scene)
		{
			var _company = scene.Session.Companies[hub.Company];
			// The vehicle's price for the player in this hub's city. For example, a 50,000 vehicle
			// in a full hub with a 20,000 upgrade is checked as 70,000.
			long upgrade_cost = settings.GetVehicleEntity().GetPrice(scene, scene.Session.GetPlayer(), scene.Cities[hub.City].User);
			if (hub.Full())
				upgrade_cost += hub.GetNextLevelPrice(scene.Session);

			// The check adds the hub upgrade price when the hub is full, because the upgrade
			// command is queued before the new-route command.
			if (upgrade_cost > scene.Session.GetPlayer().Wealth && !_company.Cheats)
			{
				ConfirmUI.Get(Localization.GetInfrastructure("no_money"), null, null, () => { }, scene.Engine, price: upgrade_cost);
				MainData.Sound_error.Play();
				return;
			}

			// The upgrade is queued first so there is room for the vehicle when the route command
			// runs.
			if (hub.Full())
				scene.Session.Commands.Add(new CommandUpgradeHub(scene.Session.GetPlayer().ID, hub.City));

			MainData.Sound_buy.Play();
			// The route command is queued in the player's name with the settings that now carry
			// the packed vehicle id.
			scene.Session.Commands.Add(new CommandNewRoute(scene.Session.GetPlayer().ID, settings));
		}

		bool CanReplace()
        {
			if(selected.Count == 0)
				return false;

			// Every selected vehicle must be alive and share the first one's entity class. One
			// plane among trains disables replace.
			for (int i = 0; i < selected.Count; i++)
            {
				if (selected[i].Destroyed || selected[i].Entity_base.GetType() != selected[0].Entity_base.GetType())
					return false;
            }

			return true;
        }

		/// <summary>
		/// Rows are rebuilt when the vehicle count or order no longer matches the items.
		/// </summary>
		void UpdateVehicles()
        {
			if (items.Length != Hub.Vehicles.Count)
			{
				RepopulateVehicles();
				return;
			}

			// The same length with a different vehicle at any index, such as after a reorder, also
			// forces a rebuild.
			for (int i = 0; i < Hub.Vehicles.Count; i++)
            {
				if (items[i].Vehicle != Hub.Vehicles[i])
				{
					RepopulateVehicles();
					return;
				}
			}
		}

		/// <summary>
		/// Existing rows are reused via Get, which nulls their slot. Any slot still non-null
		/// afterwards belongs to a removed vehicle and is closed.
		/// </summary>
		void RepopulateVehicles()
		{
			// The selection is pruned before new rows read it to set their toggle state.
			ValidateSelection();
			VehicleItem[] _new = new VehicleItem[Hub.Vehicles.Count];
			for (int i = 0; i < Hub.Vehicles.Count; i++)
			{
				_new[i] = Get(Hub.Vehicles[i]);
			}

			for (int i = 0; i < items.Length; i++)
            {
				if (items[i] != null)
					items[i].Control.CloseWithAnimation(true);
            }

			items = _new;
			int _height = 0;

			for (int i = 0; i < items.Length; i++)
			{
				// New rows start invisible and are placed at their final spot with no slide.
				// Reused rows animate from where they were.
				if (items[i].Control.Opacity == 0)
					items[i].Control.Location_local = new Vector2(0, _height);

				// Each row animates to full opacity and to its stacked position over 0.2. For
				// example, rows 30 tall stack at y 0, 30 and 60.
				Animation _animation = AnimationPresets.Opacity(1, 0.2f);
				_animation.Add(AnimationPresets.Location(new Vector2(0, _height), 0.2f));
				items[i].Control.SetAnimation(_animation);

				_height += (int)items[i].Control.Size_local_total.Y;
			}
			vehicles.Size_local = new Vector2(0, _height);
			// Marks the scroll container's size as dirty so it picks up the new content height.
			vehicles.Parent.Parent.dirty_size = true;
		}

		/// <summary>
		/// Claims an existing row for this vehicle if one exists, otherwise builds a new one at
		/// opacity 0. RepopulateVehicles fades it in.
		/// </summary>
		VehicleItem Get(VehicleBaseUser vehicle)
		{
			for (int i = 0; i < items.Length; i++)
			{
				if (items[i] != null && items[i].Vehicle == vehicle)
				{
					VehicleItem v = items[i];
					items[i] = null;
					return v;
				}
			}

			// Row layout: select toggle at column 0, a gap, the weighted name and balance button
			// at 2, a gap, and the locate button at 4. The highlight image spans all columns
			// behind them.
			Grid _grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button), 5, 1, SizeType.Weight);
			_grid.horizontal_alignment = HorizontalAlignment.Stretch;
			_grid.Margin_local = new FloatSpace(0, MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items);
			_grid.Opacity = 0;
			vehicles.Transfer(_grid);
			Image _selection = new Image(ContentRectangle.Stretched, Data.MainData.Panel_gradient_left);
			_selection.Margin_local = new FloatSpace(0, 0);
			_selection.Opacity = 0;
			_selection.Color = LabelPresets.Color_main;
			_grid.Transfer(_selection, 0, 0, _grid.Columns_count, _grid.Rows_count);

			// For non-owners, the select and locate columns are collapsed to zero width.
			if (Hub.Company != Scene.Session.Player)
            {
				_grid.SetColumn(0, SizeType.Pixels, 0);
				_grid.SetColumn(1, SizeType.Pixels, 0);
				_grid.SetColumn(3, SizeType.Pixels, 0);
				_grid.SetColumn(4, SizeType.Pixels, 0);
            }
			else
            {
				_grid.SetColumn(0, SizeType.Pixels, MainData.Size_button);
				_grid.SetColumn(1, SizeType.Pixels, MainData.Margin_content_items);
				_grid.SetColumn(3, SizeType.Pixels, MainData.Margin_content_items);
				_grid.SetColumn(4, SizeType.Pixels, MainData.Size_button);
            }

			var _list = ButtonPresets.GetBlack(ContentRectangle.Stretched, Scene.Engine, out ControlCollection _content);
			_grid.Transfer(_list, 2, 0, 1, 1);
			_list.OnButtonPress += () => {
				vehicle.Select(Scene);
				Scene.tracking = vehicle;
			};
			// The row's button fades out when the row is closed.
			_list.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
			_list.OnMouseStillTime += () => GetVehicleTooltip(vehicle, _grid, Scene);
			
			Label _label = LabelPresets.GetBold(vehicle.GetName(), Scene.Engine);
			_label.Margin_local = new FloatSpace(MainData.Margin_content);
			_content.Transfer(_label);
			
			// Placeholder text, replaced on the first update by the vehicle's quarter-average
			// balance.
			Label _balance = LabelPresets.GetBold("5", Scene.Engine);
			_balance.horizontal_alignment = HorizontalAlignment.Right;
			_balance.Margin_local = new FloatSpace(MainData.Margin_content);
			_balance.Opacity = 0.5f;
			_content.Transfer(_balance);

			_balance.OnUpdate += () => {
				long result = vehicle.Balance.GetQuarterAverage();
				if (result < 0)
					_balance.Color = LabelPresets.Color_negative;
				else
					_balance.Color = LabelPresets.Color_positive;
				_balance.Text = StrConversions.GetBalance(result, Scene.currency);
			};

			// Non-owners stop here, with no locate or select controls.
			if (Hub.Company != Scene.Session.Player)
				return new VehicleItem(_grid, vehicle);

			Button _route = ButtonPresets.IconGeneral(ContentRectangle.Stretched, MainData.Icon_locate, Scene.Engine).Control;
			_grid.Transfer(_route, 4, 0, 1, 1);
			_route.OnMouseStillTime += () => GeneralTooltips.GetRoute(Scene.Engine).AddToControlAuto(_route);
			_route.OnButtonPress += () => {
				// Opens a route panel only when the vehicle has a line and that line is not
				// already selected.
				Line _line = Scene.Session.Companies[Hub.Company].Line_manager.GetLine(vehicle);

				if (_line != null && !Scene.Selection.IsSelected(_line))
					Scene.Selection.AddUI(new RouteUI(_line, Scene.Session.Companies[vehicle.Company], Scene, true));
			};

			var _select = ButtonPresets.IconBlack(ContentRectangle.Stretched, MainData.Icon_toggle_off, Scene.Engine);
			_grid.Transfer(_select.Control, 0, 0, 1, 1);

			// A row for an already selected vehicle starts highlighted with the toggle on.
			if (selected.Contains(vehicle))
            {
				_selection.Opacity = 1;
				_select.Icon.Graphics = MainData.Icon_toggle_on;
            }

			_select.Control.OnUpdate += () => {
				// Turns the toggle off when the selection is cleared elsewhere.
				if (selected.Count == 0 && _select.Icon.Graphics == MainData.Icon_toggle_on)
                {
					_select.Icon.Graphics = MainData.Icon_toggle_off;
					_selection.SetAnimation(AnimationPresets.Opacity(0, 0.2f, Keyframe.EaseIn));
				}
			};

			// Each toggle updates the shared selection and saves it at once.
			_select.Control.OnButtonPress += () => {
				if (selected.Contains(vehicle))
				{
					selected.Remove(vehicle);
					_select.Icon.Graphics = MainData.Icon_toggle_off;
					_selection.SetAnimation(AnimationPresets.Opacity(0, 0.2f, Keyframe.EaseIn));
				}
				else
				{
					selected.Add(vehicle);
					_select.Icon.Graphics = MainData.Icon_toggle_on;
					_selection.SetAnimation(AnimationPresets.Opacity(1, 0.2f, Keyframe.EaseOut));
				}

				SaveSelected();
			};

			return new VehicleItem(_grid, vehicle);
		}

		void ClearSelection ()
        {
			// Clearing is saved at once, which removes the history key.
			selected.Clear();
			SaveSelected();
		}

		public static void GetToggleSelectionTooltip (IControl parent, GameScene scene)
        {
			var _tooltip = TooltipPreset.Get(Localization.GetVehicle("select_deselect"), scene.Engine);
			_tooltip.AddToControlAbove(parent);
		}

		void ToggleSelection()
        {
			// Any non-empty selection is cleared, so a partial selection toggles to none rather
			// than to all.
			if (selected.Count == 0)
            {
				for (int i = 0; i < Hub.Vehicles.Count; i++)
					selected.Add(Hub.Vehicles[i]);
            }
			else
				selected.Clear();

			// Emptying items makes GetVehicles rebuild every row with the new selection state. The
			// vehicle section is added again under the "vehicles" name.
			items = new VehicleItem[0];
			GetVehicles();

			SaveSelected();
		}

		public static void GetVehicleTooltip (VehicleBaseUser vehicle, IControl parent, GameScene scene)
		{
			var tooltip = GeneralTooltips.GetVehicle(vehicle.Entity_base, scene.Engine, 0, -10000);

			// A path arrow follows the vehicle while the tooltip is open, using progress 1 while
			// loading. It is destroyed when the tooltip closes.
			PathArrow _path = new PathArrow(vehicle, scene);
			_path.strength = 2;
			tooltip.OnUpdate += () => _path.Update(tooltip.Main_control.Ui.Frame_time, scene, vehicle.Route.Loading ? 1f : (float)vehicle.Route.Progress);
			tooltip.Main_control.OnClose += () => _path.Destroy(scene, true);
			ExplorerVehicleUser.AddVehicleInfo(tooltip, vehicle, scene);
			tooltip.AddToControlAuto(parent);
		}

		/// <summary>
		/// Only city id and company are saved. SetData reads them back in the same order and passes
		/// the company as the hub id.
		/// </summary>
		public void GetData(SavingStream stream)
		{
			// The write order must match the reads in SetData.
			stream += City.City.City_id;
			stream += Hub.Company;
		}

		public void SetData(ReadingStream stream, GameScene scene)
		{
			City = scene.Cities[(ushort)stream].User;
			ushort hub_id = (ushort)stream;

			// The saved company id picks that company's hub in the restored city.
			Hub = City.GetHub(hub_id);
		}

		/// <summary>
		/// A list row paired with the vehicle it shows. This pairing lets rows be matched and
		/// reused across repopulation.
		/// </summary>
		private class VehicleItem
        {
			/// <summary>
			/// The row's root grid, which RepopulateVehicles positions, animates and closes.
			/// </summary>
			public IControl Control { get; private set; }
			public VehicleBaseUser Vehicle { get; private set; }

			public VehicleItem (IControl control, VehicleBaseUser vehicle)
            {
				Control = control;
				Vehicle = vehicle;
            }
        }
	}
}
