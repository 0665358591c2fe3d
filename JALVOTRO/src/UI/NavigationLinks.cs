/*
 * Holds the six neighbours a control passes focus to for directional and tab navigation. It has
 * factories for single-axis links and builders that chain every item of a collection or stack into
 * a ring.
 */
using Microsoft.Xna.Framework.Input;
using JALVOTRO.UI.Control;

namespace JALVOTRO.UI
{
    public class NavigationLinks
    {
        public float weight = 0;
        public IControl Left { get; private set; }
        public IControl Right { get; private set; }
        public IControl Top { get; private set; }
        public IControl Bottom { get; private set; }
        public IControl Last { get; private set; }
        public IControl Next { get; private set; }

        public NavigationLinks() { }
        public NavigationLinks(IControl left, IControl right, IControl top, IControl bottom, IControl last, IControl next)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
            Last = last;
            Next = next;
        }
        /// <summary>
        /// Points every direction at the same single control.
        /// </summary>
        public NavigationLinks(IControl item)
        {
            Left = item;
            Right = item;
            Top = item;
            Bottom = item;
            Last = item;
            Next = item;
        }

        public static NavigationLinks GetVertical(IControl top, IControl bottom)
        {
            NavigationLinks links = new NavigationLinks();
            links.SetVertical(top, bottom);
            return links;
        }
        /// <summary>
        /// Last and Next are set to the same controls as Top and Bottom, so tab order follows the
        /// vertical order.
        /// </summary>
        public static NavigationLinks GetVerticalTabs(IControl top, IControl bottom)
        {
            NavigationLinks links = new NavigationLinks();
            links.SetVertical(top, bottom);
            links.SetTabs(top, bottom);
            return links;
        }
        public static NavigationLinks GetHorizontal(IControl left, IControl right)
        {
            NavigationLinks links = new NavigationLinks();
            links.SetHorizontal(left, right);
            return links;
        }
        public static NavigationLinks GetHorizontalTabs(IControl left, IControl right)
        {
            NavigationLinks links = new NavigationLinks();
            links.SetHorizontal(left, right);
            links.SetTabs(left, right);
            return links;
        }
        /// <summary>
        /// Each setter replaces only its own pair of links, so calling several in turn builds the
        /// links up step by step.
        /// </summary>
        public void SetVertical(IControl top, IControl bottom)
        {
            Top = top;
            Bottom = bottom;
        }
        public void SetVerticalTabs(IControl top, IControl bottom)
        {
            Top = top;
            Bottom = bottom;
            SetTabs(top, bottom);
        }
        public void SetHorizontal(IControl left, IControl right)
        {
            Left = left;
            Right = right;
        }
        public void SetTabs(IControl last, IControl next)
        {
            Last = last;
            Next = next;
        }
        public static void CreateTopDown(ControlCollection collection)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                // Adding Count-1 before the modulo keeps the previous index non-negative. With
                // three items, item 0 gets top and last 2 and bottom and next 1, while item 2
                // wraps to bottom 0. Left and Right stay null. With one item every link points to
                // that item, and an empty collection assigns nothing.
                collection[i].Links = new NavigationLinks(null, null, collection[(i + collection.Count - 1) % collection.Count],
                                                                         collection[(i + 1) % collection.Count],
                                                                         collection[(i + collection.Count - 1) % collection.Count],
                                                                         collection[(i + 1) % collection.Count]);
            }
        }
        public static void Create(Stack stack)
        {
            // Only TopDown and DownTop stacks get links; any other direction leaves existing links
            // untouched.
            if (stack.Content_direction == Stack.Direction.TopDown)
            {
                for (int i = 0; i < stack.Count; i++)
                {
                    stack[i].Links = new NavigationLinks(null, null, stack[(i + stack.Count - 1) % stack.Count],
                                                                     stack[(i + 1) % stack.Count],
                                                                     stack[(i + stack.Count - 1) % stack.Count],
                                                                     stack[(i + 1) % stack.Count]);
                }
            }
            else if (stack.Content_direction == Stack.Direction.DownTop)
            {
                for (int i = 0; i < stack.Count; i++)
                {
                    // Mirrors the TopDown case: top and last come from the following index and
                    // bottom and next from the preceding one, both wrapping around.
                    stack[i].Links = new NavigationLinks(null, null, stack[(i + 1) % stack.Count],
                                                                     stack[(i + stack.Count - 1) % stack.Count],
                                                                     stack[(i + 1) % stack.Count],
                                                                     stack[(i + stack.Count - 1) % stack.Count]);
                }
            }
        }
    }
}
