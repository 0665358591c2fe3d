/*
 * Extends the library save stream with append operators that return this derived type, so chained
 * `stream += value` writes keep resolving to these overloads. It also adds writers for engine and
 * framework value types. Composite values are written field by field in a fixed order, each
 * through a primitive overload or as raw bytes, so a reader has to take the fields back in exactly
 * this order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using PriraVio.Utility;

namespace JALVOTRO.Utility;

public class SavingStream : PriraVio.IO.SavingStream
{
	public SavingStream( int size = 16 )
		: base( size ){}
	
	public SavingStream( byte[] buffer )
		: base( buffer ){}

	public SavingStream( Span<byte> buffer )
		: base( buffer ){}
	
	/// <summary>
	/// Casting to the base type binds this call to the library operator instead of to this
	/// overload, which would otherwise call itself forever. The base result is dropped and the same
	/// instance is returned, so the write has to land on this stream object.
	/// </summary>
	public static SavingStream operator +( SavingStream stream, int value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, uint value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, float value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, ushort value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, short value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, long value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, ulong value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, double value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, decimal value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, byte value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, bool value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }
	
	public static SavingStream operator +( SavingStream stream, string value )
	{ _ = (PriraVio.IO.SavingStream)stream + value; return stream; }

	/// <summary>
	/// Only the Flags value is stored, so nothing else a version holds is saved.
	/// </summary>
	public static SavingStream operator +( SavingStream stream, PriraVio.Utility.Version value )
	{
		stream += value.Flags;
		return stream;
	}

	/// <summary>
	/// Latitude is written before Longitude.
	/// </summary>
	public static SavingStream operator +( SavingStream stream, Coordinates value )
	{
		stream += value.Latitude;
		stream += value.Longitude;
		return stream;
	}
	
	public static SavingStream operator +( SavingStream stream, DVector value )
	{
		stream += value.X;
		stream += value.Y;
		return stream;
	}
	
	/// <summary>
	/// The int components go through BitConverter, which lays them out in the machine's byte order:
	/// X, then Y, four bytes each.
	/// </summary>
	public static SavingStream operator +( SavingStream stream, Point value )
	{
		stream.AddBytes( BitConverter.GetBytes( value.X ) );
		stream.AddBytes( BitConverter.GetBytes( value.Y ) );
		return stream;
	}
	
	public static SavingStream operator +( SavingStream stream, Vector2 value )
	{
		stream.AddBytes( BitConverter.GetBytes( value.X ) );
		stream.AddBytes( BitConverter.GetBytes( value.Y ) );
		return stream;
	}
	
	public static SavingStream operator +( SavingStream stream, Vector3 value )
	{
		stream.AddBytes( BitConverter.GetBytes( value.X ) );
		stream.AddBytes( BitConverter.GetBytes( value.Y ) );
		stream.AddBytes( BitConverter.GetBytes( value.Z ) );
		return stream;
	}
	
	/// <summary>
	/// Exactly four bytes in R, G, B, A order, one per channel.
	/// </summary>
	public static SavingStream operator +( SavingStream stream, Color value )
	{
		stream.AddBytes( [ value.R, value.G, value.B, value.A ] );
		return stream;
	}
	
	public static SavingStream operator +( SavingStream stream, Rectangle value )
	{
		stream.AddBytes( BitConverter.GetBytes( value.X ) );
		stream.AddBytes( BitConverter.GetBytes( value.Y ) );
		stream.AddBytes( BitConverter.GetBytes( value.Width ) );
		stream.AddBytes( BitConverter.GetBytes( value.Height ) );
		return stream;
	}
	
	/// <summary>
	/// Sixteen floats are written row by row, M11 through M44, each through the float overload.
	/// </summary>
	public static SavingStream operator +( SavingStream stream, Matrix value )
	{
		stream += value.M11;
		stream += value.M12;
		stream += value.M13;
		stream += value.M14;
		stream += value.M21;
		stream += value.M22;
		stream += value.M23;
		stream += value.M24;
		stream += value.M31;
		stream += value.M32;
		stream += value.M33;
		stream += value.M34;
		stream += value.M41;
		stream += value.M42;
		stream += value.M43;
		stream += value.M44;
		return stream;
	}
}
