using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.DefReader;
using PriraVio.Utility;

namespace JALVOTRO.Engine
{
	/// <summary>
	/// Nine-slice sprite: drawn into a rectangle, its corners keep their size (times zoom), its
	/// edges stretch along one axis and the Inner area stretches along both. Inner is in pixels of
	/// the sprite; the definition gives it as "inner" x1, y1, x2, y2 and leaves it, without that
	/// entry, at the centre pixel.
	/// </summary>
	public class GamePanel : GameSprite
	{
		VectorRectangle? inner;

		public override string Saving_section => "Panels";
		public override string Type_name => "panel";
		public VectorRectangle Inner => inner ?? new VectorRectangle(Width / 2, Height / 2, Width / 2, Height / 2);

		public GamePanel()
		{
		}
		public GamePanel(DefValueArray definition, GameEngine engine) : base(definition, engine)
		{
			Rectangle area = Utility.DefValueArrayUtility.GetRectangle(definition, "inner", Rectangle.Empty);
			if (area != Rectangle.Empty)
				inner = new VectorRectangle(area.Left, area.Top, area.Right, area.Bottom);
		}
		/// <summary>
		/// Copy sharing the panel's texture and Inner, with another overlay; it is not registered.
		/// </summary>
		public GamePanel(GamePanel panel, IGameTexture overlay = null) : base(panel, overlay)
		{
			inner = panel.inner;
		}

		/// <summary>
		/// Calls add with the destination and UV of each of the nine parts that has an area. Where
		/// the destination is smaller than the two borders together, the borders shrink to fit.
		/// </summary>
		void Slices(VectorRectangle destination, float zoom, Action<VectorRectangle, VectorRectangle> add)
		{
			VectorRectangle i = Inner;
			float scale_x = Math.Min(zoom, destination.Width / Math.Max(Width - i.Width, 1));
			float scale_y = Math.Min(zoom, destination.Height / Math.Max(Height - i.Height, 1));
			float[] x = { destination.x1, destination.x1 + i.x1 * scale_x, destination.x2 - (Width - i.x2) * scale_x, destination.x2 };
			float[] y = { destination.y1, destination.y1 + i.y1 * scale_y, destination.y2 - (Height - i.y2) * scale_y, destination.y2 };
			float texel_x = UV.Width / Width, texel_y = UV.Height / Height;
			float[] u = { UV.x1, UV.x1 + i.x1 * texel_x, UV.x1 + i.x2 * texel_x, UV.x2 };
			float[] v = { UV.y1, UV.y1 + i.y1 * texel_y, UV.y1 + i.y2 * texel_y, UV.y2 };
			for (int row = 0; row < 3; row++)
				for (int column = 0; column < 3; column++)
					if (x[column + 1] > x[column] && y[row + 1] > y[row])
						add(new VectorRectangle(x[column], y[row], x[column + 1], y[row + 1]), new VectorRectangle(u[column], v[row], u[column + 1], v[row + 1]));
		}

		static VertexPositionColorTexture[] Quad(VectorRectangle d, VectorRectangle uv, Color color) => new VertexPositionColorTexture[]
		{
			new VertexPositionColorTexture(new Vector3(d.x1, d.y1, 0), color, new Vector2(uv.x1, uv.y1)),
			new VertexPositionColorTexture(new Vector3(d.x2, d.y1, 0), color, new Vector2(uv.x2, uv.y1)),
			new VertexPositionColorTexture(new Vector3(d.x1, d.y2, 0), color, new Vector2(uv.x1, uv.y2)),
			new VertexPositionColorTexture(new Vector3(d.x2, d.y2, 0), color, new Vector2(uv.x2, uv.y2))
		};

		public override void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
		{
			DrawTexture texture = Texture.GetDrawTexture(GameEngine.Last);
			Slices(destination, zoom, (d, uv) => layer.Add(texture, Quad(d, uv, color)));
		}
		public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
		{
			DrawTexture texture = Texture.GetDrawTexture(GameEngine.Last);
			Slices(destination, zoom, (d, uv) => layer.Add(texture, Quad(d, uv, color)));
		}
		/// <summary>
		/// As the sprite's overlay draw: the overlay's coordinates follow the screen position, so it
		/// does not stretch with the parts.
		/// </summary>
		public override void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f)
		{
			if (Overlay == null)
				return;
			Vector2 texel = Overlay.Texel;
			Vector2 start = offset * texel - new Vector2(destination.x1, destination.y1) * texel;
			DrawMultiTexture texture = new DrawMultiTexture(Texture.GetDrawTexture(GameEngine.Last).Texture, Overlay.GetDrawTexture(GameEngine.Last).Texture);
			Slices(destination, zoom, (d, uv) => layer.Add(texture, new VertexPositionColor2Texture[]
			{
				new VertexPositionColor2Texture(new Vector3(d.x1, d.y1, 0), color, new Vector2(uv.x1, uv.y1), new Vector2(d.x1, d.y1) * texel + start),
				new VertexPositionColor2Texture(new Vector3(d.x2, d.y1, 0), color, new Vector2(uv.x2, uv.y1), new Vector2(d.x2, d.y1) * texel + start),
				new VertexPositionColor2Texture(new Vector3(d.x1, d.y2, 0), color, new Vector2(uv.x1, uv.y2), new Vector2(d.x1, d.y2) * texel + start),
				new VertexPositionColor2Texture(new Vector3(d.x2, d.y2, 0), color, new Vector2(uv.x2, uv.y2), new Vector2(d.x2, d.y2) * texel + start)
			}));
		}

		/// <summary>
		/// The sprite's fields, then Inner (four zeros without its own).
		/// </summary>
		public override void GetData(DataSavingHeader header, DataSavingSection section)
		{
			base.GetData(header, section);
			VectorRectangle i = inner ?? default;
			_ = section.S_Stream + i.x1 + i.y1 + i.x2 + i.y2;
		}
		public override void SetData(DataSavingHeader header, DataSavingSection section)
		{
			base.SetData(header, section);
			var stream = section.R_Stream;
			VectorRectangle i = new VectorRectangle(stream, stream, stream, stream);
			if (i.x2 > 0 || i.y2 > 0)
				inner = i;
		}
	}
}
