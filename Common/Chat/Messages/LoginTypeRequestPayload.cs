/*
 * Carries a login type together with group settings, all as strings: duration, countdown, credit
 * goal, description, minimum pledge and group_pretend.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    public class LoginTypeRequestPayload
    {
        [JsonProperty(PropertyName = "login_type")]
        public string LoginType { get; set; }
        [JsonProperty(PropertyName = "group_duration")]
        public string GroupDuration { get; set; }
        [JsonProperty(PropertyName = "group_countdown")]
        public string GroupCountdown { get; set; }
        /// <summary>
        /// group_credit_goal is the same key RoomStateRequestPayload uses, so both types read the
        /// same JSON field name.
        /// </summary>
        [JsonProperty(PropertyName = "group_credit_goal")]
        public string GroupCreditGoal { get; set; }
        [JsonProperty(PropertyName = "group_description")]
        public string GroupDescription { get; set; }
        [JsonProperty(PropertyName = "group_min_pledge")]
        public string GroupMinPledge { get; set; }
        [JsonProperty(PropertyName = "group_pretend")]
        public string GroupPretend { get; set; }

    }
}
