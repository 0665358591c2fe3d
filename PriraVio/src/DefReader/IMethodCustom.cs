/*
 * Declares a named factory that builds an IMethod from a parsed method call.
 */
namespace PriraVio.DefReader
{
    public interface IMethodCustom
    {
        string Name { get; }
        IMethod Get(MethodParser parser);
    }
}
