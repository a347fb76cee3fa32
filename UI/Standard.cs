/*
 * Holds the default start and end days of the winter and summer semesters. DateConverter stores
 * them in JSON as day and month only.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UI
{
    public class DateConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Parsing "dd.MM." without a year gives a date in the current year, so "01.10."
            // becomes the first of October this year. A null, malformed or impossible value, such
            // as "29.02." in a non-leap year, yields DateTime.MinValue instead of throwing.
            if (DateTime.TryParseExact(reader.GetString(), Konstanten.DATUM_TAG_MONAT_DE, CultureInfo.InvariantCulture, DateTimeStyles.None, out var data))
            {
                return data;
            };
            return DateTime.MinValue;
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // Drops the year, so after a round trip the date always falls in the year it is read
            // back.
            writer.WriteStringValue(value.ToString(Konstanten.DATUM_TAG_MONAT_DE));
        }
    }

    public class Standard
    {
        [JsonConverter(typeof(DateConverter))]
        public DateTime SemesterBeginnWinter { get; set; }

        [JsonConverter(typeof(DateConverter))]
        public DateTime SemesterEndeWinter { get; set; }

        [JsonConverter(typeof(DateConverter))]
        public DateTime SemesterBeginnSommer { get; set; }

        [JsonConverter(typeof(DateConverter))]
        public DateTime SemesterEndeSommer { get; set; }

        public Standard Copy()
        {
            return new Standard()
            {
                SemesterBeginnWinter = SemesterBeginnWinter,
                SemesterEndeWinter = SemesterEndeWinter,
                SemesterBeginnSommer = SemesterBeginnSommer,
                SemesterEndeSommer = SemesterEndeSommer
            };
        }
    }
}
