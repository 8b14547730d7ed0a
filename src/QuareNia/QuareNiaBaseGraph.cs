using DirectShowLib;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuareNia
{
    // The standard DirectShow interfaces of a capture graph, the capture devices, and the graph
    // events; the derived classes choose how the events reach the program.
    public class QuareNiaBaseGraph
    {
        // WM_APP + 1, posted to the notify window when graph events wait
        public const int WM_GRAPHNOTIFY = 0x8001;

        public IGraphBuilder m_graphBuilder = null;
        public ICaptureGraphBuilder2 m_captureGraphBuilder = null;
        public IMediaControl m_mediaControl = null;
        public IMediaEventEx m_mediaEventEx = null;
        public bool m_GraphCanRun = false;

        public Action<string> m_AddToLog = null;
        // the control that owns the video window
        public Control m_DisplayWindow = null;

        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int OleCreatePropertyFrame(IntPtr hwndOwner, int x, int y, string lpszCaption, int cObjects,
            [MarshalAs(UnmanagedType.IUnknown)] ref object ppUnk, int cPages, IntPtr lpPageClsID, int lcid, int dwReserved, IntPtr lpvReserved);


        public bool GetStandardDirectShowInterfaces()
        {
            m_graphBuilder = (IGraphBuilder)new FilterGraph();
            m_captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

            int hr = m_captureGraphBuilder.SetFiltergraph(m_graphBuilder);
            DsError.ThrowExceptionForHR(hr);

            m_mediaControl = (IMediaControl)m_graphBuilder;
            m_mediaEventEx = (IMediaEventEx)m_graphBuilder;
            m_GraphCanRun = true;
            return true;
        }


        // Reads and logs every pending event. Returns true when the graph must run again, that is
        // when a lost device is back.
        public bool HandleGraphEvent()
        {
            bool runAgain = false;
            IMediaEventEx mediaEventEx = m_mediaEventEx;
            if (mediaEventEx == null)
                return false;

            EventCode code;
            IntPtr param1, param2;
            while (mediaEventEx.GetEvent(out code, out param1, out param2, 0) == 0)
            {
                if (m_AddToLog != null)
                    m_AddToLog("graph event " + code + ", param1 " + param1 + ", param2 " + param2);

                if (code == EventCode.DeviceLost)
                {
                    // param2 is 0 when the device is gone, 1 when it is back
                    if (param2 == IntPtr.Zero)
                        m_mediaControl.Stop();
                    else
                        runAgain = true;
                }
                mediaEventEx.FreeEventParams(code, param1, param2);
            }
            return runAgain;
        }


        public void RunGraph()
        {
            if (m_mediaControl == null)
                return;

            int hr = m_mediaControl.Run();
            if (hr < 0 && m_AddToLog != null)
                m_AddToLog("failed to run the graph with return code: " + hr.ToString("x"));
        }


        public void CloseInterfaces()
        {
            if (m_mediaControl != null)
                m_mediaControl.Stop();

            if (m_mediaEventEx != null)
                m_mediaEventEx.SetNotifyWindow(IntPtr.Zero, WM_GRAPHNOTIFY, IntPtr.Zero);

            IVideoWindow videoWindow = m_graphBuilder as IVideoWindow;
            if (videoWindow != null)
                videoWindow.put_Owner(IntPtr.Zero);

            m_mediaEventEx = null;
            m_mediaControl = null;
            m_captureGraphBuilder = null;
            m_graphBuilder = null;
            m_GraphCanRun = false;
        }


        // fills the combo with the names of the devices of the category, the first selected
        public void GetDevicesNames(Guid category, ComboBox combo)
        {
            combo.Items.Clear();
            foreach (DsDevice device in DsDevice.GetDevicesOfCat(category))
                combo.Items.Add(device.Name);

            if (combo.Items.Count > 0)
                combo.SelectedIndex = 0;
        }


        // the capture filter of the device of that name, null when there is none
        public IBaseFilter CreateCaptureDeviceInstanceFromName(Guid category, string name)
        {
            foreach (DsDevice device in DsDevice.GetDevicesOfCat(category))
            {
                if (device.Name == name)
                {
                    Guid iid = typeof(IBaseFilter).GUID;
                    object source;
                    device.Mon.BindToObject(null, null, ref iid, out source);
                    return (IBaseFilter)source;
                }
            }
            return null;
        }


        public void DisplayPropertyPages(Form owner, IBaseFilter filter)
        {
            ISpecifyPropertyPages specifyPropertyPages = filter as ISpecifyPropertyPages;
            if (specifyPropertyPages == null)
                return;

            DsCAUUID pages;
            int hr = specifyPropertyPages.GetPages(out pages);
            DsError.ThrowExceptionForHR(hr);

            FilterInfo filterInfo;
            filter.QueryFilterInfo(out filterInfo);

            object unknown = filter;
            hr = OleCreatePropertyFrame(owner.Handle, 0, 0, filterInfo.achName, 1, ref unknown, pages.cElems, pages.pElems, 0, 0, IntPtr.Zero);
            Marshal.FreeCoTaskMem(pages.pElems);
            DsError.ThrowExceptionForHR(hr);
        }


        // renders the pin into a video window, a child of m_DisplayWindow filling it
        public bool RenderVideoPin(IPin pin)
        {
            int hr = m_graphBuilder.Render(pin);
            if (hr < 0)
                return false;

            IVideoWindow videoWindow = (IVideoWindow)m_graphBuilder;
            hr = videoWindow.put_Owner(m_DisplayWindow.Handle);
            if (hr >= 0)
                hr = videoWindow.put_WindowStyle(WindowStyle.Child);
            if (hr >= 0)
                hr = videoWindow.SetWindowPosition(0, 0, m_DisplayWindow.ClientSize.Width, m_DisplayWindow.ClientSize.Height);
            return hr >= 0;
        }


        public bool RenderAudioPin(IPin pin)
        {
            return m_graphBuilder.Render(pin) >= 0;
        }
    }
}
