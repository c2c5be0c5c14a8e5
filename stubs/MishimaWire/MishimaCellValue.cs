// Stand-in for the MishimaWire package, which no registry serves: only what this project calls.
namespace MishimaWire;

/// <summary>One typed cell value, or a null of a wire type.</summary>
public readonly struct MishimaCellValue
{
    private readonly object? _value;

    private MishimaCellValue(MishimaWireType wireType, object? value)
    {
        WireType = wireType;
        _value = value;
    }

    public MishimaWireType WireType { get; }

    public bool IsNull => _value is null;

    public static MishimaCellValue NullOf(MishimaWireType wireType) => new(wireType, null);

    public static MishimaCellValue Utf8String(string value) => new(MishimaWireType.Utf8String, value);

    public static MishimaCellValue Double(double value) => new(MishimaWireType.Float64, value);

    public static MishimaCellValue Int64(long value) => new(MishimaWireType.Int64, value);

    public static MishimaCellValue UInt64(ulong value) => new(MishimaWireType.UInt64, value);

    public static MishimaCellValue Boolean(bool value) => new(MishimaWireType.Boolean, value);

    /// <summary>The value of a non-null cell of this type.</summary>
    public string GetUtf8String() => (string)_value!;

    public double GetDouble() => (double)_value!;

    public long GetInt64() => (long)_value!;

    public ulong GetUInt64() => (ulong)_value!;

    public bool GetBoolean() => (bool)_value!;
}
