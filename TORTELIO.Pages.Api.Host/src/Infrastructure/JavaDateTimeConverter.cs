/*
 * Newtonsoft converter for DateTime and DateTime?. It writes through JavaTime.ToIsoInstant and
 * reads back both tokens the reader has already parsed as dates and plain strings.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using TORTELIO.Pages.Service.Impl.Common;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Даты как в Java: ISO-8601 instant в UTC, например "2024-05-01T10:15:30.123Z".
	/// </summary>
	public sealed class JavaDateTimeConverter : JsonConverter
	{
		public override bool CanConvert (Type objectType) => objectType == typeof (DateTime) || objectType == typeof (DateTime?);

		public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value is DateTime date)
				writer.WriteValue (JavaTime.ToIsoInstant (date));
			else
				writer.WriteNull ();
		}

		public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// JSON null gives default(DateTime), the minimum value, for a non-nullable target and
			// null for a nullable one.
			if (reader.TokenType == JsonToken.Null)
				return objectType == typeof (DateTime) ? default (DateTime) : null;
			if (reader.Value is DateTime date)
				return date;
			// A string without an offset is taken as UTC, and a string with an offset is shifted
			// to UTC, so +03:00 moves the time back three hours. A string that does not parse
			// throws FormatException.
			return DateTime.Parse (Convert.ToString (reader.Value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}
	}
}
