/*
 * Snapshot of a room's state, every field a string: the current state and show category,
 * group-show progress, running stats, and the current and previous login type and group ids.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
    /// <summary>
    /// Derives from the empty GenericPayload, so it inherits no JSON keys.
    /// </summary>
    public class RoomStateRequestPayload : GenericPayload
    {
        [JsonProperty(PropertyName = "room_state")]
        public string RoomState { get; set; }
        [JsonProperty(PropertyName = "show_category")]
        public string ShowCategory { get; set; }
        [JsonProperty(PropertyName = "group_countdown_remaining")]
        public string GroupCountdownRemaining { get; set; }
        [JsonProperty(PropertyName = "group_show_remaining")]
        public string GroupShowRemaining { get; set; }
        /// <summary>
        /// group_reached_goal is text, so readers compare or parse it themselves.
        /// </summary>
        [JsonProperty(PropertyName = "group_reached_goal")]
        public string GroupReachedGoal { get; set; }
        [JsonProperty(PropertyName = "group_credit_goal")]
        public string GroupCreditGoal { get; set; }
        [JsonProperty(PropertyName = "group_show_started")]
        public string GroupShowStarted { get; set; }
        [JsonProperty(PropertyName = "group_credit_received")]
        public string GroupCreditReceived { get; set; }
        /// <summary>
        /// The stats_ fields are strings as well, so any numeric use requires parsing them first.
        /// </summary>
        [JsonProperty(PropertyName = "stats_num_shows")]
        public string StatsNumShows { get; set; }
        [JsonProperty(PropertyName = "stats_num_tips")]
        public string StatsNumTips { get; set; }
        [JsonProperty(PropertyName = "stats_total_credits")]
        public string StatsTotalCredits { get; set; }
        [JsonProperty(PropertyName = "stats_show_credits")]
        public string StatsShowCredits { get; set; }
        [JsonProperty(PropertyName = "stats_party_credits")]
        public string StatsPartyCredits { get; set; }
        [JsonProperty(PropertyName = "stats_group_credits")]
        public string StatsGroupCredits { get; set; }
        [JsonProperty(PropertyName = "stats_ping_bars")]
        public string StatsPingBars { get; set; }
        /// <summary>
        /// The property names end in ID, while the keys are login_type_id and login_group_id.
        /// </summary>
        [JsonProperty(PropertyName = "login_type_id")]
        public string CurrentLoginTypeID { get; set; }
        [JsonProperty(PropertyName = "login_group_id")]
        public string CurrentLoginGroupID { get; set; }
        /// <summary>
        /// PreviousLoginTypeID maps to previous_login_id, not previous_login_type_id, so the key
        /// must stay exactly as written.
        /// </summary>
        [JsonProperty(PropertyName = "previous_login_id")]
        public string PreviousLoginTypeID { get; set; }
        [JsonProperty(PropertyName = "previous_login_group_id")]
        public string PreviousLoginGroupID { get; set; }
    }
}
