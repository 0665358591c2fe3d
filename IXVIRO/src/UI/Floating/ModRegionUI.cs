/*
 * Edits one region entry of a mod definition from a floating panel. A draw button and a countries
 * button switch a small state machine that Update runs every frame through the panel's OnUpdate.
 * Drawing takes a press to start and a drag to grow a longitude/latitude box, while country
 * editing toggles the country under the cursor on each click. Each completed edit is written into
 * the definition, read back through UpdateStats and saved to the definition's file, and closing
 * the panel clears Instance and queues leaving the modding scene.
 */
using Microsoft.Xna.Framework.Input;
using IXVIRO.Data;
using IXVIRO.Data.Entities;
using IXVIRO.GameWorld;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.DefReader;
using PriraVio.Utility;
using System;
using System.Text;
using static IXVIRO.UI.Floating.ModRegionUI;
using static IXVIRO.UI.Floating.IFloatUI;

namespace IXVIRO.UI.Floating
{
	public class ModRegionUI : IFloatUI
	{
		public static ModRegionUI Instance { get; private set; }
		/// <summary>
		/// Hides the base Scene with its own property, which the constructor assigns before
		/// Construct reads it.
		/// </summary>
		public new IXVIRO.GameWorld.GameScene Scene { get; private set; }
		public ModHeader Header { get; private set; }
		public DefValueArray Definition { get; private set; }
		public DVector Longitude { get; private set; }
		public DVector Latitude { get; private set; }
		public bool[] Countries { get; private set; }
		private enum EditState
		{
			None,
			RegionDrawStart,
			RegionDrawHold,
			CountriesEdit,
		}

		/// <summary>
		/// First region in MainData.Regions with the definition's name, or null; its values fill in
		/// whatever the definition lacks.
		/// </summary>
		private RegionEntity existing;
		private EditState state;
		/// <summary>
		/// Passes a null user, so the header gets no locate button.
		/// </summary>
		public ModRegionUI(ModHeader header, DefValueArray definition, GameScene scene) : base(null, scene)
		{
			Header = header;
			Definition = definition;
			Scene = scene;
			state = EditState.None;
			for (int i = 0; i < MainData.Regions.Length; i++)
			{
				if (MainData.Regions[i].Name == Definition.Name)
				{
					existing = MainData.Regions[i];
					break;
				}
			}


			Construct();
			Instance = this;

			Scene.Map.SetCountryVisibility(Scene);
		}
		private void Update()
		{
			if (state == EditState.RegionDrawStart)
			{
				UpdateRegionDrawStart();
				return;
			}
			if (state == EditState.RegionDrawHold)
			{
				UpdateRegionDrawHold();
				return;
			}
			if (state == EditState.CountriesEdit)
			{
				UpdateEditCountries();
				return;
			}
		}
		/// <summary>
		/// Starts a box on a left press outside the UI: both ranges collapse to the clicked point
		/// and are written as "x, y" text.
		/// </summary>
		private void UpdateRegionDrawStart()
		{
            if (Scene.MouseOnUI() || Scene.Engine.Mouse.left != JALVOTRO.Utility.KeyState.Pressed)
				return;
			DVector pos = CreateNewRoadAction.GetMousePosition(Scene);
			Longitude = new(pos.X, pos.X);
			Latitude = new(pos.Y, pos.Y);
			Definition.GetOrAddValue("longitude").value = $"{Longitude.X}, {Longitude.Y}";
			Definition.GetOrAddValue("latitude").value = $"{Latitude.X}, {Latitude.Y}";
			state = EditState.RegionDrawHold;
		}
		/// <summary>
		/// Grows the box each frame to include the mouse; Longitude and Latitude hold the minimum
		/// in X and the maximum in Y. A point 180 or more left of the minimum is taken as having
		/// crossed the antimeridian and becomes maximum + 360: starting at 170 and moving to -175
		/// gives a gap of 345, so the range becomes 170 to 185. On release the values are read back
		/// with clamping, saved, and drawing ends.
		/// </summary>
		private void UpdateRegionDrawHold()
		{
			DVector pos = CreateNewRoadAction.GetMousePosition(Scene);
			if (pos.X <= Longitude.X)
			{
				if (Math.Abs(pos.X - Longitude.X) < 180)
					Longitude = new(pos.X, Longitude.Y);
				else if (pos.X + 360 >= Longitude.Y)
					Longitude = new(Longitude.X, pos.X + 360);
			}
			else if (pos.X >= Longitude.Y)
				Longitude = new(Longitude.X, pos.X);

			if (pos.Y <= Latitude.X)
				Latitude = new(pos.Y, Latitude.Y);
			else if (pos.Y >= Latitude.Y)
				Latitude = new(Latitude.X, pos.Y);

			Definition.GetOrAddValue("longitude").value = $"{Longitude.X}, {Longitude.Y}";
			Definition.GetOrAddValue("latitude").value = $"{Latitude.X}, {Latitude.Y}";

			if (Scene.Engine.Mouse.left != JALVOTRO.Utility.KeyState.Up)
				return;
			UpdateStats();
			Save();
			state = EditState.None;
		}
		private void UpdateEditCountries()
		{
            if (Scene.MouseOnUI() || Scene.Engine.Mouse.left != JALVOTRO.Utility.KeyState.Pressed)
				return;
			// byte.MaxValue means no country is under the cursor.
			byte flag = Scene.Cursor_country;
			if (flag == byte.MaxValue)
				return;

			// Toggles that country, then rewrites, reads back and saves the definition before
			// refreshing map visibility.
			Countries[flag] = !Countries[flag];
			SaveCountriesDefinition();
			UpdateStats();
			Save();
			Scene.Map.SetCountryVisibility(Scene);
		}
		/// <summary>
		/// Joins the selected countries' ISO3166_1 values with ", " and drops the trailing
		/// separator, so A and B give "A, B"; with none selected, the country key is removed.
		/// </summary>
		private void SaveCountriesDefinition()
		{
			StringBuilder sb = new();
			for (int i = 0; i < Countries.Length; i++)
				if (Countries[i])
					sb.Append($"{Scene.Countries[i].ISO3166_1}, ");
			if (sb.Length == 0)
			{
				Definition.RemoveValue("country");
				return;
			}
			sb.Remove(sb.Length - 2, 2);
			Definition.GetOrAddValue("country").value = sb.ToString();
		}
		private void Construct()
		{

			UpdateStats();
			AddHeader(Localization.GetEntities(Definition.Name));

			AddRegionButton();
			AddCountriesButton();

			Finalize();
			Main_control.OnClose += () =>
			{
				Main.Tasks.Add(Scene.ExitModdingScene);
				Instance = null;
			};
			Main_control.OnUpdate += Update;
		}
		/// <summary>
		/// Rebuilds the state from the definition, falling back to the existing region and then to
		/// defaults; country codes that match no scene country are ignored.
		/// </summary>
		private void UpdateStats()
		{
			Longitude = RegionEntity.GetClampedLongitude(Definition.GetDVector("longitude", existing?.Longitude ?? default));
			Latitude = RegionEntity.GetClampedLatitude(Definition.GetDVector("latitude", existing?.Latitude ?? default));

			Countries = new bool[Scene.Countries.Length];
			string[] countries = Definition.GetArray("country", existing is not null ? ExistingCountries() : [], true);
			for (int i = 0; i < countries.Length; i++)
			{
				int c = GetCountry(countries[i]);
				if (c != -1)
					Countries[c] = true;
			}
		}
		private int GetCountry(string iso)
		{
			for (int i = 0; i < Scene.Countries.Length; i++)
				if (Scene.Countries[i].ISO3166_1 == iso)
					return i;
			return -1;
		}
		private string[] ExistingCountries()
		{
			string[] iso = new string[existing.Country.Length];

			for (int i = 0; i < existing.Country.Length; i++)
				iso[i] = existing.Country[i].ISO;

			return iso;
		}
		private void AddRegionButton()
		{
			Button button = ButtonPresets.TextGreen(new(0, 0, 0, MainData.Size_button), Localization.GetMods("draw_region"), Scene.Engine).Control;
			button.horizontal_alignment = HorizontalAlignment.Stretch;
			AddControl(button, "draw_region");
			button.OnUpdate += () => button.Enabled = state == EditState.None;
			button.OnButtonPress += StartRegionDrawing;
		}
		private void StartRegionDrawing()
		{
			state = EditState.RegionDrawStart;
		}
		/// <summary>
		/// Writes the whole parent definition to its file and regenerates its variables from the
		/// header.
		/// </summary>
		private void Save()
		{
			DefValueArray parent = Definition.Parent;
			DefValueWriter writer = new();
			writer.Write(parent);
			writer.Save(parent.File);
			parent.GenerateVariables(Header.GetVariables().Variables);
		}
		private void AddCountriesButton()
		{
			Button button = ButtonPresets.TextGreen(new(0, 0, 0, MainData.Size_button), Localization.GetMods("select_countries"), Scene.Engine).Control;
			button.horizontal_alignment = HorizontalAlignment.Stretch;
			AddControl(button, "edit_countries");
			// Stays enabled during country editing so that a second press ends it.
			button.OnUpdate += () => button.Enabled = state == EditState.None || state == EditState.CountriesEdit;
			button.OnButtonPress += StartCountriesEdit;
		}
		private void StartCountriesEdit()
		{
			if (state == EditState.None)
			{
				state = EditState.CountriesEdit;
				return;
			}
			state = EditState.None;
		}

		public void GetData(JALVOTRO.Utility.SavingStream stream)
		{
		}
		public void SetData(JALVOTRO.Utility.ReadingStream stream, GameScene scene)
		{

		}
	}
}
