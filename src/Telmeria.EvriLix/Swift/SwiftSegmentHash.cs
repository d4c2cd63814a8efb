/*
 * Describes one segment of a Swift object by its byte length and MD5 digest, and builds the
 * request headers to upload it or to copy it on the server side. The JSON attributes map it to the
 * bytes and hash fields, with the hash written as a hex string. Records are written and read in a
 * binary form that prefixes the hash with its length. The static generators build segment lists
 * either by hashing a stream slice by slice or, with no data, as hashless placeholders for a known
 * size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace Telmeria.EvriLix.Swift
{
    class SwiftSegmentHash
    {
        [JsonProperty(PropertyName = "bytes")]
        public Int64 Length { get; private set; }
        [JsonProperty(PropertyName = "hash"), JsonConverter(typeof(HexStringConverter))]
        public byte[] Hash { get; private set; }

        public SwiftSegmentHash(Int64 length, byte[] hash)
        {
            Length = length;
            Hash = hash;
        }

         // Return headers, required to upload an object
        public IEnumerable<KeyValuePair<string, string>> MakeUploadHeaders()
        {
            KeyValuePair<string, string> lenHeader = new KeyValuePair<string, string>("Content-Length", Length.ToString());
            if (Hash != null)
                return new[] { lenHeader, new KeyValuePair<string, string>("Etag", HexStringConverter.BytesToHexString(Hash)) };
            else
                return new[] { lenHeader };
        }

        // Return headers, required to copy a segment by reference (without uploading)
        public IEnumerable<KeyValuePair<string, string>> MakeCopyHeaders(string srcContainer, string srcObj)
        {
            KeyValuePair<string, string> lenHeader = new KeyValuePair<string, string>("Content-Length", "0");
            // A copy sends no body, so Content-Length is 0; the source is given as
            // /container/object, with both parts escaped together as one path.
            KeyValuePair<string, string> srcHeader = new KeyValuePair<string, string>("X-Copy-From", "/" + HttpFactory.UrlEscape(srcContainer + "/" + srcObj, HttpFactory.EscapeRegularAndSpace));
            if (Hash != null)
                return new[] { lenHeader, srcHeader, new KeyValuePair<string, string>("Etag", HexStringConverter.BytesToHexString(Hash)) };
            else
                return new[] { lenHeader, srcHeader };
        }

        // Object equality
        public override bool Equals(object obj)
        {
            var x = obj as SwiftSegmentHash;
            // Two hashes match if they are the same reference, which also covers both being null,
            // or if both are non-null with equal bytes.
            return x != null && Length == x.Length && (Hash == x.Hash || Hash != null && x.Hash != null && Hash.SequenceEqual(x.Hash));                
        }

        // Object hashcode
        public override int GetHashCode()
        {
            unchecked
            {
                int res = 391 + Length.GetHashCode();
                if (Hash != null)
                    res = res * 23 + (int)Crc32.Compute(Hash);
                return res;
            }
        }

        // Serialize segment hash information in a binary array
        public virtual byte[] Serialize()
        {
            byte[] lengthArr = BitConverter.GetBytes(Length);
            byte[] hashLenArr = BitConverter.GetBytes(Hash.Length);

            // Writes an 8-byte length, a 4-byte hash length, then the hash bytes; a 16-byte MD5
            // hash gives a 28-byte record.
            return lengthArr.Concat(hashLenArr).Concat(Hash).ToArray();
        }

        // Deserialize segment hash information from a binary array
        public static SwiftSegmentHash Deserialize(byte[] data, ref int offset)
        {
            Int64 length = BitConverter.ToInt64(data, offset);
            if (length < 0 || length > SwiftConstants.MAX_SEGMENT_SIZE)
                throw new FormatException("Wrong segment size");
            offset += 8;
            // The stored hash length lets records with hashes of different sizes follow one
            // another; offset ends just past the hash bytes.
            Int32 hashLength = BitConverter.ToInt32(data, offset);
            if (hashLength > data.Length - offset)
                throw new FormatException("Too long segment hash");
            byte[] hash = new byte[hashLength];
            offset += 4;
            Array.Copy(data, offset, hash, 0, hashLength);
            offset += hashLength;

            return new SwiftSegmentHash(length, hash);
        }

        // Deserialize a sequence of segment information structures
        public static IEnumerable<SwiftSegmentHash> DeserializeSequence(byte[] data, int offset)
        {
            while (offset < data.Length)
                yield return Deserialize(data, ref offset);
        }

        // Input should specify length of input stream, expected resulting chunks, must provide at least 1 element
        public static IEnumerable<SwiftSegmentHash> GenerateFromStream(Stream input, IEnumerable<Int64> referenceSizes)
        {
            // Make local list, fix tail value
            var local = referenceSizes.ToList();
            // After this, the last reference size and every later segment are at least
            // DEFAULT_SEGMENT_SIZE; for example, sizes [a, b] with b below the default give a,
            // then the default, then the default again, until the stream ends.
            if (local.Count > 0 && local[local.Count - 1] < SwiftConstants.DEFAULT_SEGMENT_SIZE)
                local[local.Count - 1] = SwiftConstants.DEFAULT_SEGMENT_SIZE;

            bool anyYielded = false;
            foreach (Int64 segmentSize in local.Concat(Enumerable.Repeat(SwiftConstants.DEFAULT_SEGMENT_SIZE, int.MaxValue)))
            {
                using (var h = MD5.Create())
                {
                    byte[] buf = new byte[65536];
                    Int64 remaining = segmentSize;
                    Int64 read = 0;
                    while (remaining > 0)
                    {
                        int at_once = input.Read(buf, 0, (int)Math.Min(remaining, 65536));
                        if (at_once == 0)
                            break;
                        h.TransformBlock(buf, 0, at_once, buf, 0);
                        remaining -= at_once;
                        read += at_once;
                    }
                    h.TransformFinalBlock(buf, 0, 0);
                    // An empty stream still yields one zero-length segment; after that, an empty
                    // slice means the stream has ended and generation stops.
                    if (read > 0 || !anyYielded)
                    {
                        yield return new SwiftSegmentHash(read, h.Hash);
                        anyYielded = true;
                    }
                    else
                        break;
                }
            }
        }

        // Input parameter specifies final object size
        public static IEnumerable<SwiftSegmentHash> GenerateDummySegments(Int64 size)
        {
            // A size of zero gives one zero-length segment so an empty object still has a segment,
            // and a negative size gives none.
            if (size == 0)
                yield return new SwiftSegmentHash(0, null);
            // The strict comparison keeps a size equal to the default as a single segment; for
            // example, 2.5 times the default yields two full segments and one of half the default.
            while (size > SwiftConstants.DEFAULT_SEGMENT_SIZE)
            {
                yield return new SwiftSegmentHash(SwiftConstants.DEFAULT_SEGMENT_SIZE, null);
                size -= SwiftConstants.DEFAULT_SEGMENT_SIZE;
            }
            if (size > 0)
                yield return new SwiftSegmentHash(size, null);
        }
    }
}
