/*
 * Starts an installed packaged app through the COM activation manager and returns the new process
 * ID. It passes the application user model ID to the interface declared here, and turns a failing
 * HRESULT into an exception.
 */
using System.Runtime.InteropServices;

namespace Runner
{
    [ComImport]
    [Guid("2E941141-7F97-4756-BA1D-9DECDE894A3D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IApplicationActivationManager
    {
        [PreserveSig]
        int ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [MarshalAs(UnmanagedType.LPWStr)] string arguments, ActivateOptions options, out uint processId);
    }

    public enum ActivateOptions
    {
        None = 0
    }

    public static class UtilsNative
    {
        public static uint RunMetroApplication(string appUserModelId)
        {
            // The cast queries the new COM object for this interface.
            IApplicationActivationManager manager = (IApplicationActivationManager) new ApplicationActivationManager();
            uint processId;
            // A null arguments string passes no arguments. PreserveSig makes the HRESULT come back
            // in hr rather than being thrown.
            int hr = manager.ActivateApplication(appUserModelId, null, ActivateOptions.None, out processId);
            // This throws for any failure HRESULT and does nothing for success, so processId is
            // only returned after a successful activation.
            Marshal.ThrowExceptionForHR(hr);
            return processId;
        }
    }
}
