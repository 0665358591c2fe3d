using IXVIRO.Data;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;

namespace IXVIRO.UI;

/// <summary>
/// fades the screen to black, runs the action and fades back in
/// it makes handling closing/opening worlds much easier
/// </summary>
public static class LoadFade {

	public static bool Visible { get; private set; }

	public static void Open(GameEngine engine, Action action) {
		// Navigation is disabled and input is caught by the fade image until the fade-in ends.
		Visible = true;

		Image _fade = new(ContentRectangle.Stretched, MainData.Panel_empty) {
			Mouse_visible = true,
			Color = Microsoft.Xna.Framework.Color.Black,
			Opacity = 0
		};
		engine.UI.Navigation.enabled = false;
		engine.UI.AddControl(_fade);
		_fade.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
		_fade.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
		// Runs once the fade-in completes, so the action runs behind full black. Closing
		// afterwards plays the 0.2s fade-out.
		_fade.OnAnimationEnd += () => {
			Visible = false;
			engine.UI.Navigation.enabled = true;
			action?.Invoke();
			_fade.CloseWithAnimation(true);
		};
	}
}
