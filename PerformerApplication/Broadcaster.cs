using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Timers;

using DirectShowLib;

using Common;
using Common.Chat;
using Common.Net;
using Common.Chat.Messages;
using Common.Util;

using System.Management;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Linq;
using System.Xml;

using System.Net;
using System.Text;
using Common.Forms;

namespace Performer_Application_v5.x
{
	/// <summary>
	/// Owns the capture graph, the native encoder handle, the buffer rings and every worker thread
	/// for one session. UI code, DirectShow streaming threads and the class's own threads all call
	/// into it, and they share plain fields, Interlocked counters and a single lock,
	/// packetQueueLock.
	/// </summary>
	public class Broadcaster
	{

		/// <summary>
		/// Clamp range for config.bitrate in AutoConfigureSettings and CreateValidSettings.
		/// MIN_BITRATE is also the rounding step, so a validated bitrate is always a multiple of
		/// 50.
		/// </summary>
		private const int MIN_BITRATE = 50;
		private const int MAX_BITRATE = 3000;
		/// <summary>
		/// Bitrate tiers: CreateValidSettings uses them to pick the output resolution and
		/// AutoConfigureSettings to pick the frame rate. A bitrate at or above a value belongs to
		/// that tier.
		/// </summary>
		private const int MIN_BITRATE_VERY_HIGH_QUALITY = 1200;
		private const int MIN_BITRATE_MEDIUM_HIGH_QUALITY = 900;
		private const int MIN_BITRATE_HIGH_QUALITY = 600;
		private const int MIN_BITRATE_MEDIUM_QUALITY = 400;
		/// <summary>
		/// Message id passed to SetNotifyWindow in CloseInterfaces when graph event notification is
		/// detached.
		/// </summary>
		private const int WM_GRAPHNOTIFY = 32769;

		private App app;
		
		public bool Initialized { get; set; }
		public bool Broadcasting { get { return isBroadcasting; } }
		public WriteableBitmap PreviewBitmap { get { return previewBitmap; } }
		public ArrayList FmsList { get { return fmsList; } }
		public FMS Fms { get { return fms; } }
		/// <summary>
		/// In ffmpeg mode the egress host comes from the ABR server lookup; otherwise the current
		/// FMS public name serves for both egress and ingest. The literal "Null" is returned when
		/// nothing is set, so report strings built from it never hold a null.
		/// </summary>
		public string EgressServerHostname {
			get {
				if (app.UseFFMPEG)
				{
					if (egressServer != null)
						return egressServer;
					else return "Null";
				}
				else
				{
					if (fms != null)
						return fms.PublicName;
					return "Null";
				}
			}
		}

		public string IngestServerHostname {
			get {
				if (app.UseFFMPEG)
				{
					if (ingestServer != null)
						return ingestServer;
					else return "Null";
				}
				else
				{
					if (fms != null)
						return fms.PublicName;
					return "Null";
				}
			}
		}
		public ulong BytesTransferred { get { return (bytesTransferred); } }
		/// <summary>
		/// Average rate since the first broadcast video frame: bytes times 8, divided by 1000,
		/// divided by whole elapsed seconds. Example: 1,250,000 bytes after 10 s gives 10,000,000
		/// bits, 10,000 kbit and 1000 kbps. Under one whole second it returns 0 instead of dividing
		/// by zero.
		/// </summary>
		public ulong Kbps { get { 
				long nowTicks = DateTime.UtcNow.Ticks;
				long diff = nowTicks - ticksAtStart;
				ulong seconds = (ulong)((diff) / 10000000L);
				if (seconds <= 0)
					return 0;
				ulong bits = (bytesTransferred * 8ul);
				ulong kbits = bits / 1000ul;
				return kbits / seconds;
				
			} 
		}
		/// <summary>
		/// Reading clears the stored code, so each send failure is handed out at most once, as
		/// SendFunction does when it reports to the app.
		/// </summary>
		public int LastSendError { get { int ret = lastSendError; lastSendError = 0; return ret; } }
		public long BufferMisses { get { return (numVideoBufferMisses); } }
		public int Disconnects { get { return disconnects; } }
		public string DisconnectReason { get { return disconnectReason; } set { disconnectReason = value; } }
		public string LiveEventName { get { return liveEventName; } set { liveEventName = value; } }
		public int broadcastWidth { get { return config.outWidth; } }
		public int broadcastHeight { get { return config.outHeight; } }
		public AMMediaType DefaultVideoMedia { get { return defaultMediaType; } }
		public string IngestServer { get { return ingestServer; } }
		public string EgressServer { get { return egressServer; } }
		
		/// <summary>
		/// Reason text sent with the next disconnect report; every report path sets it back to
		/// "unknown" after sending.
		/// </summary>
		private string disconnectReason = "unknown";

		// ** Encoding variables ** //
		private IntPtr codecPtr = IntPtr.Zero;
		/// <summary>
		/// Guards packetQueue, which both encoding threads fill and SendPackets drains. The video
		/// encoder also raises numVideoInSendQueue under it.
		/// </summary>
		private object packetQueueLock = new object();
		/// <summary>
		/// Encoded packets waiting to be sent. Each AVPacket holds a native packet that goes either
		/// to sendPacket in SendPackets or to FreePacket, in FreePackets or SendPackets' cleanup.
		/// </summary>
		public Queue<AVPacket> packetQueue = new Queue<AVPacket>();
		/// <summary>
		/// Used only by the send thread. SendPackets moves everything from packetQueue here while
		/// holding the lock, then sends without it, so encoders are not blocked while the network
		/// write runs.
		/// </summary>
		public Queue<AVPacket> packetQueue2 = new Queue<AVPacket>();
		/// <summary>
		/// Buffers the native encoder and sender write error text into; each call passes 1024 as
		/// their capacity.
		/// </summary>
		private StringBuilder audioEncodeError = new StringBuilder(1024);
		private StringBuilder videoEncodeError = new StringBuilder(1024);
		private StringBuilder sendError = new StringBuilder(1024);

		// ** Capture variables ** //
		private SampleGrabberCallback videoSampleCallback = new SampleGrabberCallback();
		/// <summary>
		/// These callback objects are handed to the DirectShow grabbers in StartCapture; the
		/// constructor binds them to CallbackVideoGrabber and CallbackAudioGrabber.
		/// </summary>
		private SampleGrabberCallback audioSampleCallback = new SampleGrabberCallback();
		/// <summary>
		/// Optional hook CloseInterfaces runs to stop the preview before the COM objects are
		/// released; skipped when null.
		/// </summary>
		private CaptureShutdownDelegate funcCaptureShutdown;

		// ** Speed and Kbit variables ** //
		private ulong bytesTransferred;
		/// <summary>
		/// Last negative result from sendPacket; read and cleared through LastSendError.
		/// </summary>
		private int lastSendError;
		/// <summary>
		/// Restarts and newly detected broadcasts counted since the broadcast started; reset to 0
		/// by each start method and sent to the chat server in update payloads.
		/// </summary>
		private int disconnects;

		// ** Error message ** //
		public string ErrorMessage { get { return errorMessage; } }
		private string errorMessage = "";

		/// <summary>
		/// Size of the RGB24 preview image; CallbackVideoGrabber copies width * height * 3 bytes
		/// per frame, so these must match the bitmap and the native preview converter.
		/// </summary>
		private int previewWidth;
		private int previewHeight;

		/// <summary>
		/// Public name of the last FMS used, handed to the origin lookup as the host to leave out.
		/// Empty means none, and the lookup is then called with an empty name.
		/// </summary>
		private string oldFmsServerName = "";
		/// <summary>
		/// Event name placed in the RTMP URL and in update payloads; SetupEncoder rebuilds it from
		/// the chosen quality level.
		/// </summary>
		private string liveEventName = "hls-live2";

		/// <summary>
		/// Upload speed passed into the FMLE and external start paths; CreateFMLESettings uses it
		/// when the FMLE profile is written.
		/// </summary>
		private double modifiedUploadSpeed;
		/// <summary>
		/// Set from the chosen quality level's gopSize in SetupEncoder.
		/// </summary>
		private int gopSize = 5;

		private Configuration config;
		private string errHeader;
		private string logHeader;

		/// <summary>
		/// Capture pixel format chosen in Initialize and logged with the encoder settings.
		/// </summary>
		private VIDEO_CAPTURE_FORMAT bestFormat = VIDEO_CAPTURE_FORMAT.I420;

		/// <summary>
		/// Broadcast start timestamp last reported by the relay. -1 means none yet, which
		/// ConfirmBroadcast treats as the first broadcast rather than a disconnect.
		/// </summary>
		private long broadcastStarted = -1;
		/// <summary>
		/// Output size taken from the app's resolution at each start and sent with the broadcast
		/// info to the chat manager.
		/// </summary>
		private int broadcastedWidth = 320;
		private int broadcastedHeight = 240;

		/// <summary>
		/// WPF bitmap the UI displays; written only on the dispatcher thread from
		/// CallbackVideoGrabber.
		/// </summary>
		WriteableBitmap previewBitmap;
		/// <summary>
		/// Native preview converter handle from SetupPreviewMaker. While it is zero,
		/// CallbackVideoGrabber ignores frames entirely, including for broadcasting.
		/// </summary>
		IntPtr previewData;

		/// <summary>
		/// ServerCluster list from FMS.GetOriginFms. The lookup methods replace it and RemoveServer
		/// edits it in place.
		/// </summary>
		ArrayList fmsList;
		FMS fms;
		/// <summary>
		/// Hosts from the ABR lookup: the RTMP push goes to the ingest host, and the egress host is
		/// the one the monitor pings.
		/// </summary>
		string ingestServer = null;
		string egressServer = null;

		/// <summary>
		/// Static running count of access violations caught in the video callback, shown in the log
		/// line.
		/// </summary>
		private static int memoryProblems;
		/// <summary>
		/// Encoder process started by StartFmsServerFMLE; killed on the next FMLE or external start
		/// and in StopBroadcast.
		/// </summary>
		private System.Diagnostics.Process lastFMLEProcess = null;
		private System.Timers.Timer aTimer;
		ulong currentBytesSent;
		ulong previousTotalBytesSent;
		private string lastBroadcastModification = "";
		/// <summary>
		/// True while the gate is closed: IngestAudio then passes level 0 to the decoder. Only
		/// AttackHoldNoiseGate changes it, after its delay.
		/// </summary>
		private bool noiseGate;
		/// <summary>
		/// Raw gate decision the native decoder returns on each DecodeAudio2 call;
		/// AttackHoldNoiseGate compares it with noiseGate.
		/// </summary>
		private bool noiseGateParameter;
		/// <summary>
		/// Stops IngestAudio from starting a second AttackHoldNoiseGate thread; that thread clears
		/// it when it applies a change.
		/// </summary>
		private bool StartedNoiseGateThread;
		Double? noiseGateBaselineReturn = null;
		/// <summary>
		/// Audio callback counter that only throttles debug chat output; CallbackAudioGrabber sets
		/// it back to 1 when it reaches 50.
		/// </summary>
		int audioCallBackCount = 1;
		/// <summary>
		/// Latest level reported by the decoder, written on every DecodeAudio2 call and sampled by
		/// BaselineTest.
		/// </summary>
		double noiseGateBaseline;
		bool noiseGateBaselineStarted;
		private bool obtainedThreshold = false;

		#region ffmpeg wrappers

		/// <summary>
		/// Creates one native encoder for both video and audio and opens the stream URL. It returns
		/// zero on failure, after which getLastError holds the message. Each string goes with its
		/// length, and the last two arguments are an error buffer and its capacity.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SetupVideoEncoder(
			int width,
			int height,
			int inWidth,
			int inHeight,
			int pixFmt,
			int fps,
			float gop,
			float keyIntMin,
			float bFrameMult,	// allows FFMPEG to decide
			int bFrameAdd,		// allows FFMPEG to decide
			int scThreshold,
			int bitrate,
			float maxRate,
			float rcBufferSize,
			StringBuilder profile,
			int profileLen,
			StringBuilder level,
			int levelLen,
			StringBuilder deblock,
			int deblockLen,
			StringBuilder partitions,
			int partitionsLen,
			StringBuilder weightp,
			int weightpLen,
			StringBuilder preset,
			int presetLen,
			StringBuilder tune,
			int tuneLen,
			StringBuilder meMethod,
			int meMethodLen,
			StringBuilder weightb,
			int weightbLen,
			StringBuilder threads,
			int threadsLen,
			StringBuilder mbTree,
			int mbTreeLen,
			StringBuilder rcLookahead,
			int rcLookaheadLen,
			StringBuilder sliceMaxSize,
			int sliceMaxSizeLen,
			StringBuilder aqMode,
			int aqModeLen,
			StringBuilder aqStrength,
			int aqStrengthLen,
			StringBuilder directPred,
			int directPredLen,
			int subme,
			int refs,
			bool loopFilter,
			bool deinterlace,
			bool slicedThreads,
			bool intraRefresh,
			bool cabac,
			bool closedGOP,
			int sampleRate,		// sample rate
			int audioBitrate,	// audio bitrate
			int channels,		// 1 => mono
			StringBuilder url,
			int urlLen,
			StringBuilder buffer,
			int bufferlen);

		/// <summary>
		/// Creates a converter from the capture size and pixel format to the preview size.
		/// MakePreview feeds it a raw frame, and GetPreviewImage returns the resulting RGB24
		/// pixels.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SetupPreviewMaker(int width, int height, int pixFmt, int inWidth, int inHeight);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 MakePreview(IntPtr data, IntPtr pkt, int size);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr GetPreviewImage(IntPtr codecPtr);

		[DllImport(@"AvcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 GetPreviewImageSize(IntPtr codecPtr);
		
		/// <summary>
		/// Allocates native memory for a ring slot; every such pointer is released through
		/// FreeBufferData in the Deinit methods.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr AllocateBufferData(int size);

		/// <summary>
		/// Converts one captured frame into the slot's native buffer, ready for PrepFrame.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 DecodeVideo2(IntPtr codecPtr, IntPtr ptrPkt, int len, IntPtr buffer, bool makePreview);

		/// <summary>
		/// Copies PCM from the packet, starting at pktIndex, into the audio slot after bufferUsed
		/// bytes, and applies level. Returns the number of bytes consumed, negative on error. It
		/// also returns the gate decision for the threshold and the level used by the baseline
		/// test.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 DecodeAudio2(IntPtr codecPtr, IntPtr ptrPkt, Int32 pktLen, int pktIndex, IntPtr buffer, int bufferSize, int bufferUsed, int level, out bool noiseGate, out double currentAudioForBaseline, double noiseGateThreshold);


		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 getError(IntPtr codecPtr);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FreePacket(IntPtr pkt);

		/// <summary>
		/// Loads one slot's frame into the encoder with its frame number; EncodeVideoNoSend then
		/// drains the resulting packets.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Boolean PrepFrame(IntPtr codecPtr, IntPtr buffer, int bufferLen, ulong frameNumber, StringBuilder err, int errLen);

		[DllImport(@"AvcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int PacketSize(IntPtr pkt);

		/// <summary>
		/// Writes one packet to the RTMP connection; a negative result is an error code that
		/// SendPackets stores in lastSendError.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 sendPacket(IntPtr codecPtr, IntPtr pkt, StringBuilder err, int errLen);

		/// <summary>
		/// PCM bytes the encoder needs per audio frame; every audio slot has exactly this size.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 GetBytesPerAudioFrame(IntPtr codecPtr);

		/// <summary>
		/// The last packet produced by EncodeVideoNoSend, and its frame type, which is stored in
		/// AVPacket.type.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr getLastVideoPacket(IntPtr codecPtr);
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int getLastVideoPacketType(IntPtr codecPtr);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr getLastAudioPacket(IntPtr codecPtr);

		/// <summary>
		/// Returns a positive size when a packet is ready, 0 when the encoder needs more input and
		/// -1 on error; DoVideoEncoding loops on it until it stops producing.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 EncodeVideoNoSend(IntPtr codecPtr, Int32 throttleState, StringBuilder err, int errLen);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern Int32 EncodeAudioNoSend(IntPtr codecPtr, IntPtr buffer, int bufferLen, ulong frameNumber, StringBuilder err, int errLen);

		/// <summary>
		/// Frees the native encoder; DeinitEncoder always passes deep as true.
		/// </summary>
		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CleanupEncoder2(IntPtr codecPtr, StringBuilder err, int errLen, bool deep);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void FreeBufferData(IntPtr buffer);

		[DllImport(@"AvcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void getLastError(StringBuilder err, int len);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void InitCodec();

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SetDynamicEncodingParams(IntPtr codedPtr, float rateRatio);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void SetOEMDynamicEncodingParams(IntPtr codedPtr);

		[DllImport(@"AVcodecWrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int GetCurrentMaxRate(IntPtr codecPtr);
		#endregion

		private const int FRAME_TYPE_AUTO_PLUS_TS_CORRECTION = -1;
		private const int FRAME_TYPE_AUTO = 0;
		private const int FRAME_TYPE_I = 1;
		private const int FRAME_TYPE_P = 2;
		private const int FRAME_TYPE_B = 3;

		/// <summary>
		/// Fixed rings allocated in SetupEncoder. Grabber callbacks fill slots at the NextToIngest
		/// index and the encoding threads consume them at the NextToEncode index. A slot's valid
		/// flag marks it as filled and not yet encoded.
		/// </summary>
		public AVBuffer[] vBuffers;
		public AVBuffer[] aBuffers;

		/// <summary>
		/// Ring positions of the next slot to fill; GetNextBuffer advances them and wraps to 0.
		/// </summary>
		private int aNextToIngest;
		private int vNextToIngest;
		/// <summary>
		/// Filled slots waiting to be encoded. Producers increment and consumers decrement with
		/// Interlocked, and the encoding loops run while the count is above 0.
		/// </summary>
		public int aNumFramesReady;
		public int vNumFramesReady;

		/// <summary>
		/// Ring positions of the next slot to encode; the Do*Encoding methods advance them in their
		/// finally blocks.
		/// </summary>
		private int aNextToEncode;
		private int vNextToEncode;

		/// <summary>
		/// Audio slot being filled across callbacks, since one callback's PCM can cover part of a
		/// slot or several slots; null means the next write claims a new slot.
		/// </summary>
		private AVBuffer currentAudioBuffer;
		/// <summary>
		/// Video frames dropped because the next ring slot was still valid, meaning the encoder had
		/// not freed it yet.
		/// </summary>
		private long numVideoBufferMisses;
		/// <summary>
		/// Video packets queued since the last SendPackets pass; used only to log a growing
		/// backlog.
		/// </summary>
		private long numVideoInSendQueue;
		/// <summary>
		/// Frame number for the next completed audio slot. IngestAudio raises it by one per slot
		/// and can jump it forward to match wall-clock time.
		/// </summary>
		private double nbAudioFrames;

		/// <summary>
		/// Set in SetupEncoder from the encoder; all audio slots have this size.
		/// </summary>
		private int bytesPerAudioFrame;
		/// <summary>
		/// 1000 / fps, e.g. 50 ms at 20 fps; turns the video backlog into milliseconds in
		/// SendPackets.
		/// </summary>
		private double millisPerFrame;
		private int audioPacketsPerFrame;
		private int packetsPerSecond;

		/// <summary>
		/// broadcastThread monitors the FMLE and external modes, confirmBroadcastThread monitors
		/// the internal encoder modes, and relocateThread restarts the broadcast on another server.
		/// </summary>
		private Thread broadcastThread;
		private Thread relocateThread;
		private Thread videoEncodingThread;
		private Thread audioEncodingThread;
		private Thread sendThread;
		private Thread confirmBroadcastThread;


		/// <summary>
		/// Auto-reset events created signaled: dataToProcess wakes the video encoder,
		/// audioToProcess the audio encoder and dataToSend the sender. One Set releases one wait,
		/// and a Set with no waiter stays pending until the next wait.
		/// </summary>
		private EventWaitHandle dataToProcess;
		private EventWaitHandle audioToProcess;
		private EventWaitHandle dataToSend;

		/// <summary>
		/// Master run flag: worker loops exit when it turns false, and the grabber callbacks feed
		/// the rings only while it is true.
		/// </summary>
		private bool isBroadcasting;
		/// <summary>
		/// Each worker thread sets its flag as its last step; the Abort* helpers poll them before
		/// falling back to Thread.Abort.
		/// </summary>
		private volatile bool videoThreadExited;
		private volatile bool audioThreadExited;
		private volatile bool sendThreadExited;

		private DateTime timeBroadcastStarted;
		/// <summary>
		/// UTC ticks of the first broadcast video frame. 0 means none yet; the next video frame
		/// then restarts frame numbering, and audio timestamps stay at 0 until then.
		/// </summary>
		private long ticksAtStart;
		/// <summary>
		/// Frames received since the anchor, compared with the frame number last handed to a frame.
		/// </summary>
		private long frameCountActual;
		private long frameCount;
		private long videoTicks;

		private long elapsedMillis;

		/// <summary>
		/// UTC ticks of the latest audio and video callbacks, sent in disconnect reports so the
		/// server can see when capture last produced data.
		/// </summary>
		private long lastAudioTick;
		private long lastVideoTick;

		
// *** 3.0 *** //

		// *** DIRECT SHOW VARIABLES *** //
		private AMMediaType defaultMediaType;
		/// <summary>
		/// DirectShow objects built by CreateFilters and SetupGraph and released together in
		/// CloseComObjects; mjpgDecompressor exists only while capturing MJPEG.
		/// </summary>
		private IBaseFilter videoFilter;
		private IBaseFilter audioFilter;
		private IBaseFilter mjpgDecompressor;
		private IVideoWindow videoWindow;
		private IMediaControl mediaControl;
		private IMediaEventEx mediaEventEx;
		private IGraphBuilder graphBuilder;
		private ICaptureGraphBuilder2 captureGraphBuilder;
		private ISampleGrabber videoGrabber;
		private ISampleGrabber audioGrabber;
		private IBaseFilter videoGrabFilter;
		private IBaseFilter audioGrabFilter;
		private VideoInfoHeader videoInfoHeader;
		private DsDevice audioDevice;
		private DsDevice videoDevice;


		/// <summary>
		/// Plain settings record; TestSettings fills the capture format, interval and size of the
		/// derived AVSettings.
		/// </summary>
		public class BasicAVSettings
		{
			public string videoDeviceName;
			public string audioDeviceName;
			public string aspectRatio;
			public long captureInterval;		// hundreds of ns between frames
			public int outputFPS;
			public int bitrate;
			public int channels;
			public int audioBitrate;
			public Boolean autoUnmuteAudio;
			public Boolean streamConfigAvailable;
			public Boolean useFFMPEG;
			public Boolean useFMLE;
			public Boolean useExternal;
			public Boolean autoConfig;
		}

		public class AVSettings : BasicAVSettings
		{
			public int videoCaptureWidth;
			public int videoCaptureHeight;
			public RESOLUTION outputResolution;

			/// <summary>
			/// format to request from the capture device
			/// </summary>
			public VIDEO_CAPTURE_FORMAT format;
		}

		/// <summary>
		/// Output sizes understood by GetDimensionsForResolution; FULL and WIDESCREEN are aliases,
		/// and NONE maps to 0x0.
		/// </summary>
		public enum RESOLUTION {
			NONE = -1,
			RES_320X240 = 0,
			RES_428X240 = 1,
			RES_570X320 = 2,
			RES_640X480 = 3,
			RES_480X360 = 4,
			RES_640X360 = 5,
			RES_320X180 = 6,
			RES_480X270 = 7,
			RES_852X480 = 8,
			RES_1280X720 = 9,
			FULL = RES_640X480,
			WIDESCREEN = RES_1280X720
		}

		/// <summary>
		/// The integer values go to the native library as pixFmt and are stored in config.pixFmt,
		/// so renumbering changes what the native side receives.
		/// </summary>
		public enum VIDEO_CAPTURE_FORMAT
		{
			NONE = -1,
			RGB24 = 0,
			I420 = 1,
			DEFAULT = 2,
			YUY2 = 3,
			YUYV = 4,
			MJPEG = 5,
			UYVY = 6,
			HDYC = 7
		}

		/// <summary>
		/// One capability entry read from the device by RetrieveVideoCapabilities; intervals are in
		/// 100 ns units and the FPS bounds are derived from them.
		/// </summary>
		public struct VideoConfiguration
		{
			//	width and height requested/confirmed by device
			public int width;
			public int height;
			public DsGuid pixelFormat;

			public long minFrameInterval;
			public long maxFrameInterval;

			public long minFPS;
			public long maxFPS;
		}

		/// <summary>
		/// Binds the grabber callbacks, creates the three events and calls InitCodec once. Capture
		/// and encoding are set up later by Initialize, SetupCapture and StartBroadcast.
		/// </summary>
		public Broadcaster(App app)
		{
			this.app = app;

			Initialized = false;

			SetVideoGrabberCallback(new SampleGrabberCallback.GrabberCallback(CallbackVideoGrabber));
			SetAudioGrabberCallback(new SampleGrabberCallback.GrabberCallback(CallbackAudioGrabber));

			dataToProcess = new EventWaitHandle(true, EventResetMode.AutoReset);
			audioToProcess = new EventWaitHandle(true, EventResetMode.AutoReset);
			dataToSend = new EventWaitHandle(true, EventResetMode.AutoReset);

			InitCodec();
		}

		/* 
		 * Initialize
		 * This method should be called once when the capture/broadcast engine is being set up
		 * It chooses the capture format and size to request from the video device
		 */
		public bool Initialize(DsDevice videoDevice, DsDevice audioDevice, Configuration config)
		{
			bool b = false;

			// A call while already initialized only tears down and returns the teardown result;
			// the caller must call again to initialize.
			if (Initialized)
			{
				b = DeInitialize();
				return (b);
			}

			this.videoDevice = videoDevice;
			this.audioDevice = audioDevice;
			this.config = config;

			// get video configurations supported by the capture device, 
			ArrayList videoConfigurations;
			RetrieveVideoCapabilities(videoDevice, out videoConfigurations);

			// The automatic choice aims at 1280x720 at the configured frame rate, with the
			// interval in 100 ns units, e.g. 30 fps gives 333,333.
			if (!app.ForceCaptureSettings)
			{
				long interval;

				b = ChooseBestFormat2(1280, 720, (long)(1.0 / this.config.fps * 10000000), videoConfigurations, out bestFormat, out interval, out this.config.inWidth, out this.config.inHeight);
				this.config.pixFmt = (int) bestFormat;

				Console.WriteLine(string.Format("SelectedFormat: {0} BestFormat: {1} Bestinterval: {2} Width: {3} Height: {4}", (VIDEO_CAPTURE_FORMAT)this.config.pixFmt, bestFormat, interval, this.config.inWidth, this.config.inHeight));
				ErrorManager.LogError(5, string.Format("SelectedFormat: {0} BestFormat: {1} Bestinterval: {2} Width: {3} Height: {4}", (VIDEO_CAPTURE_FORMAT)this.config.pixFmt, bestFormat, interval, this.config.inWidth, this.config.inHeight));
			}
			else
			{
				// Forced settings are only checked: the result is true when some capability has
				// exactly that format, width and height, and config stays as given.
				b = CheckForceCaptureSettings(((VIDEO_CAPTURE_FORMAT)this.config.pixFmt), this.config.inWidth, this.config.inHeight, videoConfigurations);
			}
			this.Initialized = b;
			return (b);
		}

		/*
		 * Deinitialize
		 * this removes the capture callbacks and stops the direct show graph
		 */
		public bool DeInitialize()
		{
			Console.WriteLine("DeInitialize Started");
			// Both steps always run; the result is true only if removing the callbacks and
			// stopping the graph both succeed.
			bool cap = StopCapture();
			bool preview = Stop(true);
			this.Initialized = false;
			Console.WriteLine("Capture has been DeInitialized, StopCapture occurred = " + cap + " Stopwebcam occurred = " + preview);
			if (cap)
				return (preview);
			return (false);
		}


		/// <summary>
		/// Chooses an FMS cluster and server, then measures upload speed and latency against that
		/// server. testedSpeed is the mean minus two thirds of the standard deviation of the
		/// positive speed results, and testedLatency is the mean of the positive latency results.
		/// Either stays -1 when no run succeeds. Returns false when no server list or cluster can
		/// be obtained, with errorMessage set.
		/// </summary>
		public bool DoPreBroadcastTasks(out double testedSpeed, out double testedLatency)
		{
			ErrorManager.LogMessage(3, "DoPreBroadcastTasks() - invoked...");
			testedSpeed = -1;
			testedLatency = -1;

			bool b = false;

			// retrieve the list of video managers
			ErrorManager.LogMessage(3, "Using test fms? " + FMS.UseTestFMS.ToString() + ", previous fms server name = " + oldFmsServerName.ToString());
			// The previous server is passed to the lookup as the host to leave out, unless test
			// servers are forced or there was no previous server.
			if (FMS.UseTestFMS || oldFmsServerName == "")
			{
				b = FMS.GetOriginFms(app.Performer.Id, out fmsList, "");
			}
			else
			{
				b = FMS.GetOriginFms(app.Performer.Id, out fmsList, oldFmsServerName);
			}

			//	keep trying until a FMS we can connect to properly is found
			int tries = 0;
			if (b)
			{
				string error;
				string hostname = "";
				
				bool retryFms = true;
				// Each failed cluster pick reloads the list, leaving out the failing host. The
				// loop stops at a good cluster or after about as many tries as there are list
				// entries, and a reload failure ends the method.
				while (retryFms && fmsList.Count >= tries)
				{
					tries++;
					app.ClusterId = FMS.GetBestCluster(app.Performer.Id, fmsList, out error, out hostname);
					if (app.ClusterId < 0)
					{
						ErrorManager.LogMessage(3, "Failed to get server {0} to connect properly, will remove and try another one.", hostname);
						Console.WriteLine("Failed to get server {0} to connect properly, will remove and try another one.", hostname);
						if (!FMS.GetOriginFms(app.Performer.Id, out fmsList, hostname))
						{
							errorMessage = "Couldn't retrieve cluster id, no up and running Flash Media Servers found.";
							if (error.Length > 0)
								errorMessage += "\nError from last server: " + error;
							return (b = false);
						}
					}
					else
					{
						retryFms = false;
					}
				}
				if (app.ClusterId < 0)
				{
					errorMessage = "Couldn't retrieve cluster id, no up and running Flash Media Servers found.";
					return (false);
				}
			}

			if (b)
			{
				b = GetNextVideoManager(false);
				if (b)
				{

					///////////////////////////////// BANDWIDTH TEST /////////////////////////////
					ErrorManager.LogMessage(3, "DoPreBroadcastTasks() - Upload speed test server is: " + fms.PublicName.ToString());
                    ArrayList bandwidthTest = new ArrayList();
                    ArrayList latencyTest = new ArrayList();

					// Five upload tests, each followed by four latency tests, for up to 20 latency
					// samples; only positive results are stored, so the arrays never overflow.
					int numberOfBandWidthTests = 5;
					int numberOfLatencyTests = 4;
					int numberOfSuccessfulSpeeds = 0;
					int numberOfSuccessfulLatency = 0;
					double[] successfulSpeedArray = new double[numberOfBandWidthTests];
					double[] successfulLatencyArray = new double[numberOfBandWidthTests * numberOfLatencyTests];
					double tempSpeed = -1;

					ErrorManager.LogMessage(3, "DoPreBroadcastTasks() - Beginning test loop.");
					for (int i = 0; i < numberOfBandWidthTests; i++)
					{
						tempSpeed = fms.UploadSpeedTest(500000);
						ErrorManager.LogMessage(3,"UploadSpeedTest() measure speed at "+tempSpeed.ToString());
						bandwidthTest.Add(string.Format("model_id={0}&error_text={1}&server={2}", app.Performer.Id, (int)tempSpeed, fms.PublicName));
						if (tempSpeed > 0)
						{
							successfulSpeedArray[numberOfSuccessfulSpeeds++] = tempSpeed;
						}
						double tempLatency = -1;
						for (int x = 0; x < numberOfLatencyTests; x++)
						{
							tempLatency = fms.LatencyTest();
							ErrorManager.LogMessage(3, "LatencyTest() measured latency at " + tempLatency);
							latencyTest.Add(string.Format("model_id={0}&error_text={1}&server={2}", app.Performer.Id, (int)tempLatency, fms.PublicName));
							if (tempLatency > 0)
							{
								successfulLatencyArray[numberOfSuccessfulLatency++] = tempLatency;
							}
							tempLatency = -1;
						}
						tempSpeed = -1;
					}

					ErrorManager.LogMessage(3, "DoPreBroadcastTasks() - Successfully tested upload speed " + numberOfSuccessfulSpeeds.ToString() + " times.");
					// Example: speeds 1000 and 1200 give mean 1100, variance 10,000 and deviation
					// 100, so testedSpeed is 1100 - 66.7 = 1033.3; an unsteady link is rated lower
					// than its mean.
					if (numberOfSuccessfulSpeeds > 0)
					{
						//Calculate  mean
						double sumOfSpeeds = 0;
						double mean = 0;
						double sumOfSquaredSpeeds = 0;
						double variance = 0;
						double standardDeviation = 0;
						//Get sum.
						for (int i = 0; i < numberOfSuccessfulSpeeds; i++)
						{
							sumOfSpeeds = sumOfSpeeds + successfulSpeedArray[i];
						}
						//Calculate mean.
						mean = sumOfSpeeds / numberOfSuccessfulSpeeds;
					
						//Get sum squared.
						for (int i = 0; i < numberOfSuccessfulSpeeds; i++)
						{
							sumOfSquaredSpeeds = sumOfSquaredSpeeds + (successfulSpeedArray[i] - mean) * (successfulSpeedArray[i] - mean);
						}
						//Calculate variance.
						variance = sumOfSquaredSpeeds / numberOfSuccessfulSpeeds;

						//Calculate standard deviation.
						standardDeviation = Math.Sqrt(variance);

						//Calculate the modifiedUploadSpeed.
						testedSpeed = mean - (standardDeviation * 2 / 3);
                    }

					if (numberOfSuccessfulLatency > 0)
					{
						double sumOfSuccessfulLatencies = 0;
						for (int i = 0; i < numberOfSuccessfulLatency; i++)
						{
							sumOfSuccessfulLatencies += successfulLatencyArray[i];
						}
						testedLatency = sumOfSuccessfulLatencies / numberOfSuccessfulLatency;
					}
					ErrorManager.LogMessage(3, "DoPreBroadcastTasks() - starting server error reporting thread to log speed test results...");
                    ServerErrorReporter.ReportErrors(664, bandwidthTest);
				}
			}
			else
			{
				errorMessage = "Failed to retrieve list of Flash Media Servers.";
			}

			return (b);
		}
		/*
		 * This starts the broadcast, responsible for doing all the data retrieval, encoding, and broadcasting
		 * It performs a speed test (unless one was already done), utilizes that speed
		 * to determine valid broadcast settings, and then starts the broadcast and confirmation threads
		 */
		public bool StartBroadcast()
		{
			RESOLUTION res = app.OutputResolution;
			bool b = false;

			disconnects = 0;
			broadcastStarted = -1;

			double testedSpeed = 0;
			double testedLatency = 0;

			// The output size comes from the app's resolution before settings are recomputed;
			// SendBroadcastInfo and the update payloads read it.
			GetDimensionsForResolution(res, out this.broadcastedWidth, out this.broadcastedHeight);

			// make sure capture can be initialized
			if (!Initialized)
				return (false);

			// A speed test already run before login is reused instead of testing again, and a
			// fresh result is stored in the app for later reuse.
			if (!app.HasSpeedTestBeforeLogin)
			{
				b = DoPreBroadcastTasks(out testedSpeed, out testedLatency);
				if (!b)
					return (false);
				app.FirstSpeedTestUploadSpeed = testedSpeed;
				app.FirstSpeedTestLatency = testedLatency;
			}
			else
			{
				testedSpeed = app.FirstSpeedTestUploadSpeed;
				testedLatency = app.FirstSpeedTestLatency;
			}

			// Auto mode rewrites bitrate, frame rate and audio settings from the test.
			// CreateValidSettings then clamps them and maps them to a resolution, so the two calls
			// must run in this order.
			if (app.AutoConfig)
				AutoConfigureSettings(testedSpeed, testedLatency);
			CreateValidSettings();
			// Selects cluster and FMS without speed tests, then starts the encoder on an ABR
			// ingest/egress pair.
			b = DoPreBroadcastTasksWithoutSpeedTest();
			if (b)
				b = TryABRServer(false);

			if (b)
				Console.WriteLine("Start Broadcast created on {0}", timeBroadcastStarted);

			// Signalled on success or failure from here on, but not on the early returns above.
			app.WaitHandleForSpeedTest.Set();

            return (b);
		}

		/// <summary>
		/// Makes up to three StartABRServer attempts, each asking for a fresh server pair. On
		/// success both hosts are resolved through DNS and FMS objects are constructed for them, so
		/// a host that cannot be resolved throws and is handled below as a failed start. A
		/// successful start also launches the ABR monitor thread.
		/// </summary>
		bool TryABRServer(bool isReconnect)
		{
			bool b = false;
			string server = "";
			try
			{
				b = StartABRServer(isReconnect);
				if (!b)
				{
					b = StartABRServer(isReconnect);
				}
				if (!b)
				{
					b = StartABRServer(isReconnect);
				}
				if (!b)
				{
					errorMessage = "No up and running ABR Servers found.";
				}
				else
				{
					server = egressServer;
					System.Net.IPHostEntry he = System.Net.Dns.GetHostEntry(egressServer);
					new FMS(he.AddressList[0], 51200, 52201, egressServer);
					server = ingestServer;
					he = System.Net.Dns.GetHostEntry(ingestServer);
					new FMS(he.AddressList[0], 51200, 52201, ingestServer);
				}
			}
			catch (Exception ex)
			{
				// Any exception stops the whole broadcast, logs it and tells the user in chat.
				b = false;
				errorMessage = "Exception in TryAdaptiveBitrateServer(). " + server + " " + ex.Message;
				ErrorManager.LogError(1, errorMessage);
				app.WriteChat(errorMessage, false);
				this.isBroadcasting = false;
				StopBroadcast();
			}

			if (b)
			{
				confirmBroadcastThread = new Thread(new ThreadStart(ConfirmABRBroadcastThread));
				confirmBroadcastThread.Name = "Confirm Broadcast check " + ingestServer;
				confirmBroadcastThread.Start();
			}
			return (b);
		}
		/*
		 * This retrieves an ingest/egress server pair and sets up the encoder and the
		 * encoding and sending threads for it
		 */
		bool StartABRServer(bool isReconnect)
		{
			// The previous pair goes into the lookup. The UseTestIngest and UseTestEgress
			// overrides replace the returned hosts, but b from the lookup still decides whether to
			// go on.
			bool b = WebServices.GetABRServers(app.Performer.Id, app.VideoBitrate, app.PreviousIngest, app.PreviousEgress, out ingestServer, out egressServer);
			if (app.UseTestIngest)
			{
				ingestServer = app.TestIngest;
				ErrorManager.LogError(5, "StartABRServer - used command param Ingest Server " + ingestServer);
			}
			if (app.UseTestEgress)
			{
				egressServer = app.TestEgress;
				ErrorManager.LogError(5, "StartABRServer - used command param Egress Server " + egressServer);
			}
			if (b)
			{
				// Old workers are stopped first because SetupEncoder frees the codec and the
				// buffer rings they use.
				if (videoEncodingThread != null)
					AbortVideoThread();

				if (audioEncodingThread != null)
					AbortAudioThread();

				if (sendThread != null)
					AbortSendThread();

				if (confirmBroadcastThread != null)
					AbortConfirmBroadcastThread();

				// Resets timing so the first video frame after the restart anchors frame numbering
				// again.
				elapsedMillis = 0;
				timeBroadcastStarted = DateTime.UtcNow;
				ticksAtStart = 0;
				frameCount = 0;
				frameCountActual = 0;

				b = SetupEncoder();
			}

			if (b)
			{
				// The rings are cleared before isBroadcasting turns true, because the grabber
				// callbacks start filling them as soon as it does.
				ResetBuffers();

				isBroadcasting = true;

				if (videoEncodingThread != null)
					AbortVideoThread();

				if (audioEncodingThread != null)
					AbortAudioThread();

				videoEncodingThread = new Thread(new ThreadStart(VideoEncodingFunction));
				videoEncodingThread.Name = "Video Encoding";
				audioEncodingThread = new Thread(new ThreadStart(AudioEncodingFunction));
				audioEncodingThread.Name = "Audio Encoding";
				sendThread = new Thread(new ThreadStart(SendFunction));
				sendThread.Name = "Send";

				videoEncodingThread.Start();
				audioEncodingThread.Start();
				sendThread.Start();
			}

			return (b);
		}



		/// <summary>
		/// Watches an FMS broadcast with up to four ConfirmBroadcast checks 10 s apart; a pass
		/// sleeps 10 s and starts over. Four failures in a row, about 30 s of retries, end the
		/// loop. The thread then logs and reports the disconnect, warns the user in chat and starts
		/// RelocateThread. An abort from StopBroadcast ends it quietly.
		/// </summary>
		public void ConfirmBroadcastThread()
		{
			String host = EgressServerHostname;
			DateTime time = DateTime.UtcNow;
			Console.WriteLine(logHeader + "Starting \"confirm broadcast\"-thread for " + host + " " + time.ToString() + ".");
			ErrorManager.LogMessage(3, logHeader + "Starting \"check broadcast\"-thread for " + host + ".");
			try
			{
				bool b;
				while (true)
				{
					b = ConfirmBroadcast();
					if (!b)
					{
						System.Threading.Thread.Sleep(10000);
						b = ConfirmBroadcast();
					}
					if (!b)
					{
						System.Threading.Thread.Sleep(10000);
						b = ConfirmBroadcast();
					}

					if (!b)
					{
						System.Threading.Thread.Sleep(10000);
						b = ConfirmBroadcast();
					}
					if (b)
						System.Threading.Thread.Sleep(10000);
					else
						break;				// error
				}
				string msg = "Broadcast verification indicates performer " + app.Performer.Name + " has been disconnected from " + host + ", error message: " + errorMessage;
				ErrorManager.LogError(3, errHeader + msg);
				Console.WriteLine(errHeader + msg);
				ServerErrorReporter.ReportError(611, "model_id=" + app.Performer.Id + "&server=" + host + "&error_text=" + HttpUtility.UrlEncode(msg));
				Console.WriteLine("model_id=" + app.Performer.Id + "&server=" + host + "&error_text=" + HttpUtility.UrlEncode(msg));
				//	tell user he has been disconnected

				app.WriteChat("Your internet connection appears to be unstable and is causing your video stream to be periodically interrupted.", true);

				disconnectReason = "consecutive failure - confirm broadcast";
				AbortRelocateThread();
				relocateThread = new Thread(new ThreadStart(RelocateThread));
				relocateThread.Name = "New FMS";
				relocateThread.Start();
			}
			catch (ThreadAbortException)
			{
				ErrorManager.LogMessage(5, logHeader + "\"confirm broadcast\"-thread aborted.");
				Console.WriteLine(logHeader + "\"confirm broadcast\"-thread aborted.");
			}
			catch (Exception ex)
			{
				this.errorMessage = "Unhandled exception in \"confirm broadcast\"-thread, exiting. Error:" + ex.Message;
				ErrorManager.LogError(1, errHeader + errorMessage);
				Console.WriteLine(errHeader + errorMessage);
			}
			finally
			{
				ErrorManager.LogMessage(3, logHeader + "Ending " + host + " \"confirm broadcast\"-thread.");
				Console.WriteLine(logHeader + "Ending " + host + " \"confirm broadcast\"-thread.");
			}
		}

		/// <summary>
		/// Same retry cycle as ConfirmBroadcastThread, but checks the egress host with
		/// ConfirmABRBroadcast and recovers through RelocateABRThread.
		/// </summary>
		public void ConfirmABRBroadcastThread()
		{
			String host = EgressServerHostname;
			DateTime time = DateTime.UtcNow;
			Console.WriteLine(logHeader + "Starting \"confirm broadcast\"-thread for " + host + " " + time.ToString() + ".");
			ErrorManager.LogMessage(3, logHeader + "Starting \"check broadcast\"-thread for " + host + ".");
			try
			{
				bool b;
				while (true)
				{
					b = ConfirmABRBroadcast();
					if (!b)
					{
						System.Threading.Thread.Sleep(10000);
						b = ConfirmABRBroadcast();
					}
					if (!b)
					{
						System.Threading.Thread.Sleep(10000);
						b = ConfirmABRBroadcast();
					}

					if (!b)
					{
						System.Threading.Thread.Sleep(10000);
						b = ConfirmABRBroadcast();
					}
					if (b)
						System.Threading.Thread.Sleep(10000);
					else
						break;				// error
				}
				string msg = "Broadcast verification indicates performer " + app.Performer.Name + " has been disconnected from " + host + ", error message: " + errorMessage;
				ErrorManager.LogError(3, errHeader + msg);
				Console.WriteLine(errHeader + msg);
				ServerErrorReporter.ReportError(611, "model_id=" + app.Performer.Id + "&server=" + host + "&error_text=" + HttpUtility.UrlEncode(msg));
				Console.WriteLine("model_id=" + app.Performer.Id + "&server=" + host + "&error_text=" + HttpUtility.UrlEncode(msg));
				//	tell user he has been disconnected

				app.WriteChat("Your internet connection appears to be unstable and is causing your video stream to be periodically interrupted.", true);

				disconnectReason = "consecutive failure - confirm broadcast";
				AbortRelocateThread();
				relocateThread = new Thread(new ThreadStart(RelocateABRThread));
				relocateThread.Name = "New FMS";
				relocateThread.Start();
			}
			catch (ThreadAbortException)
			{
				ErrorManager.LogMessage(5, logHeader + "\"confirm broadcast\"-thread aborted.");
				Console.WriteLine(logHeader + "\"confirm broadcast\"-thread aborted.");
			}
			catch (Exception ex)
			{
				this.errorMessage = "Unhandled exception in \"confirm broadcast\"-thread, exiting. Error:" + ex.Message;
				ErrorManager.LogError(1, errHeader + errorMessage);
				Console.WriteLine(errHeader + errorMessage);
			}
			finally
			{
				ErrorManager.LogMessage(3, logHeader + "Ending " + host + " \"confirm broadcast\"-thread.");
				Console.WriteLine(logHeader + "Ending " + host + " \"confirm broadcast\"-thread.");
			}
		}

		/// <summary>
		/// Derives bitrate and frame rate from the test results and saves them to the app.
		/// Throughput is 64 / (latency in seconds) * 8, e.g. 50 ms gives 10,240. The bitrate is 75%
		/// of the smaller of that and the upload speed, rounded down to a multiple of 50 and capped
		/// at 2000. Example: upload 1500 with 50 ms latency gives 1125, then 1100.
		/// </summary>
		private void AutoConfigureSettings(double uploadSpeed, double latency)
		{
			//	estimate the throughput from the measured latency
			double throughput = 64 / (latency / 1000) * 8;
			ErrorManager.LogMessage(3, "AutoConfigureSettings() -- Throughput has been calculated at "+throughput.ToString());
			double modBitrate = 0;
			if (throughput < uploadSpeed)
				modBitrate = throughput * 0.75;
			else
				modBitrate = uploadSpeed * 0.75;
			/*
			 * Determine the bitrate
			 */
			config.bitrate = (int)(modBitrate - (modBitrate % 50));
			// The 2000 cap is applied before the MIN/MAX clamp, so this path never reaches
			// MAX_BITRATE.
			if (config.bitrate > 2000)
				config.bitrate = 2000;
			if (config.bitrate < MIN_BITRATE)
				config.bitrate = MIN_BITRATE;
			if (config.bitrate > MAX_BITRATE)
				config.bitrate = MAX_BITRATE;

			/*
			 * Determine the audio bitrate, sample rate, and channels
			 */
			config.audioBitrate = 48000;
			// Audio is fixed at mono 44,100 Hz with the audio bitrate set to 48000.
			config.sampleRate = 44100;
			config.channels = 1;

			app.AspectRatio = "widescreen";
			app.EncodingQuality = "medium";
			// This loop only logs a matching quality level; SetupEncoder does the actual lookup.
			foreach (App.VideoQualityLevel qWork in app.config.videoQualityLevels)
			{
				if (qWork.title.CompareTo(app.EncodingQuality) == 0)
				{
					Console.WriteLine("***AutoConfigureSettings: " + qWork.title + " is equal to " + app.EncodingQuality + "***");
					break;
				}
			}

			/*
			 * Determine the frames per second
			 */
			if (config.bitrate >= MIN_BITRATE_VERY_HIGH_QUALITY)
			{
				// At 1200 and above: 2400 or more gives 30 fps, 1800 or more 25, otherwise 20.
				// With the 2000 cap, e.g. 2000 gives 25.
				int step = (MIN_BITRATE_HIGH_QUALITY);
				if (config.bitrate >= (MAX_BITRATE) - step)
					config.fps = 30;
				else if (config.bitrate >= (MAX_BITRATE) - (step * 2))
					config.fps = 25;
				else
					config.fps = 20;
			}
			else if (config.bitrate >= (MIN_BITRATE_HIGH_QUALITY))
			{
				// From 600 to 1199: 1000 or more gives 30 fps, 800 or more 25, otherwise 20; e.g.
				// 1100 gives 30 and 700 gives 20.
				int step = 200;
				if (config.bitrate >= (MIN_BITRATE_VERY_HIGH_QUALITY) - step)
					config.fps = 30;
				else if (config.bitrate >= (MIN_BITRATE_VERY_HIGH_QUALITY) - (step * 2))
					config.fps = 25;
				else
					config.fps = 20;
			}
			else
			{
				// Below 600 the rate is always 20.
				config.fps = 20;
			}
			Console.WriteLine("Broadcaster.AutoConfigureSettings() -  Bitrate: " + config.bitrate + " Outwidth: " + config.outWidth + " Outheight: " + config.outHeight + " FPS: " + config.fps);

			app.VideoBitrate = config.bitrate;
			app.FrameRate = config.fps;
			app.AudioBitrate = config.audioBitrate;
			app.SampleRate = config.sampleRate;
			app.Channels = config.channels;
			app.CaptureInterval = -1;


			app.SaveSettings();
		}

		/// <summary>
		/// Clears isBroadcasting first so worker loops and grabber callbacks stop. In encoder mode
		/// it then stops the threads before freeing packets, buffers and the encoder, since the
		/// threads use all of them, and saves the current pair as the previous one for the next
		/// lookup. In FMLE or external mode only the monitor thread is aborted. Always returns
		/// true.
		/// </summary>
		public bool StopBroadcast()
		{
			bool b = true;

			isBroadcasting = false;

			if (app.UseFFMPEG)
			{
				app.PreviousIngest = ingestServer;
				app.PreviousEgress = egressServer;
				AbortRelocateThread();
				AbortSendThread();
				// The sender is stopped before the queue is freed, so no freed packet can still
				// reach sendPacket.
				FreePackets();
				AbortAudioThread();
				AbortVideoThread();
				AbortConfirmBroadcastThread();

				DeinitCurrentAudioBuffer();
				DeinitAudioPool();
				DeinitAudioBuffers();
				DeinitVideoBuffers();
				DeinitVideoPool();
				DeinitEncoder();
			}
			else if(app.UseExternal || app.UseFMLE)
			{
				if (broadcastThread != null)
				{
					broadcastThread.Abort();
					broadcastThread = null;
				}
			}
			// The old server name is left out of the next origin lookup.
			if (fms != null)
				oldFmsServerName = fms.PublicName;
			fms = null;

			// Kills a launched encoder process; failures are only logged.
			if (this.lastFMLEProcess != null)
			{
				try
				{
					lastFMLEProcess.Kill();
				}
				catch (Exception ex)
				{
					ErrorManager.LogError(1, "Unable to stop FMLE process that was started by the PA. - " + ex.Message);
				}
			}
			return (b);
		}

		/// <summary>
		/// Interrupt wakes a monitor sleeping between checks before it is aborted; a call from the
		/// monitor thread itself does not abort it.
		/// </summary>
		private void AbortConfirmBroadcastThread()
		{

			if (confirmBroadcastThread != null)
			{
				if (confirmBroadcastThread.IsAlive && System.Threading.Thread.CurrentThread.ManagedThreadId != confirmBroadcastThread.ManagedThreadId)
				{
					confirmBroadcastThread.Interrupt();
					confirmBroadcastThread.Abort();
					Console.WriteLine(logHeader + "Aborting running \"confirm Broadcast Thread\"-thread.");
				}
				confirmBroadcastThread = null;
			}
		}

		/// <summary>
		/// Requires SetupGraph to have connected the video grabber. Reads the negotiated format and
		/// maps its subtype to VIDEO_CAPTURE_FORMAT, with any subtype not listed becoming NONE.
		/// Sizes the preview at 960x720 for the "standard" aspect ratio, or at the capture size
		/// otherwise, then creates the native preview converter. Returns false when the converter
		/// cannot be created.
		/// </summary>
		public bool StartPreview()
		{
			//	this assumes the graph is already set up
			int hr;
			AMMediaType media = new AMMediaType();
			
			hr = videoGrabber.GetConnectedMediaType(media);
			DsError.ThrowExceptionForHR(hr);

			if (media.formatType != FormatType.VideoInfo || media.formatPtr == IntPtr.Zero)
			{
				throw new NotSupportedException("Unknown Grabber Media Format");
			}

			// Grab the size info
			videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
			// The format block is freed as soon as the header has been copied out.
			Marshal.FreeCoTaskMem(media.formatPtr); media.formatPtr = IntPtr.Zero;

			VIDEO_CAPTURE_FORMAT capFmt = (media.subType == MediaSubType.RGB24 ? VIDEO_CAPTURE_FORMAT.RGB24
				: media.subType == MediaSubType.I420 ? VIDEO_CAPTURE_FORMAT.I420
				: media.subType == MediaSubType.YUYV ? VIDEO_CAPTURE_FORMAT.YUYV
				: media.subType == MediaSubType.YUY2 ? VIDEO_CAPTURE_FORMAT.YUY2
				: media.subType == MediaSubType.MJPG ? VIDEO_CAPTURE_FORMAT.MJPEG
				: media.subType == MediaSubType.UYVY ? VIDEO_CAPTURE_FORMAT.UYVY
				: VIDEO_CAPTURE_FORMAT.NONE
				);

			if (app.AspectRatio == "standard")
			{
				previewWidth = 960;
				previewHeight = 720;
			}
			else
			{
				previewWidth = videoInfoHeader.BmiHeader.Width;
				previewHeight = videoInfoHeader.BmiHeader.Height;
			}

			previewBitmap = new WriteableBitmap(previewWidth, previewHeight, 96d, 96d, PixelFormats.Rgb24, null);

			Console.WriteLine("StartPreview  - Width=" + videoInfoHeader.BmiHeader.Width.ToString() + " Height=" + videoInfoHeader.BmiHeader.Height.ToString() + " previewWidth=" + previewWidth.ToString() + " previewHeight=" + previewHeight.ToString());

			previewData = SetupPreviewMaker(
					videoInfoHeader.BmiHeader.Width,
					videoInfoHeader.BmiHeader.Height,
					(int)capFmt,
					previewWidth,
					previewHeight);

			if (previewData == IntPtr.Zero)
			{
				Marshal.FreeHGlobal(previewData);
				return (false);
			}
			return (true);
		}

		// must be called after graph is set up
		public bool Start(bool showMessage)
		{
			// Runs the graph. Errors are stored in errorMessage and logged rather than thrown; the
			// result is false when there is no graph or Run fails.
			bool b = false;
			if (mediaControl != null)
			{
				DateTime start = DateTime.Now;
				try
				{
					int hr = mediaControl.Run();
					DsError.ThrowExceptionForHR(hr);

					TimeSpan dur = DateTime.Now - start;
					ErrorManager.LogMessage(4, logHeader + "Graph started, time elapsed: " + dur.ToString());
					b = true;
				}
				catch (Exception ex)
				{
					this.errorMessage = "DirectShow capture graph start failed, error message: " + ex.Message;
					ErrorManager.LogMessage(1, errHeader + errorMessage);
				}
			}
			else
			{
				ErrorManager.LogError(1, errHeader + "Trying to start DS-graph, but the graph is not initialized");
			}
			return (b);
		}

		/// <summary>
		/// Stops the graph, showing a message form while it stops when asked. The form is closed
		/// whether or not the stop succeeds.
		/// </summary>
		public bool Stop(bool showMessage)
		{
			bool b = false;
			if (mediaControl != null)
			{
				DateTime start = DateTime.Now;
				MessageForm msgForm = null;
				if (showMessage)
				{
					msgForm = new MessageForm("Stop", "Stopping the Audio/Video Capture Devices");
					msgForm.Show();
					msgForm.Refresh();
				}
				try
				{
					int hr = mediaControl.Stop();
					DsError.ThrowExceptionForHR(hr);
					TimeSpan dur = DateTime.Now - start;
					ErrorManager.LogMessage(4, logHeader + "Graph stopped, time elapsed: " + dur.ToString());
					b = true;
				}
				catch (Exception ex)
				{
					this.errorMessage = "DirectShow Capture Graph stop failed, error message: " + ex.Message;
					ErrorManager.LogMessage(1, errHeader + errorMessage);
					Console.WriteLine(errHeader + this.errorMessage);
				}
				if (msgForm != null)
					msgForm.Close();
			}
			else
			{
				ErrorManager.LogError(1, errHeader + "Trying to stop DS-graph, but the graph is not initialized");
			}
			return (b);
		}

		/// <summary>
		/// Requires both devices set by Initialize. Rebuilds the graph from scratch: an existing
		/// graph is torn down first, then device filters are created and the graph is built. The
		/// returned value is the outcome of SetupGraph.
		/// </summary>
		public bool SetupCapture(ref string error, bool doFallback = true)
		{
			bool b = true;
			if(videoDevice == null)
			{
				error = "Capture setup failed; No video device selected.";
				return (b = false);
			}
			if (audioDevice == null)
			{
				error = "Capture setup failed; No audio device selected.";
				return (b = false);
			}
			
			if (b)
			{
				ErrorManager.LogMessage(4, logHeader + "Setup Direct Show graph with " + videoDevice.Name + " and " + audioDevice.Name + ".");
				if(captureGraphBuilder != null)
				{
					CloseInterfaces();
				}		

				if (!CreateFilters(ref error))
					b = false; 
				else
					b = true;

				if (!SetupGraph(ref error))
					b = false; 
				else
					b = true;
			}	
			return b;
		}

		/// <summary>
		/// Subtype the sample grabber asks for. MJPEG maps to RGB24 because SetupGraph places an
		/// MJPG decompressor before the grabber, so the grabber receives decoded frames.
		/// </summary>
		public static Guid GetMediaSubTypeForSampleOutput(VIDEO_CAPTURE_FORMAT format)
		{
			if (format == VIDEO_CAPTURE_FORMAT.I420)
				return MediaSubType.I420;

			if (format == VIDEO_CAPTURE_FORMAT.RGB24)
				return MediaSubType.RGB24;

			if (format == VIDEO_CAPTURE_FORMAT.YUYV)
				return MediaSubType.YUYV;

			if (format == VIDEO_CAPTURE_FORMAT.MJPEG)
				return MediaSubType.RGB24;

			if (format == VIDEO_CAPTURE_FORMAT.YUY2)
				return MediaSubType.YUY2;

			if (format == VIDEO_CAPTURE_FORMAT.UYVY)
				return MediaSubType.UYVY;

			if (format == VIDEO_CAPTURE_FORMAT.HDYC)
				return MediaSubType.HDYC;

			return MediaSubType.None;
		}

		/// <summary>
		/// Subtype requested from the camera's capture pin; unlike the grabber mapping, MJPEG stays
		/// MJPG here.
		/// </summary>
		public static Guid GetMediaSubTypeForCaptureOutput(VIDEO_CAPTURE_FORMAT format)
		{
			if (format == VIDEO_CAPTURE_FORMAT.I420)
				return MediaSubType.I420;

			if (format == VIDEO_CAPTURE_FORMAT.RGB24)
				return MediaSubType.RGB24;
			if (format == VIDEO_CAPTURE_FORMAT.YUYV)
				return MediaSubType.YUYV;
			if (format == VIDEO_CAPTURE_FORMAT.MJPEG)
				return MediaSubType.MJPG;
			if (format == VIDEO_CAPTURE_FORMAT.YUY2)
				return MediaSubType.YUY2;
			if (format == VIDEO_CAPTURE_FORMAT.UYVY)
				return MediaSubType.UYVY;
			if (format == VIDEO_CAPTURE_FORMAT.HDYC)
				return MediaSubType.HDYC;

			return MediaSubType.None;
		}

		/// <summary>
		/// Sets the grabber's accepted type from config.pixFmt, turns off internal buffering and
		/// one-shot mode, and clears the callback; StartCapture attaches the real one later.
		/// </summary>
		private bool ConfigureVideoSampleGrabber(ref string error)
		{
			bool b = false;
			int hr;
			AMMediaType media = new AMMediaType();
			try
			{
				// Set up the capture wave and data type
				media.majorType = MediaType.Video;
				media.subType = GetMediaSubTypeForSampleOutput((VIDEO_CAPTURE_FORMAT)config.pixFmt);
				media.formatType = FormatType.VideoInfo;

				// Configure the SampleGrabber with the media type
				hr = videoGrabber.SetMediaType(media);
				DsError.ThrowExceptionForHR(hr);
				DsUtils.FreeAMMediaType(media);
				media = null;

				// Turn off buffered samples
				hr = videoGrabber.SetBufferSamples(false);
				DsError.ThrowExceptionForHR(hr);

				// Don't stop the stream after a grab
				hr = videoGrabber.SetOneShot(false);
				DsError.ThrowExceptionForHR(hr);

				// No callback until the capture is started
				hr = videoGrabber.SetCallback(null, 1);
				DsError.ThrowExceptionForHR(hr);

				b = true;
			}
			catch (Exception exception)
			{
				error = "ConfigureVideoSampleGrabber failed, error message: " + exception.Message;
			}
			return (b);
		}

		/// <summary>
		/// Same steps as the video grabber, fixed to PCM audio in WaveEx format.
		/// </summary>
		private bool ConfigureAudioSampleGrabber(ref string error)
		{
			bool b = false;
			int hr;
			AMMediaType media = new AMMediaType();
			try
			{
				// Set up the capture wave and data type
				media.majorType = MediaType.Audio;
				media.subType = MediaSubType.PCM;
				media.formatType = FormatType.WaveEx;

				// Configure the SampleGrabber with the media type
				hr = audioGrabber.SetMediaType(media);
				DsError.ThrowExceptionForHR(hr);
				DsUtils.FreeAMMediaType(media);
				media = null;

				// Turn off buffered samples
				hr = audioGrabber.SetBufferSamples(false);
				DsError.ThrowExceptionForHR(hr);

				// Don't stop the stream after a grab
				hr = audioGrabber.SetOneShot(false);
				DsError.ThrowExceptionForHR(hr);

				// No callback until the capture is started
				hr = audioGrabber.SetCallback(null, 0);
				DsError.ThrowExceptionForHR(hr);

				b = true;
			}
			catch (Exception exception)
			{
				error = "ConfigureAudioSampleGrabber failed, error message: " + exception.Message;
			}
			return (b);
		}

		/// <summary>
		/// The second argument 1 makes DirectShow call BufferCB, the method SampleGrabberCallback
		/// forwards to its bound handler.
		/// </summary>
		public bool StartCapture(ref string error)
		{
			bool b = false;
			try
			{
				int hr;

				hr = videoGrabber.SetCallback(videoSampleCallback, 1);
				DsError.ThrowExceptionForHR(hr);

				hr = audioGrabber.SetCallback(audioSampleCallback, 1);
				DsError.ThrowExceptionForHR(hr);

				b = true;
			}
			catch (Exception ex)
			{
				error = "Could not start Direct Show graph, error message: " + ex.Message;
			}
			return (b);
		}

		/// <summary>
		/// Builds the capture graph. It creates the builder objects, adds both device filters and
		/// configures the grabbers, and adds the MJPG decompressor only for MJPEG capture. Device
		/// formats are applied through IAMStreamConfig while the pins are still unconnected, then
		/// video and audio are connected to their grabbers. It finishes by recording the negotiated
		/// capture size in the app. Any failure leaves a message in error and returns false.
		/// </summary>
		private bool SetupGraph(ref string error)
		{
			bool b = false;
			try
			{
				graphBuilder = new FilterGraph() as IGraphBuilder;
				captureGraphBuilder = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;
				videoGrabber = new SampleGrabber() as ISampleGrabber;
				audioGrabber = new SampleGrabber() as ISampleGrabber;
				mediaControl = graphBuilder as IMediaControl;
				videoWindow = graphBuilder as IVideoWindow;
				mediaEventEx = graphBuilder as IMediaEventEx;
				videoGrabFilter = videoGrabber as IBaseFilter;
				audioGrabFilter = audioGrabber as IBaseFilter;

				int hr = captureGraphBuilder.SetFiltergraph(graphBuilder);
				DsError.ThrowExceptionForHR(hr);

				hr = graphBuilder.AddFilter(videoFilter, videoDevice.Name);
				DsError.ThrowExceptionForHR(hr);

				hr = graphBuilder.AddFilter(audioFilter, audioDevice.Name);
				DsError.ThrowExceptionForHR(hr);

				if(!ConfigureVideoSampleGrabber(ref error))
				{
					return (false);
				}

				if(!ConfigureAudioSampleGrabber(ref error))
				{
					return (false);
				}

				// if the video pixel format is MJPG, then we have to specify a variable to handle the decompression of the stream
				if (config.pixFmt == (int)VIDEO_CAPTURE_FORMAT.MJPEG)
				{
					mjpgDecompressor = new MjpegDec() as IBaseFilter;
					hr = graphBuilder.AddFilter(mjpgDecompressor, "MJPG Decompressor");
					DsError.ThrowExceptionForHR(hr);
				}

				hr = graphBuilder.AddFilter(videoGrabFilter, "Video Sample Grabber");
				DsError.ThrowExceptionForHR(hr);

				hr = graphBuilder.AddFilter(audioGrabFilter, "Audio Sample Grabber");
				DsError.ThrowExceptionForHR(hr);

				if (!SetVideoCaptureConfigParams(captureGraphBuilder, videoFilter, ref error))
					return (false);

				if (!SetAudioCaptureConfigParams(captureGraphBuilder, audioFilter, ref error))
					return (false);

				// Render the preview/record
				// Also set up MJPG decompression stuff
				if (config.pixFmt != (int)VIDEO_CAPTURE_FORMAT.MJPEG)
				{
					// Outside MJPEG mode mjpgDecompressor is null, so RenderStream connects the
					// capture pin to the grabber and adds any conversion filters it needs.
					hr = captureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Video, videoFilter, mjpgDecompressor, videoGrabFilter);
					DsError.ThrowExceptionForHR(hr);
				}
				else
				{
					// For MJPEG the pins are connected by hand: the camera's capture pin to the
					// decompressor input, and the decompressor output to the grabber input.
					IPin pinFrom, pinTo, inPin, outPin;

					// Find the main pins with connections
					pinFrom = DsFindPin.ByName(mjpgDecompressor, "XForm In");
					pinTo = DsFindPin.ByName(mjpgDecompressor, "XForm Out");

					// Find the unconnected filter pins
					inPin = DsFindPin.ByCategory(videoFilter, PinCategory.Capture, 0);
					outPin = DsFindPin.ByDirection(videoGrabFilter, PinDirection.Input, 0);

					// Connect the graph
					hr = graphBuilder.Connect(inPin, pinFrom);
					DsError.ThrowExceptionForHR(hr);
					hr = graphBuilder.Connect(pinTo, outPin);
					DsError.ThrowExceptionForHR(hr);
				}

				hr = captureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Audio, audioFilter, null, audioGrabFilter);
				DsError.ThrowExceptionForHR(hr);

				// save capture information for outside viewing
				SaveVideoSampleGrabberInfo(videoGrabber, ref error);

				b = true;
			}
			catch(Exception ex)
			{
				error = "Could not setup graph, error message: " + ex.Message;
			}

			return (b);
		}

		/// <summary>
		/// Reads the negotiated video type, stores the capture width and height in the app and
		/// writes a summary into error, on success as well. Stride is width times bytes per pixel,
		/// e.g. 1280 at 24 bits gives 3840, and fps is 10,000,000 / AvgTimePerFrame.
		/// </summary>
		private void SaveVideoSampleGrabberInfo(ISampleGrabber sampGrabber, ref string error)
		{
			int hr;
			int stride, w, h;
			AMMediaType media = new AMMediaType();

			hr = sampGrabber.GetConnectedMediaType(media);
			DsError.ThrowExceptionForHR(hr);

			if (media.formatType != FormatType.VideoInfo || media.formatPtr == IntPtr.Zero)
			{
				throw new NotSupportedException("Unknown Grabber Media Format");
			}

			// Grab the size info
			videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
			Marshal.FreeCoTaskMem(media.formatPtr); media.formatPtr = IntPtr.Zero;

			w = videoInfoHeader.BmiHeader.Width;
			h = videoInfoHeader.BmiHeader.Height;
			
			app.VideoCaptureWidth = w;
			app.VideoCaptureHeight = h;
			stride = w * (videoInfoHeader.BmiHeader.BitCount / 8);

			error = "SampleGrabber capture info.  width: " + w +
				"  height: " + (h) +
				"  fps: " + string.Format("{0:F3}", 10000000f / videoInfoHeader.AvgTimePerFrame) +
				"  stride: " + stride +
				"  format: " + media.subType;

			DsUtils.FreeAMMediaType(media);
			media = null;
		}

		/// <summary>
		/// Rewrites the audio pin format to 16-bit PCM with the configured channels and sample
		/// rate. Block align is channels * 2 and the byte rate is sample rate times that, e.g. mono
		/// at 44,100 Hz gives 2 and 88,200.
		/// </summary>
		private bool SetAudioCaptureConfigParams(ICaptureGraphBuilder2 capGraph, IBaseFilter capFilter, ref string error)
		{
			bool b = false;
			try
			{
				AMMediaType media;
				int hr;

				hr = capGraph.FindInterface(PinCategory.Capture, MediaType.Audio, capFilter, typeof(IAMStreamConfig).GUID, out object v);
				IAMStreamConfig audioStreamConfig = v as IAMStreamConfig;
				if (audioStreamConfig == null)
					throw new Exception("Failed to get IAMStreamConfig for audio.");

				// Retreive the media type and the audio structure
				hr = audioStreamConfig.GetFormat(out media);
				DsError.ThrowExceptionForHR(hr);

				// Copy the media structure into a custom structure
				WaveFormatEx waveFormat = new WaveFormatEx();

				// set wave info
				Marshal.PtrToStructure(media.formatPtr, waveFormat);
				//			note:		cbSize is 0 for PCM, there is no extra 'format' byte array after the structure
				waveFormat.wFormatTag = 1;
				waveFormat.nChannels = (short) config.channels;
				waveFormat.nSamplesPerSec = config.sampleRate;
				waveFormat.nBlockAlign = (short) ((config.channels * (16 / 8)));  // bits per sample / 8 * channels (using 16s for audio samples)
				waveFormat.nAvgBytesPerSec = waveFormat.nSamplesPerSec * waveFormat.nBlockAlign;
				waveFormat.wBitsPerSample = 16;
				waveFormat.cbSize = 0; 

				Marshal.StructureToPtr(waveFormat, media.formatPtr, false);				// Copy the custom structure back into the media structure

				hr = audioStreamConfig.SetFormat(media);										// Set the new format
				DsError.ThrowExceptionForHR(hr);

				DsUtils.FreeAMMediaType(media);
				media = null;

				b = true;
			}
			catch (Exception exception)
			{
				error = "SetAudioCaptureConfigParams failed, error message: " + exception.Message;
			}
			return (b);
		}

		/// <summary>
		/// Sets the capture pin subtype from config.pixFmt, and its size from config.inWidth and
		/// inHeight when they are positive.
		/// </summary>
		private bool SetVideoCaptureConfigParams(ICaptureGraphBuilder2 capGraph, IBaseFilter capFilter, ref string error)
		{
			bool b = false;
			try
			{
				AMMediaType media;
				int hr;

				hr = capGraph.FindInterface(PinCategory.Capture, MediaType.Video, capFilter, typeof(IAMStreamConfig).GUID, out object v);
				IAMStreamConfig videoStreamConfig = v as IAMStreamConfig;
				if (videoStreamConfig == null)
					throw new Exception("Failed to get IAMStreamConfig for video.");

				// Retrieve the media type and the video structure
				//				colour space,bit Count
				hr = videoStreamConfig.GetFormat(out media);
				DsError.ThrowExceptionForHR(hr);

				// set the video format in our media structure
				media.subType = GetMediaSubTypeForCaptureOutput((VIDEO_CAPTURE_FORMAT)config.pixFmt);

				// set the config parameters 
				int videoStreamConfigCapSize = 0;
				int videoStreamConfigCapCount = 0;
				hr = videoStreamConfig.GetNumberOfCapabilities(out videoStreamConfigCapCount, out videoStreamConfigCapSize);
				DsError.ThrowExceptionForHR(hr);

				// Copy the media structure into a custom structure
				VideoInfoHeader videoInfoHeader = new VideoInfoHeader();
				Marshal.PtrToStructure(media.formatPtr, videoInfoHeader);
				if(config.inWidth > 0)
				{
					videoInfoHeader.BmiHeader.Width = config.inWidth;
				}
				if(config.inHeight > 0)
				{
					videoInfoHeader.BmiHeader.Height = config.inHeight;
				}

				// Unless capture settings are forced, the size is then overridden to 1280x720, so
				// the automatic path always asks the camera for that size.
				if(!app.ForceCaptureSettings)
				{
					videoInfoHeader.BmiHeader.Width = 1280;
					videoInfoHeader.BmiHeader.Height = 720;
				}

				Console.WriteLine("SetVideoCaptureConfigParams - Resolution:Width{0}xHeight{1}", videoInfoHeader.BmiHeader.Width, videoInfoHeader.BmiHeader.Height);
				Marshal.StructureToPtr(videoInfoHeader, media.formatPtr, false);

				// Set the new format
				hr = videoStreamConfig.SetFormat(media);
				DsError.ThrowExceptionForHR(hr);

				DsUtils.FreeAMMediaType(media);
				media = null;

				b = true;
			}
			catch(Exception exception)
			{
				error = "SetVideoCaptureConfigParams failed, error message: " + exception.Message;
			}
			return (b);
		}

		private bool CreateFilters(ref string error)
		{
			if (!CreateFilter(videoDevice, out videoFilter, ref error))
				return (false);
			if (!CreateFilter(audioDevice, out audioFilter, ref error))
				return (false);
			return (true);
		}

		/// <summary>
		/// Binds the device moniker to a filter. On failure the message goes into error, filter
		/// stays null and the result is false.
		/// </summary>
		private static bool CreateFilter(DsDevice device, out IBaseFilter filter, ref string error)
		{
			bool b = false;
			Object devObj = null;
			filter = null;
			try
			{
				Guid iid = typeof(IBaseFilter).GUID;
				device.Mon.BindToObject(null, null, ref iid, out devObj);
				filter = (IBaseFilter)devObj;
				devObj = null;
				b = true;
			}
			catch (Exception exception)
			{
				error = exception.Message;

				if (devObj != null)
					Marshal.ReleaseComObject(devObj);

				devObj = null;
			}
			return (b);
		}

		/// <summary>
		/// Stops the capture callbacks, runs the preview shutdown hook if set, detaches graph
		/// notifications and releases the COM objects; exceptions are swallowed.
		/// </summary>
		private void CloseInterfaces()
		{
			try
			{
				// Stop the capture/encode/send graph
				StopCapture();

				// stop the preview
				if (funcCaptureShutdown != null) funcCaptureShutdown();

				if (mediaEventEx != null)
					mediaEventEx.SetNotifyWindow(IntPtr.Zero, WM_GRAPHNOTIFY, IntPtr.Zero);

				CloseComObjects();
			}
			catch { }
		}

		/// <summary>
		/// Releases each COM reference and nulls its field, so a second call does nothing. The grab
		/// filters are the grabber objects seen through another interface, so only their fields are
		/// cleared.
		/// </summary>
		private void CloseComObjects()
		{
			if (mediaControl != null)
			{
				Marshal.ReleaseComObject(mediaControl); mediaControl = null;
			}

			if (mediaEventEx != null)
			{
				Marshal.ReleaseComObject(mediaEventEx); mediaEventEx = null;
			}

			if (videoWindow != null)
			{
				Marshal.ReleaseComObject(videoWindow); videoWindow = null;
			}

			if (graphBuilder != null)
			{
				Marshal.ReleaseComObject(graphBuilder); graphBuilder = null;
			}

			if (captureGraphBuilder != null)
			{
				Marshal.ReleaseComObject(captureGraphBuilder); captureGraphBuilder = null;
			}

			videoGrabFilter = null;
			if (videoGrabber != null)
			{
				Marshal.ReleaseComObject(videoGrabber); videoGrabber = null;
			}
			if (videoFilter != null)
			{
				Marshal.ReleaseComObject(videoFilter); videoFilter = null;
			}
			if(mjpgDecompressor != null)
			{
				Marshal.ReleaseComObject(mjpgDecompressor); mjpgDecompressor = null;
			}

			audioGrabFilter = null;
			if (audioGrabber != null)
			{
				Marshal.ReleaseComObject(audioGrabber); audioGrabber = null;
			}
			if (audioFilter != null)
			{
				Marshal.ReleaseComObject(audioFilter); audioFilter = null;
			}
		}

		/// <summary>
		/// Removing the callbacks stops frames from reaching CallbackVideoGrabber and
		/// CallbackAudioGrabber; the graph itself is not stopped here. A failure is logged and
		/// shown in an error dialog.
		/// </summary>
		public bool StopCapture()
		{
			bool b = false;

			ErrorManager.LogMessage(4, "Stop capture callback");
			try
			{
				int hr;
				// removing the callback will also stop the thread if running
				hr = videoGrabber.SetCallback(null, 0);
				DsError.ThrowExceptionForHR(hr);
				hr = audioGrabber.SetCallback(null, 0);
				DsError.ThrowExceptionForHR(hr);
				b = true;
			}
			catch (Exception ex)
			{
				string msg = "Could not stop Direct Show capture, error message: " + ex.Message;
				ErrorManager.LogError(1, errHeader + msg);
				StandardDialogs.ShowError(msg, "Capture (DirectShow) error");
			}

			return (b);
		}

		public bool ToggleBroadcast()
		{
			if (isBroadcasting)
				return StopBroadcast();
			else
			{
				return StartBroadcast();
			}
		}

		/// <summary>
		/// Normalises config before encoding. It applies forced settings, clamps the bitrate to
		/// 50..3000 and rounds it down to a multiple of 50, picks the output resolution by bitrate
		/// tier and aspect ratio, and snaps fps to a supported rate. Example: 1175 with widescreen
		/// becomes 1150 and 852x480. When the camera exposes IAMStreamConfig, each capability is
		/// trial-applied and the best working one sets the capture size. Settings are saved on
		/// every path.
		/// </summary>
		private void CreateValidSettings()
		{
			if (app.ForceBroadcastSettings)
			{
				config.outWidth = app.ForceBroadcastWidth;
				config.outHeight = app.ForceBroadcastHeight;
				config.bitrate = app.ForceBroadcastBitRate;
				config.fps = app.ForceBroadcastFrameRate;
			}

			if (config.bitrate < MIN_BITRATE)
				config.bitrate = MIN_BITRATE;
			if (config.bitrate > MAX_BITRATE)
				config.bitrate = MAX_BITRATE;

			//	round bitrate down to nearest 50
			if (config.bitrate % MIN_BITRATE != 0)
				config.bitrate = config.bitrate - (config.bitrate % MIN_BITRATE);

			app.outputResolution = RESOLUTION.NONE;
			if (config.bitrate >= MIN_BITRATE_VERY_HIGH_QUALITY)
			{
				if (app.AspectRatio == "widescreen")
				{
					app.outputResolution = RESOLUTION.RES_1280X720;
					config.outWidth = 1280;
					config.outHeight = (720);
				}
				else
				{
					//	in case they select high res 4:3, the highest is 640x480
					config.bitrate = MIN_BITRATE_VERY_HIGH_QUALITY;
					app.outputResolution = RESOLUTION.RES_640X480;
					config.outWidth = 640;
					config.outHeight = (480);
				}
			}
			else if (config.bitrate >= MIN_BITRATE_MEDIUM_HIGH_QUALITY)
			{
				if (app.AspectRatio == "widescreen")
				{
					app.outputResolution = RESOLUTION.RES_852X480;
					config.outWidth = (852);
					config.outHeight = (480);
				}
				else
				{
					app.outputResolution = RESOLUTION.RES_640X480;
					config.outWidth = 640;
					config.outHeight = (480);
				}
			}
			else if (config.bitrate >= MIN_BITRATE_HIGH_QUALITY)
			{
				if (app.AspectRatio == "widescreen")
				{
					app.outputResolution = RESOLUTION.RES_640X360;
					config.outWidth = (640);
					config.outHeight = (360);
				}
				else
				{
					app.outputResolution = RESOLUTION.RES_640X480;
					config.outWidth = 640;
					config.outHeight = (480);
				}
			}
			else if (config.bitrate >= MIN_BITRATE_MEDIUM_QUALITY)
			{
				if (app.AspectRatio == "widescreen")
				{
					//	in case they select medium quality, 16:9
					//	480x270 is the largest
					app.outputResolution = RESOLUTION.RES_480X270;
					config.outWidth = (480);
					config.outHeight = (270);
				}
				else
				{
					app.outputResolution = RESOLUTION.RES_480X360;
					config.outWidth = (480);
					config.outHeight = (360);
				}
			}
			else
			{
				if (app.AspectRatio == "widescreen")
				{
					app.outputResolution = RESOLUTION.RES_320X180;
					config.outWidth = (320);
					config.outHeight = (180);
				}
				else
				{
					app.outputResolution = RESOLUTION.RES_320X240;
					config.outWidth = (320);
					config.outHeight = (240);
				}
			}

			// Rates other than 8, 10, 12, 15, 20, 25 or 30 rise to the next listed value, and
			// anything above 30 becomes 30; e.g. 18 becomes 20 and 60 becomes 30.
			if (!(config.fps == 8 || config.fps == 10 || config.fps == 12 || config.fps == 15 || config.fps == 20 || config.fps == 25 || config.fps == 30))
			{
				config.fps = config.fps < 8 ? 8 : config.fps < 10 ? 10 : config.fps < 12 ? 12 : config.fps < 15 ? 15 : (config.fps < 20 ? 20 : (config.fps < 25 ? 25 : 30));
			}

			//	if device supports stream config, test the configurations to make sure they work
			if (!HasIAMStreamConfig(videoDevice))
			{
				app.SaveSettings();
				return;
			}
			ArrayList configs;
			RetrieveVideoCapabilities(videoDevice, out configs);

			AVSettings settings = new AVSettings();
			settings.audioDeviceName = audioDevice.Name;
			settings.videoDeviceName = videoDevice.Name;
			settings.bitrate = config.bitrate;
			settings.audioBitrate = config.audioBitrate;
			settings.outputFPS = config.fps;
			settings.channels = config.channels;
			settings.outputResolution = app.outputResolution;
			settings.streamConfigAvailable = true;

			// TestSettings returns true when a working capability was chosen; only then is the
			// capture size replaced.
			bool better = TestSettings(videoDevice, configs, ref settings);

			if (better)
			{
				//	if we find a better setting, use it
				config.inWidth = settings.videoCaptureWidth;
				config.inHeight = settings.videoCaptureHeight;
			}

			if (configs.Count == 0)
			{
				app.SaveSettings();
				return;
			}
				
			app.SaveSettings();
		}

		/// <summary>
		/// Tries up to three servers. After a failure, GetNextVideoManager(true) removes the head
		/// of the cluster, which is the server the failed attempt used, so the next StartFmsServer
		/// takes the following one. Success starts the FMS monitor thread, and an exception stops
		/// the broadcast.
		/// </summary>
		private bool TryStartFmsServer(bool isReconnect)
		{
			bool b = false;
			try
			{
				b = StartFmsServer(isReconnect);
				if (!b)
				{
					if (GetNextVideoManager(true))
					{
						// try the next server
						b = StartFmsServer(isReconnect);
						if (!b)
						{
							if (GetNextVideoManager(true))
							{
								// try the next server
								b = StartFmsServer(isReconnect);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				b = false;
				this.errorMessage = "Exception in TryStartFmsServer(). " + ex.Message;
				app.WriteChat(errorMessage, true);
				ErrorManager.LogError(1, errorMessage);
				StopBroadcast();
			}

			if (b)
			{
				confirmBroadcastThread = new Thread(new ThreadStart(ConfirmBroadcastThread));
				confirmBroadcastThread.Name = "Confirm Broadcast check " + fms.PublicName;
				confirmBroadcastThread.Start();
			}
			return (b);
		}

		/*
		 * This is the function that is called when an FMS server is being spun up
		 */
		private bool StartFmsServer(bool isReconnect)
		{
			// Takes the current head of the cluster without removing it; the rest follows the same
			// steps as StartABRServer.
			bool b = GetNextVideoManager(false);
			if (b)
			{
				if (videoEncodingThread != null)
					AbortVideoThread();

				if (audioEncodingThread != null)
					AbortAudioThread();

				if (sendThread != null)
					AbortSendThread();

				if (confirmBroadcastThread != null)
					AbortConfirmBroadcastThread();

				elapsedMillis = 0;
				timeBroadcastStarted = DateTime.UtcNow;
				ticksAtStart = 0;
				frameCount = 0;
				frameCountActual = 0;

				b = SetupEncoder();
			}

			if (b)
			{
				ResetBuffers();

				isBroadcasting = true;

				if (videoEncodingThread != null)
					AbortVideoThread();

				if (audioEncodingThread != null)
					AbortAudioThread();

				videoEncodingThread = new Thread(new ThreadStart(VideoEncodingFunction));
				videoEncodingThread.Name = "Video Encoding";
				audioEncodingThread = new Thread(new ThreadStart(AudioEncodingFunction));
				audioEncodingThread.Name = "Audio Encoding";

				sendThread = new Thread(new ThreadStart(SendFunction));
				sendThread.Name = "Send";

				videoEncodingThread.Start();
				audioEncodingThread.Start();
				sendThread.Start();
			}

			return (b);
		}
		private void OnTimedEvent(Object source, ElapsedEventArgs e)
		{
		}

		/*
		 * This is the entry point to use FMLE
		 */
		public bool StartBroadcastFMLE()
		{
			RESOLUTION res = app.OutputResolution;
			bool b = false;

			disconnects = 0;

			GetDimensionsForResolution(res, out this.broadcastedWidth, out this.broadcastedHeight);

			double uploadSpeed = app.FirstSpeedTestUploadSpeed;
			double latency = app.FirstSpeedTestLatency;

			if (!app.HasSpeedTestBeforeLogin)
			{
				b = DoPreBroadcastTasks(out uploadSpeed, out latency);
				if (!b)
					return (false);
				app.FirstSpeedTestUploadSpeed = uploadSpeed;
				app.FirstSpeedTestLatency = latency;
			}
			else
			{
				uploadSpeed = app.FirstSpeedTestUploadSpeed;
				latency = app.FirstSpeedTestLatency;
			}

			// Picks the FMS the FMLE encoder will push to; no encoder inside this app is set up in
			// this mode.
			b = DoPreBroadcastTasksWithoutSpeedTest();
			if (b)
				b = TryStartFmsServerFMLE(uploadSpeed);

			if (b)
				Console.WriteLine("Start FMLE Broadcast created on {0}", timeBroadcastStarted);

			return (b);
		}

		/*
		 * This is the entry point to use External Software with RTMP target location
		 */
		public bool StartBroadcastExternal()
		{
			RESOLUTION res = app.OutputResolution;

			disconnects = 0;

			GetDimensionsForResolution(res, out this.broadcastedWidth, out this.broadcastedHeight);

			double uploadSpeed = app.FirstSpeedTestUploadSpeed;
			double latency = app.FirstSpeedTestLatency;
			// A speed test from before login counts as success; otherwise the test must pass.
			bool b = app.HasSpeedTestBeforeLogin;
			if (!b)
				b = DoPreBroadcastTasks(out uploadSpeed, out latency);
			if (!b)
				return (b);

			DoPreBroadcastTasksWithoutSpeedTest();

			b = TryStartFmsServerExternal(uploadSpeed);

			return (b);
		}

		/// <summary>
		/// Stores the speed for the FMLE profile and turns any exception into a stopped broadcast.
		/// </summary>
		public bool TryStartFmsServerFMLE(double modifiedUploadSpeed, bool reconnect = false)
		{
			System.Console.WriteLine("TryStartFmsServerFMLE has started.");
			this.modifiedUploadSpeed = modifiedUploadSpeed;

			bool b = false;

			try
			{
				b = StartFmsServerFMLE(reconnect);
			}
			catch (Exception ex)
			{
				b = false;
				errorMessage = "Exception in TryStartFmsServerFMLE(). " + ex.Message;
				app.WriteChat(errorMessage, true);
				ErrorManager.LogError(1, errorMessage);
				StopBroadcast();
			}
			return (b);
		}

		/// <summary>
		/// Writes an FMLE profile for the chosen FMS and launches FMLE's command-line tool with it.
		/// The user then confirms through the external dialog, and the stream is verified,
		/// registered with a chat manager and given an FMLE monitor thread. A failure after launch
		/// stops the broadcast and shows errorMessage in chat.
		/// </summary>
		public bool StartFmsServerFMLE(bool reconnect = false)
		{
			bool b = true;

			string fmsURL = "Error";
			string streamName = "Error";

			// Only one monitor may run; a live one is reported and aborted first.
			if (broadcastThread != null)
			{
				if (broadcastThread.IsAlive)
				{
					ServerErrorReporter.ReportError(626, "model_id=" + app.Performer.Id + "&server=" + EgressServerHostname + "&error_text=" + HttpUtility.UrlEncode("A broadcast thread named '" + broadcastThread.Name + "' is already running. Aborting before starting broadcast thread to " + EgressServerHostname + "."));
					ErrorManager.LogMessage(2, "Another broadcast-thread is already running!!!");
					broadcastThread.Abort();
				}
				broadcastThread = null;
			}


			string filePath = null;
			if (b)
			{
				filePath = app.GetFMLEConfigPath();
			}
			if (b)
			{
				app.GetFMLEParams(fms, out fmsURL, out streamName);
				b = app.CreateFMLESettings(modifiedUploadSpeed, fmsURL, streamName);
				Console.WriteLine("Streaming FMLE to the following : " + fmsURL);
			}

			int wait;

			if (b)
			{
				// The previously launched encoder is killed and waited for up to 10 s, 20 checks
				// 500 ms apart.
				if (lastFMLEProcess != null)
				{
					int processId = lastFMLEProcess.Id;
					try
					{
						lastFMLEProcess.Kill();
						wait = 0;
						while (!lastFMLEProcess.HasExited && wait < 20)
						{
							System.Threading.Thread.Sleep(500);
							wait++;
						}
					}
					catch (Exception err)
					{
						ErrorManager.LogError(1, err.Message);
					}
					lastFMLEProcess = null;
				}
				// Running encoder processes are recorded so the new one can be told apart after
				// launch; if any exist, the user must confirm or the start is cancelled.
				System.Diagnostics.Process[] existing;
				existing = System.Diagnostics.Process.GetProcessesByName("FlashMediaLiveEncoder");
				if (existing.Length != 0)
				{
					if (MessageBox.Show("Make sure FMLE isn't already running and click OK.", "Stop FMLE", MessageBoxButton.OKCancel, MessageBoxImage.Hand) != MessageBoxResult.OK)
						return false;
				}

				// Known install locations are checked first, then the configured location; if none
				// is found, the start fails with a dialog.
				string fmleCommandPath = "";

				// Figure out the best path to use for FMLECmd
				// Check a few of the standard path possibilities first
				if (File.Exists(@"C:\Program Files (x86)\Adobe\Flash Media Live Encoder 3.2\FMLECmd.exe")) {
					fmleCommandPath = @"C:\Program Files (x86)\Adobe\Flash Media Live Encoder 3.2\FMLECmd.exe";
				} else if (File.Exists(@"C:\Program Files\Adobe\Flash Media Live Encoder 3.2\FMLECmd.exe")) {
					fmleCommandPath = @"C:\Program Files\Adobe\Flash Media Live Encoder 3.2\FMLECmd.exe";
				} else if (File.Exists(@"C:\Program Files (x86)\Adobe\Flash Media Live Encoder 3.1\FMLECmd.exe")) {
					fmleCommandPath = @"C:\Program Files (x86)\Adobe\Flash Media Live Encoder 3.1\FMLECmd.exe";
				} else if (File.Exists(@"C:\Program Files\Adobe\Flash Media Live Encoder 3.1\FMLECmd.exe")) {
					fmleCommandPath = @"C:\Program Files\Adobe\Flash Media Live Encoder 3.1\FMLECmd.exe";

				// Fall back to the configured location if all of the above fails
				} else if(app.FmleLocation != "" && File.Exists(app.FmleLocation))
				{
					fmleCommandPath = app.FmleLocation;
				} else {
					StandardDialogs.ShowError("Unable to locate Flash Media Live Encoder installation.", "Can't Find FMLE");
					return false;
				}

				Process fmlecmd = new Process()
				{
					StartInfo =
					{
						FileName = fmleCommandPath,
						Arguments = "/g /p \"" + filePath + "\""
					}
				};
				fmlecmd.Start();

				// Polls once a second for up to 10 s and stops as soon as any encoder process is
				// running. The first one not in the earlier list becomes lastFMLEProcess, so it
				// can be shut down later.
				wait = 0;
				while (wait < 10)
				{
					System.Diagnostics.Process[] fmleProcess;
					fmleProcess = System.Diagnostics.Process.GetProcessesByName("FlashMediaLiveEncoder");
					if (fmleProcess.Length == 0)
					{
						System.Threading.Thread.Sleep(1000);
						wait++;
					}
					else
					{
						bool found;
						foreach (System.Diagnostics.Process processNew in fmleProcess)
						{
							found = false;
							foreach (System.Diagnostics.Process process in existing)
							{
								if (process.Id == processNew.Id)
								{
									found = true;
									break;
								}
							}
							if (!found)
							{
								lastFMLEProcess = processNew;
								break;
							}
						}
						break;
					}
				}
				// The dialog's answer decides whether the broadcast goes on; cancelling leaves
				// errorMessage as "Broadcast cancelled."
				b = app.ShowExternalDialog(true, null, null);
				if (!b)
				{
					this.isBroadcasting = false;
				}
			}

			if (b)
			{
				app.WriteChat("Verifying broadcast to " + fms.PublicName + "...", false);

				b = ConfirmFirstFlashBroadcast();

				if (!b)
				{
					string error;
					// After a failed check, the report also states whether a direct connection
					// test to the host on port 1935 worked and how long it took.
					long time = Internet.TestConnect(fms.PublicName, 1935, out error);
					if (time < 0)
						error = "The Performer App also failed to directly initiate a socket connection to " + fms.PublicName + ". Error message: " + error;
					else
						error = "The Performer App could however directly connect to " + fms.PublicName + " (time to connect = " + time + "ms).";
					errorMessage += "\n" + error;

					ServerErrorReporter.ReportError(618, "model_id=" + app.Performer.Id + "&server=" + fms.PublicName + "&error_text=" + HttpUtility.UrlEncode(errorMessage));
					StandardDialogs.ShowError("The Performer App was unable to verify that your stream is being broadcast. Please make sure you have copied all the information to the correct places and have started broadcasting.", "Unable to Verify Broadcast.");
				}
			}
			else
			{
				errorMessage = "Broadcast cancelled.";
			}

			if (b)
				b = SendBroadcastInfo();

			if (b)
			{

				broadcastThread = new Thread(new ThreadStart(ConfirmFMLEConnectionThread));
				broadcastThread.Name = "Broadcast check " + fms.PublicName;
				broadcastThread.Start();

				app.WriteChat("You are now broadcasting.", false);
				this.isBroadcasting = true;
			}
			else
			{
				app.WriteChat(errorMessage, false);

				this.isBroadcasting = false;
				StopBroadcast();
			}

			return (b);
		}
		/*
		 * This is the entry point to use External Software with RTMP target location
		 */
		public bool TryStartFmsServerExternal(double modifiedUploadSpeed, bool reconnect = false)
		{
			System.Console.WriteLine("TryStartFmsServerExternal has started.");
			this.modifiedUploadSpeed = modifiedUploadSpeed;

			bool b = false;

			try
			{
				b = StartFmsServerExternal(reconnect);
			}
			catch (Exception ex)
			{
				b = false;
				errorMessage = "Exception in TryStartFmsServerFMLE(). " + ex.Message;
				app.WriteChat(errorMessage, true);
				ErrorManager.LogError(1, errorMessage);
				StopBroadcast();
			}
			return (b);
		}
		/// <summary>
		/// Like the FMLE path, but the user runs their own encoder: the dialog shows the FMS URL
		/// and stream name instead of launching a process. A previously launched FMLE process is
		/// still killed first.
		/// </summary>
		public bool StartFmsServerExternal(bool reconnect = false)
		{
			bool b = true;

			string fmsURL = "Error";
			string streamName = "Error";

			if (broadcastThread != null)
			{
				if (broadcastThread.IsAlive)
				{
					ServerErrorReporter.ReportError(626, "model_id=" + app.Performer.Id + "&server=" + EgressServerHostname + "&error_text=" + HttpUtility.UrlEncode("A broadcast thread named '" + broadcastThread.Name + "' is already running. Aborting before starting broadcast thread to " + EgressServerHostname + "."));
					ErrorManager.LogMessage(2, "Another broadcast-thread is already running!!!");
					broadcastThread.Abort();
				}
				broadcastThread = null;
			}
			app.GetFMLEParams(fms, out fmsURL, out streamName);

			int wait;
			if (lastFMLEProcess != null)
			{
				int processId = lastFMLEProcess.Id;
				try
				{
					lastFMLEProcess.Kill();
					wait = 0;
					while (!lastFMLEProcess.HasExited && wait < 20)
					{
						System.Threading.Thread.Sleep(500);
						wait++;
					}
				}
				catch (Exception err)
				{
					ErrorManager.LogError(1, err.Message);
				}
				lastFMLEProcess = null;
			}
			b = app.ShowExternalDialog(false, fmsURL, streamName);
			Console.WriteLine("Streaming External to the following : " + fmsURL);


			if (!b)
			{
				this.isBroadcasting = false;
			}

			if (b)
			{
				app.WriteChat("Verifying broadcast to " + fms.PublicName + "...", false);

				b = ConfirmFirstFlashBroadcast();

				if (!b)
				{
					string error;
					long time = Internet.TestConnect(fms.PublicName, 1935, out error);
					if (time < 0)
						error = "The Performer App also failed to directly initiate a socket connection to " + fms.PublicName + ". Error message: " + error;
					else
						error = "The Performer App could however directly connect to " + fms.PublicName + " (time to connect = " + time + "ms).";
					errorMessage += "\n" + error;

					ServerErrorReporter.ReportError(618, "model_id=" + app.Performer.Id + "&server=" + fms.PublicName + "&error_text=" + HttpUtility.UrlEncode(errorMessage));
					StandardDialogs.ShowError("The Performer App was unable to verify that your stream is being broadcast. Please make sure you have copied all the information to the correct places and have started broadcasting.", "Unable to Verify Broadcast.");
				}
			}
			else
			{
				errorMessage = "Broadcast cancelled.";
			}

			if (b)
				b = SendBroadcastInfo();

			if (b)
			{

				broadcastThread = new Thread(new ThreadStart(ConfirmExternalConnectionThread));
				broadcastThread.Name = "Broadcast check " + fms.PublicName;
				broadcastThread.Start();

				app.WriteChat("You are now broadcasting.", false);
				this.isBroadcasting = true;
			}
			else
			{
				app.WriteChat(errorMessage, false);

				this.isBroadcasting = false;
				StopBroadcast();
			}

			return (b);
		}

		/*
		 * Sends the broadcast information to a chat manager, trying up to 5 managers
		 */
		private bool SendBroadcastInfo()
		{
			bool b = false;
			ChatManager cm;
			app.LoadChatManagers(out cm);
			if (cm != null)
			{
				int tries = 0;
				string lastError = "";
				string lastServer = "";
				// A failing manager is removed from app.ChatManagers and another active one is
				// looked up, so each retry goes to a different manager. Single throws unless
				// exactly one manager has that name.
				while (!b && cm != null && tries < 5)
				{
					tries++;
					ErrorManager.LogMessage(3, logHeader + "Sending BroadcastInfo to " + cm.PublicName + ".");
					b = cm.SendBroadcastInfo(app.Performer.Id, fms.PublicName, "hls-live", broadcastedWidth, broadcastedHeight);
					if (!b)
					{
						ErrorManager.LogError(2, errHeader + "Failed to send broadcast-info to  " + cm.PublicName + " (attempt " + tries + ").");
						lastError = cm.ErrorMessage;
						lastServer = cm.PublicName;
						string failedName = cm.PublicName;
						ChatManager failed = app.ChatManagers.Single(manager => manager.PublicName == failedName);
						app.ChatManagers.Remove(failed);
						b = ChatManager.FindActiveChatManager(app.ChatManagers, out cm);
					}
				}
				if (!b)
					errorMessage = "Failed sending broadcast information to Chat Manager " + lastServer + ". " + tries + " attempts were made. " + lastError;
			}
			else
			{
				errorMessage = "No Chat Manager found, couldn't send BroadcastInfo.";
			}
			return (b);
		}

		/*
		 * Sometimes there will be delay after FMLE has connected, before that event gets reported by the stream monitor,
		 * which leads to the Performer App reporting disconnects.In the initial confirmation of the broadcast, let's be 
		 * more patient so we don't cause false positives for DISCONNECTS during application setup.
		 */
		private bool ConfirmFirstFlashBroadcast()
		{
			bool b = false;
			int i;
			// Up to 12 checks, with a 10 s wait after each failure that pumps UI messages every
			// second, so a full failure takes about 120 s. Success clears errorMessage.
			for (i = 0; i < 12; i++)
			{
				b = ConfirmBroadcast();
				if (b)
				{
					Trace.WriteLine(i.ToString() + "  Broadcasting started!");
					break;
				}
				else
				{
					Trace.WriteLine(i.ToString() + "  Not broadcasting: " + errorMessage);
					for (int j = 0; j < 10; j++)
					{
						System.Windows.Forms.Application.DoEvents();
						System.Threading.Thread.Sleep(1000);
					}
				}
			}
			if (b)
				errorMessage = "";
			else
				errorMessage = "Broadcast-verification failed (" + 12 + " attempts were made). Message from server: " + errorMessage;
			return b;
		}

		/// <summary>
		/// Pings the FMS relay for this performer. A start time that differs from broadcastStarted
		/// means a new broadcast. Before chat login the first one is only logged and later ones
		/// count as disconnects; after login the chat server gets an update with the host, the size
		/// and the last audio and video ticks. The new time is then stored. With no FMS the result
		/// is false.
		/// </summary>
		private bool ConfirmBroadcast()
		{
			ErrorManager.LogMessage(5, "Broadcaster.ConfirmBroadcast() started");
			bool b = false;
			long tmpBroadcastStarted = 0;
			if (fms != null)
			{
				b = fms.PingFmsRelay(app.Performer.Id, out tmpBroadcastStarted);
				ErrorManager.LogMessage(5, "Broadcaster.ConfirmBroadcast() PingFMSRelay: " + fms.PublicName + " Time Started Broadcast = " + tmpBroadcastStarted.ToString());

				if (b)
				{
					if (tmpBroadcastStarted != this.broadcastStarted)
					{
						string text = Conversion.TimestampToText(tmpBroadcastStarted);
						if (!app.IsOnChat)
						{
							// we will rely on the initial message to start a new cluster and set up things for a chat when the chat interface is brought up
							if (broadcastStarted == -1)
							{
								ErrorManager.LogMessage(4, logHeader + "Initial broadcast detected. Started at " + text);
								Console.WriteLine(logHeader + "Initial broadcast detected. Started at " + text);
							}
							else
							{
								disconnects++;
								ErrorManager.LogMessage(4, logHeader + "Disconnect detected (" + disconnects + "), although model not yet logged in. New broadcast to " + fms.PublicName + " started at " + text);
								Console.WriteLine(logHeader + "Disconnect detected (" + disconnects + "), although model not yet logged in. New broadcast to " + fms.PublicName + " started at " + text);
							}
						}
						else
						{
							// if performer has logged onto chat, we need to alert CS to performer's connection 
							// with the new server
							string reason = "confirm broadcast sending new location to chat server.";
							ErrorManager.LogMessage(3, logHeader + "Disconnect detected (" + disconnects + "). New broadcast to " + fms.PublicName + " started at " + timeBroadcastStarted.ToString() + " reason: " + reason);
							Console.WriteLine("ConfirmBroadcast - Disconnect detected (" + disconnects + "). New broadcast to " + fms.PublicName + " started at " + timeBroadcastStarted.ToString() + " reason: " + reason);
							int width, height;
							GetDimensionsForResolution(app.OutputResolution, out width, out height);
							PerformerUpdateVideoRequestPayload payload = new PerformerUpdateVideoRequestPayload
							{
								VideoDisconnects = disconnects.ToString(),
								VideoHostName = fms.PublicName,
								Width = width,
								Height = height,
								Reason = reason,
								LastAudio = lastAudioTick,
								LastVideo = lastVideoTick
							};
							disconnectReason = "unknown";
							byte[] data;
							JsonChat.CreateRequest(3010, payload, out data);
							app.SendCommandToCS(data);
						}
						broadcastStarted = tmpBroadcastStarted;
					}
				}

				if (!b)
				{
					errorMessage = fms.ErrorMessage;
					ErrorManager.LogMessage(5, "Broadcaster.ConfirmBroadcast() errorMessage = " + errorMessage);
					Console.WriteLine("Broadcaster.ConfirmBroadcast() errorMessage = " + errorMessage);
				}
			}
			if (fms == null)
			{
				ErrorManager.LogMessage(5, "Broadcaster.ConfirmBroadcast() fms is null");
				Console.WriteLine("Broadcaster.ConfirmBroadcast() fms is null");
			}
			return (b);
		}

		/// <summary>
		/// Same logic as ConfirmBroadcast, but it resolves the egress host through DNS on every
		/// call and pings that host; the update payload also carries the ingest host.
		/// </summary>
		private bool ConfirmABRBroadcast()
		{
			ErrorManager.LogMessage(5, "Broadcaster.ConfirmBroadcast() started");
			bool b = false;
			long tmpBroadcastStarted = 0;
			if (egressServer != null && egressServer != "")
			{
				System.Net.IPHostEntry he = System.Net.Dns.GetHostEntry(egressServer);
				FMS egressFms = new FMS(he.AddressList[0], 51200, 52201, egressServer);
				b = egressFms.PingFmsRelay(app.Performer.Id, out tmpBroadcastStarted);
				ErrorManager.LogMessage(5, "Broadcaster.ConfirmBroadcast() PingABRFMSRelay: " + egressServer + " Time Started Broadcast = " + tmpBroadcastStarted.ToString());

				if (b)
				{
					if (tmpBroadcastStarted != this.broadcastStarted)
					{
						string text = Conversion.TimestampToText(tmpBroadcastStarted);
						if (!app.IsOnChat)
						{
							// we will rely on the initial message to start a new cluster and set up things for a chat when the chat interface is brought up
							if (broadcastStarted == -1)
							{
								ErrorManager.LogMessage(4, logHeader + "Initial broadcast detected. Started at " + text);
								Console.WriteLine(logHeader + "Initial broadcast detected. Started at " + text);
							}
							else
							{
								disconnects++;
								ErrorManager.LogMessage(4, logHeader + "Disconnect detected (" + disconnects + "), although model not yet logged in. New broadcast to " + egressServer + " started at " + text);
								Console.WriteLine(logHeader + "Disconnect detected (" + disconnects + "), although model not yet logged in. New broadcast to " + egressServer + " started at " + text);
							}
						}
						else
						{
							// if performer has logged onto chat, we need to alert CS to performer's connection 
							// with the new server
							string reason = "confirm broadcast sending new location to chat server.";
							ErrorManager.LogMessage(3, logHeader + "Disconnect detected (" + disconnects + "). New broadcast to " + egressServer + " started at " + timeBroadcastStarted.ToString() + " reason: " + reason);
							Console.WriteLine("ConfirmBroadcast - Disconnect detected (" + disconnects + "). New broadcast to " + egressServer + " started at " + timeBroadcastStarted.ToString() + " reason: " + reason);
							int width, height;
							GetDimensionsForResolution(app.OutputResolution, out width, out height);
							PerformerUpdateVideoRequestPayload payload = new PerformerUpdateVideoRequestPayload
							{
								VideoDisconnects = disconnects.ToString(),
								VideoHostName = egressServer,
								IngestVideoHostName = ingestServer,
								Width = width,
								Height = height,
								Reason = reason,
								LastAudio = lastAudioTick,
								LastVideo = lastVideoTick
							};
							disconnectReason = "unknown";
							byte[] data;
							JsonChat.CreateRequest(3010, payload, out data);
							app.SendCommandToCS(data);
						}
						broadcastStarted = tmpBroadcastStarted;
					}
				}

				if (!b)
				{
					errorMessage = egressFms.ErrorMessage;
					ErrorManager.LogMessage(5, "Broadcaster.ConfirmBroadcast() errorMessage = " + errorMessage);
					Console.WriteLine("Broadcaster.ConfirmBroadcast() errorMessage = " + errorMessage);
				}
			}
			if (egressServer == null || egressServer == "")
			{
				ErrorManager.LogMessage(5, "Broadcaster.ConfirmBroadcast() ABR Server is null");
				Console.WriteLine("Broadcaster.ConfirmBroadcast() ABR Server is null");
			}
			return (b);
		}

		/// <summary>
		/// Monitor for FMLE mode: the same four-check cycle as ConfirmBroadcastThread with 5 s
		/// gaps, recovering through RelocateThread.
		/// </summary>
		private void ConfirmFMLEConnectionThread()
		{
			String url = fms.PublicName;
			ErrorManager.LogMessage(3, logHeader + "Starting \"check broadcast\"-thread for " + url + ".");
			try
			{
				bool b;
				while (true)
				{
					b = this.ConfirmBroadcast();
					if (!b)
					{
						if (!app.UseFMLE)
						{
							System.Threading.Thread.Sleep(5000);
						}
						else
						{
							System.Threading.Thread.Sleep(5000);
						}
						b = this.ConfirmBroadcast();
					}
					if (!b)
					{
						if (!app.UseFMLE)
						{
							System.Threading.Thread.Sleep(5000);
						}
						else
						{
							System.Threading.Thread.Sleep(5000);
						}
						b = this.ConfirmBroadcast();
					}

					if (!b)
					{
						if (!app.UseFMLE)
						{
							System.Threading.Thread.Sleep(5000);
						}
						else
						{
							System.Threading.Thread.Sleep(5000);
						}
						b = this.ConfirmBroadcast();
					}
					if (b)
						System.Threading.Thread.Sleep(5000);
					else
						break;				// error
				}
				string msg = "Broadcast verification indicates performer " + app.Performer.Name + " has been disconnected from " + url + ", error message: " + errorMessage;
				ErrorManager.LogError(3, errHeader + msg);
				ServerErrorReporter.ReportError(611, "model_id=" + app.Performer.Id + "&server=" + url + "&error_text=" + HttpUtility.UrlEncode(msg));
				//	tell user he has been disconnected
				app.WriteChat("You have been disconnected from the Flash Media Server (" + url + ").", true);
				disconnectReason = "consecutive failures - confirm fmle broadcast";
				AbortRelocateThread();
				relocateThread = new Thread(new ThreadStart(RelocateThread));
				relocateThread.Name = "New FMS";
				relocateThread.Start();
			}
			catch (ThreadAbortException)
			{
				ErrorManager.LogMessage(5, logHeader + "\"Check broadcast\"-thread aborted.");
			}
			catch (Exception ex)
			{
				this.errorMessage = "Unhandled exception in \"check broadcast\"-thread, exiting. Error:" + ex.Message;
				ErrorManager.LogError(1, errHeader + errorMessage);
			}
			finally
			{
				ErrorManager.LogMessage(3, logHeader + "Ending " + url + " \"check broadcast\"-thread.");
			}
		}

		/// <summary>
		/// Monitor for external mode, with the same cycle and recovery as
		/// ConfirmFMLEConnectionThread.
		/// </summary>
		private void ConfirmExternalConnectionThread()
		{
			String url = fms.PublicName;
			ErrorManager.LogMessage(3, logHeader + "Starting \"check broadcast\"-thread for " + url + ".");
			try
			{
				bool b;
				while (true)
				{
					b = this.ConfirmBroadcast();
					if (!b)
					{
						if (!app.UseExternal)
						{
							System.Threading.Thread.Sleep(5000);
						}
						else
						{
							System.Threading.Thread.Sleep(5000);
						}
						b = this.ConfirmBroadcast();
					}
					if (!b)
					{
						if (!app.UseExternal)
						{
							System.Threading.Thread.Sleep(5000);
						}
						else
						{
							System.Threading.Thread.Sleep(5000);
						}
						b = this.ConfirmBroadcast();
					}

					if (!b)
					{
						if (!app.UseExternal)
						{
							System.Threading.Thread.Sleep(5000);
						}
						else
						{
							System.Threading.Thread.Sleep(5000);
						}
						b = this.ConfirmBroadcast();
					}
					if (b)
						System.Threading.Thread.Sleep(5000);
					else
						break;				// error
				}
				string msg = "Broadcast verification indicates performer " + app.Performer.Name + " has been disconnected from " + url + ", error message: " + errorMessage;
				ErrorManager.LogError(3, errHeader + msg);
				ServerErrorReporter.ReportError(611, "model_id=" + app.Performer.Id + "&server=" + url + "&error_text=" + HttpUtility.UrlEncode(msg));
				//	tell user he has been disconnected
				app.WriteChat("You have been disconnected from the Flash Media Server (" + url + ").", true);
				disconnectReason = "consecutive failures - confirm external broadcast";
				AbortRelocateThread();
				relocateThread = new Thread(new ThreadStart(RelocateThread));
				relocateThread.Name = "New FMS";
				relocateThread.Start();
			}
			catch (ThreadAbortException)
			{
				ErrorManager.LogMessage(5, logHeader + "\"Check broadcast\"-thread aborted.");
			}
			catch (Exception ex)
			{
				this.errorMessage = "Unhandled exception in \"check broadcast\"-thread, exiting. Error:" + ex.Message;
				ErrorManager.LogError(1, errHeader + errorMessage);
			}
			finally
			{
				ErrorManager.LogMessage(3, logHeader + "Ending " + url + " \"check broadcast\"-thread.");
			}
		}

		/*
		 * END Functions related to FMLE
		 */



		/* ******* ENCODING FUNCTIONS ******* */
		[HandleProcessCorruptedStateExceptions]
		private bool SetupEncoder()
		{
			// Builds the native encoder for the current ingest/egress pair and allocates the
			// buffer rings; returns true when a codec handle exists. An existing codec and its
			// buffers are freed first, so a restart replaces them.
			if (codecPtr != IntPtr.Zero)
			{
				DeinitAudioBuffers();
				DeinitAudioPool();
				DeinitCurrentAudioBuffer();
				DeinitEncoder();
				DeinitVideoBuffers();
				DeinitVideoPool();
			}
			// Defaults used when no configured quality level's title equals app.EncodingQuality; a
			// matching level replaces all of them.
			App.VideoQualityLevel qWorking;
			qWorking.title = "default";
			qWorking.profile = "main";
			qWorking.level = "3.1";
			qWorking.gopSize = 2;
			qWorking.keyIntMin = 2;
			qWorking.bFrameMult = .5f;
			qWorking.bFrameAdd = 1;
			qWorking.scThreshold = 0;
			qWorking.maxRate = 1.0;
			qWorking.subme = 1;
			qWorking.refs = 3;
			qWorking.loopFilter = true;
			qWorking.rcBufferSize = 1.0;
			qWorking.meMethod = "";
			qWorking.preset = "superfast";
			qWorking.tune = "zerolatency";
			qWorking.weightp = "none";
			qWorking.partitions = "";
			qWorking.deblock = "";
			qWorking.eventName = "hls-live2";
			qWorking.weightb = "";
			qWorking.threads = "";
			qWorking.mbTree = "1";
			qWorking.rcLookahead = "10";
			qWorking.sliceMaxSize = "";
			qWorking.aqMode = "";
			qWorking.aqStrength = "";
			qWorking.directPred = "";
			qWorking.fpsHigh = 20;
			qWorking.fpsMed = 15;
			qWorking.fpsLow = 15;
			qWorking.newCallback = false;
			qWorking.frameBased = false;
			qWorking.slicedThreads = false;
			qWorking.intraRefresh = false;
			qWorking.cabac = false;
			qWorking.closedGOP = true;
			for (var i = 0; i < app.ConfigInfo.videoQualityLevels.Count; i++)
			{
				App.VideoQualityLevel qWork = (App.VideoQualityLevel)app.ConfigInfo.videoQualityLevels[i];
				if (qWork.title.CompareTo(app.EncodingQuality) == 0)
				{
					Console.WriteLine("***Setup Encoder/Start FMS server: " + qWork.title + " is equal to " + app.EncodingQuality + "***");
					qWorking = qWork;
					break;
				}
			}

			gopSize = (int)qWorking.gopSize;
			// The event name is the level's eventName, with "-" and the frame rate appended for
			// frame-based levels; e.g. "hls-live2" stays as it is, or becomes "hls-live2-20" at 20
			// fps when frame-based.
			this.liveEventName = String.Format("{0}{1}{2}", qWorking.eventName, qWorking.frameBased ? "-" : "", qWorking.frameBased ? app.FrameRate.ToString() : "");

			if (app.ForceBroadcastSettings)
			{
				config.outWidth = app.ForceBroadcastWidth;
				config.outHeight = app.ForceBroadcastHeight;
				config.bitrate = app.ForceBroadcastBitRate;
				config.fps = app.ForceBroadcastFrameRate;
			}

			// Stream and file names both pair the performer id with the egress host.
			string fms_url = app.Performer.Id + "-" + egressServer + ".f4v";
			string file_url = "mp4:" + app.Performer.Id + "-" + egressServer + ".f4v";

			// Adobe required metadata format in XML encoded string.
			// XML encoded metada is embedded in .f4v when streamed.
			// Spaces must be escaped as \20 because of how ffmpeg passes the metadata on to the RTMP connection
			// Remember, XML encoded strings are not quoted like JSON, if you quote, it will show in the player
			XmlDocument metadataDoc;
			XmlElement rootNode, modelId, fps, current_fps, modelName, bitrate, bitrate2, imgQuality, aDeviceName, vDeviceName, widthNode, heightNode,
					   audioInOpen, widescreenNode, disconnectsNode, vcodec, h264, audioEnabled;

			// Metadata under a custom_data root: model, frame rate, bitrate (written twice),
			// device names, the capture width and height rather than the output size, and codec
			// flags.
			metadataDoc = new XmlDocument();
			rootNode = metadataDoc.CreateElement("custom_data");
			metadataDoc.AppendChild(rootNode);
			// Naming convention must be followed to work correctly with AAFS edge server.
			modelId = metadataDoc.CreateElement("model_id");
			modelId.InnerText = app.Performer.Id.ToString();
			rootNode.AppendChild(modelId);
			fps = metadataDoc.CreateElement("fps");
			fps.InnerText = config.fps.ToString();
			rootNode.AppendChild(fps);
			current_fps = metadataDoc.CreateElement("current_fps");
			current_fps.InnerText = config.fps.ToString();
			rootNode.AppendChild(current_fps);
			modelName = metadataDoc.CreateElement("model_name");
			modelName.InnerText = app.Performer.Name;
			rootNode.AppendChild(modelName);
			bitrate = metadataDoc.CreateElement("bitrate");
			bitrate.InnerText = config.bitrate.ToString();
			rootNode.AppendChild(bitrate);
			bitrate2 = metadataDoc.CreateElement("bitrate");
			bitrate2.InnerText = config.bitrate.ToString();
			rootNode.AppendChild(bitrate2);
			imgQuality = metadataDoc.CreateElement("image_quality");
			imgQuality.InnerText = "0";
			rootNode.AppendChild(imgQuality);

			//This is done in place to prevent problems with device names having spaces in them which causes unknown problems with ffmpeg
			string vDevice = app.VideoDevice != null ? app.VideoDevice.Name : "unknown";
			string aDevice = app.AudioDevice != null ? app.AudioDevice.Name : "unknown";

			if (vDevice == null)
				vDevice = "unknown";
			if (aDevice == null)
				aDevice = "unknown";
			// Fixed names replace the device names in every case; the ASCII round trip below would
			// turn any non-ASCII character into '?'.
			vDevice = "video";
			aDevice = "audio";

			byte[] vByteArray = System.Text.Encoding.ASCII.GetBytes(vDevice);
			byte[] aByteArray = System.Text.Encoding.ASCII.GetBytes(aDevice);
			String utfVideoDeviceName = System.Text.Encoding.ASCII.GetString(vByteArray, 0, vByteArray.Length);
			String utfAudioDeviceName = System.Text.Encoding.ASCII.GetString(aByteArray, 0, aByteArray.Length);

			aDeviceName = metadataDoc.CreateElement("audio_device");
			aDeviceName.InnerText = utfAudioDeviceName;
			rootNode.AppendChild(aDeviceName);
			vDeviceName = metadataDoc.CreateElement("video_device");
			vDeviceName.InnerText = utfVideoDeviceName;
			rootNode.AppendChild(vDeviceName);
			widthNode = metadataDoc.CreateElement("width");
			widthNode.InnerText = app.VideoCaptureWidth.ToString();
			rootNode.AppendChild(widthNode);
			heightNode = metadataDoc.CreateElement("height");
			heightNode.InnerText = app.VideoCaptureHeight.ToString();
			rootNode.AppendChild(heightNode);
			audioInOpen = metadataDoc.CreateElement("audio_in_open");
			rootNode.AppendChild(audioInOpen);
			widescreenNode = metadataDoc.CreateElement("widescreen");
			rootNode.AppendChild(widescreenNode);
			disconnectsNode = metadataDoc.CreateElement("disconnects");
			disconnectsNode.InnerText = "0";
			rootNode.AppendChild(disconnectsNode);
			vcodec = metadataDoc.CreateElement("video_codec");
			vcodec.InnerText = "5";
			rootNode.AppendChild(vcodec);
			h264 = metadataDoc.CreateElement("h264");
			h264.InnerText = "true";
			rootNode.AppendChild(h264);
			audioEnabled = metadataDoc.CreateElement("audio_enabled");
			audioEnabled.InnerText = "true";
			rootNode.AppendChild(audioEnabled);

			string metadataDocStr;
			metadataDocStr = metadataDoc.OuterXml.ToString();
			// Escaping happens after serialising because the whole document becomes a single
			// conn=S: value.
			metadataDocStr = metadataDocStr.Replace(" ", @"\20");

			// The RTMP URL is followed by space-separated options: buffer, then four conn=S:
			// values (a hex MD5 of performer id, ingest host and a fixed string; the ingest file
			// name; a role string; the metadata), then flashVer with its spaces written as \20.
			string streamUrl =
            "rtmp://"
			+ ingestServer
			+ "/live/"
			+ fms_url
			+ "/"
			+ file_url
			+ "?adbe-live-event="
			+ liveEventName
			+ " buffer=0"
			+ " conn="
			+ "S:"
			+ Crypt.ByteArrayToHexString(Crypt.MD5hash(app.Performer.Id + ingestServer + "STREAM_AUTH_SALT"))
			+ " conn=" + "S:"
			+ app.Performer.Id + "-" + ingestServer + ".f4v"
			+ " conn=S:broadcaster"
			+ " conn=" + "S:"
			+ metadataDocStr
			+ " flashVer=FMLE/3.0\\20(compatible;\\20FMSc/1.0)";

			Console.WriteLine("Streaming INTERNAL to the following :" + "rtmp://" + ingestServer + "/live/" + fms_url);
			
			StringBuilder bufStreamUrl = new StringBuilder(streamUrl);
			var buflenStreamUrl = streamUrl.Length;
			try
			{
				StringBuilder profile = new StringBuilder(qWorking.profile);
				StringBuilder level = new StringBuilder(qWorking.level);
				StringBuilder deblock = new StringBuilder(qWorking.deblock);
				StringBuilder weightp = new StringBuilder(qWorking.weightp);
				StringBuilder preset = new StringBuilder(qWorking.preset);
				StringBuilder tune = new StringBuilder(qWorking.tune);
				StringBuilder partitions = new StringBuilder(qWorking.partitions);
				StringBuilder meMethod = new StringBuilder(qWorking.meMethod);
				//Variables for tune paramaters
				StringBuilder weightb = new StringBuilder(qWorking.weightb);
				StringBuilder threads = new StringBuilder(qWorking.threads);
				StringBuilder mbTree = new StringBuilder(qWorking.mbTree);
				StringBuilder rcLookaheadDefault = new StringBuilder(qWorking.rcLookahead);
				StringBuilder sliceMaxSize = new StringBuilder(qWorking.sliceMaxSize);
				StringBuilder aqMode = new StringBuilder(qWorking.aqMode);
				StringBuilder aqStrength = new StringBuilder(qWorking.aqStrength);
				StringBuilder directPred = new StringBuilder(qWorking.directPred);

				StringBuilder encodeError = new StringBuilder(1024);

				if (app.ShowDebugInfo)
				{
					app.WriteChatDebug("SetupEncoder() -  Sample Rate: " + config.sampleRate + " Audio Bitrate: " + config.audioBitrate + " Channels: " + config.channels);
				}

				// At 44,100 Hz, sampleRate / 1024 gives 43 audio packets, so at 20 fps
				// packetsPerSecond is 63.
				millisPerFrame = 1000.0 / config.fps;
				audioPacketsPerFrame = config.sampleRate / 1024;
				packetsPerSecond = config.fps + audioPacketsPerFrame;
				// note - for the SetupVideoEncoder, a gop (normal) setting of X frames, means that a key (I) frame is sent every X frames.
				//			keyIntMin is really the GOP (min) value, usually set to about 10% of gop.
				Console.WriteLine("SetupEncoder() -  Video Capture Width: " + app.VideoCaptureWidth + " Video Capture Height: " + app.VideoCaptureHeight + " Inwidth: " + config.inWidth +
					" Inheight: " + config.inHeight + " Outwidth: " + config.outWidth + " Outheight: " + config.outHeight + " Video Bitrate: " +
					config.bitrate + " Audio Bitrate: " + config.audioBitrate + " Channels: " + config.channels + " PixFmt: " + config.pixFmt + " FPS: " + config.fps + " SampleRate: " + config.sampleRate + " CaptureInterval: " + app.CaptureInterval + " Video Format: " + bestFormat);
				ErrorManager.LogError(5, "SetupEncoder() -  Video Capture Width: " + app.VideoCaptureWidth + " Video Capture Height: " + app.VideoCaptureHeight + " Inwidth: " + config.inWidth +
					" Inheight: " + config.inHeight + " Outwidth: " + config.outWidth + " Outheight: " + config.outHeight + " Video Bitrate: " +
					config.bitrate + " Audio Bitrate: " + config.audioBitrate + " Channels: " + config.channels + " PixFmt: " + config.pixFmt + " FPS: " + config.fps + " SampleRate: " + config.sampleRate + " CaptureInterval: " + app.CaptureInterval + " Video Format: " + bestFormat);
				codecPtr = SetupVideoEncoder(
					config.outWidth,
					config.outHeight,
					app.VideoCaptureWidth,
					app.VideoCaptureHeight,
					config.pixFmt,
					config.fps,
					(int)qWorking.gopSize,
					(float)qWorking.keyIntMin,
					qWorking.bFrameMult,
					qWorking.bFrameAdd,
					qWorking.scThreshold,
					config.bitrate,
					(float)qWorking.maxRate,
					(float)qWorking.rcBufferSize,
					profile,
					profile.Length,
					level,
					level.Length,
					deblock,
					deblock.Length,
					partitions,
					partitions.Length,
					weightp,
					weightp.Length,
					preset,
					preset.Length,
					tune,
					tune.Length,
					meMethod,
					meMethod.Length,
					weightb,
					weightb.Length,
					threads,
					threads.Length,
					mbTree,
					mbTree.Length,
					rcLookaheadDefault,
					rcLookaheadDefault.Length,
					sliceMaxSize,
					sliceMaxSize.Length,
					aqMode,
					aqMode.Length,
					aqStrength,
					aqStrength.Length,
					directPred,
					directPred.Length,
					qWorking.subme,
					qWorking.refs,
					qWorking.loopFilter,
					config.deinterlace,
					qWorking.slicedThreads,
					qWorking.intraRefresh,
					qWorking.cabac,
					qWorking.closedGOP,
					config.sampleRate,
					config.audioBitrate,
					config.channels,
					bufStreamUrl,
					buflenStreamUrl,
					encodeError,
					encodeError.Capacity);

				numVideoBufferMisses = 0;
				// Ring sizes: audio gets 2 * ((sampleRate * 2) / bytesPerAudioFrame) slots, each
				// allocated now; e.g. 44,100 Hz with 2048 bytes per frame gives 2 * 43 = 86. Video
				// gets fps / 2 slots, e.g. 10 at 20 fps, and their data is allocated on first use
				// in IngestVideo.
				if (codecPtr != IntPtr.Zero)
				{
					nbAudioFrames = 0;
					bytesPerAudioFrame = GetBytesPerAudioFrame(codecPtr);

					int nAudioBuffers = 2 * ((config.sampleRate * 2) / this.bytesPerAudioFrame);
					int nVideoBuffers = (config.fps) / 2;

					aBuffers = new AVBuffer[nAudioBuffers];
					vBuffers = new AVBuffer[nVideoBuffers];

					for (int i = 0; i < nAudioBuffers; i++)
					{
						aBuffers[i] = new AVBuffer();
						AVBuffer b = aBuffers[i];
						b.bufferData = AllocateBufferData(this.bytesPerAudioFrame);
						b.bufferDataSize = this.bytesPerAudioFrame;
						b.used = 0;
					}

					for (int i = 0; i < nVideoBuffers; i++)
					{
						vBuffers[i] = new AVBuffer();
						AVBuffer b = vBuffers[i];
						b.used = 0;
					}
				}
				else
				{
					// Without a codec, the library's last error is printed and the method returns
					// false below.
					StringBuilder err = new StringBuilder(2048);
					getLastError(err, 2048);
					Console.WriteLine(err.ToString());
				}
			}
			catch (DllNotFoundException ex)
			{
				this.errorMessage = "Unable to load DLL: -- " + ex.Message;
				return (false);
			}
			catch (Exception ex)
			{
				this.errorMessage = "Unable to initialize video encoder -- " + ex.Message;
				return (false);
			}

			return (codecPtr != IntPtr.Zero);
		}

		private bool StopVideoStream()
		{
			return (false);
		}

		/* ******* AUDIO CAPTURE/ENCODE FUNCTIONS ******* */
		public void SetVideoGrabberCallback(SampleGrabberCallback.GrabberCallback callbackFunc)
		{
			videoSampleCallback.SetGrabberCallback(callbackFunc);
		}

		public void SetAudioGrabberCallback(SampleGrabberCallback.GrabberCallback callbackFunc)
		{
			audioSampleCallback.SetGrabberCallback(callbackFunc);
		}

		/// <summary>
		/// Runs on the DirectShow streaming thread for every video sample; the attribute lets the
		/// catch below receive access violations raised in native code. The frame is converted to
		/// an RGB24 preview and copied into the bitmap through a synchronous Dispatcher.Invoke, so
		/// the capture thread waits for the UI. While broadcasting, the frame then goes to the
		/// broadcast path. Without a preview converter, frames are ignored.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		public int CallbackVideoGrabber(double sampleTime, IntPtr pBuffer, int bufferLen)
		{
			if (this.previewData != IntPtr.Zero)
			{
				try
				{
					bool okay = true;
					int outsize = MakePreview(this.previewData, pBuffer, bufferLen);
					if (outsize < 0)
					{
						Console.WriteLine("Bad preview result.");
						okay = false;
						
					}
					IntPtr outdata = GetPreviewImage(this.previewData);

					if (outdata == IntPtr.Zero)
					{
						Console.WriteLine("No preview data returned.");
						okay = false;
					}
				
					if(okay)
					{
						// Example: a 1280x720 preview copies 2,764,800 bytes per frame.
						byte[] colorData = new byte[previewWidth * previewHeight * 3];

						Marshal.Copy(outdata, colorData, 0, previewWidth * previewHeight * 3);

						App.Current.Dispatcher.Invoke((Action)(() =>
						{
							previewBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, previewWidth, previewHeight), colorData, (previewWidth * 3), 0);
						}));
					}
				
					// A failed preview does not block broadcasting; only an exception above skips
					// it.
					if (isBroadcasting)
					{
						HandleBroadcastVideoFrame(sampleTime, pBuffer, bufferLen);
					}

					return 0;
				}
				catch (AccessViolationException accEx)
				{
					ErrorManager.LogError(1, errHeader + "AccessViolationException (" + ++memoryProblems + ", error: " + accEx.Message);
				}
				catch (Exception ex)
				{
					ErrorManager.LogError(1, errHeader + "Exception in MakePreview, error message: " + ex.Message + ", source: " + ex.Source);
				}
			}
			return 0;
		}

		// this function interprets the video frame and decides how many frameNumbers to increment
		// this attempts to fix the timestamp and make the broadcast frame rate match the requested rate
		public int HandleBroadcastVideoFrame(double sampleTime, IntPtr pBuffer, int bufferLen)
		{
			// might be an initial callback that could come before resetBuffers() is called
			if (pBuffer == IntPtr.Zero || bufferLen == 0)
				return (0);

			videoTicks = DateTime.UtcNow.Ticks;
			lastVideoTick = videoTicks;

			// The first frame after a restart anchors time; frameCount -1 makes its increment
			// produce frame 0.
			if (ticksAtStart == 0)
			{
				ticksAtStart = videoTicks;
				frameCount = -1;
				frameCountActual = 0;
			}
			frameCountActual++;
			long elapsed = (videoTicks - ticksAtStart);
			// take into account truncation of fixed-point ns timestamps
			elapsed /= 10000;				// to ms
			// Expected frame number from wall-clock time, e.g. 20 fps after 500 ms gives 10.
			double shouldBeFrame = config.fps * (elapsed / 1000.0);

			// Example at 20 fps and 500 ms: if frameCount is already 10, the next number would be
			// 11, a full frame ahead, so this frame is dropped. If it is 8, the next would be 9, a
			// frame behind, so frameCount jumps to 10 and the missing numbers become gaps.
			// Otherwise it rises by one.
			if (frameCount + 1L - shouldBeFrame >= 1.0)
			{
				double fps = (double) frameCountActual / ((elapsed) / 1000.0);
				// drop the frame, too close to the ideal
				return (0);
			}
			else if (shouldBeFrame - (frameCount + 1L) >= 1.0)
			{
				// increment more than one, as enough frames have been 
				// dropped to fit the ideal fps
				frameCount = (long) shouldBeFrame;
			}
			else
			{
				// increment regularly
				frameCount++;
			}

			// A full ring is counted as a miss inside IngestVideo; the encoder is woken either
			// way.
			IngestVideo((UInt64)frameCount, pBuffer, bufferLen);

			dataToProcess.Set();

			return (0);
		}

		/// <summary>
		/// Timestamps audio in whole seconds since the first video frame, since the cast truncates
		/// (2.9 s becomes 2), and ingests it at the app's level, or 0 when muted.
		/// </summary>
		public int HandleBroadcastAudioFrame(double sampleTime, IntPtr pBuffer, int bufferLen)
		{
			string error;
			long tick = DateTime.UtcNow.Ticks;
			lastAudioTick = tick;
			// Until the first video frame sets ticksAtStart, audio counts from time 0.
		    double timestamp = (ticksAtStart == 0) ? 0 : (double)(tick - ticksAtStart) / 10000000;
			IngestAudio((UInt64)timestamp, pBuffer, bufferLen, (app.AudioMuted ? 0 : app.AudioLevel), out error);

			if (audioCallBackCount == 30 && app.ShowDebugInfo)
				app.WriteChatDebug("HandleBroadAF()  Audio Muted =" + app.AudioMuted + " Audio Level =" + app.AudioLevel + " Auto Unmute =" + app.AutoUnmuteAudio + " ERROR =" + error);

			audioToProcess.Set();

			return (0);
		}

		/// <summary>
		/// Audio callback on the DirectShow thread; samples are ignored unless broadcasting.
		/// </summary>
		public int CallbackAudioGrabber(double sampleTime, IntPtr pBuffer, int bufferLen)
		{
			if (isBroadcasting)
			{
				HandleBroadcastAudioFrame(sampleTime, pBuffer, bufferLen);
				audioCallBackCount++;
				if (audioCallBackCount == 50 && app.ShowDebugInfo)
				{
					app.WriteChatDebug("CallbackAudio sample time = " + sampleTime);
					audioCallBackCount = 1;
				}
			}
			return (0);
		}

		/// <summary>
		/// The server-selection half of DoPreBroadcastTasks without the speed tests; fms is set on
		/// success.
		/// </summary>
		private bool DoPreBroadcastTasksWithoutSpeedTest()
		{
			ErrorManager.LogMessage(3, "DoPreBroadcastTasks() - invoked...");

			// retrieve the list of video managers
			ErrorManager.LogMessage(3, "Using test fms? " + FMS.UseTestFMS.ToString() + ", previous fms server name = " + oldFmsServerName.ToString());
			bool b;
			if (FMS.UseTestFMS || oldFmsServerName == "")
				b = FMS.GetOriginFms(app.Performer.Id, out fmsList, "");
			else
				b = FMS.GetOriginFms(app.Performer.Id, out fmsList, oldFmsServerName);

			//	keep trying until a FMS we can connect to properly is found
			int tries = 0;
			if (b)
			{
				string error;
				string hostname = "";

				bool retryFms = true;
				while (retryFms && fmsList.Count >= tries)
				{
					tries++;
					app.ClusterId = FMS.GetBestCluster(app.Performer.Id, fmsList, out error, out hostname);
					if (app.ClusterId < 0)
					{
						ErrorManager.LogMessage(3, "Failed to get server {0} to connect properly, will remove and try another one.", hostname);
						Console.WriteLine("Failed to get server {0} to connect properly, will remove and try another one.", hostname);
						if (!FMS.GetOriginFms(app.Performer.Id, out fmsList, hostname))
						{
							errorMessage = "Couldn't retrieve cluster id, no up and running Flash Media Servers found.";
							if (error.Length > 0)
								errorMessage += "\nError from last server: " + error;
							return (b = false);
						}
					}
					else
					{
						retryFms = false;
					}
				}
				if (app.ClusterId < 0)
				{
					errorMessage = "Couldn't retrieve cluster id, no up and running Flash Media Servers found.";
					return (false);
				}
			}

			if (b)
				b = GetNextVideoManager(false);
			else
				errorMessage = "Failed to retrieve list of Flash Media Servers.";

			return b;
		}
		/// <summary>
		/// Video worker: waits up to one frame time for a signal when nothing is ready, then
		/// encodes ready slots until the ring is empty or an encode fails. Ten failed encodes
		/// without a success between them stop the broadcast and start RelocateABRThread.
		/// videoThreadExited is set when the loop ends.
		/// </summary>
		public void VideoEncodingFunction()
		{
			string error;
			// e.g. 50 ms at 20 fps; the timeout lets the loop notice isBroadcasting turning false
			// without a signal.
			int videoSleepMs = (1000 / config.fps);

			int totalErrors = 0;

			videoThreadExited = false;

			while (isBroadcasting)
			{
				if (vNumFramesReady <= 0)
					dataToProcess.WaitOne(videoSleepMs, false);

				while ((isBroadcasting) && (vNumFramesReady > 0))
				{
					if (DoVideoEncoding(out error, ref dataToSend))
					{
						totalErrors = 0;

						dataToSend.Set();
					}
					else
					{
						totalErrors++;
						break;
					}
				}

				if ((totalErrors >= 10) && (isBroadcasting))
				{
					isBroadcasting = false;
					elapsedMillis = 0;
					disconnectReason = "consecutive failures - video";
					AbortRelocateThread();
					Console.WriteLine("VideoEncodingFunction: AbortRelocatThread called");
					ErrorManager.LogError(5, "VideoEncodingFunction: AbortRelocatThread called");
					relocateThread = new Thread(new ThreadStart(RelocateABRThread));
					relocateThread.Name = "New FMS";
					relocateThread.Start();
					break;
				}

				if (!isBroadcasting)
					break;
			}

			videoThreadExited = true;
		}

		/// <summary>
		/// Audio worker: waits up to 450 ms for a signal, encodes every ready slot and signals the
		/// sender after each. Encode failures are not counted, so audio never starts a relocation.
		/// </summary>
		public void AudioEncodingFunction()
		{
			string error = "";

			audioThreadExited = false;

			while (isBroadcasting)
			{
				if (aNumFramesReady <= 0)
				{
					audioToProcess.WaitOne(450, false);
				}

				if (!isBroadcasting)
					break;

				while (aNumFramesReady > 0)
				{
					DoAudioEncoding(out error, ref dataToSend);
					dataToSend.Set();
				}

				if (!isBroadcasting)
					break;
			}

			audioThreadExited = true;
		}

		/// <summary>
		/// Sender: waits on dataToSend while the queue is empty, then sends in batches. Failed
		/// packets add to totalErrors and a batch without failures resets it; ten or more stop the
		/// broadcast and start RelocateABRThread. Packets still queued are freed on exit.
		/// </summary>
		private void SendFunction()
		{
			this.bytesTransferred = 0;
			int totalErrors = 0;
			string error;
			int sentBytes;
			int sentPackets;
			int failedPackets;

			sendThreadExited = false;

			while (isBroadcasting)
			{
				// wait for some packets to show up
				if (packetQueue.Count <= 0)
				{
					// The wait has no timeout; AbortSendThread sets the event so the loop can see
					// isBroadcasting turn false.
					dataToSend.WaitOne();
				}

				while (packetQueue.Count > 0)
				{
					failedPackets = SendPackets(out error, out sentBytes, out sentPackets);

					GetError();

					if (error != "")
					{
						ErrorManager.LogError(5, "Broadcaster.SendFunction was called and had error: " + error);
						Console.WriteLine("Broadcaster.SendFunction was called and had error: " + error);
					}

					// A failed batch reports the read-and-clear send error for the egress host;
					// bytes are added only for batches without failures.
					if (failedPackets > 0)
					{
						Console.WriteLine("Broadcaster.SendFunction was called becuase of video sendpackets failed");
						ErrorManager.LogError(5, "Broadcaster.SendFunction and this error occurred becuase of video sendpackets failed");
						app.ReportSendError(LastSendError, EgressServerHostname);
						totalErrors += failedPackets;
					}
					else
					{
						totalErrors = 0;
						this.bytesTransferred += (UInt64)sentBytes;
					}

					if (!isBroadcasting)
						break;
				}

				if ((totalErrors >= 10) && (isBroadcasting))
				{
					GetError();
					isBroadcasting = false;
					elapsedMillis = 0;
					disconnectReason = "consecutive failures - send";
					AbortRelocateThread();
					Console.WriteLine("SendFunction RelocateThread: start");
					ErrorManager.LogError(5, "SendFunction RelocateThread: start");
					relocateThread = new Thread(new ThreadStart(RelocateABRThread));
					relocateThread.Name = "New FMS";
					relocateThread.Start();
					break;
				}

				if (!isBroadcasting)
					break;
			}

			FreePackets();

			sendThreadExited = true;
		}

		/// <summary>
		/// Moves the queue into packetQueue2 under the lock, then sends each packet outside it.
		/// Returns the number of failed packets, while bytesTransferred and packetsSent count
		/// successes. Packets handed to sendPacket are not freed here; whatever is left in
		/// packetQueue2 after an exception is freed.
		/// </summary>
		public int SendPackets(out string message, out int bytesTransferred, out int packetsSent)
		{
			int ret = 0;
			message = "";
			AVPacket tempPacket = null;
			bytesTransferred = 0;
			packetsSent = 0;

			try
			{
				long packetsInQueue = numVideoInSendQueue;
				numVideoInSendQueue = 0;
				int size;
				int err;

				lock (packetQueueLock)
				{
					while (packetQueue.Count > 0)
					{
						packetQueue2.Enqueue(packetQueue.Dequeue());
					}
				}

				// Example: 20 queued video packets at 20 fps is 1000 ms of video, which is logged
				// as a backlog.
				if (packetsInQueue > 0)
				{
					double bufferedMillis = millisPerFrame * packetsInQueue;
					if (bufferedMillis >= 1000)
					{
						ErrorManager.LogError(5, "SendPackets() is backing up - Currently this video time in buffer size is " + bufferedMillis + " Number of video to send is " + packetsInQueue);
						Console.WriteLine("SendPackets() is backing up - Currently this video time in buffer size is " + bufferedMillis + " Number of video to send is " + packetsInQueue);
					}
				}
				while (packetQueue2.Count > 0)
				{
					tempPacket = packetQueue2.Dequeue();

					if (tempPacket.pkt != IntPtr.Zero)
					{
						try
						{
							size = PacketSize(tempPacket.pkt);
							err = sendPacket(this.codecPtr, tempPacket.pkt, this.sendError, 1024);
							if (err < 0)
							{
								lastSendError = err;
								ret += 1;
							}
							else
							{
								bytesTransferred += size;
								packetsSent += 1;
							}
						}
						catch
						{
							ret += 1;
						}
					}

					tempPacket = null;
				}
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(1, ex.Message);
				ret += 1;
				// free the remaining packets since we cannot free in the sendpacket call
				while (packetQueue2.Count > 0)
				{
					AVPacket packetOld = packetQueue2.Dequeue();
					ret += 1;
					FreePacket(packetOld.pkt);
					packetOld = null;
				}
			}
			finally
			{
				while (packetQueue2.Count > 0)
				{
					AVPacket pkt = packetQueue2.Dequeue();
					FreePacket(pkt.pkt);
					pkt = null;
				}
			}

			return (ret);
		}

		/// <summary>
		/// Encodes the slot at vNextToEncode: PrepFrame loads it, then EncodeVideoNoSend is called
		/// until it reports no output, and each packet is queued under the lock with the sender
		/// signalled. Returns false when the slot is not valid or the codec fails. Once a slot has
		/// been read, finally marks it free, advances the index and lowers the ready count,
		/// including when the slot was not valid.
		/// </summary>
		public bool DoVideoEncoding(out string result, ref EventWaitHandle dataToSend)
		{
			result = "";

			bool b = true;
			AVBuffer vBuffer = null;
			int outsize;

			try
			{
				vBuffer = vBuffers[vNextToEncode];

				if (!vBuffer.valid)
					return (false);

				b = PrepFrame(codecPtr,
					vBuffer.bufferData, vBuffer.bufferDataSize, vBuffer.frameNumber,
					videoEncodeError, 1024);

				if (!b)
				{
					return (false);
				}

				while (true)
				{
					outsize = EncodeVideoNoSend(codecPtr, 0, this.videoEncodeError, 1024);

					// an ffmpeg error occurred
					if (outsize == -1)
					{
						return (false);
					}
					else if (outsize > 0)
					{
						IntPtr videoPacket = getLastVideoPacket(codecPtr);
						if (videoPacket != IntPtr.Zero)
						{
							int type = getLastVideoPacketType(codecPtr);
							AVPacket tmp = new AVPacket(videoPacket, PACKET_CLASS.VIDEO, 0, type);

							// send packet
							lock (packetQueueLock)
							{
								packetQueue.Enqueue(tmp);
								tmp = null;
								++numVideoInSendQueue;
							}
							dataToSend.Set();
						}
					}
					else
					{
						break;
					}
				}
			}
			catch (AccessViolationException)
			{
				ErrorManager.LogError(1, errHeader + "Encoding Failure! -- ");
				b = false;
			}
			catch (DllNotFoundException ex)
			{
				ErrorManager.LogError(1, errHeader + "DLL not found: " + ex.Message);
				b = false;
			}
			catch (EntryPointNotFoundException ex)
			{
				ErrorManager.LogError(1, errHeader + "EntryPoint not found in DLL: " + ex.Message);
				b = false;
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(1, errHeader + "Exception in DecodeImage, error message: " + ex.Message + ", source: " + ex.Source);
				b = false;
			}
			finally
			{
				if (vBuffer != null)
				{
					vBuffer.valid = false;
					vBuffer = null;

					vNextToEncode++;
					if (vNextToEncode >= vBuffers.Length)
						vNextToEncode = 0;
					Interlocked.Decrement(ref vNumFramesReady);
				}
			}
			return (b);
		}
		/// <summary>
		/// Encodes one audio slot into at most one packet. finally always advances aNextToEncode
		/// and lowers aNumFramesReady, even when the slot was not valid or reading it threw.
		/// </summary>
		public bool DoAudioEncoding(out string error, ref EventWaitHandle dataToSend)
		{
			error = "";

			bool b = true;
			AVBuffer aBuffer = null;
			int outsize = 0;

			try
			{
				aBuffer = aBuffers[aNextToEncode];

				if (!aBuffer.valid)
					return (false);

				// used is reset here; the slot's native data stays allocated for reuse.
				aBuffer.used = 0;
				outsize = EncodeAudioNoSend(this.codecPtr, aBuffer.bufferData, aBuffer.bufferDataSize, aBuffer.frameNumber, this.audioEncodeError, 1024);

				if (outsize < 0)
				{
					b = false;
				}
				else if (outsize > 0)
				{
					IntPtr audioPacket = getLastAudioPacket(codecPtr);
					if (audioPacket != IntPtr.Zero)
					{
						AVPacket tmp = new AVPacket(audioPacket, PACKET_CLASS.AUDIO, 0);

						// send packet
						lock (packetQueueLock)
						{
							packetQueue.Enqueue(tmp);
						}
						dataToSend.Set();
					}
					b = true;
				}
				else
				{
					b = true;
				}
			}
			catch (Exception ex)
			{
				// if error, ignore packet
				ErrorManager.LogError(1, ex.Message);
				b = false;
			}
			finally
			{
				Interlocked.Decrement(ref aNumFramesReady);
				aNextToEncode++;
				if (aNextToEncode >= aBuffers.Length)
					aNextToEncode = 0;

				if (aBuffer != null)
				{
					aBuffer.valid = false;
					aBuffer = null;
				}
			}
			return (b);
		}

		/* ******* INITIALIZING FUNCTIONS ******* */
		public static DsDevice FindVideoDevice(string name)
		{
			// Returns the first video input device whose name matches exactly, or null.
			DsDevice[] deviceCollection = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);

			foreach (DsDevice dev in deviceCollection)
			{
				if (dev.Name == name)
					return dev;
			}
			return (null);
		}

		/// <summary>
		/// Lists each capability of the device's capture pin as a VideoConfiguration. minFPS =
		/// ceil(10^7 / maxInterval) and maxFPS = floor(10^7 / minInterval), e.g. intervals 333,333
		/// and 2,000,000 give 30 and 5 fps. Entries with zero width or height are skipped. Returns
		/// false when the pin has no IAMStreamConfig or anything throws; configs may then be partly
		/// filled.
		/// </summary>
		public static bool RetrieveVideoCapabilities(DsDevice device, out ArrayList configs)
		{
			int hr;
			string err = "";
			Object comObj = null;

			configs = new ArrayList();

			try
			{
				DsGuid cat = (DsGuid)MediaType.Video;
				ICaptureGraphBuilder2 capGraph = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;

				IBaseFilter capFilter = null;
				CreateFilter(device, out capFilter, ref err);

				hr = capGraph.FindInterface(PinCategory.Capture, cat, capFilter, typeof(IAMStreamConfig).GUID, out comObj);
				IAMStreamConfig streamConfig = comObj as IAMStreamConfig;

				if (streamConfig != null)
				{
					int size = 0;
					int count = 0;
					hr = streamConfig.GetNumberOfCapabilities(out count, out size);
					DsError.ThrowExceptionForHR(hr);
					// test each configuration
					AMMediaType media = null;
					VideoStreamConfigCaps streamInfo = new VideoStreamConfigCaps();
					VideoInfoHeader videoInfoHeader = new VideoInfoHeader();

					for (int i = 0; i < count; i++)
					{
						// set the media and config caps
						IntPtr caps = Marshal.AllocHGlobal(size);
						streamConfig.GetStreamCaps(i, out media, caps);
						Marshal.PtrToStructure(caps, streamInfo);
						Marshal.PtrToStructure(media.formatPtr, videoInfoHeader);
						VideoConfiguration cfg;

						cfg.pixelFormat = media.subType;
						cfg.height = videoInfoHeader.BmiHeader.Height;
						cfg.width = videoInfoHeader.BmiHeader.Width;

						cfg.minFrameInterval = streamInfo.MinFrameInterval;
						cfg.maxFrameInterval = streamInfo.MaxFrameInterval;

						cfg.minFPS = (long)Math.Ceiling(10000000.0 / streamInfo.MaxFrameInterval);
						cfg.maxFPS = (long)Math.Floor(10000000.0 / streamInfo.MinFrameInterval);

						string format = (media.subType == MediaSubType.I420
							? "YUV420P" : media.subType == MediaSubType.RGB24
							? "RGB24" : media.subType == MediaSubType.YUYV
							? "YUYV" : media.subType == MediaSubType.YUY2
							? "YUY2" : media.subType == MediaSubType.MJPG
							? "MJPG" : media.subType == MediaSubType.UYVY
							? "UYVY" : media.subType == MediaSubType.HDYC
							? "HDYC" : "unknown");

						string.Format("Found device cap: format: {0}, min/max interval: {1}/{2}, WidthxHeight: {3}x{4}",
							format, cfg.minFrameInterval, cfg.maxFrameInterval, cfg.width, cfg.height);

						//IF ALL WE HAVE ARE CONFIGS OF ZERO, SKIP, otherwise we get handle exceptions on closedown of app
						//could possibly happen if cheap webcam has weird firmware rom.
						if (cfg.width != 0 && cfg.height != 0)
							configs.Add(cfg);

						Marshal.FreeHGlobal(caps);
						DsUtils.FreeAMMediaType(media);
					}
					Marshal.ReleaseComObject(capFilter);
					Marshal.ReleaseComObject(capGraph);
				}
				else
				{
					return (false);
				}
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(1, ex.Message ?? "");
				return (false);
			}

			return (true);
		}
		public static DsDevice FindAudioDevice(string name)
		{
			DsDevice[] deviceCollection = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);

			foreach (DsDevice dev in deviceCollection)
			{
				if (dev.Name == name)
					return dev;
			}
			return (null);
		}

		/// <summary>
		/// True when any capability matches the forced format, width and height exactly; an
		/// exception gives false.
		/// </summary>
		private static bool CheckForceCaptureSettings(VIDEO_CAPTURE_FORMAT pixfmt, int width, int height, ArrayList workingConfigs)
		{
			bool forceMatch = false;
			try
			{
				foreach (VideoConfiguration config in workingConfigs)
				{
					if (Broadcaster.GetPixelFormatForDsGuid(config.pixelFormat) == pixfmt)
						if (config.width == width)
							if (config.height == height)
								forceMatch = true;
				}
				if (!forceMatch)
					Console.WriteLine("The 'Force Capture Settings' entered do not match device capabilites.");
			}
			catch
			{
				return (false);
			}
			return (forceMatch);
		}

		/// <summary>
		/// Narrows the capabilities by successive filters and returns as soon as one remains. The
		/// filters are: supported pixel format, exact size, same aspect ratio, at least the desired
		/// pixel count, closest pixel count, exact minimum interval, minimum interval below the
		/// desired one (a faster rate is preferred), closest interval, then format preference I420,
		/// RGB24, MJPG, else the first entry. A filter that matches nothing leaves the list
		/// unchanged. The chosen entry's minimum interval is returned. Returns false only when no
		/// entry has a supported format.
		/// </summary>
		private static bool ChooseBestFormat2(
			int desiredWidth,					// input
			int desiredHeight,					// input
			long desiredFrameInterval,			// input
			ArrayList workingConfigs,			// input
			out VIDEO_CAPTURE_FORMAT bestFormat,//return
			out long interval,					//return: frame interval to request from device (hundred-ns intervals between frames)
			out int width,						//return
			out int height)						//return
		{
			bestFormat = VIDEO_CAPTURE_FORMAT.NONE;
			interval = Int64.MaxValue;
			width = 0;
			height = 0;

			if (workingConfigs.Count == 0)
				return (false);

			List<VideoConfiguration> configs = new List<VideoConfiguration>();
			foreach (VideoConfiguration cfg in workingConfigs)
			{
				if (Broadcaster.GetPixelFormatForDsGuid(cfg.pixelFormat) != VIDEO_CAPTURE_FORMAT.NONE)
					configs.Add(cfg);
			}
			// no supported formats
			if (configs.Count == 0)
				return (false);

			// only one choice
			if (configs.Count == 1)
			{
				// A single supported entry is taken whatever its size or rate.
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				interval = configs[0].minFrameInterval;

				width = configs[0].width;
				height = configs[0].height;
				
				return (true);
			}

			List<VideoConfiguration> filteredConfigs = new List<VideoConfiguration>();

			// try to find an exact match for height and width, if so, use it
			foreach (VideoConfiguration vc in configs)
			{
				if (vc.width == desiredWidth && vc.height == desiredHeight)
					filteredConfigs.Add(vc);
			}
			if (filteredConfigs.Count > 0)
			{
				configs.Clear();
				configs = filteredConfigs;
				filteredConfigs = new List<VideoConfiguration>();
			}

			// only one choice
			if (configs.Count == 1)
			{
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				interval = configs[0].minFrameInterval;

				width = configs[0].width;
				height = configs[0].height;

				return (true);
			}

			//	if we can't find a pixel format config with an exact match of width, height, find one with the proper aspect ratio
			double desiredAspectRatio = ((double)desiredWidth / (double)desiredHeight);
			// Aspect ratios are compared as exact doubles; 1280/720 and 1920/1080 give the same
			// value because both divisions round the same fraction, while 854/480 differs.
			foreach (VideoConfiguration vc in configs)
			{
				double configAspectRatio = ((double)vc.width / (double)vc.height);
				if (desiredAspectRatio == configAspectRatio)
					filteredConfigs.Add(vc);
			}
			if (filteredConfigs.Count > 0)
			{
				configs.Clear();
				configs = filteredConfigs;
				filteredConfigs = new List<VideoConfiguration>();
			}

			// only one choice
			if (configs.Count == 1)
			{
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				interval = configs[0].minFrameInterval;

				width = configs[0].width;
				height = configs[0].height;

				return (true);
			}

			//	choose config whose width * height isn't less than desired width, height
			long desiredSize = desiredHeight * desiredWidth;
			// Example: 1280x720 is 921,600 pixels, so only entries at least that large pass.
			foreach (VideoConfiguration vc in configs)
			{
				long size = (vc.width * vc.height);
				if (size >= desiredSize)
					filteredConfigs.Add(vc);
			}

			if (filteredConfigs.Count > 0)
			{
				configs.Clear();
				configs = filteredConfigs;
				filteredConfigs = new List<VideoConfiguration>();
			}

			// only one choice
			if (configs.Count == 1)
			{
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				interval = configs[0].minFrameInterval;

				width = configs[0].width;
				height = configs[0].height;

				return (true);
			}

			// if we still have a tie, choose the closest pixel size config to desired width/height
			long smallestDifference = Int64.MaxValue;
			// Keeps the difference of smallest magnitude. After the previous filter, all
			// differences are zero or negative, or, if it matched nothing, all positive. Example
			// with a target of 921,600: 1280x960 (-307,200) beats 1920x1080 (-1,152,000).
			foreach (VideoConfiguration vc in configs)
			{
				long size = (vc.width * vc.height);
				long dif = (desiredSize - size);
				if ((Math.Abs(dif) < Math.Abs(smallestDifference)) && (dif <= smallestDifference))
					smallestDifference = dif;
			}

			foreach (VideoConfiguration vc in configs)
			{
				long size = (vc.width * vc.height);
				long dif = (desiredSize - size);
				if (dif == smallestDifference)
					filteredConfigs.Add(vc);
			}

			if (filteredConfigs.Count > 0)
			{
				configs.Clear();
				configs = filteredConfigs;
				filteredConfigs = new List<VideoConfiguration>();
			}

			// only one choice
			if (configs.Count == 1)
			{
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				interval = configs[0].minFrameInterval;

				width = configs[0].width;
				height = configs[0].height;

				return (true);
			}

			// if we still have a tie, choose the closest frame interval to desiredFrameInterval
			// first, we'll try to find an exact match
			foreach (VideoConfiguration vc in configs)
			{
				// Interval exactness uses each entry's minimum interval, the one that will be
				// requested.
				if (vc.minFrameInterval == desiredFrameInterval)
					filteredConfigs.Add(vc);
			}

			if (filteredConfigs.Count > 0)
			{
				configs.Clear();
				configs = filteredConfigs;
				filteredConfigs = new List<VideoConfiguration>();
			}

			// only one choice
			if (configs.Count == 1)
			{
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				interval = configs[0].minFrameInterval;

				width = configs[0].width;
				height = configs[0].height;

				return (true);
			}

			// second, try to find a min frame interval that is LESS than the desired, since it is better 
			// to get a higher frame rate than to drop below a specific desired frame rate
			foreach (VideoConfiguration vc in configs)
			{
				// Example with target 333,333: entries at 166,666 and 200,000 both pass here, and
				// the closest-interval pass below keeps 200,000.
				if (vc.minFrameInterval < desiredFrameInterval)
					filteredConfigs.Add(vc);
			}

			if (filteredConfigs.Count > 0)
			{
				configs.Clear();
				configs = filteredConfigs;
				filteredConfigs = new List<VideoConfiguration>();
			}

			// only one choice
			if (configs.Count == 1)
			{
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				interval = configs[0].minFrameInterval;

				width = configs[0].width;
				height = configs[0].height;

				return (true);
			}

			// if we still have a tie, choose the closest frame interval to desiredFrameInterval
			long smallestIntervalDifference = Int64.MaxValue;
			// Same smallest-magnitude rule as for pixel counts, applied to interval differences.
			foreach (VideoConfiguration vc in configs)
			{
				long dif = (desiredFrameInterval - vc.minFrameInterval);
				if ((Math.Abs(dif) < Math.Abs(smallestIntervalDifference)) && (dif <= smallestIntervalDifference))
					smallestIntervalDifference = dif;
			}

			foreach (VideoConfiguration vc in configs)
			{
				long dif = (desiredFrameInterval - vc.minFrameInterval);
				if (dif == smallestIntervalDifference)
					filteredConfigs.Add(vc);
			}

			if (filteredConfigs.Count > 0)
			{
				configs.Clear();
				configs = filteredConfigs;
				filteredConfigs = new List<VideoConfiguration>();
			}

			// only one choice
			if (configs.Count == 1)
			{
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				interval = configs[0].minFrameInterval;

				width = configs[0].width;
				height = configs[0].height;

				return (true);
			}

			// if we still have a tie, go with the highest quality pixel format 
			bool yuv420exists = false, rgb24exists = false, mjpgExists = false, otherFormatExists = false;
			// Final tie-break by format; YUY2, YUYV, UYVY and HDYC all count as other formats.
			foreach (VideoConfiguration vc in configs)
			{
				if ((Guid)vc.pixelFormat == MediaSubType.I420)
					yuv420exists = true;
				else if ((Guid)vc.pixelFormat == MediaSubType.RGB24)
					rgb24exists = true;
				else if ((Guid)vc.pixelFormat == MediaSubType.MJPG)
					mjpgExists = true;
				else
					otherFormatExists = true;
			}

			if (yuv420exists)
			{
				foreach (VideoConfiguration vc in configs)
				{
					if ((Guid)vc.pixelFormat == MediaSubType.I420)
					{
						interval = vc.minFrameInterval;
						bestFormat = Broadcaster.GetPixelFormatForDsGuid(vc.pixelFormat);
						width = vc.width;
						height = vc.height;

						return (true);
					}
				}
			}

			if (rgb24exists)
			{
				foreach (VideoConfiguration vc in configs)
				{
					if ((Guid)vc.pixelFormat == MediaSubType.RGB24)
					{
						interval = vc.minFrameInterval;
						bestFormat = Broadcaster.GetPixelFormatForDsGuid(vc.pixelFormat);
						width = vc.width;
						height = vc.height;

						return (true);
					}
				}
			}

			if (mjpgExists)
			{
				foreach (VideoConfiguration vc in configs)
				{
					if ((Guid)vc.pixelFormat == MediaSubType.MJPG)
					{
						interval = vc.minFrameInterval;
						bestFormat = Broadcaster.GetPixelFormatForDsGuid(vc.pixelFormat);
						width = vc.width;
						height = vc.height;

						return (true);
					}
				}
			}

			if (otherFormatExists)
			{
				// otherwise go with first remaining format
				interval = configs[0].minFrameInterval;
				bestFormat = Broadcaster.GetPixelFormatForDsGuid(configs[0].pixelFormat);
				width = configs[0].width;
				height = configs[0].height;

				return (true);
			}

			return (false);
		}
		/// <summary>
		/// Maps a DirectShow subtype to VIDEO_CAPTURE_FORMAT; anything not listed is NONE, which
		/// ChooseBestFormat2 treats as unsupported.
		/// </summary>
		public static VIDEO_CAPTURE_FORMAT GetPixelFormatForDsGuid(DsGuid format)
		{
			if ((Guid)format == MediaSubType.I420)
				return (VIDEO_CAPTURE_FORMAT.I420);
			if ((Guid)format == MediaSubType.RGB24)
				return (VIDEO_CAPTURE_FORMAT.RGB24);
			if ((Guid)format == MediaSubType.YUYV)
				return (VIDEO_CAPTURE_FORMAT.YUYV);
			if ((Guid)format == MediaSubType.YUY2)
				return (VIDEO_CAPTURE_FORMAT.YUY2);
			if ((Guid)format == MediaSubType.MJPG)
				return (VIDEO_CAPTURE_FORMAT.MJPEG);
			if ((Guid)format == MediaSubType.UYVY)
				return (VIDEO_CAPTURE_FORMAT.UYVY);
			if ((Guid)format == MediaSubType.HDYC)
				return (VIDEO_CAPTURE_FORMAT.HDYC);

			return (VIDEO_CAPTURE_FORMAT.NONE);
		}


		public void EatADickTeamFoundation()
		{
		}


		/// <summary>
		/// Signals the worker up to four times, 500 ms apart, until it reports exit; a thread still
		/// alive after about 2 s is aborted unless it is the calling thread. The field is cleared
		/// in every case.
		/// </summary>
		private void AbortVideoThread()
		{
			if (videoEncodingThread != null)
			{
				for (int i = 0; i < 4; i++)
				{
					dataToProcess.Set();
					if (videoThreadExited)
						break;
					System.Threading.Thread.Sleep(500);
				}

				if (videoEncodingThread.IsAlive && System.Threading.Thread.CurrentThread.ManagedThreadId != videoEncodingThread.ManagedThreadId)
					videoEncodingThread.Abort();
			}
			videoEncodingThread = null;
		}

		/// <summary>
		/// Same wait-then-abort sequence for the audio worker, woken through audioToProcess.
		/// </summary>
		private void AbortAudioThread()
		{
			if (audioEncodingThread != null)
			{
				for (int i = 0; i < 4; i++)
				{
					audioToProcess.Set();
					if (audioThreadExited)
						break;
					System.Threading.Thread.Sleep(500);
				}
				if (audioEncodingThread.IsAlive && System.Threading.Thread.CurrentThread.ManagedThreadId != audioEncodingThread.ManagedThreadId)
				{
					audioEncodingThread.Abort();
				}
			}
			audioEncodingThread = null;
		}

		/// <summary>
		/// Same sequence for the sender, woken through dataToSend.
		/// </summary>
		private void AbortSendThread()
		{
			if (sendThread != null)
			{
				for (int i = 0; i < 4; i++)
				{
					dataToSend.Set();
					if (sendThreadExited)
						break;
					System.Threading.Thread.Sleep(500);
				}

				if (sendThread.IsAlive && System.Threading.Thread.CurrentThread.ManagedThreadId != sendThread.ManagedThreadId)
					sendThread.Abort();
			}
			sendThread = null;
		}

		/// <summary>
		/// Aborts a running relocation, unless called from it, and reports the abort, so a new
		/// relocation replaces any earlier one.
		/// </summary>
		private void AbortRelocateThread()
		{
			if (relocateThread != null)
			{
				if (relocateThread.IsAlive && System.Threading.Thread.CurrentThread.ManagedThreadId != relocateThread.ManagedThreadId)
				{
					relocateThread.Abort();
					ErrorManager.LogMessage(2, logHeader + "Aborting running \"New FMS\"-thread.");
					ServerErrorReporter.ReportError(627, "model_id=" + app.Performer.Id + "&server=" + EgressServerHostname);
				}
				relocateThread = null;
			}
		}

		/// <summary>
		/// Recovery for the FMS modes: reloads the origin servers, leaving out the current one, and
		/// retries through TryStartFmsServer, which restarts the internal encoder. On failure it
		/// leaves chat, shows a message box and reports. On success it counts a disconnect, sends
		/// the new host to the chat server and records the old host as a disconnect in the app.
		/// </summary>
		public void RelocateThread()
		{
			bool b = false;

			Console.WriteLine("Relocate thread started.");
			bool gotServers = false;
			if (this.fms != null)
				oldFmsServerName = fms.PublicName;

			if (FMS.UseTestFMS || oldFmsServerName == "")
			{
				gotServers = FMS.GetOriginFms(app.Performer.Id, out fmsList, "");
			}
			else
			{
				gotServers = FMS.GetOriginFms(app.Performer.Id, out fmsList, oldFmsServerName);
			}

			if (gotServers)
			{
				b = TryStartFmsServer(true);
			}
			if (!b)
			{
				app.WriteChat("Stopping the chat system and stopping broadcasting...", false);
				ServerErrorReporter.ReportError(609, "model_id=" + app.Performer.Id + "&error_text=" + HttpUtility.UrlEncode(errorMessage));
				if (app.IsOnChat)
				{
					app.ToggleChat();
					app.WriteChat("Due to a broadcasting problem you have been disconnected from chat. Click the 'Start Chat' button to start a new broadcast.", false);
					app.IsCapturing = true;
				}
				MessageBox.Show("Due to a broadcasting problem you have been disconnected from chat. \nClick the 'Start Chat' button to start a new broadcast or Shut down the Performer Application and start a new session.", "Broadcast Error", MessageBoxButton.OK);
			}
			else
			{
				disconnects++;
				ErrorManager.LogMessage(3, logHeader + "Disconnect detected (" + disconnects + "). New broadcast to " + fms.PublicName + " started at " + timeBroadcastStarted.ToString() + " reason: " + disconnectReason);
				Console.WriteLine(logHeader + "Disconnect detected (" + disconnects + "). New broadcast to " + fms.PublicName + " started at " + timeBroadcastStarted.ToString() + " reason: " + disconnectReason);
				int width, height;
				GetDimensionsForResolution(app.OutputResolution, out width, out height);
				PerformerUpdateVideoRequestPayload payload = new PerformerUpdateVideoRequestPayload
				{
					VideoDisconnects = disconnects.ToString(),
					VideoHostName = fms.PublicName,
					Width = width,
					Height = height,
					Reason = disconnectReason,
					LastAudio = lastAudioTick,
					LastVideo = lastVideoTick
				};
				disconnectReason = "unknown";
				byte[] data;
				JsonChat.CreateRequest(3010, payload, out data);
				app.SendCommandToCS(data);

				app.AddVideoDisconnect(oldFmsServerName);
			}
		}

		/// <summary>
		/// Recovery for the ABR encoder: records the current pair as the previous one so the lookup
		/// receives it, then calls TryABRServer again. The outcome is handled as in RelocateThread,
		/// with the ingest host added to the update.
		/// </summary>
		public void RelocateABRThread()
		{
			bool b = false;

			Console.WriteLine("Relocate thread started.");
			if (egressServer != null && egressServer != "")
			{
				oldFmsServerName = egressServer;
				app.PreviousEgress = egressServer;
			}

			if (ingestServer != null && ingestServer != "")
			{
				app.PreviousIngest = ingestServer;
			}

			b = TryABRServer(false);

			if (!b)
			{
				app.WriteChat("Stopping the chat system and stopping broadcasting...", false);
				ServerErrorReporter.ReportError(609, "model_id=" + app.Performer.Id + "&error_text=" + HttpUtility.UrlEncode(errorMessage));
				if (app.IsOnChat)
				{
					app.ToggleChat();
					app.WriteChat("Due to a broadcasting problem you have been disconnected from chat. Click the 'Start Chat' button to start a new broadcast.", false);
					app.IsCapturing = true;
				}
				MessageBox.Show("Due to a broadcasting problem you have been disconnected from chat. \nClick the 'Start Chat' button to start a new broadcast or Shut down the Performer Application and start a new session.", "Broadcast Error", MessageBoxButton.OK);
			}
			else
			{
				disconnects++;
				ErrorManager.LogMessage(3, logHeader + "Disconnect detected (" + disconnects + "). New broadcast to " + egressServer + " started at " + timeBroadcastStarted.ToString() + " reason: " + disconnectReason);
				Console.WriteLine(logHeader + "Disconnect detected (" + disconnects + "). New broadcast to egress " + egressServer + " New broadcast to ingest " + ingestServer + " started at " + timeBroadcastStarted.ToString() + " reason: " + disconnectReason);
				int width, height;
				GetDimensionsForResolution(app.OutputResolution, out width, out height);
				PerformerUpdateVideoRequestPayload payload = new PerformerUpdateVideoRequestPayload
				{
					VideoDisconnects = disconnects.ToString(),
					VideoHostName = egressServer,
					IngestVideoHostName = ingestServer,
					Width = width,
					Height = height,
					Reason = disconnectReason,
					LastAudio = lastAudioTick,
					LastVideo = lastVideoTick
				};
				disconnectReason = "unknown";
				byte[] data;
				JsonChat.CreateRequest(3010, payload, out data);
				app.SendCommandToCS(data);
			}
		}

		/// <summary>
		/// Counts a restart and sends the chat server the current FMS, event name and output size;
		/// fms must be set.
		/// </summary>
		public void UpdateBroadcastInfo(String reason)
		{
			disconnects++;
			PerformerUpdateVideoRequestPayload payload = new PerformerUpdateVideoRequestPayload
			{
				VideoDisconnects = disconnects.ToString(),
				VideoHostName = fms.PublicName,
				VideoLiveEvent = this.liveEventName,
				Reason = reason,
				Width = this.broadcastWidth,
				Height = this.broadcastHeight,
				LastAudio = lastAudioTick,
				LastVideo = lastVideoTick
			};
			byte[] data;
			JsonChat.CreateRequest(3010, payload, out data);
			app.SendCommandToCS(data);

			ErrorManager.LogMessage(3, logHeader + "Broadcast restarted (" + disconnects + "). New broadcast to " + fms.PublicName + " started at " + timeBroadcastStarted.ToString() + reason);
			Console.WriteLine(logHeader + "Broadcast restarted (" + disconnects + "). New FMS broadcast to " + fms.PublicName + " started at " + timeBroadcastStarted.ToString() + reason);
		}

		/// <summary>
		/// ABR form of UpdateBroadcastInfo, sending both egress and ingest hosts.
		/// </summary>
		public void UpdateABRBroadcastInfo(String reason)
		{
			disconnects++;
			PerformerUpdateVideoRequestPayload payload = new PerformerUpdateVideoRequestPayload
			{
				VideoDisconnects = disconnects.ToString(),
				VideoHostName = egressServer,
				IngestVideoHostName = ingestServer,
				VideoLiveEvent = this.liveEventName,
				Reason = reason,
				Width = this.broadcastWidth,
				Height = this.broadcastHeight,
				LastAudio = lastAudioTick,
				LastVideo = lastVideoTick
			};
			byte[] data;
			JsonChat.CreateRequest(3010, payload, out data);
			app.SendCommandToCS(data);

			ErrorManager.LogMessage(3, logHeader + "Broadcast restarted (" + disconnects + "). New broadcast to " + egressServer + " started at " + timeBroadcastStarted.ToString() + reason);
			Console.WriteLine(logHeader + "Broadcast restarted (" + disconnects + "). New FMS broadcast to egress " + egressServer + " New FMS broadcast to ingest " + ingestServer + " started at " + timeBroadcastStarted.ToString() + reason);
		}

		/* ** DISTRIBUTION SERVER FUNCTIONS ** */
		/*
		 * Retrieves the next host (fms) to attempt the broadcast to
		 */
		public bool GetNextVideoManager(bool remove)
		{

			// get the next fms in the current location cluster
			bool b = true;
			// Takes the head of the current cluster; when the cluster is empty, a new best cluster
			// is chosen and its head taken. With remove, the chosen server is also removed from
			// the list, so the next call yields a different one. Returns false, with errorMessage
			// set, when no server is left.
			fms = FMS.GetFirstManagerInCluster(fmsList, app.ClusterId);
			if (fms == null)
			{
				string error = "";
				app.ClusterId = FMS.GetBestCluster(app.Performer.Id, fmsList, out error);
				if (app.ClusterId < 0)
				{
					errorMessage = "No more up and running Flash Media Servers found.";
					if (error.Length > 0)
						errorMessage += "\nError from last server: " + error;
					b = false;
				}
				else
				{
					fms = FMS.GetFirstManagerInCluster(fmsList, app.ClusterId);
					if (fms == null)
					{
						errorMessage = "No more Flash Media Servers found to broadcast to.";
						b = false;
					}
				}
			}
			if (fms != null)
			{
				if (remove)
				{
					RemoveServer(fms.PublicName);
				}
			}
			return (b);
		}
		/// <summary>
		/// Removes the host from the cluster whose LocationID equals app.ClusterId; false when no
		/// cluster matches.
		/// </summary>
		private bool RemoveServer(String hostname)
		{
			bool b = false;
			foreach (ServerCluster cluster in fmsList)
			{
				if (cluster.LocationID == app.ClusterId)
				{
					cluster.Remove(hostname);
					b = true;
					break;
				}
			}
			return (b);
		}

		/*
		 * Tests each device configuration and chooses the best working one for the output settings
		 */
		public static bool TestSettings(DsDevice selectedVideo, ArrayList videoConfigurations, ref AVSettings settings)
		{
			// Keeps the capabilities the device accepts when applied one at a time, then picks
			// among them for the output resolution and fps; e.g. 20 fps gives a target interval of
			// 500,000.
			ArrayList workingConfigs = new ArrayList();
			foreach (VideoConfiguration cfg in videoConfigurations)
			{
				if (TestConfig(selectedVideo, cfg.pixelFormat, 0, cfg.minFrameInterval, cfg.width, cfg.height))
					workingConfigs.Add(cfg);
			}

			int width, height;
			GetDimensionsForResolution(settings.outputResolution, out width, out height);

			return (ChooseBestFormat2(width, height, (long)(1.0 / settings.outputFPS * 10000000), workingConfigs, out settings.format, out settings.captureInterval, out settings.videoCaptureWidth, out settings.videoCaptureHeight));
		}

		/// <summary>
		/// Opens a separate filter for the device, applies one format to its capture pin and
		/// reports whether SetFormat succeeded. AvgTimePerFrame is set only when fps is positive,
		/// and TestSettings passes 0, so the pin's current interval is kept.
		/// </summary>
		public static bool TestConfig(DsDevice device, DsGuid px, long fps, long frameInt, int width, int height)
		{
			int hr;
			string err = "";
			Object comObj = null;
			bool b = false;

			try
			{
				AMMediaType media;
				DsGuid cat = (DsGuid)MediaType.Video;
				ICaptureGraphBuilder2 capGraph = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;

				IBaseFilter capFilter = null;
				if (CreateFilter(device, out capFilter, ref err))
				{
					hr = capGraph.FindInterface(PinCategory.Capture, cat, capFilter, typeof(IAMStreamConfig).GUID, out comObj);
					IAMStreamConfig streamConfig = comObj as IAMStreamConfig;
					if (streamConfig != null)
					{
						hr = streamConfig.GetFormat(out media);
						DsError.ThrowExceptionForHR(hr);

						media.subType = (Guid)px;

						VideoInfoHeader header = new VideoInfoHeader();
						Marshal.PtrToStructure(media.formatPtr, header);
						if (fps > 0)
							header.AvgTimePerFrame = frameInt;
						if (width > 0)
							header.BmiHeader.Width = width;
						if (height > 0)
							header.BmiHeader.Height = height;
						Marshal.StructureToPtr(header, media.formatPtr, false);

						hr = streamConfig.SetFormat(media);
						try
						{
							DsError.ThrowExceptionForHR(hr);
							b = true;
						}
						catch (Exception ex)
						{
							ErrorManager.LogError(1, ex.Message ?? "");
							b = false;
						}

						DsUtils.FreeAMMediaType(media);
						Marshal.ReleaseComObject(streamConfig);
					}
					else
					{
						b = false;
					}
					Marshal.ReleaseComObject(capFilter);
				}
				Marshal.ReleaseComObject(capGraph);
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(1, ex.Message ?? "");
				b = false;
			}

			return (b);
		}

		/// <summary>
		/// Maps RESOLUTION to pixels; NONE and values not listed give 0x0.
		/// </summary>
		public static void GetDimensionsForResolution(RESOLUTION res, out int width, out int height)
		{
			width = 0;
			height = 0;

			if (res == RESOLUTION.RES_640X480)
			{
				width = 640;
				height = 480;
			}
			else if (res == RESOLUTION.RES_570X320)
			{
				width = 570;
				height = 320;
			}
			else if (res == RESOLUTION.RES_320X240)
			{
				width = 320;
				height = 240;
			}
			else if (res == RESOLUTION.RES_428X240)
			{
				width = 428;
				height = 240;
			}
			else if (res == RESOLUTION.RES_480X360)
			{
				width = 480;
				height = 360;
			}
			else if (res == RESOLUTION.RES_640X360)
			{
				width = 640;
				height = 360;
			}
			else if (res == RESOLUTION.RES_320X180)
			{
				width = 320;
				height = 180;
			}
			else if (res == RESOLUTION.RES_480X270)
			{
				width = 480;
				height = 270;
			}
			else if (res == RESOLUTION.RES_1280X720)
			{
				width = 1280;
				height = 720;
			}
			else if (res == RESOLUTION.RES_852X480)
			{
				width = 852;
				height = 480;
			}
		}

		/// <summary>
		/// True when the capture pin exposes IAMStreamConfig, meaning its formats can be set; any
		/// failure gives false.
		/// </summary>
		public static bool HasIAMStreamConfig(DsDevice device)
		{
			string err = "";
			Object comObj = null;

			try
			{
				DsGuid cat = (DsGuid)MediaType.Video;
				ICaptureGraphBuilder2 capGraph = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;

				IBaseFilter capFilter = null;
				CreateFilter(device, out capFilter, ref err);

				capGraph.FindInterface(PinCategory.Capture, cat, capFilter, typeof(IAMStreamConfig).GUID, out comObj);
				IAMStreamConfig streamConfig = comObj as IAMStreamConfig;

				return (streamConfig != null);
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(1, ex.Message ?? "");
				return (false);
			}
		}

		/* ******* BUFFER FUNCTIONS ******* */
		public AVBuffer GetNextBuffer(AVBuffer[] pool)
		{
			// Claims the next ring slot by marking it valid and advancing the ingest index.
			// Returns null when that slot is still valid, meaning the encoder has not freed it and
			// the ring is full. The ring is chosen by comparing the array reference with aBuffers.
			int index;
			if (pool == aBuffers)
			{
				if (aBuffers[aNextToIngest].valid)
					return (null);

				index = aNextToIngest;
				aNextToIngest++;
				if (aNextToIngest >= pool.Length)
					aNextToIngest = 0;
			}
			else
			{
				if (vBuffers[vNextToIngest].valid)
					return (null);

				index = vNextToIngest;
				vNextToIngest++;
				if (vNextToIngest >= pool.Length)
					vNextToIngest = 0;
			}

			pool[index].valid = true;
			return (pool[index]);
		}

		/// <summary>
		/// Copies a frame into a new video slot, allocating its native buffer on first use with
		/// this frame's length. Returns 1 on success and 0 when the ring is full (counted as a
		/// miss) or on error. finally raises the ready count whenever a slot was claimed, even if
		/// the conversion threw.
		/// </summary>
		public int IngestVideo(UInt64 frameNumber, IntPtr data, int dataLen)
		{
			int ret = 0;
			AVBuffer vBuffer = null;

			try
			{
				vBuffer = GetNextBuffer(vBuffers);
				if (vBuffer != null)
				{
					if (vBuffer.bufferData == IntPtr.Zero)
					{
						vBuffer.bufferData = AllocateBufferData(dataLen);
						vBuffer.bufferDataSize = dataLen;
					}
					vBuffer.frameNumber = frameNumber;
					DecodeVideo2(codecPtr, data, dataLen, vBuffer.bufferData, false);
					return (1);
				}
				numVideoBufferMisses++;
			}
			catch (AccessViolationException)
			{
				ErrorManager.LogError(1, errHeader + "Encoding Failure! -- " + data);
			}
			catch (DllNotFoundException ex)
			{
				ErrorManager.LogError(1, errHeader + "DLL not found: " + ex.Message);
			}
			catch (EntryPointNotFoundException ex)
			{
				ErrorManager.LogError(1, errHeader + "EntryPoint not found in DLL: " + ex.Message);
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(1, errHeader + "Exception in DecodeImage, error message: " + ex.Message + ", source: " + ex.Source);
			}
			finally
			{
				if (vBuffer != null)
					Interlocked.Increment(ref vNumFramesReady);
				vBuffer = null;
			}
			return (ret);
		}

		/// <summary>
		/// Splits one callback's PCM across audio slots: DecodeAudio2 fills the current slot from
		/// pktIndex and returns the bytes consumed, and a full slot gets the next frame number and
		/// is counted ready. Returns the last decoder result, or -1 when the ring is full. Also
		/// starts the noise gate and baseline threads when needed.
		/// </summary>
		public int IngestAudio(UInt64 timestamp, IntPtr data, int dataLen, int level, out string error)
		{
			error = "";
			int ret = 0;

			// With the gate enabled, the gate state replaces the level passed in, including the 0
			// used for mute: a closed gate sends 0 and an open one uses app.AudioLevel.
			if (app.EnableNoiseGate)
			{
				if (noiseGate)
					level = 0;
				if (!noiseGate)
					level = app.AudioLevel;
			}

			try
			{
				int pktIndex = 0;
				// Aligns frame numbers with time. Example: a timestamp of 3 s at 44,100 Hz is
				// 129.2 frames; with 2 frames in this packet, numbering jumps to 127 if it was
				// lower. It never moves backwards.
				double framesInPacket = (double)dataLen / (double)bytesPerAudioFrame;
				double framesByTime = timestamp * (config.sampleRate / 1024.0);
				double firstFrame = framesByTime - framesInPacket;
				if (firstFrame > 0 && nbAudioFrames < (long)firstFrame)
					nbAudioFrames = (long)firstFrame;

				while (pktIndex < dataLen)
				{
					if (currentAudioBuffer == null)
						currentAudioBuffer = GetNextBuffer(aBuffers);

					if (currentAudioBuffer == null)
					{
						if (app.ShowDebugInfo)
							app.WriteChatDebug("IngestAudio currentAudioBuffer == null ");
						return (-1);
					}

					ret = DecodeAudio2(codecPtr, data, dataLen, pktIndex, currentAudioBuffer.bufferData, currentAudioBuffer.bufferDataSize, currentAudioBuffer.used, level, out noiseGateParameter, out noiseGateBaseline, app.NoiseGateThreshold);

					// A change in the decoder's decision starts one AttackHoldNoiseGate thread,
					// which applies the change after its delay.
					if (app.EnableNoiseGate && !StartedNoiseGateThread && noiseGate != noiseGateParameter)
					{
						Thread noiseGateThread = new Thread(new ThreadStart(AttackHoldNoiseGate));
						noiseGateThread.Start();
						StartedNoiseGateThread = true;
					}

					// The baseline test runs at most once per Broadcaster, since
					// noiseGateBaselineStarted is never cleared.
					if (app.EnableNoiseGate && !noiseGateBaselineStarted && app.EnableNoiseGateBaselineTest)
					{
						Thread baselineThread = new Thread(new ThreadStart(BaselineTest));
						baselineThread.Start();
						noiseGateBaselineStarted = true;
					}

					// A decoder error leaves the partly filled slot as it is for the next
					// callback.
					if (ret < 0)
						break;

					currentAudioBuffer.used += ret;
					pktIndex += ret;

					// A slot counts as ready only when full; a partial slot carries over to the
					// next callback.
					if (currentAudioBuffer.used >= currentAudioBuffer.bufferDataSize)
					{
						if (audioCallBackCount == 40 && app.ShowDebugInfo)
							app.WriteChatDebug("IngestAudio numberAudioFrames = " + nbAudioFrames);

						currentAudioBuffer.frameNumber = (UInt64)nbAudioFrames;
						nbAudioFrames++;
						currentAudioBuffer = null;
						Interlocked.Increment(ref aNumFramesReady);
					}
				}
			}
			catch (AccessViolationException)
			{
				ErrorManager.LogError(1, errHeader + "Encoding Failure! -- " + data);
			}
			catch (DllNotFoundException ex)
			{
				ErrorManager.LogError(1, errHeader + "DLL not found: " + ex.Message);
			}
			catch (EntryPointNotFoundException ex)
			{
				ErrorManager.LogError(1, errHeader + "EntryPoint not found in DLL: " + ex.Message);
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(1, errHeader + "Exception in DecodeImage, error message: " + ex.Message + ", source: " + ex.Source);
			}
			return (ret);
		}

		/// <summary>
		/// Empties both rings and zeroes every index and count without freeing native memory. It
		/// must run while no worker or callback uses the rings, as in StartABRServer before
		/// isBroadcasting is set.
		/// </summary>
		public void ResetBuffers()
		{
			if (currentAudioBuffer != null)
			{
				currentAudioBuffer.used = 0;
				currentAudioBuffer = null;
			}

			for (int i = 0; i < aBuffers.Length; i++)
			{
				aBuffers[i].valid = false;
				aBuffers[i].used = 0;
				aBuffers[i].frameNumber = 0;
			}

			for (int i = 0; i < vBuffers.Length; i++)
			{
				vBuffers[i].valid = false;
				vBuffers[i].used = 0;
				vBuffers[i].frameNumber = 0;
			}

			aNumFramesReady = 0;
			vNumFramesReady = 0;
			aNextToEncode = 0;
			vNextToEncode = 0;
			aNextToIngest = 0;
			vNextToIngest = 0;
		}

		/// <summary>
		/// Frees every queued packet under the lock and zeroes the backlog count.
		/// </summary>
		public void FreePackets()
		{
			lock (packetQueueLock)
			{
				numVideoInSendQueue = 0;
				while (packetQueue.Count > 0)
				{
					AVPacket packet = packetQueue.Dequeue();
					FreePacket(packet.pkt);
				}
			}
		}

		public int GetError()
		{
			return getError(codecPtr);
		}

		/// <summary>
		/// Frees each slot's native data and zeroes the pointer, so a second call does nothing; the
		/// slot objects stay.
		/// </summary>
		public void DeinitVideoBuffers()
		{
			if (vBuffers == null)
				return;

			for (int i = 0; i < vBuffers.Length; i++)
			{
				if (vBuffers[i].bufferData != IntPtr.Zero)
				{
					FreeBufferData(vBuffers[i].bufferData);
					vBuffers[i].bufferData = IntPtr.Zero;
				}
			}
		}

		public void DeinitVideoPool()
		{
		}

		public void DeinitAudioBuffers()
		{
			if (aBuffers == null)
				return;

			for (int i = 0; i < aBuffers.Length; i++)
			{
				if (aBuffers[i].bufferData != IntPtr.Zero)
				{
					FreeBufferData(aBuffers[i].bufferData);
					aBuffers[i].bufferData = IntPtr.Zero;
				}
			}
		}

		public void DeinitCurrentAudioBuffer()
		{
			currentAudioBuffer = null;
		}

		public void DeinitAudioPool()
		{
		}

		/// <summary>
		/// Releases the native encoder; codecPtr is zeroed even if cleanup throws, and a failure
		/// shows an error dialog with the library's message.
		/// </summary>
		public void DeinitEncoder()
		{
			StringBuilder err = new StringBuilder(1024);
			try
			{
				CleanupEncoder2(codecPtr, err, 1024, true);
			}
			catch (Exception ex)
			{
				ErrorManager.LogError(1, ex.Message);
				StandardDialogs.ShowError("failed to free video coder. Last message posted was: " + err.ToString(), "AVcodec Error");
			}
			finally
			{
				codecPtr = IntPtr.Zero;
			}
		}

		/* ******* NOISE GATE FUNCTIONS ******* */
		public void AttackHoldNoiseGate()
		{
			// Applies the decoder's gate decision after a delay: closing waits NoiseGateHold ms
			// and opening waits NoiseGateAttack ms. Each branch clears StartedNoiseGateThread so a
			// later change can start a new thread.
			if (noiseGateParameter && !noiseGate)
			{
				System.Threading.Thread.Sleep(app.NoiseGateHold);
				noiseGate = true;
				StartedNoiseGateThread = false;
			}
			if (!noiseGateParameter && noiseGate)
			{
				System.Threading.Thread.Sleep(app.NoiseGateAttack);
				noiseGate = false;
				StartedNoiseGateThread = false;
			}
		}

		/// <summary>
		/// Waits 3 s, then for 10 s averages the nonzero levels the decoder reports.
		/// NoiseGateThreshold becomes that average plus 2000, e.g. 500 gives 2500, or 2000 when no
		/// sample was taken.
		/// </summary>
		public void BaselineTest()
		{
			app.WriteChatDebug("Stay silent for 10 seconds while the threshold is determined ");
			int samples = 0;
			double total = 0;
			System.Threading.Thread.Sleep(3000);
			Stopwatch watch = new Stopwatch();
			watch.Start();
			while (watch.Elapsed.Seconds < 10)
			{
				if (noiseGateBaseline != 0)
				{
					total += noiseGateBaseline;
					samples++;
					System.Threading.Thread.Sleep(3);
				}
			}
			watch.Stop();
			app.NoiseGateThreshold = (samples > 0 ? total / samples : 0) + 2000;
			app.WriteChatDebug("Threshold determined ");
		}

		/// <summary>
		/// Encoder and capture settings. SetupEncoder reads size, format, fps, bitrate and the
		/// audio fields from here, but takes the quality fields from the chosen
		/// App.VideoQualityLevel.
		/// </summary>
		public struct Configuration
		{
			/// <summary>
			/// outWidth and outHeight are the encoded size; inWidth and inHeight are the capture
			/// size requested from the camera.
			/// </summary>
			public int outWidth;
			public int outHeight;
			public int inWidth;
			public int inHeight;
			/// <summary>
			/// Holds a VIDEO_CAPTURE_FORMAT value as an int.
			/// </summary>
			public int pixFmt;
			public int fps;
			public int gop;
			public float keyIntMin;

			// playback saver defaults
			public float bFrameMult;	// allows FFMPEG to decide
			public int bFrameAdd;		// allows FFMPEG to decide
			public int scThreshold;

			public int bitrate;		
			public int maxRate;
			public float rcBufferSize;
			public string profile;
			public string level;
			public string deblock;
			public string partitions;
			public string weightp;
			public string preset;
			public string tune;
			public string meMethod;
			//Tune parameters
			public string weightb;
			public string threads;
			public string mbTree;
			public string rcLookahead;
			public string sliceMaxSize;
			public string aqMode;
			public string aqStrength;
			public string directPred;		
			public int subMe;
			public int refs;
			public bool loopFilter;
			public bool deinterlace;
			public bool slicedThreads;
			public bool intraRefresh;
			public bool cabac;
			public bool closedGOP;
			public int sampleRate;		// sample rate
			public int audioBitrate;	// audio bitrate
			public int channels;        // 1 => mono
			public string url;
			public string buffer;

		}
		/*
		 * AVBuffer class
		 */
		public class AVBuffer
		{

			/// <summary>
			/// Frame number passed to the encoder: for video from HandleBroadcastVideoFrame, for
			/// audio from nbAudioFrames.
			/// </summary>
			public UInt64 frameNumber;
			/// <summary>
			/// Native memory from AllocateBufferData, released only by FreeBufferData in the Deinit
			/// methods.
			/// </summary>
			public IntPtr bufferData;
			public int bufferDataSize;
			/// <summary>
			/// Bytes filled so far; an audio slot fills across callbacks until used reaches
			/// bufferDataSize.
			/// </summary>
			public int used;
			/// <summary>
			/// True from GetNextBuffer until an encoder consumes the slot; the producer never
			/// reuses a slot while it is valid.
			/// </summary>
			public bool valid;
			public int frameType;
			public bool isEmpty;
			
			public int count;

			public AVBuffer()
			{
				bufferData = IntPtr.Zero;
				bufferDataSize = 0;
				frameNumber = 0;
				used = 0;
				valid = false;
				frameType = 0;
				isEmpty = false;
				count = 1;
			}
		}

		public enum PACKET_CLASS : int
		{
			AUDIO,
			VIDEO
		}

		/*
		 * AVPacket class 
		 */
		public class AVPacket
		{

			/// <summary>
			/// Native packet from the encoder; it is handed to sendPacket or freed with FreePacket.
			/// </summary>
			public IntPtr pkt;
			public PACKET_CLASS pkt_class;
			public UInt64 timestamp;
			public int type;		// for video packets (I,P,B; -1, if N/A)

			public AVPacket(IntPtr pkt, PACKET_CLASS pkt_class, UInt64 timestamp, int type = -1)
			{
				this.pkt = pkt;
				this.pkt_class = pkt_class;
				this.timestamp = timestamp;
				this.type = type;
			}
		}

		public delegate void CaptureShutdownDelegate();

		/// <summary>
		/// provides to the caller the most recent sample grabbed off of the capture hardware
		/// </summary>
		public class SampleGrabberCallback : ISampleGrabberCB
		{
			/// <summary>
			/// Signature the grabbers call for each sample: the time, the native buffer and its
			/// length. The buffer is only valid during the call, so the handlers copy out of it.
			/// </summary>
			public delegate int GrabberCallback(double sampleTime, IntPtr pBuffer, int bufferLen);

			private GrabberCallback funcGrabber;

			public void SetGrabberCallback(GrabberCallback callbackFunc)
			{
				funcGrabber = callbackFunc;
			}

			/// <summary>
			/// called when a sample is captured off of the hardware (synchronous, so will slow capture if you do processing within this)
			/// </summary>
			/// <param name="sampleTime"></param>
			/// <param name="pSample"></param>
			/// <returns></returns>
			int ISampleGrabberCB.SampleCB(double sampleTime, IMediaSample pSample)
			{
				// StartCapture registers the grabbers with mode 1, so DirectShow calls BufferCB
				// and this method only returns 0.
				return (0);
			}

			/// <summary>
			/// called when a sample is captured off of the hardware (synchronous, so will slow capture if you do processing within this)
			/// </summary>
			/// <param name="sampleTime"></param>
			/// <param name="pBuffer"></param>
			/// <param name="bufferLen"></param>
			/// <returns></returns>
			int ISampleGrabberCB.BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen)
			{
				// Forwards the sample to the bound handler; with none bound, logs and returns 0.
				int ret = 0;
				if (funcGrabber != null)
				{
					ret = funcGrabber(sampleTime, pBuffer, bufferLen);
				}
				else
				{
					ErrorManager.LogError(3, "ISampleGrabberCB: Grabbed, but no callback function set.");
				}
				return (ret);
			}
		}

		private delegate void VideoGrabberDelegate(double sampleTime, IntPtr pBuffer, int bufferLen);
	}
}
