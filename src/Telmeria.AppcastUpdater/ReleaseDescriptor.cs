/*
 * Immutable record of one feed item, built only inside this assembly by the feed parser. Size is
 * -1 when the feed gave no usable length, ReleaseDate is DateTime.MinValue when the date did not
 * parse, and Signature is null when the enclosure has none.
 */
using System;
using System.Security.Cryptography;

namespace Telmeria.AppcastUpdater
{
    public sealed class ReleaseDescriptor
    {
        public readonly Version Version;

        public readonly DateTime ReleaseDate;

        public readonly string Title;

        public readonly string ReleaseNotes;

        public readonly string DownloadLink;

        public readonly string Signature;

        public readonly long Size;

        internal ReleaseDescriptor(Version version, DateTime releaseDate, string title, string releaseNotes, string downloadLink, string signature, long size)
        {
            Version = version;
            ReleaseDate = releaseDate;
            Title = title;
            ReleaseNotes = releaseNotes;
            DownloadLink = downloadLink;
            Signature = signature;
            Size = size;
        }
    }
}
