/*
 * Contract for objects that are handed the engine through UpdateStart.
 */
namespace JALVOTRO.Engine;

public interface IUpdateStart
{
void UpdateStart(GameEngine engine);
}
