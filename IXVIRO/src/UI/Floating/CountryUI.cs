/*
 * Builds and keeps live a floating panel for one country. Construct stacks a name header, an
 * optional buff section, a four-stat grid and a scrolling city list. Stat cells pull their text
 * through getter delegates, while the city list is a fixed snapshot. Update is hooked to the
 * panel's per-frame update and replaces the whole panel with a new CountryUI when a month turns or
 * the visible city count changes. GetData and SetData save the country as its id and restore it
 * from a one-byte index.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using JALVOTRO.UI.Utility;

namespace IXVIRO.UI.Floating
{
	public class CountryUI : IFloatUI
	{
		ControlCollection cities;
		bool fresh; int last_visible;

		public GameScene Scene { get; private set; }
		public Country Country { get; private set; }

		public CountryUI(Country country, GameScene scene) : base(null, scene)
		{
			Scene = scene;
			Country = country;

			Construct();

			// The country sound plays only through this constructor, so it also plays each time
			// ReloadUI rebuilds the panel.
			MainData.Sound_country.Play();
			fresh = true;
		}
		public CountryUI(ReadingStream stream, GameScene scene) : base(null, scene)
		{
			Scene = scene;
			// Country has to be restored before Construct runs, because every section reads from
			// it.
			SetData(stream, scene);

			Construct();
			fresh = true;
		}

		void Update()
		{
			// We need to update the UI on a new month.
			// Or when the number of visible cities changes.
			if (!fresh && (Scene.Session.New_month || Country.GetVisibleCities() != last_visible))
				ReloadUI();
			// A panel built during a new-month update would see New_month still set on its first
			// update and rebuild again; fresh makes that first update do nothing.
			fresh = false;
		}
		void ReloadUI()
		{
			Scene.Selection.RemoveUI(Main_control);
			Scene.Selection.AddUI(new CountryUI(Country, Scene));

			// The rebuilt panel takes over this panel's pinned state, and the loop stops at the
			// first CountryUI showing the same country.
			for (int a = 0; a < Scene.Selection.Floaters.Count; a++)
				if (Scene.Selection.Floaters[a] is CountryUI c && c.Country == Country)
				{
					Scene.Selection.Floaters[a].SetPinned(Pinned);
					break;
				}
		}
		
		void Construct()
		{
			last_visible = Country.GetVisibleCities();

			AddHeader(Country.GetNameWithFlag());
			GetBuff();
			GetInfo();
			EndBack();
			GetCityList();
			Finalize(600); Main_control.OnUpdate += Update;
		}
		void GetBuff()
		{
			if (Country.Buff == null)
				return;

			// One column and two cells: the faint country icon spans both, the buff name sits in
			// the first and the description sits in the second.
			Grid header = new Grid(ContentRectangle.Zero, 1, 2, SizeType.Weight);
			header.horizontal_alignment = HorizontalAlignment.Stretch;
			header.Margin_local = new FloatSpace(MainData.Margin_content, MainData.Margin_content);
			header.SetRow(0, SizeType.Pixels, MainData.Size_button);

			Image img_icon = new Image(Scene.Engine.Data.GetSprite("icon_" + Country.ISO3166_1 + "_x2"));
			img_icon.horizontal_alignment = HorizontalAlignment.Stretch;
			img_icon.vertical_alignment = VerticalAlignment.Stretch;
			img_icon.Zoom_local = 2F;
			img_icon.Opacity = 0.05F;
			header.Transfer(img_icon, 0, 0, 1, 2);

			Image separator = new Image(MainData.Panel_load_separator);
			separator.vertical_alignment = VerticalAlignment.Bottom;
			separator.horizontal_alignment = HorizontalAlignment.Stretch;
			separator.Opacity = 0.5F;
			header.Transfer(separator, 0, 1, 1, 1);

			Label buff = LabelPresets.GetBold(Country.Buff.Translated_name, Scene.Engine);
			buff.horizontal_alignment = HorizontalAlignment.Center;
			header.Transfer(buff, 0, 0, 1, 1);
			string text = Country.Buff.GetDescription();

			ControlCollection col2 = new ControlCollection(ContentRectangle.Stretched);
			header.Transfer(col2, 0, 1, 1, 1);
			LongText label = LabelPresets.GetText(text, Scene.Engine, 500);
			label.horizontal_alignment = HorizontalAlignment.Center;
			label.Opacity *= 0.9F;
			col2.Transfer(label);
			FontExtraDraw.AddLinks(label, col2, Scene.Engine);

			// The height is one button row for the name, plus the wrapped description height, plus
			// another button row.
			header.Size_local = new Vector2(0, MainData.Size_button + label.GetSizeText.Y + MainData.Size_button);
			AddControl(header, "buff");
		}
		void GetInfo()
		{
			// Tall enough for three button rows and the two gaps between them.
			int size = MainData.Size_button * 3 + MainData.Margin_content_items * 2;
			Grid info = new Grid(new ContentRectangle(0, 0, 0, size, 1), 1, 4, SizeType.Weight);
			info.horizontal_alignment = HorizontalAlignment.Stretch;
			info.Margin_local = new FloatSpace(MainData.Margin_content, 0);
			AddControl(info, "info");

			// Each stat gets a getter delegate rather than a fixed string; only the capital cell
			// passes the extra true flag.
			CompanyUI.AddStats(info, 0, Localization.GetCity("capital"), GetCapital, Scene, true);
			CompanyUI.AddStats(info, 1, Localization.GetCity("cities"), GetCities, Scene);
			CompanyUI.AddStats(info, 2, Localization.GetCity("level"), GetLevel, Scene);
			CompanyUI.AddStats(info, 3, Localization.GetCity("country_trust"), GetTrust, Scene);
		}

		string GetCapital() { return Country.Capitals > 0 ? Country.GetCapital(0).User.GetNameWithIcon(Scene) : Localization.GetGeneral("none"); }
		string GetCities() { return Country.Cities.Length.CleanNumber(); }
		string GetLevel() { return Country.GetLevel().CleanNumber(); }
		string GetTrust()
		{
			// ushort.MaxValue means no company dominates; any other value is used as an index into
			// the session's companies.
			return Country.Dominated == ushort.MaxValue ? Localization.GetGeneral("none") : Scene.Session.Companies[Country.Dominated].GetName();
		}
		void GetCityList()
		{
			last_visible = Country.GetVisibleCities();
			cities = new ControlCollection(ContentRectangle.Zero);
			cities.horizontal_alignment = HorizontalAlignment.Stretch;
			IControl scroll = ScrollPreset.GetVertical(new ContentRectangle(0, 0, 0, 300, 1), cities, ContentPreset.GetScrollSettings(), null);
			scroll.horizontal_alignment = HorizontalAlignment.Stretch;
			scroll.Margin_local = new FloatSpace(MainData.Margin_content_items);

			int size = 0;

			// Holds the cities' users so they can be ordered without changing Country.Cities.
			GrowArray<CityUser> sorted = new GrowArray<CityUser>(Country.Cities.Length);
			for (int a = 0; a < Country.Cities.Length; a++)
				sorted.Add(Country.Cities[a].User);

			if (sorted.Count > 0)
				sorted.Sort(Smaller);

			for (int a = 0; a < sorted.Count; a++)
				AddCity(sorted[a], ref size);
			
			// size is the summed height of the city buttons actually added; cities skipped by
			// AddCity add nothing.
			cities.Size_local = new Vector2(0, size);
			// The list sits two levels inside the scroll control, so that ancestor is flagged to
			// measure its size again.
			cities.Parent.Parent.dirty_size = true;

			// The scroll area starts 300 high and shrinks to the list when the list is shorter.
			if (cities.Size_local_total.Y < scroll.Size_local.Y)
				scroll.Size_local = new Vector2(scroll.Size_local.X, cities.Size_local_total.Y);
			AddControl(scroll, "cities");
		}

		bool Smaller(CityUser a, CityUser b) { return GetWeight(a) > GetWeight(b); }
		/// <summary>
		/// Capitals come first, then important cities, then the rest, each group by level
		/// descending; for example a level 3 capital weighs 10000003, a level 50 important city
		/// 1000050 and a level 200 city 200. The grouping holds while levels stay below 1000000.
		/// </summary>
		int GetWeight(CityUser city)
		{
			if (city.City.Capital) return 10000000 + city.Level;
			if (city.Important) return 1000000 + city.Level;
			return city.Level;
		}

		void AddCity(CityUser city, ref int y)
		{
			// Cities without destinations or with no level get no row and leave y unchanged.
			if (city.Destinations == null || city.Level <= 0) return;
			Button button = ButtonPresets.GetBlack(new ContentRectangle(0, y, 0, MainData.Size_button, 1), Scene.Engine, out ControlCollection col);
			button.horizontal_alignment = HorizontalAlignment.Stretch;
			button.Margin_local = new FloatSpace(0, MainData.Margin_content_items, MainData.Margin_content, MainData.Margin_content_items);
			// y moves down by the button's full height including margins, so the next button
			// starts below it.
			cities.Transfer(button); y += (int)button.Size_local_total.Y;
			
			string text = city.GetNameWithIcon(Scene);
			if (city.City.Capital)
				text = "<!cicon_train_b> " + text;
			else if (city.Important)
				text = "<!cicon_plane_b> " + text;
			else 
				text = "<!cicon_ship_b> " + text;

			Label label = LabelPresets.GetBold(text, Scene.Engine);
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			col.Transfer(label);

			// Only important cities keep the bold font.
			if (!city.Important)
				label.Font = MainData.Font_default.Get(Scene.Engine);

			Label stars = LabelPresets.GetDefault("<!cicon_star> " + city.Level.CleanNumber(), Scene.Engine);
			stars.horizontal_alignment = HorizontalAlignment.Right;
			stars.Margin_local = new FloatSpace(MainData.Margin_content);
			col.Transfer(stars);

			button.OnButtonPress += () =>
			{
				// The first press makes the scene track the city; a press while it is already
				// tracked selects it, unless it is already selected.
				if (Scene.tracking != city)
					Scene.tracking = city;
				else if (Scene.Selection.IsSelected(city) == false)
					city.Select(Scene);
            };
            button.OnMouseStillTime += () =>
            {
                GetCityTooltip(button, city);
            };
        }

        void GetCityTooltip(IControl parent, CityUser city)
        {
            TooltipPreset tooltip = GeneralTooltips.GetCity(Scene.Engine, city);
            // The path arrow lives only as long as the tooltip: it is destroyed when the tooltip
            // closes and is advanced each frame while the tooltip is attached to a UI.
            PathArrow path = new PathArrow(city, Scene) { strength = 2 };

            tooltip.Main_control.OnClose += () => { path.Destroy(Scene, true); };
            tooltip.Main_control.OnUpdate += () =>
            {
                if (tooltip.Main_control.Ui != null)
                    path.Update(tooltip.Main_control.Ui.Frame_time, Scene, 1);
            };

            tooltip.AddToControlAuto(parent);
        }

        #region Files
        public void GetData(SavingStream stream)
		{
			stream += Country.Id;
		}
		public void SetData(ReadingStream stream, GameScene scene)
		{
			// Reads one byte as the country index, matching the id written by GetData.
			Country = scene.Countries[(byte)stream];
		}
		#endregion
	}
}
