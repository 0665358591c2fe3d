/*
 * A sprite with two resolutions: the sprite of the given name and an optional "_x2" version of it.
 * The normal sprite supplies the name, atlas, size, UV and texture. Each draw call uses the
 * upscaled sprite when zoom is above 1 and that sprite exists; otherwise it uses the normal one.
 */
using IXVIRO.UI;
using JALVOTRO.Engine;
using JALVOTRO.Drawing;
using PriraVio.Utility;
using JALVOTRO.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace IXVIRO.Data
{
	public class MultiResSprite : ISpriteUI, INamedData
	{
		//--- Variables ---
		public GameSprite Normal { get; private set; }
		public GameSprite Upscale { get; private set; }
		public bool last_upscale;

		//--- Properties ---
		public string Name { get { return Normal.Name; } }
		public TextureData Atlas { get { return ((ISpriteUI)Normal).Atlas; } }
		public int Width { get { return Normal.Width; } }
		public int Height { get { return Normal.Height; } }
		public VectorRectangle UV { get { return Normal.UV; } }
		public IGameTexture Texture { get { return Normal.Texture; } }

		//--- Constructors ---
		public MultiResSprite(string name, GameEngineData data) {
			Normal = data.GetSprite(name) as GameSprite;
			// When no "_x2" sprite exists, Upscale stays null and every draw falls back to Normal.
			Upscale = data.GetSprite(name + "_x2") as GameSprite;
		}

		//--- Methods ---
		public void EndLoad(GameEngineData data) {
			
		}
		public void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1) {
			if (zoom > 1 && Upscale != null)
				Upscale.Draw(layer, destination, color, zoom);
			else
				Normal.Draw(layer, destination, color, zoom);
		}
		public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1) {
			if (zoom > 1 && Upscale != null)
				Upscale.Draw(layer, destination, color, zoom);
			else
				Normal.Draw(layer, destination, color, zoom);
		}
		public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1) {
			if (zoom > 1 && Upscale != null)
				Upscale.Draw(layer, destination, color, offset, zoom);
			else
				Normal.Draw(layer, destination, color, offset, zoom);
		}
	}
}
