/*
 * Declares a single float Weight value exposed by implementers.
 */
namespace PriraVio.Utility
{
    public interface IWeightSort
    {
        float Weight { get; }
    }
}
