/*
 * Turns a string of lightweight markup into a sequence of styled text runs. The input is wrapped
 * in a root element and read as XML, and each text node becomes a TextAtom carrying the bold,
 * italic and link state open at that point. Only b, i and a elements change that state; any other
 * element is read past without effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Telmeria.Hubic.Sync.ViewModel
{
    /// <summary>
    /// Values are combined bitwise, so a bold run inside a link is Bold | Hyperlink.
    /// </summary>
    [Flags]
    public enum TextAttributes
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Hyperlink = 4
    }

    public struct TextAtom
    {
        public readonly string Content;
        public readonly TextAttributes Attributes;
        public readonly Uri Target;

        public TextAtom(string content, TextAttributes textAttributes, Uri hyperlinkTarget)
        {
            Content = content;
            Attributes = textAttributes;
            Target = hyperlinkTarget;
        }
    }

    public class FormattedTextParser : IEnumerable<TextAtom>
    {
        readonly string Input;

        public FormattedTextParser(string input)
        {
            Input = input;
        }


        #region IEnumerable<TextAtom> Members

        /// <summary>
        /// Parsing is lazy and starts over on each enumeration. Example:
        /// "x&lt;b&gt;y&lt;i&gt;z&lt;/i&gt;&lt;/b&gt;" yields ("x", Normal), ("y", Bold), ("z",
        /// Bold | Italic). Malformed markup makes Read throw an XmlException partway through, after
        /// the earlier atoms have already been yielded.
        /// </summary>
        public IEnumerator<TextAtom> GetEnumerator()
        {
            // These are counters rather than flags, so nested b or i tags keep the style until the
            // outermost one closes.
            int bold = 0;
            int italic = 0;
            Uri hyperlinkTarget = null;
            // With no resolver, the reader fetches nothing external.
            using (XmlTextReader reader = new XmlTextReader(new StringReader("<r>"+Input+"</r>")) { XmlResolver = null })
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Text:
                            yield return 
                                new TextAtom(reader.Value, 
                                    (bold > 0 ? TextAttributes.Bold : TextAttributes.Normal)
                                    | (italic > 0 ? TextAttributes.Italic : TextAttributes.Normal)
                                    | (hyperlinkTarget != null ? TextAttributes.Hyperlink : TextAttributes.Normal), 
                                    hyperlinkTarget);
                            break;
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case "b":
                                    bold++;
                                    break;
                                case "i":
                                    italic++;
                                    break;
                                case "a":
                                    try
                                    {
                                        // A missing or unparsable href makes the Uri constructor
                                        // throw. The catch leaves the current target unchanged, so
                                        // that link's text lacks Hyperlink unless an enclosing a
                                        // already set a target.
                                        hyperlinkTarget = new Uri(reader.GetAttribute("href"));
                                    }
                                    catch
                                    {
                                    }
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            switch (reader.Name)
                            {
                                case "b":
                                    bold--;
                                    break;
                                case "i":
                                    italic--;
                                    break;
                                case "a":
                                    // Links are not stacked: closing any a drops the target, even
                                    // inside an outer a.
                                    hyperlinkTarget = null;
                                    break;
                            }
                            break;
                    }
                }
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion
    }
}
