/*
 * Packs a version into one uint: Major in bits 0-3, Minor in bits 4-15 and Patch in bits 16-31,
 * and the setters mask values to those widths. For example, Version(1, 2, 3) gives Flags 1 + 2·16
 * + 3·65536 = 196641, and a Major of 17 is stored as 1.
 */
using System;

namespace PriraVio.Utility
{
	public struct Version
	{
		public uint Flags { get; private set; }
		public uint Major
		{
			get => Flags & 0xf;
			set
			{
				Flags &= ~0xfu;
				value &= 0xf;
				Flags |= value;
			}
		}
		public uint Minor
		{
			get => (Flags & 0xfff0) >> 4;
			set
			{
				Flags &= ~0xfff0u;
				value &= 0xfff;
				Flags |= (value << 4);
			}
		}
		public uint Patch
		{
			get => (Flags & 0xffff0000) >> 16;
			set
			{
				Flags &= ~0xffff0000u;
				value &= 0xffffu;
				Flags |= (value << 16);
			}
		}

		public Version(uint major, uint minor, uint patch)
		{
			Flags = 0;

			Major = major;
			Minor = minor;
			Patch = patch;
		}
		public Version(uint flags)
		{
			Flags = flags;
		}

		public static Version Parse(string version)
		{
			string[] v = version.Split('.');
			if (v.Length != 4)
				return new Version();

			// Expects four dot-separated parts and skips the first, so the ToString output
			// "v.1.2.3" parses back to 1, 2, 3. Any other count of parts returns the default
			// value.
			return new Version(uint.Parse(v[1]), uint.Parse(v[2]), uint.Parse(v[3]));
		}

		public override string ToString() => $"v.{Major}.{Minor}.{Patch}";
		public int[] ToArray() => new int[] { (int)Major, (int)Minor, (int)Patch };
		public string ToArrayString() => $"{Major}, {Minor}, {Patch}";
		public bool SameVersion(Version version) => Major == version.Major && Minor == version.Minor;
		public bool CompatibleVersion(Version version)
		{
			if (Major >= version.Major)
				return true;

			else if (Major == version.Major && Minor >= version.Minor)
				return true;

			return false;
		}

		public static bool operator <(Version a, Version b) => (b > a);
		public static bool operator <=(Version a, Version b) => (b > a || b == a);
		public static bool operator >(Version a, Version b)
		{
			if (a.Major > b.Major)
				return true;

			else if (a.Major == b.Major && a.Minor > b.Minor)
				return true;

			else if (a.Major == b.Major && a.Minor == b.Minor && a.Patch > b.Patch)
				return true;

			return false;
		}
		public static bool operator >=(Version a, Version b) => (a > b || a == b);
		/// <summary>
		/// Equality compares the packed bits, so all three fields must match.
		/// </summary>
		public static bool operator ==(Version a, Version b) => a.Flags == b.Flags;
		public static bool operator !=(Version a, Version b) => a.Flags != b.Flags;
	}
}
