/*
 * Kinds of token DefValueReader reports; Empty means no token was found.
 */
namespace PriraVio.DefReader
{
    public enum ReaderContentType
    {
        Empty,
        Value,
        ChildStart,
        ChildEnd,
        ChildEmpty,
        Method,
    }
}
