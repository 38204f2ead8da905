/*
 * Converts DateOnly for System.Text.Json: reading parses a date-time token and drops its time
 * part, and writing emits the round-trip "O" format, which for DateOnly is yyyy-MM-dd.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace zalvimex.eid.reader.Models
{
    public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)=>
            DateOnly.FromDateTime(reader.GetDateTime());

        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        {
            var isoDate = value.ToString("O");
            writer.WriteStringValue(isoDate);
        }
    }
}
