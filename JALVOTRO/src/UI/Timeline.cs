/*
 * Holds a sequence of keyframes, each added with a duration measured from the previous key. It
 * maps a time in seconds to a pair of neighbouring key values and a curved fraction, and passes
 * these to OnInterpolate. Update is called with the elapsed time, while Finish and
 * FinishIfDifferent snap straight to the last key. Offset delays every existing key and any keys
 * added later.
 */
using JALVOTRO.UI.Control;
using System;
using System.Collections.Generic;

namespace JALVOTRO.UI
{
    public class Timeline
    {
        /// <summary>
        /// Grows by doubling; only the first count slots are in use.
        /// </summary>
        private Keyframe[] keys;
        private int count;
        private float total_seconds;
        private float start_offset;
        public Action<IControl, object, object, float> OnInterpolate;
        public Func<IControl, object> GetFirstKey;

        public float Length_in_seconds => total_seconds;
        public int Keys => count;
        private Keyframe last_key => keys[count - 1];

        public Timeline()
        {
            keys = new Keyframe[1];
        }

        public void OverrideKey(int key, object obj)
        {
            keys[key].obj = obj;
        }

        public object GetKey(int key)
        {
            return keys[key].obj;
        }

        /// <summary>
        /// seconds is the key's duration after the previous key, not an absolute time. Adding 0.5
        /// and then 0.25 places keys at 0.5 and 0.75, with a length of 0.75.
        /// </summary>
        public void AddKeyframe(Keyframe keyframe_point, float seconds)
        {
            if(count == keys.Length)
            {
                Keyframe[] new_keys = new Keyframe[keys.Length * 2];
                keys.CopyTo(new_keys, 0);
                keys = new_keys;        
            }
            total_seconds += seconds;
            keyframe_point.second = total_seconds;
            keys[count++] = keyframe_point;
        }

        /// <summary>
        /// Example: with keys at 0.5 and 0.75, Offset(0.2) moves them to 0.7 and 0.95 and sets the
        /// length to 0.95. Times up to 0.2 then give the first value.
        /// </summary>
        public void Offset(float seconds)
        {
            for(int i = 0; i < count; i++)
            {
                keys[i].second += seconds;
            }
            total_seconds += seconds;
            start_offset += seconds;
        }    

        /// <summary>
        /// first_key is the value before the first keyframe; times at or before the start offset
        /// (zero unless Offset was called) apply it, and times past the end apply the last key.
        /// </summary>
        internal void Update(IControl control, float second, object first_key)
        {
            if(second <= start_offset)
            {
                OnInterpolate(control, first_key, first_key, 0);
                return;
            }
            if(second >= total_seconds)
            {
                OnInterpolate(control, last_key.obj, last_key.obj, 1.0f);
                return;
            }
            // Finds the first key at or after the given time. With keys at 0.5 and 0.75, time 0.6
            // picks i = 1, and the fraction (0.6 - 0.5) / 0.25 = 0.4 is passed through that key's
            // Curve.
            for (int i = 0; i < count; i++)
            {
                if (second <= keys[i].second)
                {
                    if (i == 0)
                    {
                        // The first segment starts at the start offset, so the fraction is time
                        // since the offset over the first key's span from it.
                        OnInterpolate(control, first_key, keys[i].obj, keys[i].Curve((second - start_offset) / (keys[i].second - start_offset)));
                    }
                    else
                    {
                        OnInterpolate(control, keys[i - 1].obj, keys[i].obj, keys[i].Curve((second - keys[i - 1].second) / (keys[i].second - keys[i - 1].second)));
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Snaps to the last key and returns true only if no timeline in keyframes ends on a value
        /// of the same runtime type. An empty timeline does nothing and returns false.
        /// </summary>
        internal bool FinishIfDifferent(IControl control, Timeline[] keyframes)
        {
            if(Keys == 0)
            {
                return false;
            }
            if(keyframes != null)
            {
                for(int i = 0; i < keyframes.Length; i++)
                {
                    if(keyframes[i].Keys > 0 && keyframes[i].last_key.obj.GetType() == last_key.obj.GetType())
                    {
                        return false;
                    }
                }
            }
            OnInterpolate(control, last_key.obj, last_key.obj, 1.0f);
            return true;
        }

        internal void Finish(IControl control)
        {
            OnInterpolate(control, last_key.obj, last_key.obj, 1.0f);
        }
    }
}
