/*
 * Tracks one open popup for UIHandler: the control that opened the chain (Main_parent), the popup
 * itself (Control), and the entry of the popup it was opened from (Parent). At each mouse press
 * UIHandler calls GetIfIntersects on every entry. On later updates it calls Valid and closes the
 * entries that fail. A press inside a child marks all of its ancestors as hit, so the chain stays
 * open. Valid fails whenever any ancestor fails, so closing a parent makes its children fail too.
 * Close sets Control to null, which is the mark UIHandler uses to drop the entry.
 */
using JALVOTRO.UI.Control;

namespace JALVOTRO.UI
{
    internal class NestedControl
    {
        /// <summary>
        /// Seconds an invalid tooltip entry may stay open before UIHandler closes it.
        /// </summary>
        public const float Tooltip_timer = 0.1f;

        public IControl Main_parent { get; private set; }
        public IControl Control { get; private set; }
        public NestedControl Parent { get; private set; }

        /// <summary>
        /// Result of the last mouse press test. It starts true so that a new entry is not closed
        /// before any press happens.
        /// </summary>
        private bool mouse_intersects;
        public bool check_for_mouse_over;
        public IControl mouse_over_limit;
        /// <summary>
        /// has_child is set by a child's constructor and cleared by that child's Close. Only an
        /// entry without a child is closed for the pointer leaving it.
        /// </summary>
        public bool has_child, tooltip;
        public float invalid_timer;

        public NestedControl(IControl main_parent, IControl control, NestedControl parent = null, bool check_for_mouse_over = false)
        {
            Main_parent = main_parent;
            Control = control;
            if (parent != null)
            {
                Parent = parent;
                Parent.has_child = true;
            }
            mouse_intersects = true;
            this.check_for_mouse_over = check_for_mouse_over;
        }

        /// <summary>
        /// The parent is checked first, so an entry whose ancestor was closed (Control null) fails
        /// as well. The hover test runs only on the last entry of a chain; inner entries depend on
        /// the press test and on their children.
        /// </summary>
        public bool Valid(UIHandler ui)
        {
            if (Parent != null && !Parent.Valid(ui))
            {
                return false;
            }
            if(!mouse_intersects && check_for_mouse_over)
            {
                return false;
            }
            if (!has_child && check_for_mouse_over && !Intersects(ui))
            {
                return false;
            }
            return Control != null && Main_parent != null && Main_parent.Mouse_visible && Control.Ui == ui && Main_parent.Ui == ui &&
                !Control.closing && !Main_parent.closing;
        }

        public void GetIfIntersects(Mouse mouse)
        {
            mouse_intersects = Intersects(mouse.Position.X, mouse.Position.Y);
        }

        private bool Intersects(int x, int y)
        {
            // Entries are tested in list order and a parent is always added before its children,
            // so the parent's flag is already set for this press.
            if (Parent != null && Parent.mouse_intersects)
            {
                return true;
            }
            // A root entry also counts a press on its opener as inside.
            if (Parent == null && Main_parent != null)
            {
                ContentRectangle rectangle = Main_parent.GetRectangleGlobal();
                if (rectangle.CollisionRectangle.Intersects(x, y))
                {
                    return MarkIntersects();
                }
            }
            if(Control != null)
            {
                if (Control.GetRectangleGlobal().CollisionRectangle.Intersects(x, y))
                {
                    return MarkIntersects();
                }
            }
            return false;
        }

        private bool MarkIntersects()
        {
            // Propagates the hit up the whole chain, so a press inside a grandchild keeps every
            // ancestor open.
            if (Parent != null)
            {
                Parent.mouse_intersects = true;
                Parent.MarkIntersects();
            }
            return true;
        }

        /// <summary>
        /// The popup is only animated closed if it still belongs to this handler. Nulling Control
        /// makes Valid fail and lets the next prune remove the entry.
        /// </summary>
        public void Close(UIHandler ui)
        {
            if (Control != null && Control.Ui == ui)
            {
                Control.CloseWithAnimation(true);
            }
            if (Parent != null)
            {
                Parent.has_child = false;
            }
            Control = null;
        }

        /// <summary>
        /// Hover test used by Valid. The first branch applies when the mouse's control is
        /// Navigation.Last_control. The entry stays open while that control is the popup or the
        /// opener, or while its centre lies inside the popup.
        /// </summary>
        private bool Intersects(UIHandler ui)
        {
            if (Control == null)
            {
                return false;
            }
            ContentRectangle rectangle = Control.GetRectangleGlobal();
            if (ui.Mouse.Control != null && ui.Navigation.Last_control == ui.Mouse.Control)
            {
                if (ui.Mouse.Control == Control || ui.Mouse.Control == Main_parent)
                {
                    return true;
                }
                ContentRectangle mouse_control_rectangle = ui.Mouse.Control.GetRectangleGlobal();
                if (rectangle.CollisionRectangle.Intersects(mouse_control_rectangle.global.Center.X, mouse_control_rectangle.global.Center.Y))
                {
                    return true;
                }
            }
            if (Control.Mouse_visible == true)
            {
                if (rectangle.CollisionRectangle.Intersects(ui.Mouse.Position.X, ui.Mouse.Position.Y))
                {
                    return true;
                }
            }
            // A limit overrides everything below. The result is only whether the pointer is over
            // the limit control, and it is false once that control is closing or detached.
            if (mouse_over_limit != null)
            {
                if (mouse_over_limit.closing || mouse_over_limit.Ui == null)
                {
                    return false;
                }
                rectangle = mouse_over_limit.GetRectangleGlobal();
                return rectangle.CollisionRectangle.Intersects(ui.Mouse.Position.X, ui.Mouse.Position.Y);
            }
            // Without a limit, a child defers to its parent's test, so a pointer that is still
            // over an ancestor keeps the child open.
            if (Parent != null)
            {
                return Parent.Intersects(ui);
            }
            // A root entry finally stays open while the pointer is over its opener, or while the
            // centre of a mouse control equal to Navigation.Last_control is over it.
            if (Main_parent != null && !Main_parent.closing && Main_parent.Ui == ui)
            {
                rectangle = Main_parent.GetRectangleGlobal();
                if (rectangle.CollisionRectangle.Intersects(ui.Mouse.Position.X, ui.Mouse.Position.Y))
                {
                    return true;
                }
                if (ui.Mouse.Control != null && ui.Navigation.Last_control == ui.Mouse.Control)
                {
                    ContentRectangle mouse_control_rectangle = ui.Mouse.Control.GetRectangleGlobal();
                    if (rectangle.CollisionRectangle.Intersects(mouse_control_rectangle.global.Center.X, mouse_control_rectangle.global.Center.Y))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
