/*
 * Wraps a single string success field, serialized under the key success.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
	public class FeelAppCustomerEnableAllRequestPayload
	{
		[JsonProperty(PropertyName = "success")]
		public string Success { get; set; }
	}
}
