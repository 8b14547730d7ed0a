// DirectShow stand-in: the filter graph, the capture graph builder, the tees, the renderers and
// the capture devices, as plain managed classes. Nothing is captured, encoded or played: the graph
// keeps its filters, their pins and connections, its state and its events, and the video
// renderer's window is a plain child control of its owner. What the program releases with
// Marshal.ReleaseComObject is handed out as a COM object (Com.Wrap), and what comes back through
// COM is turned into the managed object again (Com.Unwrap).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("SybeTia.Tests")]

namespace DirectShowLib
{
    // A COM class that serves only to hand a stand-in object out as a COM object
    [ComImport, Guid("567ecd1c-3fd1-4f1d-a973-31b50a53320e")]
    internal class ComObject
    {
    }

    internal static class Com
    {
        // A COM object (a runtime callable wrapper) over the managed object
        public static object Wrap(object o)
        {
            IntPtr unknown = Marshal.GetIUnknownForObject(o);
            try { return Marshal.GetTypedObjectForIUnknown(unknown, typeof(ComObject)); }
            finally { Marshal.Release(unknown); }
        }

        // The managed object behind a COM object that Wrap or CreateInstance handed out
        public static T Unwrap<T>(object o) where T : class
        {
            if (o == null)
                return null;
            IntPtr unknown = Marshal.GetIUnknownForObject(o);
            try { return (T)Marshal.GetObjectForIUnknown(unknown); }
            finally { Marshal.Release(unknown); }
        }

        // Called by the native ole32 stand-in's CoCreateInstance: the interface iid of a new
        // instance of the class of this assembly registered under clsid, zero when there is none.
        public static IntPtr CreateInstance(Guid clsid, Guid iid)
        {
            Type type = typeof(Com).Assembly.GetTypes().FirstOrDefault(t =>
                t.IsClass && !t.IsImport && Attribute.IsDefined(t, typeof(GuidAttribute)) && t.GUID == clsid);
            if (type == null)
                return IntPtr.Zero;
            IntPtr unknown = Marshal.GetIUnknownForObject(Activator.CreateInstance(type));
            IntPtr result;
            Marshal.QueryInterface(unknown, ref iid, out result);
            Marshal.Release(unknown);
            return result;
        }
    }

    public class Pin : IPin
    {
        internal Filter Filter;
        internal PinDirection Direction;
        internal Guid Category;
        // Guid.Empty: any media type (a tee's input, a tee's outputs before its input is connected)
        internal Guid MediaType;
        internal Pin Connected;
    }

    public class Filter : IBaseFilter
    {
        internal string Name;
        internal readonly List<Pin> Pins = new List<Pin>();

        internal Filter(string name)
        {
            Name = name;
        }

        internal void AddPin(PinDirection direction, Guid category, Guid mediaType)
        {
            Pins.Add(new Pin { Filter = this, Direction = direction, Category = category, MediaType = mediaType });
        }

        internal Pin FindPin(PinDirection direction, DsGuid category, DsGuid mediaType, bool unconnected, int index)
        {
            return Pins.Where(p => p.Direction == direction && (!unconnected || p.Connected == null)
                && Fits(category, p.Category) && Fits(mediaType, p.MediaType)).ElementAtOrDefault(index);
        }

        private static bool Fits(DsGuid wanted, Guid value)
        {
            return wanted == null || value == Guid.Empty || wanted.Value == value;
        }

        // Joins an output to a free input of this filter of the same media type
        internal bool Connect(Pin output)
        {
            Pin input = output == null || output.Connected != null ? null : FindPin(PinDirection.Input, null, output.MediaType, true, 0);
            if (input == null)
                return false;
            output.Connected = input;
            input.Connected = output;
            output.Filter.OnConnected(output);
            OnConnected(input);
            return true;
        }

        internal virtual void OnConnected(Pin pin)
        {
        }

        public int QueryFilterInfo(out FilterInfo pInfo)
        {
            pInfo = new FilterInfo { achName = Name };
            return 0;
        }
    }

    public class CaptureDevice : Filter, ISpecifyPropertyPages
    {
        // The device's one property page
        private static readonly Guid PropertyPage = new Guid("bf12e43b-c313-4964-883a-38933723042f");

        internal CaptureDevice(string name, Guid mediaType) : base(name)
        {
            AddPin(PinDirection.Output, PinCategory.Capture, mediaType);
        }

        public int GetPages(out DsCAUUID pPages)
        {
            pPages.cElems = 1;
            pPages.pElems = Marshal.AllocCoTaskMem(16);
            Marshal.Copy(PropertyPage.ToByteArray(), 0, pPages.pElems, 16);
            return 0;
        }
    }

    public class Tee : Filter
    {
        internal Tee(string name, params Guid[] outputCategories) : base(name)
        {
            AddPin(PinDirection.Input, Guid.Empty, Guid.Empty);
            foreach (Guid category in outputCategories)
                AddPin(PinDirection.Output, category, Guid.Empty);
        }

        // The outputs carry the media type connected to the input
        internal override void OnConnected(Pin pin)
        {
            if (pin.Direction == PinDirection.Input)
                foreach (Pin output in Pins.Where(p => p.Direction == PinDirection.Output))
                    output.MediaType = pin.Connected.MediaType;
        }
    }

    public class SmartTee : Tee
    {
        public SmartTee() : base("Smart Tee", PinCategory.Capture, PinCategory.Preview)
        {
        }
    }

    public class InfTee : Tee
    {
        public InfTee() : base("Infinite Pin Tee", Guid.Empty)
        {
        }

        // Each connected output leaves a new free one
        internal override void OnConnected(Pin pin)
        {
            base.OnConnected(pin);
            if (pin.Direction == PinDirection.Output)
                AddPin(PinDirection.Output, Guid.Empty, pin.MediaType);
        }
    }

    public class AudioRenderer : Filter
    {
        public AudioRenderer() : base("Audio Renderer")
        {
            AddPin(PinDirection.Input, Guid.Empty, MediaType.Audio);
        }
    }

    public class VideoRenderer : Filter
    {
        // The video window: a plain black control, nothing is drawn in it
        internal readonly Control Window = new Control { Name = "VideoRenderer", BackColor = System.Drawing.Color.Black };

        public VideoRenderer() : base("Video Renderer")
        {
            AddPin(PinDirection.Input, Guid.Empty, MediaType.Video);
        }
    }

    public class FilterGraph : IGraphBuilder, IMediaControl, IMediaEventEx, IVideoWindow
    {
        internal const int State_Stopped = 0, State_Running = 2;
        internal const int VFW_S_DUPLICATE_NAME = 0x0004022D;

        internal readonly List<Filter> Filters = new List<Filter>();
        internal int State = State_Stopped;
        private readonly Queue<Tuple<EventCode, IntPtr, IntPtr>> events = new Queue<Tuple<EventCode, IntPtr, IntPtr>>();
        // Set while events wait in the queue
        private readonly ManualResetEvent eventsWaiting = new ManualResetEvent(false);
        private IntPtr notifyWindow;
        private int notifyMessage;
        private IntPtr notifyInstanceData;

        // A name already in the graph is changed, and the success code says so
        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            Filter filter = Com.Unwrap<Filter>(pFilter);
            bool duplicate = Filters.Any(f => f.Name == pName);
            filter.Name = duplicate ? pName + " 0001" : pName;
            Filters.Add(filter);
            return duplicate ? VFW_S_DUPLICATE_NAME : 0;
        }

        // A free fitting input of a filter already in the graph first, else a new renderer
        public int Render(IPin ppinOut)
        {
            Pin pin = Com.Unwrap<Pin>(ppinOut);
            if (Filters.Any(f => f.Connect(pin)))
                return 0;
            Filter renderer = pin.MediaType == MediaType.Video ? new VideoRenderer() : pin.MediaType == MediaType.Audio ? (Filter)new AudioRenderer() : null;
            if (renderer == null || !renderer.Connect(pin))
                return DsError.E_FAIL;
            Filters.Add(renderer);
            return 0;
        }

        public int Run()
        {
            State = State_Running;
            return Notify(EventCode.StateChange, (IntPtr)State_Running, IntPtr.Zero);
        }

        public int Stop()
        {
            State = State_Stopped;
            return Notify(EventCode.StateChange, (IntPtr)State_Stopped, IntPtr.Zero);
        }

        // What a filter calls to send an event to the graph's owner (IMediaEventSink)
        public int Notify(EventCode EventCode, IntPtr EventParam1, IntPtr EventParam2)
        {
            lock (events)
            {
                events.Enqueue(Tuple.Create(EventCode, EventParam1, EventParam2));
                eventsWaiting.Set();
                if (notifyWindow != IntPtr.Zero)
                    PostMessage(notifyWindow, notifyMessage, IntPtr.Zero, notifyInstanceData);
            }
            return 0;
        }

        // Posts through mono's own message queue, from any thread
        private static void PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            MethodInfo post = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")
                .GetMethods(BindingFlags.Static | BindingFlags.NonPublic).First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);
            post.Invoke(null, new object[] { hwnd, Enum.ToObject(post.GetParameters()[1].ParameterType, msg), wParam, lParam });
        }

        public int GetEventHandle(out IntPtr hEvent)
        {
            hEvent = eventsWaiting.SafeWaitHandle.DangerousGetHandle();
            return 0;
        }

        // Returns at once, whatever the timeout
        public int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout)
        {
            lock (events)
            {
                Tuple<EventCode, IntPtr, IntPtr> e = events.Count > 0 ? events.Dequeue() : null;
                if (events.Count == 0)
                    eventsWaiting.Reset();
                lEventCode = e == null ? 0 : e.Item1;
                lParam1 = e == null ? IntPtr.Zero : e.Item2;
                lParam2 = e == null ? IntPtr.Zero : e.Item3;
                return e == null ? DsError.E_ABORT : 0;
            }
        }

        public int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2)
        {
            return 0;
        }

        public int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData)
        {
            lock (events)
            {
                notifyWindow = hwnd;
                notifyMessage = lMsg;
                notifyInstanceData = lInstanceData;
            }
            return 0;
        }

        private int WithVideoWindow(Action<Control> action)
        {
            VideoRenderer renderer = Filters.OfType<VideoRenderer>().FirstOrDefault();
            if (renderer == null)
                return DsError.E_FAIL;
            action(renderer.Window);
            return 0;
        }

        public int put_WindowStyle(WindowStyle windowStyle)
        {
            return WithVideoWindow(window => { });
        }

        // The window becomes a child of the owner; owner zero takes it out again
        public int put_Owner(IntPtr Owner)
        {
            return WithVideoWindow(window => window.Parent = Owner == IntPtr.Zero ? null : Control.FromHandle(Owner));
        }

        public int SetWindowPosition(int Left, int Top, int Width, int Height)
        {
            return WithVideoWindow(window => window.SetBounds(Left, Top, Width, Height));
        }
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private IGraphBuilder graph;

        public int SetFiltergraph(IGraphBuilder pfg)
        {
            graph = pfg;
            return 0;
        }

        // The source's first free output that fits, through the compressor when given, into the
        // renderer
        public int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            Pin output = Com.Unwrap<Filter>(pSource).FindPin(PinDirection.Output, PinCategory, MediaType, true, 0);
            Filter compressor = Com.Unwrap<Filter>(pfCompressor);
            if (compressor != null)
                output = compressor.Connect(output) ? compressor.FindPin(PinDirection.Output, null, MediaType, true, 0) : null;
            return graph != null && Com.Unwrap<Filter>(pfRenderer).Connect(output) ? 0 : DsError.E_FAIL;
        }

        public int FindPin(object pSource, PinDirection pindir, DsGuid PinCategory, DsGuid MediaType, bool fUnconnected, int ZeroBasedIndex, out IPin ppPin)
        {
            Pin pin = Com.Unwrap<Filter>(pSource).FindPin(pindir, PinCategory, MediaType, fUnconnected, ZeroBasedIndex);
            ppPin = pin == null ? null : (IPin)Com.Wrap(pin);
            return pin == null ? DsError.E_FAIL : 0;
        }
    }
}
