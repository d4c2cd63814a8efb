/*
 * Supplies four Explorer icon overlay handlers that share one base class. The shell asks each
 * handler whether a path gets its overlay. The base class gets the item's status from the sync
 * service, and the subclass decides from that status. All handlers share one lock and a one-entry
 * cache of the last path and status. Each handler owns one bit in _lastItemFlags, so consecutive
 * queries for the same path from different handlers cost one IPC call.
 */
using Microsoft.Win32;
using Telmeria.Hubic.Sync.IPC;
using Telmeria.Utility;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Telmeria.Hubic.Sync.ShellExtension
{
    /// <summary>
    /// Holds the shell32 import used after overlay registration changes; the private constructor
    /// prevents instances.
    /// </summary>
    public sealed class ShellInterop
    {
        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SHChangeNotify(int eventID, uint flags, IntPtr item1, IntPtr item2);

        private ShellInterop()
        {
        }
    }

    /// <summary>
    /// Base for every overlay handler. Subclasses supply the icon file, the priority, the status
    /// test and a single-bit mask that identifies them in the shared cache.
    /// </summary>
    [ComVisible(true), Guid("9EA93B0F-75FB-4830-AFD7-C025C21725B9")]
    public abstract class HubicOverlayHandlerBase : IShellIconOverlayIdentifier
    {
        protected abstract string IconPath { get; }
        /// <summary>
        /// True when an item with this status should carry this handler's overlay; called only when
        /// the service returned a status.
        /// </summary>
        protected abstract bool IsAppliedFor(ShellExtensionIPCProxy.ItemStatus status);
        /// <summary>
        /// Value returned by GetPriority; in the shell's overlay ordering, lower numbers rank
        /// higher.
        /// </summary>
        protected virtual int Priority { get { return 50; } }

        /// <summary>
        /// Static, so calls from all handler classes are serialized, which also guards the static
        /// cache fields shared by every subclass.
        /// </summary>
        static private readonly object GlobalLock = new object();

        private readonly uint _iconMask;
        private static ShellExtensionIPCProxy.ItemStatus? _lastItemStatus;
        private static string _lastNormalizedPath;
        
        /// <summary>
        /// A set bit means the handler with that mask has not yet used the cached status; the field
        /// starts at 0, so the first call always queries the service.
        /// </summary>
        private static uint _lastItemFlags;


        protected HubicOverlayHandlerBase(uint iconMask)
        {
            _iconMask = iconMask;
        }

        #region IShellIconOverlayIdentifier Members

        /// <summary>
        /// Returns 0 (S_OK) when the overlay applies, 1 (S_FALSE) when it does not, and E_FAIL
        /// after logging any exception.
        /// </summary>
        public int IsMemberOf(string path, uint attributes)
        {
            lock (GlobalLock)
            {
                // Replace \ with /
                var normalized = path.Replace('\\', '/');

                try
                {
                    ShellExtensionIPCProxy.ItemStatus? status;
                    // Example: mask 1 asks for A while the flags are 0, so it queries, sets all
                    // bits and clears bit 1. Mask 2 then asks for A, finds bit 2 set and reuses
                    // the status. If mask 1 asks for A again, its bit is clear, so the service is
                    // queried anew.
                    if ((_lastItemFlags & _iconMask) != 0u && normalized == _lastNormalizedPath)
                    {
                        status = _lastItemStatus;
                    }
                    else
                    {
                        status = ShellExtensionIPCProxy.Instance.GetItemStatus(normalized);
                        _lastNormalizedPath = normalized;
                        _lastItemStatus = status;
                        // Marks the fresh status as unused by every handler; this handler's own
                        // bit is cleared next.
                        _lastItemFlags = uint.MaxValue;
                    }
                    _lastItemFlags &= ~_iconMask;
                    return status.HasValue && IsAppliedFor(status.Value) ? 0 : 1;
                }
                catch (Exception ex)
                {
                    Log.Main.Error(ex.ToString());
                    return CSShellExtContextMenuHandler.WinError.E_FAIL;
                }
            }
        }

        /// <summary>
        /// Writes the full path of the icon file, which sits beside this assembly, into the shell's
        /// buffer as UTF-16.
        /// </summary>
        public int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags)
        {
            string iconPath = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), IconPath);

            byte[] iconPathBytes = Encoding.Unicode.GetBytes(iconPath);

            flags = 0u;
            iconIndex = 0;

            // iconFileBufferSize counts characters, and the path needs one more for its
            // terminating null character.
            if (iconPath.Length + 1 > iconFileBufferSize)
            {
                return CSShellExtContextMenuHandler.WinError.E_FAIL;
            }

            // write out NULL-terminated string
            for (int cPos = 0; cPos < iconPathBytes.Length; cPos++)
            {
                Marshal.WriteByte(iconFileBuffer, cPos, iconPathBytes[cPos]);
            }

            Marshal.WriteByte(iconFileBuffer, iconPathBytes.Length, 0);
            Marshal.WriteByte(iconFileBuffer, iconPathBytes.Length + 1, 0);

            // Bit 1 tells the shell that the buffer holds an icon file path; iconIndex stays 0.
            flags |= 1;

            return 0;
        }

        public int GetPriority(out int priority)
        {
            priority = Priority;
            return 0;
        }

        #endregion

        /// <summary>
        /// Creates a key named after the concrete class under the overlay identifiers and sets its
        /// default value to the class GUID in braced upper-case form.
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            RegistryKey key =
                Registry.LocalMachine.CreateSubKey(
                  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\" +
                    t.Name);
            key.SetValue(string.Empty, t.GUID.ToString("B").ToUpper());
            key.Close();

            ShellInterop.SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            Registry.LocalMachine.DeleteSubKeyTree(
               @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\" +
                   t.Name);
            ShellInterop.SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
        }
    }


    /// <summary>
    /// Requires in sync and not published, so it never matches together with the published overlay.
    /// </summary>
    [ComVisible(true), Guid("9B497753-D273-4A80-9DE8-72248D7FA595")]
    public sealed class HubicSyncItemOverlayHandler : HubicOverlayHandlerBase
    {
        public HubicSyncItemOverlayHandler() : base(1u) { }
        protected override string IconPath { get { return "sync.ico"; } }

        protected override int Priority { get { return 50; } }

        protected override bool IsAppliedFor(ShellExtensionIPCProxy.ItemStatus status)
        {
            return !status.Published && status.Status == SyncStatus.inSync;
        }
    }

    /// <summary>
    /// For published in-sync items; priority 48 ranks it above the sync overlay.
    /// </summary>
    [ComVisible(true), Guid("7C76B697-27DF-4CFF-9909-863905561298")]
    public sealed class HubicPublishedItemOverlayHandler : HubicOverlayHandlerBase
    {
        public HubicPublishedItemOverlayHandler() : base(2u) { }
        protected override string IconPath { get { return "published.ico"; } }

        protected override int Priority { get { return 48; } }

        protected override bool IsAppliedFor(ShellExtensionIPCProxy.ItemStatus status)
        {
            return status.Published && status.Status == SyncStatus.inSync;
        }
    }

    /// <summary>
    /// For items reported as not in sync, whatever their publication state.
    /// </summary>
    [ComVisible(true), Guid("D5454A6E-0904-4BA3-9E4A-240A5080259D")]
    public sealed class HubicUnsyncItemOverlayHandler : HubicOverlayHandlerBase
    {
        public HubicUnsyncItemOverlayHandler() : base(4u) { }
        protected override string IconPath { get { return "unsync.ico"; } }

        protected override int Priority { get { return 47; } }

        protected override bool IsAppliedFor(ShellExtensionIPCProxy.ItemStatus status)
        {
            return status.Status == SyncStatus.notInSync;
        }
    }

    /// <summary>
    /// Tests only BackupStatus, so it can apply alongside one of the sync overlays.
    /// </summary>
    [ComVisible(true), Guid("2DF0C6DB-1E85-4894-9D4F-63CB0EAB17EA")]
    public sealed class HubicBackupRootOverlayHandler : HubicOverlayHandlerBase
    {
        public HubicBackupRootOverlayHandler() : base(8u) { }
        protected override string IconPath { get { return "backup.ico"; } }

        protected override int Priority { get { return 49; } }

        protected override bool IsAppliedFor(ShellExtensionIPCProxy.ItemStatus status)
        {
            return status.BackupStatus == BackupStatus.root;
        }
    }
}
