// Stand-in for the MishimaWire package, which no registry serves: only what this project calls.
namespace MishimaWire;

/// <summary>The type of a cell on the wire.</summary>
public enum MishimaWireType
{
    Unknown = 0,
    Utf8String = 1,
    Float64 = 2,
    Int64 = 3,
    UInt64 = 4,
    Boolean = 5,
}
