/*
 * Pairs a token with a success value, both kept as strings under lowercase keys.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
	public class FeelAppCustomerReadRequestPayload
	{
		[JsonProperty(PropertyName = "token")]
		public string Token { get; set; }

		[JsonProperty(PropertyName = "success")]
		public string Success { get; set; }
	}
}
