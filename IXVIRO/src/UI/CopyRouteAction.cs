/*
 * A map-picking mode for copying a route: while it is active, the player selects a vehicle on the
 * map, and its cyclic flag, city list and vehicle entity are copied into the pending route
 * settings. The constructor saves the map view, switches the map to view 1, hides the regular UI
 * and shows a cancel button. Close is the single exit, whether a vehicle is picked or the player
 * cancels. It restores all of that and hands control to the new-route action with the route
 * settings.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld;
using IXVIRO.GameWorld.Users;
using JALVOTRO.Engine;
using JALVOTRO.UI.Control;
using JALVOTRO.Utility;
using PriraVio.Utility;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using JALVOTRO.UI;

namespace IXVIRO.UI
{
	public class CopyRouteAction : IOverrideAction
	{
		private GameScene scene;
		private Button button;

		/// <summary>
		/// Counts Update calls. A select press is acted on only when it is above zero, so a press
		/// during the first update is ignored.
		/// </summary>
		private int timer;
		private int view;

		private NewRouteSettings route;
		private bool finished;

		public CopyRouteAction(NewRouteSettings route, GameScene scene)
		{
			this.route = route;
			this.scene = scene;
			view = scene.Map.view;
			scene.Map.view = 1;
			scene.DisableUI();

			GetCancel();
		}

		public void Update()
		{
			if (finished) return;
			if (Hotkeys.SelectPressed(true) && !Main.BlockInput() && timer > 0)
				TrySelectAVehicle();
			timer++;
		}

		public bool Finished() => finished;

		public void Close()
		{
			// The finished flag makes Close run only once, even if both the button and a selection
			// trigger it.
			if (finished) return;
			finished = true;
			scene.Map.view = view;
			scene.SetOverrideAction(new CreateNewRouteAction(scene, null, route));
			scene.EnableUI();
			button.CloseWithAnimation(close_if_no_animation: true);
		}

		private void TrySelectAVehicle()
		{
			// Clicking anything that is not a vehicle plays the error sound and keeps the mode
			// active.
			if (scene.Selection.Hover is not VehicleBaseUser vehicle)
			{
				MainData.Sound_error.Play();
				return;
			}

			route.cyclic = vehicle.Route.Instructions.Cyclic;
			// The route's cities are replaced with the vehicle's cities, not merged into them.
			route.Cities.Clear();
			route.Cities.Add(vehicle.Route.Instructions.Cities);
			route.SetVehicleEntity(vehicle.Entity_base);

			MainData.Sound_track.Play();
			Close();
		}

		private void GetCancel()
		{
			button = ButtonPresets.TextClose(new(0f, 0f, 300f, MainData.Size_button * 2, 1f), Localization.GetGeneral("cancel"), scene.Engine).Control;
			button.horizontal_alignment = HorizontalAlignment.Center;
			button.vertical_alignment = VerticalAlignment.Bottom;
			button.Margin_local = new(MainData.Size_button);
			button.Opacity = 0f;
			button.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
			button.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
			button.OnButtonPress += Close;
			scene.UI.AddControl(button);
		}
	}
}
