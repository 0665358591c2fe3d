/*
 * Wraps an Action in a struct. The + and - operators change a copy and return it, so handlers
 * stick only when the result is assigned back, as in x += handler.
 */
using System;

namespace JALVOTRO.UI
{
    public struct ControlEvent
    {
        event Action OnEvent;

        public void Clear()
        {
            OnEvent = null;
        }
        public void Invoke()
        {
            OnEvent?.Invoke();
        }

        public static ControlEvent operator +(ControlEvent a, Action b)
        {
            a.OnEvent += b;
            return a;
        }
        public static ControlEvent operator -(ControlEvent a, Action b)
        {
            a.OnEvent -= b;
            return a;
        }
    }
}
