/*
 * Converts an OperationStatusViewModel into the Windows shell icon for its source path. It asks
 * shell32 for an icon handle using only the path and a file or folder attribute, then copies the
 * handle into a WPF BitmapSource. The handle is destroyed when the method leaves. If the shell
 * returns no icon, a tiny transparent bitmap is used instead, and errors during lookup are
 * rethrown with the path attached.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telmeria.Hubic.Sync.WPF.ViewModel.Status;

namespace Telmeria.Hubic.Sync.WPF.View.Status
{
    internal class SystemIconConverter : IValueConverter
    {

        #region SHFILEINFO
        /// <summary>
        /// The layout must mirror the shell's Unicode SHFILEINFO structure. The 260 and 80 sizes
        /// are the fixed character buffers for the display name and type name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;

            // iIcon: The icon index.
            public int iIcon;
            // dwAttributes: SFGAO_ flags.
            public uint dwAttributes;
            // szDisplayName: The display name of the file.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            // szTypeName: The type of file.
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Values are combined with |. LargeIcon is 0, so a request without SmallIcon gets the
        /// large icon.
        /// </summary>
        [Flags]
        private enum SHGFI : int
        {
            /// <summary>get icon</summary>
            Icon = 0x000000100,

            /// <summary>get display name</summary>
            DisplayName = 0x000000200,

            /// <summary>get type name</summary>
            TypeName = 0x000000400,

            /// <summary>get attributes</summary>
            Attributes = 0x000000800,

            /// <summary>get icon location</summary>
            IconLocation = 0x000001000,

            /// <summary>return exe type</summary>
            ExeType = 0x000002000,

            /// <summary>get system icon index</summary>
            SysIconIndex = 0x000004000,

            /// <summary>put a link overlay on icon</summary>
            LinkOverlay = 0x000008000,

            /// <summary>show icon in selected state</summary>
            Selected = 0x000010000,

            /// <summary>get only specified attributes</summary>
            Attr_Specified = 0x000020000,

            /// <summary>get large icon</summary>
            LargeIcon = 0x000000000,

            /// <summary>get small icon</summary>
            SmallIcon = 0x000000001,

            /// <summary>get open icon</summary>
            OpenIcon = 0x000000002,

            /// <summary>get shell size icon</summary>
            ShellIconSize = 0x000000004,

            /// <summary>pszPath is a pidl</summary>
            PIDL = 0x000000008,

            /// <summary>use passed dwFileAttribute</summary>
            UseFileAttributes = 0x000000010,

            /// <summary>apply the appropriate overlays</summary>
            AddOverlays = 0x000000020,

            /// <summary>Get the index of the overlay</summary>
            OverlayIndex = 0x000000040,
        }

        #endregion

        /// <summary>
        /// Passed as dwFileAttributes to choose between the folder icon and the generic file icon.
        /// </summary>
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
                                           ref SHFILEINFO psfi,
                                           uint cbSizeFileInfo, SHGFI uFlags);

        public static System.Windows.Media.ImageSource GetLargeIcon(string file, bool folder)
        {
            var shinfo = new SHFILEINFO();
            // With UseFileAttributes the shell works from the given attribute and the path's name
            // rather than reading the file, so the path need not exist locally.
            var hImgLarge = SHGetFileInfo(file, folder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL
                         , ref shinfo, (uint)Marshal.SizeOf(shinfo),
                          SHGFI.Icon | SHGFI.UseFileAttributes);

            // The cleanup runs when the using block ends, after the bitmap has been built from the
            // handle, on both the success and fallback paths.
            using (Disposable.Create(() => DestroyIconWrapper(shinfo.hIcon)))
            {
                ImageSource img;
                if (hImgLarge == IntPtr.Zero || shinfo.hIcon == IntPtr.Zero)
                {
                    // As of 10/01/2015 fails for network path !
                    // the most obvious "resource" solution does not work
                    var pixels = new byte[4];
                    // The fallback is a 2x2 one-bit indexed image with stride 1, so each row uses
                    // one byte. Its palette holds only Transparent, which makes every pixel
                    // transparent.
                    img = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Indexed1, 
                        new System.Windows.Media.Imaging.BitmapPalette(new[] { System.Windows.Media.Colors.Transparent }.ToList()),
                        pixels, 1);
                }
                else
                    img = Imaging.CreateBitmapSourceFromHIcon(shinfo.hIcon,
                    Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

                return img;
            }
        }

        private static void DestroyIconWrapper(IntPtr icon)
        {
            // A zero handle is skipped, since the fallback path reaches this wrapper without an
            // icon.
            if (icon != IntPtr.Zero)
                DestroyIcon(icon);
        }

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr hIcon);


        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything other than an OperationStatusViewModel yields no image.
            var opVm = value as OperationStatusViewModel;
            if (opVm == null)
                return null;

            try
            {
                return GetLargeIcon(opVm.SourcePath, opVm.Folder);
            }
            catch (Exception ex)
            {
                // The wrapper adds the source path to the message and keeps the original error as
                // InnerException.
                throw new Exception("while getting icon for " + opVm.SourcePath, ex);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only source-to-target binding is supported.
            throw new NotImplementedException();
        }
    }
}
