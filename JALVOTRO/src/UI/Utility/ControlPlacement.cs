/*
 * Positions a control relative to the mouse or to a parent control, and keeps it inside given
 * screen bounds. Each parent placement first refreshes the control's size with TryUpdateSize. It
 * then builds a target point from the parent's global rectangle, the control's size and its
 * margins, and writes it to Location_local. For controls without absolute positioning it divides
 * by Zoom, turning the global point into a local one. MoveAutoControl picks the left or right
 * variant from the parent's position, and ClampToScreen can run after any placement to pull the
 * control back on screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.UI.Control;

namespace JALVOTRO.UI.Utility
{
    public static class ControlPlacement
    {
        #region Mouse
        /// <summary>
        /// The control's left edge sits at the pointer and it is centered on the pointer
        /// vertically; no margin or zoom adjustment is applied.
        /// </summary>
        public static void MoveToMouseRight(Mouse mouse, IControl control)
        {
            control.TryUpdateSize();
            var vec = mouse.Position.ToVector2();
            vec.Y -= control.Size.Y / 2;
            control.Location_local = vec;
        }

        public static void MoveToMouseLeft(Mouse mouse, IControl control)
        {
            control.TryUpdateSize();
            var vec = mouse.Position.ToVector2();
            // Shifting by the full width puts the control's right edge at the pointer instead.
            vec.X -= control.Size.X;
            vec.Y -= control.Size.Y / 2;
            control.Location_local = vec;
        }
        #endregion Mouse

        #region Tooltip
        public static void MoveLeftBellowControl(IControl parent, IControl control)
        {
            control.TryUpdateSize();
            var rec = parent.GetRectangleGlobal();
            // The control's right edge, with its right margin as a gap, lines up with the parent's
            // left edge, and its top with the parent's bottom; the left and top margins are then
            // added as offsets.
            var v = new Vector2(rec.global.x - control.Size.X - control.Margin.right, rec.global.y + rec.global.height);
            v.X += control.Margin.left;
            v.Y += control.Margin.top;
            control.Location_local = v;
            // Example: a global point of (200, 100) at Zoom 2 becomes a local position of (100,
            // 50).
            if (control.Absolute_position == false) control.Location_local /= control.Zoom;
        }

        public static void MoveLeftMiddleControl(IControl parent, IControl control)
        {
            control.TryUpdateSize();
            var rec = parent.GetRectangleGlobal();
            var v = new Vector2(rec.global.x - control.Size.X - control.Margin.right, rec.global.y + rec.global.height / 2);
            // Subtracting half the height centers the control on the parent's vertical middle.
            v.Y -= control.Size.Y / 2;
            v.X += control.Margin.left;
            v.Y += control.Margin.top;
            control.Location_local = v;
            if (control.Absolute_position == false) control.Location_local /= control.Zoom;
        }

        /// <summary>
        /// Tries to move the control to a location to fit the parent in the screen comfortably
        /// </summary>
        public static void MoveAutoControl(IControl parent, IControl control)
        {
            // Without a Ui there is no area width to compare against, so nothing is moved.
            if (control.Ui == null) return;
            ContentRectangle rec = parent.GetRectangleGlobal();
            // Compares the parent's horizontal center with the middle of the UI's control area. A
            // parent at x 1500 with width 100, in an area 1920 wide, has its center at 1550, which
            // is past 960, so the control goes to its left.
            if (rec.global.x + rec.global.width / 2 > control.Ui.controls.Size.X / 2f)
                MoveLeftControl(parent, control);
            else
                MoveRightControl(parent, control);
        }

        public static void MoveLeftControl(IControl parent, IControl control)
        {
            control.TryUpdateSize();
            var rec = parent.GetRectangleGlobal();
            // Top edges align, and the control ends just left of the parent.
            var v = new Vector2(rec.global.x - control.Size.X - control.Margin.right, rec.global.y);
            v.X += control.Margin.left;
            v.Y += control.Margin.top;
            control.Location_local = v;
            if (control.Absolute_position == false) control.Location_local /= control.Zoom;
        }

        public static void MoveRightBellowControl(IControl parent, IControl control)
        {
            control.TryUpdateSize();
            var rec = parent.GetRectangleGlobal();
            // The control's left edge starts past the parent's right edge, and its top at the
            // parent's bottom, both shifted by the margins.
            var v = new Vector2(rec.global.x + rec.global.width + control.Margin.left, rec.global.y + rec.global.height);
            v.X += control.Margin.left;
            v.Y += control.Margin.top;
            control.Location_local = v;
            if (control.Absolute_position == false) control.Location_local /= control.Zoom;

        }

        public static void MoveRightMiddleControl(IControl parent, IControl control)
        {
            control.TryUpdateSize();
            var rec = parent.GetRectangleGlobal();
            var v = new Vector2(rec.global.x + rec.global.width + control.Margin.left, rec.global.y + rec.global.height / 2);
            // Centers the control vertically on the parent, as MoveLeftMiddleControl does, but on
            // the parent's right side.
            v.Y -= control.Size.Y / 2;
            v.X += control.Margin.left;
            v.Y += control.Margin.top;
            control.Location_local = v;
            if (control.Absolute_position == false) control.Location_local /= control.Zoom;
        }

        public static void MoveRightControl(IControl parent, IControl control)
        {
            control.TryUpdateSize();
            var rec = parent.GetRectangleGlobal();
            var v = new Vector2(rec.global.x + rec.global.width + control.Margin.left, rec.global.y);
            v.X += control.Margin.left;
            v.Y += control.Margin.top;
            control.Location_local = v;
            if (control.Absolute_position == false) control.Location_local /= control.Zoom;
        }

        public static void MoveAboveMiddleControl(IControl parent, IControl control)
        {
            control.TryUpdateSize();
            var rec = parent.GetRectangleGlobal();
            // Starts at the parent's horizontal center, with the control's bottom above the
            // parent's top by the bottom margin; subtracting half the width then centers the
            // control horizontally.
            var v = new Vector2(rec.global.x + rec.global.width / 2, rec.global.y - control.Size.Y - control.Margin.bottom);
            v.X -= control.Size.X / 2;
            v.X += control.Margin.left;
            v.Y += control.Margin.top;
            control.Location_local = v;
            if (control.Absolute_position == false) control.Location_local /= control.Zoom;
        }

        public static void MoveBellowMiddleControl(IControl parent, IControl control)
        {
            control.TryUpdateSize();
            var rec = parent.GetRectangleGlobal();
            var v = new Vector2(rec.global.x + rec.global.width / 2, rec.global.y + rec.global.height + control.Margin.top);
            v.X -= control.Size.X / 2;
            v.X += control.Margin.left;
            v.Y += control.Margin.top;
            control.Location_local = v;
            if (control.Absolute_position == false) control.Location_local /= control.Zoom;
        }
        #endregion Tooltip

        public static void ClampToScreen(IControl control, int width, int height)
        {
            if (control == null || control.closing || control.Ui == null) return;
            control.TryUpdateSize();
            var rect = control.GetRectangleGlobal();
            Vector2 offset = Vector2.Zero;
            // Left and top overflow are checked first, so a control larger than the screen stays
            // pinned at 0 on that axis. Example: x 1900 with width 100 on a 1920-wide screen gives
            // an offset of -80.
            if (rect.global.x < 0) offset.X -= rect.global.x;
            else if (rect.global.x + rect.global.width > width) offset.X -= rect.global.x + rect.global.width - width;
            if (rect.global.y < 0) offset.Y -= rect.global.y;
            else if (rect.global.y + rect.global.height > height) offset.Y -= rect.global.y + rect.global.height - height;
            // The offset is in global pixels, so for non-absolute controls it is divided by Zoom
            // before being added to the local position.
            if (rect.absolute_position) control.Location_local += offset;
            else control.Location_local += offset / control.Zoom;
        }
    }
}
