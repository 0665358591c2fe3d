/*
 * Pairs a menu entry's display name with an action that receives a control.
 */
using JALVOTRO.UI.Control;
using System;

namespace JALVOTRO.UI.Utility
{
    public class MenuItem
    {
        public Action<IControl> action;
        public string name;

        public MenuItem(Action<IControl> action, string name)
        {
            this.action = action;
            this.name = name;
        }
    }
}
