/*
 * Adds a size, defaulting to 1, to the road-style location and connections.
 */
using PriraVio.DefReader;

namespace IXVIRO.Data;

public class SeaAdd : RoadAdd
{
	public float Size { get; private set; }

	public SeaAdd(DefValueArray definition)
		: base(definition)
	{
		Size=definition.GetFloat("size",1f);
	}
}
