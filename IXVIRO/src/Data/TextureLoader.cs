/*
 * Reads a compressed file or stream as width, height, then width*height four-byte pixels into
 * TextureData.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Drawing;
using PriraVio.IO;

namespace IXVIRO.Data;

public static class TextureLoader
{
	public static TextureData Load(string path)
	{
		return Load(Compressor.Load(path));
	}

	public static TextureData Load(System.IO.Stream stream)
	{
		return Load(Compressor.Load(stream));
	}

	private static TextureData Load(ReadingStream stream)
	{
		int width=(int)stream;
		int height=(int)stream;
		Color[] array=new Color[width*height];
		for(int i=0;i<array.Length;i++)
		{
			// Arguments are evaluated left to right, so the bytes are read as R, G, B, A.
			array[i]=new Color((byte)stream,(byte)stream,(byte)stream,(byte)stream);
		}
		return new TextureData(array,width,height);
	}
}
