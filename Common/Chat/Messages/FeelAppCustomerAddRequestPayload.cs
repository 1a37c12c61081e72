/*
 * Holds the fields of a customer add message as strings, which Json.NET reads and writes under the
 * lowercase keys given in the attributes.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
	public class FeelAppCustomerAddRequestPayload
	{
		[JsonProperty(PropertyName = "token")]
		public string Token { get; set; }

		[JsonProperty(PropertyName = "success")]
		public string Success { get; set; }

		/// <summary>
		/// The JSON keys read and write bind to ReadAccess and WriteAccess, so the attributes, not
		/// the property names, fix the wire format.
		/// </summary>
		[JsonProperty(PropertyName = "read")]
		public string ReadAccess { get; set; }

		[JsonProperty(PropertyName = "write")]
		public string WriteAccess { get; set; }

		[JsonProperty(PropertyName = "nickname")]
		public string NickName { get; set; }

		[JsonProperty(PropertyName = "reason")]
		public string Reason { get; set; }
	}
}
