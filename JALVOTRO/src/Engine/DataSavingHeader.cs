/*
 * Groups saveable objects into named sections and writes or reads a Header.dat that lists the
 * version and the section names. Save queues each section's own Save on worker tasks, writes the
 * header, then waits for the queue with Flush. Load reads the header and has each named section
 * load itself from its own files.
 */
using JALVOTRO.Utility;
using PriraVio.Threading;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;

namespace JALVOTRO.Engine
{
	public class DataSavingHeader
	{
		public GameEngine Engine { get; private set; }
		public Version Version { get; private set; }

		private GrowArray<DataSavingSection> sections;

		public DataSavingHeader(GameEngine engine, Version version)
		{
			Engine = engine;
			Version = version;
			sections = new GrowArray<DataSavingSection>(8);
		}

		public DataSavingHeader(GameEngine engine, string path, GameEngineLoader loader)
		{
			Engine = engine;
			sections = new GrowArray<DataSavingSection>(8);
			Load(path, loader);
		}

		public DataSavingSection RegisterSection(IDataSave data)
		{
			for (int i = 0; i < sections.Count; i++)
			{
				// Objects that share a Saving_section name go into one section, and the first
				// object's Type_name becomes the section type.
				if (sections[i].Name == data.Saving_section)
				{
					sections[i].Items.AddSingle(data);
					return sections[i];
				}
			}
			DataSavingSection section = new DataSavingSection(data.Type_name, data.Saving_section);
			section.Items.AddSingle(data);
			sections.Add(section);
			return section;
		}

		public DataSavingSection GetSection(string name, IDataSave data)
		{
			for (int i = 0; i < sections.Count; i++)
			{
				if (sections[i].Name == name)
				{
					return sections[i];
				}
			}
			return null;
		}

		public void Save(string path, ThreadWorkers workers)
		{
			SavingStream stream = new SavingStream(16) + Version + sections.Count;
			for (int i = 0; i < sections.Count; i++)
			{
				stream += sections[i].Name;
				// The index is copied so that each queued lambda saves its own section instead of
				// reading the shared loop variable.
				int copy = i;
				workers.tasks.Add(() => sections[copy].Save(path, Version, this), true);
			}

			using (var file_stream = System.IO.File.Create(path + "Header.dat"))
			{
				stream.Write(file_stream);
			}

			workers.tasks.Flush(true, 0, null);
		}

		public void Load(string path, GameEngineLoader loader)
		{
			if (!System.IO.File.Exists(path + "Header.dat"))
			{
				// A missing header leaves Version unset and loads nothing.
				return;
			}

			using (var file_stream = GameEngineData.GetStream(path + "Header.dat"))
			{
				ReadingStream stream = new ReadingStream(file_stream);
				Version = (Version)stream;
				int count = (int)stream;
				for (int i = 0; i < count; i++)
				{
					DataSavingSection new_section = new DataSavingSection(null, (string)stream);
					new_section.Load(path, this, loader);
				}
			}
		}
	}
}
