/*
 * Implements an Explorer context-menu extension that offers sync-service commands for one selected
 * file, folder or drive. Initialize stores the selected path. QueryContextMenu normalizes that
 * path, asks the service for its status and has AdaptMenuToFileState queue commands through
 * AddCommand; ApplyItems then inserts them under one submenu, with ids numbered as offsets from
 * idCmdFirst. InvokeCommand later matches the chosen offset back to a stored callback. Icons are
 * rendered once per process in the static constructor. Before Windows Vista (OS major < 6) they
 * are owner-drawn through HandleMenuMsg using bitmapsToDraw; on later systems they are attached as
 * shared bitmap handles.
 */
using Telmeria.Hubic.Sync.IPC;
using Telmeria.Utility;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Telmeria.Hubic.Sync.ShellExtension
{
    /// <summary>
    /// One submenu entry: the prepared MENUITEMINFO that ApplyItems inserts, plus the callback
    /// InvokeCommand runs when its offset is chosen.
    /// </summary>
    class MenuItemDesc
    {
        /// <summary>
        /// Offset from idCmdFirst; InvokeCommand matches the shell's verb against this value, not
        /// against AbsoluteId.
        /// </summary>
        public readonly uint RelativeId;
        public readonly uint AbsoluteId;
        public readonly Action Callback;
        public readonly CSShellExtContextMenuHandler.MENUITEMINFO ItemInfo;

        public MenuItemDesc(uint relativeId, uint absoluteId, Action callback, ref CSShellExtContextMenuHandler.MENUITEMINFO info)
        {
            this.RelativeId = relativeId;
            this.AbsoluteId = absoluteId;
            this.Callback = callback;
            this.ItemInfo = info;
        }
    }

    [ComVisible(true)]
    [Guid("B1F1405D-94A1-4692-B72F-FC8CAF8B8700")]
    [ClassInterface(ClassInterfaceType.None)]

    public class ContextMenuHandler :
        CSShellExtContextMenuHandler.IShellExtInit,
        CSShellExtContextMenuHandler.IContextMenu3,
        CSShellExtContextMenuHandler.IContextMenu2,
        CSShellExtContextMenuHandler.IContextMenu
    {
        /// <summary>
        /// Width reported for owner-drawn items, and how far left of the item rectangle the icon is
        /// drawn.
        /// </summary>
        const int ICON_X_PADDING = 12;
        /// <summary>
        /// Values index RenderedIcons and IconHandles, so Hubic, Publish and Unpublish must stay 0,
        /// 1 and 2 to fit the three-slot arrays; NoIcon is never used as an index.
        /// </summary>
        private enum Icons
        {
            NoIcon = -1,
            Hubic,
            Publish,
            Unpublish
        }

        /// <summary>
        /// Per-process icon bitmaps. A slot stays null when rendering failed, and SetItemIcon then
        /// leaves the item without an icon.
        /// </summary>
        private static Bitmap[] RenderedIcons;
        private static IntPtr[] IconHandles;
        /// <summary>
        /// Four-byte patterns copied into plResult: FALSE before a message is examined, TRUE once a
        /// menu draw or measure request is answered.
        /// </summary>
        private static byte[] TRUE = new byte[] { 0x0, 0x0, 0x0, 0x1 };
        private static byte[] FALSE = new byte[] { 0x0, 0x0, 0x0, 0x0 };


        /// <summary>
        /// Returns a small-icon-sized copy of toconvert over the menu bar colour, or null after
        /// showing the exception in a message box. Source and destination rectangles are equal, so
        /// the source is copied at pixel scale from its top-left corner rather than resized.
        /// </summary>
        private static Bitmap MakeIcon(Bitmap toconvert)
        {
            try
            {
                Size iconSize = System.Windows.Forms.SystemInformation.SmallIconSize;

                // Create 64 bit ARGB image with background set to the menu bar colour
                Bitmap IconBitmap = new Bitmap(iconSize.Width, iconSize.Height, PixelFormat.Format64bppArgb);

                using (Graphics Graph = Graphics.FromImage(IconBitmap))
                {
                    Graph.Clear(System.Drawing.SystemColors.MenuBar);
                    Rectangle rectIcon = new Rectangle(0,0, iconSize.Width, iconSize.Height);
                    Graph.DrawImage(toconvert, rectIcon, rectIcon, GraphicsUnit.Pixel);
                }

                return IconBitmap;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Set by Initialize and rewritten into the service's path form by QueryContextMenu; every
        /// IPC command uses it.
        /// </summary>
        private string selectedFile;
        private ShellExtensionIPCProxy.ItemStatus itemStatus;
        private List<MenuItemDesc> menuItemInfoList;
        /// <summary>
        /// Maps an absolute command id to an icon. Filled only for pre-Vista owner-drawn items and
        /// read when WM_DRAWITEM arrives.
        /// </summary>
        private IDictionary<uint, Icons> bitmapsToDraw;

        /// <summary>
        /// Next free offset from idCmdFirst; after the menu is built it equals the number of ids
        /// used, which QueryContextMenu returns.
        /// </summary>
        private uint nextCommandId;

        ~ContextMenuHandler()
        {
        }


        /// <summary>
        /// Runs once per process before the first handler exists. A rendering failure is logged and
        /// leaves null slots, while the assembly load outside the try still runs.
        /// </summary>
        static ContextMenuHandler()
        {
            try
            {
                ContextMenuHandler.RenderedIcons = new Bitmap[3];
                ContextMenuHandler.IconHandles = new IntPtr[3];
                // The resource bitmap is disposed right after conversion; MakeIcon has already
                // drawn it into a new bitmap.
                using (Bitmap bmp = Properties.Resources.hubic)
                {
                    ContextMenuHandler.RenderedIcons[(int)Icons.Hubic] = ContextMenuHandler.MakeIcon(bmp);
                }
                using (Bitmap bmp = Properties.Resources.publish)
                {
                    ContextMenuHandler.RenderedIcons[(int)Icons.Publish] = ContextMenuHandler.MakeIcon(bmp);
                }
                using (Bitmap bmp = Properties.Resources.unpublish)
                {
                    ContextMenuHandler.RenderedIcons[(int)Icons.Unpublish] = ContextMenuHandler.MakeIcon(bmp);
                }
                // One GDI bitmap per icon, made once and shared by every menu of the process.
                for (int i = 0; i < RenderedIcons.Length; i++)
                    if (RenderedIcons[i] != null)
                        IconHandles[i] = RenderedIcons[i].GetHbitmap();
            }
            catch (Exception ex)
            {
                Log.Main.Error(ex.ToString());
            }
            // Loads IPCInterface.dll by full path from the directory that holds this assembly,
            // instead of relying on the host process's probing.
            Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(ContextMenuHandler).Assembly.Location), "IPCInterface.dll"));
        }

        public ContextMenuHandler()
        {
            this.menuItemInfoList = new List<MenuItemDesc>();
            this.bitmapsToDraw = new Dictionary<uint, Icons>();

            this.nextCommandId = 0;
        }

        private void DeleteObject(ref IntPtr obj)
        {
            if (obj != IntPtr.Zero)
            {
                CSShellExtContextMenuHandler.NativeMethods.DeleteObject(obj);
                obj = IntPtr.Zero;
            }
        }

        [ComRegisterFunction]
        public static void Register(Type t)
        {
            // Registers the same class id for all files (*), folders and drives.
            CSShellExtContextMenuHandler.ShellExtReg.RegisterShellExtContextMenuHandler(t.GUID, @"*","Telmeria.Hubic.Sync.ShellExtension.ContextMenuHandler Class");
            CSShellExtContextMenuHandler.ShellExtReg.RegisterShellExtContextMenuHandler(t.GUID, @"Directory", "Telmeria.Hubic.Sync.ShellExtension.ContextMenuHandler Class");
            CSShellExtContextMenuHandler.ShellExtReg.RegisterShellExtContextMenuHandler(t.GUID, @"Drive","Telmeria.Hubic.Sync.ShellExtension.ContextMenuHandler Class");
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            try
            {
                CSShellExtContextMenuHandler.ShellExtReg.UnregisterShellExtContextMenuHandler(t.GUID, @"*");
                CSShellExtContextMenuHandler.ShellExtReg.UnregisterShellExtContextMenuHandler(t.GUID, @"Directory");
                CSShellExtContextMenuHandler.ShellExtReg.UnregisterShellExtContextMenuHandler(t.GUID, @"Drive");
            }
            catch (Exception)
            {
                throw;
            }
        }

        #region IShellExtInit Members

        /// <summary>
        /// Accepts exactly one selected item. A null data object, a missing drop handle, a failed
        /// name copy or any other selection count throws, so the shell receives a failure.
        /// </summary>
        public void Initialize(IntPtr pidlFolder, IntPtr pDataObj, IntPtr hKeyProgID)
        {
            if (pDataObj == IntPtr.Zero)
            {
                throw new ArgumentException();
            }

            // Requests the selection as a CF_HDROP list held in global memory.
            var fe = new System.Runtime.InteropServices.ComTypes.FORMATETC();
            fe.cfFormat = (short)CSShellExtContextMenuHandler.CLIPFORMAT.CF_HDROP;
            fe.ptd = IntPtr.Zero;
            fe.dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT;
            fe.lindex = -1;
            fe.tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL;

            var stm = new System.Runtime.InteropServices.ComTypes.STGMEDIUM();

            System.Runtime.InteropServices.ComTypes.IDataObject dataObject = (System.Runtime.InteropServices.ComTypes.IDataObject)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(pDataObj);
            dataObject.GetData(ref fe, out stm);

            try
            {
                IntPtr hDrop = stm.unionmember;

                if (hDrop == IntPtr.Zero)
                {
                    throw new ArgumentException();
                }

                // The index 0xFFFFFFFF makes DragQueryFile return the file count instead of
                // copying a name.
                uint nFiles = CSShellExtContextMenuHandler.NativeMethods.DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);

                if (nFiles == 1)
                {
                    var fileName = new StringBuilder(260);
                    // A return of 0 means no characters were copied.
                    if (0 == CSShellExtContextMenuHandler.NativeMethods.DragQueryFile(hDrop, 0, fileName, fileName.Capacity))
                    {
                        Marshal.ThrowExceptionForHR(CSShellExtContextMenuHandler.WinError.E_FAIL);
                    }
                    selectedFile = fileName.ToString();
                }
                else
                {
                    Marshal.ThrowExceptionForHR(CSShellExtContextMenuHandler.WinError.E_FAIL);
                }
            }
            finally
            {
                // Runs on every path, including the throws above, so the medium from GetData is
                // always released.
                CSShellExtContextMenuHandler.NativeMethods.ReleaseStgMedium(ref stm);
            }
        }
        #endregion

        #region IShellExtContextMenuHandler Members

        /// <summary>
        /// wID must already be set, because on older systems it becomes the key in bitmapsToDraw;
        /// AddCommand and ApplyItems both set it first.
        /// </summary>
        private void SetItemIcon(ref CSShellExtContextMenuHandler.MENUITEMINFO info, Icons icon)
        {
            if (RenderedIcons[(int)icon] == null)
                return;
            info.fMask |= CSShellExtContextMenuHandler.MIIM.MIIM_BITMAP;
            // Before Vista, hbmpItem -1 (HBMMENU_CALLBACK) makes the menu ask its owner to measure
            // and draw the item, which UnsafeHandleMenuMsg handles. Later systems take the shared
            // bitmap handle directly.
            if (Environment.OSVersion.Version.Major < 6)
            {
                info.hbmpItem = new IntPtr(-1);
                this.bitmapsToDraw[info.wID] = icon;
            }
            else
            {
                info.hbmpItem = IconHandles[(int)icon];
            }
        }

        /// <summary>
        /// Queues one command at offset idCmd; for example, idCmdFirst 100 and idCmd 2 give menu id
        /// 102. Nothing reaches the menu until ApplyItems.
        /// </summary>
        private void AddCommand(uint idCmd, uint idCmdFirst, string title, Action action, Icons icon, CSShellExtContextMenuHandler.MFS state = CSShellExtContextMenuHandler.MFS.MFS_ENABLED)
        {
            var info = new CSShellExtContextMenuHandler.MENUITEMINFO();
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.wID = idCmd + idCmdFirst;
            info.fMask = CSShellExtContextMenuHandler.MIIM.MIIM_STATE | CSShellExtContextMenuHandler.MIIM.MIIM_ID | CSShellExtContextMenuHandler.MIIM.MIIM_STRING | CSShellExtContextMenuHandler.MIIM.MIIM_FTYPE;
            info.fType = CSShellExtContextMenuHandler.MFT.MFT_STRING;
            info.dwTypeData = title;

            if (icon != Icons.NoIcon)
            {
                SetItemIcon(ref info, icon);
            }

            info.fState = state;

            this.menuItemInfoList.Add(new MenuItemDesc(idCmd, idCmdFirst + idCmd, action, ref info));
        }

        /// <summary>
        /// Builds a popup with the queued items and inserts it by position just after iMenu, titled
        /// with the app name and the Hubic icon. Returns false and inserts nothing when no command
        /// was queued.
        /// </summary>
        private bool ApplyItems(IntPtr hMenu, uint iMenu, uint idCmdFirst)
        {
            if (this.menuItemInfoList.Count == 0)
            {
                return false;
            }

            var parentInfo = new CSShellExtContextMenuHandler.MENUITEMINFO();
            parentInfo.cbSize = (uint)Marshal.SizeOf(parentInfo);
            parentInfo.fMask = CSShellExtContextMenuHandler.MIIM.MIIM_ID | CSShellExtContextMenuHandler.MIIM.MIIM_SUBMENU | CSShellExtContextMenuHandler.MIIM.MIIM_DATA | CSShellExtContextMenuHandler.MIIM.MIIM_STRING | CSShellExtContextMenuHandler.MIIM.MIIM_FTYPE;
            // The submenu parent takes the current offset, and nextCommandId is then moved past it;
            // that offset is already counted in the value QueryContextMenu returns.
            parentInfo.wID = idCmdFirst + this.nextCommandId;
            parentInfo.fType = CSShellExtContextMenuHandler.MFT.MFT_STRING;
            parentInfo.dwTypeData = Translations.APP_NAME;
            parentInfo.fState = CSShellExtContextMenuHandler.MFS.MFS_ENABLED;
            parentInfo.hSubMenu = new IntPtr(CSShellExtContextMenuHandler.NativeMethods.CreatePopupMenu());

            SetItemIcon(ref parentInfo, Icons.Hubic);

            ++this.nextCommandId;

            // Creating the menu. 

            for (int i = 0; i < this.menuItemInfoList.Count; ++i)
            {
                CSShellExtContextMenuHandler.MENUITEMINFO info = this.menuItemInfoList[i].ItemInfo;
                // Items are inserted by position i, so the submenu keeps the order of
                // menuItemInfoList.
                CSShellExtContextMenuHandler.NativeMethods.InsertMenuItem(parentInfo.hSubMenu, (uint)i, true, ref info);
            }

            // Insert the shell menu item into the user's shell context menu.
            CSShellExtContextMenuHandler.NativeMethods.InsertMenuItem(hMenu, iMenu + 1, true, ref parentInfo);

            return true;
        }

        public void Publish()
        {
            ShellExtensionIPCProxy.Instance.Publish(this.selectedFile);
        }

        public void Unpublish()
        {
            ShellExtensionIPCProxy.Instance.Unpublish(this.selectedFile);
        }

        /// <summary>
        /// Copies the publication URL to the clipboard only when the service returns a non-empty
        /// one.
        /// </summary>
        public void CopyLinkUrl()
        {
            String url = ShellExtensionIPCProxy.Instance.GetPublishUrl(this.selectedFile);
            if (!String.IsNullOrEmpty(url))
            {
                System.Windows.Forms.Clipboard.SetText(url);
            }
        }
        /// <summary>
        /// Opens the publication URL with its default handler; a null or empty URL does nothing.
        /// </summary>
        public void WatchUrl()
        {
            String url = ShellExtensionIPCProxy.Instance.GetPublishUrl(this.selectedFile);
            if (!String.IsNullOrEmpty(url))
            {
                System.Diagnostics.Process.Start(url);
            }
        }

        private void CreateBackup()
        {
            ShellExtensionIPCProxy.Instance.CreateBackup(this.selectedFile);
        }

        private void IncrementBackup()
        {
            ShellExtensionIPCProxy.Instance.IncrementBackup(this.selectedFile);
        }

        private void DownloadOlderVersion(long version)
        {
            ShellExtensionIPCProxy.Instance.DownloadOlderVersion(version);
        }

        /// <summary>
        /// Each returned closure binds one version id, so each submenu entry downloads its own
        /// version.
        /// </summary>
        private Action GenerateDownloadOlderVersionAction(long versionId)
        {
            return () =>
            {
                this.DownloadOlderVersion(versionId);
            };
        }

        /// <summary>
        /// Queues publication commands first, then backup commands, then applies them. On an
        /// exception it logs and returns false, but offsets already taken stay counted in
        /// nextCommandId. Example: a published item whose BackupStatus is root gets offsets 0 to 2
        /// for publication, 3 for increment and 4 for the submenu parent, leaving nextCommandId at
        /// 5.
        /// </summary>
        private bool AdaptMenuToFileState(IntPtr hMenu, uint iMenu, uint idCmdFirst)
        {
            try
            {
                if (this.itemStatus.CanBePublished)
                {
                    if (this.itemStatus.Published)
                    {
                        this.AddCommand(this.nextCommandId++, idCmdFirst, Translations.REMOVE_PUBLICATION, this.Unpublish, Icons.Unpublish);
                        this.AddCommand(this.nextCommandId++, idCmdFirst, Translations.COPY_PUB_LINK, this.CopyLinkUrl, Icons.NoIcon);
                        this.AddCommand(this.nextCommandId++, idCmdFirst, Translations.SHOW_PUB, this.WatchUrl, Icons.NoIcon);
                    }
                    else
                    {
                        this.AddCommand(this.nextCommandId++, idCmdFirst, Translations.PUBLISH, this.Publish, Icons.Publish);
                    }
                }


                CSShellExtContextMenuHandler.MFS enableState;
                // backup gives an enabled Create Backup item, outOfDate gives the same item
                // disabled, and statuses not listed add nothing.
                switch (this.itemStatus.BackupStatus)
                {
                    case BackupStatus.backup:
                    case BackupStatus.outOfDate:
                        enableState = (itemStatus.BackupStatus == BackupStatus.backup) ? CSShellExtContextMenuHandler.MFS.MFS_ENABLED : CSShellExtContextMenuHandler.MFS.MFS_DISABLED;
                        this.AddCommand(this.nextCommandId++, idCmdFirst, Translations.CREATE_BACKUP, this.CreateBackup, Icons.NoIcon, enableState);
                        break;
                    case BackupStatus.root:
                        this.AddCommand(this.nextCommandId++, idCmdFirst, Translations.INCREMENT_BACKUP, this.IncrementBackup, Icons.NoIcon);
                        break;
                    case BackupStatus.version:
                        // Each older version becomes one item labelled with its time converted to
                        // local time in the short "g" format. An empty list yields one item whose
                        // action does nothing.
                        Tuple<long, DateTime>[] versions = ShellExtensionIPCProxy.Instance.GetOlderVersions(this.selectedFile);
                        if (versions.Length > 0)
                        {
                            foreach (Tuple<long, DateTime> t in versions)
                            {
                                string versionName = String.Format(Translations.BACKUP_DOWNLOAD_PREVIOUS_VERSION, t.Item2.ToLocalTime().ToString("g"));
                                this.AddCommand(this.nextCommandId++, idCmdFirst, versionName, this.GenerateDownloadOlderVersionAction(t.Item1), Icons.NoIcon);
                            }
                        } else
                        {
                            this.AddCommand(this.nextCommandId++, idCmdFirst, Translations.BACKUP_NO_PREVIOUS_VERSION, () => { }, Icons.NoIcon);
                        }
                        break;
                }

                return this.ApplyItems(hMenu, iMenu, idCmdFirst);
            }
            catch (Exception ex)
            {
                Log.Main.Error("Got exception: {0}", new object[] { ex });
                return false;
            }
        }

        /// <summary>
        /// Returns a success HRESULT whose code is nextCommandId, the number of offsets used. That
        /// value is 0 when the service has no status for the path, under CMF_DEFAULTONLY, or when
        /// an exception comes before any item is queued.
        /// </summary>
        public int QueryContextMenu(IntPtr hMenu, uint iMenu, uint idCmdFirst, uint idCmdLast, uint uFlags)
        {
            try
            {
                var selectIsFolder = Directory.Exists(this.selectedFile);
                // The service expects forward slashes, and folder paths end in one '/'; this changes
                // selectedFile itself, so every later IPC call uses this form.
                this.selectedFile = this.selectedFile.Replace("\\", "/").TrimEnd('/') + (selectIsFolder ? "/" : "");
                // The shell may ask the same handler again: the menu is then built anew.
                this.menuItemInfoList.Clear();
                this.bitmapsToDraw.Clear();
                this.nextCommandId = 0;
                ShellExtensionIPCProxy.ItemStatus? status = ShellExtensionIPCProxy.Instance.GetItemStatus(this.selectedFile);
                if (status.HasValue)
                {
                    this.itemStatus = status.Value;
                    // With CMF_DEFAULTONLY only the default item is wanted, so no submenu is added
                    // and 0 ids are reported.
                    if (CSShellExtContextMenuHandler.CFlags.CMF_DEFAULTONLY == (uFlags & CSShellExtContextMenuHandler.CFlags.CMF_DEFAULTONLY))
                    {
                        return CSShellExtContextMenuHandler.WinError.MAKE_HRESULT(CSShellExtContextMenuHandler.WinError.SEVERITY_SUCCESS, 0, 0);
                    }
                    this.AdaptMenuToFileState(hMenu, iMenu, idCmdFirst);
                }
            }
            catch (Exception ex)
            {
                Log.Main.Error("Got exception: {0}", new object[] { ex });
            }
            return CSShellExtContextMenuHandler.WinError.MAKE_HRESULT(CSShellExtContextMenuHandler.WinError.SEVERITY_SUCCESS, 0, this.nextCommandId);
        }


        /// <summary>
        /// The verb carries the chosen command's offset from idCmdFirst, which is compared with
        /// RelativeId. The first match runs and its exceptions are logged, not returned to the
        /// shell. An offset with no queued item, such as the submenu parent's, does nothing.
        /// </summary>
        public void InvokeCommand(IntPtr pici)
        {
            var cmd = (CSShellExtContextMenuHandler.CMINVOKECOMMANDINFO)Marshal.PtrToStructure(pici, typeof(CSShellExtContextMenuHandler.CMINVOKECOMMANDINFO));

            foreach (var item in this.menuItemInfoList)
            {
                if (item.RelativeId == cmd.verb.ToInt32() && item.Callback != null)
                {
                    try
                    {
                        item.Callback();
                    } catch (Exception ex)
                    {
                        Log.Main.Error("Got exception: {0}", new object[] { ex });
                    }
                    return;
                }
            }
        }

        public void GetCommandString(int idcmd, uint uflags, int reserved, StringBuilder commandstring, int cch)
        {

        }

        #endregion

        #region IShellExtContextMenuHandler2

        /// <summary>
        /// Passes no result pointer, so only HandleMenuMsg2 callers receive the TRUE or FALSE
        /// pattern.
        /// </summary>
        public int HandleMenuMsg(uint uMsg, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                return this.UnsafeHandleMenuMsg(uMsg, wParam, lParam, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Log.Main.Error("Got exception: {0}", new object[] { ex });
            }
            return CSShellExtContextMenuHandler.WinError.E_FAIL;
        }
        #endregion

        #region IShellExtContextMenuHandler3

        public int HandleMenuMsg2(uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr plResult)
        {
            try
            {
                return this.UnsafeHandleMenuMsg(uMsg, wParam, lParam, plResult);
            }
            catch (Exception ex)
            {
                Log.Main.Error("Got exception: {0}", new object[] { ex });
            }
            return CSShellExtContextMenuHandler.WinError.E_FAIL;
        }

        /// <summary>
        /// Answers owner-draw messages for pre-Vista icon items and returns 0 for every message. A
        /// null lParam returns at once without touching plResult.
        /// </summary>
        public int UnsafeHandleMenuMsg(uint uMsg, IntPtr wParam, IntPtr lParam, IntPtr plResult)
        {
            if (lParam == IntPtr.Zero)
            {
                return 0;
            }

            if (plResult != IntPtr.Zero)
            {
                // Written first, so any message not handled below leaves FALSE in plResult.
                Marshal.Copy(FALSE, 0, plResult, FALSE.Length);
            }

            switch ((CSShellExtContextMenuHandler.WM)uMsg)
            {
                case CSShellExtContextMenuHandler.WM.DRAWITEM:
                    var diStruct = (CSShellExtContextMenuHandler.DRAWITEMSTRUCT)(Marshal.PtrToStructure(lParam, typeof(CSShellExtContextMenuHandler.DRAWITEMSTRUCT)));
                    // Only menu draw requests are answered; others keep FALSE.
                    if (diStruct.CtlType == CSShellExtContextMenuHandler.ODT.ODT_MENU)
                    {
                        Icons icon;
                        if (this.bitmapsToDraw.TryGetValue(diStruct.itemID, out icon))
                        {
                            Bitmap bit = ContextMenuHandler.RenderedIcons[(int)icon];
                            using (Graphics g = Graphics.FromHdc(diStruct.hDC))
                            {
                                // Draws 16x16, ICON_X_PADDING left of the item rectangle and
                                // centred vertically: rcItem top 20 and bottom 42 give y = 20 +
                                // (22 - 16) / 2 = 23.
                                g.DrawImage(bit,
                                    diStruct.rcItem.left - ICON_X_PADDING,
                                    diStruct.rcItem.top + (diStruct.rcItem.bottom - diStruct.rcItem.top - 16) / 2,
                                    16, 16);
                            }
                        }

                        // TRUE is reported for any menu item drawn, including ones with no entry
                        // in bitmapsToDraw.
                        if (plResult != IntPtr.Zero)
                        {
                            Marshal.Copy(TRUE, 0, plResult, TRUE.Length);
                        }
                    }
                    break;
                case CSShellExtContextMenuHandler.WM.MEASUREITEM:
                    var miStruct = (CSShellExtContextMenuHandler.MEASUREITEMSTRUCT)(Marshal.PtrToStructure(lParam, typeof(CSShellExtContextMenuHandler.MEASUREITEMSTRUCT)));
                    // Every measured item gets height 16 and width ICON_X_PADDING; the struct is
                    // written back to lParam so the menu reads these values.
                    miStruct.itemHeight = 16;
                    miStruct.itemWidth = ICON_X_PADDING;

                    Marshal.StructureToPtr(miStruct, lParam, false);

                    if (plResult != IntPtr.Zero)
                    {
                        Marshal.Copy(TRUE, 0, plResult, TRUE.Length);
                    }
                    break;
            }
            return 0; // S_OK
        }
        #endregion
    }
}
