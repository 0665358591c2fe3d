/*
 * Reads the shaders setting from an INI file when the file exists; otherwise Shaders stays null.
 */
using PriraVio.IO;

namespace JALVOTRO.Engine
{
	public class DebugVariables
	{
		public string Shaders { get; private set; }

		public DebugVariables(string path)
		{
			if (!System.IO.File.Exists(path))
			{
				return;
			}

			IniIO ini = new IniIO(path);
			Shaders = ini.ReadString("shaders", null, "");
		}
	}
}
