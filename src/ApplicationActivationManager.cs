/*
 * COM class created by its GUID; callers cast it to IApplicationActivationManager.
 */
using System.Runtime.InteropServices;

namespace Runner
{
    [ComImport]
    [Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    public class ApplicationActivationManager
    {
    }
}
