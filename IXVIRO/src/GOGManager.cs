/*
 * Holds an overlay flag Main reads to block input; Update and Exit do nothing.
 */
namespace IXVIRO
{
	public static class GOGManager
	{
		public static bool overlay_activated = false;

		public static void Initialize()
		{
			overlay_activated = false;
		}
		public static void Update()
		{

		}
		public static void Exit()
		{
		}
	}
}
