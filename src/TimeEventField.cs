namespace Velreza.Time;

/// <summary>
/// One field of an event table. <paramref name="WireTypeName"/> is a wire type's name (Utf8String,
/// Float64, Int64, UInt64, Boolean), matched case-insensitively; only Utf8String fields are indexed.
/// </summary>
public sealed record TimeEventField(string Name, string WireTypeName, TimeEventIndexKind IndexKind);
