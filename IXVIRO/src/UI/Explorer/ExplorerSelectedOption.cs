/*
 * Holds, unchanged after construction, one action offered for the explorer's selected items: the
 * callback that receives the explorer and its selected items, the button text, and an optional
 * icon, tooltip builder, button style and enabled test over the selection.
 */
using System;
using IXVIRO.UI;
using JALVOTRO.UI;
using JALVOTRO.UI.Control;
using PriraVio.Utility;

namespace IXVIRO.UI.Explorer
{
    public class ExplorerSelectedOption<T> where T : IExplorerItem
    {
        public Action<ExplorerUI<T>, GrowArray<T>> Selected_action { get; private set; }

        public string Text { get; private set; }

        public ISpriteUI Icon { get; private set; }

        public Action<IControl, GrowArray<T>> Tooltip { get; private set; }

        public ButtonPresets.ButtonType Button_type { get; private set; }

        public Func<GrowArray<T>, bool> Enabled { get; private set; }

        

        /// <summary>
        /// Only selected_action and text are required; the other settings default to null, except
        /// the button style, which defaults to Normal.
        /// </summary>
        public ExplorerSelectedOption(Action<ExplorerUI<T>, GrowArray<T>> selected_action, string text, ISpriteUI icon = null, Action<IControl, GrowArray<T>> tooltip = null,
        	ButtonPresets.ButtonType button_type = ButtonPresets.ButtonType.Normal, Func<GrowArray<T>, bool> enabled = null)
        {
            Selected_action = selected_action;
            Text = text;
            Icon = icon;
            Tooltip = tooltip;
            Button_type = button_type;
            Enabled = enabled;
        }
    }
}
