// Stand-in for the Windows Shell COM interface IShellIconOverlayIdentifier (shlobj.h), declared in
// the Explorer extension's namespace, where its overlay handlers implement it.
using System;
using System.Runtime.InteropServices;

namespace Telmeria.Hubic.Sync.ShellExtension
{
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0C6C4200-C589-11D0-999A-00C04FD655E1")]
    public interface IShellIconOverlayIdentifier
    {
        [PreserveSig]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string path, uint attributes);
        [PreserveSig]
        int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags);
        [PreserveSig]
        int GetPriority(out int priority);
    }
}
