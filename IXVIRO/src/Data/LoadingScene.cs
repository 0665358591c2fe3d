using System;
using System.Diagnostics;
using IXVIRO.UI.MainMenu;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using JALVOTRO.UI.Utility;
using Microsoft.Xna.Framework;

namespace IXVIRO.Data
{
	/// <summary>
	/// Simple loading scene.
	/// </summary>
	public class LoadingScene : Scene
	{
		// --- Background loading ---
		private Action action = null; // Background task that needs to be done.
		/// <summary>
		/// Stays null until the fade-in of the image ends. After that it marks that the background
		/// task was queued.
		/// </summary>
		private PriraVio.Threading.ActionReference reference;

		private Stopwatch watch;

		// --- GUI ---
		private GameTexture sprite_texture;
		private GameSprite sprite;
		private Image sprite_control;

		public LoadingScene(Action action)
		{
			this.action = action;
			background = Color.Black;
		}

		protected override void InternalInitialise()
		{
			base.InternalInitialise();

			// Loading image.
			GetSpriteTexture();
			sprite_control = new Image(sprite);
			sprite_control.horizontal_alignment = HorizontalAlignment.Center;
			sprite_control.vertical_alignment = VerticalAlignment.Top;
			sprite_control.Absolute_zoom = true;
			// The image starts invisible and is faded in by the animation below.
			sprite_control.Opacity = 0f;
			UI.AddControl(sprite_control);
			AutoSizeImage();

			// Animation for image.
			Animation logo = AnimationPresets.Opacity(0, 0.5f, null);
			logo.Keyframes[0].AddKeyframe(new Keyframe(0.9f, Keyframe.EaseOut), 2);
			logo.Keyframes[0].AddKeyframe(new Keyframe(1, null), 1);
			sprite_control.SetAnimation(logo);
		}

		/// <summary>
		/// Setting up the sprite texture.
		/// </summary>
		private void GetSpriteTexture()
		{
			string[] images = GetLoadingImages();
			// The image is picked from the preferred back buffer size, not the window's current
			// size.
			int image = GetBestLoadingImage(images, Engine.Graphics.PreferredBackBufferWidth, Engine.Graphics.PreferredBackBufferHeight);

			JALVOTRO.Engine.DataSavingSection section = new JALVOTRO.Engine.DataSavingSection("", "Loading");
			section.LoadFilesOnly(Engine.Data_path);

			// If packed loading data exists, the image is read from that section by index.
			// Otherwise it is read from a loose PNG of the same name.
			if (section.Files.Count > 0)
			{
				sprite_texture = new GameTexture(Engine.Device, section, image);
			}
			else
			{
				sprite_texture = new GameTexture(Engine.Device, Main.GetDataPath() + images[image] + ".png");
			}

			sprite = new GameSprite(sprite_texture, Engine, null);
		}

		/// <summary>
		/// Automatically resizes the image based on the screen size.
		/// </summary>
		private void AutoSizeImage()
		{
			AutoSizeImage(sprite, sprite_control, Engine);
		}

		/// <summary>
		/// Automatically resizes the image based on the screen size.
		/// </summary>
		public static void AutoSizeImage(GameSprite sprite, Image sprite_control, GameEngine engine)
		{
			sprite_control.Absolute_zoom = true;
			// Despite the names, "screen" is the image's aspect ratio and "original" is the back
			// buffer's.
			float screen = (float)sprite.Width / sprite.Height;
			float original = (float)engine.Graphics.PreferredBackBufferWidth / engine.Graphics.PreferredBackBufferHeight;

			// Latitude (height).
			if (screen < original)
			{
				float y = (float)sprite.Height / sprite.Width * engine.Graphics.PreferredBackBufferWidth;
				sprite_control.Size_local = new Vector2(engine.Graphics.PreferredBackBufferWidth, (int)(y + 0.99f));
			}
			// Longitude (width).
			else
			{
				float x = (float)sprite.Width / sprite.Height * engine.Graphics.PreferredBackBufferHeight;
				sprite_control.Size_local = new Vector2((int)(x + 0.99f), engine.Graphics.PreferredBackBufferHeight);
			}
		}

		/// <summary>
		/// Returns the index of the image that matches the width and height closest.
		/// </summary>
		private static int GetBestLoadingImage(string[] images, int width, int height)
		{
			// The size is parsed from the last two "_" parts of each name, so every name must end
			// in "_width_height".
			int best = -1;
			int result = 0;
			float ratio = (float)width / height;

			for (int i = 0; i < images.Length; i++)
			{
				string[] values = images[i].Split('_');

				int x = int.Parse(values[values.Length - 2]);
				int y = int.Parse(values[values.Length - 1]);

				// Reduce to 0.
				x -= width;
				y -= height;

				// Best fit found.
				if (x == 0 && y == 0) return i;

				// Check if the aspect ratio is still within 1.
				if (x < -250 || y < -250 || Math.Abs((float)x / y - ratio) > 1) continue;

				// Widen the side that is too small.
				if (x < 0) x *= -2;
				// A side that is too small counts double against the candidate, which favours
				// images that fill the screen.
				if (y < 0) y *= -2;

				// Only update if this is a better result.
				int sum = x + y;
				if (best == -1 || sum < result)
				{
					result = sum;
					best = i;
				}
			}

			if (best >= 0) return best;

			// Get the image with the closest aspect ratio.
			float ratio_a = 16f / 9f; // 1.77
			float ratio_b = 32f / 9f; // 3.55

			if (Math.Abs(ratio - ratio_a) < Math.Abs(ratio - ratio_b))
			{
				// This depends on list order: the second-last name must be the 16:9 fallback and
				// the last one the 32:9 fallback.
				return images.Length - 2;
			}

			return images.Length - 1;
		}

		/// <summary>
		/// Gets the names of the loading images.
		/// </summary>
		public static string[] GetLoadingImages()
		{
			return new string[]
			{
				"loading_1280_800",
				"loading_1920_1080",
				"loading_2560_1080",
				"loading_2560_1440",
				"loading_3840_1440",
				"loading_3840_2160",
				"loading_5120_1440"
			};
		}

		protected override void InternalSizeChange()
		{
			base.InternalSizeChange();

			// A resize can arrive before initialisation has loaded the texture.
			if (sprite_texture == null) return;

			// Resize images.
			AutoSizeImage();
		}

		public override void Dispose()
		{
			base.Dispose();

			sprite_texture?.Dispose();
		}

		protected override void InternalUpdate(GameTime game_time)
		{
			base.InternalUpdate(game_time);

			// Start working on the task.
			if (reference == null && sprite_control.Current_animation == null)
			{
				// The task is queued only once, after the fade-in animation of the image has
				// finished.
				reference = Main.Workers.background_tasks.Add(action, true);
				watch = new Stopwatch();
				watch.Start();
			}
		}

		protected override void InternalDraw()
		{
			Engine.Device.Clear(Color.Black);
			base.InternalDraw();

			// Check if the background task was ended.
			if (reference == null || !reference.Finished || action == null) return;
			// The scene stays up for at least 3 seconds, even if the task finishes sooner.
			if (watch.Elapsed.Seconds < 3) return;
			// Clearing the action makes the check above fail from now on, so the final fade-out is
			// set up only once.
			action = null;

			// Allow the game to immediately load the menu after this scene was done.
			SetUpFinalFadeout(Engine, this);

			watch.Stop();
		}

		public static void SetUpFadeIn(GameEngine engine)
		{
			// Set up fade out control.
			Image fade_out = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
			fade_out.Mouse_visible = true;
			fade_out.Color = Color.Black;

			// Add it to the engine.
			engine.UI.AddControl(fade_out);

			// Add close animation.
			Animation close = AnimationPresets.Opacity(1f, 1f, null);
			// The overlay starts fully black, eases to 0.1 opacity and then reaches 0 at its
			// close.
			close.Keyframes[0].AddKeyframe(new Keyframe(0.1f, Keyframe.EaseOut), 2);
			close.Keyframes[0].AddKeyframe(new Keyframe(0f, null), 1f);
			fade_out.SetCloseAnimation(close);
			fade_out.CloseWithAnimation(true);
		}

		/// <summary>
		/// Sets up a last fade out to avoid short flickering scenes.
		/// </summary>
		public static void SetUpFinalFadeout(GameEngine engine, Scene scene, Action action = null)
		{
			// Set up fade out control.
			Image fade_out = new Image(ContentRectangle.Stretched, MainData.Panel_empty);
			fade_out.Mouse_visible = true;
			fade_out.Color = Color.Black;
			fade_out.Opacity = 0f;

			// Add it to the engine.
			engine.UI.AddControl(fade_out);

			// Add close animation.
			Animation close = AnimationPresets.Opacity(1f, 1f, Keyframe.EaseIn);
			fade_out.SetCloseAnimation(close);
			fade_out.CloseWithAnimation(true);
			// This runs once the overlay is fully black. The scene is deleted while nothing is
			// visible, then the next step runs and a new fade-in covers the switch.
			fade_out.OnClose += () =>
			{
				// Reset the pointer.
				PointerControl.Set(PointerControl.PointerType.Default);

				// Remove the scene.
				engine.DeleteScene(scene);
				action?.Invoke();
				SetUpFadeIn(engine);
			};
		}
	}
}
