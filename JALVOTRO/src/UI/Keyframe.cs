/*
 * Pairs a target value with an easing curve that maps 0..1 progress to a blend fraction,
 * defaulting to EaseOut. It also offers preset curves and a Damp builder for a springy curve.
 */
using PriraVio.Utility;
using System;

namespace JALVOTRO.UI
{
    public struct Keyframe
    {
        public object obj;
        public float second = 0;
        public Func<float, float> Curve;


        public Keyframe(object obj, Func<float, float> curve = null)
        {
            this.obj = obj;
            if (curve is null)
            {
                Curve = EaseOut;
                return;
            }
            Curve = curve;
        }

        /// <summary>
        /// Simulates a damped spring toward 1 and records each position until a step falls to 0.01
        /// or below. With the defaults, the positions begin 0, 2, 0.2.
        /// </summary>
        public static Func<float, float> Damp(float strength = 2, float damp = 0.1f)
        {
            GrowArray<float> steps = new GrowArray<float>(8);
            float step = strength;
            float pos = 0;
            steps.Add(pos);
            while (Math.Abs(step) > 0.01f)
            {
                pos += step;
                steps.Add(pos);
                step = step * damp + (1 - pos) * strength;
            }
            float[] _steps = steps.ToArray();
            return (val) =>
            {
                // The input is scaled to the sample count and the two neighbouring samples are
                // blended. With 10 samples, 0.25 lands halfway between samples 2 and 3, and any
                // input that reaches the last sample returns 1.
                int index = (int)(val * _steps.Length);
                if (index >= _steps.Length - 1)
                {
                    return 1;
                }
                float i = val * _steps.Length - index;
                return _steps[index] * (1f - i) + _steps[index + 1] * i;
            };
        }

        #region Presets
        public readonly static Func<float, float> Linear = (val) => val;
        public readonly static Func<float, float> EaseOut = (val) => (val * (2 - val));
        public readonly static Func<float, float> EaseOutCubic = (val) => 1 - (float)Math.Pow((1 - val), 3);
        public readonly static Func<float, float> EaseIn = (val) => val * val;
        public readonly static Func<float, float> EaseInCubic = (val) => val * val * val;
        public readonly static Func<float, float> EaseInOut = (val) => val * val * (3 - 2 * val);
        public readonly static Func<float, float> EaseInOutCubic = (val) => (val < 0.5f) ? 4 * val * val * val : 1 - (float)Math.Pow(-2 * val + 2, 3) / 2;
        /// <summary>
        /// Rises above 1 before settling: 0.8 gives 0.8*(2-0.64) = 1.088, and 1 gives exactly 1.
        /// </summary>
        public readonly static Func<float, float> Overshoot = (val) => val * (2 - val * val);
        #endregion
    }
}
