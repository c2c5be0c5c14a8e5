// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
using MishimaWire;

namespace MishimaTime.Model;

/// <summary>One field of an event table.</summary>
public sealed record EventFieldSpec(string Name, MishimaWireType WireType, EventFieldIndexKind IndexKind);
