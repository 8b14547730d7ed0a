/*
 * Names the encoder filter's class id and declares its COM interface; with PreserveSig,
 * SetCommandLine hands back its HRESULT as an int instead of throwing on failure.
 */
using System;
using System.Runtime.InteropServices;

namespace QuareNia.MultipurposeEncoder
{
    public class MultipurposeEncoder
    {
        public static readonly Guid CLSID_CalvalorMultipurposeDirectShowEncoder = new Guid("31047f19-7a3d-44fc-882c-06a149901007");
    }


    [ComImport, Guid("d6861034-3a3c-45ee-bedb-a63d787969e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICalvalorMultipurposeDirectShowEncoder
    {
        // sets the encoder's command line; an empty one is refused
        [PreserveSig]
        int SetCommandLine([MarshalAs(UnmanagedType.LPWStr)] string CommandLine);
    }
}
