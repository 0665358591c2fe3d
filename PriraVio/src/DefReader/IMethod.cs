/*
 * Declares a definition method: its parsed call, plus an Invoke that applies it to a sender using
 * loaded data.
 */
using PriraVio.Utility;

namespace PriraVio.DefReader
{
    public interface IMethod
    {
        MethodParser Parser { get; }
        void Invoke(DefValueArray sender, GrowArray<DefValueArray> data);
    }
}
