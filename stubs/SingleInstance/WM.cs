// Stand-in for the Win32 window-message identifiers (WM_*) that NativeMethods.MessageHandler
// takes; only the type is used, so no message is named.
namespace Telmeria.Hubic.Sync
{
    internal enum WM
    {
    }
}
