/*
 * Holds one rendered glyph as a single-channel byte bitmap plus its horizontal metrics, built
 * either from a SharpFont bitmap or by copying an existing glyph into a larger frame. Both copying
 * constructors pad the bitmap by expand pixels on every side and add that amount to Epxanded, so
 * repeated expansion accumulates. GetRGBA and GetTexture then turn the bytes into pixel data, and
 * GetRGBA also folds in an optional second byte layer set through AddAlpha.
 */
using SharpFont;
using PriraVio.Image;
using System;

namespace JALVOTRO.Drawing.FreeType;

public class FreeGlyph
{
public byte[] Data { get; private set; }
public byte[] Alpha { get; private set; }

public int Width { get; private set; }
public int Height { get; private set; }

public float Horizontal_x_bearing { get; private set; }
public float Horizontal_y_bearing { get; private set; }
public float Horizontal_advance { get; private set; }

public int Epxanded { get; private set; }

internal FreeGlyph()
{
Data = new byte[0];
}
internal FreeGlyph(FreeGlyph glyph, int expand)
{
Width = glyph.Width + expand * 2;
Height = glyph.Height + expand * 2;
Horizontal_x_bearing = glyph.Horizontal_x_bearing;
Horizontal_y_bearing = glyph.Horizontal_y_bearing;
Horizontal_advance = glyph.Horizontal_advance;
Data = new byte[Width * Height];
Epxanded = glyph.Epxanded + expand;
for (int i = 0; i < glyph.Data.Length; i++)
{
// Each source index maps to column i % Width and row i / Width, shifted by expand. For example,
// with a 3-wide source and expand 1, index 4 lands at (2,2) in the 5-wide frame.
int x = i % glyph.Width + expand;
int y = i / glyph.Width + expand;
Data[x + y * Width] = glyph.Data[i];
}
}
internal FreeGlyph(GlyphSlot slot, FTBitmap bitmap, int expand)
{
// An empty bitmap gets no padding, so Epxanded stays 0 and Data stays empty.
if(bitmap.Width == 0)
{
Width = bitmap.Width;
Height = bitmap.Rows;
Data = new byte[0];
}
else
{
Width = bitmap.Width + expand * 2;
Height = bitmap.Rows + expand * 2;
Data = new byte[Width * Height];
Epxanded = expand;
byte[] d = bitmap.BufferData;
for (int i = 0; i < d.Length; i++)
{
int x = i % bitmap.Width + expand;
int y = i / bitmap.Width + expand;
Data[x + y * Width] = d[i];
}
}

Horizontal_x_bearing = (float)slot.Metrics.HorizontalBearingX;
Horizontal_y_bearing = (float)slot.Metrics.HorizontalBearingY;
Horizontal_advance = (float)slot.Metrics.HorizontalAdvance;

// The bitmap is disposed here, so callers must not use it after construction.
bitmap.Dispose();
}

public void AddAlpha(byte[] data)
{
Alpha = data;
}
public byte[] GetRGBA()
{
byte[] v = new byte[Data.Length * 4];
if(Alpha != null)
{
for (int i = 0; i < Data.Length; i++)
{
v[i * 4] = Data[i];
v[i * 4 + 1] = Data[i];
v[i * 4 + 2] = Data[i];
// Alpha is indexed like Data, so it must be at least Data.Length long.
v[i * 4 + 3] = (byte)Math.Max(Data[i], Alpha[i]);
}
}
else
{
for (int i = 0; i < Data.Length; i++)
{
v[i * 4] = Data[i];
v[i * 4 + 1] = Data[i];
v[i * 4 + 2] = Data[i];
v[i * 4 + 3] = Data[i];
}
}
return v;
}
public Texture GetTexture()
{
Texture texture = new Texture(Width, Height);
for (int i = 0; i < Data.Length; i++)
{
texture.Colors[i] = new SixLabors.ImageSharp.PixelFormats.Rgba32(255, 255, 255, Data[i]);
}
return texture;
}
}
