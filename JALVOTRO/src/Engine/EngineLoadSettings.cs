/*
 * Holds load options: the data path, a debug flag, mod paths, three load-phase events, and a
 * registry that maps Type_name strings to parameterless constructors. The registry starts with
 * four built-in data types, and loaders look constructors up by name when rebuilding saved
 * sections.
 */
using PriraVio.Utility;
using System;
using System.Reflection;

namespace JALVOTRO.Engine
{
	public class EngineLoadSettings
	{
		private struct CustomLoadData
		{
			public string name;
			public ConstructorInfo constructor;
		}

		private GrowArray<CustomLoadData> custom_data;

		public string data_path;
		public bool debug = true;
		private GrowArray<string> mods;

		public event Action<GameEngineData> Load_start;
		public event Action<GameEngineData> Load_middle;
		public event Action<GameEngineData> Load_end;

		public EngineLoadSettings(string data_path)
		{
			this.data_path = data_path;

			custom_data = new GrowArray<CustomLoadData>(8);
			RegisterCustomLoadData(typeof(GameMusic));
			RegisterCustomLoadData(typeof(GameSound));
			RegisterCustomLoadData(typeof(GameHDRI));
			RegisterCustomLoadData(typeof(GameModel));

			mods = new GrowArray<string>(8);
		}

		public void AddModPath(string path)
		{
			mods.Add(path);
		}

		public void AddModPath(string[] path)
		{
			mods.Add((ReadOnlySpan<string>)path);
		}

		public string[] GetMods()
		{
			return mods.ToArray();
		}

		public void RegisterCustomLoadData(Type type)
		{
			// The type needs a public parameterless constructor and must implement IDataSave,
			// because one instance is built just to read its Type_name.
			ConstructorInfo constructor = type.GetConstructor(new Type[0]);
			string name = ((IDataSave)constructor.Invoke(new object[0])).Type_name;

			for (int i = 0; i < custom_data.Count; i++)
			{
				if (custom_data[i].name == name)
				{
					// Names must be unique, so registering a second type with the same Type_name
					// throws.
					throw new Exception("Custom data already exists.");
				}
			}

			custom_data.Add(new CustomLoadData() { name = name, constructor = constructor });
		}

		public ConstructorInfo TryGetConstructor(string name)
		{
			for (int i = 0; i < custom_data.Count; i++)
			{
				if (custom_data[i].name == name)
				{
					return custom_data[i].constructor;
				}
			}
			return null;
		}

		/// <summary>
		/// Builds a new instance on every call, or returns null for an unknown name.
		/// </summary>
		public object TryGetObject(string name)
		{
			for (int i = 0; i < custom_data.Count; i++)
			{
				if (custom_data[i].name == name)
				{
					return custom_data[i].constructor.Invoke(new object[0]);
				}
			}
			return null;
		}

		public void LoadStart(GameEngineData data)
		{
			// The null check lets a load phase run with no handlers attached.
			if (Load_start != null)
			{
				Load_start(data);
			}
		}

		public void LoadMiddle(GameEngineData data)
		{
			if (Load_middle != null)
			{
				Load_middle(data);
			}
		}

		public void LoadEnd(GameEngineData data)
		{
			if (Load_end != null)
			{
				Load_end(data);
			}
		}
	}
}
