// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime.Model;

/// <summary>How an event field is indexed.</summary>
public enum EventFieldIndexKind
{
    None = 0,
    Inverted = 1,
    FullText = 2,
}
