/*
 * Holds patient details as a mutable record and supplies a System.Text.Json converter for the
 * ZalvimexGender enum. The converter reads gender as a name string such as "Male" but writes it as
 * the enum's numeric value.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace zalvimex.eid.reader.Models
{
    public record PatientDTO
    {
        public Guid Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public ZalvimexGender Gender { get; set; }
        public DateTime BirthDate { get; set; }
        public string? PostalCode { get; set; }
        public string? NationalId { get; set; }
        public string? primaryPhoneNumber { get; set; }
        public string? streetName { get; set; }
        public string? city { get; set; }
        public string? country { get; set; }
        public string? tags { get; set; }
        /// <summary>
        /// Stays "Dutch" unless something assigns it, which includes JSON that omits the property.
        /// </summary>
        public string? Language { get; set; } = "Dutch";
        public string? SourceInformation { get; set; }
        public AcceptConsentRequestDTO? Consents { get; set; }
    }

    public class GenderConverter : JsonConverter<ZalvimexGender>
    {
        /// <summary>
        /// Applies only to the exact ZalvimexGender type, so a nullable ZalvimexGender property is
        /// not handled by this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ZalvimexGender);
        }

        public override ZalvimexGender Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Matching is case-sensitive, so "male" and any other string, including null, become
            // Undefined.
            return reader.GetString() switch
            {
                "Male" => ZalvimexGender.Male,
                "Female" => ZalvimexGender.Female,
                _ => ZalvimexGender.Undefined
            };
        }

        public override void Write(Utf8JsonWriter writer, ZalvimexGender value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case ZalvimexGender.Male:
                    writer.WriteNumberValue((int)ZalvimexGender.Male);
                    break;

                case ZalvimexGender.Female:
                    writer.WriteNumberValue((int)ZalvimexGender.Female);
                    break;

                // Any value other than Male or Female, including a numeric value cast into the
                // enum, is written as Undefined's number.
                default:
                    writer.WriteNumberValue((int)ZalvimexGender.Undefined);
                    break;
            }
        }
    }
}
