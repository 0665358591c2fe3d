/*
 * Gives the world editor a floating panel for one city: its name, X and Y location and four on/off
 * flags. Each field shows the value stored in the city's "CityEdit" definition entry if one
 * exists, and otherwise the city's current value. The first edit creates that entry through
 * GetDefinition. Each edit then writes the new value, saves the edit action and applies the change
 * to the live city. Name changes are instead stored in localization under a country-and-city key.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.Utility;
using System;
using System.Linq;

namespace IXVIRO.UI.Floating
{
	public class EditCityUI : IFloatUI
	{
		DefValueArray definition;

		public CityUser City { get; private set; }
		public GameScene Scene { get; private set; }
		public WorldEditAction Edit { get; private set; }

		public EditCityUI(CityUser city, WorldEditAction edit, GameScene scene) : base(city, scene)
		{
			Scene = scene;
			City = city;
			Edit = edit;

			// This can be null when the city has no stored entry; the GetValue overloads then fall
			// back to the defaults given to them.
			definition = Edit.GetExisting(city.City, Edit.Definition.GetOrAddChild("CityEdit"));

			// Name.
			AddHeader(() => { return "<!cicon_city> " + city.Name; }, null, SetName, GetName);

			// Location.
			AddEdit("X", "move", City.Location.X, 0);
			AddEdit("Y", "move", City.Location.Y, 1);

			AddEdit(Localization.GetCity("capital"), "capital", city.City.Capital);
			AddEdit(Localization.GetMods("resort"), "resort", city.City.Resort);
			AddEdit(Localization.GetMods("important"), "big", city.City.Big);
			AddEdit(Localization.GetMods("name_inverted"), "draw_inverted", city.City.Draw_inverted);

			Finalize(600);
        }
		void GetDefinition()
		{
			if (definition != null) return;
			// The entry is keyed by the city's original name and seeded with its current location,
			// country and flags, so a later edit changes one value among complete data.
			definition = Edit.Definition.GetOrAddChild("CityEdit").GetOrAddChild(City.City.Name.Original);
			definition.Values.Add(new DefValue("location", $"{City.Location.X}, {City.Location.Y}"));
			definition.Values.Add(new DefValue("move", $"{City.Location.X}, {City.Location.Y}"));
			definition.Values.Add(new DefValue("country", City.City.GetCountry(Scene).ISO3166_1));
			definition.Values.Add(new DefValue("capital", City.City.Capital.ToString()));
			definition.Values.Add(new DefValue("resort", City.City.Resort.ToString()));
			definition.Values.Add(new DefValue("important", City.City.Big.ToString()));
			definition.Values.Add(new DefValue("name_inverted", City.City.Draw_inverted.ToString()));
		}
		void SetName(string name)
		{
			// The key is made from the country and city names.
			string key = City.City.GetCountry(Scene).Name.Original + "_" + City.City.Name.Original;
			Localization.Map_names.AddOrReplaceValue(new DefValue(key, name), true, true);

			// Add to localization file.
			DefValueArray def = Modding.ModDefineEdit.GetLanguageDefinition(Edit.Header, Localization.Language);
			DefValueArray map_names = def.GetOrAddChild("MapNames");
			map_names.AddOrReplaceValue(new DefValue(key, name), true, true);
			// The name goes both into the loaded name map and into the saved language file of the
			// edited mod, for the current language.
			Modding.ModDefineEdit.SaveLanguageDefinition(Edit.Header, def, Localization.Language);
			
			City.GetName();
		}
		string GetName() { return City.Name; }

		decimal GetValue(string name, int id, decimal value_default)
		{
			if (definition == null)
				return value_default;
			// A missing value counts as a vector of the default in both parts; id 0 takes X and
			// any other id takes Y.
			var val = definition.GetDVector(name, new DVector(value_default, value_default));
			return id == 0 ? val.X : val.Y;
		}

		// X and Y location.
		void AddEdit(string name, string def_name, decimal value_default, int id)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			AddControl(grid, name);

			Label label = LabelPresets.GetBold(name, Scene.Engine, LabelPresets.Color_main * 0.7F);
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 0, 0, 1, 1);

			var text = TypeBarUI.Get(ContentRectangle.Stretched, out TextBlock text_block, Scene.Engine);
			text_block.Text = GetValue(def_name, id, value_default).ToString();
			grid.Transfer(text, 1, 0, 1, 1);

			text_block.OnTypedTextChange += () =>
			{
				GetDefinition();

				var value = definition.GetOrAddValue(def_name);
				// Only the edited part is replaced; the other part keeps its stored value, or the
				// city's location when none is stored. X is held to -180..180 and Y to -90..90, so
				// typing 200 for X with a stored Y of 45 stores "180, 45".
				if (id == 0)
					value.value = $"{Math.Clamp(EquationParser.GetDecimal(text_block.Text), -180, 180)}, {GetValue(def_name, 1, City.Location.Y)}";
				else
					value.value = $"{GetValue(def_name, 0, City.Location.X)}, {Math.Clamp(EquationParser.GetDecimal(text_block.Text), -90, 90)}";

				Edit.Save();
				// The city is moved to the vector just written.
				City.City.Reposition(value.GetDVector(), Scene);
            };
        }
		bool GetValue(string name, bool value_default)
		{
			if (definition == null)
				return value_default;
			return definition.GetBool(name, value_default);
		}
		void AddEdit(string name, string def_name, bool value_default)
		{
			Grid grid = new Grid(new ContentRectangle(0, 0, 0, MainData.Size_button, 1), 2, 1, SizeType.Weight);
			grid.horizontal_alignment = HorizontalAlignment.Stretch;
			AddControl(grid, name);

			Label label = LabelPresets.GetBold(name, Scene.Engine, LabelPresets.Color_main * 0.7F);
			label.Margin_local = new FloatSpace(MainData.Margin_content);
			grid.Transfer(label, 0, 0, 1, 1);

			// The button names the action a press will take: "disable" while the flag is on.
			var text = ButtonPresets.TextGeneral(ContentRectangle.Stretched, Localization.GetGeneral(GetValue(def_name, value_default) ? "disable" : "enable"), Scene.Engine);
			grid.Transfer(text.Control, 1, 0, 1, 1);

			text.Control.OnButtonPress += () =>
            {
                GetDefinition();

                // The new value is the inverse of what is currently stored, or of the default when
                // nothing is stored yet.
                bool toggle = !GetValue(def_name, value_default);
                var value = definition.GetOrAddValue(def_name);
                value.value = toggle.ToString();
                // The label is read again after the write, so it now shows the action for the new
                // state.
                text.Label.Text = Localization.GetGeneral(GetValue(def_name, value_default) ? "disable" : "enable");
                Edit.Save();

                City.City.Edit(def_name, toggle);
            };
		}
	}
}
