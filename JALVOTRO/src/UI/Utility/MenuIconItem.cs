/*
 * Extends a menu entry with an icon sprite, alongside its name and action.
 */
using JALVOTRO.UI.Control;
using System;

namespace JALVOTRO.UI.Utility
{
    public class MenuIconItem : MenuItem
    {
        public ISpriteUI icon;

        public MenuIconItem(Action<IControl> action, string name, ISpriteUI icon) : base(action, name)
        {
            this.icon = icon;
        }
    }
}
