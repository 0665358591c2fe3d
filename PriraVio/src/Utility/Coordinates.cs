/*
 * Holds a latitude/longitude pair in radians, taking and reporting degrees, and converts it to and
 * from x/y positions on a flat world map whose size and radii default to the constants here. Map x
 * is linear in longitude, with longitude zero at the horizontal centre. Map y grows downward and
 * uses either a linear mapping or a Mercator formula, and the Get* statics invert the GetPosition*
 * methods.
 */
using PriraVio.Image;
using System;
using System.Runtime.CompilerServices;

namespace PriraVio.Utility
{
	public struct Coordinates
	{
		/// <summary>
		/// Degrees per radian; dividing degrees by it gives radians.
		/// </summary>
		public const double Radians = 180 / Math.PI;

		public const double World_projection_width = 400.75;
		public const double World_projection_height = 400.08;
		public const double World_radius_width = World_projection_width / (2 * Math.PI);
		public const double World_radius_height = World_projection_height / (2 * Math.PI);

		private double latitude;
		private double longitude;

		public double RLatitude { get { return latitude; } }
		public double RLongitude { get { return longitude; } }

		public double Latitude { get { return latitude * Radians; } }
		public double Longitude { get { return longitude * Radians; } }


		public Coordinates(double latitude, double longitude)
		{
			this.latitude = latitude/ Radians;
			this.longitude = longitude / Radians;
		}

		/// <summary>
		/// Reverse Millar projection
		/// </summary>
		public static Coordinates GetMiller(double x, double y,
			double width = World_projection_width, double height = World_projection_height,
			double r_width = World_radius_width, double r_height = World_radius_height)
		{
			// Shift x so the map centre is longitude 0 and divide by the radius, giving radians.
			// Then flip y so that points above height / 4 become positive latitudes.
			x -= width / 2;
			x /= r_width;
			y = -(y - height / 4);
			y /= r_height;

			Coordinates xy;
			xy.longitude = x;
			xy.latitude = y;
			return xy;
		}

		public static Coordinates GetMercator(double x, double y,
			double width = World_projection_width, double height = World_projection_height,
			double r_width = World_radius_width, double r_height = World_radius_height)
		{
			x -= width / 2;
			x /= r_width;
			y = -(y - height / 2);
			// Inverse Mercator: latitude = 2 * atan(exp(y / r)) - pi / 2, so y at the vertical
			// centre maps to 0.
			y = Math.Atan(Math.Exp(y / r_height));
			y = 2 * y - Math.PI / 2;

			Coordinates xy;
			xy.longitude = x;
			xy.latitude = y;
			return xy;
		}


		/// <summary>
		/// Millar projection
		/// </summary>
		public double GetPositionX(double width = World_projection_width,
			double r = World_radius_width)
		{
			return longitude * r + width / 2;
		}

		public double GetPositionYMiller(double height = World_projection_height,
			double r = World_radius_height)
		{
			double y = r * latitude;
			y = height/4 - y;
			return y;
		}

		public double GetPositionYMercator(double height = World_projection_height,
			double r = World_radius_height)
		{
			double y = Math.PI / 4 + latitude / 2;
			y = r * Math.Log(Math.Tan(y));
			y = height / 2 - y;
			return y;
		}

		/// <summary>
		/// Haversine great-circle distance in the units of r, e.g. two equator points a quarter
		/// turn apart give r * pi / 2.
		/// </summary>
		public static double GetDistance(Coordinates a, Coordinates b, double r = World_radius_width)
		{
			double fe_step = (b.latitude - a.latitude) / 2;
			fe_step = Math.Pow(Math.Sin(fe_step), 2);
			double ld_step = (b.longitude - a.longitude) / 2;
			ld_step = Math.Pow(Math.Sin(ld_step), 2);

			// 2 * rm * asin(sqrt( sin((k2 - k1)/2)^2
			//   + cos(k1) * cos(k2) * sin((c2 - c1)/2)^2))
			double val = 2 * r * Math.Asin(Math.Sqrt(fe_step + Math.Cos(a.latitude) * Math.Cos(b.latitude) * ld_step));
			return val;
		}

		/// <summary>
		/// Compares in degrees with strict bounds: tl must have the larger latitude and the smaller
		/// longitude, and points on an edge count as outside.
		/// </summary>
		public static bool Inside(Coordinates tl, Coordinates br, Coordinates item)
		{ return item.Longitude > tl.Longitude && item.Longitude < br.Longitude && item.Latitude < tl.Latitude && item.Latitude > br.Latitude; }

		public override string ToString()
		{ return "(" + latitude * Radians + ", " + longitude * Radians + ")"; }
	}
}
