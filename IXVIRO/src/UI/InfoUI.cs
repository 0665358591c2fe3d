/*
 * Builds and drives the top info bar of a game scene: a fixed 846 by 93 root collection holding a
 * clickable company logo, a strip with wealth, monthly balance and explorer buttons for routes,
 * cities, countries, companies and hubs, and a row of vehicle counters chosen from the scene's
 * settings. The constructor creates the root collection first, because every other builder
 * transfers its panels into it, and then adds it to the scene UI. Update refreshes the two money
 * labels from the player's data. The logo images and vehicle counters refresh themselves through
 * OnUpdate handlers. Each button opens an ExplorerUI or a detail UI anchored under it, with
 * tooltips and selection handlers built by the methods below.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI.Explorer;
using IXVIRO.UI.Floating;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using System;

namespace IXVIRO.UI
{
	/// <summary>
	/// Upper info UI.
	/// </summary>
	public class InfoUI
	{
		/// <summary>
		/// Session owning this UI.
		/// </summary>
		readonly Session Session;

		/// <summary>
		/// Player of the scene.
		/// </summary>
		public Company Company => Session.GetPlayer();

		/// <summary>
		/// Main control of this UI. Used to transfer the UI into scene.
		/// </summary>
		public IControl Main_control => main_collection;

		/// <summary>
		/// Root container for every panel of the bar. It is created in GetMainControl and returned
		/// through Main_control.
		/// </summary>
		ControlCollection main_collection;

		/// <summary>
		/// Label showing the player's wealth. It is created in GetInfo, so Update only works once
		/// the constructor has finished.
		/// </summary>
		Label wealth;
		/// <summary>
		/// Label showing the current month's balance. It is also created in GetInfo and recoloured
		/// in Update.
		/// </summary>
		Label balance;

		/// <summary>
		/// Creates a new instance of upper UI info for passed scene.
		/// </summary>
		public InfoUI(GameScene scene)
		{
			// The session is stored first because the Company property and every builder below
			// read the player through it.
			Session = scene.Session;

			// GetMainControl must run before the other builders, since they all call
			// main_collection.Transfer.
			GetMainControl();
			GetVehicles();
			GetInfo();
			GetLogo();

			// The bar becomes part of the scene only after all children are attached.
			scene.UI.AddControl(main_collection);
		}

		/// <summary>
		/// Called when this UI should be updates. Also updates statistics.
		/// </summary>
		public void Update()
		{
			// The player is read again on every update, so a change of player in the session is
			// picked up without rebuilding the bar.
			Company player = Session.GetPlayer();
			long balance = player.Balance.GetCurrentMonth();

			// Wealth is formatted with the scene's currency, which is read on every call.
			wealth.Text = StrConversions.GetBalance(player.Wealth, Session.Scene.currency);
			// The stored balance is divided by 100 before display, so a stored 12345 is passed on
			// as 123.45 and -250 as -2.50.
			this.balance.Text = StrConversions.CleanNumberWithPlus((decimal)balance / 100M);

			// Negative wealth gets the negative colour. Zero and above use the main colour.
			if (player.Wealth < 0)
			{
				wealth.Color = LabelPresets.Color_negative;
			}
			else
			{
				wealth.Color = LabelPresets.Color_main;
			}

			// A balance of exactly zero is coloured as positive, because only values below zero
			// take the negative colour.
			if (balance < 0)
			{
				this.balance.Color = LabelPresets.Color_negative;
			}
			else
			{
				this.balance.Color = LabelPresets.Color_positive;
			}
		}

		/// <summary>
		/// Creates the main collection.
		/// </summary>
		void GetMainControl()
		{
			// The root uses the fixed size from GetWidth and GetHeight (846 by 93), and every
			// child rectangle below is laid out in that space.
			main_collection = new ControlCollection(new ContentRectangle(0, 0, GetWidth(), GetHeight()))
			{ 
				snaps_to_pixel = true
			};

			// The stretched background fills the whole root. It has mouse visibility off so clicks
			// reach the controls above it.
			Panel back = new Panel(ContentRectangle.Stretched, MainData.Panel_info_back)
			{
				Effect = MainData.Shader_overlay_with_back.Effect,
				use_multi_texture = true,
				snaps_to_pixel = true,
				Mouse_visible = false
			};
			main_collection.Transfer(back);

			//ANIMATIONS
			main_collection.Opacity = 0;
			// Opacity and zoom start at 0, so the opening animation fades and grows the bar from
			// nothing to full size in 0.2 seconds.
			main_collection.Zoom_local = 0;

			// The opening animation combines an opacity track and a zoom track with the same 0.2
			// second ease-out, so both finish together.
			Animation animation = AnimationPresets.Opacity(1, 0.2f, Keyframe.EaseOut);
			animation.Add(AnimationPresets.Zoom(1, 0.2f, Keyframe.EaseOut));
			main_collection.SetAnimation(animation);

			// The close animation mirrors the opening one, going back to 0 opacity and 0 zoom with
			// an ease-in.
			animation = AnimationPresets.Opacity(0, 0.2f, Keyframe.EaseIn);
			animation.Add(AnimationPresets.Zoom(0, 0.2f, Keyframe.EaseIn));
			main_collection.SetCloseAnimation(animation);
		}

		/// <summary>
		/// Fixed layout width. The info panel's right edge (123 + 717 = 840) fits within it.
		/// </summary>
		int GetWidth() => 846;

		int GetHeight() => 93;


		/// <summary>
		/// Builds the logo button at the left edge, 115 by 85. Clicking it opens the player's
		/// company window, and the two logo layers follow the company's colours and logo each
		/// frame.
		/// </summary>
		void GetLogo()
		{
			Panel back_panel = new Panel(new ContentRectangle(0, 0, 115, 85), MainData.Panel_info_logo)
			{
				snaps_to_pixel = true,
				use_multi_texture = true
			};
			main_collection.Transfer(back_panel);

			// The button stretches over the logo panel. It has no normal skin, only a hover skin,
			// so the panel graphic shows through until hovered.
			Button button = ButtonPresets.Get(ContentRectangle.Stretched, Session.Scene.Engine, out ControlCollection button_content,
				null, MainData.Panel_info_logo_hover, false,
				MainData.Sound_button_01_press, MainData.Sound_button_01_hover);

			back_panel.TransferContent(button);

			button.OnButtonPress += () =>
			{
				// The check keeps repeated clicks from stacking several company windows for the
				// same company.
				if (!Session.Scene.Selection.IsSelected(Company))
				{
					Session.Scene.Selection.AddUI(new CompanyUI(Company, Session.Scene));
				}
			};


			// The logo is drawn as two tinted layers: the back layer uses the secondary colour and
			// the front layer uses the main colour, both at half zoom and shifted by (-16, -8)
			// from centre.
			Image back = new Image(MainData.Logos_back[Company.Info.Logo])
			{
				horizontal_alignment = HorizontalAlignment.Center,
				vertical_alignment = VerticalAlignment.Center,
				Location_local = new Vector2(-16, -8),
				Color = Company.Color_secondary,
				Zoom_local = 0.5f
			};
			button_content.Transfer(back);

			Image front = new Image(MainData.Logos_front[Company.Info.Logo])
			{
				horizontal_alignment = HorizontalAlignment.Center,
				vertical_alignment = VerticalAlignment.Center,
				Location_local = new Vector2(-16, -8),
				Color = Company.Color_main,
				Zoom_local = 0.5f
			};
			button_content.Transfer(front);



			// One handler on the back image refreshes both layers, so a change of company colours
			// or logo index shows without rebuilding the button. Company re-reads the player on
			// each access.
			back.OnUpdate += () =>
			{
				back.Color = Company.Color_secondary;
				front.Color = Company.Color_main;

				back.Graphics = MainData.Logos_back[Company.Info.Logo];
				front.Graphics = MainData.Logos_front[Company.Info.Logo];
			};
		}

		/// <summary>
		/// Builds the 717 by 51 info strip starting at x 123. Its centre button shows wealth and
		/// balance, with small explorer buttons on both sides.
		/// </summary>
		void GetInfo()
		{
			Panel back_panel = new Panel(new ContentRectangle(123, 0, 717, 51), MainData.Panel_info_info)
			{
				snaps_to_pixel = true,
				use_multi_texture = true
			};
			main_collection.Transfer(back_panel);

			ControlCollection back_content = new ControlCollection(ContentRectangle.Stretched);
			back_panel.TransferContent(back_content);

			// The two-column grid holds wealth in column 0 and balance in column 1. Column 1 is
			// given a weight of 0.75.
			Grid values = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Weight)
			{
				mouse_pass = false
			};
			// Mouse_pass is false on the grid above, and this weight is what lets the balance
			// column be narrower than the wealth column.
			values.SetColumn(1, SizeType.Weight, 0.75f);


			wealth = LabelPresets.GetBold("", Session.Scene.Engine);
			wealth.horizontal_alignment = HorizontalAlignment.Right;
			values.Transfer(wealth, 0, 0);

			balance = LabelPresets.GetBold("", Session.Scene.Engine);
			// Balance is drawn at 0.8 zoom. Dividing the margin by that zoom multiplies the local
			// margin by 1.25 (for example 8 becomes 10), which offsets the shrink.
			balance.Zoom_local = 0.8f;
			balance.Margin_local = new FloatSpace(MainData.Margin_content_items) / balance.Zoom_local;
			values.Transfer(balance, 1, 0);


			ControlCollection values_content;
			Button _button = ButtonPresets.Get(ContentRectangle.Stretched, Session.Scene.Engine, out values_content,
				null, MainData.Panel_info_vehicles_button_b, false, MainData.Sound_button_01_press, MainData.Sound_button_01_hover);
			// The margins keep the centre button between x 190 and 650 of the strip: 190 on the
			// left leaves room for companies, countries, cities and routes, and 67 on the right
			// matches the hubs button at x 650 with width 67 (650 + 67 = 717).
			_button.Margin_local = new FloatSpace(190, 0, 67, 0);
			values_content.Transfer(values);
			
			back_content.Transfer(_button);

			// Clicking the centre money button opens the wealth window. Holding the mouse still
			// over it shows the bank balance tooltip.
			_button.OnButtonPress += OpenWealth;

			_button.OnMouseStillTime += () =>
			{
				GetWealthTooltip(_button);
			};

			// The left buttons are packed right to left from x 190 in steps of Size_button: routes
			// at 190 - S, cities at 190 - 2S and countries at 190 - 3S.
			Button routes = GetTopButton(190 - MainData.Size_button, MainData.Size_button, MainData.Icon_locate, "route", "<!cicon_locate> " + Localization.GetVehicle("routes"));
			back_content.Transfer(routes);

			routes.OnButtonPress += () =>
			{
				OpenRoutes(routes);
			};

			Button cities = GetTopButton(190 - MainData.Size_button * 2, MainData.Size_button, MainData.Icon_city, "city", "<!cicon_city> " + Localization.GetCity("cities"));
			cities.OnButtonPress += () =>
			{
				OpenCities(cities);
			};
			back_content.Transfer(cities);

			Button countries = GetTopButton(190 - MainData.Size_button * 3, MainData.Size_button, MainData.Icon_country, "<!cicon_country> " + Localization.GetCity("countries"));
			countries.OnButtonPress += () =>
			{
				OpenCountries(countries);
			};
			back_content.Transfer(countries);

			// The companies button fills whatever is left from x 0 up to the countries button, so
			// its width is 190 - 3S rather than S.
			Button companies = GetTopButton(0, 190 - MainData.Size_button * 3, MainData.Icon_company, "company", "<!cicon_company> " + Localization.GetCompany("companies"), MainData.Panel_info_button_left);
			companies.OnButtonPress += () =>
			{
				OpenCompanies(companies);
			};
			back_content.Transfer(companies);

			// The hubs button takes the right edge of the strip and uses the right-end skin, while
			// companies uses the left-end skin.
			Button hubs = GetTopButton(650, 67, MainData.Icon_storage, "hub", "<!cicon_storage> " + Localization.GetCompany("hubs"), MainData.Panel_info_button_right);
			hubs.OnButtonPress += () =>
			{
				OpenHubs(hubs);
			};
			back_content.Transfer(hubs);
		}

		/// <summary>
		/// Opens the wealth window for the player, but only when one isn't already selected for
		/// that company.
		/// </summary>
		void OpenWealth()
		{
			if (!Session.Scene.Selection.IsSelectedWealth(Company))
			{
				Session.Scene.Selection.AddUI(new WealthUI(Company, Session.Scene));
			}
		}

		/// <summary>
		/// Creates a square strip button at x with the given width. Its height is 0, and vertical
		/// stretch makes it fill the strip. It has a centred icon and a tooltip that is built fresh
		/// each time the mouse rests on it.
		/// </summary>
		Button GetTopButton(int x, int size, ISpriteUI icon, string tooltip, string header_override = null, ISpriteUI hover = null)
		{
			// When hover is null, the default middle skin Panel_info_vehicles_button_b is used.
			Button button = ButtonPresets.Get(new ContentRectangle(x, 0, size, 0), Session.Scene.Engine, out ControlCollection button_content, 
				null, hover ?? MainData.Panel_info_vehicles_button_b, false, 
				MainData.Sound_button_01_press, MainData.Sound_button_01_hover);
			button.vertical_alignment = VerticalAlignment.Stretch;

			Image image = new Image(icon);
			image.horizontal_alignment = HorizontalAlignment.Center;
			image.vertical_alignment = VerticalAlignment.Center;
			button_content.Transfer(image);

			button.OnMouseStillTime += () =>
			{
				// A generic tooltip keyed by the tooltip string is tried first. If that returns
				// null, a plain preset is built with the string itself as the header.
				TooltipPreset preset = GeneralTooltips.GetGenericTooltip(null, tooltip, Session.Scene.Engine) ?? 
					TooltipPreset.Get(tooltip, Session.Scene.Engine);

				// The override replaces only the header text and keeps the description that the
				// generic tooltip supplies.
				if (header_override != null)
				{
					preset.Header.Text = header_override;
				}

				preset.AddToControlBellow(button);
			};

			return button;
		}

		/// <summary>
		/// Builds the bank balance tooltip below the given control, with a description, a separator
		/// and one company value stats line.
		/// </summary>
		void GetWealthTooltip(IControl parent)
		{
			TooltipPreset preset = TooltipPreset.Get(Localization.GetGeneral("bank_balance"), Session.Scene.Engine);
			preset.AddDescription(Localization.GetInfo("balance"));

			preset.AddSeparator();

			// The value is supplied as a delegate rather than a fixed string, so it is computed
			// from Company.GetValue whenever the tooltip evaluates the line.
			preset.AddStatsLine($"<!cl:company_value:{Localization.GetCompany("company_value")}>", () =>
			{
				return StrConversions.GetBalance(Company.GetValue(Session.Scene), Session.Scene.currency);
			});

			preset.AddToControlBellow(parent, Session.Scene.UI);
		}

		/// <summary>
		/// Fills the 460 by 36 vehicle panel below the info strip with one counter button per
		/// vehicle kind the scene allows. The single-kind flags are checked in order (road, trains,
		/// planes, ships), then All_vehicles, and the first match returns early.
		/// </summary>
		void GetVehicles()
		{
			Panel back_panel = new Panel(new ContentRectangle(312, 51, 460, 36), MainData.Panel_info_vehicles)
			{
				snaps_to_pixel = true,
				use_multi_texture = true
			};
			main_collection.Transfer(back_panel);

			// In a single-kind scene the only counter fills the panel and uses the standalone skin
			// Panel_info_vehicles_button_d.
			if (Session.Scene.Settings.Road_vehicles_only)
			{
				back_panel.TransferContent(GetVehicleControl(MainData.Icon_road_vehicle, () =>
				{
					return Session.GetPlayer().Road_vehicles;
				}, GetRoadVehiclesTooltip, OpenRoadVehicles, MainData.Panel_info_vehicles_button_d, 0));

				return;
			}

			if (Session.Scene.Settings.Trains_only)
			{
				back_panel.TransferContent(GetVehicleControl(MainData.Icon_train, () =>
				{
					return Session.GetPlayer().Trains;
				}, GetTrainsTooltip, OpenTrains, MainData.Panel_info_vehicles_button_d, 0));

				return;
			}

			if (Session.Scene.Settings.Planes_only)
			{
				back_panel.TransferContent(GetVehicleControl(MainData.Icon_plane, () =>
				{
					return Session.GetPlayer().Planes;
				}, GetPlanesTooltip, OpenPlanes, MainData.Panel_info_vehicles_button_d, 0));

				return;
			}

			if (Session.Scene.Settings.Ships_only)
			{
				back_panel.TransferContent(GetVehicleControl(MainData.Icon_ship, () =>
				{
					return Session.GetPlayer().Ships;
				}, GetShipsTooltip, OpenShips, MainData.Panel_info_vehicles_button_d, 0));

				return;
			}

			// With all kinds enabled, four equal columns use the skins left, middle, middle and
			// right (a, b, b, c).
			if (Session.Scene.Settings.All_vehicles)
			{
				Grid grid = new Grid(ContentRectangle.Stretched, 4, 1, SizeType.Weight);
				back_panel.TransferContent(grid);

				grid.Transfer(GetVehicleControl(MainData.Icon_road_vehicle, () =>
				{
					return Session.GetPlayer().Road_vehicles;
				}, GetRoadVehiclesTooltip, OpenRoadVehicles, MainData.Panel_info_vehicles_button_a, 0), 0, 0);

				grid.Transfer(GetVehicleControl(MainData.Icon_train, () =>
				{
					return Session.GetPlayer().Trains;
				}, GetTrainsTooltip, OpenTrains, MainData.Panel_info_vehicles_button_b, 0), 1, 0);

				grid.Transfer(GetVehicleControl(MainData.Icon_plane, () =>
				{
					return Session.GetPlayer().Planes;
				}, GetPlanesTooltip, OpenPlanes, MainData.Panel_info_vehicles_button_b, 0), 2, 0);

				grid.Transfer(GetVehicleControl(MainData.Icon_ship, () =>
				{
					return Session.GetPlayer().Ships;
				}, GetShipsTooltip, OpenShips, MainData.Panel_info_vehicles_button_c, 0), 3, 0);

				return;
			}

			// Otherwise the enabled kinds are counted first, so the grid gets exactly that many
			// columns before any control is placed.
			int count = 0;
			if (Session.Scene.Settings.RoadVehicles())
			{
				count++;
			}
			if (Session.Scene.Settings.Trains())
			{
				count++;
			}
			if (Session.Scene.Settings.Planes())
			{
				count++;
			}
			if (Session.Scene.Settings.Ships())
			{
				count++;
			}

			// c is both the next free column and the position passed to GetVehiclesPanel. It
			// advances only when a counter is placed, so the columns stay contiguous. With trains
			// and ships enabled, trains goes to column 0 with skin a and ships to column 1 with
			// skin c.
			int c = 0;
			// If no kind is enabled, count is 0 and an empty grid is added.
			Grid g = new Grid(ContentRectangle.Stretched, count, 1, SizeType.Weight);
			back_panel.TransferContent(g);

			if (Session.Scene.Settings.RoadVehicles())
			{
				g.Transfer(GetVehicleControl(MainData.Icon_road_vehicle, () =>
				{
					return Session.GetPlayer().Road_vehicles;
				}, GetRoadVehiclesTooltip, OpenRoadVehicles, GetVehiclesPanel(c, count), 0), c, 0);
				c++;
			}

			if (Session.Scene.Settings.Trains())
			{
				g.Transfer(GetVehicleControl(MainData.Icon_train, () =>
				{
					return Session.GetPlayer().Trains;
				}, GetTrainsTooltip, OpenTrains, GetVehiclesPanel(c, count), 0), c, 0);
				c++;
			}

			if (Session.Scene.Settings.Planes())
			{
				g.Transfer(GetVehicleControl(MainData.Icon_plane, () =>
				{
					return Session.GetPlayer().Planes;
				}, GetPlanesTooltip, OpenPlanes, GetVehiclesPanel(c, count), 0), c, 0);
				c++;
			}

			if (Session.Scene.Settings.Ships())
			{
				g.Transfer(GetVehicleControl(MainData.Icon_ship, () =>
				{
					return Session.GetPlayer().Ships;
				}, GetShipsTooltip, OpenShips, GetVehiclesPanel(c, count), 0), c, 0);
				c++;
			}
		}

		/// <summary>
		/// Picks the skin for position c among count columns. The first column takes the left skin
		/// a, the last takes the right skin c, and the rest take the middle skin b. With count 1,
		/// position 0 matches the first test and gets a.
		/// </summary>
		ISpriteUI GetVehiclesPanel(int c, int count)
		{
			if (c == 0)
			{
				return MainData.Panel_info_vehicles_button_a;
			}

			if (c == count - 1)
			{
				return MainData.Panel_info_vehicles_button_c;
			}

			return MainData.Panel_info_vehicles_button_b;
		}

		/// <summary>
		/// Adds up the Vehicles value of every company in the session. It returns 0 when there are
		/// no companies.
		/// </summary>
		int GetTotalVehicles()
		{
			int count = 0;

			for (int i = 0; i < Session.Companies.Count; i++)
			{
				count += Session.Companies[i].Vehicles;
			}

			return count;
		}

		/// <summary>
		/// Builds one counter button. The label text is rebuilt on every update from the icon tag
		/// and the value of get, and the tooltip and press actions receive the button as their
		/// anchor.
		/// </summary>
		IControl GetVehicleControl(ISpriteUI icon, Func<int> get, Action<IControl> tooltip, Action<IControl> on_press, ISpriteUI hover, float offset)
		{
			Grid grid = new Grid(ContentRectangle.Stretched, 1, 1, SizeType.Weight);
			// The offset shifts the content right by offset on the left and pulls it by the same
			// amount on the right, moving it without changing its width. Every call here passes 0.
			grid.Margin_local = new FloatSpace(offset, 0, -offset, 0);


			Label count = LabelPresets.GetDefault("", Session.Scene.Engine);
			count.horizontal_alignment = HorizontalAlignment.Center;
			count.Color = new Color(187, 218, 255);
			grid.Transfer(count, 0, 0);

			count.OnUpdate += () =>
			{
				// The icon is inlined through its sprite name in the text tag. get is invoked on
				// each update, so the count follows the player's current vehicles.
				count.Text = $"<!c{icon.Name}> {StrConversions.CleanNumber(get.Invoke())}";
			};



			ControlCollection button_content;
			Button button = ButtonPresets.Get(ContentRectangle.Stretched, Session.Scene.Engine, out button_content,
				null, hover, false, MainData.Sound_button_04_press, MainData.Sound_button_04_hover);


			button_content.Transfer(grid);

			button.OnMouseStillTime += () =>
			{
				// The button is passed on, so the tooltip opens below this counter.
				tooltip(button);
			};

			button.OnButtonPress += () =>
			{
				on_press(button);
			};

			return button;
		}

		void GetRoadVehiclesTooltip(IControl parent)
		{
			GeneralTooltips.GetRoadVehicles(Session.Scene.Engine).AddToControlBellow(parent, Session.Scene.UI);
		}

		/// <summary>
		/// Builds the header tooltip for a column of the vehicle explorer. The category indices
		/// follow GetCategories, and an index with no case shows nothing because preset stays null.
		/// </summary>
		void GetTooltip(IControl parent, int category)
		{
			TooltipPreset? preset = null;
			Company player = Session.GetPlayer();

			switch (category)
			{
				case 0:
					preset = TooltipPreset.Get(Localization.GetInfrastructure("vehicles"), Session.Scene.Engine);

					preset.AddDescription(Localization.GetInfo("road_vehicles"));
					preset.AddSeparator();
					preset.AddDescription(Localization.GetInfo("trains"));
					preset.AddSeparator();
					preset.AddDescription(Localization.GetInfo("planes"));
					preset.AddSeparator();
					preset.AddDescription(Localization.GetInfo("ships"));
					break;
				case 1:
					preset = TooltipPreset.Get(Localization.GetCompany("company"), Session.Scene.Engine);
					// The placeholders are filled with percentages from the defaults divided by
					// 100, so a step of 5 becomes Percent(0.05) and a max of 50 becomes
					// Percent(0.5).
					preset.AddDescription(Localization.GetInfo("company_loyalty").Replace("{percent}", StrConversions.Percent(MainData.Defaults.VC_Loyalty_step / 100f)).Replace("{max}", StrConversions.Percent(MainData.Defaults.VC_Max_loyalty / 100f)));
					break;
				case 2:
					preset = TooltipPreset.Get(Localization.GetVehicle("destination"), Session.Scene.Engine);
					break;
				case 3:
					preset = TooltipPreset.Get(Localization.GetGeneral("capacity"), Session.Scene.Engine);
					preset.AddDescription(Localization.GetInfo("capacity"));
					break;
				case 4:
					preset = TooltipPreset.Get(Localization.GetGeneral("efficiency"), Session.Scene.Engine);
					preset.AddDescription(Localization.GetInfo("vehicle_efficiency"));
					break;
				case 5:
					preset = TooltipPreset.Get(Localization.GetGeneral("balance"), Session.Scene.Engine);
					preset.AddDescription(Localization.GetInfo("balance_quarter"));
					break;
			}

			preset?.AddToControlBellow(parent);
		}

		/// <summary>
		/// Column headers for the hubs explorer. Their order defines the ids handled in
		/// GetHubsTooltip (0 to 5).
		/// </summary>
		string[] GetHubsCategories()
		{
			return [
				Localization.GetGeneral("class_city"),
				Localization.GetCity("level"),
				Localization.GetCity("indirect_capacity"),
				Localization.GetInfrastructure("vehicles"),
				Localization.GetCompany("manager_goal"),
				Localization.GetGeneral("balance"),
			];
		}

		/// <summary>
		/// The six selection options for the hubs explorer. The first is a text button and the rest
		/// are icon buttons, and all are given null handlers here.
		/// </summary>
		ExplorerSelectedOption<ExplorerHubs>[] GetHubOptions()
		{
			return [
				new ExplorerSelectedOption<ExplorerHubs>(null, Localization.GetCompany("edit_hub_manager"), null, null, ButtonPresets.ButtonType.Black, null),
				new ExplorerSelectedOption<ExplorerHubs>(null, null, MainData.Icon_hire_manager, null, ButtonPresets.ButtonType.Green),
				new ExplorerSelectedOption<ExplorerHubs>(null, null, MainData.Icon_fire_manager, null, ButtonPresets.ButtonType.Red),
				new ExplorerSelectedOption<ExplorerHubs>(null, null, MainData.Icon_upgrade, null, ButtonPresets.ButtonType.Green),
				new ExplorerSelectedOption<ExplorerHubs>(null, null, MainData.Icon_downgrade, null, ButtonPresets.ButtonType.Red),
				new ExplorerSelectedOption<ExplorerHubs>(null, null, MainData.Icon_trash, null, ButtonPresets.ButtonType.Red)
				];
		}

		/// <summary>
		/// Opens the hubs explorer under the button that was pressed. The item source is passed as
		/// a method, so the explorer calls GetHubs to obtain the rows.
		/// </summary>
		void OpenHubs(IControl parent)
		{
			ExplorerUI<ExplorerHubs> explorer = new ExplorerUI<ExplorerHubs>(GetHubsCategories(), OnHubSelect, null, parent.Ui, Session.Scene, 1, "ve_hubs",
				GetHubsTooltip, null, GetHubOptions());

			explorer.AddItems(GetHubs);

			explorer.AddToControlBellow(parent);
		}

		/// <summary>
		/// Opens the hub window only if that hub isn't already selected, then plays the track sound
		/// and moves camera tracking to the hub's city.
		/// </summary>
		void OnHubSelect(ExplorerHubs item)
		{
			if (!Session.Scene.Selection.IsSelected(item.Hub))
			{
				Session.Scene.Selection.AddUI(new HubUI(item.City, item.Hub, Session.Scene));
			}

			MainData.Sound_track.Play();
			Session.Scene.tracking = item.City;
		}

		/// <summary>
		/// Makes one explorer row per player hub. Each hub's City index is resolved through
		/// Scene.Cities to that city's user object.
		/// </summary>
		GrowArray<ExplorerHubs> GetHubs()
		{
			GrowArray<ExplorerHubs> items = new GrowArray<ExplorerHubs>();
			Company p = Session.GetPlayer();

			for (int i = 0; i < p.Hubs; i++)
			{
				Hub hub = p.GetHub(i);

				items.Add(new ExplorerHubs(Session.Scene.Cities[hub.City].User, hub, Session.Scene));
			}

			return items;
		}

		/// <summary>
		/// Header tooltips for the hubs explorer columns. Each id matches a position in
		/// GetHubsCategories.
		/// </summary>
		void GetHubsTooltip(IControl parent, int id)
		{
			TooltipPreset? preset = null;

			switch (id)
			{
				case 0:
					{
						preset = GeneralTooltips.GetCity(Session.Scene.Engine);
						break;
					}
				case 1:
					{
						preset = GeneralTooltips.GetHub(Session.Scene.Engine);
						break;
					}
				case 2:
					{
						preset = GeneralTooltips.GetIndirectCapacity(Session.Scene.Engine);
						break;
					}
				case 3:
					{
						preset = TooltipPreset.Get(Localization.GetInfrastructure("vehicles"), Session.Scene.Engine);
						preset.AddDescription(Localization.GetInfo("road_vehicles"));
						preset.AddSeparator();
						preset.AddDescription(Localization.GetInfo("trains"));
						preset.AddSeparator();
						preset.AddDescription(Localization.GetInfo("planes"));
						preset.AddSeparator();
						preset.AddDescription(Localization.GetInfo("ships"));
						break;
					}
				case 4:
					{
						// The manager goal tooltip describes the hub manager and then each goal as
						// a bold name followed by its description.
						preset = TooltipPreset.Get(Localization.GetCompany("manager_goal"), Session.Scene.Engine);
						preset.AddDescription(Localization.GetInfo("hub_manager"));
						preset.AddSeparator();

						preset.AddBoldLabel(Localization.GetCompany("maintain_routes"));
						preset.AddDescription(Localization.GetInfo("maintain_routes"));
						preset.AddSeparator();
						preset.AddBoldLabel(Localization.GetCompany("expand_city"));
						preset.AddDescription(Localization.GetInfo("expand_city"));

						preset.AddToControlAuto(parent);
						break;
					}
				case 5:
					{
						preset = GeneralTooltips.GetBalance(Session.Scene.Engine);
						preset.AddSeparator();
						preset.AddDescription(Localization.GetInfo("balance_quarter"));
						break;
					}
			}

			preset?.AddToControlBellow(parent);
		}

		/// <summary>
		/// Column headers for the routes explorer. The index of each entry is the id passed to
		/// GetRouteTooltip.
		/// </summary>
		string[] GetRoutesCategories()
		{
			return [
				Localization.GetGeneral("name"),
				Localization.GetVehicle("route"),
				Localization.GetInfrastructure("vehicles"),
				Localization.GetGeneral("efficiency"),
				Localization.GetGeneral("balance"),
			];
		}

		/// <summary>
		/// Opens the routes explorer with the route filter categories built fresh each time, so the
		/// vehicle range reflects the current lines.
		/// </summary>
		void OpenRoutes(IControl parent)
		{
			string[] categories = GetRoutesCategories();
			ExplorerUI<ExplorerLine> explorer = new ExplorerUI<ExplorerLine>(categories, OnRouteSelect, 
				null, parent.Ui, Session.Scene, 0, "ve_routes", GetRouteTooltip, GetRoutesFilterCategories());

			explorer.AddItems(GetRoutes);

			explorer.AddToControlBellow(parent);
		}

		/// <summary>
		/// Opens a route window for the selected line unless it is already selected.
		/// </summary>
		void OnRouteSelect(ExplorerLine item)
		{
			if (!Session.Scene.Selection.IsSelected(item.Line))
			{
				Session.Scene.Selection.AddUI(new RouteUI(item.Line, Company, Session.Scene));
			}
		}

		/// <summary>
		/// Makes one explorer row per line in the player's line manager, in list order.
		/// </summary>
		GrowArray<ExplorerLine> GetRoutes()
		{
			GrowArray<ExplorerLine> items = new GrowArray<ExplorerLine>();
			GrowArray<Line> lines = Session.GetPlayer().Line_manager.Lines;

			for (int i = 0; i < lines.Count; i++)
			{
				items.Add(new ExplorerLine(lines[i], Session.Scene));
			}

			return items;
		}

		/// <summary>
		/// The name and route columns (0 and 1) share the route tooltip. An id with no case shows
		/// nothing.
		/// </summary>
		void GetRouteTooltip(IControl parent, int id)
		{
			TooltipPreset? preset = null;

			switch (id)
			{
				case 0:
				case 1:
					{
						preset = GeneralTooltips.GetRoute(Session.Scene.Engine);
						break;
					}
				case 2:
					{
						preset = GeneralTooltips.GetVehicles(Session.Scene.Engine);
						break;
					}
				case 3:
					{
						preset = GeneralTooltips.GetBalance(Session.Scene.Engine);

						preset.AddSeparator();
						preset.AddDescription(Localization.GetInfo("balance_quarter"));
						break;
					}
			}

			preset?.AddToControlBellow(parent);
		}

		/// <summary>
		/// Builds the route filters: a vehicle count range from 0 to the largest count on any line,
		/// and a list of the four vehicle kinds.
		/// </summary>
		FilterCategory[] GetRoutesFilterCategories()
		{
			FilterCategory[] categories = new FilterCategory[]
			{
				new FilterCategory(Localization.GetInfrastructure("vehicles"), "values", new FilterCategoryItem[]
				{
					new FilterCategoryItem(Localization.GetGeneral("min"), 0), 
					new FilterCategoryItem(Localization.GetGeneral("max"), GetMaxRouteVehicles())
				}),

				new FilterCategory(Localization.GetGeneral("category"), "list", new FilterCategoryItem[]
				{
					new FilterCategoryItem(Localization.GetInfrastructure("road_vehicles")),
					new FilterCategoryItem(Localization.GetInfrastructure("trains")),
					new FilterCategoryItem(Localization.GetInfrastructure("planes")),
					new FilterCategoryItem(Localization.GetInfrastructure("ships")),
				})
			};

			// The minimum of the vehicle range is set to 1 after construction.
			categories[0].Items[0].SetValue(1);

			return categories;
		}

		/// <summary>
		/// Starts from 1 rather than 0, so with no lines, or only lines with no vehicles, the
		/// filter maximum is still 1. Lines with 3 and 7 vehicles give 7.
		/// </summary>
		int GetMaxRouteVehicles()
		{
			int max = 1;
			LineManager lines = Session.GetPlayer().Line_manager;
			for (int i = 0; i < lines.Lines.Count; i++)
			{
				max = Math.Max(max, lines.Lines[i].Vehicles);
			}

			return max;
		}

		string[] GetCitiesCategories()
		{
			return [
				Localization.GetGeneral("name"),
				Localization.GetCity("country"),
				Localization.GetCity("level"),
			];
		}

		/// <summary>
		/// Opens the cities explorer. GetCities is passed as the item source.
		/// </summary>
		void OpenCities(IControl parent)
		{
			string[] categories = GetCitiesCategories();
			ExplorerUI<ExplorerCity> explorer = new ExplorerUI<ExplorerCity>(categories, OnCitySelect, null, parent.Ui, 
				Session.Scene, 1, "ve_cities", GetCityTooltip);
			explorer.AddItems(GetCities);

			explorer.AddToControlBellow(parent);
		}

		/// <summary>
		/// Selects the city through its own Select method with the flag set to true, then plays the
		/// track sound and points camera tracking at it.
		/// </summary>
		void OnCitySelect(ExplorerCity item)
		{
			item.City.Select(Session.Scene, true);

			MainData.Sound_track.Play();
			Session.Scene.tracking = item.City;
		}

		/// <summary>
		/// Lists only cities whose user level is above 0, so level 0 cities never appear in the
		/// explorer.
		/// </summary>
		GrowArray<ExplorerCity> GetCities()
		{
			GrowArray<ExplorerCity> items = new GrowArray<ExplorerCity>();
			GrowArray<City> cities = Session.Scene.Cities;

			for (int i = 0; i < cities.Count; i++)
			{
				if (cities[i].User.Level > 0)
				{
					items.Add(new ExplorerCity(cities[i].User, Session.Scene));
				}
			}

			return items;
		}

		/// <summary>
		/// Columns 0 and 2 share the city tooltip. Column 1 (country) has none.
		/// </summary>
		void GetCityTooltip(IControl parent, int id)
		{
			TooltipPreset? preset = null;

			switch (id)
			{
				case 0:
				case 2:
					{
						preset = GeneralTooltips.GetCity(Session.Scene.Engine);
						break;
					}
			}

			preset?.AddToControlBellow(parent);
		}

		string[] GetCountriesCategories()
		{
			return [
				Localization.GetGeneral("name"),
				Localization.GetCity("cities"),
				Localization.GetCity("level")
				];
		}

		/// <summary>
		/// Opens the countries explorer. GetCountries is passed as the item source.
		/// </summary>
		void OpenCountries(IControl parent)
		{
			string[] categories = GetCountriesCategories();
			ExplorerUI<ExplorerCountry> explorer = new ExplorerUI<ExplorerCountry>(categories, OnCountrySelect, 
				null, parent.Ui, Session.Scene, 0, "ve_countries", GetCountryTooltip);
			explorer.AddItems(GetCountries);

			explorer.AddToControlBellow(parent);
		}

		/// <summary>
		/// Tracking prefers the first capital, then falls back to the first city. A country with
		/// neither leaves the camera as it was.
		/// </summary>
		void OnCountrySelect(ExplorerCountry item)
		{
			if (item.Country.Capitals > 0)
			{
				Session.Scene.tracking = item.Country.GetCapital(0).User;
			}
			else if (item.Country.Cities.Length > 0)
			{
				Session.Scene.tracking = item.Country.Cities[0].User;
			}

			// A country with no visible cities gets the buy popup attempt, and its country window
			// still opens below.
			if (!item.Country.HasVisibleCities(Session.Scene))
			{
				Session.TryCreateCountryBuyPopup(item.Country);
			}

			if (!Session.Scene.Selection.IsSelected(item.Country))
			{
				Session.Scene.Selection.AddUI(new CountryUI(item.Country, Session.Scene));
			}
		}

		/// <summary>
		/// The list is presized to the number of countries. Countries with no cities are left out.
		/// </summary>
		GrowArray<ExplorerCountry> GetCountries()
		{
			Country[] countries = Session.Scene.Countries;
			GrowArray<ExplorerCountry> items = new GrowArray<ExplorerCountry>(countries.Length);

			for (int i = 0; i < countries.Length; i++)
			{
				if (countries[i].Cities.Length > 0)
				{
					items.Add(new ExplorerCountry(countries[i], Session.Scene));
				}
			}

			return items;
		}

		/// <summary>
		/// Only the cities column (1) and the level column (2) have tooltips. The name column shows
		/// nothing.
		/// </summary>
		void GetCountryTooltip(IControl parent, int id)
		{
			TooltipPreset? preset = null;

			switch (id)
			{
				case 1:
					{
						preset = GeneralTooltips.GetCity(Session.Scene.Engine);
						break;
					}
				case 2:
					{
						preset = TooltipPreset.Get(Localization.GetCity("level"), Session.Scene.Engine);
						preset.AddDescription(Localization.GetInfo("levels_all"));
						break;
					}
			}

			preset?.AddToControlBellow(parent);
		}

		string[] GetCompaniesCategories()
		{
			return [
				Localization.GetGeneral("name"),
				Localization.GetCompany("company_value"),
				Localization.GetCompany("operating_profit")
				];
		}

		/// <summary>
		/// Opens the companies explorer, listing every company in the session.
		/// </summary>
		void OpenCompanies(IControl parent)
		{
			string[] categories = GetCompaniesCategories();
			ExplorerUI<ExplorerCompany> explorer = new ExplorerUI<ExplorerCompany>(categories, OnCompanySelect, null, parent.Ui, 
				Session.Scene, 0, "ve_companies", GetCompanyTooltip);
			explorer.AddItems(GetCompanies);

			explorer.AddToControlBellow(parent);
		}

		/// <summary>
		/// After opening the company window, the camera tracks the city of the company's most
		/// important hub. A company without a hub leaves tracking unchanged.
		/// </summary>
		void OnCompanySelect(ExplorerCompany item)
		{
			if (!Session.Scene.Selection.IsSelected(item.Company))
			{
				Session.Scene.Selection.AddUI(new CompanyUI(item.Company, Session.Scene));
			}

			Hub? hub = item.Company.GetMostImportantHub();
			if (hub != null)
			{
				Session.Scene.tracking = Session.Scene.Cities[hub.City].User;
			}
		}

		/// <summary>
		/// One row per company, in session order, with the capacity set to the company count.
		/// </summary>
		GrowArray<ExplorerCompany> GetCompanies()
		{
			GrowArray<Company> companies = Session.Companies;
			GrowArray<ExplorerCompany> items = new GrowArray<ExplorerCompany>(companies.Count);

			for (int i = 0; i < companies.Count; i++)
			{
				items.Add(new ExplorerCompany(companies[i], Session.Scene));
			}

			return items;
		}

		void GetCompanyTooltip(IControl parent, int id)
		{
			TooltipPreset? preset = null;

			switch (id)
			{
				case 0:
					{
						preset = GeneralTooltips.GetCompany(Session.Scene.Engine);
						break;
					}
				case 1:
					{
						preset = GeneralTooltips.GetCompanyValue(Session.Scene.Engine);
						break;
					}
				case 2:
					{
						preset = GeneralTooltips.GetBalance(Session.Scene.Engine);
						break;
					}
			}

			preset?.AddToControlBellow(parent);
		}

		/// <summary>
		/// Four options for selected vehicles: buy on a chosen route, duplicate, replace and sell.
		/// The last lambda given to an option takes the selection and returns a boolean.
		/// </summary>
		ExplorerSelectedOption<ExplorerVehicleUser>[] GetVehiclesOptions()
		{
			// The predicate for buying returns true only when the player has at least one line,
			// since buying goes through picking an existing route.
			return [
				new ExplorerSelectedOption<ExplorerVehicleUser>(GetRouteSelect, Localization.GetVehicle("buy_a_vehicle"), 
					null, null, ButtonPresets.ButtonType.Blue, selected => Session.GetPlayer().Line_manager.Lines.Count > 0),

				new ExplorerSelectedOption<ExplorerVehicleUser>((all, selected) =>
				{
					// After duplicating, the explorer's selection is cleared through the first
					// selected item.
					Floating.BaseVehicleUI.Duplicate(selected, Session.Scene);
					selected[0].Explorer.ClearSelected();
				}, null, MainData.Icon_duplicate, (parent, selected) =>
				{
					Floating.BaseVehicleUI.GetDuplicateTooltip(parent, selected, Session.Scene);
				}),

				new ExplorerSelectedOption<ExplorerVehicleUser>((all, selected) =>
				{
					// Replacement goes to UpgradeUI only when every selected vehicle has the same
					// type. Otherwise the error sound plays, and the same test is passed as the
					// option's predicate.
					if (AllSameType(selected))
					{
						UpgradeUI.Get(selected[0].Explorer.Main_control, Floating.BaseVehicleUI.GetArray(selected), Session.Scene, selected[0].Explorer.ClearSelected);
					}
					else
					{
						MainData.Sound_error.Play();
					}
				}, null, MainData.Icon_replace, null, ButtonPresets.ButtonType.Normal, selected => AllSameType(selected)),

				new ExplorerSelectedOption<ExplorerVehicleUser>((explorer, selected) =>
				{
					// Selling receives the explorer's full item list along with the selection.
					Floating.BaseVehicleUI.SellVehicles(explorer.Items, Session.Scene, selected);
				}, null, MainData.Icon_trash, (parent, selected) =>
				{
					Floating.BaseVehicleUI.GetSellTooltip(parent, selected, Session.Scene);
				}, ButtonPresets.ButtonType.Red)
				];
		}

		/// <summary>
		/// Lists the player's lines whose vehicle kind is ticked in the explorer's kind filter,
		/// then opens a searchable, sorted dropdown on the first option button. Choosing an entry
		/// goes on to SelectRoute.
		/// </summary>
		void GetRouteSelect(ExplorerUI<ExplorerVehicleUser> explorer, GrowArray<ExplorerVehicleUser> selected)
		{
			// Any open nested controls under the first option, or under its nested parent when it
			// has one, are cleared before the dropdown is opened.
			Session.Scene.UI.ClearNestedControls(Session.Scene.UI.GetNestedParent(explorer.Options[0]) ?? explorer.Options[0]);
			GrowArray<SimpleDropdownItem> items = new GrowArray<SimpleDropdownItem>();
			Company player = Session.GetPlayer();

			for (int i = 0; i < player.Line_manager.Lines.Count; i++)
			{
				// Filter category 2 is the kind list built by GetFilterCategories, and
				// Vehicle_type indexes its items in the order road, trains, planes, ships. Both
				// orders must stay the same.
				if (explorer.Filters.Categories[2].Items[player.Line_manager.Lines[i].Vehicle_type].Selected)
				{
					// Each item's id is the line's index in Lines, so sorting the dropdown changes
					// only the display order, and SelectRoute can still look the line up by id.
					items.Add(new SimpleDropdownItem(i, player.Line_manager.Lines[i].GetName(true)));
				}
			}

			// With no matching line, the error sound plays and no dropdown opens.
			if (items.Count == 0)
			{
				MainData.Sound_error.Play();
				return;
			}

			DropdownSettings settings = new DropdownSettings("", items, (item) =>
			{
				SelectRoute(item, explorer.Options[0]);
			});
			settings.search = true;
			settings.Sort();

			ButtonPresets.OpenDropdown(explorer.Options[0], () => settings, Session.Scene.Engine);
		}

		/// <summary>
		/// Copies the chosen line's city list and cyclic flag into new route settings, then moves
		/// on to vehicle selection for that line's kind.
		/// </summary>
		void SelectRoute(SimpleDropdownItem item, IControl parent)
		{
			Line line = Session.GetPlayer().Line_manager.Lines[item.Id];

			NewRouteSettings settings = new NewRouteSettings(0);
			settings.Cities.Add(line.Instructions.Cities);
			settings.cyclic = line.Instructions.Cyclic;

			GetVehicleSelect(settings, line.Vehicle_type, parent);
		}

		/// <summary>
		/// Picks the player's hub with the most Space among the route's cities; on a tie the first
		/// one found is kept. If that hub is full, the price of its next level is added as an extra
		/// cost before the vehicle list opens.
		/// </summary>
		void GetVehicleSelect(NewRouteSettings settings, byte type, IControl parent)
		{
			long extra_cost = 0;

			Hub? hub = null;

			if (hub == null)
			{
				for (int i = 0; i < settings.Cities.Count; i++)
				{
					Hub? h = settings.Cities[i].GetHub(Session.Player);

					if (h != null)
					{
						if (hub == null || hub.Space < h.Space)
						{
							hub = h;
						}
					}
				}
			}

			// When no city on the route has a player hub, the error sound plays and nothing opens.
			if (hub == null)
			{
				MainData.Sound_error.Play();
				return;
			}

			if (hub.Full())
			{
				extra_cost += hub.GetNextLevelPrice(Session);
			}

			// The purchase list uses a settings key per kind (for example "ve_buy_1") and the
			// kind's flag. A chosen vehicle is handed to HubUI.OnVehicleSelect with the picked
			// hub.
			CreateNewRouteAction.GenerateVehiclesSelection(item =>
			{
				HubUI.OnVehicleSelect(item, settings, hub, Session.Scene);
			}, item => false, settings, main_collection, Session.Scene, false, "ve_buy_" + type, GetFlagFromType(type), extra_cost);
		}

		/// <summary>
		/// Turns a kind index into a one-bit flag, 1 &lt;&lt; type: 0 gives 1, 1 gives 2, 2 gives 4
		/// and 3 gives 8. Any other value gives 15, all four bits.
		/// </summary>
		public static byte GetFlagFromType(byte type)
		{
			if (type == 0) return 1;
			if (type == 1) return 2;
			if (type == 2) return 4;
			if (type == 3) return 8;
			return 15;
		}

		/// <summary>
		/// Returns false for an empty selection. Otherwise every entry is compared with the first,
		/// so a single vehicle counts as all the same.
		/// </summary>
		bool AllSameType(GrowArray<ExplorerVehicleUser> selected)
		{
			if (selected.Count == 0)
			{
				return false;
			}

			for (int i = 1; i < selected.Count; i++)
			{
				if (selected[0].User.Type != selected[i].User.Type)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Column headers for the vehicle explorers. Positions 0 to 5 are the category ids handled
		/// in GetTooltip.
		/// </summary>
		string[] GetCategories()
		{
			return [
				Localization.GetGeneral("name"),
				Localization.GetCompany("company"),
				Localization.GetVehicle("route"),
				Localization.GetGeneral("capacity"),
				Localization.GetGeneral("efficiency"),
				Localization.GetGeneral("balance")
				];
		}

		/// <summary>
		/// All four vehicle openers build the same explorer over every vehicle. They differ only in
		/// the settings key and in which kind is preselected in the kind filter.
		/// </summary>
		void OpenRoadVehicles(IControl parent)
		{
			string[] categories = GetCategories();
			// categories.Length - 2 evaluates to 4 with the six headers.
			ExplorerUI<ExplorerVehicleUser> explorer = new ExplorerUI<ExplorerVehicleUser>(categories, OnVehicleSelect, null, parent.Ui, Session.Scene, categories.Length - 2, "ve_road", GetTooltip, GetFilterCategories(0), GetVehiclesOptions());

			explorer.AddItems(GetAllVehicles);

			explorer.AddToControlBellow(parent);
		}

		/// <summary>
		/// Collects every vehicle of the player in the order road vehicles, trains, planes, ships.
		/// Company re-reads the player on each access.
		/// </summary>
		GrowArray<ExplorerVehicleUser> GetAllVehicles()
		{
			GrowArray<ExplorerVehicleUser> items = new GrowArray<ExplorerVehicleUser>();

			for (int i = 0; i < Company.Road_vehicles; i++)
			{
				items.Add(new ExplorerVehicleUser(Company.GetRoadVehicle(i), Session.Scene));
			}

			for (int i = 0; i < Company.Trains; i++)
			{
				items.Add(new ExplorerVehicleUser(Company.GetTrain(i), Session.Scene));
			}

			for (int i = 0; i < Company.Planes; i++)
			{
				items.Add(new ExplorerVehicleUser(Company.GetPlane(i), Session.Scene));
			}

			for (int i = 0; i < Company.Ships; i++)
			{
				items.Add(new ExplorerVehicleUser(Company.GetShip(i), Session.Scene));
			}

			return items;
		}

		/// <summary>
		/// Selects the vehicle and makes the camera follow it.
		/// </summary>
		void OnVehicleSelect(ExplorerVehicleUser item)
		{
			item.User.Select(Session.Scene);
			Session.Scene.tracking = item.User;
		}

		void GetTrainsTooltip(IControl parent)
		{
			GeneralTooltips.GetTrains(Session.Scene.Engine).AddToControlBellow(parent, Session.Scene.UI);
		}

		void OpenTrains(IControl parent)
		{
			string[] categories = GetCategories();
			ExplorerUI<ExplorerVehicleUser> explorer = new ExplorerUI<ExplorerVehicleUser>(categories, OnVehicleSelect, null, parent.Ui, Session.Scene, categories.Length - 2, "ve_trains", GetTooltip, GetFilterCategories(1), GetVehiclesOptions());

			explorer.AddItems(GetAllVehicles);

			explorer.AddToControlBellow(parent);
		}

		void GetPlanesTooltip(IControl parent)
		{
			GeneralTooltips.GetPlanes(Session.Scene.Engine).AddToControlBellow(parent, Session.Scene.UI);
		}

		void OpenPlanes(IControl parent)
		{
			string[] categories = GetCategories();
			ExplorerUI<ExplorerVehicleUser> explorer = new ExplorerUI<ExplorerVehicleUser>(categories, OnVehicleSelect, null, parent.Ui, Session.Scene, categories.Length - 2, "ve_planes", GetTooltip, GetFilterCategories(2), GetVehiclesOptions());

			explorer.AddItems(GetAllVehicles);

			explorer.AddToControlBellow(parent);
		}

		void GetShipsTooltip(IControl parent)
		{
			GeneralTooltips.GetShips(Session.Scene.Engine).AddToControlBellow(parent, Session.Scene.UI);
		}

		void OpenShips(IControl parent)
		{
			string[] categories = GetCategories();
			ExplorerUI<ExplorerVehicleUser> explorer = new ExplorerUI<ExplorerVehicleUser>(categories, OnVehicleSelect, null, parent.Ui, Session.Scene, categories.Length - 2, "ve_ships", GetTooltip, GetFilterCategories(3), GetVehiclesOptions());

			explorer.AddItems(GetAllVehicles);

			explorer.AddToControlBellow(parent);
		}

		/// <summary>
		/// Builds the vehicle filters: efficiency and capacity ranges from 0 to 100, a kind list
		/// and a company list. The position of the kind list at index 2 is relied on by
		/// GetRouteSelect.
		/// </summary>
		FilterCategory[] GetFilterCategories(int selected)
		{
			FilterCategory[] categories = new FilterCategory[]
			{
				new FilterCategory(Localization.GetGeneral("efficiency"), "percent", new FilterCategoryItem[]
				{
					new FilterCategoryItem(Localization.GetGeneral("min"), 0),
					new FilterCategoryItem(Localization.GetGeneral("max"), 100)
				}),
				
				new FilterCategory(Localization.GetGeneral("capacity"), "percent", new FilterCategoryItem[]
				{
					new FilterCategoryItem(Localization.GetGeneral("min"), 0),
					new FilterCategoryItem(Localization.GetGeneral("max"), 100)
				}),

				new FilterCategory(Localization.GetGeneral("category"), "list", new FilterCategoryItem[]
				{
					new FilterCategoryItem(Localization.GetInfrastructure("road_vehicles")),
					new FilterCategoryItem(Localization.GetInfrastructure("trains")),
					new FilterCategoryItem(Localization.GetInfrastructure("planes")),
					new FilterCategoryItem(Localization.GetInfrastructure("ships")),
				}),

				new FilterCategory(Localization.GetCompany("company"), "list_sort", CreateNewRouteAction.GetCompanies())
			};

			// Ticks the kind that matches the opening button. OpenTrains passes 1, for example, so
			// only trains start selected.
			categories[2].Select(selected);

			return categories;
		}
	}
}
