/*
 * Drives a set of timelines on one control from a shared progress counter. Run adds speed times
 * frame time to progress, wraps progress by the longest timeline when looping, reads each
 * timeline's starting value from the control once, and then updates every timeline. Finish and
 * BlendWithLastAnimation settle the timelines when an animation ends or is replaced. Add merges
 * the timeline arrays of two animations.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.UI.Control;
using PriraVio.Utility;
using System;

namespace JALVOTRO.UI
{
    public class Animation
    {
        public float speed = 0;
        public float progress = 0;
        public bool loop = false;

        Timeline[] keyframes = null;
        /// <summary>
        /// Starting values read from the control, one per timeline at the same index; they are read
        /// again whenever their count stops matching keyframes, as after Add.
        /// </summary>
        object[] first_keys = null;
        public Timeline[] Keyframes => keyframes;

        public Animation()
        {
            SetSpeedInSeconds(1);
        }

        /// <summary>
        /// True only when progress has reached the length of every timeline, so the longest
        /// timeline decides.
        /// </summary>
        public bool Finished()
        {
            for (int i = 0; i < keyframes.Length; i++)
            {
                if (progress < keyframes[i].Length_in_seconds)
                {
                    return false;
                }
            }
            return true;
        }
        public void SetSpeedInSeconds(float seconds)
        {
            speed = seconds;
        }
        /// <summary>
        /// Pushes progress back to delay the start: with speed 1 and 0.5 seconds, progress becomes
        /// -0.5, so Run calls totalling half a second pass before it reaches 0.
        /// </summary>
        public void SetOffsetInSeconds(float seconds)
        {
            progress -= seconds * speed;
        }

        /// <summary>
        /// The copy shares this keyframes array but has its own progress, speed 1, no loop and its
        /// own starting values, so it can run on another control.
        /// </summary>
        public Animation GetLinkedCopy()
        {
            return new Animation() { keyframes = keyframes };
        }

        public void SetKeyframes(Timeline keyframe)
        {
            keyframes = [keyframe];
        }

        public void SetKeyframes(Timeline[] keyframes)
        {
            this.keyframes = keyframes;
        }

        /// <summary>
        /// When this animation has no timelines, it adopts the other's array by reference instead
        /// of copying it; otherwise a new array holds this animation's timelines followed by the
        /// other's.
        /// </summary>
        public void Add(Animation animation)
        {
            if (animation.keyframes is null)
            {
                return;
            }
            if (keyframes is null)
            {
                keyframes = animation.keyframes;
                return;
            }
            Timeline[] new_keyfames = new Timeline[keyframes.Length + animation.keyframes.Length];
            keyframes.CopyTo(new_keyfames, 0);
            animation.keyframes.CopyTo(new_keyfames, keyframes.Length);
            keyframes = new_keyfames;
        }

        internal virtual void Run(IControl control, float frame_time)
        {
            if (keyframes is null)
            {
                return;
            }
            progress += speed * frame_time;
            if (loop && Finished())
            {
                // With timelines of 1 and 2 seconds and progress at 2.1, this wraps progress to
                // 0.1 rather than 0, which keeps the overshoot.
                progress -= GetMaxProgress();
            }
            if (first_keys is null || first_keys.Length != keyframes.Length)
            {
                GetFirstKeys(control);
            }
            for (int i = 0; i < keyframes.Length; i++)
            {
                keyframes[i].Update(control, progress, first_keys[i]);
            }
        }

        internal void GetFirstKeys(IControl control)
        {
            if (keyframes is null)
            {
                return;
            }
            if (first_keys is null || first_keys.Length != keyframes.Length)
            {
                first_keys = new object[keyframes.Length];
            }
            for (int i = 0; i < first_keys.Length; i++)
            {
                first_keys[i] = keyframes[i].GetFirstKey(control);
            }
        }

        internal virtual void Finish(IControl control, Animation new_animation = null)
        {
            if (keyframes is null)
            {
                return;
            }
            if (new_animation is not null)
            {
                for (int i = 0; i < keyframes.Length; i++)
                {
                    keyframes[i].FinishIfDifferent(control, new_animation.keyframes);
                }
                return;
            }
            for (int i = 0; i < keyframes.Length; i++)
            {
                keyframes[i].Finish(control);
            }
        }

        /// <summary>
        /// Called on the incoming animation with the outgoing one, which then finishes its own
        /// timelines against this one's.
        /// </summary>
        internal virtual void BlendWithLastAnimation(IControl control, Animation animation)
        {
            if (animation.keyframes is null)
            {
                return;
            }
            animation.Finish(control, this);
        }

        private float GetMaxProgress()
        {
            float max = keyframes[0].Length_in_seconds;
            for (int i = 1; i < keyframes.Length; i++)
            {
                max = max > keyframes[i].Length_in_seconds ? max : keyframes[i].Length_in_seconds;
            }
            return max;
        }
    }
}
