/*
 * Holds a Vector2 that passes each assigned value through the optional Check delegate and raises
 * OnSet only when the result differs from the stored value.
 */
using Microsoft.Xna.Framework;
using System;

namespace JALVOTRO.Utility
{
    public class Vector2Link
    {
        Vector2 vector;
        public Vector2 Vector
        {
            get => vector;
            set
            {
                if (Check != null)
                {
                    value = Check(value);
                }
                if (vector == value)
                {
                    return;
                }
                vector = value;
                OnSet?.Invoke();
            }
        }
        public Func<Vector2, Vector2> Check;
        public event Action OnSet;
    }
}
