using System.Xml.Serialization;
using System.Collections.Generic;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// Parameterless constructors are kept for XmlSerializer. The XmlType names set the element
    /// type names it uses.
    /// </summary>
    [XmlType("ClickableArea")]
    public class ClickableArea
    {
        public ClickableArea()
        {
        }
        
        public ClickableArea(uint topLeftX,uint topLeftY,uint bottomRightX,uint bottomRightY,string url)
        {
            TopLeftX = topLeftX;
            TopLeftY = topLeftY;
            BottomRightX = bottomRightX;
            BottomRightY = bottomRightY;
            Url = url;
        }
        
        public uint TopLeftX { get; set; }

        public uint TopLeftY { get; set; }

        public uint BottomRightX { get; set; }

        public uint BottomRightY { get; set; }
        
        /// <summary>
        /// A public field, which XmlSerializer also reads and writes.
        /// </summary>
        public string Url;
    }
    
    [XmlType("Image")]
    public class SlideshowImage
    {
        /// <summary>
        /// Null when no areas were given.
        /// </summary>
        public List<ClickableArea> ClickableAreas;
        
        public SlideshowImage()
        {
            // Matches the default of the other constructor's time argument.
            this.Time = 10;
            this.ClickableAreas = null;
        }
        
        public SlideshowImage(string url, uint time=10, List<ClickableArea> clickableAreas=null)
        {
            this.Url = url;
            this.Time = time;
            this.ClickableAreas = clickableAreas;
        }
        
        public string Url { get; set; }
        
        public uint Time { get; set; }
    }
}
