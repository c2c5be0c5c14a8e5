// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
using MishimaWire;

namespace MishimaTime.Model;

/// <summary>An event table's name and fields; the constructor rejects a schema that is not valid.</summary>
public sealed class EventTableSchema
{
    public EventTableSchema(string tableName, IReadOnlyList<EventFieldSpec> fields)
    {
        if (string.IsNullOrWhiteSpace(tableName))
        {
            throw new ArgumentException("Table name is required.", nameof(tableName));
        }

        if (fields is null || fields.Count == 0)
        {
            throw new ArgumentException("A table needs at least one field.", nameof(fields));
        }

        var names = new HashSet<string>();
        foreach (EventFieldSpec field in fields)
        {
            if (string.IsNullOrWhiteSpace(field.Name) || !names.Add(field.Name))
            {
                throw new ArgumentException($"Field name '{field.Name}' is blank or repeated.", nameof(fields));
            }

            if (field.IndexKind != EventFieldIndexKind.None && field.WireType != MishimaWireType.Utf8String)
            {
                throw new ArgumentException($"Field '{field.Name}' is indexed but not Utf8String.", nameof(fields));
            }
        }

        TableName = tableName;
        Fields = fields.ToArray();
    }

    public string TableName { get; }

    public IReadOnlyList<EventFieldSpec> Fields { get; }
}
