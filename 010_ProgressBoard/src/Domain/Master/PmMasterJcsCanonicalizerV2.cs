/*
 * Serializes a JsonElement into compact UTF-8 bytes with object keys sorted by ordinal comparison
 * and array order kept, so equal JSON content yields equal bytes for hashing. Write recurses
 * through objects and arrays, and Canonicalize owns the stream and writer around it. Only integer
 * numbers are accepted.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace ProgressBoard.Domain.Master;

internal static class PmMasterJcsCanonicalizerV2
{
    public static byte[] Canonicalize(JsonElement element)
    {
        using var stream = new MemoryStream();
        // The inner using block disposes the writer before ToArray so that its buffered output is
        // flushed into the stream; reading the stream inside the block could return incomplete
        // bytes.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            Write(writer, element);
        }
        return stream.ToArray();
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Ordinal order compares UTF-16 code units, so "B" sorts before "a".
                foreach (var property in element.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                return;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) Write(writer, item);
                writer.WriteEndArray();
                return;
            case JsonValueKind.String: writer.WriteStringValue(element.GetString()); return;
            case JsonValueKind.True: case JsonValueKind.False: writer.WriteBooleanValue(element.GetBoolean()); return;
            case JsonValueKind.Null: writer.WriteNullValue(); return;
            case JsonValueKind.Number:
                // A number with a fraction or exponent, such as 1.5 or 1e2, or one outside the
                // long range, throws rather than being written.
                if (!element.TryGetInt64(out var value)) throw new InvalidDataException("PM master canonical numberは整数だけです。");
                writer.WriteNumberValue(value); return;
            default: throw new InvalidDataException($"PM master canonical JSON種別が不正です: {element.ValueKind}");
        }
    }
}
