namespace Velreza.Time;

/// <summary>How a field is indexed; numbered as the library's index kinds.</summary>
public enum TimeEventIndexKind
{
    None = 0,
    Inverted = 1,
    FullText = 2,
}
