/*
 * Contract for objects that are handed the engine through UpdateEnd.
 */
namespace JALVOTRO.Engine;

public interface IUpdateEnd
{
void UpdateEnd(GameEngine engine);
}
