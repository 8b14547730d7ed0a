using System;
using System.Linq;
using System.Windows.Forms;
using DirectShowLib;
using StandIn.MultipurposeEncoder;
using SybeTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SybeTia.Tests
{
    public class MainFormTests
    {
        // The form as Main creates it, shown, so that its Load lists the devices
        internal static MainForm OpenForm()
        {
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Searches only the form's direct children by Name; a control nested in another one, or a
        /// missing name, gives null.
        /// </summary>
        internal static T Find<T>(MainForm form, string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        internal static FilterGraph BuildGraphAndRun(MainForm form)
        {
            Find<Button>(form, "btnBuildGraphAndRun").PerformClick();
            Application.DoEvents();
            return (FilterGraph)form.m_Graph.m_graphBuilder;
        }

        /// <summary>
        /// The filter on the far side of an input pin; this throws when the pin is unconnected.
        /// </summary>
        internal static Filter Upstream(Pin input)
        {
            return input.Connected.Filter;
        }

        [Fact]
        public void StartListsTheCaptureDevicesFirstSelected()
        {
            using (MainForm form = OpenForm())
            {
                ComboBox video = Find<ComboBox>(form, "comboBoxVideo"), audio = Find<ComboBox>(form, "comboBoxAudio");
                Assert.Equal(new[] { "Stand-in Camera 1", "Stand-in Camera 2" }, video.Items.Cast<string>());
                Assert.Equal(new[] { "Stand-in Microphone" }, audio.Items.Cast<string>());
                Assert.Equal(0, video.SelectedIndex);
                Assert.Equal(0, audio.SelectedIndex);
            }
        }

        [Fact]
        public void WithoutPreviewEachCaptureDeviceIsRenderedIntoTheEncoder()
        {
            using (MainForm form = OpenForm())
            {
                Find<ComboBox>(form, "comboBoxVideo").SelectedIndex = 1;
                FilterGraph graph = BuildGraphAndRun(form);

                Encoder encoder = graph.Filters.OfType<Encoder>().Single();
                // The encoder's inputs are video then audio, the order in which its constructor
                // adds them.
                Assert.Equal(new[] { "Stand-in Camera 2", "Stand-in Microphone" }, encoder.Pins.Select(p => Upstream(p).Name));
                Assert.All(encoder.Pins, p => Assert.Equal(PinCategory.Capture, p.Connected.Category));
                Assert.Equal(FilterGraph.State_Running, graph.State);
                Assert.DoesNotContain("failed", Find<TextBox>(form, "tbLog").Text);
            }

            // a camera whose microphone bears its name: the graph renames the second filter
            Environment.SetEnvironmentVariable("STANDIN_AUDIO_DEVICES", "Stand-in Camera 1");
            try
            {
                using (MainForm form = OpenForm())
                {
                    Encoder encoder = BuildGraphAndRun(form).Filters.OfType<Encoder>().Single();
                    Assert.Equal(new[] { "Stand-in Camera 1", "Stand-in Camera 1 0001" }, encoder.Pins.Select(p => Upstream(p).Name));
                }
            }
            finally
            {
                // Null removes the variable, so later forms list the default microphone again.
                Environment.SetEnvironmentVariable("STANDIN_AUDIO_DEVICES", null);
            }
        }

        [Fact]
        public void WithPreviewTheTeesFeedTheEncoderAndTheRenderers()
        {
            using (MainForm form = OpenForm())
            {
                Find<CheckBox>(form, "chkPreviewRender").Checked = true;
                FilterGraph graph = BuildGraphAndRun(form);

                Encoder encoder = graph.Filters.OfType<Encoder>().Single();
                // Pins[0] is a tee's input. On the Smart Tee, Pins[1] is the capture output and
                // Pins[2] the preview output, following the order of its categories.
                Filter smartTee = Upstream(encoder.Pins[0]), infTee = Upstream(encoder.Pins[1]);
                Assert.IsType<SmartTee>(smartTee);
                Assert.Equal("Stand-in Camera 1", Upstream(smartTee.Pins[0]).Name);
                Assert.IsType<InfTee>(infTee);
                Assert.Equal("Stand-in Microphone", Upstream(infTee.Pins[0]).Name);

                VideoRenderer videoRenderer = Assert.IsType<VideoRenderer>(smartTee.Pins[2].Connected.Filter);
                Panel panel = Find<Panel>(form, "panel1");
                Assert.Same(panel, videoRenderer.Window.Parent);
                // RenderVideoPin sizes the window to the panel's client area, starting at 0, 0.
                Assert.Equal(panel.ClientRectangle, videoRenderer.Window.Bounds);
                Assert.IsType<AudioRenderer>(infTee.Pins[2].Connected.Filter);
                Assert.Equal(FilterGraph.State_Running, graph.State);
            }
        }

        [Fact]
        public void FailuresAreLoggedWithTheirStepAndCode()
        {
            using (MainForm form = OpenForm())
            {
                TextBox log = Find<TextBox>(form, "tbLog");
                // as typed: no item selected any more
                ComboBox video = Find<ComboBox>(form, "comboBoxVideo");
                video.SelectedIndex = -1;
                video.Text = "No such camera";
                // A null builder shows that the failed build left the graph's interfaces closed;
                // the log starts with the step that failed.
                Assert.Null(BuildGraphAndRun(form));
                Assert.StartsWith("failed to build the graph at step \"creating the video device instance, add it and render it\"", log.Text);

                Find<TextBox>(form, "edtCommandLine").Text = "";
                Assert.Null(BuildGraphAndRun(form));
                Assert.Equal("failed to build the graph at step \"setting the Multipurpose Encoder command line\" with return code: 80070057", log.Text);
            }
        }

        [Fact]
        public void SecondClickRebuildsAndClosingClosesTheGraph()
        {
            using (MainForm form = OpenForm())
            {
                Find<CheckBox>(form, "chkPreviewRender").Checked = true;
                FilterGraph first = BuildGraphAndRun(form);
                FilterGraph second = BuildGraphAndRun(form);

                Assert.NotSame(first, second);
                // The second click left the first graph stopped and built a new one with as many
                // filters.
                Assert.Equal(FilterGraph.State_Stopped, first.State);
                Assert.Equal(first.Filters.Count, second.Filters.Count);
                Assert.Single(Find<Panel>(form, "panel1").Controls.Cast<Control>());

                form.Close();
                Assert.Equal(FilterGraph.State_Stopped, second.State);
                // Closing the form stopped the graph and cleared the builder, as CloseInterfaces
                // does.
                Assert.Null(form.m_Graph.m_graphBuilder);
            }
        }
    }
}
