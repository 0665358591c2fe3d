using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using JALVOTRO.Drawing;
using JALVOTRO.M3D;
using JALVOTRO.UI;

namespace JALVOTRO.Engine
{
    /// <summary>
    /// Class that should be used as a scene, contains the UI as well.
    /// </summary>
    public class Scene : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the scene is initialised
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Gets the ID of this scene.
        /// </summary>
        public int ID { get; internal set; }

        /// <summary>
        /// Gets the game engine.
        /// </summary>
        public GameEngine Engine { get; private set; }

        /// <summary>
        /// Gets the UI controller.
        /// </summary>
        public UIHandler UI { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this <see cref="Scene" /> is disposed.
		/// </summary>
		public bool Disposed => UI == null;

        /// <summary>
        /// The main camera of the scene
        /// </summary>
        public Camera3D main_camera;  

        /// <summary>
        /// The background colour
        /// </summary>
        public Color background;
        /// <summary>
        /// Controls both drawing the UI and whether it takes input.
        /// </summary>
        public bool show_ui;

        /// <summary>
        /// Called when the scene is updated by a GameTime
        /// </summary>
		public void Update(GameTime game_time)
		{
			// Nothing updates before Initialise has run or after Dispose.
			if (!Disposed && Initialized)
				InternalUpdate(game_time);
		}

        /// <summary>
        /// Called when the scene should be displayed.
        /// </summary>
        public void Draw()
        {
            if (Disposed || !Initialized)
                return;

            // The camera matrix is refreshed for the current window size before subclasses draw.
            main_camera.GetMatrix(Engine.Window_control.GSize);
            InternalDraw();
        }

        /// <summary>
        /// Called when the scene should be disposed.
        /// </summary>
		public virtual void Dispose()
        {
            // Disposed is derived from UI being null, so clearing UI below is what marks the scene
            // disposed; a second call returns early.
            if (Disposed) return;
            // ID -1 marks a scene that is no longer registered.
            ID = -1;

            UI.Dispose(); UI = null;           
        }
		
        /// <summary>
        /// Called when the scene should be initialised.
        /// </summary>
        protected virtual void InternalInitialise() { }

        /// <summary>
        /// Called when the scene should be updated.
        /// </summary>
        protected virtual void InternalUpdate(GameTime game_time) 
            => UI.Update(Engine.Mouse, game_time, show_ui && Engine.Main_scene == this);
		/// <summary>
		/// Called when the scene should be Drawn.
		/// </summary>
		protected virtual void InternalDraw() 
        {
            if (show_ui) UI.Draw();
        }

		/// <summary>
		/// Called when the scene should be updated based off a window size change.
		/// </summary>
		protected virtual void InternalSizeChange() { }

        /// <summary>
        /// Returns true if the mouse is over a UI control.
        /// </summary>
        public bool MouseOnUI()
            => (UI != null && (UI.Focused != null || UI.Mouse.Control != null)) || Engine.UI.Focused != null || Engine.UI.Mouse.Control != null;

		/// <summary>
		/// Sets the engine, camera and UI before InternalInitialise runs, so overrides can use
		/// them. Initialized is set only afterwards.
		/// </summary>
		internal void Initialise(GameEngine engine)
		{
            Engine = engine;

            main_camera = new Camera3D(Vector3.One, Vector3.Zero,
                Engine.Window_control.GSize.ToVector2());

			UI = new UIHandler(Engine.Device, Engine.Keys);
			UI.SizeChange(new(Engine.Graphics.PreferredBackBufferWidth, Engine.Graphics.PreferredBackBufferHeight));

            show_ui = true;
			InternalInitialise();
			Initialized = true;
        }

        internal void UpdateSizeChange()
        {
            if (Disposed) return;
            // The UI is resized before the subclass hook runs, so overrides see the updated
            // layout.
            UI.SizeChange(Engine.Size);
            UI.controls.TryUpdateSize();
            InternalSizeChange();
        }     
    }
}
