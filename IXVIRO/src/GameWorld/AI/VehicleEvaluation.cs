using IXVIRO.GameWorld.Users;

namespace IXVIRO.GameWorld.AI
{
	/// <summary>
	/// Load of a line's vehicles, as PlanEvaluateRoute reads it: the passengers carried (efficiency
	/// percent times seats) against the seats offered.
	/// </summary>
	public class VehicleEvaluation
	{
		public int samples;
		long load;
		long capacity;

		/// <summary>Average load in percent; a line with no seats counts as empty.</summary>
		public long Load => capacity <= 0 ? 0 : load / capacity;
		public bool Downgrade => samples > 0 && Load < 50;
		public bool Upgrade => samples > 0 && Load >= 90;

		public VehicleEvaluation()
		{
		}

		public VehicleEvaluation(VehicleBaseUser vehicle)
		{
			Evaluate(vehicle);
		}

		public void Evaluate(VehicleBaseUser vehicle)
		{
			samples++;
			capacity += vehicle.Passengers.Capacity;
			load += vehicle.Efficiency.GetBestOfTwo() * vehicle.Passengers.Capacity;
		}

		/// <summary>
		/// Takes a sold vehicle's seats away. Its riders stay on the line, so the load is kept; the
		/// caller counts the sample down itself.
		/// </summary>
		public void Remove(VehicleEvaluation evaluation)
		{
			capacity -= evaluation.capacity;
		}
	}
}
