// Stand-in for the Win32 window-message identifiers (WM_*) that NativeMethods.MessageHandler
// takes; only the type is used, so only a few common messages are named.
namespace Telmeria.Hubic.Sync
{
    internal enum WM
    {
        NULL = 0x0000,
        CLOSE = 0x0010,
        QUIT = 0x0012,
        COPYDATA = 0x004A,
        USER = 0x0400
    }
}
