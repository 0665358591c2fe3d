/*
 * Stores one section of saved data. Name.dat holds the version, the type name and each item's
 * serialized fields. Numbered part files Name00.dat, Name01.dat and so on pack the raw bytes of
 * every file the items referenced. During Save, items write through S_Stream and register files
 * with WriteFile before SaveFilesOnly runs, so the file list is complete. Load indexes the part
 * files first, so items can resolve file IDs while reading through R_Stream. Later byte reads go
 * through ReadFileData by ID.
 */
using JALVOTRO.Utility;
using PriraVio.Utility;
using Version = PriraVio.Utility.Version;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace JALVOTRO.Engine
{
	public class DataSavingSection
	{
		/// <summary>
		/// Equality and hashing use only Name, so a name-only NameRef finds the stored entry and
		/// its ID in the hash set.
		/// </summary>
		private class NameRef
		{
			public string Name { get; private set; }
			public int ID { get; private set; }

			public NameRef(string name, int id)
			{
				Name = name;
				ID = id;
			}

			public NameRef(string name)
			{
				Name = name;
			}

			public override int GetHashCode()
			{
				return Name.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				return Name == ((NameRef)obj).Name;
			}
		}

		private const int Max_file_size = 1024 * 1024 * 100;
		private GrowArray<string> files;
		private HashSet<NameRef> hash;

		/// <summary>
		/// Holds two ints per file ID: the byte position in its part file at index id*2 and the
		/// length at id*2+1. ID 3 uses entries 6 and 7.
		/// </summary>
		private int[] file_offsets;

		public string Type { get; private set; }
		public string Name { get; private set; }
		public SavingStream S_Stream { get; private set; }
		public ReadingStream R_Stream { get; private set; }
		public GrowArray<string> Files { get { return files; } private set { files = value; } }
		public GrowArray<IDataSave> Items { get; private set; }
		public string[] Original_names { get; private set; }

		public DataSavingSection(string type, string name)
		{
			Type = type;
			Name = name;
			files = new GrowArray<string>(8);
			hash = new HashSet<NameRef>();
			Items = new GrowArray<IDataSave>(8);
		}

		public void GetDummyStream()
		{
			S_Stream = new SavingStream(16);
		}

		public void WriteFile(string name)
		{
			// A name registered earlier writes its existing ID, so each distinct file is packed
			// once however many items refer to it.
			if (hash.TryGetValue(new NameRef(name), out NameRef value))
			{
				S_Stream += value.ID;
				return;
			}

			S_Stream += files.Count;
			hash.Add(new NameRef(name, files.Count));
			files.Add(name);
		}

		public int ReadFileID()
		{
			return (int)R_Stream;
		}

		public byte[] ReadFileData()
		{
			return ReadFileData(ReadFileID());
		}

		public int GetFileID(string name)
		{
			if (hash.TryGetValue(new NameRef(name), out NameRef value))
			{
				return value.ID;
			}
			else
			{
				return -1;
			}
		}

		public byte[] ReadFileData(string name)
		{
			if (hash.TryGetValue(new NameRef(name), out NameRef value))
			{
				return ReadFileData(value.ID);
			}
			else
			{
				return null;
			}
		}

		public byte[] ReadFileData(int id)
		{
			string name = files[id];
			id *= 2;
			// In a loaded section, files[id] is the part-file path rather than the stored name.
			// The lock keeps concurrent reads on one section one at a time.
			byte[] result = new byte[file_offsets[id + 1]];

			lock (this)
			{
				using (var stream = GameEngineData.GetStream(name))
				{
					stream.Position = file_offsets[id];
					stream.Read(result, 0, result.Length);
				}
			}
			return result;
		}

		public Stream GetStream(int id)
		{
			string name = files[id];
			id *= 2;
			// Returns an open part-file stream positioned at the file's first byte, and the caller
			// owns and disposes it.
			Stream result = GameEngineData.GetStream(name);
			result.Position = file_offsets[id];
			return result;
		}

		public void Save(string path, Version version, DataSavingHeader header)
		{
			S_Stream = new SavingStream(16);
			S_Stream += version;
			S_Stream += Type;
			S_Stream += Items.Count;
			for (int i = 0; i < Items.Count; i++)
			{
				Items[i].GetData(header, this);
			}
			using (var file_stream = System.IO.File.Create(path + Name + ".dat"))
			{
				S_Stream.Write(file_stream);
			}

			if (files.Count > 0)
			{
				SaveFilesOnly(path, version, header.Engine.Data_path);
			}

			S_Stream = null;
			R_Stream = null;
		}

		public void SaveFilesOnly(string path, Version version, string directory)
		{
			if (S_Stream == null)
			{
				S_Stream = new SavingStream(16);
			}
			S_Stream.Clear();

			int i = 0, file_id = 0;
			S_Stream += version;
			S_Stream += files.Count;

			while (i < files.Count)
			{
				byte[] file = System.IO.File.ReadAllBytes(directory + files[i]);
				// A part is written out when the next file would push it past Max_file_size, and
				// that file then starts a fresh part. A single file larger than the limit still
				// gets a part of its own.
				if (S_Stream.Count > 0 && S_Stream.Count + file.Length > Max_file_size)
				{
					using (var partial_stream = System.IO.File.Create(path + Name + file_id.ToString().PadLeft(2, '0') + ".dat"))
					{
						S_Stream.Write(partial_stream);
					}
					S_Stream.Clear();
					file_id++;
				}
				S_Stream += files[i];
				S_Stream += file.Length;
				S_Stream.AddBytes(file);

				i++;
			}

			using (var file_stream = System.IO.File.Create(path + Name + file_id.ToString().PadLeft(2, '0') + ".dat"))
			{
				S_Stream.Write(file_stream);
			}

			S_Stream = null;
		}

		public void Load(string path, DataSavingHeader header, GameEngineLoader loader)
		{
			LoadFilesOnly(path);
			using (var stream = GameEngineData.GetStream(path + Name + ".dat"))
			{
				R_Stream = new ReadingStream(stream);
			}

			Version version = (Version)R_Stream;
			Type = (string)R_Stream;

			bool has_load_data;
			// Items are built with a parameterless constructor and fill themselves from R_Stream
			// in SetData. ILoadData items are also added to the engine's load_data list only when
			// the loader reports load data.
			ConstructorInfo constructor = loader.TryGetConstructor(Type, out has_load_data);

			int c = (int)R_Stream;
			for (int i = 0; i < c; i++)
			{
				object item = constructor.Invoke(new object[0]);
				if (item is IDataSave data_save)
				{
					data_save.SetData(header, this);
					Items.Add(data_save);
					if (has_load_data)
					{
						if (item is ILoadData data_load)
						{
							header.Engine.Data.load_data.Add(data_load);
						}
					}
				}
			}

			S_Stream = null;
			R_Stream = null;
		}

		public void LoadFilesOnly(string path)
		{
			// file_count starts at 1 so that the first part is opened. Part 00 then supplies the
			// real count and resets the index.
			int file_count = 1, files_loaded = 0, file_id = 0;

			string path_part = path + Name + file_id.ToString().PadLeft(2, '0') + ".dat";
			while (GameEngineData.FileExists(path_part) && files_loaded < file_count)
			{
				using var stream = GameEngineData.GetStream(path_part);
				R_Stream = new ReadingStream(stream);

				if (file_id == 0)
				{
					Version mod_version = (Version)R_Stream;
					file_count = (int)R_Stream;
					files.Clear();
					hash.Clear();
					file_offsets = new int[file_count * 2];
					Original_names = new string[file_count];
				}

				while (!R_Stream.End)
				{
					Original_names[files_loaded] = (string)R_Stream;
					hash.Add(new NameRef(Original_names[files_loaded], files.Count));
					files.Add(path_part);

					int length = (int)R_Stream;
					// Records where the bytes start and skips over them, so reading resumes at the
					// next entry's name.
					file_offsets[files_loaded * 2] = R_Stream.pos;
					file_offsets[files_loaded * 2 + 1] = length;
					R_Stream.pos += length;

					files_loaded++;
				}

				file_id++;
				path_part = path + Name + file_id.ToString().PadLeft(2, '0') + ".dat";
			}

			R_Stream = null;
		}
	}
}
