/*
 * Keeps an ordered list of mesh parts in an array that each Add replaces with a larger copy.
 * CombineModels reads the list by index through Count and GetModel.
 */
namespace JALVOTRO.M3D;

public class ModelObject
{
	private Model3DBase[] models;

	public int Count => models.Length;

    public ModelObject()
    {
		models = new Model3DBig[0];
    }

	public ModelObject(Model3DBase[] models)
	{
		this.models = models;
    }

	public Model3DBase GetModel(int id) => models[id];

	public void Add(Model3DBase model)
	{
		Model3DBase[] to = new Model3DBase[models.Length + 1];
		models.CopyTo(to, 0);
		to[models.Length] = model;

		models = to;
	}

	public void Add(params Model3DBase[] model)
	{
		Model3DBase[] to = new Model3DBase[models.Length + model.Length];
		models.CopyTo(to, 0);
		model.CopyTo(to, models.Length);

		models = to;
	}
}
