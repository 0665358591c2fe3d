/*
 * Holds one named game sprite: a texture, which may be a region of an atlas, plus an optional
 * overlay texture and a pixel offset. A sprite can be built from a definition, from code or from a
 * save stream, and is registered by name in the engine's shared sprite data. When loading from a
 * definition, it reuses a texture already in the engine's texture list with the same relative
 * path; otherwise it loads and premultiplies the file and adds it to that list, so sprites naming
 * one file share a texture. Overlays read from definitions or saves start as placeholders built
 * from a name, and EndLoad swaps each one for the registered texture. Every drawing overload emits
 * one four-vertex quad and differs only in how its corners are placed and which layer receives
 * them. GetData and SetData walk the same field sequence.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace JALVOTRO.Engine
{
	/// <summary>
	/// The definition, named-atlas, named-texture (when given a name) and save-stream paths put the
	/// instance into GameEngineData.sprites. The DrawTexture and copy constructors leave it
	/// unregistered.
	/// </summary>
	public class GameSprite : UI.ISpriteUI, INamedData, IDataSave
	{
		#region Saving and loading
		/// <summary>
		/// Path as written in the definition. It is appended to the path origin to find the file
		/// and also serves as the texture's name in the shared texture list.
		/// </summary>
		string							path;
		public string					Name				{	get;	private set;	}
		public IGameTexture				Texture				{	get;	private set;	}
		public IGameTexture				Overlay				{	get;	private set;	}
		public Vector2					Offset				{	get;	private set;	}
		public virtual bool				Block_gather		{	get;	set;			}
		public virtual string			Saving_section		=> "Sprites";
		public virtual string			Type_name			=> "sprite";

		/// <summary>
		/// Explicit interface member for UI code that passes null to Texture.Get. Like Width,
		/// Height and UV, it reads Texture, so it needs Texture to be set.
		/// </summary>
		Drawing.TextureData		UI.ISpriteUI.Atlas		=>	Texture.Get(null);
		public int						Width				=>	Texture.Width;
		public int						Height				=>	Texture.Height;
		public PriraVio.Utility.VectorRectangle	UV			=>	Texture.UV;
		public GameSprite()
		{

		}
		public GameSprite(PriraVio.DefReader.DefValueArray definition, GameEngine engine)
		{
			// Without a path value the constructor returns at once, so the sprite keeps a null
			// Name, Texture and Offset of zero and is never registered.
			if(!definition.ContainsValue("path"))
				return;
			
			Name		= definition.Name;
			path 		= definition.GetPathString("path", "");
			// An Overlay object is built even when the definition has no overlay key. EndLoad
			// later drops a placeholder whose Name is null and resolves the others by name.
			Overlay 	= new GameTexture(definition.GetString("overlay", null));
			Offset		= Utility.DefValueArrayUtility.GetVector2(definition, "offset", Vector2.Zero);

			// The file location is the definition's path_origin, or the engine data path when that
			// key is absent, with the relative path appended by plain string concatenation.
			string path_origin = definition.GetString("path_origin", engine.Data_path) + path;

			// An atlas child makes the texture a region of an atlas and skips the shared-texture
			// search and file load below.
			var child = definition.GetChild("atlas");
			if(child != null)
			{
				Texture = new AtlasSpriteTexture(child, engine, path_origin);
			}
			else
				lock(engine.Data.textures)
				{
					// Any already loaded texture whose Name equals the relative path is reused, so
					// several sprites naming the same file end up pointing at one texture object.
					for(int i=0; i < engine.Data.textures.Count; i++)
					{
						if(engine.Data.textures[i].Name == path)
						{
							Texture = engine.Data.textures[i];
							break;
						}
					}
					// When nothing matched and the file does not exist, Texture stays null, yet
					// the sprite is still registered below.
					if(Texture == null && File.Exists(path_origin))
					{
						Drawing.TextureData data = new Drawing.TextureData(path_origin);
						data.Premultiply();
						
						Texture = new GameTexture(
						/*graphics:*/	engine,
						/*data:*/		data,
						/*name:*/		path,
						/*path:*/		path_origin);
						// Adding inside the same lock as the search means a later sprite with the
						// same path finds this texture instead of loading the file again.
						engine.Data.textures.Add(Texture);
					}
				}
			// Registration happens by Name, replacing any earlier sprite of the same name.
			AddOrReplace(engine.Data);
		}

		public GameSprite(string name, string path, string atlas, Vector2 offset, GameEngine engine, bool preload = false, bool padding = true, string overlay = null)
		{
			Name = name;
			if(overlay != null)
				Overlay = new GameTexture(overlay);
			Offset = offset;
			// Every occurrence of the engine data path is removed to store a relative path. The
			// atlas texture still receives the full path argument.
			this.path = path.Replace(engine.Data_path, "");
			Texture = new AtlasSpriteTexture(/*name:*/ atlas, preload, padding, engine, path);
			
			AddOrReplace(engine.Data);
		}
		/// <summary>
		/// Wraps an existing texture. Registration happens only when a name is given, and engine
		/// must then be non-null because AddOrReplace reads engine.Data.
		/// </summary>
		public GameSprite(IGameTexture texture, GameEngine engine = null, string name = null)
		{
			Name = name;
			Texture = texture;
			if(name != null)
				AddOrReplace(engine.Data);
		}
		/// <summary>
		/// Unnamed and unregistered sprite around a raw draw texture. Offset stays zero and path
		/// stays null.
		/// </summary>
		public GameSprite(Drawing.DrawTexture texture)
		{
			Texture = new GameTexture(texture);
		}
		/// <summary>
		/// The copy refers to the source's Texture object and is not registered. Its overlay comes
		/// only from the argument, so the default null drops the source's overlay.
		/// </summary>
		public GameSprite(GameSprite sprite, IGameTexture overlay = null)
		{
			Name = sprite.Name;
			Texture = sprite.Texture;
			Offset = sprite.Offset;
			path = sprite.path;
			Overlay = overlay;
		}
		public void AddOrReplace(GameEngineData data)
		{
			// Lookup is by Name, so two sprites with the same Name share one slot, and the later
			// one takes the earlier one's ID.
			var tile = data.GetSpriteRef(this.Name);
			if(tile != null)
			{
				GameSprite old = data.sprites[tile.ID] as GameSprite;
				data.ReplaceSprite(this, tile);
				// The displaced sprite's texture is disposed only when it is a different object.
				// Replacing a sprite with one built on the same texture keeps that texture alive.
				if(old != null && old.Texture != Texture)
					old.Unload();
			}
			else
				lock(data.sprites)
					data.AddSprite(this);
		}
		/// <summary>
		/// A sprite with no texture does nothing here thanks to the null-conditional call.
		/// </summary>
		public void Unload()
		{
			this.Texture?.Dispose();
		}
		public void SetOffset(Vector2 offset)
		{
			this.Offset = offset;
		}
		#endregion
		#region Loading textures
		/// <summary>
		/// Second loading step: it looks the overlay up by name through GetTexture, so it has to
		/// run after the overlay textures are in data. A missing overlay or one without a name
		/// becomes null.
		/// </summary>
		public virtual void	EndLoad(GameEngineData data)
		{
			if(Overlay == null || Overlay.Name == null)
				Overlay = null;
			else
				Overlay = data.GetTexture(Overlay.Name);
		}
		#endregion
		#region Drawing
		/// <summary>
		/// Places the Width by Height rectangle, scaled, with its top-left at position; Offset is
		/// not applied. Example: a 32 by 16 sprite at scale 2 and position (10,5) covers (10,5) to
		/// (74,37), with height written into every vertex's Z.
		/// </summary>
		public virtual void Draw(Drawing.DrawBatchLayer<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector2 position, Color color, float scale, float height = 0f)
		{
			PriraVio.Utility.VectorRectangle destination = new PriraVio.Utility.VectorRectangle(0f, 0f, Width, Height);
			destination *= scale;
			destination.Offset(position.X, position.Y);
			// Vertices go left-top, right-top, left-bottom, right-bottom, each paired with the
			// matching UV corner. Every overload in this class keeps that order.
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, height), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, height), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, height), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, height), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// Same placement as the DrawBatchLayer overload above, feeding a DrawSpriteCollection
		/// instead.
		/// </summary>
		public virtual void Draw(Drawing.DrawSpriteCollection<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector2 position, Color color, float scale, float height = 0f)
		{
			PriraVio.Utility.VectorRectangle destination = new PriraVio.Utility.VectorRectangle(0f, 0f, Width, Height);
			destination *= scale;
			destination.Offset(position.X, position.Y);
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, height), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, height), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, height), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, height), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// Centers the scaled sprite on position, then shifts it by Offset, scaled the same way.
		/// Example: a 32 by 16 sprite with Offset (0,-4), scale 2, at (100,100) gets a shift of
		/// (-16,-12) times 2, which is (-32,-24), so the quad spans (68,76) to (132,108).
		/// </summary>
		public virtual void DrawCenter(Drawing.DrawBatchLayer<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector2 position, Color color, float scale, float height = 0f)
		{
			PriraVio.Utility.VectorRectangle destination = new PriraVio.Utility.VectorRectangle(0f, 0f, Width, Height);
			destination *= scale;
			position += (new Vector2(-Width / 2f, -Height / 2f) + Offset) * scale;
			destination.Offset(position.X, position.Y);
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, height), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, height), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, height), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, height), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// Same centering and Offset shift as the DrawBatchLayer version, feeding a
		/// DrawSpriteCollection.
		/// </summary>
		public virtual void DrawCenter(Drawing.DrawSpriteCollection<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector2 position, Color color, float scale, float height = 0f)
		{
			PriraVio.Utility.VectorRectangle destination = new PriraVio.Utility.VectorRectangle(0f, 0f, Width, Height);
			destination *= scale;
			position += (new Vector2(-Width / 2f, -Height / 2f) + Offset) * scale;
			destination.Offset(position.X, position.Y);
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, height), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, height), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, height), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, height), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// World-space variant: the sprite lies flat in the X/Z plane at height position.Y.
		/// Destination y maps to Z, and Offset, scaled, is added in X and Z. Each corner is
		/// projected through camera.ToScreen3D before the quad is added.
		/// </summary>
		public virtual void Draw(Drawing.DrawBatchLayer<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector3 position, ICamera camera, Color color, float scale)
		{
			PriraVio.Utility.VectorRectangle destination = new PriraVio.Utility.VectorRectangle(0f, 0f, Width, Height);
			destination *= scale;
			destination.Offset(position.X + (Offset.X * scale), position.Z + (Offset.Y * scale));
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(camera.ToScreen3D(new Vector3(destination.x1, position.Y, destination.y1)), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(camera.ToScreen3D(new Vector3(destination.x2, position.Y, destination.y1)), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(camera.ToScreen3D(new Vector3(destination.x1, position.Y, destination.y2)), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(camera.ToScreen3D(new Vector3(destination.x2, position.Y, destination.y2)), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// Uses the given rectangle as-is in the X/Z plane. It writes height into Y and the
		/// rectangle's y into Z, unlike DrawHeight, which writes height into Z.
		/// </summary>
		public virtual void Draw(Drawing.DrawSpriteCollection<VertexPositionColorTexture, Drawing.DrawTexture> layer, PriraVio.Utility.VectorRectangle destination, Color color, float height, float zoom = 1f)
		{
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, height, destination.y1), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, height, destination.y1), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x1, height, destination.y2), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(destination.x2, height, destination.y2), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// The destination rectangle is used unchanged at Z zero, with neither scale nor Offset
		/// applied.
		/// </summary>
		public virtual void Draw(Drawing.DrawSpriteCollection<VertexPositionColorTexture, Drawing.DrawTexture> layer, PriraVio.Utility.VectorRectangle destination, Color color, float zoom = 1f)
		{
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, 0), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, 0), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, 0), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, 0), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// Fills the collection's next slot in place instead of allocating a vertex array, with
		/// height written into Z.
		/// </summary>
		public virtual void DrawHeight(Drawing.DrawSpriteCollection<VertexPositionColorTexture, Drawing.DrawTexture> layer, PriraVio.Utility.VectorRectangle destination, Color color, float height)
		{
			var texture = layer.GetNext();
			texture.texture = Texture.GetDrawTexture(GameEngine.Last);
			texture.vert_lt = new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, height), color, new Vector2(UV.x1, UV.y1));
			texture.vert_rt = new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, height), color, new Vector2(UV.x2, UV.y1));
			texture.vert_lb = new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, height), color, new Vector2(UV.x1, UV.y2));
			texture.vert_rb = new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, height), color, new Vector2(UV.x2, UV.y2));
		}
		/// <summary>
		/// Batch-layer counterpart of the rectangle overload above, at Z zero.
		/// </summary>
		public virtual void Draw(Drawing.DrawBatchLayer<VertexPositionColorTexture, Drawing.DrawTexture> layer, PriraVio.Utility.VectorRectangle destination, Color color, float zoom = 1f)
		{
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, 0), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, 0), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, 0), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, 0), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// Batch-layer counterpart of DrawHeight. It allocates a vertex array because this layer
		/// takes whole primitives.
		/// </summary>
		public virtual void DrawHeight(Drawing.DrawBatchLayer<VertexPositionColorTexture, Drawing.DrawTexture> layer, PriraVio.Utility.VectorRectangle destination, Color color, float height)
		{
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y1, height), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y1, height), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(destination.x1, destination.y2, height), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(destination.x2, destination.y2, height), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}

		/// <summary>
		/// Arbitrary quad from four caller-given corners at Z zero, with the whole UV rectangle
		/// stretched over it, so skewed or rotated placement is possible.
		/// </summary>
		public virtual void Draw(Drawing.DrawSpriteCollection<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector2 position_lt, Vector2 position_rt, Vector2 position_lb, Vector2 position_rb, Color color, float scale)
		{
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(position_lt.X, position_lt.Y, 0f), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(position_rt.X, position_rt.Y, 0f), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(position_lb.X, position_lb.Y, 0f), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(position_rb.X, position_rb.Y, 0f), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// Batch-layer counterpart of the four-corner overload above.
		/// </summary>
		public virtual void Draw(Drawing.DrawBatchLayer<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector2 position_lt, Vector2 position_rt, Vector2 position_lb, Vector2 position_rb, Color color, float scale)
		{
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(new Vector3(position_lt.X, position_lt.Y, 0f), color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(new Vector3(position_rt.X, position_rt.Y, 0f), color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(new Vector3(position_lb.X, position_lb.Y, 0f), color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(new Vector3(position_rb.X, position_rb.Y, 0f), color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// The 3D corners are used unchanged and written into the collection's next slot in place.
		/// </summary>
		public virtual void Draw(Drawing.DrawSpriteCollection<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector3 position_lt, Vector3 position_rt, Vector3 position_lb, Vector3 position_rb, Color color, float scale)
		{
			var texture = layer.GetNext();
			texture.texture = Texture.GetDrawTexture(GameEngine.Last);
			texture.vert_lt = new VertexPositionColorTexture(position_lt, color, new Vector2(UV.x1, UV.y1));
			texture.vert_rt = new VertexPositionColorTexture(position_rt, color, new Vector2(UV.x2, UV.y1));
			texture.vert_lb = new VertexPositionColorTexture(position_lb, color, new Vector2(UV.x1, UV.y2));
			texture.vert_rb = new VertexPositionColorTexture(position_rb, color, new Vector2(UV.x2, UV.y2));
		}
		/// <summary>
		/// Batch-layer counterpart that copies the four 3D corners into a new vertex array.
		/// </summary>
		public virtual void Draw(Drawing.DrawBatchLayer<VertexPositionColorTexture, Drawing.DrawTexture> layer, Vector3 position_lt, Vector3 position_rt, Vector3 position_lb, Vector3 position_rb, Color color, float scale)
		{
			VertexPositionColorTexture[] primitive = new VertexPositionColorTexture[4]
			{
				new VertexPositionColorTexture(position_lt, color, new Vector2(UV.x1, UV.y1)),
				new VertexPositionColorTexture(position_rt, color, new Vector2(UV.x2, UV.y1)),
				new VertexPositionColorTexture(position_lb, color, new Vector2(UV.x1, UV.y2)),
				new VertexPositionColorTexture(position_rb, color, new Vector2(UV.x2, UV.y2))
			};
			layer.Add(Texture.GetDrawTexture(GameEngine.Last), primitive);
		}
		/// <summary>
		/// Draws the sprite with its overlay as a second texture, and draws nothing at all when
		/// there is no overlay. The second UV set covers the sprite's pixel size on the overlay
		/// starting at offset, so the overlay is sampled at that size rather than stretched over
		/// its full extent.
		/// </summary>
		public virtual void Draw(Drawing.DrawBatchLayer<Drawing.VertexPositionColor2Texture, Drawing.DrawMultiTexture> layer, PriraVio.Utility.VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f)
		{
			if(this.Overlay == null)
				return;
			Vector2 texel = Overlay.Texel;
			offset *= texel; //offset is now in texel space of the overlay

			// If Overlay.Texel were (1/256, 1/256), a 32 by 32 sprite with offset (64,0) would get
			// overlay coordinates from (0.25,0) at left-top to (0.375,0.125) at right-bottom.
			Drawing.VertexPositionColor2Texture[] primitive = new Drawing.VertexPositionColor2Texture[4]
			{
				new Drawing.VertexPositionColor2Texture(new Vector3(destination.x1, destination.y1, 0), color, new Vector2(UV.x1, UV.y1), offset),
				new Drawing.VertexPositionColor2Texture(new Vector3(destination.x2, destination.y1, 0), color, new Vector2(UV.x2, UV.y1), new Vector2(Width, 0)							* texel + offset),
				new Drawing.VertexPositionColor2Texture(new Vector3(destination.x1, destination.y2, 0), color, new Vector2(UV.x1, UV.y2), new Vector2(0, Height)							* texel + offset),
				new Drawing.VertexPositionColor2Texture(new Vector3(destination.x2, destination.y2, 0), color, new Vector2(UV.x2, UV.y2), new Vector2(Width, Height)					* texel + offset)
			};

			// Pairs the underlying Texture of each draw texture, sprite first and overlay second.
			layer.Add(new Drawing.DrawMultiTexture(Texture.GetDrawTexture(GameEngine.Last).Texture, Overlay.GetDrawTexture(GameEngine.Last).Texture), primitive);
		}
		#endregion
		#region Debug
		/// <summary>
		/// Returns Name, which is null for unnamed sprites.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}
		#endregion
		#region Saving and reading
		/// <summary>
		/// Writes Name, path, Offset X and Y, then an atlas flag followed by either the atlas's own
		/// data or a texture name, then the overlay name. SetData reads these in the same order, so
		/// a change to one must be mirrored in the other. A null path, texture or overlay is
		/// written as an empty string.
		/// </summary>
		public virtual void GetData(DataSavingHeader header, DataSavingSection section)
		{
			Utility.SavingStream s = section.S_Stream;

			s += Name;
			s += path == null ? "" : path;
			s += Offset.X;
			s += Offset.Y;
			// The flag tells SetData whether atlas data or a plain texture name follows.
			if(Texture is AtlasSpriteTexture atlas)
			{
				s += true;
				atlas.GetData(header, section);
			}
			else
			{
				s += false;
				s += Texture?.Name ?? "";
			}
			if(Overlay != null)
				s += Overlay.Name;
			else
				s += "";
		}
		/// <summary>
		/// Each assignment, constructor argument or condition that uses the read stream takes the
		/// next saved value. The sprite is then added to the sprite list.
		/// </summary>
		public virtual void SetData(DataSavingHeader header, DataSavingSection section)
		{
			var stream = section.R_Stream;

			this.Name = stream;
			path = stream;
			// C# evaluates arguments left to right, so X is read before Y, matching the order
			// GetData writes them.
			Offset = new Vector2(stream, stream);
			if(stream)
				Texture = new AtlasSpriteTexture(header, section);
			else
			{
				// This read must happen to keep the stream aligned with the saved texture name,
				// and matching below uses that name.
				string name = stream;
				// A plain texture is found only by name among the textures already loaded. No file
				// is read here, and when nothing matches, Texture stays null.
				for(int i=0; i < header.Engine.Data.textures.Count; i++)
				{
					if(header.Engine.Data.textures[i].Name == name)
					{
						Texture = header.Engine.Data.textures[i];
						break;
					}
				}
			}
			// The overlay becomes a placeholder built from the saved name, which EndLoad later
			// resolves.
			Overlay = new GameTexture(stream);

			// The sprite is appended directly under the sprites lock rather than through
			// AddOrReplace, so no lookup or replacement by name takes place.
			lock(header.Engine.Data.sprites)
				header.Engine.Data.sprites.Add(this);
		}
		#endregion
	}
}
