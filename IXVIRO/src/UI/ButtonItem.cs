/*
 * Groups a button with its optional label and icon so callers can reach both the clickable control
 * and its parts; each constructor sets the parts it is given and leaves the rest null.
 */
using JALVOTRO.UI.Control;

namespace IXVIRO.UI
{
    public struct ButtonItem
    {
        public Button Control { get; private set; }

        public Label? Label { get; private set; }

        public Image? Icon { get; private set; }

        public ButtonItem(Button control, Label label, Image icon)
        {
            Control = control;
            Label = label;
            Icon = icon;
        }

        public ButtonItem(Button control, Label label)
        {
            Control = control;
            Label = label;
            Icon = null;
        }


        public ButtonItem(Button control, Image icon)
        {
            Control = control;
            Label = null;
            Icon = icon;
        }
    }
}
