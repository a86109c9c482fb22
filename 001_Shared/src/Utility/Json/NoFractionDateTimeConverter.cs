using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public class NoFractionDateTimeConverter : JsonConverter<DateTime> {
    public override DateTime Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) {
        if (typeToConvert != typeof(DateTime)) {
            throw new FormatException();
        }

        // Accepts ISO 8601 dates, such as the round-trip 'O' format or the millisecond form that
        // Write emits. Any other string throws FormatException.
        if (reader.TryGetDateTime(out DateTime value)) {
            return value;
        }

        throw new FormatException();
    }

    public override void Write(
	    Utf8JsonWriter writer,
	    DateTime value,
	    JsonSerializerOptions options) {
	    // A local time is converted to UTC; an unspecified one is taken as UTC time
	    value = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
	    var span = new byte[28];
	    if (!Utf8Formatter.TryFormat(value, span, out int bytesWritten, new StandardFormat('O'))) {
		    throw new FormatException();
	    }
	    var spanFractionless = new byte[24];
	    // The first 23 bytes run through the first three fractional digits. The final byte, 'Z',
	    // is appended, so the output has 24 bytes at millisecond precision.
	    Array.Copy(span, 0, spanFractionless, 0, 23);
	    Array.Copy(span, span.Length-1, spanFractionless, spanFractionless.Length-1, 1);
	    writer.WriteStringValue(spanFractionless);
    }
}
