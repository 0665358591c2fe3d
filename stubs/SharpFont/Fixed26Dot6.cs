// Replacement for SharpFont (not served): Fixed26Dot6, FreeType's 26.6 fixed-point number (a value times 64).
namespace SharpFont;

public readonly struct Fixed26Dot6
{
    public long Value { get; }

    private Fixed26Dot6(long value)
    {
        Value = value;
    }

    public static Fixed26Dot6 FromRawValue(long value) => new Fixed26Dot6(value);

    public static explicit operator Fixed26Dot6(int value) => new Fixed26Dot6((long)value << 6);

    public static explicit operator Fixed26Dot6(float value) => new Fixed26Dot6((long)Math.Round(value * 64.0));

    public static explicit operator float(Fixed26Dot6 value) => value.Value / 64f;
}
