/*
 * Carries a chat link message as four strings, which Json.NET maps to and from the snake_case keys
 * named in each attribute.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
	public class ChatServerLinkRequestPayload
	{
		[JsonProperty(PropertyName = "message_color")]
		public string MessageColor { get; set; }

		[JsonProperty(PropertyName = "link_description")]
		public string LinkDescription { get; set; }

		[JsonProperty(PropertyName = "link_url")]
		public string LinkUrl { get; set; }

		[JsonProperty(PropertyName = "nickname")]
		public string Nickname { get; set; }
	}
}
