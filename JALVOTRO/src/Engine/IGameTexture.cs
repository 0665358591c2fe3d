/*
 * Contract for a named, disposable texture with a size, texel and UV rectangle, loaded through the
 * engine and yielding texture data or a draw texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using PriraVio.Utility;
using System;

namespace JALVOTRO.Engine;

public interface IGameTexture : IDisposable, INamedData
{
int Width { get; }
int Height { get; }
Vector2 Texel { get; }
VectorRectangle UV { get; }
bool Block_gather { get; }

void Load(GameEngine engine);
TextureData Get(GameEngine engine);
DrawTexture GetDrawTexture(GameEngine engine);
}
