/*
 * Owns a pair of screen-sized render targets for the world map and rebuilds them when the
 * requested size changes. Target has a 16-bit depth buffer, Target_game has none and is also
 * wrapped as a DrawTexture.
 */
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.GameWorld;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld
{
	public class WorldMapTargets : IDisposable
	{
		public RenderTarget2D Target { get; private set; }
		public RenderTarget2D Target_game { get; private set; }
		public DrawTexture Texture { get; private set; }

		public bool Main { get; private set; }

		public WorldMapTargets(bool main)
		{
			this.Main = main;
		}

		public void UpdateSize(GameEngine engine, int width = 0, int height = 0)
		{
			// A width or height of 0 falls back to the back buffer size, and if the result is
			// still 0 no target is created.
			if (width == 0)
				width = engine.Graphics.PreferredBackBufferWidth;
			if (height == 0)
				height = engine.Graphics.PreferredBackBufferHeight;

			// Because && binds tighter than ||, this returns when the size is unchanged or when
			// either side is zero.
			if (Target != null && Target.Width == width && Target.Height == height || width == 0 || height == 0)
				return;

			if (Target != null)
				Target.Dispose();

			Target = new RenderTarget2D(engine.Device, width, height, false, SurfaceFormat.Color, DepthFormat.Depth16);

			if (Target_game != null)
			{
				Target_game.Dispose();
			}
			Target_game = new RenderTarget2D(engine.Device, width, height, false, SurfaceFormat.Color, DepthFormat.None);
			Texture = new DrawTexture(Target_game);
		}

		public void Dispose()
		{
			if (Target == null)
				return;

			Target.Dispose();
			Target_game.Dispose();

			Target = null;
			Target_game = null;
		}
	}
}
