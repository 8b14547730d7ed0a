// Stand-in for the Calvalor Multipurpose DirectShow Encoder, the maker's filter, which is not to
// be had: a filter with one video and one audio input, registered under the encoder's CLSID for
// the ole32 stand-in's CoCreateInstance. It keeps its command line and starts no process.
using System;
using System.Runtime.InteropServices;
using DirectShowLib;

namespace StandIn.MultipurposeEncoder
{
    // The encoder's interface, the same IID and members as the program's copy
    [ComImport, Guid("d6861034-3a3c-45ee-bedb-a63d787969e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICalvalorMultipurposeDirectShowEncoder
    {
        [PreserveSig]
        int SetCommandLine([MarshalAs(UnmanagedType.LPWStr)] string CommandLine);
    }

    [ComVisible(true), Guid("31047f19-7a3d-44fc-882c-06a149901007")]
    public class Encoder : Filter, ICalvalorMultipurposeDirectShowEncoder
    {
        public string CommandLine;

        public Encoder() : base("Calvalor Multipurpose DirectShow Encoder")
        {
            AddPin(PinDirection.Input, Guid.Empty, MediaType.Video);
            AddPin(PinDirection.Input, Guid.Empty, MediaType.Audio);
        }

        public int SetCommandLine(string CommandLine)
        {
            if (string.IsNullOrEmpty(CommandLine))
                return DsError.E_INVALIDARG;
            this.CommandLine = CommandLine;
            return 0;
        }
    }
}
