// Stand-in for the DirectShowLib package, which is not served here: only the types and members
// that SybeTia and the DirectShow stand-in (StandInGraph.cs) call. The capture devices are
// stand-ins too, named by STANDIN_VIDEO_DEVICES and STANDIN_AUDIO_DEVICES (names separated by
// ';'; set and empty: none). The interfaces that cross COM carry their DirectShow IIDs; the
// others are plain managed interfaces of the stand-in graph.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public enum PinDirection { Input, Output }

    public enum EventCode { DeviceLost = 0x1F, StateChange = 0x32 }

    [Flags]
    public enum WindowStyle { Child = 0x40000000 }

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
        public static readonly Guid AudioInputDevice = new Guid("33D9A762-90C8-11d0-BD43-00A0C911CE86");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
    }

    // A Guid that may be null, for the optional category and media type arguments
    public class DsGuid
    {
        internal readonly Guid Value;

        public DsGuid(Guid value)
        {
            Value = value;
        }

        public static implicit operator DsGuid(Guid value)
        {
            return new DsGuid(value);
        }
    }

    public static class DsError
    {
        public const int E_ABORT = unchecked((int)0x80004004);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);

        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                throw new COMException("DirectShow call failed", hr);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DsCAUUID
    {
        public int cElems;
        public IntPtr pElems;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FilterInfo
    {
        /// <summary>
        /// Only the name: DirectShowLib's FilterInfo also holds pGraph, the graph the filter
        /// belongs to.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string achName;
    }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
        [PreserveSig]
        int QueryFilterInfo(out FilterInfo pInfo);
    }

    [ComImport, Guid("56a86891-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPin
    {
    }

    [ComImport, Guid("B196B28B-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISpecifyPropertyPages
    {
        [PreserveSig]
        int GetPages(out DsCAUUID pPages);
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int Render(IPin ppinOut);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
        int FindPin(object pSource, PinDirection pindir, DsGuid PinCategory, DsGuid MediaType, bool fUnconnected, int ZeroBasedIndex, out IPin ppPin);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IMediaEventEx
    {
        int GetEventHandle(out IntPtr hEvent);
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
        int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData);
    }

    public interface IVideoWindow
    {
        int put_WindowStyle(WindowStyle windowStyle);
        int put_Owner(IntPtr Owner);
        int SetWindowPosition(int Left, int Top, int Width, int Height);
    }

    public class DsDevice
    {
        public string Name { get; private set; }
        public DeviceMoniker Mon { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            bool video = FilterCategory == DirectShowLib.FilterCategory.VideoInputDevice;
            string names = Environment.GetEnvironmentVariable(video ? "STANDIN_VIDEO_DEVICES" : "STANDIN_AUDIO_DEVICES")
                ?? (video ? "Stand-in Camera 1;Stand-in Camera 2" : "Stand-in Microphone");
            Guid mediaType = video ? MediaType.Video : MediaType.Audio;
            return names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => new DsDevice { Name = name, Mon = new DeviceMoniker(name, mediaType) }).ToArray();
        }
    }

    // The stand-in device's moniker: binding it creates the device's capture filter
    public class DeviceMoniker
    {
        private readonly string name;
        private readonly Guid mediaType;

        internal DeviceMoniker(string name, Guid mediaType)
        {
            this.name = name;
            this.mediaType = mediaType;
        }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            // Ignores pbc, pmkToLeft and riidResult and always returns a new wrapped capture
            // filter, where a real moniker binds to the object for the requested interface.
            ppvResult = Com.Wrap(new CaptureDevice(name, mediaType));
        }
    }
}
