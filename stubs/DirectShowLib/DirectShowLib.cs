// Stand-in for DirectShowLib, the .NET wrapper of the Windows DirectShow capture API, which is
// not available here. It holds only the types and members the application calls, so that the
// application compiles: no capture devices are found, and the "COM classes" are plain classes
// whose methods do nothing and return E_NOTIMPL.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace DirectShowLib
{
    public enum PinDirection { Input }

    public interface IBaseFilter { }
    public interface IPin { }
    public interface IMediaSample { }
    public interface IVideoWindow { }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter filter, string name);
        int Connect(IPin from, IPin to);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder graph);
        int FindInterface(DsGuid category, DsGuid type, IBaseFilter filter, DsGuid iid, out object found);
        int RenderStream(DsGuid category, DsGuid type, object source, IBaseFilter compressor, IBaseFilter renderer);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double sampleTime, IMediaSample sample);
        int BufferCB(double sampleTime, IntPtr buffer, int bufferLen);
    }

    public interface ISampleGrabber
    {
        int SetOneShot(bool oneShot);
        int SetMediaType(AMMediaType type);
        int GetConnectedMediaType(AMMediaType type);
        int SetBufferSamples(bool bufferThem);
        int SetCallback(ISampleGrabberCB callback, int whichMethod);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType type);
        int GetFormat(out AMMediaType type);
        int GetNumberOfCapabilities(out int count, out int size);
        int GetStreamCaps(int index, out AMMediaType type, IntPtr caps);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IMediaEventEx
    {
        int SetNotifyWindow(IntPtr hwnd, int msg, IntPtr instanceData);
    }

    public class FilterGraph : IGraphBuilder, IMediaControl, IMediaEventEx, IVideoWindow
    {
        public int AddFilter(IBaseFilter filter, string name) => DsError.E_NOTIMPL;
        public int Connect(IPin from, IPin to) => DsError.E_NOTIMPL;
        public int Run() => DsError.E_NOTIMPL;
        public int Stop() => DsError.E_NOTIMPL;
        public int SetNotifyWindow(IntPtr hwnd, int msg, IntPtr instanceData) => DsError.E_NOTIMPL;
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        public int SetFiltergraph(IGraphBuilder graph) => DsError.E_NOTIMPL;
        public int RenderStream(DsGuid category, DsGuid type, object source, IBaseFilter compressor, IBaseFilter renderer) => DsError.E_NOTIMPL;

        /// <summary>
        /// This stub always sets found to null; DirectShowLib passes the call to the COM capture
        /// graph builder, which returns the requested interface when it finds one.
        /// </summary>
        public int FindInterface(DsGuid category, DsGuid type, IBaseFilter filter, DsGuid iid, out object found)
        {
            found = null;
            return DsError.E_NOTIMPL;
        }
    }

    public class SampleGrabber : ISampleGrabber, IBaseFilter
    {
        public int SetOneShot(bool oneShot) => DsError.E_NOTIMPL;
        public int SetMediaType(AMMediaType type) => DsError.E_NOTIMPL;
        public int GetConnectedMediaType(AMMediaType type) => DsError.E_NOTIMPL;
        public int SetBufferSamples(bool bufferThem) => DsError.E_NOTIMPL;
        public int SetCallback(ISampleGrabberCB callback, int whichMethod) => DsError.E_NOTIMPL;
    }

    public class MjpegDec : IBaseFilter { }

    public class DsDevice
    {
        public string Name { get; }
        public IMoniker Mon { get; }

        /// <summary>There are no capture devices here.</summary>
        public static DsDevice[] GetDevicesOfCat(Guid category) => new DsDevice[0];
    }

    public static class DsError
    {
        public const int E_NOTIMPL = unchecked((int)0x80004001);

        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static class DsUtils
    {
        /// <summary>
        /// Frees only the format block and clears its pointer; DirectShowLib's version also zeroes
        /// the format size and releases the type's unknown pointer, fields this stub's AMMediaType
        /// lacks.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType type)
        {
            if (type.formatPtr != IntPtr.Zero)
                Marshal.FreeCoTaskMem(type.formatPtr);
            type.formatPtr = IntPtr.Zero;
        }
    }

    public static class DsFindPin
    {
        /// <summary>
        /// Every lookup gives null in this stub, whereas DirectShowLib's DsFindPin enumerates the
        /// filter's pins and returns the one that matches, giving null only when none does.
        /// </summary>
        public static IPin ByName(IBaseFilter filter, string name) => null;
        public static IPin ByCategory(IBaseFilter filter, Guid category, int index) => null;
        public static IPin ByDirection(IBaseFilter filter, PinDirection direction, int index) => null;
    }

    public struct DsGuid
    {
        private Guid guid;

        public static implicit operator Guid(DsGuid g) => g.guid;
        public static implicit operator DsGuid(Guid g) => new DsGuid { guid = g };
    }

    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Width;
        public int Height;
        public short BitCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoStreamConfigCaps
    {
        public long MinFrameInterval;
        public long MaxFrameInterval;
    }

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
        public static readonly Guid AudioInputDevice = new Guid("33d9a762-90c8-11d0-bd43-00a0c911ce86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
    }

    public static class MediaType
    {
        public static readonly Guid Video = MediaSubType.FourCC("vids");
        public static readonly Guid Audio = MediaSubType.FourCC("auds");
    }

    public static class MediaSubType
    {
        public static readonly Guid None = new Guid("e436eb8e-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00aa00389b71");
        public static readonly Guid I420 = FourCC("I420");
        public static readonly Guid MJPG = FourCC("MJPG");
        public static readonly Guid YUY2 = FourCC("YUY2");
        public static readonly Guid YUYV = FourCC("YUYV");
        public static readonly Guid UYVY = FourCC("UYVY");
        public static readonly Guid HDYC = FourCC("HDYC");

        /// <summary>The media GUID Windows derives from a four-character code.</summary>
        internal static Guid FourCC(string code) =>
            new Guid(BitConverter.ToInt32(Encoding.ASCII.GetBytes(code), 0), 0, 0x10, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71);
    }
}
