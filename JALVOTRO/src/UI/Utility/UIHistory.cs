/*
 * Keeps a process-wide list of named values: Add overwrites an existing name or appends, and Get
 * returns the stored value only when its type matches. GetData and SetData write and read the
 * whole list as a count, then per entry a name, a type byte and the value.
 */
using JALVOTRO.Utility;
using System.Collections.Generic;
using PriraVio.Utility;

namespace JALVOTRO.UI.Utility;

public static class UIHistory
{
	private struct Item(string name, object value)
	{
		public string name = name;

		public object value = value;
	}

	private static GrowArray<Item> items = new(8);

	public static void Add(string name, object value)
	{
		if (name == null) return;
		// Update
		for (int i = 0; i < items.Count; i++)
		{
			if (items[i].name == name)
			{
				// The stored entry is updated in place through Items rather than by adding a
				// duplicate name.
				items.Items[i].value = value;
				return;
			}
		}

		// New
		items.Add(new Item(name, value));
	}

	public static T Get<T>(string name, T default_value)
	{
		if (name == null) return default_value;

		for (int i = 0; i < items.Count; i++)
		{
			if (items[i].name == name)
			{
				// On a type mismatch the search ends with the default, e.g. a stored int 5 read
				// with Get<float>(name, 0f) returns 0f.
				if (items[i].value is T result) return result;
			}
		}
		return default_value;
	}

	public static void Clear() => items.Clear();

	public static void Remove(string name) => items.Remove(i => i.name == name);

	public static void GetData(SavingStream stream)
	{
		stream += items.Count;
		for(int i = 0; i < items.Count; i++)
		{
			stream += items[i].name;
			switch (items[i].value)
			{
				// Type bytes are float 0, int 1, string 2, bool 3; any other type writes 255 with
				// no value after it.
				case float f:
					stream += (byte)0;
					stream += f;
					break;
				case int f:
					stream += (byte)1;
					stream += f;
					break;
				case string f:
					stream += (byte)2;
					stream += f;
					break;
				case bool f:
					stream += (byte)3;
					stream += f;
					break;
				default:
					stream += (byte)255; // Error
					break;
			}
		}
	}

	public static void SetData(ReadingStream stream)
	{
		// Existing entries are dropped first; entries with tag 255 or any unknown tag read no
		// value and are not added.
		items.Clear();
		int count = stream;
		for(int i = 0; i < count; i++)
		{
			string name = stream;
			byte byte_type = stream;

			switch (byte_type)
			{
				case 0: items.Add(new Item(name, (float)stream)); break;
				case 1: items.Add(new Item(name, (int)stream)); break;
				case 2: items.Add(new Item(name, (string)stream)); break;
				case 3: items.Add(new Item(name, (bool)stream)); break;
			}
		}
	}
}
