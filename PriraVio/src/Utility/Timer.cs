/*
 * Accumulates progress toward goal, and ResetGoal subtracts goal so any overshoot carries over.
 * For example, goal 1 and progress 2.5 gives 2 finished times, and 0.5 is left after ResetGoal(2).
 */
namespace PriraVio.Utility
{
	public class Timer
	{
		public float progress;
		public float goal;

		public bool Finished => progress >= goal;
		public Timer(float goal = 1f)
		{
			this.goal = goal;
		}

		public void Tick(float amount) => progress += amount;
		public void ResetGoal() => progress -= goal;
		public void ResetGoal(int times) => progress -= goal * times;
		public int GetFinishedTimes() => (int)(progress / goal);
		public void Reset() => progress = 0;
	}
}
