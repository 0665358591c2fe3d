/*
 * Builds a tutorial popup inside a TooltipPreset and lets it step through numbered pages (tabs).
 * FillTooltip stores the tooltip and has the subclass's FillTab build the page for the current
 * tab. SetTab changes the tab, rebuilds the page and refreshes the tooltip. AddNext and AddGotIt
 * add a right-aligned button row tagged "button". When the tab is above 0, that row also gets a
 * back icon that steps one tab down. FillTooltip must run before SetTab, AddNext or AddGotIt,
 * because all three read Tooltip and its Engine.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using IXVIRO.Data;
using IXVIRO.UI;
using IXVIRO.UI.Floating;

namespace IXVIRO.GameWorld.Tutorial
{
    public abstract class BaseTutorial : ITutorialItem
	{
        private TooltipPreset _tooltip;
        /// <summary>
        /// Current page index, 0 until SetTabOnCreate or SetTab changes it.
        /// </summary>
        private byte _tab;

        public abstract string Name { get; }
        public abstract bool Finished { get; }

		protected abstract void FillTab();
		public IControl Control { get; set; }
		public TooltipPreset Tooltip { get { return _tooltip; } }
		protected byte Tab { get { return _tab; } }

		/// <summary>
		/// Entry point that hands the tooltip to this tutorial and builds the first page.
		/// </summary>
		public void FillTooltip(TooltipPreset tooltip)
		{
			_tooltip = tooltip;
			tooltip.requires_collision = false;

			// FillTab runs only after _tooltip is stored, because subclasses write into Tooltip.
			FillTab();
		}
		/// <summary>
		/// Sets the page without rebuilding it. It is usable before FillTooltip, when Tooltip is
		/// still null and SetTab would fail on UpdateContent.
		/// </summary>
		protected void SetTabOnCreate(byte tab)
		{
			_tab = tab;
		}
		/// <summary>
		/// Rebuilds the page for the new tab in the same tooltip, then asks the tooltip to update
		/// its content so the change is shown.
		/// </summary>
		protected void SetTab(byte tab)
		{
			_tab = tab;
			FillTab();
			Tooltip.UpdateContent();
		}
		public void AddNext()
		{
			var button = ButtonPresets.TextGreen(ContentRectangle.Zero, Localization.GetGeneral("next"), Tooltip.Engine);
			button.Control.horizontal_alignment = HorizontalAlignment.Right;
			button.Control.Margin_local = new FloatSpace(MainData.Margin_content);
            button.Control.Size_local = new Vector2(button.Label.GetSizeText.X + MainData.Margin_content * 2, MainData.Size_button);

			// The target tab is taken when the button is built, so a press always moves to the
			// page after the one it was created on; the byte cast wraps 255 to 0.
			byte tab = (byte)(this.Tab + 1);
			button.Control.OnButtonPress += () =>
			{
				SetTab(tab);
			};
			CityUI.AddNewAnimation(button.Control.Content as ControlCollection);

			// Past the first page the text button and a back icon share one right-aligned
			// collection. The collection width is the text button width plus four margins plus one
			// button size.
			if (Tab > 0)
			{
				float width = button.Control.Size_local.X + MainData.Margin_content * 4 + MainData.Size_button;

				var collection = new ControlCollection(new ContentRectangle(0, 0, width, MainData.Size_button));
				collection.horizontal_alignment = HorizontalAlignment.Right;
				collection.Transfer(button.Control);

                // The text button's left margin grows by one button size plus two margins, leaving
                // the room where the back icon sits.
                button.Control.Margin_local = new FloatSpace(MainData.Size_button + MainData.Margin_content * 2, MainData.Margin_content, MainData.Margin_content, MainData.Margin_content);
                button = ButtonPresets.IconGreen(ContentRectangle.Zero, MainData.Icon_left, Tooltip.Engine);
				button.Control.Margin_local = new FloatSpace(MainData.Margin_content);
                collection.Transfer(button.Control);
                button.Control.Size_local = new Vector2(MainData.Size_button);

                // Like the next target, the back target is captured now, so from tab 2 the icon
                // always returns to tab 1.
                byte back = (byte)(this.Tab - 1);
				button.Control.OnButtonPress += () =>
				{
					SetTab(back);
				};

				Tooltip.AddContent(collection, "button", true);
			}
			else
			{
				Tooltip.AddContent(button.Control, "button", true);
			}
		}
		/// <summary>
		/// Same layout as AddNext, but the button ends the tutorial: it closes the tooltip and runs
		/// the given action, which subclasses use to mark the tutorial done.
		/// </summary>
		public void AddGotIt(System.Action action)
		{
            var button = ButtonPresets.TextGreen(ContentRectangle.Zero, Localization.GetGeneral("got_it"), Tooltip.Engine);
            button.Control.horizontal_alignment = HorizontalAlignment.Right;
            button.Control.Margin_local = new FloatSpace(MainData.Margin_content);
			button.Control.Size_local = new Vector2(button.Label.GetSizeText.X + MainData.Margin_content * 2, MainData.Size_button);

			button.Control.OnButtonPress += () =>
			{
				// If Tooltip is null nothing is closed, but the action is still invoked.
				Tooltip?.Main_control.CloseWithAnimation(true);
				action.Invoke();
			};
			CityUI.AddNewAnimation(button.Control.Content as ControlCollection);

			if (Tab > 0)
			{
				float width = button.Control.Size_local.X + MainData.Margin_content * 4 + MainData.Size_button;
				// This row's height adds a margin above and below the button, while AddNext's row
				// uses the bare button size.
				int height = MainData.Size_button + MainData.Margin_content * 2;

				var collection = new ControlCollection(new ContentRectangle(0, 0, width, height));
				collection.horizontal_alignment = HorizontalAlignment.Right;
				collection.Transfer(button.Control);

				button.Control.Margin_local = new FloatSpace(MainData.Size_button + MainData.Margin_content * 2, MainData.Margin_content, MainData.Margin_content, MainData.Margin_content);
				button = ButtonPresets.IconGreen(ContentRectangle.Zero, MainData.Icon_left, Tooltip.Engine);
				button.Control.Margin_local = new FloatSpace(MainData.Margin_content);
				collection.Transfer(button.Control);
				button.Control.Size_local = new Vector2(MainData.Size_button);

				byte back = (byte)(this.Tab - 1);
				button.Control.OnButtonPress += () =>
				{
					SetTab(back);
				};

				Tooltip.AddContent(collection, "button", true);
			}
			else
			{
				Tooltip.AddContent(button.Control, "button", true);
			}
		}
		/// <summary>
		/// Closes through Control, which is assigned from outside, not through Tooltip.
		/// </summary>
		public void Close()
		{
			Control.CloseWithAnimation(true);
		}
	}
}
