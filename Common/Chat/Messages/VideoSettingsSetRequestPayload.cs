/*
 * Holds a full set of video and audio encoder settings under camelCase JSON keys, every one typed
 * as a string, so Json.NET keeps each value as text and numeric fields such as frame rate, bitrate
 * and sample rate get no parsing or range checks here.
 */
using Newtonsoft.Json;

namespace Common.Chat.Messages
{
	public class VideoSettingsSetRequestPayload
	{
		[JsonProperty(PropertyName = "useFMLE")]
		public string UseFMLE { get; set; }

		[JsonProperty(PropertyName = "useBuiltIn")]
		public string UseBuiltIn { get; set; }

		[JsonProperty(PropertyName = "useFlash")]
		public string UseFlash { get; set; }

		[JsonProperty(PropertyName = "preset")]
		public string Preset { get; set; }

        [JsonProperty(PropertyName = "autoConfig")]
        public string AutoConfig { get; set; }

		[JsonProperty(PropertyName = "inputResolution")]
		public string InputResolution { get; set; }

		[JsonProperty(PropertyName = "outputResolution")]
		public string OutputResolution { get; set; }

		[JsonProperty(PropertyName = "frameRate")]
		public string FrameRate { get; set; }

		[JsonProperty(PropertyName = "bitrate")]
		public string Bitrate { get; set; }

		/// <summary>
		/// The key is all lowercase deinterlace while the property capitalizes Interlace; the
		/// attribute binds them, so renaming the property leaves the JSON key unchanged.
		/// </summary>
		[JsonProperty(PropertyName = "deinterlace")]
		public string DeInterlace { get; set; }

		[JsonProperty(PropertyName = "channels")]
		public string Channels { get; set; }

		[JsonProperty(PropertyName = "sampleRate")]
		public string SampleRate { get; set; }

		[JsonProperty(PropertyName = "audioBitrate")]
		public string AudioBitrate { get; set; }

		[JsonProperty(PropertyName = "autoUnmute")]
		public string AutoUnmute { get; set; }

		[JsonProperty(PropertyName = "quality")]
		public string Quality { get; set; }		
	}
}
