/*
 * A Windows Forms demo that lets the user pick video and audio capture devices, builds a
 * DirectShow graph that feeds them into an encoder filter set up from a command line, runs the
 * graph and logs the outcome. On load the device names fill the two combo boxes. The build button
 * first closes any earlier graph and then calls BuildGraphAndRun. That method adds the encoder,
 * passes it the command line, and sends each listed device through
 * RenderDeviceSelectedInComboBoxToMultipurposeEncoder. m_Graph holds the DirectShow interfaces
 * that every handler shares, and WM_GRAPHNOTIFY messages reaching WndProc are passed to its
 * HandleGraphEvent.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using QuareNia;
using DirectShowLib;
using QuareNia.MultipurposeEncoder;

namespace SybeTia
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{

        /// <summary>
        /// Set in BuildGraphAndRun before any device is routed; the routing method uses it as the
        /// downstream target, so it must exist by then.
        /// </summary>
        private IBaseFilter m_CalvalorMultipurposeEncoder;

        private System.Windows.Forms.Button btnInfoLimitations;
        private System.Windows.Forms.TextBox tbLog;
		private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnBuildGraphAndRun;
        private System.Windows.Forms.TextBox edtCommandLine;
		private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ComboBox comboBoxVideo;
        private System.Windows.Forms.ComboBox comboBoxAudio;
        private System.Windows.Forms.CheckBox chkPreviewRender;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.CheckBox chkShowVideoDeviceDialog;

        /// <summary>
        /// Called once, from the constructor, with the reserved pointer set to zero.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		private static extern int CoInitialize(IntPtr pvReserved);

        public MainForm()
		{
            m_Graph = null;
            //
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // COM is initialized on the UI thread after the controls exist and before the graph
            // wrapper is created.
            CoInitialize(IntPtr.Zero);


            // The wrapper gets the log callback and the black panel, which it uses as the window
            // for video rendering.
            m_Graph = new QuareNiaGraph_WithEventsMsg();
            m_Graph.m_AddToLog = this.AddToLog;
            m_Graph.m_DisplayWindow = panel1;
        }



        /// <summary>
        /// Shared by every handler on this form; its interfaces are rebuilt on each run and
        /// released by CloseInterfaces.
        /// </summary>
        public QuareNiaGraph_WithEventsMsg m_Graph;

        private System.ComponentModel.IContainer components;



        // log string, append it to the log TextBox
        private void AddToLog(string LogString)
        {
		    // Two newlines leave a blank line between entries; AddToLog_ inserts only one.
		    tbLog.Text += Environment.NewLine + Environment.NewLine + LogString;
    		
		    // to scroll the TextBox at the end, every time the string is added
		    tbLog.SelectionStart = tbLog.Text.Length;
		    tbLog.ScrollToCaret();
	    }
    	

	    // log string on a new line, append it to the log TextBox
        private void AddToLog_(string LogString)
	    {
		    tbLog.Text += Environment.NewLine + LogString;

		    // to scroll the TextBox at the end, every time the string is added
		    tbLog.SelectionStart = tbLog.Text.Length;
		    tbLog.ScrollToCaret();
	    }



        /*********************************************************/
        // Build the capture graph feeding the encoder and run it,
        // returns false and logs the failing step if not successfull
        /*********************************************************/
        public bool BuildGraphAndRun()
		{

            // Holds the last return code so the catch block can report it; stays 0 if an exception
            // comes before any call sets it.
            int hr = 0;

            // define a string containing the name of the atthempted operation
            string strOperation = "";

            // Any exception, including a failed cast or a thrown HRESULT, ends the whole build in
            // the catch block.
            try
            {

                // Runs while strOperation is still empty, so a failure here is logged with an
                // empty step name.
                m_Graph.GetStandardDirectShowInterfaces(this.Handle);


                strOperation = "create the Multipurpose Encoder instance";
                // The encoder is created through COM activation from its class id; no managed
                // wrapper type is needed.
                Type encoderType = Type.GetTypeFromCLSID(MultipurposeEncoder.CLSID_CalvalorMultipurposeDirectShowEncoder);
                m_CalvalorMultipurposeEncoder = (IBaseFilter)Activator.CreateInstance(encoderType);

                hr = m_Graph.m_graphBuilder.AddFilter(m_CalvalorMultipurposeEncoder, "Calvalor Multipurpose DirectShow Encoder");
                DsError.ThrowExceptionForHR(hr);

                // The cast asks the COM object for the encoder's own interface, which carries
                // SetCommandLine.
                ICalvalorMultipurposeDirectShowEncoder calvalorMultipurposeEncoder_Intf = (ICalvalorMultipurposeDirectShowEncoder)m_CalvalorMultipurposeEncoder;

                strOperation = "setting the Multipurpose Encoder command line";
                // The text box content is passed unchanged; it has to be set before any device is
                // connected.
                hr = calvalorMultipurposeEncoder_Intf.SetCommandLine(edtCommandLine.Text);
                DsError.ThrowExceptionForHR(hr);

                // An empty list skips that device type, so a run with video only, audio only or
                // neither still reaches Run.
                if (comboBoxVideo.Items.Count > 0)
                {
                    strOperation = "creating the video device instance, add it and render it";
                    hr = RenderDeviceSelectedInComboBoxToMultipurposeEncoder(FilterCategory.VideoInputDevice, MediaType.Video, comboBoxVideo, chkPreviewRender.Checked);
                    DsError.ThrowExceptionForHR(hr);

                }

                if (comboBoxAudio.Items.Count > 0)
                {
                    strOperation = "creating the Audio device instance, add it and render it";
                    hr = RenderDeviceSelectedInComboBoxToMultipurposeEncoder(FilterCategory.AudioInputDevice, MediaType.Audio, comboBoxAudio, chkPreviewRender.Checked);
                    DsError.ThrowExceptionForHR(hr);

                }


                strOperation = "run the graph";
                hr = m_Graph.m_mediaControl.Run();
                DsError.ThrowExceptionForHR(hr);
            }

            catch
            {
					// Replaces the whole log instead of appending. The code is printed in hex, so
					// -2147467259 shows as 80004005.
					tbLog.Text = "failed to build the graph at step \""+ strOperation + "\" with return code: " + hr.ToString("x");


                    // Releases the partly built graph so the next attempt starts empty.
                    m_Graph.CloseInterfaces();
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Returns an HRESULT; -1 means no device name or no device instance. With preview on,
        /// video goes capture, Smart Tee, encoder, and the tee's spare output is rendered to the
        /// panel; audio goes capture, Infinite Tee, encoder, and a tee output is rendered for
        /// playback. With preview off, the capture pin is passed to Render and the graph builder
        /// chooses the downstream filters.
        /// </summary>
        int RenderDeviceSelectedInComboBoxToMultipurposeEncoder(Guid filterCategory, Guid mediaType, ComboBox comboBox, bool previewAndRenderAudio)
        {
            // Starts negative so each early return gives a failure HRESULT, which BuildGraphAndRun turns
            // into an exception and a logged failing step.
            int hr = -1;

            // An item must be selected. With SelectedIndex at -1 the indexer throws, and BuildGraphAndRun's
            // catch reports the current step as failed.
            string selectedItem = comboBox.Items[comboBox.SelectedIndex].ToString();


            if (selectedItem == null)
                return hr;

        
            // The device is found by its displayed name in the given category.
            IBaseFilter captureDevice = m_Graph.CreateCaptureDeviceInstanceFromName(filterCategory, selectedItem);
            if (captureDevice == null)
                return hr;



            // Property pages are shown for video devices only, before the filter is added to the
            // graph.
            if (chkShowVideoDeviceDialog.Checked)
            {
                if (mediaType == MediaType.Video)
                {
                    m_Graph.DisplayPropertyPages(this, captureDevice);
                }
            }


            // add the capture filter to the graph
            hr = m_Graph.m_graphBuilder.AddFilter(captureDevice, selectedItem);

            // A failure stops here; a success code such as that of a renamed duplicate name goes on.
            if (hr < 0)
            {
                Marshal.ReleaseComObject(captureDevice);
                return hr;
            }

            // The flag comes from chkPreviewRender and governs video preview as well as audio
            // playback.
            if (previewAndRenderAudio)
            {
                if (mediaType == MediaType.Video)
                {
                    // SmartTee
                    IBaseFilter smartTee = (IBaseFilter)new SmartTee();


                    hr = m_Graph.m_graphBuilder.AddFilter(smartTee, "Smart Tee");

                    // Each link runs only if the one before returned exactly 0. A success code
                    // such as 1 also stops the chain and is returned, and BuildGraphAndRun does
                    // not throw on it.
                    if (hr == 0)
                        hr = m_Graph.m_captureGraphBuilder.RenderStream(null, MediaType.Video, captureDevice, null, smartTee);

                    if (hr == 0)
                        hr = m_Graph.m_captureGraphBuilder.RenderStream(null, MediaType.Video, smartTee, null, m_CalvalorMultipurposeEncoder);

                    if (hr == 0)
                    {
                        IPin pinToRender;
                        // The flag set to true together with index 0 picks the first tee output
                        // that is still unconnected after the encoder link.
                        if (m_Graph.m_captureGraphBuilder.FindPin(smartTee, PinDirection.Output, null, null, true, 0, out pinToRender) == 0)
                        {
                            // render the video windows 
                            if (m_Graph.RenderVideoPin(pinToRender))
                            {
                                //---> no specific exit code here
                            }

                            Marshal.ReleaseComObject(pinToRender);
                        }
                    }
                }
                else if (mediaType == MediaType.Audio)
                {
                    // Infinite Tee
                    IBaseFilter infTee = (IBaseFilter)new InfTee();


                    hr = m_Graph.m_graphBuilder.AddFilter(infTee, "Infinite Tee");

                    if (hr == 0)
                        hr = m_Graph.m_captureGraphBuilder.RenderStream(null, MediaType.Audio, captureDevice, infTee, m_CalvalorMultipurposeEncoder);

                    if (hr == 0)
                    {
                        IPin pinToRender;
                        // The audio media type narrows the search to an unconnected audio output
                        // of the tee.
                        if (m_Graph.m_captureGraphBuilder.FindPin(infTee, PinDirection.Output, null, MediaType.Audio, true, 0, out pinToRender) == 0)
                        {
                            if (m_Graph.RenderAudioPin(pinToRender))
                            {
                                //---> no specific exit code here
                            }

                            Marshal.ReleaseComObject(pinToRender);
                        }
                    }

                }
            }
            else
            {
                // find the the first output pin of the capture filter
                IPin pinToRender = null;
                // A missing capture pin fails the step with FindPin's code.
                hr = m_Graph.m_captureGraphBuilder.FindPin(captureDevice, PinDirection.Output,  PinCategory.Capture, mediaType, true, 0, out pinToRender);
                // A missing capture pin leaves FindPin's code in hr and skips Render.
                if (hr == 0)
                {
                    hr = m_Graph.m_graphBuilder.Render(pinToRender);

                    Marshal.ReleaseComObject(pinToRender);
                }
            }
            
            // Drops this method's reference only; the graph keeps its own reference from
            // AddFilter, so the device stays in use.
            Marshal.ReleaseComObject(captureDevice);

            return hr;
        }




        // override to track notification messages sent to this window based on
        // WM_APP + 1
        protected override void WndProc(ref Message m)
        {
            // The message is still passed on to base.WndProc after the graph events are handled.
            switch (m.Msg)
            {
                // Graph events come in as this application message; each one triggers one
                // HandleGraphEvent call.
                case QuareNiaBaseGraph.WM_GRAPHNOTIFY:
                    {
                        m_Graph.HandleGraphEvent();
                        break;
                    }
            }

            // allows the message to be handled by the fathers classes
            base.WndProc(ref m);
        }

        private void MainForm_Resize(object sender, EventArgs e)
		{
        }


		//---------------------------------------------------------------------
		// The main Program
		//---------------------------------------------------------------------
		[STAThread]
		static void Main()
		{
			// Visual styles are enabled before the form is created so its controls use them.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new MainForm());
		}


        private void btnClose_Click(object sender, EventArgs e)
        {
            m_Graph.CloseInterfaces();
            AddToLog("closed.");
        }

        private void btnInfoLimitations_Click(object sender, EventArgs e)
        {
            MessageBox.Show("- if the video pin is connected in RGB32 or RGB24, a \"Datatead\" logo is overlayed\r\n- if the video pin is connected in another format, the video flashes periodically 1 time then 2 times");
        }

 

        private void btnBuildGraphAndRun_Click(object sender, EventArgs e)
        {
            // The previous graph is closed first so devices held by it can be added again; the
            // bool result is not used, because failures already appear in the log.
            m_Graph.CloseInterfaces();

            BuildGraphAndRun();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_Graph.CloseInterfaces();
        }

        private void btnBufferInfo_Click(object sender, EventArgs e)
		{
			System.Windows.Forms.MessageBox.Show("Specify explicitely 0 to disable the default buffering. If the video freezes periodically, increase the value, e.g. between 200 and 1000 ms, or disable the video sync if not required");
		}

        private void MainForm_Load(object sender, EventArgs e)
        {
            // enumerate the available video input devices and audio input devices
            m_Graph.GetDevicesNames(FilterCategory.VideoInputDevice, comboBoxVideo);
            // Both lists are filled before the user can press the build button, and their
            // selection drives the build.
            m_Graph.GetDevicesNames(FilterCategory.AudioInputDevice, comboBoxAudio);
        }

        private void btnClose_Click_1(object sender, EventArgs e)
        {
            m_Graph.CloseInterfaces();

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The graph is closed here only when disposing and components is not null.
            if (disposing && components != null)
            {
                m_Graph.CloseInterfaces();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
		{
            this.edtCommandLine = new System.Windows.Forms.TextBox();
            this.btnBuildGraphAndRun = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.tbLog = new System.Windows.Forms.TextBox();
            this.btnInfoLimitations = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.comboBoxVideo = new System.Windows.Forms.ComboBox();
            this.comboBoxAudio = new System.Windows.Forms.ComboBox();
            this.chkPreviewRender = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.chkShowVideoDeviceDialog = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // edtCommandLine
            // 
            this.edtCommandLine.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.edtCommandLine.Location = new System.Drawing.Point(161, 5);
            this.edtCommandLine.Name = "edtCommandLine";
            this.edtCommandLine.Size = new System.Drawing.Size(1116, 23);
            this.edtCommandLine.TabIndex = 0;
            this.edtCommandLine.Text = "ffmpegLGPL.exe -threads 8 -i %PIPE% -pix_fmt yuv420p -c:v h264 -b:v 6M -profile:v" +
    " constrained_baseline -loopfilter 0 -allow_skip_frames 1 -f mp4 test.mp4";
            // 
            // btnBuildGraphAndRun
            // 
            this.btnBuildGraphAndRun.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnBuildGraphAndRun.Location = new System.Drawing.Point(13, 50);
            this.btnBuildGraphAndRun.Name = "btnBuildGraphAndRun";
            this.btnBuildGraphAndRun.Size = new System.Drawing.Size(185, 23);
            this.btnBuildGraphAndRun.TabIndex = 0;
            this.btnBuildGraphAndRun.Text = "Build graph and run";
            this.btnBuildGraphAndRun.UseVisualStyleBackColor = true;
            this.btnBuildGraphAndRun.Click += new System.EventHandler(this.btnBuildGraphAndRun_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(10, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(154, 17);
            this.label1.TabIndex = 3;
            this.label1.Text = "Filter command line:";
            // 
            // tbLog
            // 
            this.tbLog.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            this.tbLog.Location = new System.Drawing.Point(16, 222);
            this.tbLog.Multiline = true;
            this.tbLog.Name = "tbLog";
            this.tbLog.ReadOnly = true;
            this.tbLog.Size = new System.Drawing.Size(240, 297);
            this.tbLog.TabIndex = 13;
            this.tbLog.TabStop = false;
            this.tbLog.Text = "Log:";
            // 
            // btnInfoLimitations
            // 
            this.btnInfoLimitations.Location = new System.Drawing.Point(16, 525);
            this.btnInfoLimitations.Name = "btnInfoLimitations";
            this.btnInfoLimitations.Size = new System.Drawing.Size(240, 23);
            this.btnInfoLimitations.TabIndex = 31;
            this.btnInfoLimitations.Text = "Limitations of the evaluation version?";
            this.btnInfoLimitations.UseVisualStyleBackColor = true;
            this.btnInfoLimitations.Click += new System.EventHandler(this.btnInfoLimitations_Click);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.panel1.Location = new System.Drawing.Point(349, 63);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(838, 490);
            this.panel1.TabIndex = 61;
            // 
            // comboBoxVideo
            // 
            this.comboBoxVideo.FormattingEnabled = true;
            this.comboBoxVideo.Location = new System.Drawing.Point(13, 136);
            this.comboBoxVideo.Name = "comboBoxVideo";
            this.comboBoxVideo.Size = new System.Drawing.Size(304, 24);
            this.comboBoxVideo.TabIndex = 63;
            // 
            // comboBoxAudio
            // 
            this.comboBoxAudio.FormattingEnabled = true;
            this.comboBoxAudio.Location = new System.Drawing.Point(16, 192);
            this.comboBoxAudio.Name = "comboBoxAudio";
            this.comboBoxAudio.Size = new System.Drawing.Size(304, 24);
            this.comboBoxAudio.TabIndex = 64;
            // 
            // chkPreviewRender
            // 
            this.chkPreviewRender.AutoSize = true;
            this.chkPreviewRender.Location = new System.Drawing.Point(13, 80);
            this.chkPreviewRender.Name = "chkPreviewRender";
            this.chkPreviewRender.Size = new System.Drawing.Size(192, 21);
            this.chkPreviewRender.TabIndex = 65;
            this.chkPreviewRender.Text = "Preview and render audio";
            this.chkPreviewRender.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 110);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(139, 17);
            this.label2.TabIndex = 66;
            this.label2.Text = "video capture device";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(16, 174);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(140, 17);
            this.label3.TabIndex = 67;
            this.label3.Text = "audio capture device";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(157, 31);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(1136, 17);
            this.label4.TabIndex = 68;
            this.label4.Text = "to check the log console for debugging purpose, add SHOWCONSOLE at the beginning " +
    "of the command line.    Look at the PDF included in the package for other contro" +
    "l keywords";
            // 
            // chkShowVideoDeviceDialog
            // 
            this.chkShowVideoDeviceDialog.AutoSize = true;
            this.chkShowVideoDeviceDialog.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkShowVideoDeviceDialog.Location = new System.Drawing.Point(182, 109);
            this.chkShowVideoDeviceDialog.Name = "chkShowVideoDeviceDialog";
            this.chkShowVideoDeviceDialog.Size = new System.Drawing.Size(135, 21);
            this.chkShowVideoDeviceDialog.TabIndex = 69;
            this.chkShowVideoDeviceDialog.Text = "show filter dialog";
            this.chkShowVideoDeviceDialog.UseVisualStyleBackColor = true;
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
            this.ClientSize = new System.Drawing.Size(1839, 794);
            this.Controls.Add(this.chkShowVideoDeviceDialog);
            this.Controls.Add(this.btnInfoLimitations);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.chkPreviewRender);
            this.Controls.Add(this.comboBoxAudio);
            this.Controls.Add(this.comboBoxVideo);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.tbLog);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnBuildGraphAndRun);
            this.Controls.Add(this.edtCommandLine);
            this.Name = "MainForm";
            this.Text = "Calvalor Multipurpose DirectShow Encoder demo";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
	}
}
