/*
 * Carries a token plus enabled and devices values; all three stay strings, so callers must parse
 * any numbers or flags themselves.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
	public class FeelAppCustomerStatusRequestPayload
	{
		[JsonProperty(PropertyName = "token")]
		public string Token { get; set; }

		[JsonProperty(PropertyName = "enabled")]
		public string Enabled { get; set; }

		[JsonProperty(PropertyName = "devices")]
		public string Devices { get; set; }
	}
}
