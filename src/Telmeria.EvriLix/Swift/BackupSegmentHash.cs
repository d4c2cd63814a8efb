/*
 * Computes per-segment MD5 and SHA-256 digests for backup uploads, adding a second digest to the
 * MD5-only segment record. GenerateFromStream picks one segment size, then reads the stream in
 * consecutive slices of that size, hashing each slice with both algorithms and yielding one record
 * per slice. Serialize writes a fixed-width record (8 + 16 + 32 = 56 bytes). Deserialize reads
 * that record back while advancing a shared offset, which DeserializeSequence uses to walk a
 * buffer of back-to-back records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Telmeria.Hubic.Interface.Exceptions;

namespace Telmeria.EvriLix.Swift
{
    class BackupSegmentHash : SwiftSegmentHash
    {
        /// <summary>
        /// Deserialize relies on these digest sizes because the record has no length prefix for
        /// either hash.
        /// </summary>
        public const int MD5_SIZE = 16;
        public const int SHA256_SIZE = 32;

        public byte[] SHA256Hash { get; private set; }

        public BackupSegmentHash(Int64 length, byte[] md5, byte[] sha256)
            : base(length, md5)
        {
            SHA256Hash = sha256;
        }

        // Serialize segment hash information in a binary array
        public override byte[] Serialize()
        {
            byte[] lengthArr = BitConverter.GetBytes(Length);

            // Writes the length as 8 bytes in machine byte order, then MD5, then SHA-256, with no
            // length fields, so the arrays must be exactly MD5_SIZE and SHA256_SIZE bytes long for
            // Deserialize to read the record back.
            return lengthArr.Concat(Hash).Concat(SHA256Hash).ToArray();
        }

        // Deserialize segment hash information from a binary array
        public static new BackupSegmentHash Deserialize(byte[] data, ref int offset)
        {
            // The whole 56-byte record must lie inside data from offset onward, or FormatException
            // is thrown before offset moves.
            if (data.Length < offset + 8 + MD5_SIZE + SHA256_SIZE)
                throw new FormatException("Too long segment hash");
            Int64 length = BitConverter.ToInt64(data, offset);
            if (length < 0 || length > SwiftConstants.MAX_SEGMENT_SIZE)
                throw new FormatException("Wrong segment size");
            offset += 8;
            byte[] md5Hash = new byte[MD5_SIZE];
            Array.Copy(data, offset, md5Hash, 0, MD5_SIZE);
            offset += MD5_SIZE;
            byte[] sha256Hash = new byte[SHA256_SIZE];
            Array.Copy(data, offset, sha256Hash, 0, SHA256_SIZE);
            offset += SHA256_SIZE;

            return new BackupSegmentHash(length, md5Hash, sha256Hash);
        }

        // Deserialize a sequence of segment information structures
        public static new IEnumerable<BackupSegmentHash> DeserializeSequence(byte[] data, int offset)
        {
            // Each Deserialize call moves offset forward by 56 bytes, so the loop ends once the
            // buffer is used up; a trailing fragment shorter than a record throws during
            // enumeration.
            while (offset < data.Length)
                yield return Deserialize(data, ref offset);
        }

        // Input should specify length of input stream, expected resulting chunks, must provide at least 1 element
        public static IEnumerable<BackupSegmentHash> GenerateFromStream(Stream input, IEnumerable<Int64> referenceSizes)
        {
            Int64 segmentSize = SwiftConstants.DEFAULT_SEGMENT_SIZE;
            if (input.CanSeek)
            {
                var inputSize = input.Length;
                // An empty size list gives 0 here, which falls into the recalculation below.
                segmentSize = referenceSizes.FirstOrDefault();
                // Only a seekable stream can have its size known; otherwise DEFAULT_SEGMENT_SIZE
                // is used. The first reference size is kept unless it is at or below
                // MIN_BACKUP_SEGMENT_SIZE or would need more than MAX_SEGMENTS_PER_SLO segments,
                // a last partial segment included.
                if (segmentSize <= SwiftConstants.MIN_BACKUP_SEGMENT_SIZE || (inputSize + segmentSize - 1) / segmentSize > SwiftConstants.MAX_SEGMENTS_PER_SLO)
                {
                    // File too large, increase chunk size
                    segmentSize = Math.Max(inputSize * 10 / SwiftConstants.MAX_SEGMENTS_PER_SLO, SwiftConstants.MIN_BACKUP_SEGMENT_SIZE);
                    // Rounds up to a whole multiple of MIN_BACKUP_SEGMENT_SIZE and then caps the
                    // result at MAX_SEGMENT_SIZE; if the capped size times MAX_SEGMENTS_PER_SLO
                    // still cannot cover the input, the file is rejected.
                    segmentSize = (long)Math.Ceiling((double)segmentSize / SwiftConstants.MIN_BACKUP_SEGMENT_SIZE) * SwiftConstants.MIN_BACKUP_SEGMENT_SIZE;
                    segmentSize = Math.Min(segmentSize, SwiftConstants.MAX_SEGMENT_SIZE);
                    if (segmentSize * SwiftConstants.MAX_SEGMENTS_PER_SLO < inputSize)
                        throw new StorageError(StorageError.ErrorKind.IncorrectSize, "File too large", null, null);
                }
            }
            bool anyYielded = false;
            // Repeats the one chosen size, so every segment except the last has the same length,
            // and only the break below ends the loop; for a non-seekable stream, referenceSizes is
            // never read.
            foreach (Int64 rawReferenceSize in Enumerable.Repeat(segmentSize, int.MaxValue))
            {
                using (var h = MD5.Create())
                using (var s = SHA256.Create())
                {
                    byte[] buf = new byte[65536];
                    Int64 remaining = rawReferenceSize;
                    Int64 read = 0;
                    while (remaining > 0)
                    {
                        int at_once = input.Read(buf, 0, (int)Math.Min(remaining, 65536));
                        if (at_once == 0)
                            break;
                        h.TransformBlock(buf, 0, at_once, buf, 0);
                        s.TransformBlock(buf, 0, at_once, buf, 0);
                        remaining -= at_once;
                        read += at_once;
                    }
                    h.TransformFinalBlock(buf, 0, 0);
                    s.TransformFinalBlock(buf, 0, 0);
                    // An empty stream still yields one zero-length segment holding the digests of
                    // no data; after that, a slice with no bytes means the stream has ended and
                    // generation stops.
                    if (read > 0 || !anyYielded)
                    {
                        yield return new BackupSegmentHash(read, h.Hash, s.Hash);
                        anyYielded = true;
                    }
                    else
                        break;
                }
            }
        }
    }
}
