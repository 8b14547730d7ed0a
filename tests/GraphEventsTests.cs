using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;
using QuareNia;
using SybeTia;
using Xunit;

namespace SybeTia.Tests
{
    public class GraphEventsTests
    {
        const string Running = "graph event StateChange, param1 2, param2 0";

        [Fact]
        public void WindowMessageBringsTheEventsIntoTheLog()
        {
            using (MainForm form = MainFormTests.OpenForm())
            {
                MainFormTests.BuildGraphAndRun(form);
                Application.DoEvents();
                Assert.EndsWith(Running, MainFormTests.Find<TextBox>(form, "tbLog").Text);
            }
        }

        [Fact]
        public void DeviceLostStopsTheGraphAndDeviceBackRunsItAgain()
        {
            using (MainForm form = MainFormTests.OpenForm())
            {
                FilterGraph graph = MainFormTests.BuildGraphAndRun(form);

                // A param2 of zero means the device is gone, so HandleGraphEvent stops the graph
                // once DoEvents delivers the posted message.
                graph.Notify(EventCode.DeviceLost, IntPtr.Zero, IntPtr.Zero);
                Application.DoEvents();
                Assert.Equal(FilterGraph.State_Stopped, graph.State);

                graph.Notify(EventCode.DeviceLost, IntPtr.Zero, (IntPtr)1);
                Application.DoEvents();
                Assert.Equal(FilterGraph.State_Running, graph.State);
            }
        }

        /// <summary>
        /// Pumps messages until the condition holds or 5 seconds pass. It never fails by itself, so
        /// the assert after it is what reports a timeout.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            Stopwatch wait = Stopwatch.StartNew();
            while (!condition() && wait.ElapsedMilliseconds < 5000)
                Application.DoEvents();
        }

        [Fact]
        public void WorkerThreadLogsTheEventsRunsTheGraphAgainAndEndsOnClose()
        {
            // a control installs the UI thread's SynchronizationContext
            using (new Control())
            {
                var log = new List<string>();
                var graph = new QuareNiaGraph_WithEventsThread();
                graph.m_AddToLog = s => { lock (log) log.Add(s); };
                Assert.True(graph.GetStandardDirectShowInterfaces());
                FilterGraph filterGraph = (FilterGraph)graph.m_graphBuilder;
                Thread worker = (Thread)typeof(QuareNiaGraph_WithEventsThread).GetField("m_EventThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(graph);
                try
                {
                    graph.RunGraph();
                    WaitFor(() => { lock (log) return log.Contains(Running); });
                    Assert.Contains(Running, log);

                    // Stopping first means the graph can only reach State_Running again if the
                    // worker runs it after the device-back event.
                    graph.m_mediaControl.Stop();
                    filterGraph.Notify(EventCode.DeviceLost, IntPtr.Zero, (IntPtr)1);
                    WaitFor(() => filterGraph.State == FilterGraph.State_Running);
                    Assert.Equal(FilterGraph.State_Running, filterGraph.State);
                }
                finally
                {
                    // else the worker, a foreground thread, keeps the test run alive
                    graph.CloseInterfaces();
                }
                Assert.True(worker.Join(5000));
            }
        }
    }
}
