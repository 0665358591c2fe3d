/*
 * Plain field bundle for lookups; Locked holds only when size equals 16.
 */
namespace IXVIRO.GameWorld;

public struct LookupReference
{
    public bool valid;
    public int usage;
    public byte size;
    public int offset;
    public ushort x;
    public ushort y;

    public bool Locked => size == 16;
}
