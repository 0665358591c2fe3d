using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SixLabors.ImageSharp.PixelFormats;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;

namespace JALVOTRO.UI;

/// <summary>
/// A UI sprite held inside an atlas texture. Width and Height are in pixels and UV gives its atlas
/// region.
/// </summary>
public interface ISpriteUI : INamedData
{
TextureData Atlas { get; }
int Width { get; }
int Height { get; }

VectorRectangle UV { get; }

IGameTexture Texture { get; }

/// <summary>
/// Runs after all data has loaded so the atlas texture can be resolved.
/// </summary>
void EndLoad(GameEngineData data);

void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1);

/// <summary>
/// Draws on the map at the given height; GameSprite places the quad there, a sprite without a
/// height of its own draws as Draw does.
/// </summary>
void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float height) => Draw(layer, destination, color);

void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1);

/// <summary>
/// Multi-texture overload; offset shifts the second texture's coordinates.
/// </summary>
void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1);
}
