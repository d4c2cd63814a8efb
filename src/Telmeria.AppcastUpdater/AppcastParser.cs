/*
 * Turns an appcast RSS feed into release descriptors for versions newer than the running one.
 * ParseFeed loads the whole XML document, builds one ReleaseDescriptor per item from its first
 * enclosure, pubDate, title and description, and keeps only those whose version is greater than
 * the current one. Localized picks, among same-named elements, the one in the user's UI language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Telmeria.AppcastUpdater
{
    internal static class AppcastParser
    {
        private static XName NODE_ITEM = XName.Get("item");
        private static XName NODE_ENCLOSURE = XName.Get("enclosure");
        private static XName NODE_TITLE = XName.Get("title");
        private static XName NODE_RELEASE_NOTES = XName.Get("description");
        private static XName NODE_RELEASE_DATE = XName.Get("pubDate");
        /// <summary>
        /// Version and signature are namespaced attributes on the enclosure; the other names are
        /// plain RSS names.
        /// </summary>
        private static XName ATTR_VERSION = XName.Get("version", "http://www.andymatuschak.org/xml-namespaces/sparkle");
        private static XName ATTR_SIGNATURE = XName.Get("dsaSignature", "http://www.andymatuschak.org/xml-namespaces/sparkle");
        private static XName ATTR_SIZE = XName.Get("length");
        private static XName ATTR_URL = XName.Get("url");
        private static XName ATTR_LANG = XName.Get("lang", "http://www.w3.org/XML/1998/namespace");

        /// <summary>
        /// Fallback order is exact language match, then an element without xml:lang, then the first
        /// one. For "de" with titles tagged "en" and "fr" only, the "en" title wins. First() throws
        /// if an item has no such element.
        /// </summary>
        private static string Localized(IEnumerable<XElement> elements, string preferredLanguage)
        {
            // Get element whose language equals user current language.
            XElement element = elements.FirstOrDefault(e => { var attr = e.Attribute(ATTR_LANG); return attr != null && attr.Value == preferredLanguage; });

            // If we don't have a matching element, then return element without language tag, else the first one.
            return (element ?? elements.FirstOrDefault(e => e.Attribute(ATTR_LANG) == null) ?? elements.First()).Value;
        }

        public static IEnumerable<ReleaseDescriptor> ParseFeed(Stream xml, Version currentVersion)
        {
            // A two-letter code such as "en", compared exactly with xml:lang values, so "en-US"
            // does not match.
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();

            using (var reader = XmlReader.Create(xml))
            {
                // The document is read fully before the reader is disposed. Select and Where stay
                // lazy, so a missing enclosure, pubDate, version or url throws when the caller
                // enumerates.
                return XDocument.Load(reader)
                    .Descendants(NODE_ITEM)
                    .Select(
                    item =>
                    {
                        var enclosure = item.Descendants(NODE_ENCLOSURE).First();

                        // -1 marks a length that is missing or not a number.
                        var size = -1L;
                        try { size = long.Parse(enclosure.Attribute(ATTR_SIZE).Value.Trim()); }
                        catch { }

                        DateTime releaseDate;
                        // If neither pattern matches, the return value is ignored and releaseDate
                        // stays DateTime.MinValue.
                        DateTime.TryParseExact(
                            item.Descendants(NODE_RELEASE_DATE).First().Value.Trim(),
                            new[] { CultureInfo.InvariantCulture.DateTimeFormat.RFC1123Pattern, "ddd, dd MMM yyyy HH':'mm':'ss zzz" },
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal,
                            out releaseDate);

                        var signature = enclosure.Attribute(ATTR_SIGNATURE);

                        return new ReleaseDescriptor(
                            Version.Parse(enclosure.Attribute(ATTR_VERSION).Value.Trim()),
                            releaseDate,
                            Localized(item.Descendants(NODE_TITLE), language).Trim(),
                            Localized(item.Descendants(NODE_RELEASE_NOTES), language).Trim(),
                            enclosure.Attribute(ATTR_URL).Value.Trim(),
                            signature != null ? signature.Value.Trim() : null,
                            size);
                    })
                    .Where(desc => desc.Version > currentVersion);
            }
        }
    }
}
