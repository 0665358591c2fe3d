/*
 * Turns direction, select and back inputs into focus moves across linked UI controls, sharing the
 * current control with the mouse object. The static Func<bool> delegates supply each input and are
 * handed to UINavigationKey instances when a UINavigation is built, so they must be assigned
 * beforehand. Each frame, Update advances every key's repeat timer and settles which control is
 * current: the mouse-hovered control if it has links, then the stored one, then the highest-weight
 * registered control. It then either presses that control or follows its NavigationLinks in the
 * direction of the first key that fires.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using System;

namespace JALVOTRO.UI
{
    public class UINavigation
    {
        /// <summary>
        /// Each delegate is read once, in the constructor, so reassigning it later does not reach
        /// existing instances; a null delegate leaves its key permanently unpressed.
        /// </summary>
        public static Func<bool> Select;
        public static Func<bool> Back;
        public static Func<bool> Left;
        public static Func<bool> Right;
        public static Func<bool> Top;
        public static Func<bool> Bottom;
        public static Func<bool> Last;
        public static Func<bool> Next;

        private UINavigationKey select;
        private UINavigationKey back;
        private UINavigationKey left;
        private UINavigationKey right;
        private UINavigationKey top;
        private UINavigationKey bottom;
        private UINavigationKey last;
        private UINavigationKey next;

        /// <summary>
        /// The control navigation treats as focused. It is cleared when its Ui is gone or it is
        /// closing, and refilled from the mouse or from FindBestControl.
        /// </summary>
        public IControl Last_control { get; private set; }
        /// <summary>
        /// True while Update follows links, and otherwise only as set by ForceUseNavigation, so
        /// anything reading it during that step sees a key-driven move rather than a mouse one.
        /// </summary>
        public bool Used_navigation { get; private set; }

        /// <summary>
        /// These read the state left by the last GetDeltas pass, so they reflect the current frame
        /// only after Update has run.
        /// </summary>
        public bool Select_pressed => select.Pressed();
        public bool Left_pressed => left.Pressed();
        public bool Right_pressed => right.Pressed();
        public bool Top_pressed => top.Pressed();
        public bool Bottom_pressed => bottom.Pressed();
        public bool Last_pressed => last.Pressed();
        public bool Next_pressed => next.Pressed();
        public bool Back_pressed => back.Pressed();

        private Mouse mouse;
        /// <summary>
        /// Candidates for FindBestControl; every entry must have non-null Links, because their
        /// weight is read without a check.
        /// </summary>
        private GrowArray<IControl> controls;
        public bool enabled;

        public UINavigation(Mouse mouse)
        {
            enabled = true;
            this.mouse = mouse;

            controls = new GrowArray<IControl>(8);

            select = new UINavigationKey(Select);
            back = new UINavigationKey(Back);

            left = new UINavigationKey(Left);
            right = new UINavigationKey(Right);
            top = new UINavigationKey(Top);
            bottom = new UINavigationKey(Bottom);
            last = new UINavigationKey(Last);
            next = new UINavigationKey(Next);
        }

        internal void AddControlLinks(IControl control)
        {
            controls.Add(control);
        }

        internal void RemoveControlLinks(IControl control)
        {
            controls.Remove(control);
        }

        /// <summary>
        /// Updates this objects last control if the parameter is not null
        /// </summary>
        /// <param name="control"></param>
        public void UpdateControl(IControl control)
        {
            mouse.UpdateControl(control, false);
            if (control != null) Last_control = control;
        }

        public void Update(float delta, UIHandler handler)
        {
            // A negative delta makes every key drop to its released state and zero its timer, so
            // nothing fires while disabled.
            if (enabled == false) delta = -1;
            GetDeltas(delta);
            // Set the last control only the mouse has updated it
            if (mouse.Control != null && mouse.Control.Links != null)
                Last_control = mouse.Control;
            else if (Last_control == null 
                && FindBestControl() == false) return;
            // Reached only with a non-null Last_control. A control whose Ui is gone or that is
            // closing is dropped, and the frame does nothing more.
            if (Last_control.Ui == null || Last_control.closing)
            {
                Last_control = null;
                return;
            }
            // press button if the mouse is above it
            else if (select != null && select.Pressed() && mouse.Control == Last_control)
            {
                // Select presses the control only when the mouse is also over it; otherwise the
                // frame falls through to link navigation.
                Last_control.MousePress(mouse);
                // Puts select and the direction keys into the waiting state with a zero timer, so
                // a key still held after the press must be held another 0.4 s before it repeats.
                ResetDeltas();
                handler.last_mouse = false;
            }
            // use the link to change the control the mouse hovers over
            else
            {
                // The flag brackets only the link step, so a true value set earlier by
                // ForceUseNavigation is overwritten to false here.
                Used_navigation = true;
                // only update if there is any links specified
                if (Last_control.Links != null) Update(Last_control.Links);
                Used_navigation = false;
            }
        }

        /// <summary>
        /// Force use navigation if this is true
        /// This is useful if the next control is witout a link, normally breaking the logic, with this we can force the graphics to stay 
        /// </summary>
        /// <param name="value"></param>
        public void ForceUseNavigation(bool value)
        {
            Used_navigation = value;
        }

        /// <summary>
        /// Find by weight property
        /// </summary>
        public bool FindBestControl()
        {
            // Strict greater-than keeps the first of equal weights. With no registered controls,
            // or only closing ones, best stays -1, Last_control is left unchanged and false is
            // returned.
            var w = float.MinValue;
            var best = -1;
            for (int i = 0; i < controls.Count; i++)
            {
                if (controls[i].Links.weight > w && !controls[i].closing)
                {
                    w = controls[i].Links.weight;
                    best = i;
                }
            }
            if (best == -1) return false;
            Last_control = controls[best];
            return true;
        }

        private void ResetDeltas()
        {
            select?.Reset();
            left?.Reset();
            right?.Reset();
            top?.Reset();
            bottom?.Reset();
            last?.Reset();
            next?.Reset();
        }

        private void GetDeltas(float delta)
        {
            select?.Update(delta);
            back?.Update(delta);
            left?.Update(delta);
            right?.Update(delta);
            top?.Update(delta);
            bottom?.Update(delta);
            last?.Update(delta);
            next?.Update(delta);
        }
        
        /// <summary>
        /// Only the first firing key is handled each frame, in the order left, right, top, bottom,
        /// last, next. If the mouse has moved focus elsewhere, that press just returns the mouse to
        /// Last_control instead of moving; a missing link target leaves everything unchanged.
        /// </summary>
        private void Update(NavigationLinks links)
        {
            if (left != null && left.Pressed())
            {
                if (mouse.Control != Last_control)
                {
                    mouse.UpdateControl(Last_control, false);
                    return;
                }
                var left = GetLeftControl(links);
                if (left != null)
                {
                    UpdateControl(left);
                    return;
                }
            }
            else if (right != null && right.Pressed())
            {
                if (mouse.Control != Last_control)
                {
                    mouse.UpdateControl(Last_control, false);
                    return;
                }
                var right = GetRightControl(links);
                if (right != null)
                {
                    UpdateControl(right);
                    return;
                }
            }
            else if (top != null && top.Pressed())
            {
                if (mouse.Control != Last_control)
                {
                    mouse.UpdateControl(Last_control, false);
                    return;
                }
                IControl top = GetTopControl(links);
                if (top != null)
                {
                    UpdateControl(top);
                    return;
                }
            }
            else if (bottom != null && bottom.Pressed())
            {
                if (mouse.Control != Last_control)
                {
                    mouse.UpdateControl(Last_control, false);
                    return;
                }
                IControl bottom = GetBottomControl(links);
                if (bottom != null)
                {
                    UpdateControl(bottom);
                    return;
                }
            }
            else if (last != null && last.Pressed())
            {
                if (mouse.Control != Last_control)
                {
                    mouse.UpdateControl(Last_control, false);
                    return;
                }
                IControl last = GetLastControl(links);
                if (last != null)
                {
                    UpdateControl(last);
                    return;
                }
            }
            else if (next != null && next.Pressed())
            {
                if (mouse.Control != Last_control)
                {
                    mouse.UpdateControl(Last_control, false);
                    return;
                }
                IControl next = GetNextControl(links);
                if (next != null)
                {
                    UpdateControl(next);
                    return;
                }
            }
        }

        /// <summary>
        /// Follows the link in one direction, skipping targets that are not mouse visible by
        /// continuing the same direction from them. Example: Left points to hidden B, whose Left is
        /// C, so C is returned. A chain that ends, or comes back to Last_control, yields null.
        /// </summary>
        private IControl GetLeftControl(NavigationLinks links)
        {
            if (links == null || links.Left == null || links.Left == Last_control) return null;
            if (links.Left?.Mouse_visible == false) return GetLeftControl(links.Left.Links);
            return links.Left;
        }

        /// <summary>
        /// Same walk as GetLeftControl, along Right links; the remaining methods do the same for
        /// their own link.
        /// </summary>
        private IControl GetRightControl(NavigationLinks links)
        {
            if (links == null || links.Right == null || links.Right == Last_control) return null;
            if (links.Right?.Mouse_visible == false) return GetRightControl(links.Right.Links);
            return links.Right;
        }
        
        private IControl GetTopControl(NavigationLinks links)
        {
            if (links == null || links.Top == null || links.Top == Last_control) return null;
            if (links.Top?.Mouse_visible == false) return GetTopControl(links.Top.Links);
            return links.Top;
        }

        private IControl GetBottomControl(NavigationLinks links)
        {
            if (links == null || links.Bottom == null || links.Bottom == Last_control) return null;
            if (links.Bottom?.Mouse_visible == false) return GetBottomControl(links.Bottom.Links);
            return links.Bottom;
        }

        private IControl GetLastControl(NavigationLinks links)
        {
            if (links == null || links.Last == null || links.Last == Last_control) return null;
            if (links.Last?.Mouse_visible == false) return GetLastControl(links.Last.Links);
            return links.Last;
        }
        private IControl GetNextControl(NavigationLinks links)
        {
            if (links == null || links.Next == null || links.Next == Last_control) return null;
            if (links.Next?.Mouse_visible == false) return GetNextControl(links.Next.Links);
            return links.Next;
        }
    }

    /// <summary>
    /// Turns a held input into key-repeat pulses. Pressed is true on the first frame down, again
    /// once the key has been held 0.4 s, and after that each time the timer climbs back to 0.4
    /// after losing 0.05.
    /// </summary>
    public class UINavigationKey
    {
        public float Delta { get; private set; }
        private Func<bool> pressed;
        private byte state; // 0 = released, 1 = ready, 2 = waiting

        public UINavigationKey(Func<bool> pressed)
        {
            this.pressed = pressed;
        }

        public void Update(float delta)
        {
            // Must run once per frame before Pressed is read. A released input, a null delegate or
            // a negative delta clears both state and timer.
            if (pressed != null && pressed() && delta >= 0)
            {
                Delta += delta;
                if (state == 0)
                {
                    state = 1;
                    return;
                }
                else if (Delta < 0.4f)
                {
                    state = 2;
                    return;
                }

                // Trace at 60 frames per second: Delta reaches 0.4 after about 24 held frames,
                // fires, drops to 0.35 and then fires roughly every third frame. With frames
                // longer than 0.05 s it fires every frame, since Delta keeps growing.
                state = 1;
                Delta -= 0.05f;
            }
            else
            {
                state = 0;
                Delta = 0;
            }
        }

        public bool Pressed()
        {
            return state == 1;
        }

        public void Reset()
        {
            // A still-held key stays silent until its timer reaches 0.4 again; a released key
            // returns to state 0 on the next Update.
            state = 2;
            Delta = 0;
        }
    }
}
