/*
 * Extension helpers match header names case-insensitively, collect object metadata from prefixed
 * headers, and let a null cache helper pass as "no cache".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeria.EvriLix.Swift;
using Telmeria.Hubic.Interface;

namespace Telmeria.EvriLix
{
    internal static class SwiftUtils
    {
        public static string GetHeader(this IEnumerable<KeyValuePair<string, string>> headers, string name)
        {
            // First throws InvalidOperationException when no header matches, so use
            // GetHeaderOrDefault for optional headers.
            return headers.First(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public static string GetHeaderOrDefault(this IEnumerable<KeyValuePair<string, string>> headers, string name)
        {
            // With no match, FirstOrDefault yields a default pair, so the result is null.
            return headers.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }


        public static bool HasHeader(this IEnumerable<KeyValuePair<string, string>> headers, string name)
        {
            return headers.Any(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public static IDictionary<string, string> ExtractMetadata(this IEnumerable<KeyValuePair<string, string>> headers)
        {
            // The prefix is stripped, e.g. "X-Object-Meta-Color" becomes key "Color"; two names
            // differing only by case make ToDictionary throw.
            return headers.Where(h => h.Key.StartsWith("X-Object-Meta-", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(h => h.Key.Substring("X-Object-Meta-".Length), h => h.Value, StringComparer.InvariantCultureIgnoreCase);
        }

        public static SwiftObjectSegments SafeGet(this ICacheHelper cacheHelper, IContainer cont, string relativePath, DateTime
            currentLastModified)
        {
            // Yields null when the helper is null or the cached item is not a SwiftObjectSegments.
            return cacheHelper?.Get(cont, relativePath, currentLastModified) as SwiftObjectSegments;
        }

        public static void SafePut(this ICacheHelper cacheHelper, IContainer cont, string relativePath, DateTime lastModified, IHash hash)
        {
            // A null helper makes this a no-op.
            cacheHelper?.Put(cont, relativePath, lastModified, hash);
        }
    }
}
