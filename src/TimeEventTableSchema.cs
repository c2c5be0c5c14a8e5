namespace Velreza.Time;

/// <summary>An event table's name and its fields, in cell order.</summary>
public sealed record TimeEventTableSchema(string TableName, IReadOnlyList<TimeEventField> Fields);
