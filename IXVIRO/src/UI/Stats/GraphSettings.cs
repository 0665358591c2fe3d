/*
 * Describes one chart series for ChartLine and ChartGrid: a sampler over indices 0 through steps,
 * the bounds, and the line style. A bound of -1 makes GetMin or GetMax compute it from the
 * samples.
 */
using System;

namespace IXVIRO.UI.Stats
{
    public class GraphSettings
    {
        public Func<int, long> get;

        public int steps;
        public int steps_vertical;
        public long max;
        public long min;

        public float line_thickness;
        public float gradient;

        public Action<TooltipPreset, GraphSettings, int> update_tooltip;

        /// <summary>
        /// line_thickness is taken as a long and stored as a float.
        /// </summary>
        public GraphSettings(Func<int, long> get, int steps, long max, long min = 0, long line_thickness = 2, float gradient = 2, int steps_vertical = 0)
        {
            this.get = get;
            this.steps = steps;
            this.max = max;
            this.min = min;
            this.line_thickness = line_thickness;
            this.gradient = gradient;
            this.steps_vertical = steps_vertical;
        }

        /// <summary>
        /// The scan starts at 0, so the computed minimum is never above zero. It is then widened by
        /// a fifth with integer division, so a lowest sample of -37 gives -444 / 10 = -44.
        /// </summary>
        public long GetMin()
        {
            var max = min;
            if (max == -1)
            {
                max = 0;
                for (int i = 0; i <= steps; i++)
                    max = Math.Min(max, get(i));
                max = (max * 12) / 10;
            }

            return max;
        }

        /// <summary>
        /// The scan starts from -1, then scales by 1.2 with integer division, so a largest sample
        /// of 55 gives 66.
        /// </summary>
        public long GetMax()
        {
            var max = this.max;
            if (max == -1)
            {
                if (max == -1)
                {
                    for (int i = 0; i <= steps; i++)
                        max = Math.Max(max, get(i));
                }
                max = (max * 12) / 10;
            }

            return max;
        }
    }
}
