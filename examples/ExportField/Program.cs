using System;
using System.Linq;
using PRISAREN.Export.Elements;

// Describes one exported field with a reference to two lists and a flags enum, and prints it.
static class Program
{
    static void Main()
    {
        // ExportValueType names no members, so the field takes its default value.
        var field = new ExportField(3, "proc_type", "Process type", default(ExportValueType), "int32")
        {
            Reference = new ExportReference(new[]
            {
                new ExportReferenceTarget(3, "WEAPON_ESSENCE"),
                new ExportReferenceTarget(6, "ARMOR_ESSENCE"),
            }),
            Enum = new ExportEnum(ExportEnumKind.Flags, new[]
            {
                new ExportEnumValue(1, "No drop"),
                new ExportEnumValue(2, "No trade"),
                new ExportEnumValue(4, "No sell"),
            }),
        };

        Console.WriteLine($"field {field.Index} {field.Name} \"{field.Caption}\" type={field.Type} source={field.SourceType}");
        Console.WriteLine("  reference: " + string.Join(", ", field.Reference.Targets.Select(t => t.ListIndex + ":" + t.ListName)));
        Console.WriteLine($"  enum ({field.Enum.Kind}): " + string.Join(", ", field.Enum.Values.Select(v => v.Value + "=" + v.Caption)));
    }
}
