/*
 * Represents one image stored as a sub-rectangle of a shared SpriteAtlas, which is found or
 * created by atlas name. An Offset of (-1,-1) marks the image as not placed. SetOffset places it,
 * Unload and Dispose reset it, and Loaded, Texel and UV derive from that offset. A texture built
 * from a saved section reads its pixels from packed section data instead of its path. GetData and
 * SetData use the same field order.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Drawing;
using JALVOTRO.Utility;
using PriraVio.Utility;
using PriraVio.DefReader;
using System;
using System.IO;

namespace JALVOTRO.Engine
{
	public class AtlasSpriteTexture : IGameTexture, IDisposable, INamedData
	{
		public SpriteAtlas Atlas { get; private set; }
		public int ID { get; private set; }

		public bool Preload { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public int Real_width { get; private set; }
		public int Real_height { get; private set; }
		public Point Offset { get; private set; }
		/// <summary>
		/// When set, the stored image gets a one-pixel border on every side, so Real_width and
		/// Real_height are two larger than Width and Height.
		/// </summary>
		public bool Padding { get; private set; }
		public DateTime loaded;

		private string path;
		public int usage;
		public bool loading;

		private DataSavingSection section;
		private int section_id;

		public string Name { get { return Atlas.Name; } }
		public bool Block_gather { get { return true; } }
		public Vector2 Texel { get { if (!Loaded) { return Vector2.Zero; } return new Vector2(1.0f / Atlas.Width, 1.0f / Atlas.Height); } }
		public VectorRectangle UV
		{
			get
			{
				if (!Loaded) { return new VectorRectangle(); }
				// UV covers only the unpadded image. Example: offset (11,21), width 30 and atlas
				// width 1024 give U from 11/1024 to 41/1024.
				return new VectorRectangle((float)Offset.X / Atlas.Width, (float)Offset.Y / Atlas.Height, (float)(Offset.X + Width) / Atlas.Width, (float)(Offset.Y + Height) / Atlas.Height);
			}
		}
		public bool Loaded { get { return Offset.X >= 0; } }

		public AtlasSpriteTexture(DataSavingHeader header, DataSavingSection section)
		{
			SetData(header, section);
		}

		public AtlasSpriteTexture(DefValueArray definition, GameEngine engine, string path)
		{
			string node_name = definition.GetString("name", "");
			GetAtlas(node_name, engine);

			this.path = path;
			Preload = definition.GetBool("preload", false);
			Offset = new Point(-1);
			ID = Atlas.Register(this);
			Padding = definition.GetBool("padding", false);

			if (!File.Exists(path))
			{
				throw new FileLoadException("File \"" + this.path + "\" does not exist.");
			}

			Point size = TextureData.GetSize(path, engine);
			Real_width = Width = size.X;
			Real_height = Height = size.Y;

			if (Padding)
			{
				Real_width += 2;
				Real_height += 2;
			}
		}

		public AtlasSpriteTexture(string atlas, bool preload, bool padding, GameEngine engine, string path)
		{
			GetAtlas(atlas, engine);

			this.path = path;
			Preload = preload;
			Offset = new Point(-1);
			ID = Atlas.Register(this);
			Padding = padding;

			if (!File.Exists(path))
			{
				throw new FileLoadException("File \"" + this.path + "\" does not exist.");
			}

			Point size = TextureData.GetSize(path, engine);
			Real_width = Width = size.X;
			Real_height = Height = size.Y;

			if (Padding)
			{
				Real_width += 2;
				Real_height += 2;
			}
		}

		public TextureData GetFromFile()
		{
			try
			{
				TextureData result;
				if (section == null)
				{
					result = new TextureData(path);
				}
				else
				{
					result = new TextureData(section.ReadFileData(section_id));
				}

				if (Padding)
				{
					result = result.GetPadded();
				}
				return result;
			}
			catch
			{
				// Any read or decode failure yields a blank 4x4 TextureData instead of an
				// exception.
				return new TextureData(4, 4);
			}
		}

		public bool FileIsNewer()
		{
			// Images read from packed section data have no file to compare against, so they never
			// report as newer.
			if (section != null)
			{
				return false;
			}
			else
			{
				return loaded < File.GetLastWriteTime(path);
			}
		}

		public void SetOffset(Point offset)
		{
			Offset = offset;
			if (Padding)
			{
				// Steps past the one-pixel border so that Offset points at the image itself; for
				// example, (10,20) becomes (11,21).
				Offset = new Point(Offset.X + 1, Offset.Y + 1);
			}
			loaded = DateTime.Now;
		}

		public void TryUnload()
		{
			if (Loaded)
			{
				lock (Atlas)
				{
					Atlas.Unload(this);
				}
			}
		}

		internal void Unload()
		{
			Offset = new Point(-1);
		}

		public void Load(GameEngine engine)
		{
			// Each Load adds 100 to usage. AtlasChunk treats a texture that is not preloaded and
			// has usage at or below zero as free to evict.
			usage += 100;
		}

		public TextureData Get(GameEngine engine)
		{
			Load(engine);
			return Atlas.Texture_data;
		}

		public DrawTexture GetDrawTexture(GameEngine engine)
		{
			Load(engine);
			return Atlas.Draw_texture;
		}

		public void Dispose()
		{
			Atlas?.Unregister(this);
			Atlas = null;
			Offset = new Point(-1);
		}

		private void GetAtlas(string name, GameEngine engine)
		{
			lock (engine.Data.atlases)
			{
				for (int i = 0; i < engine.Data.atlases.Count; i++)
				{
					if (engine.Data.atlases[i].Name == name)
					{
						Atlas = engine.Data.atlases[i];
						break;
					}
				}
				Atlas = Atlas ?? new SpriteAtlas(name, engine);
			}
		}

		public void GetData(DataSavingHeader header, DataSavingSection section)
		{
			// Width and Height are saved unpadded, and SetData reads these fields back in the same
			// order and re-adds the border.
			SavingStream stream = section.S_Stream + Name + Preload + Width + Height + Padding;
			// Strips the engine data path, so the stored path and the name passed to WriteFile are
			// relative.
			string relative_path = path.Replace(header.Engine.Data_path, "");
			stream += relative_path;
			section.WriteFile(relative_path);
		}

		private void SetData(DataSavingHeader header, DataSavingSection section)
		{
			ReadingStream stream = section.R_Stream;
			GetAtlas((string)stream, header.Engine);
			Preload = (bool)stream;
			Real_width = Width = (int)stream;
			Real_height = Height = (int)stream;
			Padding = (bool)stream;
			if (Padding)
			{
				Real_width += 2;
				Real_height += 2;
			}

			Offset = new Point(-1);
			ID = Atlas.Register(this);
			path = (string)stream;
			// The file ID is kept so that GetFromFile can later fetch the bytes through
			// ReadFileData, after the section's reading stream is gone.
			section_id = section.ReadFileID();
			this.section = section;
		}
	}
}
