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

        // Accepts the round-trip 'O' format only. Anything else throws FormatException.
        if (Utf8Parser.TryParse(
		    reader.ValueSpan, out DateTime value, out int bytesConsumed, 'O')) {
            return value;
        }

        throw new FormatException();
    }

    public override void Write(
	    Utf8JsonWriter writer,
	    DateTime value,
	    JsonSerializerOptions options) {
	    // Assuming value represents UTC time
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
