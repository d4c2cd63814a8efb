namespace IWshRuntimeLibrary
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Embedded interop type: the GUID must match the Windows Script Host shortcut interface, or
    /// casting the COM object to this interface fails.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [DefaultMember("FullName"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        /// <summary>
        /// Called through IDispatch, so members are bound by DispId, not order; IconLocation uses
        /// 1003, TargetPath 1005.
        /// </summary>
        string IconLocation { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1003)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(1003)] set; }
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1005)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [DispId(1005)] set; }
        /// <summary>
        /// Changes stay in memory until Save writes them to the shortcut file.
        /// </summary>
        [DispId(2001)]
        void Save();
    }
}
