/*
 * Keeps one full-screen menu backdrop: a stretched collection that fades in and shows a blurred,
 * half-resolution copy of the live game map, a version label and whatever panel Show places on it.
 * Open builds it only when it is not already open, and Show swaps panels, waiting for a panel that
 * is still closing to detach first. Each update redraws the map into frame and blurs it into
 * background, except that once the map is idle, only the first idle update in this backdrop's
 * lifetime redraws. Close fades it out, Dispose frees both render targets, and FullDispose also
 * drops both controls.
 */
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using JALVOTRO.M3D;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace IXVIRO.UI.MainMenu;

public static class MainMenuBack {
	static ControlCollection main_control;
	static IControl last_control;

	/// <summary>
	/// FullyVisible waits for the fade-in to reach opacity 1, Visible stays true during the closing
	/// fade while still attached, and Opened excludes closing.
	/// </summary>
	public static bool FullyVisible => Visible && main_control.Opacity == 1;
	public static bool Visible => main_control is not null && main_control.Ui is not null;
	public static bool Opened => main_control is not null && main_control.Ui is not null && !main_control.Closing;

	public static void Open(GameEngine engine) {
		if (!Opened)
			CreateMainControl(engine);
	}

	public static void Close() {
		if (!Opened)
			return;

		main_control.CloseWithAnimation(true);
		last_control = null;

		// Background music volume is set to the audio setting multiplied by the music setting.
		GameEngine.Last.Sound_system.SetBackgroundVolume(Main.Settings.audio * Main.Settings.music);
	}

	public static void Show(IControl control) {
		if (last_control is not null && !last_control.Closing)
			last_control.CloseWithAnimation(true);

		// The navigation search is put off until the first update, once the control has a Ui.
		control.OnFirstUpdate += () => {
			if (control.Ui is not null)
				control.Ui.TryFindNavigation();
		};

		// If the previous panel is still fading out, the new one is transferred only after the old
		// one leaves the UI.
		if (last_control is not null && last_control.Closing && last_control.Ui is not null)
		{
			last_control.OnUiDettach += () => main_control.Transfer(control);
		} else {
			main_control.Transfer(control);
		}

		// Recorded even when the transfer is deferred, so the next Show or Close acts on this
		// panel.
		last_control = control;
	}

	static RenderTarget2D frame, background;

	public static void Dispose() {
		background?.Dispose();
		frame?.Dispose();

		background = null;
		frame = null;
	}

	public static void FullDispose() {
		Close();

		main_control = null;
		last_control = null;

		Dispose();
	}

	static void CreateMainControl(GameEngine engine) {
		main_control = new ControlCollection(ContentRectangle.Stretched);
		// Starts transparent, and the open animation fades it to opacity 1.
		main_control.Opacity = 0;
		main_control.mouse_pass = false;
		main_control.Mouse_visible = true;

		main_control.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
		main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));

		engine.UI.AddControl(main_control);

		// Must run before the sprite below is made, because the sprite wraps the background
		// target.
		SetupBackground(engine);

		var _sprite = new GameSprite(new DrawTexture(background));
		var _back = new Image(ContentRectangle.Stretched, _sprite);
		_back.Color = new Color(200, 200, 200);

		main_control.Transfer(_back);

		GetVersion(engine);

		// Captured by the update closure and never reset, so later idle stretches do no redraw at
		// all.
		int _idle = 0;

		main_control.OnUpdate += () => {
			if (main_control.Closing || main_control.Ui is null)
				return;

			if (last_control is null)
			{
				// Back or gamepad Start closes the backdrop only when no panel is shown.
				if (Hotkeys.BackPressed() || engine.Keys.Game_pad.GetButton(Buttons.Start, JALVOTRO.Utility.KeyState.Pressed))
				{
					Close();
					return;
				}
			}

			if (engine.Graphics.PreferredBackBufferWidth == 0 || engine.Graphics.PreferredBackBufferHeight == 0)
				return;

			if (engine.Main_scene is GameScene _scene && _scene.Map.Idle)
			{
				if (_idle > 0)
					return;

				_idle++;
			}

			RenderBackground(engine);
		};

		// A new backbuffer size recreates both targets, and the image gets a new sprite that wraps
		// the new background.
		main_control.OnSizeChange += () => {
			if ((frame.Width == engine.Graphics.PreferredBackBufferWidth && frame.Height == engine.Graphics.PreferredBackBufferHeight) ||
				engine.Graphics.PreferredBackBufferWidth == 0 || engine.Graphics.PreferredBackBufferHeight == 0)
				return;

			SetupBackground(engine);

			_sprite = new GameSprite(new DrawTexture(background));
			_back.Graphics = _sprite;
		};

		MainData.Sound_main_menu.Play();
	}

	static void SetupBackground(GameEngine engine) {
		if (engine.Graphics.PreferredBackBufferWidth == 0 || engine.Graphics.PreferredBackBufferHeight == 0)
		{
			// With a zero dimension, 100×100 and 50×50 placeholders are made and nothing is
			// rendered.
			frame = new RenderTarget2D(engine.Device, 100, 100, false, SurfaceFormat.Color, DepthFormat.None);
			background = new RenderTarget2D(engine.Device, frame.Width / 2, frame.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
			return;
		}

		if (frame is null) {
			CreateBackground(engine);
		} else if (frame.Width != engine.Graphics.PreferredBackBufferWidth || frame.Height != engine.Graphics.PreferredBackBufferHeight) {
			Dispose();
			CreateBackground(engine);
		}

		RenderBackground(engine);
	}

	static void CreateBackground(GameEngine engine) {
		// A depth buffer is added only when vehicles_quality is 3 or more. The blur target is half
		// size, so 1920×1080 gives 960×540.
		frame = new RenderTarget2D(engine.Device, engine.Graphics.PreferredBackBufferWidth, engine.Graphics.PreferredBackBufferHeight, false, SurfaceFormat.Color, Main.Settings.vehicles_quality >= 3 ? DepthFormat.Depth16 : DepthFormat.None);
		background = new RenderTarget2D(engine.Device, frame.Width / 2, frame.Height / 2, false, SurfaceFormat.Color, DepthFormat.None);
	}

	static void RenderBackground(GameEngine engine) {
		GetGameFrame(engine);

		engine.Device.SetRenderTarget(background);

		var width = engine.Graphics.PreferredBackBufferWidth;
		var height = engine.Graphics.PreferredBackBufferHeight;

		// Top at 0 and bottom at height make y grow downward, so backbuffer pixel coordinates span
		// the whole half-size target.
		Matrix.CreateOrthographicOffCenter(0, width, height, 0, 0, -1, out var matrix);

		var effect = MainData.Shader_blur.Effect;
		effect.Parameters["SpriteTexture"].SetValue(frame);
		effect.Parameters["MatrixTransform"].SetValue(matrix);
		// One background pixel in texture units, for example 1/960 horizontally at 960 pixels
		// wide.
		effect.Parameters["texel"]?.SetValue(new Vector2(1.0f / background.Width, 1.0f / background.Height));
		effect.Parameters["size"]?.SetValue(16);
		effect.Parameters["steps"]?.SetValue(128);

		EffectPassUtility.ApplyNew(effect.CurrentTechnique.Passes[0]);

		// Two triangles cover the full rectangle, with UVs running from 0 to 1 across the frame.
		var vertices = new VertexPositionTexture[6] {
				new(new Vector3(0, 0, 0), new Vector2(0, 0)),
				new(new Vector3(width, 0, 0), new Vector2(1, 0)),
				new(new Vector3(width, height, 0), new Vector2(1, 1)),

				new(new Vector3(0, 0, 0), new Vector2(0, 0)),
				new(new Vector3(width, height, 0), new Vector2(1, 1)),
				new(new Vector3(0, height, 0), new Vector2(0, 1)),
			};

		engine.Device.SamplerStates[0] = SamplerState.LinearClamp;

		engine.Device.DrawUserPrimitives(PrimitiveType.TriangleList,
			vertices, 0, 2, VertexPositionTexture.VertexDeclaration);

		// Drawing returns to the back buffer.
		engine.Device.SetRenderTarget(null);
	}

	static void GetGameFrame(GameEngine engine) {
		if (engine.Main_scene is GameScene _scene)
		{
			// The map render into frame runs under a lock on the device.
			lock (engine.Device)
			{
				_scene.Map.Render(engine, _scene.main_camera, _scene.Batch.Layers[0], _scene, frame);
			}
		}
	}

	static void GetVersion(GameEngine engine) {
		// The version label sits bottom-right, fades in to half opacity, and gets a safe-mode
		// prefix and the positive color when mods run in safe mode.
		var _version = LabelPresets.GetDefault(Main.Version_game.ToString(), engine);

		_version.horizontal_alignment = HorizontalAlignment.Right;
		_version.vertical_alignment = VerticalAlignment.Bottom;
		_version.Margin_local = new FloatSpace(MainData.Margin_content);

		_version.Opacity = 0;
		_version.Zoom_local = Main.Settings.ui_zoom;

		main_control.Transfer(_version);

		if (ModsManager.safe_mode) {
			_version.Text = Localization.GetMods("safe_mode") + " " + _version.Text;
			_version.Color = LabelPresets.Color_positive;
		}

		_version.SetAnimation(AnimationPresets.Opacity(0.5f, 0.2f));
		_version.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
	}
}
