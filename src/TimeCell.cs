namespace Velreza.Time;

/// <summary>
/// One cell of an event: its wire type's name, and unless it is null the payload of that type.
/// </summary>
public sealed record TimeCell(
    string WireTypeName,
    bool IsNull,
    string? Utf8 = null,
    double? F64 = null,
    long? I64 = null,
    ulong? U64 = null,
    bool? Boolean = null);
