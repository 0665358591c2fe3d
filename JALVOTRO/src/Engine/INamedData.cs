/*
 * Contract for anything that exposes a name, shared by textures, loaded data and UI sprites.
 */
namespace JALVOTRO.Engine;

public interface INamedData
{
string Name { get; }
}
