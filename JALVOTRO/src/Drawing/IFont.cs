/*
 * Contract for a font that draws text as textured, colored vertices and measures it. Each drawing
 * method has overloads for a DrawBatchLayer, a DrawSpriteCollection or a callback that receives a
 * DrawTexture with its vertex array, and each returns a Vector2. Scale, not_trimmed and markup
 * share their defaults across drawing and measuring, so a measuring call with the same arguments
 * pairs with a drawing call.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace JALVOTRO.Drawing;

public interface IFont
{
int Size { get; }
float Line_spacing { get; }
float Spacing { get; }

float Resolution { get; }

/// <summary>
/// Looks up the SpriteFont glyph used for one character.
/// </summary>
SpriteFont.Glyph this[char letter] { get; }

bool Loaded { get; }

IFont New { get; set; }

Vector2 DrawString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0);
Vector2 DrawStringCenter(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0);

Vector2 DrawString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0);
Vector2 DrawStringCenter(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0);

/// <summary>
/// Instead of writing into a layer, hands each texture and its vertex array to the caller.
/// </summary>
Vector2 DrawString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, float scale = 1, bool not_trimmed = true, bool markup = true, float height = 0);

/// <summary>
/// The limited variants take a width, and their height defaults to Single.MaxValue rather than the
/// 0 used by DrawString.
/// </summary>
Vector2 DrawLimitedString(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true, float height = Single.MaxValue);
Vector2 DrawLimitedString(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true, float height = Single.MaxValue);
Vector2 DrawLimitedString(Action<DrawTexture, VertexPositionColorTexture[]> add, ReadOnlySpan<char> text, Vector2 position, Color color, int width, float scale = 1, bool not_trimmed = true, bool markup = true, float height = Single.MaxValue);

Vector2 MeasureString(ReadOnlySpan<char> text, float scale = 1, bool not_trimmed = true, bool markup = true);
/// <summary>
/// Measuring counterpart of DrawLimitedString; it takes the same width argument.
/// </summary>
Vector2 MeasureLimitedString(ReadOnlySpan<char> text, int width, float scale = 1, bool not_trimmed = true, bool markup = true);
}
