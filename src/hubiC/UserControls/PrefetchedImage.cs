using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.WPF.UserControls
{
    /// <summary>
    /// A slideshow image downloaded when built, so the slideshow shows it at once. The bitmap is
    /// frozen and may be built on any thread.
    /// </summary>
    public class PrefetchedImage
    {
        public PrefetchedImage(SlideshowImage image)
        {
            Time = image.Time;
            ClickableAreas = image.ClickableAreas;
            byte[] data;
            using (var client = new WebClient())
                data = client.DownloadData(image.Url);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(data);
            bitmap.EndInit();
            bitmap.Freeze();
            Bitmap = bitmap;
        }

        public ImageSource Bitmap { get; private set; }

        /// <summary>Seconds the image stays shown.</summary>
        public uint Time { get; private set; }

        /// <summary>Null when the image has no link.</summary>
        public IEnumerable<ClickableArea> ClickableAreas { get; private set; }
    }
}
