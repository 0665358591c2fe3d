/*
 * Reads a location and a flat decimal list of connection points from a definition.
 */
using PriraVio.DefReader;
using PriraVio.Utility;

namespace IXVIRO.Data;

public class RoadAdd
{
	public DVector Location { get; private set; }

	public DVector[] Connections { get; private set; }

	public RoadAdd(DefValueArray definition)
	{
		Location=definition.GetDVector("location",DVector.Zero);
		decimal[] array=definition.GetDecimalArray("connections",new decimal[0]);
		// Values pair as x,y; for example, [1,2,3,4] gives (1,2) and (3,4).
		Connections=new DVector[array.Length/2];
		for(int i=0;i<array.Length;i += 2)
		{
			Connections[i/2]=new DVector(array[i],array[i+1]);
		}
	}
}
