using System.Drawing;

namespace Telmeria.Hubic.Sync.ShellExtension.Properties
{
    /// <summary>
    /// The context menu's images, embedded as PNG files beside this class. Each read returns a
    /// new Bitmap, which the caller disposes.
    /// </summary>
    internal static class Resources
    {
        static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream(typeof(Resources), name + ".png"));
        }

        internal static Bitmap hubic { get { return Load("hubic"); } }
        internal static Bitmap publish { get { return Load("publish"); } }
        internal static Bitmap unpublish { get { return Load("unpublish"); } }
    }
}
