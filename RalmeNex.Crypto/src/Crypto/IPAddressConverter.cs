using System;
using System.Net;

using Newtonsoft.Json;

namespace RalmeNex.Crypto
{
	public class IPAddressConverter : JsonConverter
	{
		private string _defaultIP = "127.0.0.1";

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(System.Net.IPAddress);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null) return IPAddress.Parse(_defaultIP);

			// Assumes a string token. IPAddress.Parse throws a FormatException for text that is
			// not a valid address.
			return IPAddress.Parse((string)reader.Value);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var ipAddress = value as IPAddress;
			writer.WriteValue(ipAddress != null ? ipAddress.ToString() : _defaultIP);
		}
	}
}
