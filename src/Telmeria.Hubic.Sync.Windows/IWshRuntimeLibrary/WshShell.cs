namespace IWshRuntimeLibrary
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Embedded interop type for the Windows Script Host shell ("WScript.Shell"): the GUID is
    /// IWshShell3's, and new WshShell() creates the WshShellClass COM object.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("41904400-BE18-11D3-A28B-00104BD35090"), CoClass(typeof(WshShellClass))]
    public interface WshShell : IWshShell3
    {
    }

    /// <summary>
    /// Only the member WinLink calls, bound by DispId through IDispatch.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("41904400-BE18-11D3-A28B-00104BD35090"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShell3
    {
        /// <summary>
        /// Opens the shortcut at PathLink, or a new one that Save then writes; returns an
        /// IWshShortcut for a .lnk path.
        /// </summary>
        [DispId(1002)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    /// <summary>
    /// The Windows Script Host shell COM class (wshom.ocx).
    /// </summary>
    [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"), ClassInterface(ClassInterfaceType.None)]
    public class WshShellClass
    {
    }
}
