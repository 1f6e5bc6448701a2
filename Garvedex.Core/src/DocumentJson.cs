using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Garvedex.Core;

/// <summary>
/// The annotation document as a capture's document.json holds it, and the .shot project file.
/// Marks of a kind this build doesn't know are skipped on read, and counted.
/// </summary>
public static class DocumentJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        AllowOutOfOrderMetadataProperties = true,
        // Only what a record is made of is written; computed members such as Rgba.ContrastingText
        // or Box.Right are left out.
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    if (info.Kind != JsonTypeInfoKind.Object) return;
                    foreach (var property in info.Properties.Where(p => p.Set is null).ToList())
                        info.Properties.Remove(property);
                },
            },
        },
    };

    private static readonly HashSet<string> ShapeKinds = typeof(Shape)
        .GetCustomAttributes<JsonDerivedTypeAttribute>().Select(a => (string)a.TypeDiscriminator!).ToHashSet();

    public static byte[] Write(AnnotationDocument document)
    {
        var node = JsonSerializer.SerializeToNode(document, Options)!.AsObject();
        node["version"] = AnnotationDocument.FormatVersion;
        return JsonSerializer.SerializeToUtf8Bytes(node);
    }

    /// <summary>The document; throws FormatException on data that isn't one.</summary>
    public static AnnotationDocument Read(byte[] data) => Document(Root(data), out _);

    /// <summary>How many marks Read leaves out because their kind is unknown.</summary>
    public static int UnreadableMarks(byte[] data)
    {
        Document(Root(data), out var skipped);
        return skipped;
    }

    /// <summary>Whether the document was written by a newer format than this build's.</summary>
    public static bool IsFromNewerApp(byte[] data) => Version(Root(data)) > AnnotationDocument.FormatVersion;

    public static byte[] WriteShot(ShotProject project)
    {
        var node = new JsonObject
        {
            ["version"] = project.Version,
            ["scale"] = project.Scale,
            ["image"] = Convert.ToBase64String(project.Image),
            ["document"] = JsonSerializer.SerializeToNode(project.Document, Options),
        };
        return JsonSerializer.SerializeToUtf8Bytes(node);
    }

    /// <summary>The .shot project; throws FormatException on data that isn't one.</summary>
    public static ShotProject ReadShot(byte[] data)
    {
        var root = Root(data);
        try
        {
            var image = Convert.FromBase64String(root["image"]!.GetValue<string>());
            var scale = root["scale"]!.GetValue<double>();
            var document = root["document"] as JsonObject ?? throw new FormatException("The project has no document");
            return new ShotProject(Version(root), image, scale, Document(document, out _));
        }
        catch (Exception e) when (e is NullReferenceException or InvalidOperationException or FormatException)
        {
            throw new FormatException("Not a Garvedex project", e);
        }
    }

    private static JsonObject Root(byte[] data)
    {
        try { return JsonNode.Parse(data) as JsonObject ?? throw new FormatException("Not a JSON object"); }
        catch (JsonException e) { throw new FormatException("Not JSON", e); }
    }

    private static int Version(JsonObject root)
    {
        try { return root["version"]?.GetValue<int>() ?? 1; }
        catch (Exception e) when (e is InvalidOperationException or FormatException)
        { throw new FormatException("The version is not a number", e); }
    }

    private static AnnotationDocument Document(JsonObject root, out int skipped)
    {
        skipped = 0;
        var copy = root.DeepClone().AsObject();
        try
        {
            if (copy["annotations"] is JsonArray marks)
                foreach (var mark in marks.ToList())
                {
                    if (mark?["shape"]?["kind"] is JsonValue kind && kind.TryGetValue<string>(out var name)
                        && ShapeKinds.Contains(name)) continue;
                    marks.Remove(mark);
                    skipped++;
                }
            return copy.Deserialize<AnnotationDocument>(Options) ?? throw new FormatException("No document");
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException)
        {
            throw new FormatException("Not an annotation document", e);
        }
    }
}
