// Stand-in for the Win32 constants the Explorer extension uses: HRESULT helpers (winerror.h),
// context-menu flags (shobjidl.h), the clipboard format, window messages and owner-draw types
// (winuser.h) and the menu-item masks, types and states of MENUITEMINFO (winuser.h).
using System;

namespace CSShellExtContextMenuHandler
{
    public static class WinError
    {
        public const int E_FAIL = unchecked((int)0x80004005);
        public const uint SEVERITY_SUCCESS = 0;

        public static int MAKE_HRESULT(uint sev, uint fac, uint code)
        {
            return (int)((sev << 31) | (fac << 16) | code);
        }
    }

    /// <summary>
    /// Constants, not an enum, because the caller masks them with a uint.
    /// </summary>
    public static class CFlags
    {
        public const uint CMF_DEFAULTONLY = 0x00000001;
    }

    public enum CLIPFORMAT : uint
    {
        CF_HDROP = 15
    }

    public enum WM : uint
    {
        DRAWITEM = 0x002B,
        MEASUREITEM = 0x002C
    }

    public enum ODT : uint
    {
        ODT_MENU = 1
    }

    [Flags]
    public enum MIIM : uint
    {
        MIIM_STATE = 0x00000001,
        MIIM_ID = 0x00000002,
        MIIM_SUBMENU = 0x00000004,
        MIIM_DATA = 0x00000020,
        MIIM_STRING = 0x00000040,
        MIIM_BITMAP = 0x00000080,
        MIIM_FTYPE = 0x00000100
    }

    public enum MFT : uint
    {
        MFT_STRING = 0x00000000
    }

    [Flags]
    public enum MFS : uint
    {
        MFS_ENABLED = 0x00000000,
        MFS_DISABLED = 0x00000003
    }
}
