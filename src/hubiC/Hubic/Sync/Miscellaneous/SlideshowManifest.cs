using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// The slideshow shown at the end of the connection wizard, as the account API serves it:
    /// &lt;Slideshow&gt;&lt;Image&gt;&lt;Url/&gt;&lt;Time/&gt;&lt;ClickableAreas&gt;…&lt;/ClickableAreas&gt;&lt;/Image&gt;…&lt;/Slideshow&gt;
    /// </summary>
    [XmlRoot("Slideshow")]
    public class SlideshowManifest
    {
        [XmlElement("Image")]
        public List<SlideshowImage> Images = new List<SlideshowImage>();

        public static SlideshowManifest Fetch(Stream stream)
        {
            return (SlideshowManifest)new XmlSerializer(typeof(SlideshowManifest)).Deserialize(stream);
        }
    }
}
