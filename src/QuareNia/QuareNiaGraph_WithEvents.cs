/*
 * Delivers DirectShow graph event notifications in two ways on top of the shared base graph. The
 * first class has the graph post WM_GRAPHNOTIFY to a window, and its HandleGraphEvent runs the
 * graph again whenever the base handler returns true. The second starts a worker thread that waits
 * on the graph's event handle and a stop event, handles each graph event there, and posts RunGraph
 * back to the synchronization context captured during setup. Setup and teardown handshake through
 * m_WaitThread, so GetStandardDirectShowInterfaces must run before CloseInterfaces.
 */
using DirectShowLib;
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace QuareNia
{
    public class QuareNiaGraph_WithEventsMsg : QuareNiaBaseGraph
    {
        public IntPtr m_WinFormHandle = IntPtr.Zero;

        /// <summary>
        /// Runs the base setup first; the notify window is registered only if that succeeds and
        /// WindowHandle is nonzero, so a zero handle returns the base result unchanged.
        /// </summary>
        public bool GetStandardDirectShowInterfaces(IntPtr WindowHandle)
        {
            bool r = GetStandardDirectShowInterfaces();
            if (r == true)
            {
                if (WindowHandle != IntPtr.Zero)
                {
                    int hr;
                    hr = m_mediaEventEx.SetNotifyWindow(WindowHandle, WM_GRAPHNOTIFY, IntPtr.Zero);
                    // Failure codes throw here, so r can only become false through a nonzero
                    // success code.
                    DsError.ThrowExceptionForHR(hr);
                    r = (hr == 0);
                }
            }
            return r;
        }

        public void HandleGraphEvent()
        {
            bool r = base.HandleGraphEvent();
            if (r == true)
            {
                RunGraph();
            }
        }
    }


    public class QuareNiaGraph_WithEventsThread : QuareNiaBaseGraph
    {
        private Thread m_EventThread = null;
        private SafeWaitHandle m_NotificationHandle = null;
        private AutoResetEvent m_WaitEventCompleted = null;
        /// <summary>
        /// Signalled twice: once when the worker starts and once when it leaves its loop.
        /// </summary>
        private AutoResetEvent m_WaitThread = null;

        public bool GetStandardDirectShowInterfaces()
        {
            bool r = base.GetStandardDirectShowInterfaces();
            if (r == true)
            {
                IntPtr handle;
                m_mediaEventEx.GetEventHandle(out handle);
                m_NotificationHandle = new SafeWaitHandle(handle, false);

                // The caller's SynchronizationContext is passed to the worker so that later
                // RunGraph calls are posted back to the thread that did the setup.
                m_EventThread = new Thread(WaitForEvent);
                m_WaitEventCompleted = new AutoResetEvent(false);
                m_WaitThread = new AutoResetEvent(false);
                m_EventThread.Start(SynchronizationContext.Current);

                // Donot continue untill the worker thread actually starts
                m_WaitThread.WaitOne();
            }
            return r;
        }

        public void CloseInterfaces()
        {
            // Stop the thread
            if (m_mediaEventEx != null)
            {
                // Setting the stop event makes WaitAny return 1 and ends the worker loop; waiting
                // on m_WaitThread blocks until the worker has exited, before the base releases the
                // interfaces.
                m_WaitEventCompleted.Set();
                m_WaitThread.WaitOne();
            }
            base.CloseInterfaces();
        }


        // Event notification worker thread.
        public void WaitForEvent(object context)
        {
            // Tell GetStandardDirectShowInterfaces that we are running
            m_WaitThread.Set();

            SynchronizationContext Context = (SynchronizationContext)context;

            // Wait for event triggers
            AutoResetEvent graphEvent = new AutoResetEvent(true);
            // Swaps in the graph's event handle; graphEvent's own initial signalled state is discarded.
            graphEvent.SafeWaitHandle = m_NotificationHandle;
            WaitHandle[] waitHandles = { graphEvent, m_WaitEventCompleted };
            int signaled;
            do
            {
                // Index 0 is the graph event and index 1 the stop event; any value other than 0
                // ends the loop.
                signaled = WaitHandle.WaitAny(waitHandles, Timeout.Infinite, false);
                if (signaled == 0)
                { 
                    HandleGraphEventFromThread(Context);
                }
            }
            while(signaled == 0);

            // Signal CloseInterfaces that we are done
            m_WaitThread.Set();
        }

        private void HandleGraphEventFromThread(SynchronizationContext Context)
        {
            bool canrun = HandleGraphEvent();
            // The graph is restarted only when both the base handler and m_GraphCanRun are true,
            // and RunGraph is posted rather than called on the worker.
            if (canrun == true && m_GraphCanRun == true)
            {
                Context.Post((b) => { RunGraph(); }, null);
            }
        }
    }
}
