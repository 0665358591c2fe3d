/*
 * Holds one map label read from a stream: a geographic location, the text key, zoom, angle and
 * curve. Localize looks the text up and FindBounds lays it out with the world font, bends and
 * rotates each glyph vertex through Transform, and records the label's bounds. For non-English
 * text the English bounds are kept, and Loc_zoom shrinks the label to fit them. Valid and
 * GetOpacity then use those bounds and zoom values when the label is drawn.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.Data;
using JALVOTRO.Drawing;
using JALVOTRO.Drawing.FreeType;
using JALVOTRO.Engine;
using IXVIRO.GameWorld;
using JALVOTRO.Utility;
using PriraVio.Utility;
using System;
using System.Diagnostics.CodeAnalysis;

namespace IXVIRO.GameWorld
{
	public class WorldName
	{
		public DVector Location { get; private set; }
		protected string text;
		public string Localized { get; protected set; }

		public float Zoom { get; private set; }
		public float Loc_zoom { get; private set; }
		public float Angle { get; private set; }
		public float Curve { get; private set; }

		VectorRectangle bounds, bounds_en;

		public WorldName(ReadingStream stream, PriraVio.Utility.Version version, GameScene scene)
		{
			Loc_zoom = 1f;
			SetData(stream, version);
			Localize(scene);
		}

		public bool Valid(VectorRectangle bounds, float offset, float zoom)
		{
			// The copy is shifted horizontally by the caller's offset, so wrapped copies of the
			// map can test the same label.
			VectorRectangle new_bounds = this.bounds.Copy().Offset(offset, 0);
			return new_bounds.Intersects(bounds);
		}

		//Scales from 1 - 20,and if less than 1 - fades between 0 and 1 fades
		public float GetOpacity(float zoom)
		{
			// With Zoom 0.3 and Loc_zoom 1, view zoom 1 gives size 100 and opacity 0.2, view zoom
			// 10 gives size 10 and opacity 1, and view zoom 100 gives size 1 and opacity 0.
			float size = Zoom * Loc_zoom / zoom / 0.003f;
			if (size > 20)
				return 20f / size;//opacity


			return Math.Clamp(size - 1, 0, 1f);
		}

		public virtual void Localize(GameScene scene)
		{
			this.Localized = Localization.GetWorld(text);
			FindBounds(scene.Engine);
		}

		protected void FindBounds(GameEngine engine)
		{
			if (Localized == "")
				return;

			// Location.Y is passed first and Location.X second, then projected with Mercator for
			// Y.
			Coordinates val = new Coordinates((double)Location.Y, (double)Location.X);
			Vector2 loc = new Vector2((float)val.GetPositionX(),
				(float)val.GetPositionYMercator());

			FreeFontSystem font = MainData.Font_world_text.Get(engine);

			float scale = Zoom * 0.025f;

			DrawBatchLayer<VertexPositionColorTexture, DrawTexture> batch = new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();
			font.DrawStringCenter(batch, Localized, Vector2.Zero,
				Color.White, scale, true, true, 0f);

			// Bounds start as an empty rectangle at the label's position and grow to cover every
			// transformed vertex.
			bounds = new VectorRectangle(0);
			bounds.Offset(loc.X, loc.Y);
			GrowArray<VertexPositionColorTexture> str = batch.current_batch.GetVertices();
			for (int i = 0; i < str.Count; i++)
			{
				// Vertices are rewritten in place in the batch, so the bounds measure the bent and
				// rotated text.
				str.Items[i] = Transform(str.Items[i], loc, scale);

				if (str[i].Position.X < bounds.x1)
					bounds.x1 = str[i].Position.X;

				if (str[i].Position.X > bounds.x2)
					bounds.x2 = str[i].Position.X;


				if (str[i].Position.Y < bounds.y1)
					bounds.y1 = str[i].Position.Y;

				if (str[i].Position.Y > bounds.y2)
					bounds.y2 = str[i].Position.Y;
			}

			//we want to measure the same text in english so that every
			//term can fit into the same size etc

			if (Localization.Language != "en")
			{
				// Uses English bounds saved by an earlier call made while the language was
				// English; with English 10 by 2 and localized 20 by 2, Loc_zoom is min(0.5, 1) =
				// 0.5.
				Loc_zoom = MathF.Min((bounds_en.Width) / (bounds.Width),
					(bounds_en.Height) / (bounds.Height));

				bounds = bounds_en;
			}
			else
			{
				bounds_en = bounds;
				Loc_zoom = 1f;
			}
		}
		/// <summary>
		/// This calculates the target position for you.
		/// </summary>
		public VertexPositionColorTexture Transform(VertexPositionColorTexture original, Vector2 offset, float zoom)
		{
			float x = original.Position.X;
			float y = original.Position.Y;

			// Angle is stored in turns, so 0.25 becomes a quarter rotation.
			float angle = Angle * MathF.PI * 2;

			if (Curve != 0.5f)
			{
				// A Curve of 0.5 leaves the text straight; other values shear x by x·y and change
				// the angle along x, so the baseline bends.
				float mid = (0.5f - Curve);
				x += mid * y * x / zoom * 0.007f;

				angle += (Curve - 0.5f) * (x / zoom * 0.01f);
			}

			float cos = MathF.Cos(angle);
			float sin = MathF.Sin(angle);


			float x_res = cos * x - sin * y;
			float y_res = sin * x + cos * y;

			original.Position = new Vector3(x_res + offset.X,
				y_res + offset.Y, original.Position.Z);

			return original;
		}

		public static Color GetSeaColor()
		{
			return Color.Aqua * 0.1f;
		}

		//If we were to make this at runtime, we would need coordinates, texts and fonts at all times and that's a lot of memory
		void SetData(ReadingStream stream, PriraVio.Utility.Version version)
		{
			// Fields are read in file order, so this order has to match the layout written to the
			// stream.
			Location = stream;//64
			text = stream;//variable
			Zoom = stream;//32
			Angle = stream;//32
			Curve = stream;//32
		}
	}

}
