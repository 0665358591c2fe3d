/*
 * Refers to loaded data by name and resolves it later. Load scans the engine's load_data for the
 * first entry of type T with that name and throws when none exists. The static Get helpers build
 * unresolved references from definition child names or from a string array.
 */
using PriraVio.DefReader;
using System;

namespace JALVOTRO.Engine
{
	public class EntityReference<T>
		where T : ILoadData
	{
		private string name;

		public T Entity { get; private set; }
		
		public string Name { get { return name; } }

		public EntityReference(string name)
		{
			this.name = name;
		}

		public EntityReference(T entity)
		{
			name = entity.Name;
			Entity = entity;
		}

		public void Load(GameEngineData data)
		{
			// A reference without a name resolves to nothing and leaves Entity at its default.
			if (name == null)
			{
				return;
			}

			for (int i = 0; i < data.load_data.Count; i++)
			{
				if (data.load_data[i] is T)
				{
					T node = (T)data.load_data[i];
					if (node.Name == name)
					{
						Entity = node;
						return;
					}
				}
			}
			throw new Exception($"Entity typeof({typeof(T)}) was not found with a name \"{name}\".");
		}

		public static EntityReference<T>[] Get(DefValueArray definition)
		{
			// Null or empty input yields an empty array rather than null.
			if (definition == null || definition.Children.Count == 0)
			{
				return new EntityReference<T>[0];
			}
			EntityReference<T>[] result = new EntityReference<T>[definition.Children.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = new EntityReference<T>(definition.Children[i].Name);
			}
			return result;
		}

		public static EntityReference<T>[] Get(string[] names)
		{
			if (names == null || names.Length == 0)
			{
				return new EntityReference<T>[0];
			}
			EntityReference<T>[] result = new EntityReference<T>[names.Length];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = new EntityReference<T>(names[i]);
			}
			return result;
		}

		public override string ToString()
		{
			return name;
		}
	}
}
